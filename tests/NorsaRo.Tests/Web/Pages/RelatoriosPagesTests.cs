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
        // The 80,00 expense and the month total are shown in Brazilian format.
        Assert.Contains("80,00", pagina);
    }

    [Theory]
    [InlineData("/Relatorios", "incluirCompartilhadas")]
    [InlineData("/Movimentacoes", "fComp")]
    public async Task Marcar_incluir_compartilhadas_e_filtrar_deixa_a_opcao_ligada(string pagina, string caixa)
    {
        var c = await NovoUsuarioAsync(_web);
        var html = await PaginaAsync(c, pagina);

        // The browser sends the form's fields in the page's order: the ticked box and its hidden "false".
        var campos = System.Text.RegularExpressions.Regex.Matches(html, "<input[^>]*name=\"incluirCompartilhadas\"[^>]*value=\"(\\w+)\"")
            .Select(m => "incluirCompartilhadas=" + m.Groups[1].Value);
        var depois = await PaginaAsync(c, pagina + "?" + string.Join("&", campos));

        // The checkbox, found by its page-specific id, must come back checked.
        Assert.Matches($"id=\"{caixa}\"[^>]*checked", depois);
    }
}
