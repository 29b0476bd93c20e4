using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// Imports unseen transactions for every mapped account of the connection, refreshes balances,
    /// stamps LastSyncAt and saves once at the end. Returns the number of rows queued for insert,
    /// counted before the save runs.
    /// </summary>
    private async Task<int> SyncTransactionsInternalAsync(PluggyConnection connection)
    {
        // ---- CHAIN SYNC: refresh bank data first, then fetch ----
        try
        {
            _logger.LogInformation("[PLUGGY] Triggering bank refresh for connection {ConnId} (item {ItemId})",
                connection.PluggyConnectionId, connection.PluggyItemId);
            // A failed refresh is logged and swallowed, so the sync carries on with whatever data
            // the aggregator already holds.
            await _pluggyClient.RefreshItemAsync(connection.PluggyItemId);
        }
        catch (Exception refreshEx)
        {
            _logger.LogWarning(refreshEx, "[PLUGGY] Failed to trigger refresh for item {ItemId} — will fetch existing data",
                connection.PluggyItemId);
        }
        // ---- END CHAIN SYNC ----

        // Pluggy transactions endpoints are date-only (DD/MM/YYYY). We re-pull a
        // suffix of the window each call and dedup by PluggyExternalId, so any
        // transaction whose posting was delayed by the provider can still arrive
        // on a later sync. The window MUST start before today or a just-posted
        // transaction from this morning would be skipped forever.
        var from = connection.LastSyncAt?.AddDays(-1) ?? DateTimeHelper.Now.AddDays(-30);
        var to = DateTimeHelper.Now;

        var importedCount = 0;
        // Counts only content-hash skips. Transactions skipped because their id is already stored
        // are not counted anywhere.
        var skippedByHash = 0;
        bool fetchFailed = false;

        // Pre-load mappings for this connection.
        var mappings = await _context.PluggyAccountMappings
            .Where(m => m.PluggyConnectionId == connection.PluggyConnectionId)
            .ToListAsync();

        // Pre-load ALL existing external IDs for this user into a HashSet
        // for O(1) lookups instead of per-transaction DB queries.
        var existingExternalIds = (await _context.PluggyTransactions
            .Where(pt => pt.UsuarioId == connection.UsuarioId)
            .Select(pt => pt.PluggyExternalId)
            .ToListAsync())
            .ToHashSet();

        // Each account is handled on its own: an error for one mapping is logged and the loop
        // moves on, so the other accounts still import.
        foreach (var mapping in mappings)
        {
            try
            {
                // The from..to window is the same for every mapping. On a first sync it covers the
                // last 30 days, and after that it starts one day before the previous sync.
                var items = await _pluggyClient.GetTransactionsAsync(mapping.PluggyAccountId, from, to);

                // Pre-load content hashes of this account's PENDING transactions to
                // prevent inserting the same transaction twice under a different Pluggy id.
                var existingContentHashes = (await _context.PluggyTransactions
                    .Where(pt => pt.PluggyAccountMappingId == mapping.PluggyAccountMappingId && pt.Status == "PENDING")
                    .Select(pt => new { pt.TransactionDate, pt.Amount, pt.Description })
                    .ToListAsync())
                    .Select(p => $"{p.TransactionDate:yyyy-MM-dd}|{Math.Abs(p.Amount):F2}|{(p.Description ?? "").Trim().ToLower()}")
                    .ToHashSet();

                foreach (var txDto in items)
                {
                    // O(1) dedup check via HashSet
                    if (existingExternalIds.Contains(txDto.Id))
                        continue;

                    // Content-based dedup: Pluggy reuses different ids for the
                    // same logical transaction between API versions / account
                    // re-links. Guard by date + amount + description.
                    var contentHash = $"{txDto.Date:yyyy-MM-dd}|{Math.Abs(txDto.Amount):F2}|{(txDto.Description ?? "").Trim().ToLower()}";
                    // The hash set holds only PENDING rows of this mapping, so rows with any other
                    // status never block a content match. Two distinct same-day purchases with
                    // equal absolute amount and description collapse into one.
                    if (existingContentHashes.Contains(contentHash))
                    {
                        skippedByHash++;
                        _logger.LogDebug("[PLUGGY] Skipping duplicate by content hash: {Hash} (ExternalId: {ExternalId})",
                            contentHash, txDto.Id);
                        continue;
                    }

                    var entity = new PluggyTransaction
                    {
                        PluggyAccountMappingId = mapping.PluggyAccountMappingId,
                        UsuarioId = connection.UsuarioId,
                        PluggyExternalId = txDto.Id,
                        TransactionDate = txDto.Date,
                        Description = txDto.Description ?? "",
                        DescriptionRaw = txDto.DescriptionRaw,
                        Amount = txDto.Amount,
                        Type = txDto.Type ?? "DEBIT",
                        PluggyCategoryId = txDto.CategoryId,
                        PluggyCategoryDesc = txDto.Category,
                        Status = "PENDING",
                        CreatedAt = DateTimeHelper.Now
                    };

                    _context.PluggyTransactions.Add(entity);
                    importedCount++;
                    // Both sets are updated here so that a later item in the same response, or on
                    // another mapping for the id set, is skipped before anything is saved.
                    existingExternalIds.Add(txDto.Id);       // prevent dupes within same batch
                    existingContentHashes.Add(contentHash);   // prevent dupes within same batch
                }
            }
            catch (Exception txEx)
            {
                fetchFailed = true;
                _logger.LogError(txEx, "[PLUGGY] Error syncing transactions for account {AccountId}", mapping.PluggyAccountId);
            }
        }

        // Update Balances from Pluggy's /accounts endpoint. The /transactions feed
        // does not always contain an explicit balance-adjustment row when a PIX
        // posts, so read account.balance straight from the source.
        await UpdateAccountBalancesAsync(connection);

        // LastSyncAt stays put when an account failed, so the next window still covers what it missed.
        if (!fetchFailed)
            connection.LastSyncAt = DateTimeHelper.Now;
        connection.UpdatedAt = DateTimeHelper.Now;

        // Everything, the new transactions and the connection timestamps, is written in this
        // single save call.
        await PluggyTransactionPersister.SaveWithDuplicateRecoveryAsync(_context, _logger);

        if (skippedByHash > 0)
        {
            _logger.LogInformation("[PLUGGY] ⚠️ Skipped {SkippedByHash} duplicate transactions (content hash match) during sync for connection {ConnId}",
                skippedByHash, connection.PluggyConnectionId);
        }

        await LogUsageAsync(
            connection.UsuarioId,
            "SYNC",
            $"Importadas {importedCount} transações (hash-dedup: {skippedByHash} ignoradas)",
            connection.PluggyConnectionId);

        return importedCount;
    }
}
