using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class RelatoriosPagesTests
{
    private readonly WebAppFixture _web;
    public RelatoriosPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Relatorio_do_mes_traz_a_despesa_lancada_e_o_total()
    {
        var c = await NovoUsuarioAsync(_web);
        var conta = await CriarContaAsync(_web, c, Unico("Corrente"));
        var lazer = Unico("Lazer");
        var categoria = await CriarCategoriaAsync(_web, c, lazer);
        var cinema = Unico("Cinema");
        await LancarDespesaAsync(c, conta, categoria, cinema, "80,00");

        var pagina = await TextoAsync(c, "/Relatorios");
        Assert.Contains(cinema, pagina);
        Assert.Contains(lazer, pagina);
        Assert.Contains("80,00", pagina);
    }
}
