using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Services.Billing;

namespace NorsaRo.API.Services;

/// <summary>
/// Reconciliacao server-side de assinaturas Google Play.
///
/// Consulta a Google para cada assinatura GOOGLE com token (ativa no banco ou com
/// ExpirationDate dentro dos ultimos 40 dias) e compara validade e status com o banco.
///   - Se a consulta nao traz expiracao, nao mexe: so registra anomalia na auditoria.
///   - IGNORA linhas com CancelReason marcada como restauracao manual.
///   - So considera usuarios ativos e nao excluidos.
///   - Pula produtos sem GoogleProductId e tokens provavelmente invalidos.
///
/// Auditoria consolidada por execucao (so anomalia detalhada).
///
/// SEGURANCA: roda em modo dry-run por padrao (Billing:ReconcileDryRun=true) — loga
/// o drift SEM gravar ate o modo ser desligado.
/// </summary>
public class BillingReconciliationService : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    /// <summary>
    /// Marcador de restauracao manual. Linhas com BillUsuario.CancelReason que
    /// COMECAM por este valor sao ignoradas pela reconciliacao.
    /// </summary>
    private const string ManualOverrideMarker = "RESTAURADO MANUAL";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<BillingReconciliationService> _logger;
    private readonly IConfiguration _config;

    public BillingReconciliationService(
        IServiceScopeFactory scopeFactory,
        ILogger<BillingReconciliationService> logger,
        IConfiguration config)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _config = config;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // aguarda o boot/migracao antes da 1a varredura
        try { await Task.Delay(InitialDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        // The timer starts after the first sweep is scheduled, so sweeps run about every 24 hours
        // from the first one; a sweep that overruns a tick is followed immediately by the next.
        using var timer = new PeriodicTimer(Interval);
        do
        {
            // Any failure other than cancellation is logged and the loop waits for the next tick
            // instead of stopping the service.
            try { await RunOnceAsync(stoppingToken); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[BILLING-RECONCILE] Falha na varredura.");
            }
        }
        while (await SafeWaitAsync(timer, stoppingToken));
    }

    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        // Cancellation during the wait ends the loop quietly instead of surfacing an exception
        // from the host.
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// Executa uma varredura. Respeita o mesmo dry-run do ciclo. Erro por item fica
    /// so no log de auditoria.
    /// </summary>
    public async Task RunOnceAsync(CancellationToken ct)
    {
        // Only an explicit "false" disables the sweep; a missing or any other value leaves it
        // running.
        if (string.Equals(_config["Billing:ReconcileEnabled"], "false", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("[BILLING-RECONCILE] desabilitado (Billing:ReconcileEnabled=false).");
            return;
        }

        bool dryRun = !string.Equals(_config["Billing:ReconcileDryRun"], "false", StringComparison.OrdinalIgnoreCase);
        // Dry run stays on unless the setting is exactly "false", ignoring case, so a missing,
        // empty or misspelled value keeps writes off.
        var pkg = _config["Billing:GooglePackageName"] ?? "com.normedor.norsaro";

        // A scope per sweep gives each run its own context and validator, since this hosted
        // service outlives a request scope.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AlvaVanContext>();
        var validator = scope.ServiceProvider.GetRequiredService<GooglePlayPurchaseValidator>();
        var audit = scope.ServiceProvider.GetRequiredService<IAppAuditLogger>();

        var now = DateTime.UtcNow;
        // The 40-day window also picks up inactive rows that expired recently, so a renewal the
        // store saw but the database missed can still be reactivated.
        var cutoff = now.AddDays(-40);

        var candidatas = await db.BillUsuarios
            .Include(b => b.Bill)
            .Where(b => b.Provider == "GOOGLE"
                        && b.PurchaseToken != null
                        && b.PurchaseToken != ""
                        && (b.BillUsuarioStatus
                            || (b.ExpirationDate != null && b.ExpirationDate >= cutoff)))
            .ToListAsync(ct);

        // Usuarios ativos e nao excluidos: so as assinaturas deles entram.
        var usuariosMarcados = await db.Usuarios
            .Where(u => u.UsuarioStatus && !u.IsDeleted)
            .Select(u => u.UsuarioId)
            .ToListAsync(ct);
        // A HashSet keeps the per-row user check constant time instead of scanning the list for
        // every candidate.
        var marcadosSet = new HashSet<short>(usuariosMarcados);

        int checados = 0, drift = 0, aplicados = 0, pulados = 0, inativos = 0, tokenInvalido = 0, erros = 0;

        foreach (var bu in candidatas)
        {
            // Cancellation is checked before each row so a shutdown stops between store calls
            // rather than after the whole list.
            ct.ThrowIfCancellationRequested();

            // restauracao manual e INTOCAVEL pela reconciliacao — nem EXPIRA nem
            // CORRIGE, em qualquer direcao.
            if (!string.IsNullOrEmpty(bu.CancelReason)
                && bu.CancelReason.StartsWith(ManualOverrideMarker, StringComparison.OrdinalIgnoreCase))
            {
                pulados++;
                continue;
            }

            // usuario inativo ou excluido — nunca entra.
            if (!marcadosSet.Contains(bu.UsuarioId))
            {
                inativos++;
                continue;
            }

            var productId = bu.Bill?.GoogleProductId;
            if (string.IsNullOrWhiteSpace(productId)) { pulados++; continue; }
            // Rows reaching this point always have a non-empty token because of the query filter,
            // so only the length and order-id checks can reject them here.
            if (IsLikelyInvalidGoogleToken(bu.PurchaseToken, bu.OrderId)) { tokenInvalido++; continue; }
            checados++;

            try
            {
                var res = await validator.ValidateAsync(
                    productId!, bu.PurchaseToken!, bu.OrderId ?? string.Empty, pkg, ct);
                // A missing expiry leaves the row unchanged and is not counted as drift, only
                // logged as an anomaly.
                if (res.ExpirationDate is null)
                {
                    // produto desconhecido/consulta invalida — nao toca, so registra anomalia
                    await audit.LogAnomalyAsync("BILLING", "RECONCILE_NO_EXPIRY",
                        $"{{\"reason\":\"{res.Reason}\"}}",
                        bu.UsuarioId, "BillUsuario", bu.BillId);
                    continue;
                }

                var googleExp = res.ExpirationDate.Value.UtcDateTime;
                // With no expiry in the database, MinValue makes any store expiry count as more
                // than an hour of drift, so the row is always reported or corrected.
                var dbExp = bu.ExpirationDate ?? DateTime.MinValue;
                bool googleActive = googleExp > now;

                // Drift de validade (mais de 1h de diferenca) ou de status.
                bool expiryDrift = Math.Abs((googleExp - dbExp).TotalHours) > 1;
                // Status drift alone is enough: a row marked active whose store expiry has already
                // passed is flagged even when the dates agree.
                bool statusDrift = bu.BillUsuarioStatus != googleActive;
                if (!expiryDrift && !statusDrift) continue;

                drift++;
                // Diagnostico estruturado: registrado na auditoria.
                var detail =
                    $"{{\"dbExp\":\"{dbExp:o}\",\"googleExp\":\"{googleExp:o}\"," +
                    $"\"dbStatus\":{(bu.BillUsuarioStatus ? "true" : "false")},\"googleActive\":{(googleActive ? "true" : "false")}," +
                    $"\"dbAutoRenew\":{(bu.AutoRenew ? "true" : "false")},\"googleAutoRenew\":{(res.AutoRenewing ? "true" : "false")}}}";

                if (dryRun)
                {
                    await audit.LogWarnAsync("BILLING", "RECONCILE_DRYRUN",
                        $"drift uid={bu.UsuarioId}", bu.UsuarioId, detail);
                    _logger.LogInformation(
                        "[BILLING-RECONCILE][DRYRUN] uid={U} dbExp={D:o} googleExp={G:o} dbStatus={S} googleActive={A}",
                        bu.UsuarioId, dbExp, googleExp, bu.BillUsuarioStatus, googleActive);
                }
                else
                {
                    // Aplica a validade, o status e a renovacao automatica informados pela Google.
                    bu.ExpirationDate = googleExp;
                    bu.BillUsuarioStatus = googleActive;
                    bu.AutoRenew = res.AutoRenewing;
                    // mantem o LifecycleStatus (ACTIVE/EXPIRED) coerente com o status da Google.
                    if (!googleActive && bu.LifecycleStatus == "ACTIVE") bu.LifecycleStatus = "EXPIRED";
                    else if (googleActive && bu.LifecycleStatus == "EXPIRED") bu.LifecycleStatus = "ACTIVE";
                    bu.UpdatedAt = DateTime.UtcNow;
                    // Saving per row means a failure on one subscription does not roll back
                    // corrections already applied to earlier rows.
                    await db.SaveChangesAsync(ct);
                    aplicados++;
                    await audit.LogWarnAsync("BILLING", "RECONCILE_APPLIED",
                        $"corrigido uid={bu.UsuarioId}", bu.UsuarioId, detail);
                }
            }
            catch (Exception ex)
            {
                // A failure on one row is counted and audited, then the loop moves on to the
                // throttle and the next row.
                erros++;
                await audit.LogErrorAsync("BILLING", "RECONCILE_ITEM", ex,
                    bu.UsuarioId, "BillUsuario", bu.BillId);
            }

            // throttle (~150ms) — pra nao estourar quota da Google Play API
            try { await Task.Delay(150, ct); } catch (OperationCanceledException) { break; }
        }

        _logger.LogInformation(
            "[BILLING-RECONCILE] fim. checados={C} drift={D} aplicados={A} pulados={P} inativos={I} tokenInvalido={T} erros={E} dryRun={DR}",
            checados, drift, aplicados, pulados, inativos, tokenInvalido, erros, dryRun);
        // Resumo consolidado da execucao (1 linha por varredura, nao 1 por conta).
        await audit.LogWarnAsync("BILLING", dryRun ? "RECONCILE_SWEEP_DRYRUN" : "RECONCILE_SWEEP",
            $"checados={checados} drift={drift} aplicados={aplicados} pulados={pulados} inativos={inativos} tokenInvalido={tokenInvalido} erros={erros}",
            null,
            $"{{\"checados\":{checados},\"drift\":{drift},\"aplicados\":{aplicados},\"pulados\":{pulados},\"inativos\":{inativos},\"tokenInvalido\":{tokenInvalido},\"erros\":{erros},\"dryRun\":{(dryRun ? "true" : "false")}}}");
    }

    private static bool IsLikelyInvalidGoogleToken(string? purchaseToken, string? orderId)
    {
        if (string.IsNullOrWhiteSpace(purchaseToken))
            return true;

        var token = purchaseToken.Trim();
        // Tokens shorter than 40 characters after trimming are treated as invalid and never sent
        // to the store.
        if (token.Length < 40)
            return true;

        // A token equal to the order id, ignoring case and surrounding spaces, is treated as
        // invalid.
        if (!string.IsNullOrWhiteSpace(orderId) && token.Equals(orderId.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }
}
