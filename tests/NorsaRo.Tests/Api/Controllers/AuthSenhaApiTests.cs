using System.Net;
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

public class AuthSenhaApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public AuthSenhaApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Troca_de_senha_le_a_senha_atual_como_a_Web_envia()
    {
        var email = $"s{Guid.NewGuid():N}@teste.com.br";
        var c = await _api.CreateUserClientAsync(email);

        // ProfileController (Web) envia { CurrentPassword, NewPassword }.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/Auth/change-password", new { CurrentPassword = "errada123X", NewPassword = "Nova1234abc" })).StatusCode);
        (await c.PostAsJsonAsync("/api/Auth/change-password", new { CurrentPassword = "Senha123abc", NewPassword = "Nova1234abc" })).EnsureSuccessStatusCode();

        // A new client with no token, so success shows the new password was stored rather than
        // reusing the signed-in session.
        var login = await _api.CreateClient().PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = "Nova1234abc" });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
    }
}
