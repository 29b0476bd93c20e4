/*
 * Keeps local accounts (Conta) in step with balances reported by Pluggy, and serves the admin
 * endpoints for Pluggy limits and connection cleanup. UpdateAccountBalancesAsync fetches live
 * accounts from the Pluggy client and refreshes the matching mapping rows.
 * UpdateAccountBalancesFromPluggyAsync uses only the balances already stored on the mappings. Both
 * add up the mapped balances for each Conta and copy the total onto it. UpdateAccountBalancesAsync
 * never calls SaveChangesAsync, so its edits stay pending in the shared context until a later
 * save, such as the one inside LogUsageAsync. The admin endpoints read and write Parametros rows
 * and delete Pluggy items, either alongside a local connection or with none.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Security;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    /// <summary>Update account balances via API.</summary>
    private async Task UpdateAccountBalancesAsync(PluggyConnection connection)
    {
        // Errors are logged and swallowed, so one failing connection never breaks its caller, and
        // edits made before the failure stay tracked in the context.
        try
        {
            // Only the access flag is used; without access the method returns before any API call
            // or change.
            var (hasAccess, _, _, _) = await CheckPluggyAccessAsync(connection.UsuarioId);
            if (!hasAccess)
            {
                _logger.LogInformation("[PLUGGY] User {UserId} no longer has access, skipping balance update", connection.UsuarioId);
                return;
            }
            // Mappings are loaded once, so each API account is matched in memory rather than by a
            // query per account.
            var pluggyAccounts = await _pluggyClient.GetAccountsAsync(connection.PluggyItemId);
            var existingMappings = await _context.PluggyAccountMappings.Where(m => m.PluggyConnectionId == connection.PluggyConnectionId).ToListAsync();

            foreach (var pa in pluggyAccounts)
            {
                // An API account with no existing mapping is ignored, because this method only
                // updates mappings and never creates them.
                var mapping = existingMappings.FirstOrDefault(m => m.PluggyAccountId == pa.Id);
                if (mapping != null)
                {
                    mapping.PluggyBalance = pa.GetEffectiveBalance();
                    mapping.PluggyCurrencyCode = pa.CurrencyCode;
                    mapping.PluggyBalanceUpdatedAt = DateTimeHelper.Now;
                    MapCreditDataToMapping(mapping, pa);
                }
            }

            // Sync aggregated balance to Conta table, including credit card closing/due dates
            var accountGroups = existingMappings
                .Where(m => m.ContaId.HasValue && m.PluggyBalance.HasValue)
                .GroupBy(m => m.ContaId!.Value);
            // Mappings without a linked Conta or a balance are left out, and the rest are summed
            // per Conta; for example, two mappings on Conta 7 with 100.50 and -20.00 set its
            // balance to 80.50.
            foreach (var grp in accountGroups)
            {
                var totalBalance = grp.Sum(m => m.PluggyBalance!.Value);
                // The filter on UsuarioId means a mapping that points at another user's Conta
                // changes nothing.
                var conta = await _context.Conta.FirstOrDefaultAsync(c => c.ContaId == grp.Key && c.UsuarioId == connection.UsuarioId);
                if (conta != null)
                {
                    conta.ContaSaldoAtual = totalBalance;
                    conta.ContaPluggyUltimaAtualizacao = DateTimeHelper.Now;
                    conta.ContaPluggySts = 1;

                    // Credit Card Billing Dates
                    var isCredit = (conta.ContaTipo ?? "").Trim() == "R";
                    // A Conta with type "R", after trimming, is handled as a credit card, and only
                    // those get billing days.
                    if (isCredit)
                    {
                        // Only the first CREDIT mapping in the group that has a close or due date
                        // supplies the days; any others are ignored.
                        var creditMapping = grp.FirstOrDefault(m => m.PluggyAccountType == "CREDIT" && (m.PluggyBalanceCloseDate.HasValue || m.PluggyBalanceDueDate.HasValue));
                        if (creditMapping != null)
                        {
                            // Days already set on the Conta are never overwritten; a close date on
                            // the 15th fills an empty ContaFechamentofatura with 15.
                            if (!conta.ContaFechamentofatura.HasValue)
                            {
                                int? dayClose = creditMapping.PluggyBalanceCloseDate?.Day;
                                // The range check keeps the value a valid day of the month before
                                // it is narrowed to short.
                                if (dayClose.HasValue && dayClose.Value >= 1 && dayClose.Value <= 31)
                                    conta.ContaFechamentofatura = (short)dayClose.Value;
                            }
                            if (!conta.ContaVencimentoFatura.HasValue)
                            {
                                int? dayDue = creditMapping.PluggyBalanceDueDate?.Day;
                                if (dayDue.HasValue && dayDue.Value >= 1 && dayDue.Value <= 31)
                                    conta.ContaVencimentoFatura = (short)dayDue.Value;
                            }
                        }
                    }

                    // UpdatedAt is Unix milliseconds in UTC, and every balance write also gets a
                    // fresh SyncId.
                    conta.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    conta.SyncId = Guid.NewGuid();
                    var mappingCount = grp.Count();
                    _logger.LogInformation("[PLUGGY] 💰 Balance updated: Conta {ContaId} ({ContaDes}) = {Balance:N2} (from {Count} mapping(s))", conta.ContaId, conta.ContaDes, totalBalance, mappingCount);
                }
            }
        }
        catch (Exception ex)
        {
            // Nothing is rethrown, so the caller cannot tell that this connection failed.
            _logger.LogError(ex, "[PLUGGY] Error updating balances for connection {ConnectionId}", connection.PluggyConnectionId);
        }
    }

    /// <summary>Copy the stored Pluggy balances of a connection to Conta.</summary>
    private async Task UpdateAccountBalancesFromPluggyAsync(short usuarioId, int connectionId)
    {
        // Unlike UpdateAccountBalancesAsync, this makes no API call and does not check access; it
        // only copies what the mappings already hold.
        try
        {
            var mappings = await _context.PluggyAccountMappings
                .Where(m => m.PluggyConnectionId == connectionId && m.ContaId.HasValue)
                .ToListAsync();

            // The query already drops unlinked mappings, so this step only removes those without a
            // stored balance before grouping per Conta.
            var grouped = mappings.Where(m => m.PluggyBalance.HasValue).GroupBy(m => m.ContaId!.Value);
            foreach (var grp in grouped)
            {
                var totalBalance = grp.Sum(m => m.PluggyBalance!.Value);
                // The query has no OrderBy, so which mapping counts as first follows database
                // order; its account id is used only when the Conta has none yet.
                var firstMapping = grp.First();
                var conta = await _context.Conta.FirstOrDefaultAsync(c => c.ContaId == grp.Key && c.UsuarioId == usuarioId);
                if (conta != null)
                {
                    conta.ContaSaldoAtual = totalBalance;
                    if (string.IsNullOrEmpty(conta.ContaPluggyId))
                    {
                        conta.ContaPluggyId = firstMapping.PluggyAccountId;
                    }
                    conta.ContaPluggyUltimaAtualizacao = DateTimeHelper.Now;
                    conta.ContaPluggySts = 1;

                    // Credit Card Billing Dates
                    var isCredit = (conta.ContaTipo ?? "").Trim() == "R";
                    if (isCredit)
                    {
                        var creditMapping = grp.FirstOrDefault(m => m.PluggyAccountType == "CREDIT" && (m.PluggyBalanceCloseDate.HasValue || m.PluggyBalanceDueDate.HasValue));
                        if (creditMapping != null)
                        {
                            if (!conta.ContaFechamentofatura.HasValue)
                            {
                                int? dayClose = creditMapping.PluggyBalanceCloseDate?.Day;
                                if (dayClose.HasValue && dayClose.Value >= 1 && dayClose.Value <= 31)
                                    conta.ContaFechamentofatura = (short)dayClose.Value;
                            }
                            if (!conta.ContaVencimentoFatura.HasValue)
                            {
                                int? dayDue = creditMapping.PluggyBalanceDueDate?.Day;
                                if (dayDue.HasValue && dayDue.Value >= 1 && dayDue.Value <= 31)
                                    conta.ContaVencimentoFatura = (short)dayDue.Value;
                            }
                        }
                    }

                    conta.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    conta.SyncId = Guid.NewGuid();
                    var mappingCount = grp.Count();
                    _logger.LogInformation("[PLUGGY] 💰 Initial balance set: Conta {ContaId} ({ContaDes}) = {Balance:N2} (from {Count} mapping(s))", conta.ContaId, conta.ContaDes, totalBalance, mappingCount);
                }
            }
            // A single save covers every Conta; if it throws, the error is logged and none of
            // these edits are stored.
            await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY] Error setting initial balances for connection {ConnectionId}", connectionId);
        }
    }

    /// <summary>
    /// The save runs at once and flushes every other pending change on the shared context too,
    /// including balance edits left unsaved by UpdateAccountBalancesAsync.
    /// </summary>
    private async Task LogUsageAsync(short usuarioId, string action, string? detail = null, int? connectionId = null)
    {
        _context.PluggyUsageLogs.Add(new PluggyUsageLog
        {
            UsuarioId = usuarioId,
            Action = action,
            Detail = detail,
            PluggyConnectionId = connectionId,
            CreatedAt = DateTimeHelper.Now
        });
        await _context.SaveChangesAsync();
    }

    // ── Admin Limits ──────────────────────────────────

    [HttpGet("admin/limits")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> GetAdminLimits()
    {
        try
        {
            // Returns whatever GetPluggyLimitsAsync builds, unchanged.
            var limits = await GetPluggyLimitsAsync();
            return Ok(limits);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY ADMIN] Error getting limits");
            return StatusCode(500, "Erro ao buscar limites");
        }
    }

    /// <summary>
    /// The body is a flat JSON object whose known keys are saved as Parametros rows, one row per
    /// key.
    /// </summary>
    [HttpPost("admin/limits")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> SaveAdminLimits([FromBody] Dictionary<string, System.Text.Json.JsonElement> limitsInput)
    {
        try
        {
            // Mapeia keys para ids do banco de dados
            var mapping = new Dictionary<string, string>
            {
                ["bankFree"] = "PLUGGY_LMT_BK_FREE",
                ["ccFree"] = "PLUGGY_LMT_CC_FREE",
                ["bankPremium"] = "PLUGGY_LMT_BK_PREM",
                ["ccPremium"] = "PLUGGY_LMT_CC_PREM",
                ["connFree"] = "PLUGGY_CONN_FREE",
                ["connPremium"] = "PLUGGY_CONN_PREMIUM",
                ["connPremiumPlus"] = "PLUGGY_CONN_PLUS",
                ["connPro"] = "PLUGGY_CONN_PRO",
                ["hideConnectBtn"] = "PLG_HIDE_CONN_BTN",
                ["webhookMonitor"] = "PLG_WEBHOOK_MON"
            };

            foreach (var kvp in limitsInput)
            {
                // Unknown keys are skipped silently, so a misspelled key returns success without
                // saving anything.
                if (!mapping.TryGetValue(kvp.Key, out var paramId)) continue;

                // JsonElement.ToString gives raw text: 5 becomes "5", a string comes back without
                // quotes, and true becomes "True".
                string paramValue = kvp.Value.ToString();
                // Each key is an upsert: the row is updated if it exists and added if not, with
                // one query per key.
                var param = await _context.Parametros.FirstOrDefaultAsync(p => p.ParametroId == paramId);
                if (param != null)
                {
                    param.ParametroValor = paramValue;
                }
                else
                {
                    _context.Parametros.Add(new Parametro { ParametroId = paramId, ParametroValor = paramValue });
                }
            }

            // One save stores every accepted key together.
            await _context.SaveChangesAsync();
            // The whole input is logged, including keys that were skipped.
            _logger.LogInformation("[PLUGGY ADMIN] Limits updated: {@Limits}", limitsInput);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY ADMIN] Error saving limits");
            return StatusCode(500, "Erro ao salvar limites");
        }
    }

    [HttpPost("admin/disconnect")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> AdminDisconnect([FromBody] PluggyAdminDisconnectDTO request)
    {
        try
        {
            // The connection is found by id alone, with no user filter, so an admin can disconnect
            // any user's connection.
            var connection = await _context.PluggyConnections
                .FirstOrDefaultAsync(c => c.PluggyConnectionId == request.PluggyConnectionId);

            if (connection == null)
                return NotFound("Conexão não encontrada");

            // Delete the Pluggy Item via API to free the Pluggy slot
            try
            {
                // The remote delete runs first; if it fails, only a warning is logged and the
                // local connection is still marked disconnected.
                await _pluggyClient.DeleteItemAsync(connection.PluggyItemId);
                _logger.LogInformation("[PLUGGY ADMIN] Deleted Item {ItemId} for connection {ConnId} (user {UserId})",
                    connection.PluggyItemId, connection.PluggyConnectionId, connection.UsuarioId);
            }
            catch (Exception deleteEx)
            {
                _logger.LogWarning(deleteEx, "[PLUGGY ADMIN] Failed to delete item on Pluggy API, continuing local cleanup");
            }

            // The row is kept and only its status changes; nothing is deleted locally.
            connection.Status = "DISCONNECTED";
            connection.StatusDetail = "Desconectado pelo administrador";
            connection.UpdatedAt = DateTimeHelper.Now;
            // This save and the one in LogUsageAsync are separate, so if logging fails the status
            // is already stored yet the response is 500.
            await _context.SaveChangesAsync();

            await LogUsageAsync(connection.UsuarioId, "ADMIN_DISCONNECT",
                $"Conexão {connection.PluggyConnectionId} desconectada pelo admin", connection.PluggyConnectionId);

            return Ok(new { success = true, message = $"Conexão {connection.PluggyConnectionId} desconectada" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY ADMIN] Error disconnecting connection");
            return StatusCode(500, "Erro ao desconectar conexão");
        }
    }

    [HttpPost("admin/delete-orphan")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> DeleteOrphanItem([FromBody] PluggyDeleteOrphanDTO request)
    {
        try
        {
            // Item ids are matched through their hash, computed by the same protector that filled
            // PluggyItemIdHash.
            var itemIdHash = _sensitiveDataProtector.ComputeTokenHash(request.ItemId);
            var hasLocalConnection = await _context.PluggyConnections
                .AnyAsync(c => c.PluggyItemIdHash == itemIdHash);

            // Items that still have a local connection are refused here and must go through
            // admin/disconnect, which also updates the local record.
            if (hasLocalConnection)
            {
                return BadRequest("Este Item tem uma conexão local correspondente. Use a opção Desconectar normal.");
            }

            // Unlike AdminDisconnect, a failed remote delete here goes to the catch and returns
            // 500.
            await _pluggyClient.DeleteItemAsync(request.ItemId);
            _logger.LogInformation("[PLUGGY ADMIN] Orphan Item {ItemId} deleted from Pluggy API", request.ItemId);

            return Ok(new { success = true, message = "Item " + request.ItemId + " deletado do Pluggy" });
        }
        catch (Exception ex)
        {
            // The raw item id from the request is written to the error log.
            _logger.LogError(ex, "[PLUGGY ADMIN] Error deleting orphan item {ItemId}", request.ItemId);
            return StatusCode(500, "Erro ao deletar item órfão");
        }
    }

}
