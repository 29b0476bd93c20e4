/*
 * Lets an admin run repair steps for one user's Pluggy data and report what happened to each one.
 * The user's ACTIVE connections are loaded, and each requested per-connection step runs in turn:
 * connector backfill, then hash backfill, then resync. Each step writes an OK, SKIPPED, DRY_RUN or
 * ERROR entry into one shared result list. Auto-confirm then runs once for the whole user. The
 * list is tallied into a summary, and only real runs are logged and alerted.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Security;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// Admin heal endpoint. Executes a set of "safe" recovery steps
    /// on behalf of an end user who contacted support. ALL steps pass through the
    /// same protectors as the user's own calls.
    ///
    /// Available steps (default: all):
    /// - backfill-connector: hydrate PluggyConnectorId/BancoId from the Pluggy item
    /// - backfill-hash: compute PluggyItemIdHash for rows without it
    /// - full-resync: clear LastSyncAt + refresh the item
    /// - auto-confirm: run confirmacao automatica de PENDING
    ///
    /// DryRun=true: returns the planned actions without mutating any data.
    /// </summary>
    [HttpPost("admin/users/{userId:int}/heal")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<ActionResult<AdminHealResultDTO>> AdminHeal(short userId, [FromBody] AdminHealRequestDTO request)
    {
        var adminId = GetUsuarioId();
        // A missing body becomes a default request, so all steps run with whatever DryRun value
        // the DTO defaults to.
        if (request == null) request = new AdminHealRequestDTO();
        var knownSteps = new[] { "backfill-connector", "backfill-hash", "full-resync", "auto-confirm" };
        // Step names are compared as exact strings with Contains, so an unknown name simply never
        // matches. A null or empty list selects all four known steps.
        var stepsToRun = request.Steps == null || request.Steps.Count == 0
            ? knownSteps.ToList()
            : request.Steps;

        // Entries are appended in execution order: per connection connector, hash, resync, and
        // then a single auto-confirm entry at the end.
        var result = new AdminHealResultDTO { DryRun = request.DryRun };

        // Confirm target user exists
        var target = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioId == userId && !u.IsDeleted);
        // Soft-deleted users count as not found, and no connection is read for them.
        if (target == null) return NotFound("Usuario nao encontrado");

        // Iterate all of the user's ACTIVE Pluggy connections
        var connections = await _context.PluggyConnections
            .Where(c => c.UsuarioId == userId && c.Status == "ACTIVE")
            .ToListAsync();

        // A user with no ACTIVE connection gets no per-connection entries, only the auto-confirm
        // one if it was requested.
        foreach (var conn in connections)
        {
            // ---- Step: backfill-connector ----
            if (stepsToRun.Contains("backfill-connector"))
            {
                // The skip needs both a positive connector id and a bank id. A row with a
                // connector but no matching bank is processed again on every run. This check comes
                // before the DryRun check, so dry runs also report SKIPPED.
                if (conn.PluggyConnectorId > 0 && conn.BancoId.HasValue)
                {
                    result.Steps.Add(new AdminHealStepResultDTO { Step = "backfill-connector", Target = $"connection:{conn.PluggyConnectionId}", Status = "SKIPPED", Detail = "Ja populado" });
                }
                else if (request.DryRun)
                {
                    result.Steps.Add(new AdminHealStepResultDTO { Step = "backfill-connector", Target = $"connection:{conn.PluggyConnectionId}", Status = "DRY_RUN", Detail = "Aplicaria backfill" });
                }
                else
                {
                    try
                    {
                        // The stored item id may be protected or plain, so it is unwrapped before
                        // it reaches the Pluggy client. The hash and resync steps repeat this.
                        var realId = _sensitiveDataProtector.IsProtected(conn.PluggyItemId)
                            ? _sensitiveDataProtector.Unprotect(conn.PluggyItemId)
                            : conn.PluggyItemId;
                        var item = await _pluggyClient.GetItemAsync(realId);

                        int connectorId = item.Connector?.Id ?? 0;
                        // A missing connector gives 0, and no bank lookup is done. The row then
                        // gets connector 0 and a null bank id, so it still fails the skip test
                        // next time.
                        Models.Banco? banco = connectorId > 0
                            ? await _context.Bancos.FirstOrDefaultAsync(b => b.PluggyConnectorId == connectorId)
                            : null;

                        conn.PluggyConnectorId = connectorId;
                        conn.BancoId = banco?.BancoId;
                        conn.UpdatedAt = DateTimeHelper.Now;
                        // Each step saves on its own. A later error in the same request does not
                        // undo changes already saved.
                        await _context.SaveChangesAsync();

                        result.Steps.Add(new AdminHealStepResultDTO
                        {
                            Step = "backfill-connector",
                            Target = $"connection:{conn.PluggyConnectionId}",
                            Status = "OK",
                            Detail = $"connectorId={connectorId} bancoId={banco?.BancoId}"
                        });
                    }
                    catch (Exception ex)
                    {
                        // An exception only records an ERROR entry. The loop goes on with the next
                        // step and the next connection.
                        result.Steps.Add(new AdminHealStepResultDTO
                        {
                            Step = "backfill-connector",
                            Target = $"connection:{conn.PluggyConnectionId}",
                            Status = "ERROR",
                            Detail = ex.Message
                        });
                    }
                }
            }

            // ---- Step: backfill-hash ----
            if (stepsToRun.Contains("backfill-hash"))
            {
                // Any non-empty hash counts as done. The hash is never recomputed here.
                if (!string.IsNullOrEmpty(conn.PluggyItemIdHash))
                {
                    result.Steps.Add(new AdminHealStepResultDTO { Step = "backfill-hash", Target = $"connection:{conn.PluggyConnectionId}", Status = "SKIPPED", Detail = "Hash ja populado" });
                }
                else if (request.DryRun)
                {
                    result.Steps.Add(new AdminHealStepResultDTO { Step = "backfill-hash", Target = $"connection:{conn.PluggyConnectionId}", Status = "DRY_RUN", Detail = "Aplicaria hash" });
                }
                else
                {
                    try
                    {
                        var realId = _sensitiveDataProtector.IsProtected(conn.PluggyItemId)
                            ? _sensitiveDataProtector.Unprotect(conn.PluggyItemId)
                            : conn.PluggyItemId;
                        // The hash is taken of the unwrapped id, not its protected form.
                        conn.PluggyItemIdHash = _sensitiveDataProtector.ComputeTokenHash(realId);
                        conn.UpdatedAt = DateTimeHelper.Now;
                        await _context.SaveChangesAsync();
                        result.Steps.Add(new AdminHealStepResultDTO { Step = "backfill-hash", Target = $"connection:{conn.PluggyConnectionId}", Status = "OK" });
                    }
                    catch (Exception ex)
                    {
                        result.Steps.Add(new AdminHealStepResultDTO
                        {
                            Step = "backfill-hash",
                            Target = $"connection:{conn.PluggyConnectionId}",
                            Status = "ERROR",
                            Detail = ex.Message
                        });
                    }
                }
            }

            // ---- Step: full-resync ----
            if (stepsToRun.Contains("full-resync"))
            {
                // There is no skip condition, so every active connection gets either a DRY_RUN or
                // a resync entry.
                if (request.DryRun)
                {
                    result.Steps.Add(new AdminHealStepResultDTO { Step = "full-resync", Target = $"connection:{conn.PluggyConnectionId}", Status = "DRY_RUN", Detail = "Chamaria PATCH /items" });
                }
                else
                {
                    try
                    {
                        // Clear watermark
                        conn.LastSyncAt = null;
                        conn.UpdatedAt = DateTimeHelper.Now;
                        // The cleared LastSyncAt is saved before the refresh call. If
                        // RefreshItemAsync throws, the watermark stays null and the step is
                        // reported as ERROR.
                        await _context.SaveChangesAsync();

                        var realId = _sensitiveDataProtector.IsProtected(conn.PluggyItemId)
                            ? _sensitiveDataProtector.Unprotect(conn.PluggyItemId)
                            : conn.PluggyItemId;
                        // The Detail text holds the status returned by the refresh, or is empty
                        // after "status=" when the response is null.
                        var response = await _pluggyClient.RefreshItemAsync(realId);

                        result.Steps.Add(new AdminHealStepResultDTO
                        {
                            Step = "full-resync",
                            Target = $"connection:{conn.PluggyConnectionId}",
                            Status = "OK",
                            Detail = "status=" + response?.Status
                        });
                    }
                    catch (Exception ex)
                    {
                        result.Steps.Add(new AdminHealStepResultDTO
                        {
                            Step = "full-resync",
                            Target = $"connection:{conn.PluggyConnectionId}",
                            Status = "ERROR",
                            Detail = ex.Message
                        });
                    }
                }
            }
        }

        // ---- Step: auto-confirm ----
        if (stepsToRun.Contains("auto-confirm"))
        {
            if (request.DryRun)
            {
                // The dry run only counts the user's PENDING transactions, with no filter on
                // connection. Nothing is confirmed.
                var pendentes = await _context.PluggyTransactions
                    .CountAsync(t => t.UsuarioId == userId && t.Status == "PENDING");
                result.Steps.Add(new AdminHealStepResultDTO { Step = "auto-confirm", Target = $"user:{userId}", Status = "DRY_RUN", Detail = $"Rodaria em {pendentes} PENDING" });
            }
            else
            {
                try
                {
                    // This runs after the connection loop, so it sees the connector, bank and hash
                    // values already saved in this request.
                    var autoResult = await _autoConfirmService.AutoConfirmAllPendingAsync(userId);
                    result.Steps.Add(new AdminHealStepResultDTO
                    {
                        Step = "auto-confirm",
                        Target = $"user:{userId}",
                        Status = "OK",
                        Detail = $"confirmed={autoResult.Confirmed} failed={autoResult.Failed}"
                    });
                }
                catch (Exception ex)
                {
                    result.Steps.Add(new AdminHealStepResultDTO
                    {
                        Step = "auto-confirm",
                        Target = $"user:{userId}",
                        Status = "ERROR",
                        Detail = ex.Message
                    });
                }
            }
        }

        // Example: two connections with all steps. The first gives SKIPPED, SKIPPED, OK; the
        // second gives OK, OK, ERROR; auto-confirm is OK. That makes 4 OK, 1 ERROR and 2 SKIPPED,
        // shown as "4 OK, 1 erros, 2 skipped".
        var okCount = result.Steps.Count(s => s.Status == "OK");
        var errCount = result.Steps.Count(s => s.Status == "ERROR");
        var skippedCount = result.Steps.Count(s => s.Status == "SKIPPED");
        var dryRunCount = result.Steps.Count(s => s.Status == "DRY_RUN");

        // A dry run leaves out OK and error counts, since those statuses are not produced on that
        // path.
        result.Summary = request.DryRun
            ? $"DRY-RUN: {dryRunCount} acoes planejadas, {skippedCount} skipped"
            : $"{okCount} OK, {errCount} erros, {skippedCount} skipped";

        // Dry runs leave no usage log and send no admin alert.
        if (!request.DryRun)
        {
            await LogUsageAsync(userId, "ADMIN_SUPPORT_HEAL",
                $"admin={adminId} steps={string.Join(",", stepsToRun)} summary={result.Summary}");
            // The alert task is discarded, so the response does not wait for it, and its failure
            // is not seen here.
            _ = _adminAlerts.NotifyAsync(
                "Heal em usuario",
                GetAdminEmail(),
                $"userId={userId} steps={string.Join(",", stepsToRun)} summary={result.Summary}",
                HttpContext);
        }

        // Per-step errors still return 200. Callers must read Status on each entry or read the
        // summary.
        return Ok(result);
    }

    /// <summary>
    /// A private nested holder of eight integer limits named by tier and two string flags. Only its
    /// shape is defined here.
    /// </summary>
    private class PluggyLimitsConfig
    {
        public int BankFree { get; set; }
        public int CcFree { get; set; }
        public int BankPremium { get; set; }
        public int CcPremium { get; set; }
        public int ConnFree { get; set; }
        public int ConnPremium { get; set; }
        public int ConnPremiumPlus { get; set; }
        public int ConnPro { get; set; }
        /// <summary>
        /// The flags are strings and not bools, with defaults of "0" and "1" when no value is
        /// assigned.
        /// </summary>
        public string HideConnectBtn { get; set; } = "0";
        public string WebhookMonitor { get; set; } = "1";
    }
}
