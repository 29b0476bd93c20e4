/*
 * Reads the cards summary for a user with one card and checks its current-bill fields. The first
 * test pays the current bill from a checking account and checks that it turns Paga. The second
 * checks the due date when the due day comes before the closing day.
 */
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

public class CartoesFaturaAtualApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public CartoesFaturaAtualApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Resumo_mostra_a_fatura_aberta_do_mes_e_paga_ela_fica_positiva_e_Paga()
    {
        var c = await _api.CreateUserClientAsync();
        var corrente = await ApiData.CriarContaAsync(c, "Corrente");
        var cartao = await ApiData.CriarContaAsync(c, "Visa", tipo: "R", fechamento: 10, vencimento: 20);
        var categoria = await ApiData.CriarCategoriaAsync(c, "Restaurante");
        await ApiData.LancarAsync(c, cartao, categoria, -90m, DateTimeHelper.Today, "Jantar");

        // Single shows that the summary lists only the card and not the checking account.
        var resumo = (await (await c.GetAsync("/api/Cartoes/Resumo")).ReadJsonAsync()).EnumerateArray().Single();
        // The current bill's key is taken from the response rather than computed, and it is reused
        // below for the payment route.
        var mesAno = resumo.GetProperty("mesAnoAtual").GetInt32();
        Assert.Equal(90m, resumo.GetProperty("valorFaturaAtual").GetDecimal());
        Assert.Equal("Aberta", resumo.GetProperty("statusFaturaAtual").GetString());
        // The one pending bill must be the current one.
        Assert.True(resumo.GetProperty("faturasPendentes").EnumerateArray().Single().GetProperty("isAtual").GetBoolean());

        (await c.PostAsJsonAsync($"/api/Cartoes/{cartao}/Faturas/{mesAno}/Pagar",
            new { ContaCartaoId = cartao, MesAno = mesAno, ContaOrigemId = corrente, ValorPagamento = 90m, DataPagamento = DateTimeHelper.Today })).EnsureSuccessStatusCode();
        // The bill paid in full keeps its positive total of 90 and changes status to Paga.
        var paga = (await (await c.GetAsync($"/api/Cartoes/{cartao}/Faturas")).ReadJsonAsync()).EnumerateArray().Single(f => f.GetProperty("mesAno").GetInt32() == mesAno);
        Assert.Equal(90m, paga.GetProperty("valorTotal").GetDecimal());
        Assert.Equal("Paga", paga.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Resumo_vence_no_mes_seguinte_quando_o_vencimento_vem_antes_do_fechamento()
    {
        var c = await _api.CreateUserClientAsync();
        // Here the due day 5 comes before the closing day 25.
        var cartao = await ApiData.CriarContaAsync(c, "Visa", tipo: "R", fechamento: 25, vencimento: 5);
        var categoria = await ApiData.CriarCategoriaAsync(c, "Farmácia");
        await ApiData.LancarAsync(c, cartao, categoria, -80m, DateTimeHelper.Today, "Remédio");

        var resumo = (await (await c.GetAsync("/api/Cartoes/Resumo")).ReadJsonAsync()).EnumerateArray().Single();
        // The key splits by dividing by 100 into year and month, for example a key ending in 07
        // gives month 7, and the due date is then moved one month on.
        var mesAno = resumo.GetProperty("mesAnoAtual").GetInt32();
        // A fatura fecha no dia 25 e vence no dia 5 do mês seguinte, como em api/Cartoes/{id}/Faturas.
        Assert.Equal(new DateTime(mesAno / 100, mesAno % 100, 5).AddMonths(1), resumo.GetProperty("dataVencimento").GetDateTime());
        // The purchase made today leaves the current bill open.
        Assert.Equal("Aberta", resumo.GetProperty("statusFaturaAtual").GetString());
    }
}
