/*
 * Checks the report endpoints against data posted through the API. Each class gets its own host
 * because of the sign-up limit. Entries fall in the previous month (Mes), so month totals hold on
 * any day.
 */
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

public class RelatoriosApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public RelatoriosApiTests(ApiFactory api) => _api = api;

    /// <summary>O mês passado: nada nele depende do dia de hoje.</summary>
    private static readonly DateTime Mes = new DateTime(DateTimeHelper.Today.Year, DateTimeHelper.Today.Month, 1).AddMonths(-1);

    [Fact]
    public async Task Gastos_por_categoria_e_dashboard_refletem_receita_e_despesa_do_mes()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var mercado = await ApiData.CriarCategoriaAsync(c, "Mercado");
        // A categorized expense of 200 and an uncategorized income of 1000 in the same month.
        await ApiData.LancarAsync(c, conta, mercado, -200m, Mes.AddDays(4), "Feira");
        await ApiData.LancarAsync(c, conta, null, 1000m, Mes.AddDays(5), "Salário");

        // The range runs from the first to the last day of Mes.
        var gastos = await (await c.GetAsync($"/api/Relatorios/GastosPorCategoria?dataInicio={Mes:yyyy-MM-dd}&dataFim={Mes.AddMonths(1).AddDays(-1):yyyy-MM-dd}")).ReadJsonAsync();
        Assert.Equal(200m, gastos.GetProperty("totalGeral").GetDecimal());
        var cat = Assert.Single(gastos.GetProperty("categorias").EnumerateArray());
        Assert.Equal("Mercado", cat.GetProperty("categoriaNome").GetString());
        // The only category takes the whole 200, so 100 percent.
        Assert.Equal(100m, cat.GetProperty("percentual").GetDecimal());

        var dash = await (await c.GetAsync($"/api/Relatorios/Dashboard?ano={Mes.Year}&mes={Mes.Month}")).ReadJsonAsync();
        Assert.Equal(1000m, dash.GetProperty("entradasMes").GetDecimal());
        Assert.Equal(200m, dash.GetProperty("saidasMes").GetDecimal());
        // 1000 − 200 = 800.
        Assert.Equal(800m, dash.GetProperty("resultadoMes").GetDecimal());
        Assert.Equal(0m, dash.GetProperty("saldoTotalAtual").GetDecimal()); // em aberto: fora do saldo, como em saldo-atual
        Assert.Equal("Mercado", dash.GetProperty("top5Categorias")[0].GetProperty("categoriaNome").GetString());
    }

    [Fact]
    public async Task Transferencia_e_template_de_despesa_fixa_nao_contam_como_gasto()
    {
        var c = await _api.CreateUserClientAsync();
        var corrente = await ApiData.CriarContaAsync(c, "Corrente");
        var poupanca = await ApiData.CriarContaAsync(c, "Poupança");
        // Of the three outflows, only this plain expense should count. The fixed-expense template
        // and the transfer between the user's own accounts should not.
        await ApiData.LancarAsync(c, corrente, null, -50m, Mes.AddDays(2), "Padaria");
        await ApiData.LancarAsync(c, corrente, null, -80m, Mes.AddDays(3), "Internet", fixa: true);
        await (await c.PostAsJsonAsync("/api/Movimentacoes/Transferencia", new
        {
            ContaOrigemId = corrente, ContaDestinoId = poupanca, Valor = 300m, DataTransferencia = Mes.AddDays(6), Descricao = "Reserva"
        })).ReadJsonAsync();

        var dash = await (await c.GetAsync($"/api/Relatorios/Dashboard?ano={Mes.Year}&mes={Mes.Month}")).ReadJsonAsync();
        // Only the 50 from Padaria counts: the 80 template and the 300 transfer stay out.
        Assert.Equal(50m, dash.GetProperty("saidasMes").GetDecimal());
        Assert.Equal(0m, dash.GetProperty("entradasMes").GetDecimal());

        var fluxo = await (await c.GetAsync($"/api/Relatorios/FluxoEntreContas?ano={Mes.Year}&mes={Mes.Month}")).ReadJsonAsync();
        Assert.Equal(300m, fluxo.GetProperty("totalTransferencias").GetDecimal());
        // The source account shows the transfer separately from its ordinary outflows.
        var origem = fluxo.GetProperty("contas").EnumerateArray().Single(x => x.GetProperty("contaId").GetInt16() == corrente);
        Assert.Equal(300m, origem.GetProperty("transferenciasEnviadas").GetDecimal());
        Assert.Equal(50m, origem.GetProperty("totalSaidas").GetDecimal());
    }
}

/// <summary>Own API host: one more user in RelatoriosApiTests would pass the sign-up limit (3 a minute).</summary>
public class RelatoriosFluxoCaixaApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public RelatoriosFluxoCaixaApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Fluxo_de_caixa_chega_hoje_ao_saldo_atual_sem_a_compra_no_cartao()
    {
        var c = await _api.CreateUserClientAsync();
        await ApiData.CriarContaAsync(c, "Corrente");
        // A card account ("R") with closing day 5 and due day 12. The purchase today is booked on
        // it.
        var cartao = await ApiData.CriarContaAsync(c, "Visa", "R", fechamento: 5, vencimento: 12);
        await ApiData.LancarAsync(c, cartao, null, -50m, DateTimeHelper.Today, "Farmácia");

        var fluxo = await (await c.GetAsync("/api/Relatorios/FluxoCaixa")).ReadJsonAsync();
        var hoje = fluxo.GetProperty("detalheDiario").EnumerateArray().Single(d => d.GetProperty("data").GetString() == DateTimeHelper.Today.ToString("yyyy-MM-dd"));

        // The day's accumulated balance must equal the current balance, so the card purchase is
        // not counted as cash out today.
        Assert.Equal(fluxo.GetProperty("saldoAtual").GetDecimal(), hoje.GetProperty("saldoAcumulado").GetDecimal());
    }
}
