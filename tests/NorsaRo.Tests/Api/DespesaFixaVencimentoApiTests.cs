using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

public class DespesaFixaVencimentoApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public DespesaFixaVencimentoApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Mes_antigo_pago_nao_quita_o_mes_atual_do_modelo()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var hoje = DateTimeHelper.Today;
        var inicio = hoje.AddMonths(-2);
        var modelo = (await ApiData.LancarAsync(c, conta, null, -1200m, inicio, "Aluguel", fixa: true)).GetProperty("movimentacaoId").GetDecimal();
        // O primeiro mês foi pago; o deste mês ainda não foi lançado.
        (await c.PostAsJsonAsync("/api/Movimentacoes", new
        {
            MovimentacaoData = inicio, MovimentacaoDesc = "Aluguel", MovimentacaoValor = -1200m, ContaId = conta, MovimentacaoPosicao = "C",
            MovimentacaoOrigemId = 0m, MovimentacaoOrigemTemplateId = modelo, MovimentacaoParcTot = (short)1, MovimentacaoParcatual = (short)1
        })).EnsureSuccessStatusCode();

        var modelos = await (await c.GetAsync("/api/Movimentacoes/FixedExpenseTemplates")).ReadJsonAsync();
        var aluguel = modelos.EnumerateArray().Single(t => t.GetProperty("movimentacaoId").GetDecimal() == modelo);
        Assert.Equal(new DateTime(hoje.Year, hoje.Month, inicio.Day), aluguel.GetProperty("proximoVencimento").GetDateTime());
        Assert.True(aluguel.GetProperty("temPagamentoPendente").GetBoolean());
    }
}
