/*
 * Tests seed rows straight into the database through the fixture and then check that the admin
 * list pages, or the JSON endpoints behind them, return those rows. UsuarioAsync creates a user
 * through the API and reads back its short id. GravarAsync adds entities and saves them. Each test
 * ties its data to that fresh id, through e-mail, nickname, device id or item id, so it can find
 * its own rows among data left by other tests. The last tests check the error status passed
 * through for an unknown user, the sync call for a non-active connection, and the bank list shape
 * the page reads.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

/// <summary>The admin lists (anonymisation, recent accesses, desktop links, a user's Open Finance) and the user's Pluggy account list, as the Web asks the API for them.</summary>
[Collection(WebAppCollection.Name)]
public class AdminListasPagesTests
{
    private readonly WebAppFixture _web;
    public AdminListasPagesTests(WebAppFixture web) => _web = web;

    /// <summary>A user made at the API; returns the e-mail and the UsuarioId.</summary>
    private async Task<(string, short)> UsuarioAsync()
    {
        var email = $"l{Guid.NewGuid():N}@teste.com.br";
        await _web.CriarUsuarioAsync(email, "Senha123abc");
        // SingleAsync needs exactly one row; the Guid-based e-mail makes the match unique.
        return (email, await _web.ComBancoAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email).Select(u => u.UsuarioId).SingleAsync()));
    }

    /// <summary>
    /// Runs the action on the context, then saves; the result is the row count from
    /// SaveChangesAsync.
    /// </summary>
    private Task<int> GravarAsync(Action<NorsaRo.API.Data.AlvaVanContext> acao) => _web.ComBancoAsync(db => { acao(db); return db.SaveChangesAsync(); });

    [Fact]
    public async Task Anonimizacao_lista_a_conta_desativada_ha_mais_de_cinco_anos()
    {
        var admin = await _web.AdminAsync();
        var (email, uid) = await UsuarioAsync();
        // ExecuteUpdateAsync switches the account off in the database without loading the entity.
        await _web.ComBancoAsync(db => db.Usuarios.Where(u => u.UsuarioId == uid).ExecuteUpdateAsync(s => s.SetProperty(u => u.UsuarioStatus, false)));
        // The exclusion date is set six years back, past the five-year limit the test name states.
        await GravarAsync(db => db.UsuarioExclusaoLogs.Add(new UsuarioExclusaoLog { UsuarioId = uid, ExclusaoMotivo = "pedido", ExclusaoData = DateTime.UtcNow.AddYears(-6) }));

        var html = await PaginaAsync(admin, "/Admin/Anonimizacao");
        Assert.Contains(email, html);
        // The page must offer the anonymise link for exactly this id.
        Assert.Contains($"/Admin/AnonymizeUser/{uid}", html);
    }

    [Fact]
    public async Task Analytics_mostra_o_ultimo_acesso_pelo_app()
    {
        var admin = await _web.AdminAsync();
        var (email, uid) = await UsuarioAsync();
        // The device id is derived from the user id so it is unique per run, and the app version
        // is the marker looked for on the page.
        await GravarAsync(db => db.DeviceUsuarios.Add(new DeviceUsuario { DeviceId = "d-" + uid, DeviceType = 2, UsuarioId = uid, AppVersion = "9.8.7", PushToken = "", DeviceUsuarioUltimoAcesso = DateTime.Now }));

        var html = await PaginaAsync(admin, "/AnalyticsAdmin");
        Assert.Contains(email, html);
        Assert.Contains("9.8.7", html);
        // The page must not embed the text "HTTP 404" in place of the data.
        Assert.DoesNotContain("HTTP 404", html);
    }

    [Fact]
    public async Task Pagina_desktop_recebe_os_computadores_vinculados()
    {
        var admin = await _web.AdminAsync();
        var (email, uid) = await UsuarioAsync();
        // The nickname includes the user id so this computer can be picked out of the shared list.
        var apelido = "PC " + uid;
        await GravarAsync(db => db.DesktopVinculos.Add(new DesktopVinculo
        {
            UsuarioId = uid, InstalacaoPerfilId = Guid.NewGuid(), Apelido = apelido, SistemaOperacional = "Linux", AppVersao = "1.2.0",
            MachineSeedHash = Guid.NewGuid().ToString("N"), RefreshTokenHash = "h", CriadoEm = DateTime.UtcNow, UltimoUsoEm = DateTime.UtcNow,
        }));

        await PaginaAsync(admin, "/Admin/Desktop");
        var d = JsonDocument.Parse(await PaginaAsync(admin, "/Admin/GetDesktopVinculos")).RootElement;
        // Assert.Single with a predicate demands exactly one entry with this nickname and returns
        // it.
        var pc = Assert.Single(d.GetProperty("computadores").EnumerateArray(), c => c.GetProperty("apelido").GetString() == apelido);
        Assert.Equal(email, pc.GetProperty("usuarioEmail").GetString());
        Assert.Equal("ATIVO", pc.GetProperty("status").GetString());
        // The summary and per-system counts are checked with at least one, since other tests'
        // links share the database.
        Assert.True(d.GetProperty("resumo").GetProperty("pessoas").GetInt32() >= 1);
        Assert.Contains(d.GetProperty("porSo").EnumerateArray(), s => s.GetProperty("valor").GetString() == "Linux" && s.GetProperty("total").GetInt32() >= 1);
    }

    [Fact]
    public async Task Open_Finance_do_usuario_no_admin_e_contas_Pluggy_do_usuario()
    {
        var admin = await _web.AdminAsync();
        var (email, uid) = await UsuarioAsync();
        // The mapping is added to the connection's collection, so one Add on the connection saves
        // both rows.
        var con = new PluggyConnection { UsuarioId = uid, PluggyItemId = "item-web-" + uid, PluggyConnectorId = 0, ConnectorName = "Banco Web", Status = "ACTIVE", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
        con.AccountMappings.Add(new PluggyAccountMapping { UsuarioId = uid, PluggyAccountId = "acc-web-" + uid, PluggyAccountType = "BANK", PluggyAccountSubtype = "CHECKING_ACCOUNT", PluggyAccountName = "Corrente Web", CreatedAt = DateTime.Now });
        await GravarAsync(db => db.PluggyConnections.Add(con));

        var ov = JsonDocument.Parse(await PaginaAsync(admin, $"/Admin/UserOpenFinance/{uid}/data")).RootElement;
        Assert.Equal(uid, ov.GetProperty("user").GetProperty("usuarioId").GetInt16());
        Assert.Equal("Banco Web", Assert.Single(ov.GetProperty("connections").EnumerateArray()).GetProperty("connectorName").GetString());
        // The single mapping must list UNMAPPED among its issues.
        Assert.Contains("UNMAPPED", Assert.Single(ov.GetProperty("mappings").EnumerateArray()).GetProperty("issues").EnumerateArray().Select(i => i.GetString()));

        var usuario = await _web.EntrarAsync(email, "Senha123abc");
        // con.PluggyConnectionId is the key filled in when the row was saved, and the user reads
        // their own mappings with it.
        var contas = JsonDocument.Parse(await PaginaAsync(usuario, $"/Pluggy/GetAccountMappings?connectionId={con.PluggyConnectionId}")).RootElement;
        Assert.Equal("Corrente Web", Assert.Single(contas.EnumerateArray()).GetProperty("pluggyAccountName").GetString());
    }

    [Fact]
    public async Task Open_Finance_de_usuario_inexistente_responde_o_status_da_API()
    {
        // The page shows its error toast only when the answer is not ok.
        var r = await (await _web.AdminAsync()).GetAsync("/Admin/UserOpenFinance/-1/data");
        // An id that cannot exist must yield 404 from the Web, not a 200 with an empty body.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, r.StatusCode);
    }

    [Fact]
    public async Task Sincronizar_do_Open_Finance_envia_a_conexao_que_a_API_pede()
    {
        var (email, uid) = await UsuarioAsync();
        var con = new PluggyConnection { UsuarioId = uid, PluggyItemId = "item-sync-" + uid, PluggyConnectorId = 0, ConnectorName = "Banco Web", Status = "LOGIN_ERROR", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
        await GravarAsync(db => db.PluggyConnections.Add(con));
        var usuario = await _web.EntrarAsync(email, "Senha123abc");
        // The page script takes the connection id from either key spelling and sends it as
        // pluggyConnectionId, the name posted below.
        Assert.Contains("pluggyConnectionId: pick(c, 'connectionId', 'ConnectionId')", await PaginaAsync(usuario, "/Pluggy"));

        // A API só sincroniza conexões ACTIVE: a desta conta responde 404 (antes o corpo vazio dava 415).
        var r = await usuario.PostAsJsonAsync("/Pluggy/Sync", new { pluggyConnectionId = con.PluggyConnectionId });
        Assert.Equal(System.Net.HttpStatusCode.NotFound, r.StatusCode);
    }

    [Fact]
    public async Task Equiparacao_de_bancos_Pluggy_recebe_a_lista_de_bancos_que_a_pagina_le()
    {
        // Admin/PluggyBancos' "Mapear" does allBancos.forEach(b => b.bancoId, b.bancoNome, b.pluggyConnectorId).
        var bancos = JsonDocument.Parse(await PaginaAsync(await _web.AdminAsync(), "/Pluggy/GetBancos")).RootElement;
        Assert.Equal(JsonValueKind.Array, bancos.ValueKind);
        // The list must include the bank with ApiFactory.BancoId, with bancoId readable as Int16
        // and a bancoNome property present.
        Assert.Contains(bancos.EnumerateArray(), b => b.GetProperty("bancoId").GetInt16() == NorsaRo.Tests.Api.ApiFactory.BancoId && b.TryGetProperty("bancoNome", out _));
    }
}
