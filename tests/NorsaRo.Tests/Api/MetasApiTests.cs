/*
 * Drives the goal endpoints over HTTP, each test with a new user's client from
 * CreateUserClientAsync, and checks the JSON they return or, for monthly contributions, the
 * movement rows read from the API's database. Each test creates its own goals, so its assertions
 * depend only on its own sequence of calls. The tests cover deposits and withdrawals changing the
 * current value, a larger target reopening a concluded goal, and deleting one goal leaving another
 * goal's contribution alone.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;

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

        // The percentage is the current value over the target times 100. After depositing 300 and
        // withdrawing 100 the goal holds 200, and 200 / 1000 gives 20.
        Assert.Equal(200m, depois.GetProperty("metaValorAtual").GetDecimal());
        Assert.Equal(20m, depois.GetProperty("percentual").GetDecimal());
    }

    [Fact]
    public async Task Meta_reaberta_por_alvo_maior_e_retirada_acima_do_saldo_nao_deixa_divida()
    {
        var c = await _api.CreateUserClientAsync();
        var id = (await (await c.PostAsJsonAsync("/api/Metas", new { MetaNome = "Carro", MetaValorAlvo = 200m })).ReadJsonAsync()).GetProperty("metaId").GetInt32();
        // Depositing 300 against a target of 200 already marks the goal concluded. The PUT below
        // raises the target to 1000, above the 300 held, and that must clear the flag.
        Assert.True((await (await c.PostAsJsonAsync($"/api/Metas/{id}/depositar", new { Valor = 300m })).ReadJsonAsync()).GetProperty("metaConcluida").GetBoolean());

        (await c.PutAsJsonAsync($"/api/Metas/{id}", new { MetaValorAlvo = 1000m })).EnsureSuccessStatusCode();
        Assert.False((await (await c.GetAsync($"/api/Metas/{id}")).ReadJsonAsync()).GetProperty("metaConcluida").GetBoolean());

        // Withdrawing 500 from a balance of 300 must stop at zero. The following deposit of 100
        // then reads 100, whereas a balance carried at -200 would read -100.
        await (await c.PostAsJsonAsync($"/api/Metas/{id}/retirar", new { Valor = 500m })).ReadJsonAsync();
        var depois = await (await c.PostAsJsonAsync($"/api/Metas/{id}/depositar", new { Valor = 100m })).ReadJsonAsync();
        Assert.Equal(100m, depois.GetProperty("metaValorAtual").GetDecimal());
    }
}

/// <summary>In a class of its own: each API factory allows a few sign-ups and logins a minute.</summary>
public class MetasAporteApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public MetasAporteApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Aporte_de_uma_meta_nao_toca_o_da_meta_cujo_numero_comeca_igual()
    {
        var c = await _api.CreateUserClientAsync();
        var origem = await ApiData.CriarContaAsync(c, "Corrente");
        var destino = await ApiData.CriarContaAsync(c, "Poupança");
        var criar = async () => (await (await c.PostAsJsonAsync("/api/Metas", new { MetaNome = "Meta", MetaValorAlvo = 1000m })).ReadJsonAsync()).GetProperty("metaId").GetInt32();
        var a = await criar();
        int b;
        do b = await criar(); while (!$"{b}".StartsWith($"{a}")); // meta 1 e meta 10, por exemplo
        (await c.PutAsJsonAsync($"/api/Metas/{b}", new { MetaContaOrigemId = origem, MetaContaDestinoId = destino, MetaValorMensal = 100m })).EnsureSuccessStatusCode();
        (await c.PutAsJsonAsync($"/api/Metas/{a}", new { MetaContaOrigemId = origem, MetaContaDestinoId = destino, MetaValorMensal = 30m })).EnsureSuccessStatusCode();
        (await c.DeleteAsync($"/api/Metas/{a}")).EnsureSuccessStatusCode();

        // Only b's contribution row, tagged META-{b}, may survive the deletion of a. A match on
        // the tag's prefix would also reach it, since b's id begins with a's.
        var aporteB = await _api.WithDbAsync(db => db.Movimentacaos
            .Where(m => m.MovimentacaoObs == $"META-{b}" && !m.IsDeleted).Select(m => m.MovimentacaoValor).ToListAsync());
        Assert.Equal(new[] { -100m }, aporteB);
    }
}
