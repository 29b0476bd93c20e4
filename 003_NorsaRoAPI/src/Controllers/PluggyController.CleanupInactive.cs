/*
 * Deletes stored Pluggy connections whose status is INACTIVE, for every user or for a single user
 * when one is given, through an injected cleaner service. The endpoint first loads and orders the
 * matching connections, then either returns them unchanged as a dry-run preview or hands each one
 * to the cleaner in turn. Per-connection counts are summed into one response, and each connection
 * gets its own audit entry. A failure on one connection is recorded and the loop moves on, so a
 * single bad connection does not stop the batch.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.DTOs;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

public partial class PluggyController
{
    /// <summary>
    /// Limpa conexões Pluggy com status INACTIVE (opcionalmente só de um usuário).
    /// Em DryRun apenas lista as conexões elegíveis, sem alterar nada.
    /// </summary>
    [HttpPost("admin/cleanup-inactive")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> CleanupInactiveConnections(
        [FromBody] PluggyCleanupInactiveDTO request,
        [FromServices] IPluggyConnectionCleaner cleaner,
        CancellationToken ct = default)
    {
        try
        {
            // The match is an exact string comparison against the stored status, so rows whose
            // status differs in case or spacing are not selected.
            var query = _context.PluggyConnections.Where(c => c.Status == "INACTIVE");
            // When OnlyUserId is null, no user filter is added and connections of all users are
            // eligible.
            if (request.OnlyUserId.HasValue)
                query = query.Where(c => c.UsuarioId == request.OnlyUserId.Value);

            // Only the listed columns are projected, and the fixed ordering by user then
            // connection id makes dry-run output and the real run process targets in the same
            // order.
            var targets = await query
                .Select(c => new
                {
                    c.PluggyConnectionId,
                    c.UsuarioId,
                    c.PluggyItemId,
                    c.BancoId,
                    c.ConnectorName,
                    c.StatusDetail,
                    c.LastSyncAt,
                    c.UpdatedAt
                })
                .OrderBy(c => c.UsuarioId)
                .ThenBy(c => c.PluggyConnectionId)
                .ToListAsync(ct);

            // The dry run returns before any cleaner call or audit write, so it only reports what
            // a real run would touch.
            if (request.DryRun)
            {
                _logger.LogInformation(
                    "[PLUGGY ADMIN] cleanup-inactive DRY-RUN: {Count} conexoes elegiveis (onlyUserId={Only})",
                    targets.Count, request.OnlyUserId);

                return Ok(new
                {
                    dryRun = true,
                    onlyUserId = request.OnlyUserId,
                    eligible = targets.Count,
                    connections = targets
                });
            }

            // These running totals are summed from each successful cleaner result and reported
            // once after the loop.
            var results = new List<object>();
            var processed = 0;
            var failed = 0;
            var deletedPluggyItems = 0;
            var failedPluggyItems = 0;
            var localAccountMappingsRemoved = 0;
            var localTransactionsRemoved = 0;
            var contasReferencesCleared = 0;

            foreach (var target in targets)
            {
                // Catching per connection lets the remaining targets still run; for example, three
                // targets with one throwing give processed 2, failed 1 and three entries in
                // results.
                try
                {
                    // The same fixed reason tag is passed for every connection, together with the
                    // owning user id taken from the loaded row.
                    var result = await cleaner.CleanupConnectionAsync(
                        target.UsuarioId, target.PluggyConnectionId, "MIGRATION_LEGACY_INACTIVE", ct);

                    processed++;
                    deletedPluggyItems += result.DeletedPluggyItems;
                    // This counts item ids the cleaner reports as failed, so results with 2 and 1
                    // failed ids add 3 here.
                    failedPluggyItems += result.FailedPluggyItemIds.Count;
                    localAccountMappingsRemoved += result.LocalAccountMappingsRemoved;
                    localTransactionsRemoved += result.LocalTransactionsRemoved;
                    contasReferencesCleared += result.ContasReferencesCleared;

                    results.Add(new
                    {
                        usuarioId = target.UsuarioId,
                        connectionId = target.PluggyConnectionId,
                        connectorName = target.ConnectorName,
                        deletedPluggyItems = result.DeletedPluggyItems,
                        failedPluggyItemIds = result.FailedPluggyItemIds,
                        localAccountMappingsRemoved = result.LocalAccountMappingsRemoved,
                        localTransactionsRemoved = result.LocalTransactionsRemoved,
                        contasReferencesCleared = result.ContasReferencesCleared
                    });

                    // The audit status becomes WARN when any remote item failed to delete, even
                    // though the connection itself still counts as processed.
                    await _audit.LogAsync(new AppAuditEntry
                    {
                        Source = "PLUGGY",
                        Operation = "CLEANUP_INACTIVE",
                        Status = result.FailedPluggyItemIds.Count > 0 ? "WARN" : "OK",
                        UsuarioId = target.UsuarioId,
                        EntityType = "PluggyConnection",
                        EntityId = target.PluggyConnectionId,
                        DetailJson = JsonSerializer.Serialize(new
                        {
                            connectionId = target.PluggyConnectionId,
                            deletedPluggyItems = result.DeletedPluggyItems,
                            failedPluggyItemIds = result.FailedPluggyItemIds,
                            localAccountMappingsRemoved = result.LocalAccountMappingsRemoved,
                            localTransactionsRemoved = result.LocalTransactionsRemoved,
                            contasReferencesCleared = result.ContasReferencesCleared
                        })
                    });
                }
                catch (Exception ex)
                {
                    failed++;
                    _logger.LogError(ex,
                        "[PLUGGY ADMIN] cleanup-inactive failed for user={UserId}, conn={ConnId}",
                        target.UsuarioId, target.PluggyConnectionId);

                    // Error entries carry only the exception message in place of the counts, so
                    // callers can tell failed rows by the error field.
                    results.Add(new
                    {
                        usuarioId = target.UsuarioId,
                        connectionId = target.PluggyConnectionId,
                        connectorName = target.ConnectorName,
                        error = ex.Message
                    });

                    // The audit call receives only the user id, not the connection id; the
                    // connection id is kept in the log line and the results entry.
                    await _audit.LogErrorAsync("PLUGGY", "CLEANUP_INACTIVE", ex, target.UsuarioId);
                }
            }

            // Eligible is the number of loaded targets, so eligible minus processed gives the
            // number of connections that failed.
            return Ok(new
            {
                dryRun = false,
                onlyUserId = request.OnlyUserId,
                eligible = targets.Count,
                processed,
                failed,
                deletedPluggyItems,
                failedPluggyItems,
                localAccountMappingsRemoved,
                localTransactionsRemoved,
                contasReferencesCleared,
                results
            });
        }
        catch (Exception ex)
        {
            // Errors outside the per-connection loop, such as a failing query, end here and return
            // a plain 500 message without partial results.
            _logger.LogError(ex, "[PLUGGY ADMIN] cleanup-inactive top-level error");
            return StatusCode(500, "Erro no cleanup-inactive");
        }
    }
}
