/*
 * Turns a free-text Portuguese question about whether the user can afford a purchase into a
 * structured command, then turns a finished simulation result back into prose. The parser sends a
 * prompt to the model that lists the user's accounts and the allowed dates. It reads the JSON
 * reply, validates it, resolves the account name against the same account list, and picks a card
 * when an installment purchase names none. The narrator sends the fixed simulation numbers to the
 * model. If that call fails or returns blank text, it builds a template narrative instead.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services.Llm;

namespace NorsaRo.API.Services;

/// <summary>
/// Extension methods on AiAssistantService, so callers reach both model calls through the service
/// instance and pass the database context and logger in explicitly.
/// </summary>
public static class ParseAffordCommandExtensions
{
    // ── PARSER: pergunta livre → parâmetros estruturados (modelo + JSON) ────
    private class AffordParseRaw
    {
        /// <summary>
        /// Property names match the JSON keys requested in the prompt; the deserializer runs
        /// case-insensitive, so "isAffordQuestion" binds here.
        /// </summary>
        public bool IsAffordQuestion { get; set; }
        public decimal? ValorTotal { get; set; }
        public int? Parcelas { get; set; }
        public string? Descricao { get; set; }
        public string? ContaNome { get; set; }
        /// <summary>
        /// Filled from the "yyyy-MM-dd" string that the prompt tells the model to return.
        /// </summary>
        public DateTime? DataCompra { get; set; }
    }

    public static async Task<AffordCommandDTO> ParseAffordCommandAsync(
        this AiAssistantService service,
        AlvaVanContext context,
        ILogger logger, short userId, string question)
    {
        // Any exception below, whether from the database, the model call or matching, is turned
        // into a non-afford command that carries the exception message, so the caller always gets
        // a DTO.
        try
        {
            logger.LogInformation("[AI_AFFORD_PARSER] Parsing afford question for user {UserId}: {Question}", userId, question);

            // Loaded once and reused three times: to list accounts in the prompt, to match the
            // returned name, and to choose a fallback card.
            var contas = await context.Conta
                .Where(c => c.UsuarioId == userId && !c.IsDeleted)
                .Select(c => new { c.ContaId, ContaNome = c.ContaDes, c.ContaTipo })
                .ToListAsync();

            // Type "R" is shown to the model as a credit card; the same test later sets IsCartao
            // and selects the fallback cards.
            var contasJson = string.Join("\n", contas.Select(a => $"- ID: {a.ContaId}, Nome: {a.ContaNome?.Trim()}, Tipo: {(a.ContaTipo?.Trim() == "R" ? "Cartão de Crédito" : "Conta")}"));

            var now = DateTimeHelper.Now;
            var dataAtualStr = now.ToString("yyyy-MM-dd");
            // First day of next month, used for "mês que vem".
            var primeiroDiaMesFuturo = new DateTime(now.Year, now.Month, 1).AddMonths(1).ToString("yyyy-MM-dd");
            var sbMeses = new StringBuilder();
            for (int i = 1; i <= 12; i++)
            {
                // Anchoring on day 1 keeps AddMonths from clamping. From the 31st, adding one
                // month would land on the 28th/29th, but here each entry is the exact first of the
                // month. The loop lists the next 12 months, so a named month always means its next
                // occurrence.
                var mesAtual = new DateTime(now.Year, now.Month, 1).AddMonths(i);
                sbMeses.Append($"   - {mesAtual.ToString("MMMM", new System.Globalization.CultureInfo("pt-BR"))} = {mesAtual.ToString("yyyy-MM-dd")}\n");
            }

            // The $$ raw string keeps single braces literal for the JSON sample, while {{...}}
            // interpolates values.
            var prompt = $$"""
Você extrai parâmetros de uma pergunta sobre PODER COMPRAR/GASTAR algo (decisão de compra hipotética) em português brasileiro.

PERGUNTA DO USUÁRIO:
{{question}}

DATA ATUAL: {{dataAtualStr}}

CONTAS DO USUÁRIO:
{{contasJson}}

INSTRUÇÕES:
1. A pergunta é do tipo "posso comprar/gastar/pagar X?" (decisão hipotética)? Se NÃO for (ex.: é um lançamento de despesa já feita, ou uma pergunta analítica sobre o passado), retorne {"isAffordQuestion": false}.
2. "valorTotal" = valor TOTAL da compra (não da parcela). Converta por extenso: "seis mil" = 6000. Se a pessoa der o valor DA PARCELA (ex.: "10x de 450"), valorTotal = 450*10 = 4500.
3. "parcelas": procure "10x", "em 10 vezes", "parcelado em 6". Se não mencionado, 1.
4. "descricao": o objeto da compra ("TV", "tênis", "viagem"). Se não houver, null.
5. "contaNome": se citar uma conta/cartão ("no BLACK", "no nubank"), devolva o nome EXATO da lista de contas acima (fuzzy match tolerante a acentos/caixa). Senão null.
6. "dataCompra": padrão hoje ({{dataAtualStr}}). Se citar mês futuro por nome, use:
{{sbMeses}}   Se citar "mês que vem", use {{primeiroDiaMesFuturo}}.

RESPONDA APENAS COM JSON VÁLIDO (sem markdown):
{
  "isAffordQuestion": true,
  "valorTotal": 4500.00,
  "parcelas": 10,
  "descricao": "TV",
  "contaNome": "BLACK",
  "dataCompra": "{{dataAtualStr}}"
}

EXEMPLOS:
- "posso comprar uma tv de 4500 em 10x no black?" → valorTotal 4500, parcelas 10, contaNome BLACK
- "dá pra gastar 800 reais com um tênis?" → valorTotal 800, parcelas 1
- "consigo pagar uma viagem de 6 mil em dezembro?" → valorTotal 6000, parcelas 1, dataCompra = próximo dezembro
- "quanto gastei com mercado?" → {"isAffordQuestion": false}
""";

            // Usage is recorded by the call itself, so malformed model output still gets logged.
            var resposta = await service.ResponderAsync(userId, "AffordParser", prompt, null, 0.1, 1000);
            // Strips any markdown code fence the model wraps around the JSON.
            var textResponse = CleanJson(resposta.Texto);

            AffordParseRaw? raw = null;
            try
            {
                // A reply of the JSON literal null also leaves raw null, which the check below
                // treats as not understood.
                raw = JsonSerializer.Deserialize<AffordParseRaw>(textResponse, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                // Logs at most the first 500 characters of the bad reply.
                logger.LogWarning("[AI_AFFORD_PARSER] Malformed JSON from AI: {Raw}", textResponse.Length > 500 ? textResponse[..500] : textResponse);
            }

            // A missing, zero or negative total is rejected, so no non-positive amount reaches the
            // simulation.
            if (raw == null || !raw.IsAffordQuestion || raw.ValorTotal is null or <= 0)
            {
                return new AffordCommandDTO
                {
                    IsAffordQuestion = false,
                    FallbackMessage = "Não entendi a compra. Tente algo como: \"posso comprar uma TV de R$ 3.000 em 10x?\""
                };
            }

            // Parcelas is clamped to at least 1, so 0 or -3 from the model becomes 1. A missing
            // DataCompra defaults to today.
            var command = new AffordCommandDTO
            {
                IsAffordQuestion = true,
                ValorTotal = raw.ValorTotal,
                Parcelas = Math.Max(1, raw.Parcelas ?? 1),
                Descricao = raw.Descricao,
                ContaNome = raw.ContaNome,
                DataCompra = raw.DataCompra ?? DateTimeHelper.Today
            };

            // Resolve conta por nome (fuzzy)
            if (!string.IsNullOrWhiteSpace(command.ContaNome))
            {
                // Matching runs in three case-insensitive tiers, and the first account in list
                // order wins each tier: equal name, then an account name that contains the target,
                // then a target that contains the account name. Example: "nubank" matches an
                // account "Nubank Black" in tier 2, and "cartão black" matches "BLACK" in tier 3.
                var alvo = command.ContaNome.Trim().ToLowerInvariant();
                var match = contas.FirstOrDefault(c => (c.ContaNome ?? "").Trim().ToLowerInvariant() == alvo)
                         ?? contas.FirstOrDefault(c => (c.ContaNome ?? "").Trim().ToLowerInvariant().Contains(alvo))
                         ?? contas.FirstOrDefault(c => alvo.Contains((c.ContaNome ?? "x").Trim().ToLowerInvariant()));
                if (match != null)
                {
                    // Without a match, ContaId stays null and ContaNome keeps the model's text,
                    // which lets the card fallback below still run for installments.
                    command.ContaId = match.ContaId;
                    command.ContaNome = match.ContaNome?.Trim();
                    command.IsCartao = match.ContaTipo?.Trim() == "R";
                }
            }

            // Sem conta mas parcelado: assume o cartão mais usado nos últimos 3 meses (ou o primeiro cartão).
            if (command.ContaId == null && command.Parcelas > 1)
            {
                var cartoes = contas.Where(c => c.ContaTipo?.Trim() == "R").ToList();
                if (cartoes.Count > 0)
                {
                    var tresMesesAtras = DateTimeHelper.Today.AddMonths(-3);
                    // Cast to short? so the Contains test compares against the nullable
                    // Movimentacao.ContaId in the translated query.
                    var ccIds = cartoes.Select(c => (short?)c.ContaId).ToList();
                    // Counts this user's non-deleted movements per card since three months before
                    // today. The HasValue filter guarantees every group key is non-null for the
                    // Value access.
                    var contagem = await context.Movimentacaos
                        .Where(m => m.UsuarioId == userId && !m.IsDeleted && m.ContaId.HasValue
                                    && ccIds.Contains(m.ContaId)
                                    && m.MovimentacaoData >= tresMesesAtras)
                        .GroupBy(m => m.ContaId)
                        .Select(g => new { ContaId = g.Key!.Value, Qtd = g.Count() })
                        .ToListAsync();
                    // With no movements in the window, contagem is empty and the first card in the
                    // account list is used.
                    var melhor = contagem.OrderByDescending(u => u.Qtd).FirstOrDefault();
                    // The counts only cover ids taken from cartoes, so First always finds the
                    // winner.
                    var escolhido = melhor != null ? cartoes.First(c => c.ContaId == melhor.ContaId) : cartoes[0];
                    command.ContaId = escolhido.ContaId;
                    command.ContaNome = escolhido.ContaNome?.Trim();
                    command.IsCartao = true;
                }
            }

            logger.LogInformation("[AI_AFFORD_PARSER] Parsed: valor={Valor} parcelas={Parcelas} conta={Conta} cartao={Cartao}",
                command.ValorTotal, command.Parcelas, command.ContaNome, command.IsCartao);
            return command;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[AI_AFFORD_PARSER] Error parsing afford question");
            // The exception text is shown to the user inside the fallback message.
            return new AffordCommandDTO { IsAffordQuestion = false, FallbackMessage = $"Erro ao interpretar a pergunta: {ex.Message}" };
        }
    }

    // ── NARRADOR: traduz o resultado determinístico em linguagem natural (1 segunda chamada ao modelo) ──
    public static async Task NarrateAffordAsync(
        this AiAssistantService service,
        AlvaVanContext context,
        ILogger logger, short userId, string question, PurchaseSimulationResultDTO result)
    {
        try
        {
            // Each month lists both projected balances; the installment amount is appended only
            // when that month has a positive impact.
            var projecao = string.Join("\n", result.Projecao.Select(p =>
                $"- {p.MesLabel}: sem a compra {BRL(p.SaldoProjetadoBase)}, com a compra {BRL(p.SaldoProjetadoComCompra)}" +
                (p.ImpactoNoMes > 0 ? $" (parcela de {BRL(p.ImpactoNoMes)})" : "")));
            // Only goals whose contribution becomes committed are listed; the prompt states that
            // none are when the list is empty.
            var metas = string.Join("\n", result.Metas.Where(m => m.AporteComprometido)
                .Select(m => $"- Meta \"{m.MetaNome}\": aporte mensal de {BRL(m.AporteMensal)} fica comprometido a partir de {m.MesComprometido}"));

            // The purchase line here uses the same wording as BuildFallbackNarrative: an absolute
            // total, with null read as 0, "à vista" for one installment, and the card name only
            // when IsCartao.
            var prompt = $$"""
Você é o assistente financeiro do MoneyGenie. O usuário perguntou: "{{question}}"

Uma simulação DETERMINÍSTICA já foi calculada. Dados (NÃO recalcule nada, use EXATAMENTE estes números):
- Veredito: {{result.Verdict}}
- Compra: {{(result.Compra.Descricao ?? "compra")}} de {{BRL(Math.Abs(result.Compra.ValorTotal ?? 0))}}{{(result.Compra.Parcelas > 1 ? $" em {result.Compra.Parcelas}x" : " à vista")}}{{(result.Compra.IsCartao ? " no cartão " + result.Compra.ContaNome : "")}}
- Pior mês: {{result.PiorMes}} com saldo projetado de {{BRL(result.PiorSaldo)}}
- Projeção mês a mês:
{{projecao}}
{{(metas.Length > 0 ? "- Metas comprometidas:\n" + metas : "- Nenhuma meta comprometida.")}}

Escreva 3 a 6 frases em português brasileiro explicando o veredito ({{result.Verdict}}) de forma direta e amigável. USE EXATAMENTE os números fornecidos (formato R$ 1.234,56), não calcule nada novo, não invente valores. Não use markdown de cabeçalho; negrito ** é permitido.
""";

            var resposta = await service.ResponderAsync(userId, "AffordNarrator", prompt, null, 0.4, 1200);
            // The model name is recorded even when the reply text is blank and the template
            // replaces it.
            result.ModelUsed = resposta.Modelo;
            // A blank reply leaves any existing Narrativa untouched, so the check below decides
            // whether the template is needed.
            if (!string.IsNullOrWhiteSpace(resposta.Texto)) result.Narrativa = resposta.Texto;
            // Token totals accumulate on the result rather than overwriting it.
            result.InputTokens += resposta.Entrada;
            result.OutputTokens += resposta.Saida;
        }
        catch (Exception ex)
        {
            // The exception is swallowed so the template narrative below still fills the result.
            logger.LogError(ex, "[AI_AFFORD_NARRATOR] Error — usando narrativa fallback");
        }

        // Covers an HTTP error, an exception and blank model text alike,
        // so Narrativa is never left empty.
        if (string.IsNullOrWhiteSpace(result.Narrativa))
            result.Narrativa = BuildFallbackNarrative(result);
    }

    /// <summary>
    /// Builds the narrative without the model. The verdict selects the opening sentence, and any
    /// value other than "NEGATIVO" or "APERTADO" gets the positive wording.
    /// </summary>
    private static string BuildFallbackNarrative(PurchaseSimulationResultDTO r)
    {
        var pt = new System.Globalization.CultureInfo("pt-BR");
        // Local formatter with the same "C2" pt-BR format as the class-level BRL.
        string BRL(decimal v) => v.ToString("C2", pt);
        var compraTxt = $"{r.Compra.Descricao ?? "a compra"} de {BRL(Math.Abs(r.Compra.ValorTotal ?? 0))}{(r.Compra.Parcelas > 1 ? $" em {r.Compra.Parcelas}x" : " à vista")}{(r.Compra.IsCartao ? " no cartão " + r.Compra.ContaNome : "")}";

        var abertura = r.Verdict switch
        {
            "NEGATIVO" => $"⚠️ Não recomendo agora. Com {compraTxt}, seu saldo projetado fica NEGATIVO em {r.PiorMes} ({BRL(r.PiorSaldo)}).",
            "APERTADO" => $"Dá, mas aperta. Com {compraTxt}, o pior mês é {r.PiorMes}, fechando em {BRL(r.PiorSaldo)}.",
            _ => $"Pode! Com {compraTxt}, você passa folgado: o pior mês é {r.PiorMes}, ainda fechando em {BRL(r.PiorSaldo)}."
        };

        // Only the first committed goal is mentioned, whereas the model prompt lists every
        // committed goal.
        var metaAviso = r.Metas.FirstOrDefault(m => m.AporteComprometido);
        var complCrer = metaAviso != null
            ? $" Atenção: o aporte de {BRL(metaAviso.AporteMensal)} da meta \"{metaAviso.MetaNome}\" fica comprometido a partir de {metaAviso.MesComprometido}."
            : "";

        return abertura + complCrer + " Veja a projeção mês a mês abaixo.";
    }

    private static string CleanJson(string textResponse)
    {
        textResponse = textResponse.Trim();
        // For "```json\n{...}\n```", this removes the seven-character opener, the closing fence is
        // cut below, and the final trim leaves "{...}".
        if (textResponse.StartsWith("```json")) textResponse = textResponse.Substring(7);
        if (textResponse.StartsWith("```")) textResponse = textResponse.Substring(3);
        if (textResponse.EndsWith("```")) textResponse = textResponse.Substring(0, textResponse.Length - 3);
        return textResponse.Trim();
    }

    /// <summary>
    /// Same "yyyy-MM-dd" layout the parser prompt uses for dates.
    /// </summary>
    internal static string FormatIsoDate(DateTime d) { return (d.ToString("yyyy-MM-dd")); }
    /// <summary>
    /// Formats as Brazilian currency, so 1234.56 becomes "R$ 1.234,56", the format the narrator
    /// prompt asks the model to copy.
    /// </summary>
    internal static string BRL(decimal v) { return (v.ToString("C2", new System.Globalization.CultureInfo("pt-BR"))); }
}
