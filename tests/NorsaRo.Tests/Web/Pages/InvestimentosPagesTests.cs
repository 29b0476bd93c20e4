/*
 * Walks the investment portfolio pages from empty to holding one registered investment. It also
 * checks that the simulator and comparator endpoints read dotted decimal query values correctly
 * while the culture is pt-BR.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class InvestimentosPagesTests
{
    private readonly WebAppFixture _web;
    public InvestimentosPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Carteira_vazia_e_depois_com_o_investimento_cadastrado()
    {
        var c = await NovoUsuarioAsync(_web);
        Assert.Contains("ainda não tem investimentos", await TextoAsync(c, "/InvestimentosV2"));

        var cdb = Unico("CDB");
        var id = await CriarContaAsync(_web, c, cdb, tipo: "I", saldo: "1.000,00");

        var carteira = await TextoAsync(c, "/InvestimentosV2");
        Assert.Contains(cdb, carteira);
        // The balance entered as "1.000,00" must show back in Brazilian format.
        Assert.Contains("1.000,00", carteira);
        Assert.Contains(cdb, await TextoAsync(c, $"/InvestimentosV2/Detalhe/{id}"));
        // The detail page's aporte/resgate form offers the user's accounts.
        var corrente = Unico("Corrente");
        await CriarContaAsync(_web, c, corrente);
        // Raw HTML is used rather than text, because the account name must appear as an option
        // element of the form's select.
        Assert.Contains($">{corrente}</option>", await c.GetStringAsync($"/InvestimentosV2/Detalhe/{id}"));
    }

    [Fact]
    public async Task Simulador_e_comparador_levam_centavos_e_taxa_com_decimais_ate_a_API()
    {
        // Sets pt-BR, where the comma is the decimal mark, so any parsing that follows the current
        // culture would read the dotted values differently.
        CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
        var c = await _web.UsuarioAsync();
        var sim = JsonDocument.Parse(await c.GetStringAsync("/Investimentos/Simular?inicial=1000.50&mensal=100&meses=12&produto=CDB&indexador=CDI&taxa=110.5")).RootElement;
        // An initial 1000.50 plus 100 a month for 12 months gives 2200.50 invested.
        Assert.Equal(2200.50m, sim.GetProperty("totalInvestido").GetDecimal());

        var cmp = JsonDocument.Parse(await c.GetStringAsync("/Investimentos/CompararExec?inicial=1000.5&meses=12&props=CDB:CDI:110.5")).RootElement;
        Assert.Equal(1000.5m, cmp.GetProperty("valorInicial").GetDecimal());
        // The rate travels inside props as product:indexer:rate, and its decimal part must
        // survive.
        Assert.Equal(110.5m, cmp.GetProperty("resultados")[0].GetProperty("taxaPct").GetDecimal());
    }
}
