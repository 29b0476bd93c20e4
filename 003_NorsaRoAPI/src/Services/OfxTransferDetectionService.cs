/*
 * Suggests pairs of unreconciled OFX entries that look like one transfer between two of a user's
 * accounts: a debit in one account and a credit of the same amount in another. DetectAsync loads
 * the user's unreconciled entries from the window, splits them by sign, and for each debit picks
 * the highest-scoring eligible credit. ComputeScore rates each candidate and BuildReason writes a
 * short label for it. Each entry joins at most one suggestion, and the list comes back ordered by
 * score.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;

namespace NorsaRo.API.Services;

public sealed class OfxTransferDetectionService : IOfxTransferDetectionService
{
    /// <summary>
    /// Used only for read-only queries in DetectAsync.
    /// </summary>
    private readonly AlvaVanContext _context;

    public OfxTransferDetectionService(AlvaVanContext context)
    {
        _context = context;
    }

    // Palavras-chave que reforçam que o lançamento é uma transferência
    private static readonly Regex RxTransferDesc = new(
        @"(?i)\b(transf\w*|pix|ted|doc|envio|enviad[oa]|recebid[oa]|deposito|dep[óo]sito)\b",
        RegexOptions.Compiled);

    public async Task<List<OfxSuggestedTransferPair>> DetectAsync(
        short usuarioId,
        DateTime? sinceDate = null,
        CancellationToken ct = default)
    {
        // With no start date the window is the last 90 days, counted from midnight today.
        var minDate = sinceDate ?? DateTime.Today.AddDays(-90);

        // Carrega lançamentos não conciliados de todas as contas do usuário
        var transactions = await _context.Set<Models.OfxTransaction>()
            .AsNoTracking()
            .Join(
                _context.Set<Models.OfxImport>().AsNoTracking(),
                t => t.OfxImportId,
                imp => imp.OfxImportId,
                (t, imp) => new { t, imp })
            .Where(x => x.imp.UsuarioId == usuarioId
                     && !x.t.Conciliado
                     && x.t.Data >= minDate)
            .Select(x => new
            {
                x.t,
                ContaId = x.imp.ContaId
            })
            .ToListAsync(ct);

        // No unreconciled entries in the window means no pairs.
        if (transactions.Count == 0)
            return [];

        // Separa débitos e créditos
        var debits  = transactions.Where(r => r.t.Tipo == "D" || r.t.Valor < 0).ToList();
        // An entry counts as a credit if it is typed "C" or has a positive amount; debits use "D"
        // or a negative amount.
        var credits = transactions.Where(r => r.t.Tipo == "C" || r.t.Valor > 0).ToList();

        // Ids of entries already placed in a suggestion, so no entry is paired twice.
        var used        = new HashSet<int>();
        var suggestions = new List<OfxSuggestedTransferPair>();

        // Matching is greedy in query order: an earlier debit takes its best credit, and later
        // debits cannot reuse it.
        foreach (var debit in debits)
        {
            if (used.Contains(debit.t.OfxTransactionId)) continue;

            var debitAmount = Math.Abs(debit.t.Valor);

            // Procura o melhor crédito correspondente
            OfxSuggestedTransferPair? best = null;

            foreach (var credit in credits)
            {
                if (used.Contains(credit.t.OfxTransactionId)) continue;
                // A transfer needs two different accounts.
                if (debit.ContaId == credit.ContaId) continue;  // mesma conta, pula

                var creditAmount = Math.Abs(credit.t.Valor);

                // Valor deve ser igual (tolerância de R$ 0,01 para arredondamento)
                if (Math.Abs(debitAmount - creditAmount) > 0.01m) continue;

                // Only calendar dates are compared, so 23:00 on one day and 01:00 the next gives
                // 1.
                var daysDiff = Math.Abs((debit.t.Data.Date - credit.t.Data.Date).Days);
                if (daysDiff > 2) continue; // mais de 2 dias de diferença — não é transfer

                var score = ComputeScore(debit.t, credit.t, daysDiff);
                // Example: same day (50) plus a keyword on both sides (75) passes; same day with
                // only shared tokens scores 60 and is dropped.
                if (score < 70) continue;

                // Strict comparison keeps the first credit found among equal scores.
                if (best is null || score > best.Score)
                {
                    best = new OfxSuggestedTransferPair
                    {
                        DebitOfxTransactionId  = debit.t.OfxTransactionId,
                        CreditOfxTransactionId = credit.t.OfxTransactionId,
                        DebitContaId  = debit.ContaId,
                        CreditContaId = credit.ContaId,
                        Amount        = debitAmount,
                        DebitDate     = debit.t.Data,
                        CreditDate    = credit.t.Data,
                        DebitDescription  = (debit.t.Descricao  ?? debit.t.Memo  ?? "").Trim(),
                        CreditDescription = (credit.t.Descricao ?? credit.t.Memo ?? "").Trim(),
                        Score  = score,
                        Reason = BuildReason(debit.t, credit.t, daysDiff)
                    };
                }
            }

            // Both sides are marked used only once the debit's best match is chosen.
            if (best is not null)
            {
                used.Add(best.DebitOfxTransactionId);
                used.Add(best.CreditOfxTransactionId);
                suggestions.Add(best);
            }
        }

        // The strongest pairs come first, whatever order they were found in.
        return suggestions.OrderByDescending(r => r.Score).ToList();
    }

    private static int ComputeScore(Models.OfxTransaction d, Models.OfxTransaction c, int dayDiff)
    {
        // 25 points are given outright because callers only pass pairs whose amounts are within R$
        // 0,01.
        var score = 25; // pts por valor igual

        // +25 pts mesma data, +18 ±1 dia, +10 ±2 dias
        score += dayDiff == 0 ? 25 : (dayDiff == 1 ? 18 : 10);

        // Descrição indica transferência
        var dDesc = d.Descricao + " " + d.Memo;
        // Concatenation treats a null description or memo as empty, so the text is never null.
        var cDesc = c.Descricao + " " + c.Memo;
        var dMatch = RxTransferDesc.IsMatch(dDesc);
        var cMatch = RxTransferDesc.IsMatch(cDesc);
        if (dMatch && cMatch) score += 25;
        else if (dMatch || cMatch) score += 12;

        // Tokens em comum na descrição (nomes, identificadores)
        var dTokens = dDesc.ToLowerInvariant()
            .Split([' ', '/', '-', '·'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 4)
            .ToHashSet();
        // Words shorter than 4 characters are dropped so short common words do not count as a
        // shared name or identifier.
        var cTokens = cDesc.ToLowerInvariant()
            .Split([' ', '/', '-', '·'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 4)
            .ToHashSet();
        if (dTokens.Overlaps(cTokens)) score += 10;

        return Math.Min(score, 100);
    }

    /// <summary>
    /// Builds a label from the debit amount and the day gap, e.g. a gap of 1 gives "±1 dia".
    /// </summary>
    private static string BuildReason(Models.OfxTransaction d, Models.OfxTransaction c, int dayDiff)
    {
        var parts = new List<string> { $"R$ {Math.Abs(d.Valor):N2}" };
        parts.Add(dayDiff == 0 ? "mesma data" : $"±{dayDiff} dia");
        return string.Join(" · ", parts);
    }
}
