/*
 * Ranks stored movements as possible matches for one imported Pluggy transaction. FindMatchesAsync
 * queries _context for two candidate sets. The first holds up to 20 recent non-fixed movements,
 * within seven days and a wide amount band, that no non-PENDING Pluggy transaction already links
 * to. The second holds up to 10 fixed-expense templates active in the transaction's month, within
 * a tighter band, minus templates already materialized that month. Every candidate is scored on
 * amount, date, description and account; those scoring at least 35 become PluggyMatchDTO entries,
 * and the five best are returned.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        /// <summary>
        /// Get matching suggestions for a Pluggy transaction.
        /// Returns ranked candidates from the movements table based on:
        /// - Same amount (±15% or ±R$10)
        /// - Same or close date (±7 days)
        /// - Similar description
        /// </summary>
        private async Task<List<PluggyMatchDTO>> FindMatchesAsync(short usuarioId, DateTime date, decimal amount, string description, int contaId)
        {
            // Only candidates that pass the score threshold are added here; ranking and trimming
            // happen at the return.
            var matches = new List<PluggyMatchDTO>();

            // The window is inclusive on both ends and keeps the time of day of the Pluggy date.
            var dateFrom = date.AddDays(-7);
            var dateTo = date.AddDays(7);
            var absAmount = Math.Abs(amount);
            // The band ignores sign: an amount of -50 gives 15% = 7.5, raised to 10, so stored
            // values from 40 to 60 or from -60 to -40 qualify. For 200 the tolerance is 30, giving
            // 170 to 230.
            var amountTolerance = Math.Max(absAmount * 0.15m, 10); // 15% or R$10 min
            var amountFrom = absAmount - amountTolerance;
            var amountTo = absAmount + amountTolerance;

            // 1) Regular transactions (non-fixed) — client selects by own criteria
            var regularCandidates = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId
                    && m.MovimentacaoData >= dateFrom
                    && m.MovimentacaoData <= dateTo
                    && !m.MovimentacaoDespfixa
                    && !m.IsDeleted
                    && m.MovimentacaoPosicao != "C"
                    && ((m.MovimentacaoValor >= -amountTo && m.MovimentacaoValor <= -amountFrom)
                        || (m.MovimentacaoValor >= amountFrom && m.MovimentacaoValor <= amountTo))
                    // Já reconciliado → não sugerir
                    && !_context.PluggyTransactions.Any(p => p.UsuarioId == usuarioId
                        && p.MovimentacaoId == m.MovimentacaoId
                        && p.Status != "PENDING"))
                .Include(m => m.Categoria)
                .Include(m => m.SubCategoria)
                .Include(m => m.Conta)
                .OrderByDescending(m => m.MovimentacaoData)
                .Take(20)
                .ToListAsync();

            // 2) Fixed expenses (Despesa Fixa) — client materializes occurrences from suggestion
            var transactionMonth = new DateTime(date.Year, date.Month, 1);
            // Last tick of the transaction's month. Templates are active if they start by then and
            // their end date, if any, is on or after the first day.
            var transactionMonthEnd = transactionMonth.AddMonths(1).AddTicks(-1);

            // Templates use a narrower band, 5% or at least 5: for 50 that is 45 to 55 in either
            // sign.
            var fixedAmountTolerance = Math.Max(absAmount * 0.05m, 5);
            var fixedAmountFrom = absAmount - fixedAmountTolerance;
            var fixedAmountTo = absAmount + fixedAmountTolerance;

            // Load candidate templates first to exclude already-materialized ones
            var fixedCandidates = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId
                    && m.MovimentacaoDespfixa
                    && !m.IsDeleted
                    && m.MovimentacaoPosicao != "C"
                    && m.MovimentacaoData <= transactionMonthEnd
                    && (m.MovimentacaoDataFinalDespFixa == null || m.MovimentacaoDataFinalDespFixa >= transactionMonth)
                    && ((m.MovimentacaoValor >= -fixedAmountTo && m.MovimentacaoValor <= -fixedAmountFrom)
                        || (m.MovimentacaoValor >= fixedAmountFrom && m.MovimentacaoValor <= fixedAmountTo)))
                .Include(m => m.Categoria)
                .Include(m => m.SubCategoria)
                .Include(m => m.Conta)
                .OrderByDescending(m => m.MovimentacaoData)
                .Take(10)
                .ToListAsync();

            // EF Core turns this in-memory list into an IN filter in the next query.
            var fixedCandidateIds = fixedCandidates.Select(t => t.MovimentacaoId).ToList();

            // Finds templates among the candidates that already have a non-fixed occurrence in the
            // same calendar month, pointing back to them through MovimentacaoOrigemTemplateId.
            var templatesWithMaterialization = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId
                    && !m.IsDeleted
                    && !m.MovimentacaoDespfixa
                    && m.MovimentacaoOrigemTemplateId != null
                    && m.MovimentacaoOrigemTemplateId > 0
                    && fixedCandidateIds.Contains(m.MovimentacaoOrigemTemplateId.Value)
                    && m.MovimentacaoData >= transactionMonth
                    && m.MovimentacaoData <= transactionMonthEnd)
                .Select(m => m.MovimentacaoOrigemTemplateId.Value)
                .Distinct()
                .ToListAsync();

            // Drops those templates so a month's fixed expense is not suggested again once an
            // occurrence exists.
            var fixedExpenses = fixedCandidates
                .Where(m => !templatesWithMaterialization.Contains(m.MovimentacaoId))
                .ToList();

            // Regular movements come first, so equal scores keep them ahead of templates after the
            // stable sort at the end.
            var allCandidates = regularCandidates.Concat(fixedExpenses).ToList();

            foreach (var tx in allCandidates)
            {
                var score = 0;
                var isFixed = tx.MovimentacaoDespfixa;

                // Amount similarity (40 points max)
                var amountDiff = Math.Abs(Math.Abs(tx.MovimentacaoValor) - absAmount);
                // Beyond a difference of 1 the points fall linearly against the wide tolerance,
                // even for templates. A difference of 5 with tolerance 10 gives 40 * 0.5 = 20.
                if (amountDiff == 0) score += 40;
                else if (amountDiff <= 1) score += 37;
                else score += Math.Max(0, (int)(40.0 * (1.0 - (double)amountDiff / (double)amountTolerance)));

                // Date proximity (30 points max)
                if (isFixed)
                {
                    // Despesa Fixa é template recorrente — date não é discriminador, damos pontos intrínsecos
                    score += 25;
                }
                else
                {
                    // TimeSpan.Days truncates partial days, so 36 hours counts as 1.
                    var daysDiff = Math.Abs((tx.MovimentacaoData - date).Days);
                    // A difference of 3 days gives 30 * (1 - 3/7) = 17.14, truncated to 17, and 7
                    // days gives 0.
                    score += daysDiff == 0 ? 30 : Math.Max(0, (int)(30.0 * (1.0 - daysDiff / 7.0)));
                }

                // Description similarity (20 points max)
                var txDesc = (tx.MovimentacaoDesc ?? "").ToLower().Trim();
                // An empty stored description is contained in any text, so it takes the 15-point
                // branch below.
                var pluggyDesc = description.ToLower().Trim();
                if (txDesc == pluggyDesc) score += 20;
                else if (txDesc.Contains(pluggyDesc) || pluggyDesc.Contains(txDesc)) score += 15;
                else
                {
                    // The token comparison runs only when neither text equals or contains the
                    // other.
                    var txTokens = TokenizeDescription(txDesc);
                    var pluggyTokens = TokenizeDescription(pluggyDesc);
                    if (txTokens.Count > 0 && pluggyTokens.Count > 0)
                    {
                        // The overlap ratio is shared tokens over all distinct tokens: {uber,
                        // trip} against {uber, eats} gives 1/3, so 15/3 = 5 points. Any overlap
                        // earns at least 1.
                        var commonTokens = txTokens.Intersect(pluggyTokens).Count();
                        var unionTokens = txTokens.Union(pluggyTokens).Count();
                        var tokenScore = (double)commonTokens / unionTokens;
                        if (tokenScore > 0) score += Math.Max(1, (int)(15 * tokenScore));
                    }
                }

                // Same account (10 points)
                if (tx.ContaId == contaId) score += 10;

                // The maxima are 100 for regular movements and 95 for templates. An exact amount
                // alone (40) passes, while a 25-point template needs 10 more.
                if (score >= 35) // 35% minimum match threshold
                {
                    var type = isFixed ? "Despesa Fixa" : "Movimentação";
                    // Days are recomputed here because the earlier variable only exists in the
                    // non-fixed branch. Reasons mention gaps only up to 3 days.
                    var daysDiff = isFixed ? 0 : Math.Abs((tx.MovimentacaoData - date).Days);
                    var reasons = new List<string>();
                    if (amountDiff == 0) reasons.Add("Valor exato");
                    else if (amountDiff <= 1) reasons.Add("Valor aproximado");
                    else reasons.Add($"Dif. R${amountDiff:N2}");
                    // Templates are labelled recurring instead of getting a date reason.
                    if (isFixed) reasons.Add("Recorrente");
                    else if (daysDiff == 0) reasons.Add("Mesma data");
                    else if (daysDiff == 1) reasons.Add("1 dia de diferença");
                    else if (daysDiff <= 3) reasons.Add($"{daysDiff} dias");
                    if (tx.ContaId == contaId) reasons.Add("Mesma conta");

                    // For templates, Data takes the Pluggy date, since the stored date is the
                    // template's own start.
                    matches.Add(new PluggyMatchDTO
                    {
                        MovimentacaoId = tx.MovimentacaoId,
                        Data = isFixed ? date : tx.MovimentacaoData,
                        Descricao = (isFixed ? "🔄 " : "") + tx.MovimentacaoDesc,
                        Valor = tx.MovimentacaoValor,
                        CategoriaNome = tx.Categoria?.CategoriaDes,
                        SubcategoriaNome = tx.SubCategoria?.SubcategoriaDes,
                        ContaNome = tx.Conta?.ContaDes,
                        MatchScore = Math.Min(score, 100),
                        MatchReason = $"{type} · " + string.Join(", ", reasons)
                    });
                }
            }

            // Ties keep their insertion order because OrderByDescending is stable.
            return matches.OrderByDescending(m => m.MatchScore).Take(5).ToList();
        }
    }
}
