using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Integração Open Finance via Pluggy: conexões bancárias, import de transações, auto-conciliação.
/// </summary>
public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// Tenta encontrar uma Conta do NorsaRo que corresponda a uma conta do Pluggy.
    /// Estratégia de matching (em ordem de prioridade):
    /// 1. ContaPluggyId já preenchido em alguma Conta (sync anterior)
    /// 2. Candidatas do mesmo usuário+banco+tipo, sem conflito de subtipo
    /// 3. Número da conta (exato, normalizado, últimos 4 dígitos, parcial)
    /// 4. Fallback: se existe exatamente 1 conta candidata, use ela
    /// </summary>
    private async Task<short?> TryAutoMatchAccount(short usuarioId, short bancoId, PluggyAccountResponseDTO pluggyAccount)
    {
        // 1. Match por PluggyAccountId já salvo em Conta
        var byPluggyId = await _context.Conta
            .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId
                && c.ContaPluggyId == pluggyAccount.Id
                && !c.IsDeleted);
        // A prior sync's link wins over every heuristic below, so a Conta already tied to this
        // Pluggy account keeps that link even if its number or subtype would no longer match.
        if (byPluggyId != null) return byPluggyId.ContaId;

        // Determina ContaTipo do Pluggy: CREDIT → 'R', demais → 'C'
        var contaTipo = pluggyAccount.Type == "CREDIT" ? "R" : "C";

        // 2. Busca candidatos: mesmo user + mesmo banco + mesmo tipo
        var contasCandidatas = await _context.Conta
            .Where(c => c.UsuarioId == usuarioId
                && c.BancoId == bancoId
                && c.ContaTipo == contaTipo
                && !c.IsDeleted)
            .ToListAsync();

        if (contasCandidatas.Count == 0) return null;

        // 3. Subtype hard filter — exclude Contas already mapped to a DIFFERENT subtype.
        //    Uses both PluggyAccountMappings.Local (pending saves) and DB (committed mappings).
        if (!string.IsNullOrEmpty(pluggyAccount.Subtype))
        {
            var candidateContaIds = contasCandidatas.Select(c => c.ContaId).ToHashSet();

            // Mappings with a null subtype never count as a conflict, so a Conta mapped before
            // subtypes were recorded stays eligible.
            var dbConflicting = await _context.PluggyAccountMappings
                .Where(m => m.UsuarioId == usuarioId
                    && m.ContaId.HasValue
                    && candidateContaIds.Contains(m.ContaId.Value)
                    && m.PluggyAccountSubtype != null
                    && m.PluggyAccountSubtype != pluggyAccount.Subtype)
                .Select(m => m.ContaId!.Value)
                .ToListAsync();

            // Local holds mappings added in this request but not yet saved, which the database
            // query cannot see; without it, two Pluggy accounts of different subtypes imported
            // together could both be matched to the same Conta.
            var localConflicting = _context.PluggyAccountMappings.Local
                .Where(m => m.UsuarioId == usuarioId
                    && m.ContaId.HasValue
                    && candidateContaIds.Contains(m.ContaId.Value)
                    && !string.IsNullOrEmpty(m.PluggyAccountSubtype)
                    && m.PluggyAccountSubtype != pluggyAccount.Subtype)
                .Select(m => m.ContaId!.Value);

            // Both sources are merged into a set, so a Conta found in both is counted once in the
            // log below.
            var conflictingContaIds = dbConflicting.Concat(localConflicting).ToHashSet();

            if (conflictingContaIds.Count > 0)
            {
                contasCandidatas = contasCandidatas
                    .Where(c => !conflictingContaIds.Contains(c.ContaId))
                    .ToList();
                _logger.LogInformation(
                    "[PLUGGY] Auto-match: excluded {Count} Conta(s) by subtype conflict (incoming={Subtype})",
                    conflictingContaIds.Count, pluggyAccount.Subtype);
            }

            // If the subtype filter removed every candidate, return no match rather than fall
            // through to the single-candidate fallback with an empty list.
            if (contasCandidatas.Count == 0) return null;
        }

        // 4. Match por número da conta (exato)
        if (!string.IsNullOrEmpty(pluggyAccount.Number))
        {
            // An exact string match comes before the normalized ones, so a stored number equal to
            // the Pluggy number wins over another Conta whose normalized number is also equal.
            var byNum = contasCandidatas.FirstOrDefault(c => c.ContaNum == pluggyAccount.Number);
            if (byNum != null) return byNum.ContaId;

            // Normaliza números para comparação
            var pluggyNumNorm = NormalizeAccountNumber(pluggyAccount.Number);
            var byNumNorm = contasCandidatas
                .FirstOrDefault(c => NormalizeAccountNumber(c.ContaNum) == pluggyNumNorm);
            if (byNumNorm != null)
            {
                _logger.LogInformation(
                    "[PLUGGY] ✅ Account matched by normalized number: Pluggy '{PluggyNum}' → NorsaRo '{ContaNum}' (normalized: '{Norm}')",
                    pluggyAccount.Number, byNumNorm.ContaNum, pluggyNumNorm);
                return byNumNorm.ContaId;
            }

            // Cartão de crédito: compara os últimos 4 dígitos
            if (pluggyAccount.Type == "CREDIT" && pluggyAccount.Number.Length >= 4)
            {
                // Only credit accounts reach this step, and only when the Pluggy number has at
                // least 4 characters, so the range cannot throw; for "5502 1234" the suffix is
                // "1234".
                var last4 = pluggyAccount.Number[^4..];
                var byCardFinalNum = contasCandidatas
                    .FirstOrDefault(c => c.ContaCartaoFinalnum == last4);
                if (byCardFinalNum != null) return byCardFinalNum.ContaId;

                // Também tenta extrair últimos 4 do ContaNum armazenado
                var byContaNumLast4 = contasCandidatas
                    .FirstOrDefault(c =>
                    {
                        var cNorm = NormalizeAccountNumber(c.ContaNum);
                        // The stored number is normalized first and must keep at least 4
                        // characters, so short or empty ContaNum values are skipped instead of
                        // throwing on the range.
                        return cNorm.Length >= 4 && cNorm[^4..] == last4;
                    });
                if (byContaNumLast4 != null) return byContaNumLast4.ContaId;
            }

            // Match parcial (um número normalizado contém o outro)
            var byPartial = contasCandidatas
                .FirstOrDefault(c =>
                {
                    var cNorm = NormalizeAccountNumber(c.ContaNum);
                    // Normalized numbers shorter than 3 characters are ignored, since an empty or
                    // one-digit value would be contained in almost any number and match the first
                    // candidate.
                    if (cNorm.Length < 3) return false;
                    // Containment is checked both ways, so a stored "12345" matches an incoming
                    // "0012345-6" and the reverse; the first candidate in list order wins when
                    // several qualify.
                    return pluggyNumNorm.Contains(cNorm) || cNorm.Contains(pluggyNumNorm);
                });
            if (byPartial != null)
            {
                _logger.LogInformation(
                    "[PLUGGY] ✅ Account matched by partial number: Pluggy '{PluggyNum}' ↔ NorsaRo '{ContaNum}'",
                    pluggyAccount.Number, byPartial.ContaNum);
                return byPartial.ContaId;
            }
        }

        // 5. Fallback único: se apenas 1 conta candidata do mesmo tipo no mesmo banco
        if (contasCandidatas.Count == 1)
            return contasCandidatas[0].ContaId;

        // Sem match
        _logger.LogInformation(
            "[PLUGGY] ⚠️ No auto-match for account: Type={Type}, Number={Number}, Banco={BancoId}, Candidates={Count}",
            pluggyAccount.Type, pluggyAccount.Number, bancoId, contasCandidatas.Count);
        // Returning null leaves the mapping without a Conta, so the caller must handle an unlinked
        // account.
        return null;
    }

    /// <summary>
    /// Delegates to PluggyAutoConfirmService.GetSuggestionsForTransaction.
    /// </summary>
    private Task<List<PluggySuggestionDTO>> GetSuggestionsForTransaction(
        short usuarioId, string description,
        string? pluggyCategoryId, string? pluggyCategoryDesc,
        string? merchantCnpj = null)
        => _autoConfirmService.GetSuggestionsForTransaction(
            usuarioId, description, pluggyCategoryId, pluggyCategoryDesc, merchantCnpj);

    /// <summary>
    /// Tokenizes a description for word-based similarity matching.
    /// 1. Split on separators
    /// 2. Filter out tokens &lt; 3 chars and stopwords
    /// 3. Strip trailing 's' for simple plural normalization
    /// </summary>
    private static HashSet<string> TokenizeDescription(string desc)
    {
        // Tokens are compared before any case folding, so these stopwords are removed only when
        // already lowercase.
        var stopwords = new HashSet<string>
            { "de", "do", "da", "dos", "das", "em", "no", "na", "nos", "nas", "e", "ou", "a", "o", "um", "uma",
              "para", "por", "com", "sem", "pag", "pgto", "ref", "nro", "nr", "num", "the", "and", "of" };
        // Tokens under 3 characters are dropped before the trailing 's' is trimmed, so a token
        // like "sss" trims to an empty string and is still kept; TrimEnd removes every trailing
        // 's', so "pass" becomes "pa".
        var tokens = desc.Split(new[] { ' ', '-', '_', '/', '.', ',', ';', ':', '(', ')', '*' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length >= 3 && !stopwords.Contains(t))
            .Select(t => t.TrimEnd('s')) // plural → singular
            .ToHashSet();
        return tokens;
    }

    /// <summary>
    /// Delegates to PluggyAutoConfirmService.LearnFromPluggyTransactionAsync.
    /// </summary>
    private Task LearnFromPluggyTransactionAsync(short usuarioId, string description, short categoriaId, short? subcategoriaId)
        => _autoConfirmService.LearnFromPluggyTransactionAsync(usuarioId, description, categoriaId, subcategoriaId);

    /// <summary>
    /// Delegates to PluggyAutoConfirmService.UpsertPluggyCategoryMappingAsync.
    /// </summary>
    private Task UpsertPluggyCategoryMappingAsync(short usuarioId, string pluggyCategoryId, string pluggyCategoryDesc, short categoriaId, short? subcategoriaId)
        => _autoConfirmService.UpsertPluggyCategoryMappingAsync(usuarioId, pluggyCategoryId, pluggyCategoryDesc, categoriaId, subcategoriaId);

    /// <summary>
    /// Delegates to PluggyAutoConfirmService.BuildMovimentacaoFromPluggyAsync.
    /// </summary>
    private Task<Movimentacao> BuildMovimentacaoFromPluggyAsync(
        short usuarioId, decimal newMovId, PluggyTransaction pluggyTrans,
        short contaId, short? categoriaId, short? subcategoriaId, string? descriptionOverride)
        => _autoConfirmService.BuildMovimentacaoFromPluggyAsync(
            usuarioId, newMovId, pluggyTrans, contaId, categoriaId, subcategoriaId, descriptionOverride);

    /// <summary>
    /// Imports the last 30 days of transactions for a mapping as pending,
    /// unless the mapping already holds 60 or more days of history.
    /// </summary>
    private async Task<int> ImportInitial90DaysAsync(PluggyAccountMapping mapping, short usuarioId)
    {
        try
        {
            // Oldest transaction already stored for this mapping
            var lastMappingTransaction = await _context.PluggyTransactions
                .Where(t => t.PluggyAccountMappingId == mapping.PluggyAccountMappingId)
                .OrderBy(t => t.TransactionDate)
                .Select(t => (DateTime?)t.TransactionDate)
                .FirstOrDefaultAsync();

            // A mapping with no stored transactions always takes the full import.
            if (lastMappingTransaction.HasValue)
            {
                // Age is measured from the oldest stored transaction; for one stored 45 days ago
                // the import still runs, for one stored 60 or more days ago it is skipped.
                var daysSinceLast = (DateTimeHelper.Now - lastMappingTransaction.Value).TotalDays;
                if (daysSinceLast >= 60)
                {
                    _logger.LogInformation(
                        "[PLUGGY] Skipping 30-day import for mapping {MappingId} — already has {Days:F0} days of history",
                        mapping.PluggyAccountMappingId, daysSinceLast);
                    return 0;
                }
                _logger.LogInformation(
                    "[PLUGGY] 📦 Late-mapped account detected for mapping {MappingId}: only {Days:F0} days of history, importing full 30 days",
                    mapping.PluggyAccountMappingId, daysSinceLast);
            }

            var from = DateTimeHelper.Now.AddDays(-30);
            var to = DateTimeHelper.Now;
            int imported = 0;

            _logger.LogInformation(
                "[PLUGGY] 📦 Starting 30-day import for mapping {MappingId} (account {AccountId}) from {From:yyyy-MM-dd} to {To:yyyy-MM-dd}",
                mapping.PluggyAccountMappingId, mapping.PluggyAccountId, from, to);

            var pluggyTransactions = await _pluggyClient.GetTransactionsAsync(
                mapping.PluggyAccountId, from, to);

            foreach (var pt in pluggyTransactions)
            {
                // The lookup is by PluggyExternalId alone across all mappings, so a transaction
                // already stored under another mapping is not added again here.
                var exists = await _context.PluggyTransactions
                    .AnyAsync(p => p.PluggyExternalId == pt.Id);
                // The lookup reads the database only, so a duplicate Id within this one Pluggy
                // response is not caught here; the duplicate recovery on save is left to deal with
                // it.
                if (!exists)
                {
                    _context.PluggyTransactions.Add(new PluggyTransaction
                    {
                        PluggyAccountMappingId = mapping.PluggyAccountMappingId,
                        UsuarioId = usuarioId,
                        PluggyExternalId = pt.Id,
                        TransactionDate = pt.Date,
                        Description = pt.Description ?? "",
                        DescriptionRaw = pt.DescriptionRaw,
                        Amount = pt.Amount,
                        Type = pt.Type ?? "DEBIT",
                        PluggyCategoryId = pt.CategoryId,
                        PluggyCategoryDesc = pt.Category,
                        Status = "PENDING",
                        CreatedAt = DateTimeHelper.Now
                    });
                    // The count covers rows queued in this loop, so it can be above what is
                    // finally saved if duplicates are dropped on save.
                    imported++;
                }
            }

            // Mark the connection as synced, unless it was already synced in the last 5 minutes.
            var connection = await _context.PluggyConnections
                .FirstOrDefaultAsync(c => c.PluggyConnectionId == mapping.PluggyConnectionId);
            if (connection != null)
            {
                // LastSyncAt moves only when it is unset or older than 5 minutes, so repeated
                // imports within that window keep the earlier timestamp.
                if (!connection.LastSyncAt.HasValue || connection.LastSyncAt.Value < DateTimeHelper.Now.AddMinutes(-5))
                {
                    connection.LastSyncAt = DateTimeHelper.Now;
                    connection.UpdatedAt = DateTimeHelper.Now;
                }
            }

            // Queued transactions and the connection timestamp are saved together in this one
            // call.
            await PluggyTransactionPersister.SaveWithDuplicateRecoveryAsync(_context, _logger, default, 2);

            _logger.LogInformation("[PLUGGY] 📦 90-day import complete: {Imported} transactions for mapping {MappingId}",
                imported, mapping.PluggyAccountMappingId);

            await LogUsageAsync(usuarioId, "INITIAL_IMPORT",
                $"Importadas {imported} transações (90 dias) para mapping {mapping.PluggyAccountMappingId}",
                mapping.PluggyConnectionId);

            return imported;
        }
        catch (Exception ex)
        {
            // Any failure, including from the Pluggy client or the save, is logged and reported as
            // 0 imported, so callers cannot tell a failure from an empty import.
            _logger.LogError(ex,
                "[PLUGGY] Error importing 90 days for mapping {MappingId}",
                mapping.PluggyAccountMappingId);
            return 0;
        }
    }

    /// <summary>
    /// Delegates to PluggyAutoConfirmService.GenerateTransactionHash.
    /// </summary>
    private static string GenerateTransactionHash(DateTime date, decimal amount, string description, short accountId)
        => PluggyAutoConfirmService.GenerateTransactionHash(date, amount, description, accountId);

    /// <summary>
    /// Maps credit card financial data from Pluggy DTO to mapping entity fields.
    /// Idempotent: overwrites any prior values.
    /// Only populates fields when the account is CREDIT and data is available; no-op otherwise.
    /// </summary>
    private static void MapCreditDataToMapping(PluggyAccountMapping mapping, PluggyAccountResponseDTO pa)
    {
        // Non-credit accounts and credit accounts without credit data leave every stored field as
        // it was.
        if (pa.Type != "CREDIT" || pa.CreditData == null)
            return;

        var cd = pa.CreditData;
        // A null value in the credit data overwrites a stored value with null.
        mapping.PluggyCreditLimit = cd.CreditLimit;
        mapping.PluggyAvailableLimit = cd.AvailableCreditLimit;
        mapping.PluggyMinimumPayment = cd.MinimumPayment;
        // Only the date part is kept; the time of day in the Pluggy value is dropped.
        mapping.PluggyBalanceCloseDate = cd.BalanceCloseDate.HasValue
            ? DateOnly.FromDateTime(cd.BalanceCloseDate.Value)
            : null;
        mapping.PluggyBalanceDueDate = cd.BalanceDueDate.HasValue
            ? DateOnly.FromDateTime(cd.BalanceDueDate.Value)
            : null;
        mapping.PluggyBrand = cd.Brand;
    }

    /// <summary>
    /// Delegates to PluggyAutoConfirmService.NormalizeDescription.
    /// </summary>
    private static string NormalizeDescription(string description)
        => PluggyAutoConfirmService.NormalizeDescription(description);
}
