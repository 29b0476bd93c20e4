using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

public class MetasApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public MetasApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Deposito_e_retirada_movem_o_valor_da_meta()
    {
        var c = await _api.CreateUserClientAsync();
        var meta = await (await c.PostAsJsonAsync("/api/Metas", new { MetaNome = "Viagem", MetaValorAlvo = 1000m })).ReadJsonAsync();
        var id = meta.GetProperty("metaId").GetInt32();

        await (await c.PostAsJsonAsync($"/api/Metas/{id}/depositar", new { Valor = 300m })).ReadJsonAsync();
        var depois = await (await c.PostAsJsonAsync($"/api/Metas/{id}/retirar", new { Valor = 100m })).ReadJsonAsync();

        Assert.Equal(200m, depois.GetProperty("metaValorAtual").GetDecimal());
        // The percentage is current over target: 200 / 1000 * 100 = 20.
        Assert.Equal(20m, depois.GetProperty("percentual").GetDecimal());
    }

    [Fact]
    public async Task Meta_reaberta_por_alvo_maior_e_retirada_acima_do_saldo_nao_deixa_divida()
    {
        var c = await _api.CreateUserClientAsync();
        var id = (await (await c.PostAsJsonAsync("/api/Metas", new { MetaNome = "Carro", MetaValorAlvo = 200m })).ReadJsonAsync()).GetProperty("metaId").GetInt32();
        Assert.True((await (await c.PostAsJsonAsync($"/api/Metas/{id}/depositar", new { Valor = 300m })).ReadJsonAsync()).GetProperty("metaConcluida").GetBoolean());

        (await c.PutAsJsonAsync($"/api/Metas/{id}", new { MetaValorAlvo = 1000m })).EnsureSuccessStatusCode();
        Assert.False((await (await c.GetAsync($"/api/Metas/{id}")).ReadJsonAsync()).GetProperty("metaConcluida").GetBoolean());

        await (await c.PostAsJsonAsync($"/api/Metas/{id}/retirar", new { Valor = 500m })).ReadJsonAsync();
        var depois = await (await c.PostAsJsonAsync($"/api/Metas/{id}/depositar", new { Valor = 100m })).ReadJsonAsync();
        // Withdrawing 500 from 300 leaves 0, not -200, so the next deposit of 100 gives 100.
        Assert.Equal(100m, depois.GetProperty("metaValorAtual").GetDecimal());
    }
}
