/*
 * Checks that the public unsubscribe endpoint, given an email in upper case, takes only that user
 * off the marketing list, as seen through the admin listing.
 */
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

public class MarketingApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public MarketingApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Descadastro_pelo_link_tira_so_quem_pediu_da_lista_de_marketing()
    {
        // Sign-up stores an empty UsuarioGamGuid for both users (sign-up allows 3 a minute).
        var quem = $"sai{Guid.NewGuid():N}@teste.com.br";
        await _api.CreateUserClientAsync(quem);
        var adm = await _api.CreateAdminClientAsync();

        (await _api.CreateClient().PostAsJsonAsync("/api/Marketing/unsubscribe", new { Email = quem.ToUpperInvariant() })).EnsureSuccessStatusCode();

        var lista = await (await adm.GetAsync("/api/Admin/marketing-unsubscribed")).ReadJsonAsync();
        // Single fails if the admin, also signed up here, is listed too; the stored address must
        // come back exactly as it was created.
        Assert.Equal(quem, Assert.Single(lista.GetProperty("users").EnumerateArray()).GetProperty("usuarioEmail").GetString());
    }
}
