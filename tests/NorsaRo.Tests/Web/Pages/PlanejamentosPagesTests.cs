/*
 * Tests the monthly planning pages with fresh users. A plan posted as the page's own JSON shows in
 * its month with its amount in pt-BR format. The month list keeps only plans whose range covers
 * the chosen month and that match the search term.
 */
using System.Net.Http.Json;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class PlanejamentosPagesTests
{
    private readonly WebAppFixture _web;
    public PlanejamentosPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Planejamento_salvo_pelo_formulario_aparece_no_mes()
    {
        var c = await NovoUsuarioAsync(_web);
        var categoria = await CriarCategoriaAsync(_web, c, Unico("Casa"));
        // The create page must render the planForm that produces the JSON posted below.
        Assert.Contains("planForm", await TextoAsync(c, "/Planejamentos/Create"));

        var plano = Unico("Orçamento");
        // The plan runs from the 1st of the current month to the day before the next month's 1st,
        // which is the month's last day whatever its length.
        var inicio = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // O formulário da página envia este JSON.
        var r = await c.PostAsJsonAsync("/Planejamentos/Create", new
        {
            planejamentoDesc = plano,
            planejamentoDataini = inicio.ToString("yyyy-MM-dd"),
            planejamentoDataFim = inicio.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"),
            planejamentoValorPlan = 1500m,
            planejamentoPercentualAviso = 80,
            planejamentoTipo = 1,
            categorias = new[] { new { categoriaId = categoria, valorPlanejado = 1500m } },
        });
        // The response body is the assertion message, so a rejected plan shows why.
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());

        var pagina = await TextoAsync(c, $"/Planejamentos?month={inicio.Month}&year={inicio.Year}");
        Assert.Contains(plano, pagina);
        // 1500m renders as "1.500,00" in the pt-BR culture.
        Assert.Contains("1.500,00", pagina);
    }

    [Fact]
    public async Task Lista_do_mes_mostra_so_os_planos_do_mes_e_da_busca()
    {
        var c = await NovoUsuarioAsync(_web);
        var plano = Unico("Futuro");
        // This plan covers only next month, one month after the current one.
        var inicio = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1);
        (await c.PostAsJsonAsync("/Planejamentos/Create", new
        {
            planejamentoDesc = plano, planejamentoDataini = inicio.ToString("yyyy-MM-dd"),
            planejamentoDataFim = inicio.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"), planejamentoTipo = 1, categorias = Array.Empty<object>(),
        })).EnsureSuccessStatusCode();

        Assert.Contains(plano, await TextoAsync(c, $"/Planejamentos?month={inicio.Month}&year={inicio.Year}"));
        // Two months after its start lies outside the plan's one-month range, so the plan must not
        // be listed.
        Assert.DoesNotContain(plano, await TextoAsync(c, $"/Planejamentos?month={inicio.AddMonths(2).Month}&year={inicio.AddMonths(2).Year}"));
        // The search term "outro" does not occur in the plan's description.
        Assert.DoesNotContain(plano, await TextoAsync(c, $"/Planejamentos?month={inicio.Month}&year={inicio.Year}&termo=outro"));
    }
}
