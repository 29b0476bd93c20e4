/*
 * Checks the budget endpoints: how a plan adds up a category's spending, how an over-budget check
 * works, and how the dashboard works out the current day and the five months before. Plans run
 * over the current calendar month. The second class has its own host because of the sign-up limit.
 */
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

public class PlanejamentosApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public PlanejamentosApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Plano_do_mes_soma_o_gasto_da_categoria_e_avisa_estouro()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var cat = await ApiData.CriarCategoriaAsync(c, "Lazer");
        var hoje = DateTimeHelper.Today;
        // First day of the current month. The plan ends on its last day.
        var ini = new DateTime(hoje.Year, hoje.Month, 1);
        var plano = await (await c.PostAsJsonAsync("/api/Planejamentos", new
        {
            PlanejamentoDesc = "Mês", PlanejamentoDataini = ini, PlanejamentoDataFim = ini.AddMonths(1).AddDays(-1),
            Categorias = new[] { new { CategoriaId = cat, ValorPlanejado = 500m } }
        })).ReadJsonAsync();
        var id = plano.GetProperty("planejamentoId").GetInt16();

        await ApiData.LancarAsync(c, conta, cat, -120m, hoje, "Cinema");
        // The fixed-expense template is not spending, so it stays out of the total.
        await ApiData.LancarAsync(c, conta, cat, -99m, hoje, "Streaming", fixa: true); // template: só a instância conta

        var det = await (await c.GetAsync($"/api/Planejamentos/{id}/details")).ReadJsonAsync();
        // Only the 120 from Cinema is counted.
        Assert.Equal(120m, det.GetProperty("planejamentoTotalApurado").GetDecimal());
        var check = await (await c.GetAsync($"/api/Planejamentos/check-budget?categoriaId={cat}&date={hoje:yyyy-MM-dd}&amount=400")).ReadJsonAsync();
        Assert.True(check.GetProperty("isOverBudget").GetBoolean());
        // 500 planned − 120 spent − 400 asked = −20, hence over budget.
        Assert.Equal(-20m, check.GetProperty("remainingAfter").GetDecimal());
    }

    [Fact]
    public async Task Painel_do_plano_conta_o_dia_de_Brasilia_em_maquina_de_outro_fuso()
    {
        var c = await _api.CreateUserClientAsync();
        var cat = await ApiData.CriarCategoriaAsync(c, "Mercado");
        var ini = new DateTime(DateTimeHelper.Today.Year, DateTimeHelper.Today.Month, 1);
        var plano = await (await c.PostAsJsonAsync("/api/Planejamentos", new
        {
            PlanejamentoDesc = "Mês", PlanejamentoDataini = ini, PlanejamentoDataFim = ini.AddMonths(1).AddDays(-1),
            Categorias = new[] { new { CategoriaId = cat, ValorPlanejado = 500m } }
        })).ReadJsonAsync();

        // The host's zone (TZ) set to one whose date is not Brasília's now: UTC+14 (17 h ahead) from 08:00, UTC-12 (9 h behind) before.
        var tz = Environment.GetEnvironmentVariable("TZ");
        // In Brasília time (UTC−3), 08:00 is 01:00 the next day at UTC+14, and 07:59 is 22:59 the
        // day before at UTC−12. "Etc/GMT-14" means UTC+14, since these names invert the sign.
        Environment.SetEnvironmentVariable("TZ", DateTimeHelper.Now.Hour >= 8 ? "Etc/GMT-14" : "Etc/GMT+12");
        // Clearing the cache makes TimeZoneInfo.Local read TZ again.
        TimeZoneInfo.ClearCachedData();
        try
        {
            var det = await (await c.GetAsync($"/api/Planejamentos/{plano.GetProperty("planejamentoId").GetInt16()}/dashboard-detail")).ReadJsonAsync();
            // The day must come out as Brasília's and not the host zone's.
            Assert.Equal(DateTimeHelper.Today.Day, det.GetProperty("currentDay").GetInt32());
        }
        finally
        {
            // The old zone is put back even if the request or the assertion fails.
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
        }
    }
}

/// <summary>Own API host: one more user in PlanejamentosApiTests would pass the sign-up limit (3 a minute).</summary>
public class PlanejamentosHistoricoApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public PlanejamentosHistoricoApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Painel_do_plano_traz_os_cinco_meses_anteriores_nas_categorias_do_plano()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var cat = await ApiData.CriarCategoriaAsync(c, "Mercado");
        var ini = new DateTime(DateTimeHelper.Today.Year, DateTimeHelper.Today.Month, 1);
        var plano = await (await c.PostAsJsonAsync("/api/Planejamentos", new
        {
            PlanejamentoDesc = "Mês", PlanejamentoDataini = ini, PlanejamentoDataFim = ini.AddMonths(1).AddDays(-1),
            Categorias = new[] { new { CategoriaId = cat, ValorPlanejado = 500m } }
        })).ReadJsonAsync();
        // Spending on the fifth day of last month, in the plan's category.
        await ApiData.LancarAsync(c, conta, cat, -120m, ini.AddMonths(-1).AddDays(4), "Feira");

        var det = await (await c.GetAsync($"/api/Planejamentos/{plano.GetProperty("planejamentoId").GetInt16()}/dashboard-detail")).ReadJsonAsync();
        var meses = det.GetProperty("previousMonths");

        Assert.Equal(5, meses.GetArrayLength());
        // The last of the five entries is last month.
        Assert.Equal(ini.AddMonths(-1).Month, meses[4].GetProperty("month").GetInt32());
        Assert.Equal(120m, meses[4].GetProperty("consumed").GetDecimal());
        // The earlier month is measured against the plan's 500 for the category.
        Assert.Equal(500m, meses[4].GetProperty("budget").GetDecimal());
    }
}
