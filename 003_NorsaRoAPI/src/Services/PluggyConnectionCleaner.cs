/*
 * Removes a user's links to the Pluggy service, either all of them (CleanupAsync) or a single
 * connection (CleanupConnectionAsync). Each method first asks the Pluggy API client to delete the
 * remote Items. It then clears the Pluggy fields on the affected Conta rows and marks the local
 * Pluggy rows for removal on the shared AlvaVanContext. Everything is committed in one
 * SaveChangesAsync at the end. A remote failure is logged and recorded in the result rather than
 * thrown, so local cleanup still runs. The result is a PluggyCleanupResult of counts plus the Item
 * ids that could not be deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services
{
    public class PluggyConnectionCleaner : IPluggyConnectionCleaner
    {
        /// <summary>
        /// Shared change tracker: edits and removals made in a method stay pending until that
        /// method's single SaveChangesAsync call.
        /// </summary>
        private readonly AlvaVanContext _context;
        private readonly IPluggyApiClient _pluggyClient;
        private readonly ILogger<PluggyConnectionCleaner> _logger;

        public PluggyConnectionCleaner(
            AlvaVanContext context,
            IPluggyApiClient pluggyClient,
            ILogger<PluggyConnectionCleaner> logger)
        {
            _context = context;
            _pluggyClient = pluggyClient;
            _logger = logger;
        }

        /// <summary>
        /// Tallies remote deletions against the local connections loaded. For example, with three
        /// connections where one has an empty PluggyItemId and one throws on delete, deletedItems
        /// is 1, FailedPluggyItemIds holds one id, and LocalConnectionsRemoved is 3.
        /// </summary>
        public async Task<PluggyCleanupResult> CleanupAsync(short userId, string reason, CancellationToken ct = default)
        {
            var failedItemIds = new List<string>();
            int deletedItems = 0;

            // 1. Collect all Pluggy Items for this user and delete on Pluggy API (frees licensing slots)
            var connections = await _context.PluggyConnections
                .Where(c => c.UsuarioId == userId)
                .ToListAsync(ct);

            foreach (var conn in connections)
            {
                // Connections without an Item id get no remote call, but they are still removed
                // locally below.
                if (!string.IsNullOrEmpty(conn.PluggyItemId))
                {
                    try
                    {
                        await _pluggyClient.DeleteItemAsync(conn.PluggyItemId);
                        deletedItems++;
                        _logger.LogInformation(
                            "[PLUGGY CLEANER] Deleted Item {ItemId} for user {UserId} (reason: {Reason})",
                            conn.PluggyItemId, userId, reason);
                    }
                    catch (Exception ex)
                    {
                        // The exception is swallowed after logging, so one failing Item does not
                        // stop the loop or the local cleanup.
                        failedItemIds.Add(conn.PluggyItemId);
                        _logger.LogWarning(ex,
                            "[PLUGGY CLEANER] Failed to delete Item {ItemId} on Pluggy API for user {UserId}, continuing local cleanup",
                            conn.PluggyItemId, userId);
                    }
                }
            }

            // 2. Clear Pluggy binding from user's Contas (bank-linked accounts)
            var contas = await _context.Conta
                .Where(c => c.UsuarioId == userId &&
                            (c.ContaPluggyId != null ||
                             c.ContaPluggyItemId != null ||
                             c.ContaPluggySts != null ||
                             c.ContaPluggyUltimaAtualizacao != null))
                .ToListAsync(ct);

            // One timestamp in Unix milliseconds is shared by every Conta edited in this pass.
            // Each row still gets its own new SyncId.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The query above loaded only Contas with at least one Pluggy field set, so
            // contasCleared counts the rows actually changed.
            foreach (var conta in contas)
            {
                conta.ContaPluggyId = null;
                conta.ContaPluggyItemId = null;
                conta.ContaPluggySts = null;
                conta.ContaPluggyUltimaAtualizacao = null;
                conta.UpdatedAt = nowMs;
                conta.SyncId = Guid.NewGuid();
            }

            // 3. Delete local Pluggy data (transactions FK→accountMappings→connections)
            int accountMappingsCount = await _context.PluggyAccountMappings
                .CountAsync(x => x.UsuarioId == userId, ct);

            // Both counts are read before SaveChangesAsync, so they reflect the rows present when
            // cleanup started. This method does not pass these rows to RemoveRange.
            int transactionsCount = await _context.PluggyTransactions
                .CountAsync(x => x.UsuarioId == userId, ct);

            var categoryMappings = await _context.PluggyCategoryMappings
                .Where(x => x.UsuarioId == userId)
                .ToListAsync(ct);
            // The Count guards skip RemoveRange calls on empty lists. Empty input therefore still
            // reaches SaveChangesAsync and returns an all-zero result.
            if (categoryMappings.Count > 0)
            {
                _context.PluggyCategoryMappings.RemoveRange(categoryMappings);
            }

            var usageLogs = await _context.PluggyUsageLogs
                .Where(x => x.UsuarioId == userId)
                .ToListAsync(ct);
            if (usageLogs.Count > 0)
            {
                _context.PluggyUsageLogs.RemoveRange(usageLogs);
            }

            if (connections.Count > 0)
            {
                _context.PluggyConnections.RemoveRange(connections);
            }

            // All pending Conta edits and removals are committed together, after every remote
            // delete has been attempted.
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "[PLUGGY CLEANER] User {UserId}: pluggyDeleted={Deleted}/{Total}, contasCleared={Contas}, localConn={Conn}, accMaps={AccMap}, tx={Tx}, catMaps={CatMap}, usageLogs={UseLog} (reason: {Reason})",
                userId, deletedItems, connections.Count, contas.Count,
                connections.Count, accountMappingsCount, transactionsCount,
                categoryMappings.Count, usageLogs.Count, reason);

            return new PluggyCleanupResult(
                DeletedPluggyItems: deletedItems,
                FailedPluggyItemIds: failedItemIds,
                LocalConnectionsRemoved: connections.Count,
                LocalAccountMappingsRemoved: accountMappingsCount,
                LocalTransactionsRemoved: transactionsCount,
                LocalCategoryMappingsRemoved: categoryMappings.Count,
                LocalUsageLogsRemoved: usageLogs.Count,
                ContasReferencesCleared: contas.Count);
        }

        /// <summary>
        /// Same sequence as CleanupAsync, but scoped to one connection and its account mappings,
        /// transactions and usage logs. Category mappings are never touched here, so that count is
        /// always 0.
        /// </summary>
        public async Task<PluggyCleanupResult> CleanupConnectionAsync(short userId, int connectionId, string reason, CancellationToken ct = default)
        {
            var failedItemIds = new List<string>();
            int deletedItems = 0;

            // 1. Load target connection (ownership check)
            var conn = await _context.PluggyConnections
                .FirstOrDefaultAsync(c => c.PluggyConnectionId == connectionId && c.UsuarioId == userId, ct);

            // The lookup also filters on userId, so a connection owned by another user looks the
            // same as a missing one. In both cases the result is all zeros, no remote call is made
            // and nothing is saved.
            if (conn == null)
            {
                return new PluggyCleanupResult(0, failedItemIds, 0, 0, 0, 0, 0, 0);
            }

            if (!string.IsNullOrEmpty(conn.PluggyItemId))
            {
                try
                {
                    await _pluggyClient.DeleteItemAsync(conn.PluggyItemId);
                    // Set to exactly 1 rather than incremented because at most one Item is handled
                    // here.
                    deletedItems = 1;
                    _logger.LogInformation(
                        "[PLUGGY CLEANER] Deleted Item {ItemId} (conn={ConnId}, user={UserId}, reason: {Reason})",
                        conn.PluggyItemId, connectionId, userId, reason);
                }
                catch (Exception ex)
                {
                    failedItemIds.Add(conn.PluggyItemId);
                    _logger.LogWarning(ex,
                        "[PLUGGY CLEANER] Failed to delete Item {ItemId} on Pluggy API (conn={ConnId}, user={UserId}), continuing local cleanup",
                        conn.PluggyItemId, connectionId, userId);
                }
            }

            // 2. Mappings for this connection only
            var connMappings = await _context.PluggyAccountMappings
                .Where(m => m.PluggyConnectionId == connectionId && m.UsuarioId == userId)
                .ToListAsync(ct);

            // Keeps only positive ContaIds and removes duplicates. For example, mappings with
            // ContaId 5, 5, null and 0 yield just [5].
            var contaIdsToClear = connMappings
                .Where(m => m.ContaId.HasValue && m.ContaId.Value > 0)
                .Select(m => m.ContaId!.Value)
                .Distinct()
                .ToList();

            // Skips the database query when no Conta is linked. The UsuarioId filter keeps the
            // cleared Contas limited to this user's rows.
            var contas = contaIdsToClear.Count > 0
                ? await _context.Conta
                    .Where(c => c.UsuarioId == userId && contaIdsToClear.Contains(c.ContaId))
                    .ToListAsync(ct)
                : new List<Conta>();

            // Unlike the bulk path, these Contas are chosen through the mappings, not by whether
            // their Pluggy fields are set. A Conta whose fields are already null is still stamped
            // with a new UpdatedAt and SyncId.
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var conta in contas)
            {
                conta.ContaPluggyId = null;
                conta.ContaPluggyItemId = null;
                conta.ContaPluggySts = null;
                conta.ContaPluggyUltimaAtualizacao = null;
                conta.UpdatedAt = nowMs;
                conta.SyncId = Guid.NewGuid();
            }

            var mappingIds = connMappings.Select(m => m.PluggyAccountMappingId).ToList();
            int transactionsCount = 0;
            if (mappingIds.Count > 0)
            {
                // Transactions are matched only by mapping id. Those mappings were already limited
                // to this user and connection.
                var connTransactions = await _context.PluggyTransactions
                    .Where(t => mappingIds.Contains(t.PluggyAccountMappingId))
                    .ToListAsync(ct);
                transactionsCount = connTransactions.Count;
                if (connTransactions.Count > 0)
                {
                    // Transactions are marked before their mappings. Both removals are applied in
                    // the single save below.
                    _context.PluggyTransactions.RemoveRange(connTransactions);
                }
            }

            if (connMappings.Count > 0)
            {
                _context.PluggyAccountMappings.RemoveRange(connMappings);
            }

            var usageLogs = await _context.PluggyUsageLogs
                .Where(u => u.PluggyConnectionId == connectionId && u.UsuarioId == userId)
                .ToListAsync(ct);
            if (usageLogs.Count > 0)
            {
                _context.PluggyUsageLogs.RemoveRange(usageLogs);
            }

            // Reaching this line means the connection was found, so LocalConnectionsRemoved is
            // reported as 1.
            _context.PluggyConnections.Remove(conn);

            // Commits the Conta edits and every removal in this method in one call.
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "[PLUGGY CLEANER] Single conn cleanup: user={UserId}, conn={ConnId}, pluggyDeleted={Deleted}, mappings={Maps}, tx={Tx}, contasCleared={Contas}, usageLogs={UseLog} (reason: {Reason})",
                userId, connectionId, deletedItems, connMappings.Count, transactionsCount, contas.Count, usageLogs.Count, reason);

            return new PluggyCleanupResult(
                DeletedPluggyItems: deletedItems,
                FailedPluggyItemIds: failedItemIds,
                LocalConnectionsRemoved: 1,
                LocalAccountMappingsRemoved: connMappings.Count,
                LocalTransactionsRemoved: transactionsCount,
                LocalCategoryMappingsRemoved: 0,
                LocalUsageLogsRemoved: usageLogs.Count,
                ContasReferencesCleared: contas.Count);
        }
    }
}
