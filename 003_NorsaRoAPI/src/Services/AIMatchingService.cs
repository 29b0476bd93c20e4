using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Services.Llm;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// AI-powered fallback matching for OFX transactions that the deterministic
    /// rules engine could not confidently resolve. Asks the AI provider of the
    /// edition's AI mode (<see cref="AiProvedores"/>) to analyze transaction
    /// descriptions and find semantic matches.
    ///
    /// Architecture:
    /// - Deterministic matching = primary (value, rules)
    /// - AI = fallback for ambiguous cases (value-only, semantic matching)
    /// - AI results are "assisted" - user always confirms
    /// - Minimum confidence threshold to report matches
    /// </summary>
    public class AIMatchingService : IAIMatchingService
    {
        private readonly AlvaVanContext _context;
        private readonly ILogger<AIMatchingService> _logger;
        private readonly IServiceProvider _services;

        // ±15 dias: cobre boletos pagos atrasados, faturas vencidas e meses diferentes.
        private const int DATE_WINDOW_DAYS = 15;
        // ±25% ou no mínimo R$ 20,00: cobre IOF, taxas, arredondamentos e diferenças de cotação.
        private const decimal VALUE_TOLERANCE = 0.25m;

        public AIMatchingService(
            AlvaVanContext context,
            ILogger<AIMatchingService> logger,
            IServiceProvider services)
        {
            _context = context;
            _logger = logger;
            _services = services;
        }

        /// <summary>
        /// Tries to find an AI match for the given OFX transaction.
        /// Called as a fallback when deterministic matching fails.
        /// Only matches movements that are NOT linked to any OFX transaction.
        /// Delegates to TryAIMatchWithCandidatesAsync for the actual logic.
        /// </summary>
        public async Task<AIMatchResultDTO?> TryAIMatchAsync(OfxTransactionDTO ofxTrans, short usuarioId, short? contaId = null)
        {
            // The candidate fetch, the model call and index resolution all happen in the delegate.
            // Any failure there is logged and comes back as null, so callers only ever see a
            // result or null.
            return await TryAIMatchWithCandidatesAsync(ofxTrans, usuarioId, contaId);
        }

        /// <summary>
        /// Fetches candidate transactions from the database.
        /// </summary>
        private async Task<List<CandidateTransaction>> FetchCandidatesAsync(
            OfxTransactionDTO ofxTrans,
            short usuarioId,
            short? contaId)
        {
            var minDate = ofxTrans.Date.AddDays(-DATE_WINDOW_DAYS);
            var maxDate = ofxTrans.Date.AddDays(DATE_WINDOW_DAYS);
            var absAmount = Math.Abs(ofxTrans.Amount);
            // The tolerance is the larger of 25% of the amount and 20. For example, 50.00 gives
            // 12.50, so 20 is used and values from 30 to 70 pass. 400.00 gives 100, so values from
            // 300 to 500 pass.
            var tolerance = Math.Max(absAmount * VALUE_TOLERANCE, 20m);

            // Query 1: Simple (non-fixed) transactions within window + tolerance
            var simpleQuery = _context.Set<Movimentacao>()
                .Where(m => m.UsuarioId == usuarioId
                    && m.MovimentacaoData >= minDate
                    && m.MovimentacaoData <= maxDate
                    // |valor| within [min, max], written without Math.Abs, which SQLite can't translate.
                    && ((m.MovimentacaoValor >= absAmount - tolerance && m.MovimentacaoValor <= absAmount + tolerance)
                        || (m.MovimentacaoValor >= -(absAmount + tolerance) && m.MovimentacaoValor <= -(absAmount - tolerance)))
                    && m.OfxTransactionId == null
                    && m.MovimentacaoPosicao != "C"
                    && m.MovimentacaoDespfixa == false);

            if (contaId.HasValue)
                simpleQuery = simpleQuery.Where(m => m.ContaId == contaId.Value);

            var simpleCandidates = await simpleQuery
                .Include(m => m.Categoria)
                .Include(m => m.SubCategoria)
                .Include(m => m.Conta)
                .OrderByDescending(m => m.MovimentacaoData)
                .Take(DATE_WINDOW_DAYS)
                .ToListAsync();

            // Query 2: Fixed expense TEMPLATES whose transMonth falls within date window
            // Template PA payment describes intent for a month (e.g. March charges),
            // not the execution date. Using transMonth avoids false negatives where
            // the real-world execution date is outside the template's date range.
            var transMonth = new DateTime(ofxTrans.Date.Year, ofxTrans.Date.Month, 1);
            // Templates that are already linked to an OFX transaction, or whose position is "C",
            // are excluded, just as the simple candidates are.
            var fixedQuery = _context.Set<Movimentacao>()
                .Where(m => m.UsuarioId == usuarioId
                    && m.MovimentacaoDespfixa == true
                    && m.OfxTransactionId == null
                    && m.MovimentacaoPosicao != "C"
                    && m.MovimentacaoData <= transMonth
                    && (m.MovimentacaoDataFinalDespFixa == null
                        || m.MovimentacaoDataFinalDespFixa >= transMonth));

            if (contaId.HasValue)
                fixedQuery = fixedQuery.Where(m => m.ContaId == contaId.Value);

            var fixedCandidates = await fixedQuery
                .Include(m => m.Categoria)
                .Include(m => m.SubCategoria)
                .Include(m => m.Conta)
                .OrderByDescending(m => m.MovimentacaoData)
                .Take(10)
                .ToListAsync();

            // Simple candidates come first and fixed templates follow. The model's index refers to
            // this exact order, so the order must not change between building the prompt and
            // resolving the index.
            var allMovs = simpleCandidates.Concat(fixedCandidates).ToList();

            return allMovs.Select(m => new CandidateTransaction
            {
                MovimentacaoId = m.MovimentacaoId,
                Date = m.MovimentacaoData,
                Amount = m.MovimentacaoValor,
                Description = m.MovimentacaoDesc ?? "",
                AccountName = m.Conta?.ContaDes ?? "",
                CategoryName = m.Categoria?.CategoriaDes ?? "",
                SubCategoryName = m.SubCategoria?.SubcategoriaDes ?? "",
                IsFixedExpense = m.MovimentacaoDespfixa
            }).ToList();
        }

        /// <summary>
        /// Builds the model prompt for matching.
        /// </summary>
        private string BuildMatchPrompt(OfxTransactionDTO ofx, List<CandidateTransaction> candidates)
        {
            var sb = new StringBuilder();
            sb.AppendLine("You are a financial transaction matching assistant.");
            sb.AppendLine("Given a bank statement transaction and a list of candidate manual records, determine if any candidate is the SAME real-world transaction.");
            sb.AppendLine();
            sb.AppendLine("BANK TRANSACTION:");
            sb.AppendLine($"  Date: {ofx.Date:yyyy-MM-dd}");
            sb.AppendLine($"  Amount: R$ {ofx.Amount:N2}");
            sb.AppendLine($"  Description: {ofx.Description}");
            if (!string.IsNullOrEmpty(ofx.Memo))
                sb.AppendLine($"  Memo: {ofx.Memo}");
            sb.AppendLine($"  Type: {ofx.Type}");
            sb.AppendLine();
            sb.AppendLine("CANDIDATE RECORDS:");

            // The bracketed numbers start at 1 and follow the list order. The model's answer is
            // mapped back by subtracting 1.
            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                sb.AppendLine($"  [{i + 1}] ID={c.MovimentacaoId}, Date={c.Date:yyyy-MM-dd}, Amount=R$ {c.Amount:N2}, " +
                    $"Desc=\"{c.Description}\", Account=\"{c.AccountName}\", Category=\"{c.CategoryName}\"" +
                    (c.IsFixedExpense ? " [RECURRING]" : ""));
            }

            sb.AppendLine();
            sb.AppendLine("INSTRUCTIONS:");
            sb.AppendLine("- Respond ONLY with valid JSON, no markdown, no explanation.");
            // These JSON shapes must match the parsing in CallModelForMatchAsync. The
            // candidateIndex N refers to the bracketed numbers shown to the model.
            sb.AppendLine("- If you find a match, respond: {\"match\": true, \"candidateIndex\": N, \"confidence\": 60-95, \"reasoning\": \"brief explanation in Portuguese\"}");
            sb.AppendLine("- If no match, respond: {\"match\": false, \"reasoning\": \"brief explanation in Portuguese\"}");
            sb.AppendLine("- Consider: same person/merchant names even if abbreviated differently, date offsets up to 5 days for processing delays, value within 5% for rounding.");
            sb.AppendLine("- For recurring expenses, match the template if the amount is very close.");
            sb.AppendLine("- Confidence thresholds: 90+ = very confident, 70-89 = likely, 60-69 = possible.");
            sb.AppendLine("- Minimum confidence to report a match is 60.");

            return sb.ToString();
        }

        /// <summary>
        /// Asks the model for JSON only; the prompt states the shape of the answer.
        /// </summary>
        private async Task<(AIMatchResultDTO? Result, RespostaIa Resposta)> CallModelForMatchAsync(string prompt)
        {
            var (ia, modelo) = AiProvedores.Escolher(_services, null);
            var resposta = await ia.ResponderAsync(prompt, modelo, 0.1, 1024, json: true);
            _logger.LogInformation("[LLM_CALL] provider={Provider} model={Model} origem=ofx_match", resposta.Provedor, resposta.Modelo);
            var text = resposta.Texto;

            if (string.IsNullOrEmpty(text))
            {
                return (null, resposta);
            }

            // JSON puro na maioria das vezes; CleanJsonResponse tira cercas de markdown.
            var cleanText = CleanJsonResponse(text);
            if (string.IsNullOrEmpty(cleanText))
            {
                _logger.LogWarning("[AI_MATCH] {Provider} returned non-JSON response (len={Len}): {Text}",
                    resposta.Provedor, text.Length, text.Length > 2000 ? text[..2000] : text);
                return (null, resposta);
            }

            try
            {
                using var resultDoc = JsonDocument.Parse(cleanText);
                var resultRoot = resultDoc.RootElement;

                // GetProperty throws KeyNotFoundException when "match" is absent, and GetBoolean
                // throws InvalidOperationException on a non-boolean. Neither is a JsonException,
                // so both reach the catch in TryAIMatchWithCandidatesAsync.
                var match = resultRoot.GetProperty("match").GetBoolean();

                if (!match)
                {
                    return (null, resposta);
                }

                // The prompt numbers candidates from 1, so an index of 1 becomes 0. A model answer
                // of 0 becomes -1 and is rejected by the range check in the caller.
                var candidateIndex = resultRoot.GetProperty("candidateIndex").GetInt32() - 1; // 1-indexed → 0-indexed
                // Nothing makes the model send confidence, so a match answer without it throws
                // here. The value is passed through unchecked against the 60–95 range the
                // prompt asks for.
                var confidence = resultRoot.GetProperty("confidence").GetInt32();
                var reasoning = resultRoot.TryGetProperty("reasoning", out var reason) ? reason.GetString() ?? "" : "";

                return (new AIMatchResultDTO
                {
                    MovimentacaoId = candidateIndex, // temporarily store index
                    Confidence = confidence,
                    Reasoning = reasoning,
                    Source = "AI"
                }, resposta);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning("[AI_MATCH] {Provider} retornou JSON inválido (len={Len}): {Sample} | parse error: {Err}",
                    resposta.Provedor,
                    cleanText.Length,
                    cleanText.Length > 500 ? cleanText[..500] : cleanText,
                    ex.Message);
                return (null, resposta);
            }
        }

        /// <summary>
        /// Strips markdown code fences from the model's response.
        /// </summary>
        private static string? CleanJsonResponse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var trimmed = text.Trim();

            // If already looks like JSON, return
            if (trimmed.StartsWith('{') || trimmed.StartsWith('['))
                return trimmed;

            // Clean ```json ... ```
            var fenceStart = trimmed.IndexOf("```json", StringComparison.OrdinalIgnoreCase);
            if (fenceStart >= 0)
            {
                // The content starts after the line break that follows the ```json marker. Without
                // a line break, this falls through to the brace search below.
                var fenceEnd = trimmed.IndexOf('\n', fenceStart);
                if (fenceEnd >= 0)
                {
                    var closingFence = trimmed.IndexOf("```", fenceEnd);
                    if (closingFence > fenceEnd)
                        return trimmed[(fenceEnd + 1)..closingFence].Trim();
                }
            }

            // Try to find JSON object bounds
            var start = trimmed.IndexOf('{');
            var end = trimmed.LastIndexOf('}');
            // As a last resort, the text is cut from the first '{' to the last '}'. Text before or
            // after the braces is dropped, and inner braces are kept.
            if (start >= 0 && end > start)
                return trimmed[start..(end + 1)];

            return null;
        }

        // Internal class to track candidates
        private class CandidateTransaction
        {
            public decimal MovimentacaoId { get; set; }
            public DateTime Date { get; set; }
            public decimal Amount { get; set; }
            public string Description { get; set; } = "";
            public string AccountName { get; set; } = "";
            public string CategoryName { get; set; } = "";
            public string SubCategoryName { get; set; } = "";
            public bool IsFixedExpense { get; set; }
        }

        /// <summary>
        /// Fetches candidates, asks the model for a match and resolves the chosen candidate
        /// to the actual movement.
        /// This is the CANONICAL implementation - TryAIMatchAsync delegates here.
        /// </summary>
        public async Task<AIMatchResultDTO?> TryAIMatchWithCandidatesAsync(
            OfxTransactionDTO ofxTrans,
            short usuarioId,
            short? contaId = null)
        {
            try
            {
                // 1. Fetch candidate transactions from DB
                var candidates = await FetchCandidatesAsync(ofxTrans, usuarioId, contaId);
                // With no candidates, the method returns null without calling the model, so no
                // tokens are spent or logged.
                if (candidates.Count == 0)
                    return null; // No candidates to match

                // 2. Build the prompt
                var prompt = BuildMatchPrompt(ofxTrans, candidates);

                // 3. Call the model
                var (partialResult, resposta) = await CallModelForMatchAsync(prompt);

                // Token usage is recorded only when the model reported a match. A missing key, an
                // HTTP error, an empty reply, a "match": false answer and unparseable JSON all
                // return null before LogUsageAsync.
                if (partialResult == null)
                    return null;

                // Log usage
                await LogUsageAsync(usuarioId, resposta);

                // 4. Resolve candidate index to actual movement
                var candidateIndex = (int)partialResult.MovimentacaoId;
                if (candidateIndex < 0 || candidateIndex >= candidates.Count)
                    return null;

                var matchedCandidate = candidates[candidateIndex];

                // 5. Return with full contextual info
                return new AIMatchResultDTO
                {
                    MovimentacaoId = matchedCandidate.MovimentacaoId,
                    MovimentacaoData = matchedCandidate.Date,
                    MovimentacaoValor = matchedCandidate.Amount,
                    MovimentacaoDesc = matchedCandidate.Description,
                    ContaDes = matchedCandidate.AccountName,
                    CategoriaDes = matchedCandidate.CategoryName,
                    Confidence = partialResult.Confidence,
                    Reasoning = partialResult.Reasoning,
                    Source = "AI"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[AI_MATCH] Error in TryAIMatchWithCandidatesAsync");
                return null;
            }
        }

        /// <summary>
        /// Logs the model's usage to the database.
        /// </summary>
        private async Task LogUsageAsync(short usuarioId, RespostaIa resposta)
        {
            try
            {
                // Billed at the model that answered. Centralized via LlmPricing.
                decimal totalUsd = LlmPricing.CalcularComTabelaPadrao(resposta.Modelo, resposta.Entrada, resposta.Saida);

                var log = new LlmUsageLog
                {
                    UsuarioId = usuarioId,
                    Provider = resposta.Provedor,
                    Model = resposta.Modelo,
                    Context = "AIMatching",
                    InputTokens = resposta.Entrada,
                    OutputTokens = resposta.Saida,
                    TotalCost = totalUsd,
                    Timestamp = DateTimeHelper.Now
                };

                _context.LlmUsageLogs.Add(log);
                // This saves through the shared context, so any other pending changes tracked by
                // that context are committed together with this log.
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[AI_MATCH] Failed to log usage");
            }
        }
    }
}
