/*
 * Checks that Simular with only an initial amount gives the same net value as Comparar for the
 * same product, and that a 24-month hold is taxed at 15% of gross earnings.
 */
using NorsaRo.API.Models;

namespace NorsaRo.Tests.Api;

public class InvestimentosSimulacaoApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public InvestimentosSimulacaoApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Simular_24_meses_so_com_o_inicial_da_o_liquido_de_um_resgate_no_fim_como_Comparar()
    {
        var c = await _api.CreateUserClientAsync();
        // The CDB product rule is written straight to the database, with regressive income tax and
        // IOF applicable, before either endpoint is called.
        await _api.WithDbAsync(db => { db.InvestimentoProdutoRegras.Add(new InvestimentoProdutoRegra { ProdutoCodigo = "CDB", ProdutoNome = "CDB", ProdutoGrupo = "Renda fixa", IRTipo = "REGRESSIVO", IOFAplicavel = true, Ativo = true }); return db.SaveChangesAsync(); });

        var sim = await (await c.GetAsync("/api/Investimentos/Simular?inicial=10000&mensal=0&meses=24&produto=CDB&indexador=CDI&taxa=100")).ReadJsonAsync();
        var comp = await (await c.GetAsync("/api/Investimentos/Comparar?inicial=10000&meses=24&props=CDB:CDI:100")).ReadJsonAsync();

        // The two net values are compared to 2 decimal places.
        Assert.Equal(comp.GetProperty("resultados")[0].GetProperty("valorFinalLiquido").GetDecimal(), sim.GetProperty("valorFinalLiquido").GetDecimal(), 2);
        // Resgate após 24 meses: 15% do rendimento, não os 22,5% de até 180 dias.
        Assert.Equal(0.15m, sim.GetProperty("totalIR").GetDecimal() / sim.GetProperty("totalRendimentoBruto").GetDecimal(), 4);
    }
}
