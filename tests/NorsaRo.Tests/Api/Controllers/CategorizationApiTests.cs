/*
 * Checks that training the categorizer on the user's own categorized entries yields a rule that
 * Suggest then returns. The entries are inserted through the database context rather than the
 * entry route, so no rule exists before Train; the test expects exactly one new rule and one
 * suggestion pointing at the Mercado category.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;

namespace NorsaRo.Tests.Api;

public class CategorizationApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public CategorizationApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Regra_do_treinamento_vira_sugestao()
    {
        var c = await _api.CreateAdminClientAsync();
        // The id is read right after CreateAdminClientAsync and used as the owner of the entries
        // inserted below.
        var me = _api.UltimoUsuarioId;
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var mercado = await ApiData.CriarCategoriaAsync(c, "Mercado");
        // Two categorized entries that came in without the entry form (which learns a rule by itself), as an import brings them.
        await _api.WithDbAsync(db =>
        {
            // Ids 1 and 2 share one description and category, dated 7 and 14 days back; from both,
            // Train must report one new rule (regrasNovas 1).
            foreach (var id in new[] { 1, 2 })
                db.Movimentacaos.Add(new Movimentacao { UsuarioId = me, MovimentacaoId = id, ContaId = conta, CategoriaId = mercado, MovimentacaoDesc = "SUPERMERCADO BOA COMPRA",
                    MovimentacaoValor = -80m, MovimentacaoData = DateTimeHelper.Today.AddDays(-7 * id), MovimentacaoPosicao = "C", SyncId = Guid.NewGuid(), UpdatedAt = 1 });
            return db.SaveChangesAsync();
        });

        var treino = await (await c.PostAsJsonAsync("/api/Categorization/Train", new { })).ReadJsonAsync();
        Assert.Equal(1, treino.GetProperty("regrasNovas").GetInt32());

        var sugestoes = await (await c.PostAsJsonAsync("/api/Categorization/Suggest", new { Descricao = "SUPERMERCADO BOA COMPRA" })).ReadJsonAsync();
        // categoriaId is read as Int16 to compare with the short id CriarCategoriaAsync returned.
        Assert.Equal(mercado, Assert.Single(sugestoes.EnumerateArray()).GetProperty("categoriaId").GetInt16());
    }
}
