/*
 * Checks a credit card's invoices through the API. A user client creates a card with closing and
 * due days and some purchases via ApiData. The tests then read the invoice list and the
 * transactions list and compare them with what FaturaRules computes from the same days and today's
 * date. The expected month and due date come from FaturaRules itself, so these tests follow that
 * class when its rules change.
 */
using NorsaRo.API.Services;

namespace NorsaRo.Tests.Api;

public class CartoesFaturasApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public CartoesFaturasApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Lista_de_faturas_marca_a_atual_que_a_Web_abre_sem_mes()
    {
        var c = await _api.CreateUserClientAsync();
        var cartao = await ApiData.CriarContaAsync(c, "Visa", tipo: "R", fechamento: 10, vencimento: 20);
        var categoria = await ApiData.CriarCategoriaAsync(c, "Cinema");
        await ApiData.LancarAsync(c, cartao, categoria, -60m, DateTimeHelper.Today.AddMonths(-3), "Filme");
        await ApiData.LancarAsync(c, cartao, categoria, -40m, DateTimeHelper.Today, "Pipoca");

        // /Cartoes/Fatura/{id} sem mesAno abre a fatura com IsAtual (senão a mais antiga).
        var faturas = await (await c.GetAsync($"/api/Cartoes/{cartao}/Faturas")).ReadJsonAsync();
        // Single fails unless exactly one invoice carries isAtual. The purchases three months
        // apart give the list more than today's invoice to choose from.
        var atual = faturas.EnumerateArray().Single(f => f.GetProperty("isAtual").GetBoolean());
        Assert.Equal(FaturaRules.CalcularFaturaMesAno("R", 10, DateTimeHelper.Today), atual.GetProperty("mesAno").GetInt32());
    }

    [Fact]
    public async Task Previsao_da_fatura_na_lista_cai_no_vencimento_do_mes_seguinte()
    {
        var c = await _api.CreateUserClientAsync();
        var cartao = await ApiData.CriarContaAsync(c, "Master", tipo: "R", fechamento: 25, vencimento: 5);
        await ApiData.LancarAsync(c, cartao, null, -80m, DateTimeHelper.Today, "Farmácia");

        // Fecha no dia 25, vence no dia 5 do mês seguinte (FaturaRules.CalcularPrevisaoVencimento): a lista do mês do vencimento a traz.
        var mesAno = FaturaRules.CalcularFaturaMesAno("R", 25, DateTimeHelper.Today)!.Value;
        var venc = FaturaRules.CalcularPrevisaoVencimento(mesAno, 5, 25);
        // The window is venc's whole month. The format writes a literal 01 as the day. The end
        // date moves one month on and then back venc.Day days: a due day 5 in a 30-day month moves
        // to day 5 of the next month, then back 5 days to day 30.
        var lista = await (await c.GetAsync($"/api/Movimentacoes?dataInicio={venc:yyyy-MM-01}&dataFim={venc.AddMonths(1).AddDays(-venc.Day):yyyy-MM-dd}")).ReadJsonAsync();
        var previsao = lista.EnumerateArray().Single(m => m.GetProperty("movimentacaoDesc").GetString()!.StartsWith("[PREVISÃO] Fatura"));
        Assert.Equal(venc, previsao.GetProperty("movimentacaoData").GetDateTime());
        Assert.Equal(-80m, previsao.GetProperty("movimentacaoValor").GetDecimal());
    }
}
