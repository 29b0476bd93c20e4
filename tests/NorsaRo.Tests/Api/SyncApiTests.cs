using System.Net.Http.Json;
using System.Text.Json;

namespace NorsaRo.Tests.Api;

public class SyncApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public SyncApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Push_de_categoria_volta_no_pull_seguinte()
    {
        var c = await _api.CreateUserClientAsync();
        var me = _api.UltimoUsuarioId;
        var syncId = Guid.NewGuid();
        var payload = JsonSerializer.Serialize(new { CategoriaId = 0, SyncId = syncId, UsuarioId = me, CategoriaDes = "Pets", CategoriaTipo = "D", CategoriaStatus = true });

        var push = await (await c.PostAsJsonAsync("/api/Sync/push", new
        {
            UsuarioId = me,
            ClientTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Changes = new[] { new { EntityType = "Categoria", EntityId = syncId.ToString(), Action = "UPSERT", Payload = payload } }
        })).ReadJsonAsync();
        Assert.Equal(1, push.GetProperty("processedCount").GetInt32());

        var pull = await (await c.PostAsJsonAsync("/api/Sync/pull", new { UsuarioId = me, LastSyncTimestamp = 0L })).ReadJsonAsync();
        Assert.True(pull.GetProperty("isFullSync").GetBoolean());
        Assert.Contains(pull.GetProperty("categorias").EnumerateArray(),
            cat => cat.GetProperty("syncId").GetGuid() == syncId && cat.GetProperty("categoriaDes").GetString() == "Pets");
    }
}
