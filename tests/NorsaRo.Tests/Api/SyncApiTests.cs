/*
 * Tests the sync endpoints. Push sends changes whose payload is JSON text, pull is asked for
 * everything with LastSyncTimestamp 0, and a GET lists accounts since a timestamp. Another user
 * who shares an account with the test user is seeded through ApiData.DonoQueCompartilhaAsync. The
 * checks cover a category's round trip, what a collaborator on a shared account may see or change,
 * and which authorship rows and paid flags a pull delivers.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;

namespace NorsaRo.Tests.Api;

public class SyncApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public SyncApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Push_de_categoria_volta_no_pull_seguinte()
    {
        var c = await _api.CreateUserClientAsync();
        // This is read right after the client is made and is sent as UsuarioId in the sync
        // requests below.
        var me = _api.UltimoUsuarioId;
        var syncId = Guid.NewGuid();
        // The payload is serialized on its own because each change carries it as a string.
        // CategoriaId is 0, so the pull below finds the category by its SyncId and description.
        var payload = JsonSerializer.Serialize(new { CategoriaId = 0, SyncId = syncId, UsuarioId = me, CategoriaDes = "Pets", CategoriaTipo = "D", CategoriaStatus = true });

        var push = await (await c.PostAsJsonAsync("/api/Sync/push", new
        {
            UsuarioId = me,
            ClientTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Changes = new[] { new { EntityType = "Categoria", EntityId = syncId.ToString(), Action = "UPSERT", Payload = payload } }
        })).ReadJsonAsync();
        Assert.Equal(1, push.GetProperty("processedCount").GetInt32());

        var pull = await (await c.PostAsJsonAsync("/api/Sync/pull", new { UsuarioId = me, LastSyncTimestamp = 0L })).ReadJsonAsync();
        // A LastSyncTimestamp of 0 must be answered as a full sync, so the pushed category comes
        // back whatever its timestamp.
        Assert.True(pull.GetProperty("isFullSync").GetBoolean());
        Assert.Contains(pull.GetProperty("categorias").EnumerateArray(),
            cat => cat.GetProperty("syncId").GetGuid() == syncId && cat.GetProperty("categoriaDes").GetString() == "Pets");
    }

    [Fact]
    public async Task Conta_compartilhada_nao_entrega_a_senha_do_dono_nem_abre_as_outras_contas_dele()
    {
        var c = await _api.CreateUserClientAsync();
        var me = _api.UltimoUsuarioId;
        var movSyncId = Guid.NewGuid();
        // The owner, with account 1 shared with me as collaborator and account 2 not shared.
        var dono = await ApiData.DonoQueCompartilhaAsync(_api, me, (db, dono) =>
            db.Movimentacaos.Add(new Movimentacao { UsuarioId = dono, MovimentacaoId = 1, ContaId = 2, MovimentacaoDesc = "Particular",
                MovimentacaoValor = -10m, MovimentacaoData = DateTime.Today, SyncId = movSyncId, UpdatedAt = 1 }));

        var contas = await (await c.GetAsync("/api/sync/contas?lastSync=0")).ReadJsonAsync();
        // Exactly one of the owner's accounts may be listed, the shared one. Account 2 holds the
        // private entry and must stay out.
        var casa = Assert.Single(contas.EnumerateArray(), x => x.GetProperty("usuarioId").GetInt16() == dono);
        // The statement unlock password must arrive as JSON null. GetProperty would throw if the
        // property were missing, so the field must be present but empty.
        Assert.Equal(JsonValueKind.Null, casa.GetProperty("contaSenhadesbloqueioExtrato").ValueKind);

        // An update naming the shared account but the id of the row in the unshared one.
        var payload = JsonSerializer.Serialize(new { MovimentacaoId = 1, SyncId = movSyncId, UsuarioId = dono, ContaId = 1, MovimentacaoValor = -10m,
            DataMovimentacao = DateTime.Today, MovimentacaoDescricao = "Alterada" });
        // The push response is read but not checked. What matters is the row afterwards, which
        // must keep its description and account 2, so a change naming shared account 1 cannot move
        // or rename the unshared entry.
        await (await c.PostAsJsonAsync("/api/Sync/push", new
        {
            UsuarioId = me,
            ClientTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Changes = new[] { new { EntityType = "Movimentacao", EntityId = movSyncId.ToString(), Action = "UPDATE", Payload = payload, OwnerUsuarioId = dono } }
        })).ReadJsonAsync();
        var mov = await _api.WithDbAsync(db => db.Movimentacaos.AsNoTracking().FirstAsync(m => m.UsuarioId == dono && m.SyncId == movSyncId));
        Assert.Equal(("Particular", (short?)2), (mov.MovimentacaoDesc, mov.ContaId));
    }
}

/// <summary>Own API host: SyncApiTests already makes the two users a class may sign up.</summary>
public class SyncPullApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public SyncPullApiTests(ApiFactory api) => _api = api;

    /// <summary>
    /// Every pull here starts from timestamp 0 and sets SupportsSharedAccounts, the flag under
    /// which shared-account rows are requested.
    /// </summary>
    private static async Task<JsonElement> PullAsync(HttpClient c, short me) =>
        await (await c.PostAsJsonAsync("/api/Sync/pull", new { UsuarioId = me, LastSyncTimestamp = 0L, SupportsSharedAccounts = true })).ReadJsonAsync();

    [Fact]
    public async Task Pull_de_conta_compartilhada_traz_so_a_autoria_das_movimentacoes_dela()
    {
        var c = await _api.CreateUserClientAsync();
        var me = _api.UltimoUsuarioId;
        // The owner, with account 1 shared with me and account 2 not shared, an entry in each with its authorship.
        var dono = await ApiData.DonoQueCompartilhaAsync(_api, me, (db, dono) =>
        {
            // Entry ids equal account ids, so authorship for MovimentacaoId 1 belongs to the
            // shared account and 2 to the private one.
            foreach (var id in new short[] { 1, 2 })
            {
                db.Movimentacaos.Add(new Movimentacao { UsuarioId = dono, MovimentacaoId = id, ContaId = id, MovimentacaoDesc = "Compra",
                    MovimentacaoValor = -10m, MovimentacaoData = DateTime.Today, SyncId = Guid.NewGuid(), UpdatedAt = 1 });
                db.MovimentacaoAutorias.Add(new MovimentacaoAutoria { OwnerUsuarioId = dono, MovimentacaoId = id, CriadoPorUsuarioId = dono,
                    DataCriacao = DateTime.UtcNow, SyncId = Guid.NewGuid(), UpdatedAt = 1 });
            }
        });

        var autorias = (await PullAsync(c, me)).GetProperty("movimentacaoAutorias").EnumerateArray()
            .Where(a => a.GetProperty("ownerUsuarioId").GetInt16() == dono).Select(a => a.GetProperty("movimentacaoId").GetInt64());
        // Only the authorship of entry 1 may arrive for the owner.
        Assert.Equal(new[] { 1L }, autorias);
    }

    [Fact]
    public async Task Pull_marca_como_pago_so_o_lancamento_confirmado()
    {
        var c = await _api.CreateUserClientAsync();
        var me = _api.UltimoUsuarioId;
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var aberto = (await ApiData.LancarAsync(c, conta, null, -30m, DateTimeHelper.Today, "Luz")).GetProperty("movimentacaoId").GetInt64();
        var pago = (await ApiData.LancarAsync(c, conta, null, -20m, DateTimeHelper.Today, "Água")).GetProperty("movimentacaoId").GetInt64();
        (await c.PostAsync($"/api/Movimentacoes/Confirmar/{pago}", null)).EnsureSuccessStatusCode();

        // Keying by id lets each entry's paid flag be checked on its own: only the one confirmed
        // through Confirmar must arrive as paid.
        var movs = (await PullAsync(c, me)).GetProperty("movimentacoes").EnumerateArray()
            .ToDictionary(m => m.GetProperty("movimentacaoId").GetInt64(), m => m.GetProperty("movimentacaoPago").GetBoolean());
        Assert.Equal((false, true), (movs[aberto], movs[pago]));
    }
}
