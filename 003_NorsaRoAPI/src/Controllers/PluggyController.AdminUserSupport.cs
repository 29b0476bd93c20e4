/*
 * Admin support endpoints on the Pluggy controller let an admin act on another user's Pluggy data:
 * create a conta for an unlinked account mapping, move a connector between Banco catalog slots,
 * delete a connection through a cleaner service, backfill a connection's item-id hash, force a
 * resync, and sweep pending sugestoes. Connection and mapping lookups filter by both the record id
 * and the route userId, so an id that belongs to a different user returns 404. Endpoints share the
 * EF context, the sensitive-data protector, the Pluggy client, the audit writer and the admin
 * alert service. Every endpoint answers with an AdminActionResultDTO whose Success, Detail and
 * optional Data dictionary report the outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Security;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        // ============================================
        // ADMIN — Conta-pendente / support endpoints
        // ============================================

        /// <summary>
        /// Admin acionou "criar conta" direto pelo modal de suporte. Reusa
        /// AutoCreateAccountInternalAsync passando mapping + userId explicitos
        /// (admin nao tem caller-id no Identity). Audit loga 1 entrada por
        /// invocacao — sem dedup 1h por mapping aqui (admin pode retentar mais
        /// rapido pra resolver caso real).
        /// </summary>
        [HttpPost("admin/users/{userId:int}/mappings/{mapId:int}/create-conta")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<ActionResult<AdminActionResultDTO>> AdminCreateContaForMapping(short userId, int mapId)
        {
            // adminId is the caller taken from the request identity and appears only inside log
            // and alert text; userId from the route is the user being acted on.
            short adminId = GetUsuarioId();

            // Requiring both mapId and userId to match means a valid mapping id from another user
            // is treated as not found instead of being linked to the wrong account.
            var mapping = await _context.PluggyAccountMappings
                .FirstOrDefaultAsync(m => m.PluggyAccountMappingId == mapId && m.UsuarioId == userId);
            if (mapping == null)
            {
                return NotFound(new AdminActionResultDTO { Success = false, Detail = "Mapping nao encontrado" });
            }
            // A ContaId that is null, zero or negative counts as unlinked. A positive one, e.g.
            // 57, makes the call return 200 with AlreadyOk=true and "Mapping ja vinculado a
            // ContaId=57" without changing anything, so a repeated click is harmless.
            if (mapping.ContaId != null && mapping.ContaId > 0)
            {
                return Ok(new AdminActionResultDTO
                {
                    Success = true,
                    AlreadyOk = true,
                    Detail = $"Mapping ja vinculado a ContaId={mapping.ContaId}"
                });
            }

            // The connection is reached through the mapping's PluggyConnectionId, so it has no
            // separate user filter; the mapping was already scoped to userId.
            var conn = await _context.PluggyConnections
                .FirstOrDefaultAsync(c => c.PluggyConnectionId == mapping.PluggyConnectionId);
            if (conn == null)
            {
                return NotFound(new AdminActionResultDTO { Success = false, Detail = "Conexao do mapping nao encontrada" });
            }

            // Banco is resolved in two steps: first by the connection's stored BancoId; if that is
            // null or points at no row, by the connector name below.
            Banco? banco = null;
            if (conn.BancoId != null)
            {
                banco = await _context.Bancos.FirstOrDefaultAsync(b => b.BancoId == conn.BancoId);
            }
            // Fallback name match
            if (banco == null && !string.IsNullOrEmpty(conn.ConnectorName))
            {
                // The whole Bancos table is loaded because TryMatchBancoByName matches against an
                // in-memory list instead of a database query.
                var bancos = await _context.Bancos.ToListAsync();
                banco = TryMatchBancoByName(bancos, conn.ConnectorName);
                if (banco != null)
                {
                    // The warning records that the Banco came from a name match, not from the
                    // connection's BancoId.
                    _logger.LogWarning(
                        "[PLUGGY ADMIN] CreateConta via name fallback: connection {ConnId} ({ConnectorName}) -> Banco {BancoId} '{BancoNome}' (catalog drift pendente)",
                        conn.PluggyConnectionId, conn.ConnectorName, banco.BancoId, banco.BancoNome);
                }
            }
            // Without a matching Banco no conta can be created, so the admin gets a 400 asking for
            // the Banco to be added to the catalog first.
            if (banco == null)
            {
                return BadRequest(new AdminActionResultDTO
                {
                    Success = false,
                    Detail = "Nenhum Banco local casa com o connector '" + (conn.ConnectorName ?? "") + "'. Adicione o Banco no catalogo e tente de novo."
                });
            }

            // Only the access type is kept from the tuple. Access, limits and bill access are all
            // computed for the target user, not the admin, so the created conta follows that
            // user's plan.
            var (_, accessType, _, _) = await CheckPluggyAccessAsync(userId);
            var limits = await GetPluggyLimitsAsync();
            // hasBillAccess is true when the user has at least one active BillUsuario row whose
            // Bill is active and whose ExpirationDate is null or later than now in UTC; a row that
            // expired yesterday does not count.
            bool hasBillAccess = await _context.BillUsuarios
                .Include(bu => bu.Bill)
                .AnyAsync(bu => bu.UsuarioId == userId
                    && bu.BillUsuarioStatus
                    && bu.Bill.BillStatus
                    && (bu.ExpirationDate == null || bu.ExpirationDate > DateTime.UtcNow));

            // The shared helper performs the creation and import; it returns a success flag, a
            // detail message, the new conta and the number of transactions imported.
            var (success, detail, novaConta, txImported) = await AutoCreateAccountInternalAsync(
                mapping, userId, banco.BancoId, banco.BancoNome, hasBillAccess, accessType, limits);

            // A failure or a null conta becomes a 409, using the helper's detail when it gave one.
            if (!success || novaConta == null)
            {
                return Conflict(new AdminActionResultDTO { Success = false, Detail = detail ?? "Falha no auto-create (limite?)" });
            }

            // The usage entry is recorded against the target user, with the admin id kept in the
            // text, and only after a successful creation.
            await LogUsageAsync(userId, "ADMIN_SUPPORT_CREATE_CONTA",
                $"admin={adminId} mapping={mapId} contaId={novaConta.ContaId} tipo={novaConta.ContaTipo} banco={banco.BancoNome}");

            // The alert is called without await, so the response does not wait for it.
            _adminAlerts.NotifyAsync(
                subject: "Conta criada para usuario",
                adminEmail: GetAdminEmail(),
                body: $"userId={userId} mapping={mapId} -> ContaId={novaConta.ContaId} tipo={novaConta.ContaTipo} ({banco.BancoNome})",
                httpContext: HttpContext);

            // The Data keys contaId, contaDes, contaTipo and txImported carry the new conta's
            // identity and import count back to the caller.
            return Ok(new AdminActionResultDTO
            {
                Success = true,
                Detail = $"Conta {novaConta.ContaDes} (id={novaConta.ContaId}) criada e vinculada. {txImported} transacoes importadas.",
                Data = new Dictionary<string, object?>
                {
                    ["contaId"] = novaConta.ContaId,
                    ["contaDes"] = novaConta.ContaDes,
                    ["contaTipo"] = novaConta.ContaTipo,
                    ["txImported"] = txImported
                }
            });
        }

        /// <summary>
        /// Moves a Pluggy connector from one Banco to another (catalog fix).
        /// Affects every user mapped to that Banco (catalog is shared by design —
        /// per-user connection then resolves through catalog at runtime).
        ///
        /// Use case: catalog drift — Banco X holds connector against a conta_tipo
        /// it doesn't actually credit (e.g. Itaú Uniclass credit-card stored on
        /// Banco Itaú Débito → CreateConta hits the CK on cta_class).
        /// </summary>
        [HttpPost("admin/banco/{bancoId:int}/remap-connector")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<ActionResult<AdminActionResultDTO>> AdminRemapBanco(
            short bancoId,
            [FromQuery] int toConnectorId,
            [FromQuery] bool isPj = false)
        {
            // adminId is used both as the usage-log user and inside the message, since this
            // catalog change has no target user.
            short adminId = GetUsuarioId();

            // Connector ids of zero or below are rejected before any database access.
            if (toConnectorId <= 0)
            {
                return BadRequest(new AdminActionResultDTO { Success = false, Detail = "toConnectorId invalido" });
            }

            var banco = await _context.Bancos.FirstOrDefaultAsync(b => b.BancoId == bancoId);
            if (banco == null)
            {
                return NotFound(new AdminActionResultDTO { Success = false, Detail = "Banco nao encontrado" });
            }

            // Reject if target connector is already pinned on another Banco — would
            // break unique routing (PluggyConnectorId hash → Banco).
            var conflict = await _context.Bancos.FirstOrDefaultAsync(b =>
                (b.PluggyConnectorId == toConnectorId || b.PluggyConnectorIdPJ == toConnectorId)
                && b.BancoId != bancoId);
            // The query checks both the PF and the PJ slot of every other Banco; the Banco being
            // edited is excluded, so its own current values never count as a conflict.
            if (conflict != null)
            {
                return Conflict(new AdminActionResultDTO
                {
                    Success = false,
                    Detail = $"Connector {toConnectorId} ja esta em Banco {conflict.BancoNome} (id={conflict.BancoId})"
                });
            }

            // isPj picks which slot is rewritten: PJ updates PluggyConnectorIdPJ, otherwise
            // PluggyConnectorId. The previous value, possibly null, is kept in fromConnectorId so
            // the log, alert and response can show from and to.
            string slot = isPj ? "PJ" : "PF";
            int? fromConnectorId;
            if (isPj)
            {
                fromConnectorId = banco.PluggyConnectorIdPJ;
                banco.PluggyConnectorIdPJ = toConnectorId;
            }
            else
            {
                fromConnectorId = banco.PluggyConnectorId;
                banco.PluggyConnectorId = toConnectorId;
            }

            // One save persists only the chosen slot; the other slot of the Banco is left as it
            // was.
            await _context.SaveChangesAsync();

            // A null previous connector is written as the text NULL, e.g. "slot=PF from=NULL
            // to=612".
            await LogUsageAsync(adminId, "ADMIN_SUPPORT_BANCO_REMAP",
                $"admin={adminId} banco={bancoId} ({banco.BancoNome}) slot={slot} from={fromConnectorId?.ToString() ?? "NULL"} to={toConnectorId}");

            // The alert body states that every user of this Banco is affected, since the catalog
            // row is shared.
            _adminAlerts.NotifyAsync(
                subject: "Banco remap (catalogo)",
                adminEmail: GetAdminEmail(),
                body: $"Banco {banco.BancoNome} (id={bancoId}) slot={slot} connector {fromConnectorId?.ToString() ?? "NULL"} -> {toConnectorId}. Afeta todos os usuarios desse banco.",
                httpContext: HttpContext);

            return Ok(new AdminActionResultDTO
            {
                Success = true,
                Detail = $"Banco {banco.BancoNome} remapeado: slot={slot} connector {fromConnectorId?.ToString() ?? "NULL"} -> {toConnectorId}",
                Data = new Dictionary<string, object?>
                {
                    ["bancoId"] = banco.BancoId,
                    ["slot"] = slot,
                    ["from"] = fromConnectorId,
                    ["to"] = toConnectorId,
                }
            });
        }

        /// <summary>
        /// Hard-deletes a misconfigured PluggyConnection (admin use) through the
        /// connection cleaner, which removes the remote Pluggy item and the local
        /// rows linked to it, and reports the counts of what was removed.
        /// </summary>
        [HttpDelete("admin/users/{userId:int}/connections/{connId:int}")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<ActionResult<AdminActionResultDTO>> AdminDeleteConnection(
            short userId, int connId,
            [FromServices] IPluggyConnectionCleaner cleaner,
            CancellationToken ct)
        {
            // adminId goes into the cleaner's reason text, the audit detail and the alert.
            short adminId = GetUsuarioId();

            // The cancellation token is passed to the lookup and to the cleaner so an aborted
            // request can stop the work.
            var conn = await _context.PluggyConnections
                .FirstOrDefaultAsync(c => c.PluggyConnectionId == connId && c.UsuarioId == userId, ct);
            if (conn == null)
                return NotFound(new AdminActionResultDTO { Success = false, Detail = "Conexao nao encontrada" });

            // Connector id and name are copied before the cleaner runs so the audit, alert and
            // response can still report them afterwards; a null name becomes an empty string.
            int connectorId = conn.PluggyConnectorId;
            string connectorName = conn.ConnectorName ?? "";

            try
            {
                // The reason string passed to the cleaner names the admin who triggered the
                // deletion.
                var result = await cleaner.CleanupConnectionAsync(
                    userId,
                    connId,
                    $"Admin delete-connection (admin={adminId})",
                    ct);

                // Audit status is WARN when at least one remote Pluggy item failed to delete,
                // otherwise OK; ItemCount holds the number of remote items actually deleted.
                await _audit.LogAsync(new AppAuditEntry
                {
                    Source = "PLUGGY",
                    Operation = "ADMIN_DELETE_CONNECTION",
                    Status = result.FailedPluggyItemIds.Count > 0 ? "WARN" : "OK",
                    UsuarioId = userId,
                    ItemCount = result.DeletedPluggyItems,
                    DetailJson = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        adminId,
                        connId,
                        connectorId,
                        connectorName,
                        deletedPluggyItems = result.DeletedPluggyItems,
                        failedPluggyItemIds = result.FailedPluggyItemIds,
                        localAccountMappingsRemoved = result.LocalAccountMappingsRemoved,
                        localTransactionsRemoved = result.LocalTransactionsRemoved,
                        localUsageLogsRemoved = result.LocalUsageLogsRemoved,
                        contasReferencesCleared = result.ContasReferencesCleared
                    })
                });

                _adminAlerts.NotifyAsync(
                    subject: "Conexao Pluggy deletada (admin)",
                    adminEmail: GetAdminEmail(),
                    body: $"admin={adminId} user={userId} conn={connId} connector={connectorId} ({connectorName}). " +
                          $"PluggyItem deletado={result.DeletedPluggyItems}, mappings={result.LocalAccountMappingsRemoved}, " +
                          $"tx={result.LocalTransactionsRemoved}, contasCleared={result.ContasReferencesCleared}.",
                    httpContext: HttpContext);

                // A remote failure still returns 200 with Success=true, because local cleanup
                // completed; the Detail lists the failed item ids joined by commas, e.g.
                // "(a1,b2)".
                string detailMsg = result.FailedPluggyItemIds.Count > 0
                    ? $"Conexao apagada localmente, mas falhou ao deletar item na API Pluggy ({string.Join(",", result.FailedPluggyItemIds)})"
                    : $"Conexao apagada (mappings={result.LocalAccountMappingsRemoved}, tx={result.LocalTransactionsRemoved}, contas zeradas={result.ContasReferencesCleared})";

                return Ok(new AdminActionResultDTO
                {
                    Success = true,
                    Detail = detailMsg,
                    Data = new Dictionary<string, object?>
                    {
                        ["connId"] = connId,
                        ["connectorId"] = connectorId,
                        ["connectorName"] = connectorName,
                        ["pluggyDeleted"] = result.DeletedPluggyItems,
                        ["accMaps"] = result.LocalAccountMappingsRemoved,
                        ["tx"] = result.LocalTransactionsRemoved,
                        ["contasCleared"] = result.ContasReferencesCleared,
                        ["pluggyFailed"] = result.FailedPluggyItemIds
                    }
                });
            }
            catch (Exception ex)
            {
                // Any exception from the cleaner, the audit write or the alert is logged and
                // returned as a 500 whose Detail carries the exception message.
                _logger.LogError(ex, "[PLUGGY ADMIN] delete-connection failed for user={UserId} conn={ConnId}", userId, connId);
                return StatusCode(500, new AdminActionResultDTO { Success = false, Detail = "Erro ao deletar conexao: " + ex.Message });
            }
        }

        /// <summary>Populates <see cref="PluggyConnection.PluggyItemIdHash"/> from the plain ItemId.
        /// Lets the admin fill in the hash for rows persisted without it, without re-running onboarding.</summary>
        [HttpPost("admin/users/{userId:int}/connections/{connId:int}/backfill-hash")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<ActionResult<AdminActionResultDTO>> AdminBackfillHash(short userId, int connId)
        {
            // adminId only appears in the usage-log text.
            short adminId = GetUsuarioId();

            var conn = await _context.PluggyConnections
                .FirstOrDefaultAsync(c => c.PluggyConnectionId == connId && c.UsuarioId == userId);
            if (conn == null)
            {
                return NotFound(new AdminActionResultDTO { Success = false, Detail = "Conexao nao encontrada" });
            }

            // A non-empty hash makes the call return AlreadyOk without writing, so running it
            // twice changes nothing.
            if (!string.IsNullOrEmpty(conn.PluggyItemIdHash))
            {
                return Ok(new AdminActionResultDTO { Success = true, AlreadyOk = true, Detail = "Hash ja populado" });
            }

            // Source may or may not be protected — unprotect only when needed so the
            // hash is never computed off ciphertext.
            string plainItemId = _sensitiveDataProtector.IsProtected(conn.PluggyItemId)
                ? _sensitiveDataProtector.Unprotect(conn.PluggyItemId)
                : conn.PluggyItemId;

            // The hash is computed from the plain item id, and the stored PluggyItemId is left as
            // it was; only the hash and UpdatedAt change.
            conn.PluggyItemIdHash = _sensitiveDataProtector.ComputeTokenHash(plainItemId);
            conn.UpdatedAt = DateTimeHelper.Now;
            await _context.SaveChangesAsync();

            // The connection id is passed as the extra usage-log argument as well as appearing in
            // the message text.
            await LogUsageAsync(userId, "ADMIN_SUPPORT_BACKFILL_HASH", $"admin={adminId} conn={connId}", connId);
            return Ok(new AdminActionResultDTO { Success = true, Detail = "Hash populado" });
        }

        /// <summary>Forces a full resync of a single connection by zeroing LastSyncAt and pinging
        /// the Pluggy item refresh endpoint so the upstream updates balance + transactions on its side.</summary>
        [HttpPost("admin/users/{userId:int}/connections/{connId:int}/full-resync")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<ActionResult<AdminActionResultDTO>> AdminFullResync(short userId, int connId)
        {
            // adminId is written into the usage log and audit detail of both the success and
            // failure paths.
            short adminId = GetUsuarioId();

            var conn = await _context.PluggyConnections
                .FirstOrDefaultAsync(c => c.PluggyConnectionId == connId && c.UsuarioId == userId);
            if (conn == null)
            {
                return NotFound(new AdminActionResultDTO { Success = false, Detail = "Conexao nao encontrada" });
            }

            // LastSyncAt is cleared and saved before calling Pluggy, so the reset stays in place
            // even when the refresh call fails, as the failure message says.
            conn.LastSyncAt = null;
            conn.UpdatedAt = DateTimeHelper.Now;
            await _context.SaveChangesAsync();

            // The item id is unprotected first when stored protected, because the refresh call
            // needs the raw id.
            string rawItemId = _sensitiveDataProtector.IsProtected(conn.PluggyItemId)
                ? _sensitiveDataProtector.Unprotect(conn.PluggyItemId)
                : conn.PluggyItemId;

            PluggyItemResponseDTO? refreshed = null;
            try
            {
                // Any exception here is caught below instead of failing the request, since the
                // local reset has already been saved.
                refreshed = await _pluggyClient.RefreshItemAsync(rawItemId);
            }
            catch (Exception ex)
            {
                // On failure the warning, usage entry and optional audit error are written, then a
                // 200 with Success=false is returned so the admin sees the message instead of a
                // server error.
                _logger.LogWarning(ex, "[PLUGGY ADMIN] RefreshItemAsync failed for conn {ConnId}", connId);
                await LogUsageAsync(userId, "ADMIN_SUPPORT_FULL_RESYNC", $"admin={adminId} conn={connId} ERROR: {ex.Message}", connId);
                if (_audit.IsEnabled)
                {
                    await _audit.LogErrorAsync("PLUGGY", "ADMIN_FULL_RESYNC", ex, usuarioId: userId,
                        entityType: "PluggyConnection", entityId: connId,
                        detailJson: $"{{\"adminId\":{adminId},\"connId\":{connId}}}");
                }
                return Ok(new AdminActionResultDTO { Success = false, Detail = "LastSyncAt zerado, mas RefreshItemAsync falhou: " + ex.Message });
            }

            // A null response produces "status=" with an empty value in the usage entry.
            await LogUsageAsync(userId, "ADMIN_SUPPORT_FULL_RESYNC", $"admin={adminId} conn={connId} status={refreshed?.Status}", connId);

            if (_audit.IsEnabled)
            {
                // A missing status is reported as UNKNOWN. Only UPDATED or FINISHED map to OK;
                // anything else, e.g. UPDATING or LOGIN_ERROR, maps to WARN.
                string statusOut = refreshed?.Status ?? "UNKNOWN";
                string statusAudit = statusOut == "UPDATED" || statusOut == "FINISHED" ? "OK" : "WARN";
                if (statusAudit == "WARN")
                {
                    // WARN writes a warning entry whose message and detail include the returned
                    // status.
                    await _audit.LogWarnAsync("PLUGGY", "ADMIN_FULL_RESYNC",
                        $"Pluggy retornou status={statusOut}", usuarioId: userId,
                        detailJson: $"{{\"adminId\":{adminId},\"connId\":{connId},\"pluggyStatus\":\"{statusOut}\"}}");
                }
                else
                {
                    // OK writes an entry through LogBatchAsync with status OK and the same detail
                    // shape.
                    await _audit.LogBatchAsync("PLUGGY", "ADMIN_FULL_RESYNC", usuarioId: userId,
                        status: "OK",
                        detailJson: $"{{\"adminId\":{adminId},\"connId\":{connId},\"pluggyStatus\":\"{statusOut}\"}}");
                }
            }

            // Success is true whenever the refresh call returned, whatever status it reports; a
            // null status leaves Detail as "Pluggy status: " with nothing after it.
            return Ok(new AdminActionResultDTO
            {
                Success = true,
                Detail = "Pluggy status: " + refreshed?.Status,
                Data = new Dictionary<string, object?> { ["pluggyStatus"] = refreshed?.Status }
            });
        }

        /// <summary>Forces a sweep of the user's pending sugestoes via PluggyAutoConfirmService so admins
        /// can confirm transactions without the user being present (e.g. support call).</summary>
        [HttpPost("admin/users/{userId:int}/auto-confirm")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<ActionResult<AdminActionResultDTO>> AdminAutoConfirm(short userId)
        {
            // adminId only appears in the usage-log text.
            short adminId = GetUsuarioId();

            // The service does the whole sweep and returns confirmed, failed and skipped counts;
            // no user lookup happens here first.
            var result = await _autoConfirmService.AutoConfirmAllPendingAsync(userId);

            // The counts are logged against the target user and returned both as text and in Data,
            // e.g. "3 confirmed, 1 failed, 0 skipped".
            await LogUsageAsync(userId, "ADMIN_SUPPORT_AUTO_CONFIRM", $"admin={adminId} confirmed={result.Confirmed} failed={result.Failed} skipped={result.Skipped}");
            return Ok(new AdminActionResultDTO
            {
                Success = true,
                Detail = $"{result.Confirmed} confirmed, {result.Failed} failed, {result.Skipped} skipped",
                Data = new Dictionary<string, object?>
                {
                    ["confirmed"] = result.Confirmed,
                    ["failed"] = result.Failed,
                    ["skipped"] = result.Skipped
                }
            });
        }
    }
}
