/*
 * Checks that the admin dashboard answers 403 to an ordinary user and opens once a second user's
 * role is set to Admin directly in the database.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.Tests.Api;

public class AdminApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public AdminApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Painel_admin_so_abre_para_o_cargo_Admin()
    {
        var comum = await _api.CreateUserClientAsync();
        Assert.Equal(HttpStatusCode.Forbidden, (await comum.GetAsync("/api/Admin/dashboard")).StatusCode);

        var email = $"adm{Guid.NewGuid():N}@teste.com.br";
        var c = await _api.CreateUserClientAsync(email, "Senha123abc");
        await _api.WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email)
            .ExecuteUpdateAsync(s => s.SetProperty(u => u.UsuarioRole, "Admin")));
        // The client logs in again so its bearer token is issued after the role change; the token
        // it got from CreateUserClientAsync predates that change.
        var login = await (await c.PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = "Senha123abc" })).ReadJsonAsync();
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());

        var painel = await (await c.GetAsync("/api/Admin/dashboard")).ReadJsonAsync();
        // At least the two users made in this test exist. The fixture's database is shared with
        // the class's other tests, so the count can be higher.
        Assert.True(painel.GetProperty("totalUsers").GetInt32() >= 2);
    }
}
