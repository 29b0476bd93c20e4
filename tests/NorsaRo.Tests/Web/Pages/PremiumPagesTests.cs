using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class PremiumPagesTests
{
    private readonly WebAppFixture _web;
    public PremiumPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Pagina_de_open_finance_oferece_os_add_ons_com_formulario_de_assinatura()
    {
        var c = await _web.UsuarioAsync();
        var pagina = await TextoAsync(c, "/Premium/UpgradeOpenFinance");
        Assert.Contains("Open Finance", pagina);
        Assert.Contains("/Premium/StartOpenFinanceCheckout", pagina);
        Assert.Contains("name=\"billId\"", pagina);
    }
}
