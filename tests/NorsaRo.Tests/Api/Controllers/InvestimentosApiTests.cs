/*
 * Tests the investment endpoints over HTTP. The IRPF report lists one entry per investment account
 * under bensEDireitos, and the Summary list is checked against the detail of each asset. Each test
 * makes its own user client and accounts, so the tests in a class share the ApiFactory but not
 * their data.
 */
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

public class InvestimentosApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public InvestimentosApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Informe_do_IRPF_deixa_fora_a_conta_de_investimento_excluida()
    {
        var c = await _api.CreateUserClientAsync();
        await ApiData.CriarContaAsync(c, "CDB Banco", "I");
        // Only the second account's id is kept, because it is the one deleted. Assert.Single and
        // the suffix check then require the report to hold the first account alone.
        var excluida = await ApiData.CriarContaAsync(c, "CDB Antigo", "I");
        (await c.DeleteAsync($"/api/Contas/{excluida}")).EnsureSuccessStatusCode();

        // The report is asked for the year before DateTimeHelper.Today's year.
        var informe = await (await c.GetAsync($"/api/Investimentos/IRPFReport?ano={DateTimeHelper.Today.Year - 1}")).ReadJsonAsync();

        var bem = Assert.Single(informe.GetProperty("bensEDireitos").EnumerateArray());
        Assert.EndsWith("- CDB Banco", bem.GetProperty("descriminacao").GetString());
    }

    [Fact]
    public async Task Informe_do_IRPF_nao_conta_o_lancamento_de_controle_como_aporte()
    {
        var c = await _api.CreateUserClientAsync();
        var ano = DateTimeHelper.Today.Year - 1;
        // The account opens with 1000 and starts on 2 January of the report year. That gives the
        // report exactly one asset, whose year-end balance Saldo reads.
        var cdb = (await (await c.PostAsJsonAsync("/api/Contas", new { ContaDes = "CDB Espelho", ContaTipo = "I", ContaSaldoInicial = 1000m, BancoId = ApiFactory.BancoId,
            InvestimentoProduto = "CDB", InvestimentoIndexador = "CDI", InvestimentoTaxaPct = 100m, InvestimentoDataInicio = new DateTime(ano, 1, 2) })).ReadJsonAsync()).GetProperty("contaId").GetInt16();
        async Task<decimal> Saldo() => Assert.Single((await (await c.GetAsync($"/api/Investimentos/IRPFReport?ano={ano}")).ReadJsonAsync())
            .GetProperty("bensEDireitos").EnumerateArray()).GetProperty("saldoAnoCalendario").GetDecimal();
        // The balance is read before the entry is posted. A 500 confirmed entry flagged
        // MovimentacaoControle must leave it unchanged.
        var antes = await Saldo();
        (await c.PostAsJsonAsync("/api/Movimentacoes", new { MovimentacaoData = new DateTime(ano, 6, 1), MovimentacaoDesc = "Espelho", MovimentacaoValor = 500m, ContaId = cdb,
            MovimentacaoStatus = true, MovimentacaoPosicao = "C", MovimentacaoControle = true })).EnsureSuccessStatusCode();
        Assert.Equal(antes, await Saldo());
    }
}

public class InvestimentosResumoApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public InvestimentosResumoApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Resumo_rende_so_o_que_resta_do_aporte_apos_o_resgate_como_o_detalhe_do_ativo()
    {
        var c = await _api.CreateUserClientAsync();
        var cdb = await ApiData.CriarContaAsync(c, "CDB Resgate", "I");
        var hoje = DateTimeHelper.Today;
        // Two confirmed single-instalment entries go to one account: 1000 put in six months ago
        // and 400 taken out two months ago.
        foreach (var (valor, data) in new[] { (1000m, hoje.AddMonths(-6)), (-400m, hoje.AddMonths(-2)) })
            await (await c.PostAsJsonAsync("/api/Movimentacoes", new { MovimentacaoData = data, MovimentacaoDesc = "CDB", MovimentacaoValor = valor, ContaId = cdb,
                MovimentacaoPosicao = "C", MovimentacaoParcTot = (short)1, MovimentacaoParcatual = (short)1 })).ReadJsonAsync();

        var item = (await (await c.GetAsync("/api/Investimentos/Summary")).ReadJsonAsync()).GetProperty("items").EnumerateArray().Single(i => i.GetProperty("contaId").GetInt16() == cdb);
        var detalhe = await (await c.GetAsync($"/api/Investimentos/Asset/{cdb}")).ReadJsonAsync();

        // The summary item and the asset detail must agree on all three fields for the same
        // account.
        foreach (var campo in new[] { "saldoPrincipal", "rendimentoBruto", "saldoLiquido" })
            Assert.Equal(detalhe.GetProperty(campo).GetDecimal(), item.GetProperty(campo).GetDecimal());
    }
}
