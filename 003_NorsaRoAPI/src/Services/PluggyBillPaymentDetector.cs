using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// Detector heurístico de pagamentos de fatura de cartão de crédito
    /// vindos do Open Finance (Pluggy).
    ///
    /// Carrega as transações pendentes do usuário, resolve regex/heurística em
    /// memória e retorna mapa PluggyTransactionId → BillPaymentMatch.
    ///
    /// Estratégias em ordem:
    ///   0. Par intra-Pluggy DEBIT corrente ↔ CREDIT cartão (valor+data±2d) → confidence 95
    ///   1. creditCardMetadata.billId presente na tx CREDIT correspondente
    ///      (matching por valor+data±3d) → confidence 90
    ///   2. Descrição com final 4-dígitos da ContaCartaoFinalnum → confidence 85
    ///   3. Regex pag/fatura + nome do cartão / valor próximo / data próx venc
    ///      → confidence 50-70
    ///
    /// NÃO escreve em DB diretamente — apenas devolve o mapa pra caller.
    /// </summary>
    public sealed class PluggyBillPaymentDetector : IPluggyBillPaymentDetector
    {
        private readonly AlvaVanContext _context;
        private readonly ILogger<PluggyBillPaymentDetector> _logger;

        // Padrão compilado para detecção de "Pagamento de fatura" em PT-BR.
        // Cobre: "Pag. fatura", "Pgto fatura", "Pagamento da CC", "DE Apple", etc.
        private static readonly Regex RxPagFatura = new(
            @"(?i)\b(pag|pagto|pagamento)\b.*\b(fatura|cart[aã]o)\b",
            RegexOptions.Compiled);

        public PluggyBillPaymentDetector(AlvaVanContext context,
                                          ILogger<PluggyBillPaymentDetector> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// The result is keyed by the debit's PluggyTransactionId, with at most one match per
        /// debit. Credits never appear as keys. Nothing is written to the database.
        /// </summary>
        public async Task<Dictionary<long, BillPaymentMatch>> DetectAsync(short usuarioId, CancellationToken ct = default)
        {
            var matches = new Dictionary<long, BillPaymentMatch>();

            // Carrega todas transações pendentes do usuário vindas do Pluggy
            // que não estão marcadas como NotBillPayment.
            var pendingDebits = await _context.PluggyTransactions
                .AsNoTracking()
                .Include(t => t.PluggyAccountMapping)
                .Where(t => t.UsuarioId == usuarioId
                         && t.Status == "PENDING"
                         && !t.NotBillPayment
                         && t.PluggyAccountMapping != null)
                .ToListAsync(ct);

            // Returns an empty dictionary rather than null when there is nothing pending.
            if (pendingDebits.Count == 0) return matches;

            // Pré-carrega contas do usuário (substrato do matching)
            var contas = await _context.Conta
                .AsNoTracking()
                .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted)
                .Select(c => new ContaInfo(
                    c.ContaId,
                    c.ContaDes,
                    c.ContaTipo.Trim(),
                    c.BancoId,
                    c.ContaCartaoFinalnum,
                    c.ContaFechamentofatura,
                    c.ContaVencimentoFatura))
                .ToListAsync(ct);

            // ContaTipo was trimmed in the projection, so padded column values still compare equal
            // to "R".
            var ccs = contas.Where(c => c.ContaTipo == "R").ToList(); // R = Cartão de Crédito aqui mapeado

            // Without card accounts no match can name a CcContaId, so detection stops with an
            // empty result.
            if (ccs.Count == 0) return matches; // sem cartões, nada a detectar

            // Separa transações DEBIT que podem ser pagamento (mostradas em conta corrente)
            // de transações CREDIT em cartão de crédito.
            var debits = pendingDebits
                .Where(t => t.Type == "DEBIT" && t.PluggyAccountMapping!.PluggyAccountType == "BANK" && t.PluggyAccountMapping.ContaId != null)
                .ToList();

            // Crédits em cartão de crédito do mesmo usuário (pré-carrega uma vez)
            var creditsCC = pendingDebits
                .Where(t => t.Type == "CREDIT" && t.PluggyAccountMapping!.PluggyAccountType == "CREDIT" && t.PluggyAccountMapping.ContaId != null)
                .ToList();

            // ============================================================
            // PASS 1 — Pareamento INTRA-PLUGGY
            //
            // Para cada DEBIT (em conta corrente), busca CREDIT correspondente em
            // cartão vindo do Pluggy. Match: mesmo valor (precisão 1 cent)
            // + datas ±2 dias.
            //
            // Este passe roda ANTES dos matchers individuais — se o par é identificado
            // aqui, o debit NÃO cai nos outros matchers.
            // ============================================================
            var pairedTxIds = new HashSet<long>();
            // The debits filter guarantees a non-null ContaId on the bank mapping, so the
            // null-forgiving accesses below hold for these rows.
            foreach (var t in debits)
            {
                var debitAbs = Math.Abs(t.Amount);
                var debitDate = t.TransactionDate.Date;

                // Greedy first fit, so a debit takes the first unused card credit within 0.01 and
                // 2 days, not the closest one. Debits keep their load order, so when two debits
                // could claim the same credit, the one loaded first gets it. Checking pairedTxIds
                // stops one credit from backing two debits in this pass.
                var partner = creditsCC.FirstOrDefault(c =>
                    !pairedTxIds.Contains(c.PluggyTransactionId) &&
                    Math.Abs(Math.Abs(c.Amount) - debitAbs) <= 0.01m &&
                    Math.Abs((c.TransactionDate.Date - debitDate).TotalDays) <= 2);

                if (partner != null)
                {
                    // The creditsCC filter guarantees a non-null ContaId on the credit's mapping,
                    // so the null-forgiving accesses are safe here.
                    var ccContaId = partner.PluggyAccountMapping!.ContaId!.Value;
                    var bankContaId = t.PluggyAccountMapping!.ContaId!.Value;
                    var cc = ccs.FirstOrDefault(c => c.ContaId == ccContaId);
                    // When the credit's ContaId is not one of the user's non-deleted "R" accounts,
                    // the debit is skipped here and stays out of pairedTxIds. It then goes on to
                    // the matchers in pass 2. The partner credit is not reserved either.
                    if (cc == null) continue;

                    var mesAno = ResolveMesAno(t.TransactionDate, cc, debitAbs, ccContaId, usuarioId);
                    var match = new BillPaymentMatch(
                        TransactionId: t.PluggyTransactionId,
                        ContaPagadoraId: bankContaId,
                        ContaCartaoId: ccContaId,
                        ContaCartaoNome: cc.ContaDes,
                        MesAno: mesAno,
                        ValorFatura: debitAbs,
                        Score: 95, // mesmo valor + datas próximas = match alta confiança
                        Estrategia: "INTRA_PLUGGY",
                        Razao: $"Par espelho intra-Pluggy: DEBIT corrente {t.TransactionDate:dd/MM} ↔ CREDIT CC {partner.TransactionDate:dd/MM}");

                    // Both ids go into pairedTxIds. The debit's id is what makes pass 2 skip it.
                    // The credit's id keeps later debits in this loop from claiming the same
                    // credit.
                    matches[t.PluggyTransactionId] = match;
                    pairedTxIds.Add(t.PluggyTransactionId);
                    pairedTxIds.Add(partner.PluggyTransactionId);
                }
            }

            // ============================================================
            // PASS 2 — Matchers individuais (para DEBITs sem par intra-Pluggy)
            // ============================================================
            foreach (var t in debits)
            {
                // Only debits paired in pass 1 are skipped. A debit whose card account was not
                // found in pass 1 still gets the remaining strategies.
                if (pairedTxIds.Contains(t.PluggyTransactionId)) continue; // já pareado em PASS 1

                // Estratégia 1: bill_id via creditCardMetadata da CREDIT correspondente.
                var match1 = TryMatchByBillId(t, creditsCC, ccs);
                if (match1 != null)
                {
                    matches[t.PluggyTransactionId] = match1;
                    continue;
                }

                // Estratégia 2: final 4-dígitos do cartão na descrição.
                var match2 = TryMatchByFinalnum(t, ccs, usuarioId);
                if (match2 != null)
                {
                    matches[t.PluggyTransactionId] = match2;
                    continue;
                }

                // Estratégia 3: regex + heurística de valor/data.
                var match3 = TryMatchByHeuristic(t, ccs, usuarioId);
                if (match3 != null)
                {
                    matches[t.PluggyTransactionId] = match3;
                    continue;
                }
            }

            // Count reflects matched debits only, while Pending counts all loaded rows, both
            // debits and credits.
            _logger.LogInformation("[BILL_PAY DETECT] User {UserId}: {Count} candidates from {Pending} pending",
                usuarioId, matches.Count, pendingDebits.Count);

            return matches;
        }

        /// <summary>
        /// Estratégia 1: tx CREDIT em CC do mesmo usuário com mesmo valor,
        /// data próxima e billId populado. Confiança 90.
        /// </summary>
        private BillPaymentMatch? TryMatchByBillId(PluggyTransaction debit, List<PluggyTransaction> creditsCC, List<ContaInfo> ccs)
        {
            var debitAbs = Math.Abs(debit.Amount);
            var debitDate = debit.TransactionDate.Date;

            // This search ignores pairedTxIds, so a credit already paired in pass 1 can still back
            // a debit here. The window is 3 days, wider than pass 1, and only credits with a
            // non-empty PluggyBillId count.
            var candidate = creditsCC.FirstOrDefault(c =>
                !string.IsNullOrEmpty(c.PluggyBillId) &&
                Math.Abs(Math.Abs(c.Amount) - debitAbs) <= 0.01m &&
                Math.Abs((c.TransactionDate.Date - debitDate).TotalDays) <= 3);

            if (candidate == null) return null;

            var ccContaId = candidate.PluggyAccountMapping!.ContaId!.Value;
            var cc = ccs.FirstOrDefault(c => c.ContaId == ccContaId);
            if (cc == null) return null;

            // Determina MesAno: regra BD = (data_pagamento − 1 mês) + fechamento day.
            var mesAno = ResolveMesAno(debit.TransactionDate, cc, debitAbs, ccContaId, debit.UsuarioId);

            return new BillPaymentMatch(
                TransactionId: debit.PluggyTransactionId,
                ContaPagadoraId: debit.PluggyAccountMapping!.ContaId!.Value,
                ContaCartaoId: ccContaId,
                ContaCartaoNome: cc.ContaDes,
                MesAno: mesAno,
                ValorFatura: debitAbs,
                Score: 90,
                Estrategia: "BILL_ID",
                Razao: $"creditCardMetadata.billId={candidate.PluggyBillId} (Open Finance)");
        }

        /// <summary>
        /// Estratégia 2: descrição contém final 4-dígitos do cartão. Confiança 85.
        /// </summary>
        private BillPaymentMatch? TryMatchByFinalnum(PluggyTransaction debit, List<ContaInfo> ccs, short usuarioId)
        {
            // Combina description + descriptionRaw pra busca robusta
            var desc = (debit.Description + " " + debit.DescriptionRaw);
            var debitAbs = Math.Abs(debit.Amount);

            // Para cada cartão do usuário, verifica se o final aparece na descrição.
            // Ambiguidade: múltiplos cartões com mesmo final → fallback pra terceira estratégia.
            var candidates = ccs
                .Where(c => !string.IsNullOrEmpty(c.ContaCartaoFinalnum)
                         && c.ContaCartaoFinalnum!.Length == 4)
                .Where(c => Regex.IsMatch(desc, $@"\b{Regex.Escape(c.ContaCartaoFinalnum!)}\b"))
                .ToList();

            // Zero matching cards or more than one both return null. The debit then falls through
            // to the heuristic matcher.
            if (candidates.Count != 1) return null;

            var cc = candidates[0];
            var mesAno = ResolveMesAno(debit.TransactionDate, cc, debitAbs, cc.ContaId, usuarioId);

            return new BillPaymentMatch(
                TransactionId: debit.PluggyTransactionId,
                ContaPagadoraId: debit.PluggyAccountMapping!.ContaId!.Value,
                ContaCartaoId: cc.ContaId,
                ContaCartaoNome: cc.ContaDes,
                MesAno: mesAno,
                ValorFatura: debitAbs,
                Score: 85,
                Estrategia: "FINALNUM_4",
                Razao: $"Final {cc.ContaCartaoFinalnum} encontrado na descrição");
        }

        /// <summary>
        /// Estratégia 3: heurística de valor + nome + data próxima do vencimento.
        /// Confiança 50-70; empate entre cartões não gera match.
        /// </summary>
        private BillPaymentMatch? TryMatchByHeuristic(PluggyTransaction debit, List<ContaInfo> ccs, short usuarioId)
        {
            // If either description field is null, concatenation treats it as empty, so the regex
            // still runs on the other field.
            var desc = (debit.Description + " " + debit.DescriptionRaw);

            // Precisa conter pag/pagto/fatura pra ser candidato (filtro forte)
            if (!RxPagFatura.IsMatch(desc)) return null;

            var debitAbs = Math.Abs(debit.Amount);
            var debitDate = debit.TransactionDate.Date;

            // Pra cada cartão, calcula score
            var ranked = new List<(ContaInfo Cc, int Score, string Reason)>();

            foreach (var cc in ccs)
            {
                // Score parts are 30 base, +20 for the name, +25 for the value and +10 for the
                // date, with a maximum of 85. With the threshold of 50, date alone (40) is not
                // enough. The name alone (50) or the value alone (55) is enough.
                var score = 30; // base por ter pag/fatura + cartão
                var reasons = new List<string> { "regex pag/fatura" };

                // +20 se nome do cartão aparece na desc
                if (cc.ContaDes.Length >= 4 && Regex.IsMatch(desc, Regex.Escape(cc.ContaDes), RegexOptions.IgnoreCase))
                {
                    score += 20;
                    reasons.Add("nome do cartão na desc");
                }

                // +25 se o valor é próximo da fatura aberta (pagamento integral)
                var faturaAberta = FaturaAberta(usuarioId, cc.ContaId, debit.TransactionDate);
                if (faturaAberta != null && faturaAberta > 0)
                {
                    var diff = Math.Abs(faturaAberta.Value - debitAbs);
                    // The tolerance is the larger of 0.50 and 2% of the payment. A 1000.00 payment
                    // accepts a difference of up to 20.00. A 10.00 payment accepts up to 0.50.
                    if (diff <= Math.Max(0.5m, debitAbs * 0.02m))
                    {
                        score += 25;
                        reasons.Add("valor ≈ fatura aberta (" + debitAbs.ToString("F2") + " ≈ " + faturaAberta.Value.ToString("F2") + ")");
                    }
                }

                // +10 data ±5d do dia de vencimento da fatura
                if (cc.ContaVencimentoFatura != null && cc.ContaVencimentoFatura >= 1 && cc.ContaVencimentoFatura <= 31)
                {
                    // This compares only day-of-month numbers, with no wrap across the month
                    // boundary. A payment on day 2 against a due day of 30 gives a difference of
                    // 28 and earns no points.
                    var diasDiff = Math.Abs(debitDate.Day - cc.ContaVencimentoFatura.Value);
                    if (diasDiff <= 5)
                    {
                        score += 10;
                        reasons.Add("data próxima do vencimento (dia " + cc.ContaVencimentoFatura.Value + ")");
                    }
                }

                // Cards below 50 are dropped before ranking, so they can never cause an ambiguity
                // tie.
                if (score >= 50) ranked.Add((cc, score, string.Join(" + ", reasons)));
            }

            // OrderByDescending is stable, so cards with equal scores keep their order from ccs.
            var best = ranked.OrderByDescending(r=>r.Score).ToList();

            if (best.Count == 0) return null;

            var top = best[0];

            // Confidence is capped at 70 even when the score reaches 85. A tie only matters
            // between the top two entries; lower ties are ignored.
            var conf = Math.Min(top.Score, 70);
            // Equal top scores mean no single card stands out, so no match is returned.
            if (best.Count > 1 && best[1].Score == top.Score)
                return null; // ambíguo entre vários cartões

            var mesAno = ResolveMesAno(debit.TransactionDate, top.Cc, debitAbs, top.Cc.ContaId, usuarioId);

            return new BillPaymentMatch(
                TransactionId: debit.PluggyTransactionId,
                ContaPagadoraId: debit.PluggyAccountMapping!.ContaId!.Value,
                ContaCartaoId: top.Cc.ContaId,
                ContaCartaoNome: top.Cc.ContaDes,
                MesAno: mesAno,
                ValorFatura: debitAbs,
                Score: conf,
                Estrategia: "DESC_HEURISTIC",
                Razao: top.Reason);
        }

        /// <summary>
        /// Calcula MesAno da fatura alvo:
        ///   - Pagamento feito até o dia de fechamento → fatura do mês anterior
        ///   - Pagamento feito APÓS o dia de fechamento → fatura do mês do pagamento
        /// Sem dia de fechamento válido, usa (data_pagamento − 1 mês).
        /// </summary>
        private int ResolveMesAno(DateTime dataPagamento, ContaInfo cc, decimal valor, short ccContaId, short usuarioId)
        {
            // Default: pagamento no mês X quita fatura do (X-1) + (dia > fechamento ? +1 : 0)
            var mesBasePadrao = dataPagamento.AddMonths(-1);
            // MesAno is encoded as year*100 + month. Because AddMonths is used, a January payment
            // gives December of the previous year. For example, a payment in month 1 of year Y
            // gives (Y-1)*100+12.
            var refMesAnoBase = mesBasePadrao.Year * 100 + mesBasePadrao.Month;

            if (cc.ContaFechamentofatura != null && cc.ContaFechamentofatura >= 1 && cc.ContaFechamentofatura <= 31)
            {
                // With a closing day of 10, a payment on the 15th of month M returns M, while a
                // payment on the 5th returns M-1. A payment on the closing day itself counts as on
                // or before closing, so it gets M-1.
                if (dataPagamento.Day > cc.ContaFechamentofatura.Value)
                {
                    // Pagamento APÓS fechamento → quita fatura SEGUINTE.
                    return (dataPagamento.Year * 100 + dataPagamento.Month);
                }
                return refMesAnoBase;
            }

            return refMesAnoBase;
        }

        /// <summary>
        /// Soma das movimentacao do mesAno de fatura aberta na CC.
        /// </summary>
        private decimal? FaturaAberta(short usuarioId, short ccContaId, DateTime referenceDate)
        {
            // The month summed is always the month before the reference date, whatever the card's
            // closing day. This can differ from the month ResolveMesAno picks for the same
            // payment.
            var mesBase = referenceDate.AddMonths(-1);
            int mesAno = mesBase.Year * 100 + mesBase.Month;

            var sum = _context.Movimentacaos
                .AsNoTracking()
                .Where(m => m.UsuarioId == usuarioId
                         && m.ContaId == ccContaId
                         && !m.IsDeleted
                         && m.MovimentacaoFaturaMesano == mesAno
                         && m.MovimentacaoTag != "AJUSTE"
                         && m.MovimentacaoCategoria != "Ajuste de Saldo")
                .Sum(m => m.MovimentacaoValor);

            // Saldo negativo = fatura aberta.
            return sum < 0 ? -sum : null;
        }

        /// <summary>
        /// Projeção do Conta usada no detector. Isolada do EF tracking pra evitar
        /// query interference com outros loops.
        /// </summary>
        private sealed record ContaInfo(
            short ContaId,
            string ContaDes,
            string ContaTipo,
            short BancoId,
            string? ContaCartaoFinalnum,
            short? ContaFechamentofatura,
            short? ContaVencimentoFatura);
    }
}
