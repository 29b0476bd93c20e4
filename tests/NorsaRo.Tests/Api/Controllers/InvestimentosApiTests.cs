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
        var excluida = await ApiData.CriarContaAsync(c, "CDB Antigo", "I");
        (await c.DeleteAsync($"/api/Contas/{excluida}")).EnsureSuccessStatusCode();

        var informe = await (await c.GetAsync($"/api/Investimentos/IRPFReport?ano={DateTimeHelper.Today.Year - 1}")).ReadJsonAsync();

        var bem = Assert.Single(informe.GetProperty("bensEDireitos").EnumerateArray());
        Assert.EndsWith("- CDB Banco", bem.GetProperty("descriminacao").GetString());
    }
}
