/*
 * Grants each user a single time-limited trial, expires trials in bulk, revokes paid subscriptions
 * that stay lapsed past a grace period, and reads integer settings from the Parametros table.
 * GrantAsync checks, in order, that the user exists, has never had a trial and has no paid
 * premium. Only then does it read the configured days, ask the quota guard about Open Finance, and
 * save the trial together with the bank limit. ExpireDueAsync runs four steps in fixed order over
 * one shared DbContext: overdue trials, derived tests with live connections, lapsed paid
 * subscriptions, then a quota capacity alert. Its dry-run flag and user allowlist apply to every
 * step, and it counts each per-user failure and continues with the next user.
 */
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Trial Open Finance: concessão, expiração em massa e leitura de configuração.
/// Quem já assina pago é excluído da concessão.
/// </summary>
public class TrialService : ITrialService
{
    /// <summary>
    /// Shared by every step; each SaveChangesAsync writes everything currently tracked, which is
    /// why the catch blocks clear the change tracker.
    /// </summary>
    private readonly AlvaVanContext _context;
    private readonly IEntitlementService _entitlements;
    private readonly IPluggyQuotaGuard _quota;
    private readonly IPluggyConnectionCleaner _cleaner;
    private readonly IAppAuditLogger _audit;
    private readonly IConfiguration _config;
    private readonly ILogger<TrialService> _logger;

    /// <summary>
    /// Used when TRIAL_DIAS is absent from Parametros or does not parse as an integer.
    /// </summary>
    private const int TrialDiasPadrao = 7;

    /// <summary>Default da carência até revogar a assinatura paga vencida (dias).</summary>
    private const int CarenciaRevogacaoDiasPadrao = 3;

    /// <summary>Default da carência até LIMPAR as conexões Open Finance das assinaturas vencidas sem acesso ativo (dias).</summary>
    private const int CarenciaLimpezaDiasPadrao = 15;

    /// <summary>Prefixo no CancelReason que marca restauração manual do operador. A revogação automática
    /// não toca em linha com esse prefixo.</summary>
    private const string ManualOverrideMarker = "RESTAURADO MANUAL";

    public TrialService(
        AlvaVanContext context,
        IEntitlementService entitlements,
        IPluggyQuotaGuard quota,
        IPluggyConnectionCleaner cleaner,
        IAppAuditLogger audit,
        IConfiguration config,
        ILogger<TrialService> logger)
    {
        _context = context;
        _entitlements = entitlements;
        _quota = quota;
        _cleaner = cleaner;
        _audit = audit;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Returns Granted=false with a reason code at the first failed check: USUARIO_INVALIDO,
    /// JA_TEVE_TRIAL or JA_E_PREMIUM. A trial is still created when the Open Finance quota is
    /// refused; only OpenFinanceGranted differs.
    /// </summary>
    public async Task<TrialGrantResult> GrantAsync(short usuarioId, string source, CancellationToken ct = default)
    {
        // Idempotente: retorna sem escrita se já teve trial.
        var usuario = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioId == usuarioId && !u.IsDeleted, ct);
        if (usuario is null)
            return new TrialGrantResult { Granted = false, Reason = "USUARIO_INVALIDO" };

        // Any existing row blocks a new grant, whether expired or not, so a user gets at most one
        // trial through this method.
        var existente = await _context.UsuarioTrials.FirstOrDefaultAsync(t => t.UsuarioId == usuarioId, ct);
        if (existente is not null)
            return new TrialGrantResult { Granted = false, Reason = "JA_TEVE_TRIAL", Trial = existente };

        var ents = await _entitlements.GetAsync(usuarioId, ct);
        if (ents.IsPremiumPago)
            return new TrialGrantResult { Granted = false, Reason = "JA_E_PREMIUM" };

        var now = UtcDb.Now;
        // Example: TRIAL_DIAS "10" gives a ten-day trial; a missing or non-numeric value gives 7.
        var dias = await LerParametroIntAsync("TRIAL_DIAS", TrialDiasPadrao, ct);
        // Only the exact value 1 enables Open Finance; "0" or "2" disables it, and a missing or
        // unparseable value falls back to 1, so it stays enabled.
        var ofHabilitado = await LerParametroIntAsync("TRIAL_OF_ENABLED", 1, ct) == 1;

        var ofConcedido = false;
        if (ofHabilitado)
        {
            // The grant is a trial, so the trial pool is checked; when Open Finance is disabled by
            // parameter the quota is not consulted at all and the trial is granted without a
            // connection.
            var quota = await _quota.CanConnectAsync(usuarioId, isTrial: true, ct);
            ofConcedido = quota.Allowed;
        }

        // Source is normalized: " promo " is stored as "PROMO", and null or blank becomes
        // "SIGNUP".
        var trial = new UsuarioTrial
        {
            UsuarioId = usuarioId,
            TrialStartedAt = now,
            TrialEndsAt = now.AddDays(dias),
            TrialSource = string.IsNullOrWhiteSpace(source) ? "SIGNUP" : source.Trim().ToUpperInvariant(),
            OpenFinanceGranted = ofConcedido,
            CreatedAt = now,
            UpdatedAt = now,
        };
        _context.UsuarioTrials.Add(trial);

        // The bank limit changes only when Open Finance was granted; otherwise the user's current
        // value is left untouched.
        if (ofConcedido)
            usuario.MaxPluggyBancos = 1;

        // One save persists both the new trial row and the user's bank limit.
        await _context.SaveChangesAsync(ct);

        _logger.LogInformation("[TRIAL] Concedido a {UserId} (source={Source}, dias={Dias}, openFinance={Of}).",
            usuarioId, trial.TrialSource, dias, ofConcedido);

        // Written after the save, so a failed save produces no GRANT entry. The JSON is built by
        // hand and endsAt uses the round-trip "O" format.
        await _audit.LogAsync(new AppAuditEntry
        {
            Source = "TRIAL",
            Operation = "GRANT",
            Status = "OK",
            UsuarioId = usuarioId,
            Action = trial.TrialSource,
            DetailJson = $"{{\"dias\":{dias},\"openFinance\":{(ofConcedido ? "true" : "false")},"
                         + $"\"endsAt\":\"{trial.TrialEndsAt:O}\"}}",
        });

        return new TrialGrantResult { Granted = true, OpenFinanceGranted = ofConcedido, Trial = trial };
    }

    /// <summary>
    /// Report counters include dry-run items, so a dry run shows how many rows a live run would
    /// touch.
    /// </summary>
    public async Task<TrialExpirationReport> ExpireDueAsync(CancellationToken ct = default)
    {
        // Trial:ExpirationDryRun=true simula (só loga); Trial:ExpirationUserAllowlist=123,456 limita
        // quais usuarios o job processa. Lista vazia/ausente = todos.
        var dryRun = string.Equals(_config["Trial:ExpirationDryRun"], "true", StringComparison.OrdinalIgnoreCase);
        var allowlist = ParseAllowlist(_config["Trial:ExpirationUserAllowlist"]);
        var now = UtcDb.Now;
        var expirados = 0;
        var comCleanup = 0;
        var revogados = 0;
        var revogadosComCleanup = 0;
        var pluggyDeletados = 0;
        var falhas = 0;

        bool Permitido(short uid) => allowlist is null || allowlist.Contains(uid);

        // 1) Trial Open Finance vencido.
        var usuariosComOf = await _context.PluggyConnections
            .Where(c => c.Status != "DISCONNECTED")
            .Select(c => c.UsuarioId)
            .Distinct()
            .ToListAsync(ct);

        // Trials not yet expired whose end time has arrived. This list is kept in memory because
        // step 2 uses it to exclude these users.
        var trialsVencidos = await _context.UsuarioTrials
            .Where(t => t.ExpiredAt == null && t.TrialEndsAt <= now)
            .ToListAsync(ct);

        foreach (var trial in trialsVencidos)
        {
            // Cancellation is checked per user and rethrown by the catch below, so the counters
            // collected so far are not returned.
            ct.ThrowIfCancellationRequested();
            if (!Permitido(trial.UsuarioId)) continue;
            try
            {
                // Não derruba acesso de quem já virou premium — só registra.
                var e = await _entitlements.GetAsync(trial.UsuarioId, ct);
                if (e.IsPremiumPago)
                {
                    if (!dryRun)
                    {
                        // ??= keeps an earlier conversion timestamp if one was already recorded.
                        trial.ConvertedAt ??= now;
                        trial.ExpiredAt = now;
                        trial.UpdatedAt = now;
                        await _context.SaveChangesAsync(ct);
                    }
                    _logger.LogInformation("[TRIAL] {UserId} converteu antes do fim — sem cleanup.", trial.UsuarioId);
                    continue;
                }

                // Cleanup runs only for users with a live connection and never in dry run; in dry
                // run limpou stays false.
                var cleanupIds = usuariosComOf.Contains(trial.UsuarioId);
                var limpou = false;
                if (cleanupIds && !dryRun)
                {
                    var cleanup = await _cleaner.CleanupAsync(trial.UsuarioId, "TRIAL_EXPIRED", ct);
                    pluggyDeletados += cleanup.DeletedPluggyItems;
                    // Counted as cleaned only when something was actually removed locally or at
                    // Pluggy.
                    limpou = cleanup.LocalConnectionsRemoved > 0 || cleanup.DeletedPluggyItems > 0;
                    if (limpou) comCleanup++;

                    // Partial Pluggy failures are recorded as an anomaly, but the trial is still
                    // marked expired below.
                    if (cleanup.FailedPluggyItemIds.Count > 0)
                    {
                        await _audit.LogAnomalyAsync(
                            "TRIAL", "CLEANUP_PARTIAL",
                            $"{{\"failedItems\":{cleanup.FailedPluggyItemIds.Count}}}",
                            usuarioId: trial.UsuarioId);
                    }
                }

                if (!dryRun)
                {
                    trial.ExpiredAt = now;
                    trial.UpdatedAt = now;
                    await _context.SaveChangesAsync(ct);
                }
                // Incremented in dry run too, even though nothing was written.
                expirados++;

                _logger.LogInformation("[TRIAL] Expirado {UserId} (of={Of}, cleanup={Cleanup}, dryRun={Dry}).",
                    trial.UsuarioId, trial.OpenFinanceGranted, limpou, dryRun);
                await _audit.LogAsync(new AppAuditEntry
                {
                    Source = "TRIAL",
                    Operation = "EXPIRE",
                    Status = dryRun ? "WARN" : "OK",
                    UsuarioId = trial.UsuarioId,
                    DetailJson = $"{{\"openFinance\":{(trial.OpenFinanceGranted ? "true" : "false")},"
                                 + $"\"cleanup\":{(limpou ? "true" : "false")},"
                                 + $"\"dryRun\":{(dryRun ? "true" : "false")}}}",
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                falhas++;
                _logger.LogError(ex, "[TRIAL] Falha ao expirar trial do usuario {UserId}.", trial.UsuarioId);
                await _audit.LogErrorAsync("TRIAL", "EXPIRE", ex, usuarioId: trial.UsuarioId);
                // Discards every pending tracked change so the next SaveChangesAsync does not
                // retry the write that just failed.
                _context.ChangeTracker.Clear();
            }
        }

        // 2) Teste derivado vencido com conexões ativas: sem acesso pago nem trial ativo e
        //    não processado no passo 1 → remove as conexões.
        if (usuariosComOf.Count > 0)
        {
            // Entitlements are fetched in one batch; a user missing from the result is skipped by
            // TryGetValue below.
            var entitlements = await _entitlements.GetManyAsync(usuariosComOf, ct);
            foreach (var userId in usuariosComOf)
            {
                ct.ThrowIfCancellationRequested();
                if (!Permitido(userId)) continue;
                // A user qualifies only with no paid access, no active trial, a trial already
                // ended, and no row in this run's step 1. Example: user 42 still has a connection,
                // but the trial was expired in an earlier run, so it is not in trialsVencidos and
                // is cleaned here.
                if (!entitlements.TryGetValue(userId, out var ents) || ents.IsPremiumPago || ents.IsTrial)
                    continue;
                if (!ents.TrialExpirado) continue;
                if (trialsVencidos.Any(t => t.UsuarioId == userId)) continue;

                try
                {
                    // Dry run counts the user as expired without calling the cleaner and without
                    // writing an audit entry.
                    if (dryRun)
                    {
                        _logger.LogInformation(
                            "[TRIAL] (dry-run) limparia conexoes do teste derivado vencido do usuario {UserId}.", userId);
                        expirados++;
                        continue;
                    }

                    var cleanup = await _cleaner.CleanupAsync(userId, "TRIAL_EXPIRED", ct);
                    pluggyDeletados += cleanup.DeletedPluggyItems;
                    if (cleanup.LocalConnectionsRemoved > 0 || cleanup.DeletedPluggyItems > 0)
                        comCleanup++;
                    // Counted as expired even when the cleaner removed nothing; comCleanup rises
                    // only when something was removed.
                    expirados++;

                    if (cleanup.FailedPluggyItemIds.Count > 0)
                    {
                        await _audit.LogAnomalyAsync(
                            "TRIAL", "CLEANUP_PARTIAL",
                            $"{{\"failedItems\":{cleanup.FailedPluggyItemIds.Count},\"derivado\":true}}",
                            usuarioId: userId);
                    }

                    await _audit.LogAsync(new AppAuditEntry
                    {
                        Source = "TRIAL",
                        Operation = "EXPIRE",
                        Status = "OK",
                        UsuarioId = userId,
                        DetailJson = "{\"derivado\":true,\"cleanup\":true}",
                    });
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    falhas++;
                    _logger.LogError(ex, "[TRIAL] Falha ao limpar teste derivado do usuario {UserId}.", userId);
                    await _audit.LogErrorAsync("TRIAL", "EXPIRE", ex, usuarioId: userId);
                    _context.ChangeTracker.Clear();
                }
            }
        }

        // 3) Assinatura paga vencida além da carência: bill_usuario_status=false e, após a
        //    carência de limpeza, remove as conexões Open Finance de quem não renovou.
        //    Trial:RevokeExpiredPaid=false desliga.
        if (!string.Equals(_config["Trial:RevokeExpiredPaid"], "false", StringComparison.OrdinalIgnoreCase))
        {
            // Revocation cutoff. Example with the default grace of 3: a run on day 10 gives a
            // cutoff of day 7, so a subscription expiring on day 6 is revoked and one expiring on
            // day 8 is not. Any integer in the setting is accepted.
            var corte = now.AddDays(-(int.TryParse(_config["Trial:RevokeGraceDays"], out var g)
                ? g : CarenciaRevogacaoDiasPadrao));
            // The cleanup grace defaults to 15 days, so connections are removed only when the
            // expiration is older than now minus 15.
            var graceLimpeza = int.TryParse(_config["Trial:CleanupGraceDays"], out var gl)
                ? gl : CarenciaLimpezaDiasPadrao;
            var corteLimpeza = now.AddDays(-graceLimpeza);

            // Only subscriptions still active with an expiration date before the cutoff; rows
            // already revoked are not selected again.
            var vencidos = await _context.BillUsuarios
                .Where(bu => bu.BillUsuarioStatus && bu.ExpirationDate != null
                             && bu.ExpirationDate < corte)
                .ToListAsync(ct);
            foreach (var sub in vencidos)
            {
                ct.ThrowIfCancellationRequested();
                if (!Permitido(sub.UsuarioId)) continue;
                // A CancelReason starting with the manual marker (any case) keeps the subscription
                // active on every run.
                if (!string.IsNullOrEmpty(sub.CancelReason)
                    && sub.CancelReason.StartsWith(ManualOverrideMarker, StringComparison.OrdinalIgnoreCase))
                    continue; // restauração manual do operador prevalece
                try
                {
                    // LifecycleStatus moves to EXPIRED only from ACTIVE; other lifecycle values
                    // stay as they are.
                    if (!dryRun)
                    {
                        sub.BillUsuarioStatus = false;
                        if (sub.LifecycleStatus == "ACTIVE") sub.LifecycleStatus = "EXPIRED";
                        sub.UpdatedAt = now;
                        await _context.SaveChangesAsync(ct);
                    }
                    // Counted in dry run as well, although nothing was changed.
                    revogados++;

                    // Entitlements are read after the revocation is saved, so the revoked row no
                    // longer counts. Another paid subscription or an active trial skips both the
                    // cleanup and the audit entry for this user.
                    var ents = await _entitlements.GetAsync(sub.UsuarioId, ct);
                    if (ents.IsPremiumPago || ents.IsTrial)
                        continue; // renovou nesse meio tempo → mantém o acesso
                    // Unlike step 1, any connection counts here, whatever its status. Cleanup
                    // needs the longer grace, a live run, and at least one connection row.
                    if (sub.ExpirationDate < corteLimpeza && !dryRun
                        && await _context.PluggyConnections.AnyAsync(c => c.UsuarioId == sub.UsuarioId, ct))
                    {
                        var cleanup = await _cleaner.CleanupAsync(sub.UsuarioId, "SUBSCRIPTION_EXPIRED", ct);
                        pluggyDeletados += cleanup.DeletedPluggyItems;
                        revogadosComCleanup++;
                        _logger.LogInformation("[TRIAL] Cota devolvida: user {UserId}, items={Items}.",
                            sub.UsuarioId, cleanup.DeletedPluggyItems);
                    }

                    // Written in dry run too, with Status WARN.
                    await _audit.LogAsync(new AppAuditEntry
                    {
                        Source = "TRIAL",
                        Operation = "REVOKE_EXPIRED_PAID",
                        Status = dryRun ? "WARN" : "OK",
                        UsuarioId = sub.UsuarioId,
                        DetailJson = $"{{\"billId\":{sub.BillId},\"expiration\":\"{sub.ExpirationDate:O}\","
                                     + $"\"dryRun\":{(dryRun ? "true" : "false")}}}",
                    });
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    falhas++;
                    _logger.LogError(ex, "[TRIAL] Falha ao revogar assinatura vencida do usuario {UserId}.", sub.UsuarioId);
                    await _audit.LogErrorAsync("TRIAL", "REVOKE_EXPIRED_PAID", ex, usuarioId: sub.UsuarioId);
                    _context.ChangeTracker.Clear();
                }
            }
        }

        // 4) Alerta operacional de capacidade da Pluggy.
        await _quota.CheckAndAlertAsync(ct);

        // Step 2's derived cleanups are folded into TrialsExpirados and TrialsComCleanup, together
        // with step 1.
        return new TrialExpirationReport
        {
            TrialsExpirados = expirados,
            TrialsComCleanup = comCleanup,
            AssinaturasRevogadas = revogados,
            AssinaturasComCleanup = revogadosComCleanup,
            ConexoesPluggyDeletadas = pluggyDeletados,
            Falhas = falhas,
            DryRun = dryRun,
        };
    }

    /// <summary>"1,17,42" → conjunto; ausente/vazio → null (todos são processados).</summary>
    private static HashSet<short>? ParseAllowlist(string? raw)
    {
        // Example: "12, x, 0, 42" yields {12, 42}; entries that are non-numeric, out of short
        // range or not positive become 0 and are dropped. A list with no valid entry returns null,
        // which processes every user.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var set = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => short.TryParse(x, out var n) ? n : (short)0)
            .Where(n => n > 0)
            .ToHashSet();
        return set.Count > 0 ? set : null;
    }

    /// <summary>
    /// Same read and default as GrantAsync uses for the trial length.
    /// </summary>
    public Task<int> DiasConfiguradosAsync(CancellationToken ct = default)
        => LerParametroIntAsync("TRIAL_DIAS", TrialDiasPadrao, ct);

    private async Task<int> LerParametroIntAsync(string chave, int padrao, CancellationToken ct)
    {
        // ParametroId is trimmed in the query, and the first matching row is taken with no
        // ordering.
        var valor = await _context.Parametros
            .AsNoTracking()
            .Where(p => p.ParametroId.Trim() == chave)
            .Select(p => p.ParametroValor)
            .FirstOrDefaultAsync(ct);
        // Example: " 10 " gives 10; "dez" or a missing row gives padrao.
        return valor != null && int.TryParse(valor.Trim(), out var n) ? n : padrao;
    }
}
