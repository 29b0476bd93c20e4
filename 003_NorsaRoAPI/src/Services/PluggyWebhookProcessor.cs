/*
 * Runs a background loop that takes Pluggy webhook jobs off a queue one at a time, opens a fresh
 * DI scope for each job and dispatches on the event name to a handler. Connections are found by
 * hashing the webhook's itemId and matching it against PluggyItemIdHash. Before the two import
 * paths run, a pre-check confirms the owning user is entitled to Open Finance. The import paths
 * fetch transactions from Pluggy for a date window, drop ids already seen in the batch or already
 * stored, add the rest as PENDING, save, then upsert merchant profiles and notify the user. Item
 * lifecycle events rewrite the connection's Status and StatusDetail, and transactions/deleted
 * moves pending rows to DISCARDED.
 */
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Security;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace NorsaRo.API.Services;

/// <summary>
/// Background service that processes Pluggy webhook events sequentially.
/// Uses a Channel to serialize processing — avoids concurrent modification issues on a single entity.
/// </summary>
public partial class PluggyWebhookProcessor : BackgroundService
{
    /// <summary>
    /// Source of jobs; ExecuteAsync is its only reader here, so jobs are handled strictly in
    /// arrival order.
    /// </summary>
    private readonly PluggyWebhookQueue _queue;
    /// <summary>
    /// The processor outlives any request, so scoped services such as the DbContext must be
    /// resolved from a new scope per job rather than injected directly.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PluggyWebhookProcessor> _logger;
    /// <summary>
    /// Used only to turn the webhook's plain itemId into the hash stored on PluggyConnections;
    /// every lookup by item goes through this hash.
    /// </summary>
    private readonly ISensitiveDataProtector _sensitiveDataProtector;

    public PluggyWebhookProcessor(
        PluggyWebhookQueue queue,
        IServiceScopeFactory scopeFactory,
        ILogger<PluggyWebhookProcessor> logger,
        ISensitiveDataProtector sensitiveDataProtector)
    {
        _queue = queue;
        _scopeFactory = scopeFactory;
        _logger = logger;
        _sensitiveDataProtector = sensitiveDataProtector;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[PLUGGY WEBHOOK PROCESSOR] 🚀 Started — waiting for webhook events...");

        // Each job is awaited to completion before the next one is read, so two events for the
        // same connection never touch the same entities at once; the loop ends when the queue's
        // enumeration completes or the token stops it.
        await foreach (var job in _queue.ReadAllAsync(stoppingToken))
        {
            try
            {
                _logger.LogInformation("[PLUGGY WEBHOOK PROCESSOR] Processing event: {Event}, ItemId: {ItemId}, EventId: {EventId}",
                    job.Event, SecurityHelper.MaskToken(job.ItemId), job.EventId);

                // An exception thrown here is caught and logged below, and the loop moves on;
                // nothing in this loop requeues the failed job.
                await ProcessJobAsync(job, stoppingToken);
            }
            catch (Exception ex)
            {
                // Never let one bad job kill the processor
                _logger.LogError(ex, "[PLUGGY WEBHOOK PROCESSOR] ❌ Unhandled error processing event {Event} for item {ItemId}",
                    job.Event, SecurityHelper.MaskToken(job.ItemId));
            }
        }

        _logger.LogInformation("[PLUGGY WEBHOOK PROCESSOR] 🛑 Stopped.");
    }

    private async Task ProcessJobAsync(PluggyWebhookJob job, CancellationToken ct)
    {
        // Disposed at the end of the job, so the DbContext and every entity it tracked last for
        // one job only and no state leaks between jobs.
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AlvaVanContext>();
        var pluggyClient = scope.ServiceProvider.GetRequiredService<IPluggyApiClient>();
        var alertaService = scope.ServiceProvider.GetRequiredService<IAlertaService>();

        // 🔐 Pre-check entitlement para eventos que ramificam em sync/import.
        // Se o usuário não tem direito a Open Finance, descarta o job inteiro.
        if (job.Event is "transactions/created" or "transactions/updated" or "item/updated" && !string.IsNullOrEmpty(job.ItemId))
        {
            // The entitlement gate applies only to transactions/created, transactions/updated and
            // item/updated with a non-empty itemId. The deleted and other item events skip it, so
            // status changes and discards still happen for users without Open Finance.
            var itemIdHashPre = _sensitiveDataProtector.ComputeTokenHash(job.ItemId);
            var connPre = await context.PluggyConnections
                .FirstOrDefaultAsync(c => c.PluggyItemIdHash == itemIdHashPre, ct);
            // If no connection matches, the job falls through to the switch and the handler itself
            // logs the unknown item and returns.
            if (connPre != null)
            {
                // 🔸 Fase C: para webhook, premium pago OU grant PluggyMax ativo
                var entitlementsSvc = scope.ServiceProvider.GetRequiredService<NorsaRo.API.Services.Conversao.IEntitlementService>();
                var ent = await entitlementsSvc.GetAsync(connPre.UsuarioId, ct);
                // Either condition is enough: a paid premium plan, or an OpenFinanceMax above
                // zero. For example, a plan that is not paid and has OpenFinanceMax 0 drops the
                // whole job here, before any Pluggy call or database write.
                if (!(ent.IsPremiumPago || ent.OpenFinanceMax > 0))
                {
                    _logger.LogWarning(
                        "[PLUGGY WEBHOOK] User {UserId} sem direito a Open Finance ({Plano}) — ignorando {Event} do item {ItemId}",
                        connPre.UsuarioId, ent.PlanoNome, job.Event, SecurityHelper.MaskToken(job.ItemId));
                    // Log estruturado — permite detectar abuso (downgrades tardios com eventos perdidos)
                    var auditLog = scope.ServiceProvider.GetService<IAppAuditLogger>();
                    // The audit logger is optional (GetService, not GetRequiredService); without
                    // one the job is still dropped, with only the warning above.
                    if (auditLog != null)
                    {
                        await auditLog.LogWarnAsync("PLUGGY", "WEBHOOK_SEM_ENTITLEMENT",
                            $"Evento {job.Event} ignorado: usuário sem direito a Open Finance.",
                            connPre.UsuarioId,
                            System.Text.Json.JsonSerializer.Serialize(new { plano = ent.PlanoNome, trial = ent.IsTrial, opMax = ent.OpenFinanceMax, evento = job.Event }));
                    }
                    // Returning here skips the switch entirely, so a gated event leaves no trace
                    // besides the logs.
                    return;
                }
            }
        }

        // Event names are matched exactly and are case-sensitive; anything not listed lands in the
        // default branch and is only logged.
        switch (job.Event)
        {
            case "transactions/created":
                await HandleTransactionsCreatedAsync(job, context, pluggyClient, alertaService, scope, ct);
                break;
            case "transactions/updated":
                await HandleTransactionsUpdatedAsync(job, context, pluggyClient, ct);
                break;
            case "transactions/deleted":
                // Pluggy enviou porque a transação foi deletada/removida no upstream. Nunca mais voltará.
                // Marca como DISCARDED para não aparecer na aba pendente. Se já foi CONFIRMED por
                // alguma razão, mantém o lançamento (cliente define como editar/excluir manualmente).
                await HandleTransactionsDeletedAsync(job, context, ct);
                break;
            case "item/updated":
                await HandleItemUpdatedAsync(job, context, pluggyClient, alertaService, ct);
                break;
            case "item/error":
                await HandleItemErrorAsync(job, context, ct);
                break;
            case "item/login_needed":
            case "item/waiting_user_input":
                // Both events mean the bank needs the user to act again, so they share one handler
                // that flags the connection and sends a reconnect alert.
                await HandleItemReconnectNeededAsync(job, context, alertaService, ct);
                break;
            case "item/created":
                _logger.LogInformation("[PLUGGY WEBHOOK] ✅ Item created: {ItemId}", SecurityHelper.MaskToken(job.ItemId));
                break;
            case "item/login_succeeded":
                _logger.LogInformation("[PLUGGY WEBHOOK] ✅ Login succeeded for item: {ItemId}", SecurityHelper.MaskToken(job.ItemId));
                break;
            case "item/deleted":
                await HandleItemDeletedAsync(job, context, ct);
                break;
            case "connector/status_updated":
                _logger.LogInformation("[PLUGGY WEBHOOK] Connector {ConnectorId} status: {Status}",
                    job.ConnectorId, job.ConnectorStatus);
                break;
            default:
                _logger.LogWarning("[PLUGGY WEBHOOK] Unknown event type: {Event}", job.Event);
                break;
        }
    }

    // ─── transactions/created ───

    private async Task HandleTransactionsCreatedAsync(
        PluggyWebhookJob job, AlvaVanContext context,
        IPluggyApiClient pluggyClient, IAlertaService alertaService,
        IServiceScope scope, CancellationToken ct)
    {
        // Without an itemId there is no way to find the connection, so the event is dropped.
        if (string.IsNullOrEmpty(job.ItemId))
        {
            _logger.LogWarning("[PLUGGY WEBHOOK] transactions/created with no itemId — skipping");
            return;
        }

        // 🔴 Join by itemIdHash + resilience for missing connection
        var itemIdHash = _sensitiveDataProtector.ComputeTokenHash(job.ItemId);
        var connection = await context.PluggyConnections
            .FirstOrDefaultAsync(c => c.PluggyItemIdHash == itemIdHash, ct);

        // A missing connection is logged at Information level and ends the job; since nothing
        // requeues it, events for an item not yet saved are lost rather than retried.
        if (connection == null)
        {
            // Don't just error — the webhook might arrive before the connection is saved,
            // or the connection was deleted. Log the masked itemId and hash prefix for diagnostics.
            _logger.LogInformation(
                "[PLUGGY WEBHOOK] Unknown itemId: {ItemId} (hashPrefix={HashPrefix}) — no active connection found. Event: {Event}, AccountId: {AccountId}",
                SecurityHelper.MaskToken(job.ItemId), itemIdHash.Length >= 16 ? itemIdHash[..16] : itemIdHash,
                job.Event, SecurityHelper.MaskToken(job.AccountId));
            return;
        }

        // Captured once so every new row and notification in this job is attributed to the
        // connection's owner.
        short usuarioId = connection.UsuarioId;

        _logger.LogInformation("[PLUGGY WEBHOOK] 📥 transactions/created for user {UserId}: {Count} transactions, accountId={AccountId}",
            usuarioId, job.TransactionsCount, SecurityHelper.MaskToken(job.AccountId));

        // 🔴 Use AccountId from the webhook to filter per account instead of processing ALL accounts
        var mappings = await context.PluggyAccountMappings
            .Where(m => m.PluggyConnectionId == connection.PluggyConnectionId)
            .ToListAsync(ct);

        // If we have a specific accountId from the webhook, filter to just that account
        if (!string.IsNullOrEmpty(job.AccountId))
        {
            // If the webhook names an account that has no mapping, the filter is skipped and all
            // of the connection's accounts are fetched.
            var matchingMapping = mappings.FirstOrDefault(m => m.PluggyAccountId == job.AccountId);
            if (matchingMapping != null)
            {
                mappings = new List<PluggyAccountMapping> { matchingMapping };
            }
        }

        int imported = 0;
        // Set by any account whose fetch or import throws; it stops LastSyncAt from advancing so
        // the next sync re-covers the same window.
        bool fetchFailed = false;
        // 🔴 Deduplica merchants por CNPJ — várias txs do mesmo merchant no mesmo lote geravam INSERT duplicado
        var uniqueMerchants = new Dictionary<string, PluggyMerchantDTO>(StringComparer.OrdinalIgnoreCase);

        // 🔴 Deduplica transações DENTRO do próprio lote da Pluggy — evita INSERT duplicado
        // do mesmo PluggyExternalId que estoura o índice único filtrado (PluggyExternalId != NULL)
        // e cancela o SaveChanges inteiro para o lote.
        var addedExternalIds = new HashSet<string>(StringComparer.Ordinal);

        // Each account is fetched and imported inside its own try, so one failing account does not
        // stop the others.
        foreach (var mapping in mappings)
        {
            try
            {
                // Fetch transactions for this specific account (since last sync)
                var fromDate = connection.LastSyncAt?.AddDays(-1) ?? DateTimeHelper.Now.AddDays(-30);
                var toDate = DateTimeHelper.Now;

                var transactions = await pluggyClient.GetTransactionsAsync(mapping.PluggyAccountId, fromDate, toDate);

                // Dedup happens in two layers: the in-memory HashSet catches an id repeated within
                // this batch, and the AnyAsync query catches ids already saved. An id is added to
                // the set before the database check, so a repeat is skipped either way.
                foreach (var tx in transactions)
                {
                    // Pula duplicatas dentro do lote atual (mesma externalId retornada 2x pela API Pluggy)
                    if (!addedExternalIds.Add(tx.Id)) continue;

                    // Skip if already exists in database
                    var exists = await context.PluggyTransactions
                        .AnyAsync(pt => pt.PluggyExternalId == tx.Id, ct);

                    // Existing rows are never updated by this path, even if Pluggy changed their
                    // amount or description.
                    if (exists) continue;

                    // Display name, counterpart and counterpart document are derived from
                    // merchant, payment data and type before the row is built.
                    var resolvedName = TransactionNameResolver.ResolveDisplayName(tx.Merchant, tx.PaymentData, tx.Type);
                    var counterpart = TransactionNameResolver.GetCounterpart(tx.PaymentData, tx.Type);
                    var (cpfCnpj, docType) = TransactionNameResolver.GetCounterpartDocument(tx.PaymentData, tx.Type);

                    // Every new row starts as PENDING; a missing description becomes an empty
                    // string and a missing type defaults to DEBIT. Rows are only tracked here and
                    // are written later in one save.
                    context.PluggyTransactions.Add(new PluggyTransaction
                    {
                        PluggyAccountMappingId = mapping.PluggyAccountMappingId,
                        UsuarioId = usuarioId,
                        PluggyExternalId = tx.Id,
                        TransactionDate = tx.Date,
                        Description = tx.Description ?? "",
                        DescriptionRaw = tx.DescriptionRaw,
                        Amount = tx.Amount,
                        Type = tx.Type ?? "DEBIT",
                        PluggyCategoryId = tx.CategoryId,
                        PluggyCategoryDesc = tx.Category,
                        Status = "PENDING",
                        CreatedAt = DateTimeHelper.Now,
                        MerchantName = tx.Merchant?.Name,
                        MerchantBusinessName = tx.Merchant?.BusinessName,
                        MerchantCnpj = tx.Merchant?.Cnpj,
                        MerchantCategory = tx.Merchant?.Category,
                        CounterpartName = counterpart?.Name,
                        CounterpartDocument = cpfCnpj,
                        CounterpartDocType = docType,
                        PaymentMethod = tx.PaymentData?.PaymentMethod,
                        PaymentReason = tx.PaymentData?.Reason,
                        ResolvedName = resolvedName
                    });
                    // Counts rows queued for insert; the final count can be higher than what is
                    // stored if the save below recovers from duplicates.
                    imported++;

                    // Coleta merchant para criar/atualizar perfil (deduplica por CNPJ)
                    if (!string.IsNullOrEmpty(tx.Merchant?.Cnpj))
                    {
                        // CNPJs are trimmed and compared case-insensitively, and the first
                        // merchant object seen for a CNPJ is the one kept for the profile upsert.
                        var cnpjKey = tx.Merchant.Cnpj.Trim();
                        if (!uniqueMerchants.ContainsKey(cnpjKey))
                            uniqueMerchants[cnpjKey] = tx.Merchant;
                    }
                }
            }
            catch (Exception ex)
            {
                // The rows already added for earlier accounts stay tracked and are still saved
                // below.
                fetchFailed = true;
                _logger.LogError(ex, "[PLUGGY WEBHOOK] Error importing transactions for account {AccountId}",
                    SecurityHelper.MaskToken(mapping.PluggyAccountId));
            }
        }

        // Update last sync
        if (!fetchFailed)
            connection.LastSyncAt = DateTimeHelper.Now;
        // UpdatedAt moves forward even when a fetch failed, unlike LastSyncAt.
        connection.UpdatedAt = DateTimeHelper.Now;

        // 🔴 Save with retry on duplicate-key violation (handles race conditions from concurrent webhooks)
        await PluggyTransactionPersister.SaveWithDuplicateRecoveryAsync(context, _logger, ct, maxRetries: 2);

        // Upsert merchant profiles
        foreach (var merchant in uniqueMerchants.Values)
        {
            // Called once per distinct CNPJ, after the transaction save. Each call saves on its
            // own, so a failing merchant cannot undo the imported transactions. Four transactions
            // from the same CNPJ in one batch add one occurrence, not four.
            await UpdateMerchantProfileSafeAsync(context, merchant, usuarioId);
        }

        _logger.LogInformation("[PLUGGY WEBHOOK] ✅ Imported {Count} new transactions for user {UserId}", imported, usuarioId);

        // Nothing is confirmed or notified when the batch brought no new rows.
        if (imported > 0)
        {
            // 🔴 Check auto-categorize flag: if enabled, auto-confirm the pending transactions.
            // If not (auto-categorize is off), send notification so user knows new transactions await review
            var user = await context.Usuarios.FindAsync(usuarioId);
            // Comparing with true also covers a user row that FindAsync does not return.
            if (user?.PluggyAutoCategorizeTx == true)
            {
                // Auto-categorize is on: confirm ALL remaining PENDING transactions (Full-automatic mode)
                // This ensures background webhooks also auto-confirm, not just manual imports
                try
                {
                    var confirmService = scope.ServiceProvider.GetRequiredService<PluggyAutoConfirmService>();
                    // The notification below uses result.Confirmed rather than imported, so its
                    // count can differ from the number of rows just imported.
                    var result = await confirmService.AutoConfirmAllPendingAsync(usuarioId);
                    _logger.LogInformation(
                        "[PLUGGY WEBHOOK] Auto-confirmed {Confirmed} transactions for user {UserId} (failed: {Failed})",
                        result.Confirmed, usuarioId, result.Failed);
                    await SendAutoConfirmedNotificationAsync(alertaService, usuarioId, result.Confirmed, connection.PluggyConnectionId);
                }
                catch (Exception ex)
                {
                    // Fall back to notification if auto-confirm fails — transactions stay PENDING for manual review
                    _logger.LogError(ex, "[PLUGGY WEBHOOK] Auto-confirm FAILED for user {UserId}. Transactions remain PENDING.", usuarioId);
                    // On failure the user gets the review notification instead, using the imported
                    // count.
                    await SendTransactionNotificationAsync(alertaService, usuarioId, imported, connection.PluggyConnectionId);
                }
            }
            else
            {
                await SendTransactionNotificationAsync(alertaService, usuarioId, imported, connection.PluggyConnectionId);
            }
        }
    }

    // ─── transactions/updated ───

    private async Task HandleTransactionsUpdatedAsync(
        PluggyWebhookJob job, AlvaVanContext context,
        IPluggyApiClient pluggyClient, CancellationToken ct)
    {
        // A null list and an empty list are treated alike.
        if (job.TransactionIds == null || job.TransactionIds.Count == 0)
        {
            _logger.LogInformation("[PLUGGY WEBHOOK] transactions/updated with no IDs — skipping");
            return;
        }

        _logger.LogInformation("[PLUGGY WEBHOOK] 🔄 transactions/updated: {Count} transactions for item {ItemId}",
            job.TransactionIds.Count, SecurityHelper.MaskToken(job.ItemId));

        // Logs pending transactions that were reported as updated
        foreach (var externalId in job.TransactionIds)
        {
            // One query per reported id. Matching pending rows are only logged: no entity is
            // modified and nothing is saved in this handler.
            var existing = await context.PluggyTransactions
                .FirstOrDefaultAsync(pt => pt.PluggyExternalId == externalId, ct);

            if (existing != null && existing.Status == "PENDING")
            {
                _logger.LogInformation("[PLUGGY WEBHOOK] Transaction {ExternalId} marked as updated", externalId);
            }
        }
    }

    // ─── transactions/deleted ───

    private async Task HandleTransactionsDeletedAsync(
        PluggyWebhookJob job, AlvaVanContext context, CancellationToken ct)
    {
        // Without ids there is nothing to discard, so the event is dropped.
        if (job.TransactionIds == null || job.TransactionIds.Count == 0)
        {
            _logger.LogInformation("[PLUGGY WEBHOOK] transactions/deleted with no IDs — skipping");
            return;
        }

        _logger.LogInformation("[PLUGGY WEBHOOK] 🗑️ transactions/deleted: {Count} transactions for item {ItemId}",
            job.TransactionIds.Count, SecurityHelper.MaskToken(job.ItemId));

        int discarded = 0;
        foreach (var externalId in job.TransactionIds)
        {
            var existing = await context.PluggyTransactions
                .FirstOrDefaultAsync(pt => pt.PluggyExternalId == externalId, ct);

            // Ids that were never imported are skipped without a log line.
            if (existing == null) continue;

            // Política: marca como DISCARDED se ainda estava PENDING (não virou lançamento financeiro).
            // Se já foi CONFIRMED, mantemos o lançamento — o cliente pode editar/excluir do módulo
            // de contas a pagar/receber normalmente. Discard nunca apaga lançamentos confirmados.
            if (existing.Status == "PENDING")
            {
                // Only PENDING moves to DISCARDED; CONFIRMED and already DISCARDED rows keep their
                // status.
                existing.Status = "DISCARDED";
                discarded++;
            }
            else
            {
                _logger.LogInformation(
                    "[PLUGGY WEBHOOK] Transaction {ExternalId} já está {Status} — não alterando",
                    externalId, existing.Status);
            }
        }

        // Saves once for the whole list, and only when at least one row changed.
        if (discarded > 0)
        {
            await context.SaveChangesAsync(ct);
            _logger.LogInformation("[PLUGGY WEBHOOK] ✅ transactions/deleted: {Count} marcadas como DISCARDED", discarded);
        }
    }

    // ─── item/updated ───

    private async Task HandleItemUpdatedAsync(
        PluggyWebhookJob job, AlvaVanContext context,
        IPluggyApiClient pluggyClient, IAlertaService alertaService, CancellationToken ct)
    {
        // Unlike transactions/created, this path walks every account mapping of the connection and
        // also refreshes balances. Afterwards it always sends the review notification, with no
        // auto-confirm branch.
        if (string.IsNullOrEmpty(job.ItemId)) return;

        // 🔴 Join by itemIdHash instead of plain PluggyItemId
        var itemIdHash = _sensitiveDataProtector.ComputeTokenHash(job.ItemId);
        var connection = await context.PluggyConnections
            .FirstOrDefaultAsync(c => c.PluggyItemIdHash == itemIdHash, ct);

        if (connection == null)
        {
            _logger.LogInformation("[PLUGGY WEBHOOK] item/updated for unknown itemId: {ItemId} (hashPrefix={HashPrefix})",
                SecurityHelper.MaskToken(job.ItemId), itemIdHash.Length >= 16 ? itemIdHash[..16] : itemIdHash);
            return;
        }

        _logger.LogInformation("[PLUGGY WEBHOOK] 🔄 item/updated for user {UserId}, connection {ConnId}",
            connection.UsuarioId, connection.PluggyConnectionId);

        // Re-sync transactions since last sync
        var from = connection.LastSyncAt?.AddDays(-1) ?? DateTimeHelper.Now.AddDays(-30);
        var to = DateTimeHelper.Now;
        int imported = 0;
        bool fetchFailed = false;
        // 🔴 Deduplica merchants por CNPJ — mesmo motivo do HandleTransactionsCreatedAsync
        var uniqueMerchants = new Dictionary<string, PluggyMerchantDTO>(StringComparer.OrdinalIgnoreCase);

        // 🔴 Deduplica transações DENTRO do próprio lote da Pluggy (ver comentário em HandleTransactionsCreatedAsync)
        var addedExternalIds = new HashSet<string>(StringComparer.Ordinal);

        var mappings = await context.PluggyAccountMappings
            .Where(m => m.PluggyConnectionId == connection.PluggyConnectionId)
            .ToListAsync(ct);

        // Each account has its own try. A transaction fetch failure sets fetchFailed, while a
        // balance failure is caught in the inner try and does not.
        foreach (var mapping in mappings)
        {
            try
            {
                var txs = await pluggyClient.GetTransactionsAsync(mapping.PluggyAccountId, from, to);

                foreach (var tx in txs)
                {
                    // Pula duplicatas dentro do lote atual
                    if (!addedExternalIds.Add(tx.Id)) continue;

                    var exists = await context.PluggyTransactions
                        .AnyAsync(pt => pt.PluggyExternalId == tx.Id, ct);
                    if (exists) continue;

                    var resolvedName = TransactionNameResolver.ResolveDisplayName(tx.Merchant, tx.PaymentData, tx.Type);
                    var counterpart = TransactionNameResolver.GetCounterpart(tx.PaymentData, tx.Type);
                    var (cpfCnpj, docType) = TransactionNameResolver.GetCounterpartDocument(tx.PaymentData, tx.Type);

                    context.PluggyTransactions.Add(new PluggyTransaction
                    {
                        PluggyAccountMappingId = mapping.PluggyAccountMappingId,
                        UsuarioId = connection.UsuarioId,
                        PluggyExternalId = tx.Id,
                        TransactionDate = tx.Date,
                        Description = tx.Description ?? "",
                        DescriptionRaw = tx.DescriptionRaw,
                        Amount = tx.Amount,
                        Type = tx.Type ?? "DEBIT",
                        PluggyCategoryId = tx.CategoryId,
                        PluggyCategoryDesc = tx.Category,
                        Status = "PENDING",
                        CreatedAt = DateTimeHelper.Now,
                        MerchantName = tx.Merchant?.Name,
                        MerchantBusinessName = tx.Merchant?.BusinessName,
                        MerchantCnpj = tx.Merchant?.Cnpj,
                        MerchantCategory = tx.Merchant?.Category,
                        CounterpartName = counterpart?.Name,
                        CounterpartDocument = cpfCnpj,
                        CounterpartDocType = docType,
                        PaymentMethod = tx.PaymentData?.PaymentMethod,
                        PaymentReason = tx.PaymentData?.Reason,
                        ResolvedName = resolvedName
                    });
                    imported++;

                    if (!string.IsNullOrEmpty(tx.Merchant?.Cnpj))
                    {
                        var cnpjKey = tx.Merchant.Cnpj.Trim();
                        if (!uniqueMerchants.ContainsKey(cnpjKey))
                            uniqueMerchants[cnpjKey] = tx.Merchant;
                    }
                }

                // 🔸 Atualiza saldo operacional do mapping + Conta local
                if (mapping.ContaId is > 0)
                {
                    try
                    {
                        // Recarrega as contas do item no Pluggy e localiza a conta deste mapping
                        var accounts = await pluggyClient.GetAccountsAsync(connection.PluggyItemId);
                        // Accounts are matched by Pluggy account id; if the account is no longer
                        // returned, neither the mapping nor the local account is touched.
                        var account = accounts.FirstOrDefault(a => a.Id == mapping.PluggyAccountId);
                        if (account != null)
                        {
                            // The same value is written to the mapping and to the local account,
                            // so both show one balance.
                            var newBalance = account.GetEffectiveBalance();

                            // Atualiza mapping
                            mapping.PluggyBalance = newBalance;
                            mapping.PluggyBalanceUpdatedAt = DateTimeHelper.Now;

                            // Atualiza Conta local (exceto contas do tipo 'R')
                            var localConta = await context.Conta
                                .FirstOrDefaultAsync(c => c.ContaId == mapping.ContaId && c.UsuarioId == connection.UsuarioId, ct);
                            // The query also filters by the connection's user, so a mapping cannot
                            // write to another user's account. Accounts whose trimmed ContaTipo is
                            // R keep their own balance.
                            if (localConta != null && localConta.ContaTipo?.Trim() != "R")
                            {
                                localConta.ContaSaldoAtual = newBalance;
                                localConta.ContaPluggyUltimaAtualizacao = DateTimeHelper.Now;
                                // This entity stores UpdatedAt as Unix milliseconds, unlike the
                                // DateTimeHelper.Now values used on the Pluggy entities.
                                localConta.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                // A fresh SyncId is issued every time the balance is written.
                                localConta.SyncId = Guid.NewGuid();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[PLUGGY WEBHOOK] Failed to update balance for account {AccountId}",
                            SecurityHelper.MaskToken(mapping.PluggyAccountId));
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows and balance changes already tracked for earlier accounts are still saved
                // below.
                fetchFailed = true;
                _logger.LogError(ex, "[PLUGGY WEBHOOK] Error syncing transactions for account {AccountId}",
                    SecurityHelper.MaskToken(mapping.PluggyAccountId));
            }
        }

        // As in the created path, LastSyncAt moves only when every account fetched cleanly, while
        // UpdatedAt always moves.
        if (!fetchFailed)
            connection.LastSyncAt = DateTimeHelper.Now;
        connection.UpdatedAt = DateTimeHelper.Now;

        // 🔴 Save with retry on duplicate-key violation (handles race conditions from concurrent webhooks)
        await PluggyTransactionPersister.SaveWithDuplicateRecoveryAsync(context, _logger, ct, maxRetries: 2);

        // Upsert merchant profiles
        foreach (var merchant in uniqueMerchants.Values)
        {
            await UpdateMerchantProfileSafeAsync(context, merchant, connection.UsuarioId);
        }

        _logger.LogInformation("[PLUGGY WEBHOOK] ✅ item/updated: imported {Count} transactions for user {UserId}",
            imported, connection.UsuarioId);

        if (imported > 0)
        {
            // Notifies with the imported count even when the user has auto-categorize enabled.
            await SendTransactionNotificationAsync(alertaService, connection.UsuarioId, imported, connection.PluggyConnectionId);
        }
    }

    // ─── item/error ───

    private async Task HandleItemErrorAsync(
        PluggyWebhookJob job, AlvaVanContext context, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(job.ItemId)) return;

        // 🔴 Join by itemIdHash instead of plain PluggyItemId
        var itemIdHash = _sensitiveDataProtector.ComputeTokenHash(job.ItemId);
        var connection = await context.PluggyConnections
            .FirstOrDefaultAsync(c => c.PluggyItemIdHash == itemIdHash, ct);

        // An unknown item is dropped without a log line.
        if (connection == null) return;

        connection.Status = "ERROR";
        // Stores the error text from the webhook, or a fixed fallback when Pluggy sent none.
        connection.StatusDetail = job.Error ?? "Erro desconhecido";
        connection.UpdatedAt = DateTimeHelper.Now;
        await context.SaveChangesAsync(ct);

        _logger.LogWarning("[PLUGGY WEBHOOK] ⚠️ item/error for user {UserId}: {Error}",
            connection.UsuarioId, job.Error);
    }

    // ─── item/login_needed / item/waiting_user_input ───

    private async Task HandleItemReconnectNeededAsync(
        PluggyWebhookJob job, AlvaVanContext context,
        IAlertaService alertaService, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(job.ItemId)) return;

        // 🔴 Join by itemIdHash instead of plain PluggyItemId
        var itemIdHash = _sensitiveDataProtector.ComputeTokenHash(job.ItemId);
        var connection = await context.PluggyConnections
            .FirstOrDefaultAsync(c => c.PluggyItemIdHash == itemIdHash, ct);

        if (connection == null) return;

        // The status is saved before the alert is sent, so a failed alert still leaves the
        // connection flagged for reconnection.
        connection.Status = "OUTDATED";
        connection.StatusDetail = "Reconexão necessária";
        connection.UpdatedAt = DateTimeHelper.Now;
        await context.SaveChangesAsync(ct);

        _logger.LogWarning("[PLUGGY WEBHOOK] 🔐 Reconnect needed for user {UserId}, connection {ConnId}",
            connection.UsuarioId, connection.PluggyConnectionId);

        // Enviar notificação para o usuário se reconectar
        try
        {
            // The payload carries the connection id so the client can open that connection; send
            // failures are caught and logged below.
            await alertaService.CriarEEnviarAlertaAsync(
                connection.UsuarioId,
                "OPEN_FINANCE",
                "🔐 Reconexão Bancária Necessária",
                "Sua conexão Open Finance precisa ser renovada. Acesse a tela de Open Finance para reconectar.",
                new Dictionary<string, string>
                {
                    { "type", "RECONNECT_NEEDED" },
                    { "connectionId", connection.PluggyConnectionId.ToString() }
                }
            );
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PLUGGY WEBHOOK] Failed to send reconnect notification");
        }
    }

    // ─── item/deleted ───

    private async Task HandleItemDeletedAsync(
        PluggyWebhookJob job, AlvaVanContext context, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(job.ItemId)) return;

        // 🔴 Join by itemIdHash instead of plain PluggyItemId
        var itemIdHash = _sensitiveDataProtector.ComputeTokenHash(job.ItemId);
        var connection = await context.PluggyConnections
            .FirstOrDefaultAsync(c => c.PluggyItemIdHash == itemIdHash, ct);

        if (connection == null) return;

        // The connection row is kept and only flagged; its mappings and transactions are left as
        // they are.
        connection.Status = "DISCONNECTED";
        connection.StatusDetail = "Deletado via Pluggy";
        connection.UpdatedAt = DateTimeHelper.Now;
        await context.SaveChangesAsync(ct);

        _logger.LogInformation("[PLUGGY WEBHOOK] 🗑 Item deleted for user {UserId}", connection.UsuarioId);
    }

    // ─── Push Notification Helper ───

    /// <summary>
    /// Envia push notification informing that transactions were automatically confirmed.
    /// Used when the user has "auto-categorize" enabled — these are already confirmed, not awaiting review.
    /// </summary>
    private async Task SendAutoConfirmedNotificationAsync(IAlertaService alertaService, short usuarioId, int confirmedCount, int connectionId)
    {
        try
        {
            var titulo = "🏦 Movimentações Importadas";
            // Singular text for exactly one; any other count, zero included, uses the plural
            // template. For example, 3 gives "3 novas movimentações".
            var mensagem = confirmedCount == 1
                ? "1 nova movimentação foi importada e categorizada automaticamente. Confira no extrato."
                : $"{confirmedCount} novas movimentações foram importadas e categorizadas automaticamente. Confira no extrato.";

            // The type and action keys differ from the review notification, so the client can tell
            // the two alerts apart.
            await alertaService.CriarEEnviarAlertaAsync(
                usuarioId,
                "OPEN_FINANCE",
                titulo,
                mensagem,
                new Dictionary<string, string>
                {
                    { "type", "TRANSACTIONS_AUTO_CONFIRMED" },
                    { "count", confirmedCount.ToString() },
                    { "connectionId", connectionId.ToString() },
                    { "action", "OPEN_EXTRATO" }
                }
            );

            _logger.LogInformation("[PLUGGY WEBHOOK] 🔔 Auto-confirmed notification sent to user {UserId}: {Count} transactions",
                usuarioId, confirmedCount);
        }
        catch (Exception ex)
        {
            // A failed alert is only logged; the confirmations already made stand.
            _logger.LogWarning(ex, "[PLUGGY WEBHOOK] Failed to send auto-confirmed notification to user {UserId}", usuarioId);
        }
    }

    /// <summary>
    /// Upsert do perfil do estabelecimento pelo CNPJ (contagem de ocorrências e dados da Pluggy).
    /// Falha aqui só é registrada: não pode derrubar a importação já gravada.
    /// </summary>
    private async Task UpdateMerchantProfileSafeAsync(AlvaVanContext context, PluggyMerchantDTO merchant, short usuarioId)
    {
        // Without a CNPJ there is no key to upsert on, so nothing is recorded.
        if (string.IsNullOrWhiteSpace(merchant.Cnpj)) return;
        try
        {
            var cnpj = merchant.Cnpj.Trim();
            var profile = await context.MerchantProfiles.FirstOrDefaultAsync(mp => mp.Cnpj == cnpj);
            // A new profile takes its name from Name, then BusinessName, then the CNPJ itself,
            // trimmed.
            if (profile == null)
            {
                profile = new MerchantProfile
                {
                    Cnpj = cnpj,
                    Name = (merchant.Name ?? merchant.BusinessName ?? cnpj).Trim(),
                };
                context.MerchantProfiles.Add(profile);
            }
            // The ??= assignments fill only fields that are still null, so values stored from
            // earlier batches are never overwritten.
            profile.BusinessName ??= merchant.BusinessName;
            profile.MerchantCategory ??= merchant.Category;
            profile.Cnae ??= merchant.Cnae;
            // Grows by one per call, meaning once per CNPJ per batch.
            profile.TotalOccurrences++;
            profile.UpdatedAt = DateTimeHelper.Now;
            await context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PLUGGY WEBHOOK] MerchantProfile {Cnpj} não atualizado (user {UserId})", merchant.Cnpj, usuarioId);
            // Detaching every tracked MerchantProfile stops the failed insert or update from being
            // sent again by the next SaveChangesAsync on this shared context, which would
            // otherwise fail every following merchant in the batch.
            foreach (var entry in context.ChangeTracker.Entries<MerchantProfile>().ToList())
                entry.State = EntityState.Detached;
        }
    }

    /// <summary>
    /// Used when new rows wait for manual review, and as the fallback when auto-confirm throws.
    /// </summary>
    private async Task SendTransactionNotificationAsync(IAlertaService alertaService, short usuarioId, int transactionCount, int connectionId)
    {
        try
        {
            var titulo = "🏦 Novas Movimentações Bancárias";
            // Singular wording only for exactly one; 5 gives "Você tem 5 novas transações
            // bancárias para revisar."
            var mensagem = transactionCount == 1
                ? "Você tem 1 nova transação bancária para revisar."
                : $"Você tem {transactionCount} novas transações bancárias para revisar.";

            await alertaService.CriarEEnviarAlertaAsync(
                usuarioId,
                "OPEN_FINANCE",
                titulo,
                mensagem,
                new Dictionary<string, string>
                {
                    { "type", "TRANSACTIONS_IMPORTED" },
                    { "count", transactionCount.ToString() },
                    { "connectionId", connectionId.ToString() },
                    { "action", "OPEN_FINANCE_REVIEW" }
                }
            );

            _logger.LogInformation("[PLUGGY WEBHOOK] 🔔 Push notification sent to user {UserId}: {Count} new transactions",
                usuarioId, transactionCount);
        }
        catch (Exception ex)
        {
            // Alert failures are swallowed so a notification error cannot fail a job whose data is
            // already saved.
            _logger.LogWarning(ex, "[PLUGGY WEBHOOK] Failed to send notification to user {UserId}", usuarioId);
        }
    }
}
