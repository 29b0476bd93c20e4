/*
 * Serves a user's imported bank transactions as a filtered list, newest first, and for the pending
 * queue also reconciles them against existing ledger entries. GetTransactions builds one query
 * limited to the caller's user id, counts it, then loads either one page or, for PENDING, up to
 * 200 rows. The resulting DTOs are enriched in memory with account names, corrected amount signs
 * and category names. For PENDING only, it runs the bill-payment and transfer detectors and checks
 * each row for a matching Movimentacao, saving any link or discard status changes in one batch
 * before reading the user-wide status totals.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        /// <summary>
        /// Lists imported transactions with pagination and filters.
        /// </summary>
        [HttpGet("transactions")]
        public async Task<ActionResult<PluggyTransactionsListDTO>> GetTransactions(
            [FromQuery] int page,
            [FromQuery] int pageSize,
            [FromQuery] string? status,
            [FromQuery] short? contaId,
            [FromQuery] int? connectionId)
        {
            // A result of 0 is treated as "no authenticated user", so every later query can rely
            // on a non-zero usuarioId.
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Any exception not caught by an inner handler ends here and becomes a 500, so a
            // failing enrichment query aborts the whole listing.
            try
            {
                // Every filter below is added to this user-scoped query, so no branch can return
                // another user's transactions.
                var query = _context.PluggyTransactions
                    .Include(t => t.PluggyAccountMapping)
                    .Where(t => t.UsuarioId == usuarioId);

                // An empty or null status means "all statuses"; the comparison is exact, so a
                // lowercase value matches only rows stored in lowercase.
                if (!string.IsNullOrEmpty(status))
                    query = query.Where(t => t.Status == status);

                // Transactions without an account mapping are excluded whenever contaId or
                // connectionId is given.
                if (contaId.HasValue)
                    query = query.Where(t => t.PluggyAccountMapping != null && t.PluggyAccountMapping.ContaId == contaId.Value);

                if (connectionId.HasValue)
                    query = query.Where(t => t.PluggyAccountMapping != null && t.PluggyAccountMapping.PluggyConnectionId == connectionId.Value);

                // The count covers the filtered query before paging, so it is the total across all
                // pages, and it is only reported when status is not PENDING.
                var totalItems = await query.CountAsync();

                // Paging values are clamped after counting: pageSize 0 becomes 30, 500 becomes
                // 200, and page 0 or a negative page becomes 1.
                if (pageSize <= 0) pageSize = 30;
                if (pageSize > 200) pageSize = 200;
                if (page < 1) page = 1;

                // With page 3 and pageSize 30, the query skips 60 rows and returns rows 61 to 90.
                var skipCount = (page - 1) * pageSize;
                
                // Se mostramos PENDING (fila de trabalho), buscamos as pendências mais recentes
                // para enriquecer com sugestões e matches sem fatiar por página.
                var fetchAll = status == "PENDING";
                
                // Both branches order newest first; the PENDING branch ignores page and skipCount
                // entirely and returns at most the 200 most recent rows.
                var pagedQuery = fetchAll
                    ? query.OrderByDescending(t => t.TransactionDate).Take(200) // safety cap for fetchAll
                    : query.OrderByDescending(t => t.TransactionDate).Skip(skipCount).Take(pageSize);

                // The projection runs in the database. ContaId becomes 0 when there is no mapping
                // or the mapping has no ContaId, and later steps use 0 to mean an unmapped
                // account.
                var rawTransactions = await pagedQuery
                    .Select(t => new PluggyTransactionReviewDTO
                    {
                        PluggyTransactionId = t.PluggyTransactionId,
                        Date = t.TransactionDate,
                        Description = t.Description,
                        DescriptionRaw = t.DescriptionRaw,
                        Amount = t.Amount,
                        Type = t.Type,
                        Status = t.Status,
                        ContaId = t.PluggyAccountMapping != null && t.PluggyAccountMapping.ContaId.HasValue
                            ? t.PluggyAccountMapping.ContaId.Value : (short)0,
                        ConnectionId = t.PluggyAccountMapping != null
                            ? t.PluggyAccountMapping.PluggyConnectionId : (int?)null,
                        AccountType = t.PluggyAccountMapping != null
                            ? t.PluggyAccountMapping.PluggyAccountType : (string?)null,
                        ContaNome = "", // Will be populated below
                        PluggyCategoryId = t.PluggyCategoryId,
                        PluggyCategoryDesc = t.PluggyCategoryDesc,
                        MovimentacaoId = t.MovimentacaoId,
                        CategoriaId = t.CategoriaId,
                        SubcategoriaId = t.SubcategoriaId,
                        ResolvedName = t.ResolvedName,
                        MerchantName = t.MerchantName,
                        MerchantCnpj = t.MerchantCnpj,
                        CounterpartName = t.CounterpartName,
                        CounterpartDocType = t.CounterpartDocType,
                        PaymentMethod = t.PaymentMethod,
                        PaymentReason = t.PaymentReason
                    })
                    .ToListAsync();

                // Enrichment: Resolve ContaNome and CategoriaNome for DTOs
                var contaIds = rawTransactions.Where(t => t.ContaId > 0).Select(t => t.ContaId).Distinct().ToList();
                // Account data is loaded in one query for all distinct ContaIds, and only accounts
                // owned by this user are included.
                if (contaIds.Any())
                {
                    // Fetch account names
                    var contaInfo = await _context.Conta
                        .Where(c => contaIds.Contains(c.ContaId) && c.UsuarioId == usuarioId)
                        .Include(c => c.Banco)
                        .Select(c => new { c.ContaId, ContaNome = c.ContaDes, BancoNome = c.Banco != null ? c.Banco.BancoNome : "", c.ContaTipo })
                        .ToDictionaryAsync(c => c.ContaId);

                    // A row whose ContaId is not found among the user's accounts keeps an empty
                    // ContaNome and its original amount sign.
                    foreach (var t in rawTransactions.Where(t => t.ContaId > 0))
                    {
                        if (contaInfo.TryGetValue(t.ContaId, out var info))
                        {
                            // When the account has no bank, BancoNome is empty and the label
                            // starts with " - ", for example " - Checking".
                            t.ContaNome = $"{info.BancoNome} - {info.ContaNome}";

                            // Pluggy invariably returns spending/debit transactions as POSITIVE absolute amounts.
                            // NorsaRo uses domain-expected semantics: Expenses/Debits must strictly be negative.
                            if ((info.ContaTipo ?? "").Trim().ToUpper() == "R")
                            {
                                // An account whose ContaTipo trims and uppercases to "R" has its
                                // amount negated, so 150.00 becomes -150.00. Every later step,
                                // including duplicate hashing and matching, sees the negated
                                // value.
                                t.Amount = -t.Amount;
                                // The log is written after the negation, so -t.Amount here prints
                                // the value as it was received.
                                _logger.LogDebug("[PLUGGY CC SIGN] TxId={TxId} sign inverted for ContaTipo=R: {Original} → {Inverted}",
                                    t.PluggyTransactionId, -t.Amount, t.Amount);
                            }
                        }
                    }
                }

                // FALLBACK defensivo: cc sem mapeamento MZ (ContaId=0) entra com positivo;
                // aplica a mesma regra CREDIT → negativo
                foreach (var t in rawTransactions.Where(t => t.ContaId == 0))
                {
                    // Unmapped rows are labelled for the UI, and their amounts keep the sign
                    // Pluggy sent unless the rule below applies.
                    t.ContaNome = "⚠️ Não mapeada";
                    // Without a linked Conta there is no ContaTipo, so the Pluggy account type
                    // stands in; the "CREDIT" comparison ignores case.
                    if ((t.AccountType ?? "").Equals("CREDIT", StringComparison.OrdinalIgnoreCase))
                    {
                        t.Amount = -t.Amount;
                        _logger.LogDebug("[PLUGGY CC SIGN FALLBACK] TxId={TxId} sign inverted for unmapped CREDIT account",
                            t.PluggyTransactionId);
                    }
                }

                // Enrichment: Resolve Movimentacao Category/Subcategory names (IDs → real DB names)
                var allTransactions = rawTransactions;
                // These are the same DTO objects as in rawTransactions, so setting names here
                // changes the returned list.
                var transactions = allTransactions.Where(t => t.CategoriaId != null && t.CategoriaId > 0).ToList();
                if (transactions.Any())
                {
                    // CategoriaId is non-null here because of the filter above, so the
                    // null-forgiving access cannot throw.
                    var catIds = transactions.Select(t => t.CategoriaId!.Value).Distinct().ToList();

                    // Fetch category names (Categoria)
                    var catDict = await _context.Categoria
                        .Where(c => c.UsuarioId == usuarioId && catIds.Contains(c.CategoriaId))
                        .ToDictionaryAsync(c => c.CategoriaId, c => c.CategoriaDes ?? "");

                    // subIds only decides whether subcategories are loaded at all; the names are
                    // then fetched for every subcategory under the collected categories, not just
                    // the pairs listed here.
                    var subIds = transactions
                        .Where(t => t.SubcategoriaId != null)
                        .Select(t => new { t.CategoriaId, t.SubcategoriaId })
                        .Distinct()
                        .Where(x => x.SubcategoriaId!.Value > 0)
                        .ToList();

                    // Subcategory ids are only unique within a category, so names are keyed by the
                    // (category, subcategory) pair.
                    var subDict = new Dictionary<(short catId, short subId), string>();
                    if (subIds.Any())
                    {
                        var subcatList = await _context.Subcategoria
                            .Where(s => s.UsuarioId == usuarioId && catIds.Contains(s.CategoriaId))
                            .ToListAsync();

                        // If several rows share the same pair, the last one loaded wins.
                        foreach (var sc in subcatList)
                            subDict[(sc.CategoriaId, sc.SubcategoriaId)] = sc.SubcategoriaDes ?? "";
                    }

                    // A category or subcategory that was deleted or belongs to another user is not
                    // in the dictionaries, and its name property is simply left unset.
                    foreach (var t in transactions)
                    {
                        if (t.CategoriaId != null && catDict.TryGetValue(t.CategoriaId.Value, out var catNome))
                            t.CategoriaNome = catNome;

                        if (t.CategoriaId != null && t.SubcategoriaId != null
                            && subDict.TryGetValue((t.CategoriaId.Value, t.SubcategoriaId.Value), out var subNome))
                            t.SubcategoriaNome = subNome;
                    }
                }

                // === Enriquecer com sugestões e matches (apenas PENDING) ===
                if (status == "PENDING" && rawTransactions.Count > 0)
                {
                    // The loops below use this copy, so reassigning rawTransactions after the
                    // auto-discard save does not affect the iteration. The DTO objects themselves
                    // are shared.
                    var pendingInPage = rawTransactions.ToList();

                    // Phase 0: Bill-payment detection — bulk in one query.
                    // Surfaces "Pago X CC" pronube at the top of the Pending tab.
                    try
                    {
                        // The detector takes only the user id and returns matches keyed by Pluggy
                        // transaction id; they are applied only to rows that are on this response.
                        var billPayMatches = await _billPaymentDetector.DetectAsync(usuarioId);
                        if (billPayMatches.Count > 0)
                        {
                            foreach (var t in pendingInPage)
                            {
                                if (billPayMatches.TryGetValue(t.PluggyTransactionId, out var bp))
                                {
                                    // Setting this flag gives the row priority: the transfer phase
                                    // below skips any row that is already a bill-payment
                                    // candidate.
                                    t.IsBillPaymentCandidate = true;
                                    // MesAno is read as year times 100 plus month, so 202403 is
                                    // formatted as "03/2024".
                                    t.BillPaymentMatch = new BillPaymentMatchDTO
                                    {
                                        ContaPagadoraId = bp.ContaPagadoraId,
                                        ContaCartaoId = bp.ContaCartaoId,
                                        ContaCartaoNome = bp.ContaCartaoNome,
                                        MesAno = bp.MesAno,
                                        MesAnoFmt = $"{bp.MesAno % 100:D2}/{bp.MesAno / 100:D4}",
                                        ValorFatura = bp.ValorFatura,
                                        Score = bp.Score,
                                        Estrategia = bp.Estrategia,
                                        Razao = bp.Razao
                                    };
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A detector failure only removes the highlights; the listing and the
                        // later phases still run.
                        _logger.LogWarning(ex, "[BILL_PAY DETECT] Failed for user {UserId}, continuing without highlights",
                            usuarioId);
                    }

                    // Phase 0b: Transfer detection — pares débito/crédito em contas
                    // diferentes do mesmo usuário com mesmo valor e data próxima.
                    // Tipicamente Itaú Pessoal → Bradesco PJ (contrato pendente).
                    try
                    {
                        // Pairs come back for the whole user and each has a debit side and a
                        // credit side, each identified by a Pluggy transaction id.
                        var transferPairs = await _transferDetection.DetectAsync(usuarioId);
                        if (transferPairs.Count > 0)
                        {
                            // Index by ambos os lados pra apply nas transações pendentes da página
                            var pairsByTxId = new Dictionary<long, SuggestedTransferPair>();
                            // A pair is indexed under both transaction ids. If a transaction
                            // appears in several pairs, only the first pair seen is kept for it.
                            foreach (var p in transferPairs)
                            {
                                if (!pairsByTxId.ContainsKey(p.DebitTransactionId))
                                    pairsByTxId[p.DebitTransactionId] = p;
                                if (!pairsByTxId.ContainsKey(p.CreditTransactionId))
                                    pairsByTxId[p.CreditTransactionId] = p;
                            }

                            // Resolver nomes das contas dos pares (bulk)
                            var pairContaIds = transferPairs
                                .Where(p => p.DebitContaId.HasValue || p.CreditContaId.HasValue)
                                .SelectMany(p => new[] { p.DebitContaId, p.CreditContaId })
                                .Where(c => c.HasValue)
                                .Select(c => c!.Value)
                                .Distinct()
                                .ToList();
                            // A name is "Bank - Account" when a bank is linked, and just the
                            // account description otherwise.
                            var pairContaNomes = await _context.Conta
                                .Where(c => c.UsuarioId == usuarioId && pairContaIds.Contains(c.ContaId))
                                .Include(c => c.Banco)
                                .ToDictionaryAsync(c => c.ContaId, c =>
                                    (c.Banco != null ? c.Banco.BancoNome + " - " : "") + c.ContaDes);

                            foreach (var t in pendingInPage)
                            {
                                if (t.IsBillPaymentCandidate) continue; // bill-pay tem prioridade
                                // Only the pending rows on this response are marked; a pair whose
                                // other side is outside the 200-row window still marks the side
                                // that is present.
                                if (pairsByTxId.TryGetValue(t.PluggyTransactionId, out var pair))
                                {
                                    // Determinar contraparte (a outra transação do par)
                                    bool txIsDebit = t.PluggyTransactionId == pair.DebitTransactionId;
                                    long pairTxId = txIsDebit ? pair.CreditTransactionId : pair.DebitTransactionId;
                                    short? pairContaId = txIsDebit ? pair.CreditContaId : pair.DebitContaId;
                                    DateTime pairDate = txIsDebit ? pair.CreditDate : pair.DebitDate;

                                    // A null counterpart account is looked up as 0; any miss
                                    // leaves the name null, which becomes "" below.
                                    pairContaNomes.TryGetValue(pairContaId ?? 0, out var pairContaNome);

                                    t.IsTransferCandidate = true;
                                    t.TransferMatch = new TransferMatchDTO
                                    {
                                        PairTransactionId = pairTxId,
                                        PairContaId = pairContaId,
                                        PairContaNome = pairContaNome ?? "",
                                        Amount = pair.Amount,
                                        PairDate = pairDate,
                                        Direction = txIsDebit ? "OUTGOING" : "INCOMING",
                                        Score = pair.Score,
                                        Razao = pair.Reason
                                    };
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // As with bill payments, a transfer detection failure is logged and the
                        // response continues without transfer highlights.
                        _logger.LogWarning(ex, "[TRANSFER DETECT] Failed for user {UserId}, continuing without highlights",
                            usuarioId);
                    }

                    // Phase 1: Match existing Movimentacao + Auto-discard duplicates
                    // Auto-discard IDs collected during Phase 1 — criteria is FIXED
                    // (ContaId + Date ±1 day + Valor + Hash), so discard is safe regardless of sibling state
                    var autoDiscardedIds = new List<long>();

                    // Rows are processed one at a time with awaited queries on the shared
                    // _context. Each row may issue up to four queries plus the suggestion and
                    // match lookups.
                    foreach (var t in pendingInPage)
                    {
                        // This try covers only the duplicate check; if it fails, the row still
                        // receives suggestions and matches.
                        try
                        {
                            // Deduplication: check if a real Movimentacao already exists with same hash
                            var absHash = GenerateTransactionHash(t.Date, Math.Abs(t.Amount), t.Description ?? "", t.ContaId);
                            // Two hashes are computed, one from the absolute amount and one from
                            // the signed amount (after the sign correction above), because a
                            // stored hash may have been made either way. A hit on either one
                            // counts.
                            var signedHash = GenerateTransactionHash(t.Date, t.Amount, t.Description ?? "", t.ContaId);
                            // Primary: hash match (O(1) with index on TransactionHash)
                            var dupMovBase = await _context.Set<Movimentacao>()
                                .FirstOrDefaultAsync(m =>
                                    m.UsuarioId == usuarioId &&
                                    !m.IsDeleted &&
                                    !m.MovimentacaoDespfixa &&
                                    (m.TransactionHash == absHash || m.TransactionHash == signedHash));

                            // Fallback: fuzzy match (date ±1 day + amount) for old records without hash
                            var dupMov = dupMovBase;
                            // The fuzzy fallback needs a mapped account because it filters on
                            // ContaId; unmapped rows with no hash hit are never treated as
                            // duplicates.
                            if (dupMov == null && t.ContaId > 0)
                            {
                                // The window is one day either side of the transaction date: a
                                // transaction dated the 10th matches entries from the 9th to the
                                // 11th, with either sign of the amount.
                                var minDate = t.Date.AddDays(-1);
                                var maxDate = t.Date.AddDays(1);
                                var candidates = await _context.Set<Movimentacao>()
                                    .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && !m.MovimentacaoDespfixa
                                        && m.ContaId == t.ContaId
                                        && m.MovimentacaoData.Date >= minDate && m.MovimentacaoData.Date <= maxDate
                                        && (m.MovimentacaoValor == t.Amount || m.MovimentacaoValor == -t.Amount))
                                    .ToListAsync();

                                // The first candidate whose description matches is chosen. If none
                                // matches, the first candidate in position C or M is chosen, and a
                                // candidate left only in position A is not used.
                                if (candidates.Count > 0)
                                {
                                    // Descriptions are compared trimmed and lowercased. An empty
                                    // transaction description is contained in every string, so it
                                    // matches the first candidate.
                                    var txDesc = (t.Description ?? "").Trim().ToLowerInvariant();
                                    // Prefer candidate with matching description
                                    foreach (var c in candidates)
                                    {
                                        var cDesc = (c.MovimentacaoDesc ?? "").Trim().ToLowerInvariant();
                                        var cOriginal = (c.MovimentacaoDescOriginal ?? "").Trim().ToLowerInvariant();
                                        // Containment is checked in both directions, against both
                                        // the current and the original description, so "UBER" and
                                        // "uber trip 123" match each other.
                                        if (cDesc.Contains(txDesc) || txDesc.Contains(cDesc) ||
                                            (!string.IsNullOrEmpty(cOriginal) && (cOriginal.Contains(txDesc) || txDesc.Contains(cOriginal))))
                                        {
                                            dupMov = c;
                                            break;
                                        }
                                    }
                                    // If no description match, prefer C/M over A
                                    dupMov ??= candidates.FirstOrDefault(m => m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M");
                                }
                            }

                            if (dupMov != null)
                            {
                                // A fuzzy pick is labelled by hash only if its stored hash happens
                                // to equal one of the two computed hashes.
                                var matchType = dupMov.TransactionHash == absHash ? "Hash Absoluto" :
                                              dupMov.TransactionHash == signedHash ? "Hash Signed" : "Fuzzy Match";

                                // The duplicate info is set on the DTO even when the stored row is
                                // no longer PENDING; in that case the row is neither linked nor
                                // discarded and stays in the response.
                                t.DuplicateMatchId = dupMov.MovimentacaoId;
                                t.DuplicateReason = $"Duplicata ({matchType}) — Movimentação #{dupMov.MovimentacaoId}: {dupMov.MovimentacaoDesc}";

                                // Update DB record (track for batch save)
                                var txRecord = await _context.PluggyTransactions
                                    .FirstOrDefaultAsync(pt => pt.PluggyTransactionId == t.PluggyTransactionId && pt.UsuarioId == usuarioId);

                                // The stored row is re-read by id and user, and it is changed only
                                // while it is still PENDING.
                                if (txRecord != null && txRecord.Status == "PENDING")
                                {
                                    // A scheduled entry ("A") is promoted to "C", marked
                                    // reconciled and linked to the transaction. Any other position
                                    // leads to an auto-discard that records the matched entry.
                                    if (dupMov.MovimentacaoPosicao == "A")
                                    {
                                        // Auto-promote: A (agendada) → C (consolidada)
                                        // The Pluggy transaction is the bank confirmation of this agendamento
                                        dupMov.MovimentacaoPosicao = "C";
                                        // UpdatedAt holds Unix milliseconds, unlike ProcessedAt,
                                        // which uses DateTimeHelper.Now.
                                        dupMov.MovimentacaoConciliada = true;
                                        dupMov.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                        txRecord.Status = "LINKED";
                                        txRecord.DiscardReason = null; // clear
                                        txRecord.MovimentacaoId = dupMov.MovimentacaoId;
                                        txRecord.ProcessedAt = DateTimeHelper.Now;
                                        autoDiscardedIds.Add(t.PluggyTransactionId);

                                        _logger.LogInformation(
                                            "[PLUGGY AUTO-LINK] TxId={TxId} auto-linked + Mov#{MovId} consolidada ({MatchType})",
                                            t.PluggyTransactionId, dupMov.MovimentacaoId, matchType);
                                    }
                                    else
                                    {
                                        // Already C/M — standard auto-discard (keep discard reason)
                                        txRecord.Status = "DISCARDED";
                                        // The reason text names the match type and the entry
                                        // number, so the discard can be traced later.
                                        txRecord.DiscardReason = $"Auto-descartada: já reconciliada ({matchType}) — Mov #{dupMov.MovimentacaoId}";
                                        txRecord.MovimentacaoId = dupMov.MovimentacaoId;
                                        txRecord.ProcessedAt = DateTimeHelper.Now;
                                        autoDiscardedIds.Add(t.PluggyTransactionId);

                                        _logger.LogInformation("[PLUGGY AUTO-DISCARD] TxId={TxId} auto-discarded: matches Mov#{MovId} ({MatchType})",
                                            t.PluggyTransactionId, dupMov.MovimentacaoId, matchType);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The error is logged and the loop continues, so one bad row does not
                            // stop the others.
                            _logger.LogWarning(ex, "[PLUGGY] Error checking duplicate for TxId={TxId}", t.PluggyTransactionId);
                        }

                        // Skip sugestões e matches para transações sendo auto-descartadas
                        if (autoDiscardedIds.Contains(t.PluggyTransactionId))
                            continue;

                        // Fase 1: Buscar sugestões (passa cnpj, categoryId e categoryDesc)
                        t.Suggestions = await GetSuggestionsForTransaction(usuarioId, t.Description, t.PluggyCategoryId, t.PluggyCategoryDesc, t.MerchantCnpj);

                        // Fase 2: Buscar matches
                        t.Matches = await FindMatchesAsync(usuarioId, t.Date, t.Amount, t.Description, t.ContaId);
                    }

                    // Save auto-discards in batch
                    if (autoDiscardedIds.Count > 0)
                    {
                        // One save writes every status change and promotion made in the loop. It
                        // runs only when at least one row was linked or discarded.
                        await _context.SaveChangesAsync();
                        _logger.LogInformation("[PLUGGY] Auto-discarded {Count} duplicate transactions for user {UserId}",
                            autoDiscardedIds.Count, usuarioId);

                        // Remove auto-discarded from results
                        rawTransactions = rawTransactions.Where(t => !autoDiscardedIds.Contains(t.PluggyTransactionId)).ToList();
                    }

                    // Enrich DTOs with sugestões e matches — SEQUENCIAL para proteger DbContext
                    // O _context compartilhado não é thread-safe: rodar em paralelo com outros
                    // endpoints do mesmo user causa visibilidade inconsistente (mesmo bug do 504 acceptAll)
                }
                
                // Get OVERALL status summary to tell the user how many pending/accepted we have
                var statusGroups = await _context.PluggyTransactions
                    .Where(t => t.UsuarioId == usuarioId)
                    .GroupBy(t => t.Status)
                    .Select(g => new { Status = g.Key, Count = g.Count() })
                    .ToListAsync();

                // Only PENDING, ACCEPTED and DISCARDED are totalled; other statuses such as LINKED
                // are counted in statusGroups but not reported.
                var result = new PluggyTransactionsListDTO
                {
                    TotalPending = statusGroups.FirstOrDefault(c => c.Status == "PENDING")?.Count ?? 0,
                    TotalAccepted = statusGroups.FirstOrDefault(c => c.Status == "ACCEPTED")?.Count ?? 0,
                    TotalDiscarded = statusGroups.FirstOrDefault(c => c.Status == "DISCARDED")?.Count ?? 0,
                    Transactions = rawTransactions
                };

                // When fetchAll, return all items for frontend grouping; otherwise return sliced page
                result.Page = status == "PENDING" ? (int?)null : page;
                // PENDING responses carry no paging metadata because they ignore page and pageSize
                // and return the capped list as a whole.
                result.PageSize = status == "PENDING" ? (int?)null : pageSize;
                result.TotalItems = status == "PENDING" ? (int?)null : totalItems;
                // With 61 items and pageSize 30, the page count is the ceiling of 2.03, which is
                // 3; zero items give 0 pages.
                result.TotalPages = status == "PENDING" ? (int?)null : (int)Math.Ceiling((double)totalItems / (double)pageSize);

                return Ok(result);
            }
            catch (Exception ex)
            {
                // The full exception goes only to the log; the client receives a fixed Portuguese
                // message with status 500.
                _logger.LogError(ex, "[PLUGGY] Error getting transactions for user {UserId}", usuarioId);
                return StatusCode(500, "Erro ao buscar transações");
            }
        }
        
    }
}
