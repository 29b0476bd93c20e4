/*
 * Tests the desktop pulling Open Finance data from a cloud API running in memory. LigadoAsync
 * seeds a cloud user with one bank connection, account and pending transaction. It links the
 * desktop's active profile to that user by storing the cloud token and origin, and returns a
 * desktop factory aimed at the cloud plus a client signed in to the local profile. One test syncs
 * and reads the mirrored account; the other marks the mirrored transaction accepted on the desktop
 * and checks that the next sync leaves a discard reason on the cloud row.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Tests.Api;

/// <summary>The desktop's Open Finance pull (POST api/Pluggy/sync, DesktopOpenFinanceSync) from the cloud's API in memory.</summary>
public class DesktopOpenFinanceNaNuvemTests : IClassFixture<ExportDesktopApiFactory>, IClassFixture<DesktopApiFactory>
{
    private readonly ExportDesktopApiFactory _nuvem;
    private readonly DesktopApiFactory _desktop;
    public DesktopOpenFinanceNaNuvemTests(ExportDesktopApiFactory nuvem, DesktopApiFactory desktop) => (_nuvem, _desktop) = (nuvem, desktop);

    /// <summary>A cloud user with one bank account and one pending transaction; the desktop's profile in use linked to it.</summary>
    private async Task<(WebApplicationFactory<Program> Desktop, HttpClient C, short Ativo, long Tx)> LigadoAsync()
    {
        // This client keeps the cloud user's bearer token, which is later stored as the link's
        // access token.
        var web = await _nuvem.CreateUserClientAsync();
        var uid = _nuvem.UltimoUsuarioId;
        var tx = await _nuvem.WithDbAsync(async db =>
        {
            // Ids are built from the user id so repeated calls do not clash.
            var con = new PluggyConnection { UsuarioId = uid, PluggyItemId = $"item-{uid}", PluggyConnectorId = 601, Status = "ACTIVE", CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now };
            con.AccountMappings.Add(new PluggyAccountMapping { UsuarioId = uid, PluggyAccountId = $"acc-{uid}", PluggyAccountType = "BANK", PluggyBalance = 4450.37m, CreatedAt = DateTime.Now });
            db.PluggyConnections.Add(con);
            // Saved first so the account mapping has its generated id before the transaction
            // refers to it.
            await db.SaveChangesAsync();
            var t = new PluggyTransaction { UsuarioId = uid, PluggyAccountMappingId = con.AccountMappings.First().PluggyAccountMappingId, PluggyExternalId = $"ext-{uid}",
                TransactionDate = DateTime.Today, Description = "CONTA DE LUZ", Amount = -187.45m, Type = "DEBIT", Status = "PENDING", CreatedAt = DateTime.Now };
            db.PluggyTransactions.Add(t);
            await db.SaveChangesAsync();
            return t.PluggyTransactionId;
        });

        // Signs in on the plain desktop factory to get the active profile and its local token.
        var local = DesktopVinculoNaNuvemTests.Cliente(_desktop);
        var signin = await (await local.PostAsync("/api/Desktop/profile/signin", null)).ReadJsonAsync();
        var ativo = _desktop.Services.GetRequiredService<IProfileRegistry>().ActiveId!.Value;
        // The link holds the cloud user's token, valid for an hour, and the same cloud origin that
        // the rights store gets below.
        _desktop.Services.GetRequiredService<IContaNuvemStore>().Gravar(ativo, new ContaNuvem
        {
            Email = "ana@exemplo.com.br", VinculadoEm = DateTime.UtcNow, OrigemNuvem = "http://nuvem",
            AccessToken = web.DefaultRequestHeaders.Authorization!.Parameter, AccessTokenAte = DateTime.UtcNow.AddHours(1),
        });
        // The profile's cloud rights come from this cloud (another class may have left another server's there).
        _desktop.Services.GetRequiredService<IDireitoNuvemStore>().Gravar(ativo, "{}", "http://nuvem", uid);
        // A desktop factory aimed at the in-memory cloud. The calling test disposes it.
        var desktop = DesktopVinculoNaNuvemTests.NaNuvem(_desktop, _nuvem);
        var c = DesktopVinculoNaNuvemTests.Cliente(desktop);
        // The client acts as the local profile, not as the cloud user.
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", signin.GetProperty("token").GetString());
        return (desktop, c, ativo, tx);
    }

    [Fact]
    public async Task Conta_do_banco_espelhada_aparece_na_lista_que_a_Web_do_computador_pede()
    {
        var (desktop, c, ativo, _) = await LigadoAsync();
        // Disposes the factory LigadoAsync made when the test ends.
        using var _ = desktop;
        // The finally removes the stored link so later tests on the shared desktop fixture start
        // unlinked.
        try
        {
            Assert.True((await (await c.PostAsync("/api/Pluggy/sync", null)).ReadJsonAsync()).GetProperty("ok").GetBoolean());
            // The desktop Web's Pluggy/GetAccountMappings asks api/pluggy/accounts.
            var conta = Assert.Single((await (await c.GetAsync("/api/Pluggy/accounts")).ReadJsonAsync()).EnumerateArray());
            // The balance seeded in the cloud arrives unchanged on the desktop.
            Assert.Equal(4450.37m, conta.GetProperty("pluggyBalance").GetDecimal());
        }
        finally { _desktop.Services.GetRequiredService<IContaNuvemStore>().Apagar(ativo); }
    }

    [Fact]
    public async Task Lancamento_confirmado_no_computador_sai_da_fila_da_nuvem_no_proximo_sync()
    {
        var (desktop, c, ativo, tx) = await LigadoAsync();
        using var _ = desktop;
        try
        {
            (await c.PostAsync("/api/Pluggy/sync", null)).EnsureSuccessStatusCode();
            // A scope is opened because the context is resolved per scope. The desktop row is
            // found by the same PluggyTransactionId that the cloud assigned.
            using (var escopo = _desktop.Services.CreateScope())
                await escopo.ServiceProvider.GetRequiredService<AlvaVanContext>().PluggyTransactions.Where(t => t.PluggyTransactionId == tx)
                    .ExecuteUpdateAsync(s => s.SetProperty(t => t.Status, "ACCEPTED").SetProperty(t => t.ProcessedAt, DateTime.Now));

            (await c.PostAsync("/api/Pluggy/sync", null)).EnsureSuccessStatusCode();
            // AsNoTracking reads the row as stored after the second sync.
            var naNuvem = await _nuvem.WithDbAsync(db => db.PluggyTransactions.AsNoTracking().SingleAsync(t => t.PluggyTransactionId == tx));
            // The second sync has to carry the desktop's acceptance back, which the cloud records
            // as this discard reason.
            Assert.Equal(DesktopOpenFinanceSync.MotivoImportadoNoDesktop, naNuvem.DiscardReason);
        }
        finally { _desktop.Services.GetRequiredService<IContaNuvemStore>().Apagar(ativo); }
    }
}
