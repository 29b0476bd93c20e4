/*
 * Checks confirming and reopening a pending transaction, and that transaction ids are scoped per
 * user. The balance is read back after each step through the account's saldo-atual endpoint.
 */
using System.Net;
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

/// <summary>Dar baixa (Confirmar) e reabrir uma movimentação pendente.</summary>
public class MovimentacoesBaixaApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public MovimentacoesBaixaApiTests(ApiFactory api) => _api = api;

    /// <summary>
    /// The endpoint returns the balance as a bare JSON number.
    /// </summary>
    private static async Task<decimal> SaldoAsync(HttpClient c, short conta) =>
        (await (await c.GetAsync($"/api/Contas/{conta}/saldo-atual")).ReadJsonAsync()).GetDecimal();

    [Fact]
    public async Task Confirmar_e_Reabrir_movem_o_saldo_so_na_movimentacao_do_proprio_usuario()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        // The new entry is pending, so it stays out of the balance until confirmed.
        var id = (await ApiData.LancarAsync(c, conta, null, -150m, DateTimeHelper.Today, "Luz")).GetProperty("movimentacaoId").GetDecimal();
        Assert.Equal(0m, await SaldoAsync(c, conta));

        // Os ids são por usuário: outro usuário, sem movimentação com esse id, não confirma a de ninguém.
        var outro = await _api.CreateUserClientAsync();
        // The second user has no transaction with this id, so the call returns 404 and the first
        // user's balance does not move.
        Assert.Equal(HttpStatusCode.NotFound, (await outro.PostAsync($"/api/Movimentacoes/Confirmar/{id}", null)).StatusCode);
        Assert.Equal(0m, await SaldoAsync(c, conta));

        var conf = await (await c.PostAsync($"/api/Movimentacoes/Confirmar/{id}", null)).ReadJsonAsync();
        Assert.Equal("C", conf.GetProperty("movimentacaoPosicao").GetString());
        // Confirming books the −150 into the balance.
        Assert.Equal(-150m, await SaldoAsync(c, conta));

        await (await c.PostAsync($"/api/Movimentacoes/Reabrir/{id}", null)).ReadJsonAsync();
        Assert.Equal(0m, await SaldoAsync(c, conta));
        var mov = await (await c.GetAsync($"/api/Movimentacoes/{id}")).ReadJsonAsync();
        Assert.Equal("A", mov.GetProperty("movimentacaoPosicao").GetString());
        // Reopening resets the payment date to 1753-01-01.
        Assert.Equal(new DateTime(1753, 1, 1), mov.GetProperty("movimentacaoDataPagto").GetDateTime());
    }
}
