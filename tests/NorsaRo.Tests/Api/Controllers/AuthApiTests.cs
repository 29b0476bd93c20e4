/*
 * Walks the sign-up path end to end with an unauthenticated client. It registers, is refused a
 * login before the PIN, reads the PIN from the database and checks it wrong then right, is refused
 * and then accepted at login, and calls a protected endpoint that answers only with the issued
 * JWT.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.Tests.Api;

public class AuthApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public AuthApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Cadastro_so_entra_depois_do_PIN_e_o_JWT_abre_a_API()
    {
        // A plain client with no bearer token, so every step from registration on goes through the
        // API.
        var c = _api.CreateClient();
        var email = $"a{Guid.NewGuid():N}@teste.com.br";
        (await c.PostAsJsonAsync("/api/Auth/register", new { UsuarioNome = "Ana", UsuarioEmail = email, UsuarioSenha = "Senha123abc" })).EnsureSuccessStatusCode();

        // E-mail ainda não confirmado: login recusado.
        var antes = await c.PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = "Senha123abc" });
        Assert.Equal(HttpStatusCode.Unauthorized, antes.StatusCode);

        // The PIN is taken from the stored user row.
        var pin = await _api.WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email).Select(u => u.ValidationPin).FirstAsync());
        // Picks a PIN certain to differ from the real one: 000000, unless that is the real PIN,
        // then 111111.
        var pinErrado = pin == "000000" ? "111111" : "000000";
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/Auth/validate-pin", new { Email = email, Pin = pinErrado })).StatusCode);
        (await c.PostAsJsonAsync("/api/Auth/validate-pin", new { Email = email, Pin = pin })).EnsureSuccessStatusCode();

        Assert.Equal(HttpStatusCode.Unauthorized, (await c.PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = "errada123X" })).StatusCode);
        var login = await (await c.PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = "Senha123abc" })).ReadJsonAsync();
        var token = login.GetProperty("token").GetString();

        // The same client is refused before the header is set and let in afterwards, so the 200
        // comes from the token alone.
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/Categorias")).StatusCode);
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/api/Categorias")).StatusCode);
    }
}
