using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class LicencaPagesTests
{
    private readonly WebAppFixture _web;
    public LicencaPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Tela_da_licenca_le_o_status_que_a_consulta_e_o_colar_devolvem()
    {
        using var local = _web.Local();
        var c = await _web.NovoUsuarioEmAsync(local);

        // api/Desktop/license/device/poll e colar respondem { status, detalhe } (DesktopActivationApiTests), que Licenca repassa.
        var html = await PaginaAsync(c, "/Licenca");
        Assert.Contains("d.status === 'expirado' || d.status === 'negado' || d.status === 'erro'", html);
        Assert.Equal(2, html.Split("if (d.status === 'licenciado')").Length - 1);
    }
}
