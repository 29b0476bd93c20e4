/*
 * Checks the ReportData query for the current month. An income of 1000 and an expense of -300,
 * both posted today with no category, must give receitas 1000, despesas 300 (reported as a
 * positive figure), saldo 700 and two rows.
 */
namespace NorsaRo.Tests.Api;

public class ReportDataApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public ReportDataApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Relatorio_do_periodo_soma_receitas_e_despesas_sem_transferencias()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var hoje = DateTimeHelper.Today;
        await ApiData.LancarAsync(c, conta, null, 1000m, hoje, "Salário");
        await ApiData.LancarAsync(c, conta, null, -300m, hoje, "Aluguel");

        var inicio = new DateTime(hoje.Year, hoje.Month, 1);
        // dataFim is tomorrow so that both entries dated today fall inside the range.
        var rel = await (await c.GetAsync($"/api/ReportData/Query?dataInicio={inicio:yyyy-MM-dd}&dataFim={hoje.AddDays(1):yyyy-MM-dd}")).ReadJsonAsync();
        var s = rel.GetProperty("summary");
        Assert.Equal(1000m, s.GetProperty("totalReceitas").GetDecimal());
        Assert.Equal(300m, s.GetProperty("totalDespesas").GetDecimal());
        Assert.Equal(700m, s.GetProperty("saldoPeriodo").GetDecimal());
        Assert.Equal(2, rel.GetProperty("totalRows").GetInt32());
    }
}
