/*
 * Drives the planning endpoints over HTTP as a newly created user. The renewal test closes a plan
 * at the end of the previous month, asks for auto-renew twice and reads the active plans. The
 * suggestion test posts expenses in two categories across three months and reads the suggested
 * amount. Every date is an offset of MesAtual, so both tests share the same month boundaries.
 */
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

/// <summary>Renovação automática de planos e sugestão de valor pelo gasto passado.</summary>
public class PlanejamentosRenovacaoApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public PlanejamentosRenovacaoApiTests(ApiFactory api) => _api = api;

    /// <summary>
    /// First day of the current month from DateTimeHelper.Today. For example, anterior below is the
    /// first of the previous month and MesAtual.AddDays(-1) is that month's last day.
    /// </summary>
    private static readonly DateTime MesAtual = new(DateTimeHelper.Today.Year, DateTimeHelper.Today.Month, 1);

    [Fact]
    public async Task Auto_renew_renova_o_plano_encerrado_para_o_mes_uma_vez()
    {
        var c = await _api.CreateUserClientAsync();
        var cat = await ApiData.CriarCategoriaAsync(c, "Mercado");
        var anterior = MesAtual.AddMonths(-1);
        await (await c.PostAsJsonAsync("/api/Planejamentos", new
        {
            PlanejamentoDesc = "Mensal", PlanejamentoDataini = anterior, PlanejamentoDataFim = MesAtual.AddDays(-1),
            Categorias = new[] { new { CategoriaId = cat, ValorPlanejado = 800m } }
        })).ReadJsonAsync();

        var url = $"/api/Planejamentos/auto-renew?month={MesAtual.Month}&year={MesAtual.Year}";
        // The first call renews the one closed plan. The second call, for the same month and year,
        // renews nothing, so repeating it creates no second copy.
        Assert.Equal(1, (await (await c.PostAsync(url, null)).ReadJsonAsync()).GetProperty("renovados").GetInt32());
        Assert.Equal(0, (await (await c.PostAsync(url, null)).ReadJsonAsync()).GetProperty("renovados").GetInt32());

        var vigentes = (await (await c.GetAsync("/api/Planejamentos?activeOnly=true")).ReadJsonAsync()).EnumerateArray().ToList();
        var novo = Assert.Single(vigentes);
        Assert.Equal(MesAtual, novo.GetProperty("planejamentoDataini").GetDateTime());
        // The renewed plan runs to the month's last day (the 30th in a 30-day month) and keeps the
        // category amount of 800.
        Assert.Equal(MesAtual.AddMonths(1).AddDays(-1), novo.GetProperty("planejamentoDataFim").GetDateTime());
        Assert.Equal(800m, novo.GetProperty("categorias")[0].GetProperty("valorPlanejado").GetDecimal());
    }

    [Fact]
    public async Task Suggest_e_a_media_do_gasto_da_categoria_nos_meses_fechados()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var cat = await ApiData.CriarCategoriaAsync(c, "Mercado");
        var outra = await ApiData.CriarCategoriaAsync(c, "Lazer");
        // Mercado gets 300 two months back and 100 last month. The 999 in Lazer is outside
        // categoriaId, and the 500 dated MesAtual falls in the open month.
        await ApiData.LancarAsync(c, conta, cat, -300m, MesAtual.AddMonths(-2).AddDays(3), "Feira");
        await ApiData.LancarAsync(c, conta, cat, -100m, MesAtual.AddMonths(-1).AddDays(3), "Feira");
        await ApiData.LancarAsync(c, conta, outra, -999m, MesAtual.AddMonths(-1).AddDays(4), "Show");
        await ApiData.LancarAsync(c, conta, cat, -500m, MesAtual, "Feira do mês corrente");

        var s = await (await c.GetAsync($"/api/Planejamentos/suggest?categoriaId={cat}&months=2")).ReadJsonAsync();
        // months=2 averages the two closed months, (300 + 100) / 2 = 200, and historico lists
        // their totals oldest first.
        Assert.Equal(200m, s.GetProperty("valorSugerido").GetDecimal());
        Assert.Equal(new[] { 300m, 100m }, s.GetProperty("historico").EnumerateArray().Select(h => h.GetProperty("total").GetDecimal()));
    }
}
