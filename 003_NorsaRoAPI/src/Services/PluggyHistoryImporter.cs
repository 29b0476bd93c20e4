using System.Diagnostics;
using System.Text.Json;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services;

/// <summary>
/// Importador de histórico estendido do Pluggy (backfill 30/60/90/365 dias).
///
/// 1. Aceita `days` entre 1 e 365, calculando o range a partir de
///    <c>DateTimeHelper.Now - days</c>.
///
/// 2. Chama Pluggy API com `from`/`to` explícitos, sem mexer no flow do
///    sync diário (`LastHistorySyncAt` não é tocado).
///
/// 3. Aproveita a passada histórica para MARCAR FATURAS DE CARTÃO
///    ANTERIORES COMO PAGAS quando o vencimento passou e não temos
///    pagamento registrado.
///
/// 4. Concurrency guard: lock por <c>PluggyConnectionId</c> via
///    <see cref="_connectionLocks"/>. Se 2 imports da mesma conexão
///    chegarem simultâneos, o segundo espera.
///
/// 5. Audit trail: grava <c>HistoryImportedDays</c> +
///    <c>HistoryImportedAt</c> na conexão. Uma conexão que já importou
///    histórico não importa de novo.
///
/// Padrão de detecção de duplicação (defesa em profundidade):
/// (1) <c>PluggyExternalId</c> único (mesmo padrão do sync diário);
/// (2) fingerprint <c>data|abs(valor)|description_lower</c> contra as
///     <c>PluggyTransaction</c> pendentes do MESMO mapeamento de conta.
/// </summary>
public sealed class PluggyHistoryImporter : IPluggyHistoryImporter
{
    private readonly AlvaVanContext _context;
    private readonly IPluggyApiClient _pluggyClient;
    private readonly IInvoicePaymentTransferHelper _invoicePaymentHelper;
    private readonly IAppAuditLogger _audit;
    private readonly ILogger<PluggyHistoryImporter> _logger;

    /// <summary>
    /// Lock por <c>PluggyConnectionId</c> pra evitar concorrência.
    /// Cada conexão tem 1 SemaphoreSlim(1,1) reutilizado entre
    /// requests. Dicionário cresce sem cleanup; o teto é o número de conexões.
    /// </summary>
    private static readonly ConcurrentDictionary<int, SemaphoreSlim> _connectionLocks = new();

    public PluggyHistoryImporter(
        AlvaVanContext context,
        IPluggyApiClient pluggyClient,
        IInvoicePaymentTransferHelper invoicePaymentHelper,
        IAppAuditLogger audit,
        ILogger<PluggyHistoryImporter> logger)
    {
        _context = context;
        _pluggyClient = pluggyClient;
        _invoicePaymentHelper = invoicePaymentHelper;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// Preview sem commit. Lista faturas candidatas a "marcar como paga"
    /// e estima transações não-duplicadas que serão importadas.
    /// </summary>
    public async Task<HistoryPreviewResult> PreviewAsync(short usuarioId, int connectionId, int days)
    {
        ValidateDays(days);

        var connection = await _context.PluggyConnections
            .Include(c => c.AccountMappings)
            .FirstOrDefaultAsync(c => c.PluggyConnectionId == connectionId && c.UsuarioId == usuarioId)
                ?? throw new InvalidOperationException($"Conexão {connectionId} não encontrada para usuário {usuarioId}.");

        // `from` is truncated to midnight, so the whole first day is included. `to` keeps the
        // current time.
        var from = DateTimeHelper.Now.AddDays(-days).Date;
        var to = DateTimeHelper.Now;

        var result = new HistoryPreviewResult
        {
            ConnectionId = connectionId,
            Days = days,
            From = from,
            To = to,
            AlreadyImported = connection.HistoryImportedDays.HasValue,
            AlreadyImportedDays = connection.HistoryImportedDays,
        };

        // 1. Estima transações novas — consulta cada conta Pluggy.
        var existingExternalIds = (await _context.PluggyTransactions
            .Where(pt => pt.UsuarioId == usuarioId)
            .Select(pt => pt.PluggyExternalId)
            .ToListAsync())
            .ToHashSet();

        // Contas vinculadas aos mapeamentos (usadas na contagem de sobreposição).
        var mappingContaIds = connection.AccountMappings
            .Where(m => m.ContaId.HasValue)
            .Select(m => m.ContaId!.Value)
            .Distinct()
            .ToList();

        foreach (var mapping in connection.AccountMappings)
        {
            try
            {
                var pluggyTxs = await _pluggyClient.GetTransactionsAsync(mapping.PluggyAccountId, from, to);
                result.TotalFound += pluggyTxs.Count;

                foreach (var tx in pluggyTxs)
                {
                    // The preview deduplicates only by external id. The import also skips by
                    // fingerprint, so ImportedTransactions can end up lower than NewCount.
                    if (existingExternalIds.Contains(tx.Id))
                    {
                        continue; // já importada
                    }

                    result.NewCount++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[PLUGGY-HIST] preview: falha ao buscar transações de {AccountId}", mapping.PluggyAccountId);
            }
        }

        // 2. Detecta faturas candidatas a `paid`. Sempre roda — independente
        //    de NewCount, porque faturas históricas pendentes existem mesmo
        //    quando a conexão não tem nada novo para importar.
        await CollectInvoiceBackfillCandidatesAsync(usuarioId, connection, from, result);

        // 3. Sobreposição com dados manuais (counter para tooltip na UI)
        if (mappingContaIds.Count > 0)
        {
            // This counts movements in the connected accounts within the range that have no import
            // id or the "MANUAL" marker. The UI only uses it as an informational counter.
            result.OverlappingManualCount = await _context.Movimentacaos
                .CountAsync(m =>
                    m.UsuarioId == usuarioId &&
                    m.ContaId.HasValue &&
                    mappingContaIds.Contains(m.ContaId.Value) &&
                    m.MovimentacaoData >= from &&
                    m.MovimentacaoData <= to &&
                    (m.MovimentacaoImpId == null || m.MovimentacaoImpId == "MANUAL") &&
                    !m.IsDeleted);
        }

        // 4. Duração estimada — linear na quantidade de transações
        //    + custo fixo de invoice marking.
        result.EstimatedDurationSec = (int)(result.NewCount * 0.015 + result.FaturasToMarkPaid.Count * 0.5);
        if (result.EstimatedDurationSec < 5) result.EstimatedDurationSec = 5;

        return result;
    }

    /// <summary>
    /// Import real — cria <see cref="PluggyTransaction"/> para cada
    /// transação Pluggy no range, dedup contra existentes, marca faturas
    /// históricas como pagas e persiste o `HistoryImportedDays` na
    /// conexão (audit). Usa SemaphoreSlim por conexão pra serializar
    /// imports concorrentes da mesma conexão.
    /// </summary>
    public async Task<HistoryImportResult> ImportAsync(short usuarioId, int connectionId, int days)
    {
        ValidateDays(days);

        var connection = await _context.PluggyConnections
            .Include(c => c.AccountMappings)
            .FirstOrDefaultAsync(c => c.PluggyConnectionId == connectionId && c.UsuarioId == usuarioId)
                ?? throw new InvalidOperationException($"Conexão {connectionId} não encontrada para usuário {usuarioId}.");

        // Re-import bloqueado.
        if (connection.HistoryImportedDays.HasValue)
        {
            throw new InvalidOperationException(
                $"Esta conexão já importou histórico estendido ({connection.HistoryImportedDays} dias em {connection.HistoryImportedAt:yyyy-MM-dd}).");
        }

        var sw = Stopwatch.StartNew();
        var correlationId = Guid.NewGuid();
        var result = new HistoryImportResult { ConnectionId = connectionId, Days = days, CorrelationId = correlationId };

        // The lock is kept in a static dictionary, so it is shared by every importer instance in
        // the process. Two imports for the same connection run one after the other, while imports
        // for different connections run in parallel. The semaphore is only released in the finally
        // block, so every path out of the try must go through it.
        var semaphore = _connectionLocks.GetOrAdd(connectionId, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        try
        {
            var from = DateTimeHelper.Now.AddDays(-days).Date;
            var to = DateTimeHelper.Now;

            _logger.LogInformation(
                "[PLUGGY-HIST] start import: user={UserId} conn={ConnId} days={Days} corrId={CorrId}",
                usuarioId, connectionId, days, correlationId);

            // 1. Indexação para dedup — externalIds existentes do usuário.
            var existingExternalIds = (await _context.PluggyTransactions
                .Where(pt => pt.UsuarioId == usuarioId)
                .Select(pt => pt.PluggyExternalId)
                .ToListAsync())
                .ToHashSet();

            // 2. Para cada conta mapeada — busca histórico completo
            foreach (var mapping in connection.AccountMappings)
            {
                try
                {
                    var pluggyTxs = await _pluggyClient.GetTransactionsAsync(mapping.PluggyAccountId, from, to);

                    // Fingerprints das transações pendentes do mesmo mapeamento.
                    var existingFingerprints = (await _context.PluggyTransactions
                        .Where(pt => pt.PluggyAccountMappingId == mapping.PluggyAccountMappingId &&
                                     pt.Status == "PENDING")
                        .Select(pt => new
                        {
                            pt.TransactionDate,
                            pt.Amount,
                            pt.Description,
                        })
                        .ToListAsync())
                        .Select(p => $"{p.TransactionDate:yyyy-MM-dd}|{Math.Abs(p.Amount):F2}|{(p.Description ?? "").Trim().ToLower()}")
                        .ToHashSet();

                    foreach (var tx in pluggyTxs)
                    {
                        // Dedup 1: PluggyExternalId exato
                        if (existingExternalIds.Contains(tx.Id))
                        {
                            result.SkippedByDedup++;
                            continue;
                        }

                        // Dedup 2: Fingerprint data+valor+desc
                        var fp = $"{tx.Date:yyyy-MM-dd}|{Math.Abs(tx.Amount):F2}|{(tx.Description ?? "").Trim().ToLower()}";
                        if (existingFingerprints.Contains(fp))
                        {
                            result.SkippedByDedup++;
                            continue;
                        }

                        _context.PluggyTransactions.Add(new PluggyTransaction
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
                        });
                        result.ImportedTransactions++;

                        // Atualiza set local pra evitar duplica dentro do mesmo batch
                        existingExternalIds.Add(tx.Id);
                        existingFingerprints.Add(fp);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[PLUGGY-HIST] erro ao importar transações de {AccountId} (mapping {MappingId})",
                        mapping.PluggyAccountId, mapping.PluggyAccountMappingId);
                    throw;
                }
            }

            // 3. Save transactions (dedup races coberto por
            //    SaveWithDuplicateRecoveryAsync helper).
            await PluggyTransactionPersister.SaveWithDuplicateRecoveryAsync(_context, _logger);

            // 4. Marca faturas históricas como pagas
            await BackfillPaidInvoicesAsync(usuarioId, connection, from, result, correlationId);

            // 5. Audit trail na conexão
            connection.HistoryImportedDays = days;
            connection.HistoryImportedAt = DateTimeHelper.Now;
            connection.UpdatedAt = DateTimeHelper.Now;
            await _context.SaveChangesAsync();

            sw.Stop();
            result.DurationMs = (int)sw.ElapsedMilliseconds;
            result.Success = true;

            await _audit.LogBatchAsync(
                source: "PLUGGY",
                operation: "HISTORY_IMPORT",
                usuarioId: usuarioId,
                durationMs: result.DurationMs,
                itemCount: result.ImportedTransactions,
                status: "OK",
                detailJson: JsonSerializer.Serialize(new
                {
                    days,
                    connectionId,
                    importedTransactions = result.ImportedTransactions,
                    skippedByDedup = result.SkippedByDedup,
                    faturasMarkedPaid = result.FaturasMarkedPaid,
                    skippedAccounts = result.SkippedAccounts,
                }),
                correlationId: correlationId);

            _logger.LogInformation(
                "[PLUGGY-HIST] done: imported={Imported} skipped={Skipped} faturasPaid={Faturas} duration={Ms}ms",
                result.ImportedTransactions, result.SkippedByDedup, result.FaturasMarkedPaid, result.DurationMs);

            return result;
        }
        catch (Exception ex)
        {
            // Failures are written to the audit log with the same correlation id and then
            // rethrown. The caller gets the exception, not the result object.
            sw.Stop();
            result.DurationMs = (int)sw.ElapsedMilliseconds;
            result.Success = false;
            result.ErrorMessage = ex.Message;

            await _audit.LogErrorAsync(
                source: "PLUGGY",
                operation: "HISTORY_IMPORT",
                ex: ex,
                usuarioId: usuarioId,
                detailJson: JsonSerializer.Serialize(new { days, connectionId }),
                correlationId: correlationId);

            _logger.LogError(ex, "[PLUGGY-HIST] falha no import (corrId={CorrId})", correlationId);
            throw;
        }
        finally
        {
            semaphore.Release();
        }
    }

    // --------------------------------- preview helpers ---------------------------------

    /// <summary>
    /// Coleta invoice candidates (faturas que ainda não foram pagas e
    /// já venceram). Read-only.
    /// </summary>
    private async Task CollectInvoiceBackfillCandidatesAsync(
        short usuarioId,
        PluggyConnection connection,
        DateTime from,
        HistoryPreviewResult preview)
    {
        var contaIds = connection.AccountMappings
            .Where(m => m.ContaId.HasValue)
            .Select(m => m.ContaId!.Value)
            .Distinct()
            .ToList();

        if (contaIds.Count == 0) return;

        var contas = await _context.Conta
            .Where(c => c.UsuarioId == usuarioId
                     && !c.IsDeleted
                     && contaIds.Contains(c.ContaId))
            .ToListAsync();

        var hoje = DateTimeHelper.Now.Date;

        // Only accounts of type "R" take part in invoice backfill. Other mapped accounts are
        // ignored here without being listed as skipped.
        foreach (var conta in contas.Where(c => (c.ContaTipo ?? "").Trim() == "R"))
        {
            // A missing or non-positive closing day or due day excludes the card from the preview
            // and records the reason instead.
            if (!conta.ContaFechamentofatura.HasValue || conta.ContaFechamentofatura.Value <= 0)
            {
                preview.SkippedAccounts.Add(new SkippedAccount
                {
                    ContaId = conta.ContaId,
                    ContaDes = conta.ContaDes,
                    Reason = "Sem dia de fechamento configurado",
                });
                continue;
            }

            if (!conta.ContaVencimentoFatura.HasValue || conta.ContaVencimentoFatura.Value <= 0)
            {
                preview.SkippedAccounts.Add(new SkippedAccount
                {
                    ContaId = conta.ContaId,
                    ContaDes = conta.ContaDes,
                    Reason = "Sem dia de vencimento configurado",
                });
                continue;
            }

            var invoices = await EnumerateFaturasPaidCandidatesAsync(usuarioId, conta, from, hoje);
            foreach (var inv in invoices)
                preview.FaturasToMarkPaid.Add(inv);
        }
    }

    // --------------------------------- import helpers ---------------------------------

    /// <summary>
    /// Pra cada conta do tipo cartão (<c>ContaTipo == "R"</c>) com
    /// <c>ContaFechamentofatura</c> e <c>ContaVencimentoFatura</c> definidos,
    /// calcula TODAS as faturas vencidas no range e cria pagamento via
    /// <see cref="IInvoicePaymentTransferHelper"/> quando:
    ///   - venceu (DataVencimento &lt; hoje) E
    ///   - não existe <see cref="ContaCredito"/> pago e não-deletado para aquele
    ///     MesAno.
    /// A conta pagadora é a primeira conta corrente (tipo `C`) do usuário.
    /// </summary>
    private async Task BackfillPaidInvoicesAsync(
        short usuarioId,
        PluggyConnection connection,
        DateTime from,
        HistoryImportResult result,
        Guid correlationId)
    {
        var contaIds = connection.AccountMappings
            .Where(m => m.ContaId.HasValue)
            .Select(m => m.ContaId!.Value)
            .Distinct()
            .ToList();

        if (contaIds.Count == 0) return;

        var contas = await _context.Conta
            .Where(c => c.UsuarioId == usuarioId
                   && !c.IsDeleted
                   && contaIds.Contains(c.ContaId))
            .ToListAsync();

        // Conta corrente do mesmo usuário (tipo C) — pagador.
        var contaPagadora = await _context.Conta
            .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted && c.ContaTipo == "C")
            .OrderBy(c => c.ContaId)
            .FirstOrDefaultAsync();

        if (contaPagadora is null)
        {
            _logger.LogWarning(
                "[PLUGGY-HIST] usuário {UserId} sem conta corrente — faturas históricas não serão marcadas pagas",
                usuarioId);

            foreach (var c in contas.Where(c => (c.ContaTipo ?? "").Trim() == "R"))
            {
                result.SkippedAccounts.Add(new SkippedAccount
                {
                    ContaId = c.ContaId,
                    ContaDes = c.ContaDes,
                    Reason = "Usuário sem conta corrente pra ser pagadora",
                });
            }
            return;
        }

        var hoje = DateTimeHelper.Now.Date;

        // Cards here are filtered with the same rules as the preview. The reasons are merged into
        // one message.
        foreach (var conta in contas.Where(c => (c.ContaTipo ?? "").Trim() == "R"))
        {
            if (!conta.ContaFechamentofatura.HasValue || conta.ContaFechamentofatura.Value <= 0
                || !conta.ContaVencimentoFatura.HasValue || conta.ContaVencimentoFatura.Value <= 0)
            {
                result.SkippedAccounts.Add(new SkippedAccount
                {
                    ContaId = conta.ContaId,
                    ContaDes = conta.ContaDes,
                    Reason = "Sem fechamento/vencimento configurado",
                });
                continue;
            }

            var invoicesCandidates = await EnumerateFaturasPaidCandidatesAsync(usuarioId, conta, from, hoje);

            foreach (var inv in invoicesCandidates)
            {
                try
                {
                    // The payment is dated on the invoice due date, and its value is the computed
                    // invoice amount.
                    await _invoicePaymentHelper.CreateAsync(new InvoicePaymentInput
                    {
                        UsuarioId = usuarioId,
                        ContaPagadora = contaPagadora,
                        ContaCartao = conta,
                        MesAno = inv.MesAno,
                        ValorPagamento = inv.ValorFatura,
                        DataPagamento = inv.DataVencimento,
                        ImpId = "PLUGGY_HISTORY_IMPORT",
                        Obs = $"Importação automática de histórico (corrId {correlationId:N})",
                        ValorFaturaCalculado = inv.ValorFatura,
                    });
                    // Saving after each invoice means a later failure does not undo payments that
                    // were already saved. FaturasMarkedPaid only counts invoices that were
                    // actually saved.
                    await _context.SaveChangesAsync();
                    result.FaturasMarkedPaid++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "[PLUGGY-HIST] falha ao marcar fatura paga: conta={ContaId} mesAno={MesAno}",
                        conta.ContaId, inv.MesAno);
                }
            }
        }
    }

    // --------------------------------- shared enumeration ---------------------------------

    /// <summary>
    /// Enumera faturas vencidas no range <paramref name="from"/>..<paramref name="hoje"/>
    /// com os filtros:
    ///   (1) Não existe <see cref="ContaCredito"/> pago e não-deletado pro mesAno.
    ///   (2) DataVencimento &lt; hoje (já passou).
    ///   (3) Somatório de movimentações da fatura negativo.
    ///   (4) Valor &gt; 0.
    /// Compartilhado entre <see cref="PreviewAsync"/> e
    /// <see cref="BackfillPaidInvoicesAsync"/> para zero divergência
    /// preview vs import.
    /// </summary>
    private async Task<List<InvoicePreview>> EnumerateFaturasPaidCandidatesAsync(
        short usuarioId,
        Conta conta,
        DateTime from,
        DateTime hoje)
    {
        var result = new List<InvoicePreview>();

        if (!conta.ContaFechamentofatura.HasValue || !conta.ContaVencimentoFatura.HasValue)
            return result;

        var fechamento = conta.ContaFechamentofatura.Value;
        var vencimento = conta.ContaVencimentoFatura.Value;

        // Both anchors are the first day of their month. This makes the month that contains `from`
        // a candidate even when `from` falls late in that month.
        var anchor = new DateTime(from.Year, from.Month, 1);
        var endAnchor = new DateTime(hoje.Year, hoje.Month, 1);

        // Batch: pre-load all ContaCredito MesAnos for this conta+usuario in range (avoids N+1)
        var allMesAnos = new List<int>();
        for (var c = anchor; c <= endAnchor; c = c.AddMonths(1))
            allMesAnos.Add(c.Year * 100 + c.Month);

        // Paid, non-deleted credits for every month in range are loaded in one query. The loop
        // below then skips those months without a query per month.
        var ccsPagasSet = (await _context.ContaCreditos
            .Where(cc => cc.CcusuarioId == usuarioId
                      && cc.CccontaId == conta.ContaId
                      && allMesAnos.Contains(cc.Ccmesano)
                      && cc.Ccstatus
                      && !cc.IsDeleted)
            .Select(cc => cc.Ccmesano)
            .ToListAsync()).ToHashSet();

        // This runs once per calendar month, from the month of `from` up to the current month.
        // mesAno is year*100+month, so March 2025 becomes 202503. This must match the Ccmesano
        // values loaded into ccsPagasSet above.
        for (var cursor = anchor; cursor <= endAnchor; cursor = cursor.AddMonths(1))
        {
            var mesAno = cursor.Year * 100 + cursor.Month;
            if (ccsPagasSet.Contains(mesAno)) continue;

            // Both day settings are clamped to the length of their month. A due day not after
            // the closing day falls in the following month. With a closing day of 31 and a due day
            // of 30, February 2025 (28 days) closes on the 28th and falls due on March 30th.
            var diasNoMes = DateTime.DaysInMonth(cursor.Year, cursor.Month);
            var dataVencimento = FaturaRules.CalcularPrevisaoVencimento(mesAno, vencimento, fechamento);

            // Only invoices whose due date is strictly before today count. An invoice due today is
            // not yet overdue, so it is never marked paid.
            if (dataVencimento >= hoje) continue;

            var diaFech = Math.Min(fechamento, diasNoMes);
            // The closing instant is the last second of the closing day. The invoice starts the
            // day after the previous month's closing. With a closing day of 10 in March 2025, the
            // period runs from 2025-02-11 to 2025-03-10 23:59:59.
            var fechamentoDate = new DateTime(cursor.Year, cursor.Month, diaFech, 23, 59, 59);
            var inicioFatura = fechamentoDate.AddMonths(-1).AddDays(1).Date;

            // Card spending is stored as negative values. An empty sum becomes 0, and the result
            // is negated, so 120.00 of purchases gives an invoice value of 120.00.
            var valorFatura = (await _context.Movimentacaos
                .Where(m =>
                    m.UsuarioId == usuarioId &&
                    !m.IsDeleted &&
                    m.ContaId == conta.ContaId)
                .Where(FaturaRules.PertenceAFatura(mesAno, inicioFatura, fechamentoDate))
                .Where(FaturaRules.ComporFatura)
                .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0m) * -1;

            // Months where credits equal or outweigh purchases produce zero or a negative value,
            // and no payment is created for them.
            if (valorFatura <= 0) continue;

            result.Add(new InvoicePreview
            {
                ContaId = conta.ContaId,
                ContaDes = conta.ContaDes,
                MesAno = mesAno,
                DataVencimento = dataVencimento,
                ValorFatura = valorFatura,
            });
        }

        return result;
    }

    // --------------------------------- shared helpers ---------------------------------

    private static void ValidateDays(int days)
    {
        // Days must be between 1 and 365 inclusive. Both public entry points check this before
        // touching the database.
        if (days < 1 || days > 365)
        {
            throw new ArgumentOutOfRangeException(nameof(days),
                $"Days deve estar entre 1 e 365 (recebido: {days}).");
        }
    }
}
