/*
 * Posts card purchases through the API and reads the bills back, checking that the closing day
 * decides which month's bill a purchase joins. It also checks that a fixed expense on a card is
 * counted once, both in its bill and in the card's balance.
 */
using NorsaRo.API.Services;

namespace NorsaRo.Tests.Api;

public class CartoesApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public CartoesApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Compra_no_cartao_cai_na_fatura_pelo_fechamento()
    {
        var c = await _api.CreateUserClientAsync();
        var cartao = await ApiData.CriarContaAsync(c, "Visa", tipo: "R", fechamento: 10, vencimento: 20);
        var categoria = await ApiData.CriarCategoriaAsync(c, "Restaurante");
        // Using two months back keeps both purchases, and the following bill, in the past whatever
        // day the test runs.
        var mes = DateTimeHelper.Today.AddMonths(-2);
        // Dia 5 fecha no próprio mês; dia 15 passa para a fatura seguinte.
        await ApiData.LancarAsync(c, cartao, categoria, -50m, new DateTime(mes.Year, mes.Month, 5), "Almoço");
        await ApiData.LancarAsync(c, cartao, categoria, -70m, new DateTime(mes.Year, mes.Month, 15), "Jantar");

        // The bill key is year times 100 plus month, so month 7 gives a key ending in 07.
        var mesAno = mes.Year * 100 + mes.Month;
        var fatura = await (await c.GetAsync($"/api/Cartoes/{cartao}/Faturas/{mesAno}")).ReadJsonAsync();
        Assert.Equal(50m, fatura.GetProperty("valorTotal").GetDecimal());
        Assert.Equal("Aberta", fatura.GetProperty("status").GetString());
        // The day-15 purchase must not appear here at all, not even as a second line.
        Assert.Single(fatura.GetProperty("transacoes").EnumerateArray());

        // Vencimento (20) depois do fechamento (10): vence no próprio mês da fatura.
        var faturas = await (await c.GetAsync($"/api/Cartoes/{cartao}/Faturas")).ReadJsonAsync();
        var resumo = faturas.EnumerateArray().Single(f => f.GetProperty("mesAno").GetInt32() == mesAno);
        Assert.Equal(new DateTime(mes.Year, mes.Month, 20), resumo.GetProperty("vencimentoPrevisto").GetDateTime());
    }

    [Fact]
    public async Task Despesa_fixa_no_cartao_entra_uma_vez_na_fatura_e_no_saldo_do_cartao()
    {
        var c = await _api.CreateUserClientAsync();
        var cartao = await ApiData.CriarContaAsync(c, "Visa", tipo: "R", fechamento: 10, vencimento: 20);
        var categoria = await ApiData.CriarCategoriaAsync(c, "Streaming");
        var hoje = DateTimeHelper.Today;
        await ApiData.LancarAsync(c, cartao, categoria, -39.90m, hoje, "Netflix", fixa: true);

        // The expected bill is computed with the same rule as the API (card type "R", closing day
        // 10), so the test holds whether today falls before or after the 10th.
        var mesAno = FaturaRules.CalcularFaturaMesAno("R", 10, hoje)!.Value;
        var fatura = await (await c.GetAsync($"/api/Cartoes/{cartao}/Faturas/{mesAno}")).ReadJsonAsync();
        // The bill shows the expense as a positive total, and an exact match shows it is not
        // doubled.
        Assert.Equal(39.90m, fatura.GetProperty("valorTotal").GetDecimal());
        var conta = (await (await c.GetAsync("/api/Contas")).ReadJsonAsync()).EnumerateArray().Single(x => x.GetProperty("contaId").GetInt16() == cartao);
        // The account balance keeps the sign of the expense instead.
        Assert.Equal(-39.90m, conta.GetProperty("saldoAtual").GetDecimal());
    }
}
