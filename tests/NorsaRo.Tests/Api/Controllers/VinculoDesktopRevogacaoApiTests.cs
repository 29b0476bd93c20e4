/*
 * Runs the desktop device link end to end and checks what a revoked link leaves behind. An
 * anonymous client asks for a device code, the signed-in user approves it with the password, and
 * the anonymous client redeems the device code for a token. The owner then revokes the link, and
 * the test reads the token's expiry without validating it.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

/// <summary>The desktop link's access token after the owner revokes the link (Web's Computadores: POST api/Desktop/vinculo/{id}/revogar).</summary>
public class VinculoDesktopRevogacaoApiTests : IClassFixture<ExportDesktopApiFactory>
{
    private readonly ExportDesktopApiFactory _api;
    public VinculoDesktopRevogacaoApiTests(ExportDesktopApiFactory api) => _api = api;

    [Fact]
    public async Task Vinculo_revogado_nao_deixa_o_computador_com_acesso_por_semanas()
    {
        var c = await _api.CreateUserClientAsync();
        var anonimo = _api.CreateClient();
        // The request is anonymous: the device has no account yet, only the user code the owner
        // approves below.
        var pedido = await (await anonimo.PostAsJsonAsync("/api/Desktop/vinculo/device/code",
            new { Dispositivo = "PC-teste", So = "Linux", AppVersao = "1.0", InstalacaoPerfilId = Guid.NewGuid(), MachineSeed = "semente" })).ReadJsonAsync();
        var code = pedido.GetProperty("userCode").GetString()!;
        (await c.PostAsJsonAsync("/api/Desktop/vinculo/device/aprovar", new { code, senha = "Senha123abc", copiarDados = false })).EnsureSuccessStatusCode();
        // The device code is escaped because it is sent in the query string.
        var deviceCode = Uri.EscapeDataString(pedido.GetProperty("deviceCode").GetString()!);
        var token = await (await anonimo.PostAsJsonAsync($"/api/Desktop/vinculo/device/token?deviceCode={deviceCode}", new { })).ReadJsonAsync();

        // The user is fresh, so its only link is the one just approved.
        var vinculoId = (await (await c.GetAsync("/api/Desktop/vinculo/meus")).ReadJsonAsync())[0].GetProperty("vinculoId").GetInt32();
        (await c.PostAsync($"/api/Desktop/vinculo/{vinculoId}/revogar", null)).EnsureSuccessStatusCode();

        // Revoked, the link renews no more; the access token it already holds ends within the hour.
        var acesso = new JwtSecurityTokenHandler().ReadJwtToken(token.GetProperty("token").GetString());
        // ValidTo is in UTC, matching the UtcNow bounds: the token must end within one hour from
        // now.
        Assert.InRange(acesso.ValidTo, DateTime.UtcNow, DateTime.UtcNow.AddHours(1));
    }
}
