/*
 * Drives the alert endpoints over HTTP, each test with a new user. One test posts two bills due
 * tomorrow that differ in MovimentacaoPosicao and expects only one of them to be flagged by the
 * due-date check. The other overspends a monthly plan and expects the budget check to record its
 * alert with type ORCAMENTO_100.
 */
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

public class AlertasApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public AlertasApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Vencimento_avisa_a_conta_pendente_e_nao_a_ja_paga()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var cat = await ApiData.CriarCategoriaAsync(c, "Casa");
        var amanha = DateTimeHelper.Today.AddDays(1);
        // LancarAsync posts with MovimentacaoPosicao "A", while the bill below is posted with "C".
        // Only the "A" one may appear among the alerts.
        await ApiData.LancarAsync(c, conta, cat, -80m, amanha, "Luz");
        (await c.PostAsJsonAsync("/api/Movimentacoes", new
        {
            MovimentacaoData = amanha, MovimentacaoDesc = "Agua", MovimentacaoValor = -50m, ContaId = conta, CategoriaId = cat,
            MovimentacaoPosicao = "C", MovimentacaoParcTot = (short)1, MovimentacaoParcatual = (short)1
        })).EnsureSuccessStatusCode();
        (await c.PostAsJsonAsync("/api/Alertas/configuracao", new { AlertaVencimentoAtivo = true, AlertaVencimentoDiasAntecedencia = 3 })).EnsureSuccessStatusCode();

        (await c.PostAsync("/api/Alertas/verificar", null)).EnsureSuccessStatusCode();
        // The alert list is read as raw text, so the two assertions match the descriptions
        // anywhere in the body.
        var alertas = await c.GetStringAsync("/api/Alertas");

        Assert.Contains("Luz", alertas);
        Assert.DoesNotContain("Agua", alertas);
    }

    [Fact]
    public async Task Orcamento_estourado_tem_o_tipo_ORCAMENTO_100_que_a_pagina_le()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var cat = await ApiData.CriarCategoriaAsync(c, "Lazer");
        var hoje = DateTimeHelper.Today;
        // The plan runs from the first to the last day of the current month, since the first of
        // next month minus one day is the month's final day.
        var ini = new DateTime(hoje.Year, hoje.Month, 1);
        (await c.PostAsJsonAsync("/api/Planejamentos", new
        {
            PlanejamentoDesc = "Mês", PlanejamentoDataini = ini, PlanejamentoDataFim = ini.AddMonths(1).AddDays(-1),
            Categorias = new[] { new { CategoriaId = cat, ValorPlanejado = 100m } }
        })).EnsureSuccessStatusCode();
        // Spending of 100 against a planned 100 is exactly 100%, which must already count as
        // reaching the 100% threshold.
        await ApiData.LancarAsync(c, conta, cat, -100m, hoje, "Show");
        (await c.PostAsJsonAsync("/api/Alertas/configuracao", new { AlertaOrcamentoAtivo = true, AlertaOrcamentoPercentual80 = 80, AlertaOrcamentoPercentual100 = 100 })).EnsureSuccessStatusCode();

        (await c.PostAsync("/api/Alertas/verificar/orcamento", null)).EnsureSuccessStatusCode();
        var alertas = await (await c.GetAsync("/api/Alertas")).ReadJsonAsync();

        // The test assumes the first alert returned is the only one, or at least the 100% one.
        Assert.Equal("ORCAMENTO_100", alertas[0].GetProperty("alertaTipo").GetString());
    }
}
