using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.Tests.Api;

/// <summary>The sign-up PIN (validate-pin); a class of its own, as its case takes the "auth" rate limit's 5 calls a minute.</summary>
public class AuthPinApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public AuthPinApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task PIN_do_cadastro_cai_depois_de_cinco_tentativas_erradas()
    {
        var c = _api.CreateClient();
        var email = $"pin{Guid.NewGuid():N}@teste.com.br";
        (await c.PostAsJsonAsync("/api/Auth/register", new { UsuarioNome = "Ana", UsuarioEmail = email, UsuarioSenha = "Senha123abc" })).EnsureSuccessStatusCode();
        var pin = await _api.WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email).Select(u => u.ValidationPin).FirstAsync());

        string ultima = "";
        foreach (var errado in new[] { "100000", "200000", "300000", "400000", "500000", "600000" }.Where(p => p != pin).Take(5))
        {
            var r = await c.PostAsJsonAsync("/api/Auth/validate-pin", new { Email = email, Pin = errado });
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            ultima = await r.Content.ReadAsStringAsync();
        }

        // As the reset PIN (validate-reset-pin): the fifth wrong try drops the PIN, and the user asks for a new one.
        Assert.Contains("Limite de tentativas", ultima);
        Assert.Null(await _api.WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email).Select(u => u.ValidationPin).FirstAsync()));
    }
}
