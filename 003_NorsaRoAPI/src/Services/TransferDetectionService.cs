namespace NorsaRo.API.Services;

using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using System.Text.RegularExpressions;

/// <summary>
/// Item leve devolvido para a tela de transferências.
/// </summary>
public class SuggestedTransferPair
{
    public long DebitTransactionId { get; set; }
    public long CreditTransactionId { get; set; }
    public short? DebitContaId { get; set; }
    public short? CreditContaId { get; set; }

    /// <summary>
    /// Always the debit's absolute value, even when the matched credit differs by up to one cent.
    /// </summary>
    public decimal Amount { get; set; }                 // sempre positivo
    public DateTime DebitDate { get; set; }
    public DateTime CreditDate { get; set; }
    public string DebitDescription { get; set; } = "";
    public string CreditDescription { get; set; } = "";
    public string PaymentMethod { get; set; } = "";     // "PIX" / "TED" / "" etc.

    /// <summary>
    /// Capped at 100 by ComputeConfidenceScore; only pairs scoring 70 or more are ever returned.
    /// </summary>
    public int Score { get; set; }                      // 0–100
    public string Reason { get; set; } = "";            // texto curto humano
}

public class TransferDetectionService : ITransferDetectionService
{
    private readonly AlvaVanContext _context;

    // ─── Constantes de scoring ─────────────────────────────────────────────
    // Mantidas como constantes "soltas" para quem for ajustar fique óbvio o "porquê"
    // de cada peso.

    private const int MaxDaysDiff = 2;          // diferença máxima em dias
    private static readonly HashSet<string> TransferPaymentMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "PIX", "TED", "DOC", "TRANSFERENCIA", "TRANSFER", "TRANSFER_SAVINGS"
    };

    // Padrões de descrição que sugerem transferência (regex case-insensitive).
    // Extraiba TRANSF, PIX, TED em qualquer case: "Transferência Recebida", "pix enviado", "TED out".
    private static readonly Regex RxTransferDesc = new(
        @"(?i)\b(transf\w*|pix|ted|doc|envio|enviad[oa]|recebid[oa]|deposito|dep[óo]sito)\b",
        RegexOptions.Compiled);

    public TransferDetectionService(AlvaVanContext context)
    {
        _context = context;
    }

    public async Task<List<SuggestedTransferPair>> DetectAsync(short usuarioId, DateTime? sinceDate = null)
    {
        // With no sinceDate, the window is the last 90 days counted from the server's local date.
        var minDate = sinceDate ?? DateTime.Today.AddDays(-90);

        // ── 1) Carrega transações PENDING do usuário, com mapping e flag de não-sugestão.
        var transactions = await _context.PluggyTransactions
            .AsNoTracking()
            .Include(t => t.PluggyAccountMapping)
            .Where(t => t.UsuarioId == usuarioId
                     && t.Status == "PENDING"
                     && !t.NotTransferSuggestion
                     && t.TransactionDate >= minDate
                     && t.PluggyAccountMapping != null
                     && t.PluggyAccountMapping.ContaId != null)
            .ToListAsync();

        // ── 2) Coleta os Conta.Id presentes e valida contra Conta tipo "R".
        var contaIdsInPlay = transactions
            .Select(t => t.PluggyAccountMapping!.ContaId!.Value)
            .Distinct()
            .ToList();

        // Only the user's own accounts whose trimmed ContaTipo is "R" survive; transactions on
        // other accounts can never pair.
        var validContaIds = await _context.Conta
            .AsNoTracking()
            .Where(c => c.UsuarioId == usuarioId && contaIdsInPlay.Contains(c.ContaId))
            .Select(c => new { c.ContaId, Tipo = c.ContaTipo.Trim() })
            .Where(c => c.Tipo == "R")
            .Select(c => c.ContaId)
            .ToListAsync();

        var validatedContaIds = new HashSet<short>(validContaIds);

        // ── 3) Pareamento puro em memória: DEBIT × CREDIT.
        //      - Pares candidatos: tipos opostos + valor idêntico (diferença ≤ R$0,01) + datas ±2 dias.
        //      - Cada lado só pode ser usado uma vez (o melhor score vence).
        var debits = transactions.Where(t => t.Type == "DEBIT").ToList();
        // Type is compared case-sensitively here, so a lowercase "debit" or "credit" is left out
        // of both lists.
        var credits = transactions.Where(t => t.Type == "CREDIT").ToList();

        var usedIds = new HashSet<long>();
        var pairs = new List<SuggestedTransferPair>();

        foreach (var debit in debits)
        {
            if (usedIds.Contains(debit.PluggyTransactionId)) continue;

            // Amounts are compared as absolute values because debits may arrive negative and
            // credits positive.
            var debitAbs = Math.Abs(debit.Amount);
            SuggestedTransferPair? bestForThisDebit = null;

            foreach (var credit in credits)
            {
                // A credit claimed by an earlier debit is skipped, so matching is greedy in debit
                // list order, not a global best.
                if (usedIds.Contains(credit.PluggyTransactionId)) continue;

                // Mesma conta de origem/destino não faz sentido (transferência consigo mesmo).
                if (debit.PluggyAccountMappingId == credit.PluggyAccountMappingId) continue;

                // Cada lado precisa ter Conta.ContaId válido.
                var debitContaOk  = debit.PluggyAccountMapping?.ContaId  is short dId && validatedContaIds.Contains(dId);
                // Matching ContaId across different mappings is allowed; only the same mapping is
                // rejected above.
                var creditContaOk = credit.PluggyAccountMapping?.ContaId is short cId && validatedContaIds.Contains(cId);
                if (!debitContaOk || !creditContaOk) continue;

                // Valor idêntico com tolerância de 1 centavo (cobre arredondamentos do scanner).
                if (Math.Abs(Math.Abs(credit.Amount) - debitAbs) > 0.01m) continue;

                // Diferença de datas em dias; acima de MaxDaysDiff não é candidato.
                var dayDiff = Math.Abs((debit.TransactionDate.Date - credit.TransactionDate.Date).Days);
                // Whole-day difference on the date part only, so 23:59 and 00:01 the next day
                // count as 1 day.
                if (dayDiff > MaxDaysDiff) continue;

                var score = ComputeConfidenceScore(debit, credit, dayDiff);
                // Every candidate already earns 20 plus at least 8 for date plus 30 for known
                // accounts, so 58 is the floor; reaching 70 needs payment method or description
                // bonuses.
                if (score < 70) continue; // limiar de sugestão

                // Strictly greater, so on a tie the credit seen first is kept.
                if (bestForThisDebit is null || score > bestForThisDebit.Score)
                {
                    bestForThisDebit = new SuggestedTransferPair
                    {
                        DebitTransactionId = debit.PluggyTransactionId,
                        CreditTransactionId = credit.PluggyTransactionId,
                        DebitContaId = debit.PluggyAccountMapping?.ContaId,
                        CreditContaId = credit.PluggyAccountMapping?.ContaId,
                        Amount = debitAbs,
                        DebitDate = debit.TransactionDate,
                        CreditDate = credit.TransactionDate,
                        DebitDescription = debit.ResolvedName ?? debit.Description,
                        CreditDescription = credit.ResolvedName ?? credit.Description,
                        PaymentMethod = debit.PaymentMethod ?? "",
                        Score = score,
                        Reason = BuildReason(debit, credit, dayDiff),
                    };
                }
            }

            if (bestForThisDebit is not null)
            {
                usedIds.Add(bestForThisDebit.DebitTransactionId);
                usedIds.Add(bestForThisDebit.CreditTransactionId);
                pairs.Add(bestForThisDebit);
            }
        }

        // Pairs come back highest score first, not in date or debit order.
        return pairs.OrderByDescending(r => r.Score).ToList();
    }

    /// <summary>
    /// Soma ponderada dos critérios, limitada a 100.
    /// Quanto mais alinhados estão os critérios, maior é a confiança da transferência.
    /// </summary>
    private static int ComputeConfidenceScore(
        Models.PluggyTransaction debit,
        Models.PluggyTransaction credit,
        int dayDiff)
    {
        var score = 0;

        // Valor idêntico já é pré-requisito (filtrado antes). Mantém o peso alto
        // mesmo depois do filtro, para deixar claro que foi o critério central.
        score += 20; // pré-validado

        // Proximidade de datas.
        if (dayDiff == 0) score += 20;
        else if (dayDiff == 1) score += 15;
        else score += 8; // dayDiff == 2 (limite)

        // Ambos os lados com Conta.ContaId.
        var scannerBothKnown = debit.PluggyAccountMapping?.ContaId.HasValue == true
            && credit.PluggyAccountMapping?.ContaId.HasValue == true;
        // Candidates are filtered to have both ContaIds, so in practice this branch always adds 30
        // and the one-side branch is not reached.
        if (scannerBothKnown) score += 30;
        else if (scannerBothKnown == false
              && (debit.PluggyAccountMapping?.ContaId.HasValue == true
               || credit.PluggyAccountMapping?.ContaId.HasValue == true))
            score += 12; // um lado conhecido

        // Tipo de método de pagamento — PIX/TED são códigos transacionais reais;
        // método como "OTHER" ou vazio já deixa de pontuar aqui.
        var debitMethodOk  = !string.IsNullOrEmpty(debit.PaymentMethod)
            && TransferPaymentMethods.Contains(debit.PaymentMethod);
        var creditMethodOk = !string.IsNullOrEmpty(credit.PaymentMethod)
            && TransferPaymentMethods.Contains(credit.PaymentMethod);
        // Worked example: same day 20, accounts 30, amount 20, PIX on both 20 plus same-method 5,
        // one description match 6 gives 101, capped to 100.
        if (debitMethodOk && creditMethodOk) score += 20;
        else if (debitMethodOk || creditMethodOk) score += 12;

        // Mesmo método em ambos os lados (PIX↔PIX, TED↔TED) é mais plausível.
        if (string.Equals(debit.PaymentMethod, credit.PaymentMethod, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(debit.PaymentMethod))
            score += 5;

        // Bônus de descrição: padrões como "Transferência xxx", "pix enviado" etc.
        var debitDesc  = (debit.Description  ?? "") + " " + (debit.DescriptionRaw  ?? "");
        var creditDesc = (credit.Description ?? "") + " " + (credit.DescriptionRaw ?? "");
        var debitTransfDesc  = RxTransferDesc.IsMatch(debitDesc);
        var creditTransfDesc = RxTransferDesc.IsMatch(creditDesc);
        // Both the cleaned and raw descriptions are searched, joined with a space so words do not
        // run together.
        if (debitTransfDesc && creditTransfDesc) score += 12;
        else if (debitTransfDesc || creditTransfDesc) score += 6;

        return Math.Min(score, 100);
    }

    private static string BuildReason(
        Models.PluggyTransaction debit,
        Models.PluggyTransaction credit,
        int dayDiff)
    {
        var parts = new List<string>();

        // Exibe o método de pagamento do débito; sem método, usa "Transferência".
        parts.Add(debit.PaymentMethod ?? "Transferência");
        // N2 formats with the current culture's separators, e.g. 1.234,56 under pt-BR.
        parts.Add($"R$ {Math.Abs(debit.Amount):N2}");

        if (dayDiff == 0) parts.Add("mesma data");
        else parts.Add($"±{dayDiff} dia{(dayDiff > 1 ? "s" : "")}");

        var bothKnown = debit.PluggyAccountMapping?.ContaId.HasValue == true
            && credit.PluggyAccountMapping?.ContaId.HasValue == true;
        if (bothKnown) parts.Add("ambas contas são suas");

        // Parts are joined with a middle dot, e.g. "PIX · R$ 150,00 · mesma data · ambas contas
        // são suas".
        return string.Join(" · ", parts);
    }
}
