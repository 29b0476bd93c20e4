/*
 * Turns a Portuguese savings-goal sentence into a structured goal through a low-temperature model
 * call, and writes a short advisor narrative for a goal-negotiation result that has already been
 * computed. ParseGoalAsync builds a prompt with concrete date references and sends it. It strips
 * code fences from the reply, deserializes it into a private raw shape, and maps that to a
 * GoalParseDTO, or to a non-goal DTO with a fallback message. NarrateNegotiationAsync changes the
 * passed result in place, setting the model name, the narrative and the token counts. When the
 * call fails or returns blank text, BuildFallback assembles the narrative from the same numbers.
 */
using System.Text;
using System.Text.Json;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services.Llm;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// Parser LLM das frases de META DE POUPANÇA.
    /// O LLM extrai (nome, valorAlvo, dataMeta) de frases em PT-BR tipo:
    ///   "quero juntar R$ 5.000 pra viagem em junho"
    ///   "guardar 5000 pra uma viagem em 6 meses"
    ///   "criar uma reserva de emergência de 10 mil"
    /// Também narra pelo modelo o resultado da negociação da meta.
    /// </summary>
    public static class ParseGoalCommandExtensions
    {
        public static async Task<GoalParseDTO> ParseGoalAsync(
            this AiAssistantService service,
            AlvaVanContext context,
            ILogger logger,
            short userId,
            string question)
        {
            try
            {
                // One captured "now" feeds the DATA ATUAL line, the month list and both relative
                // offsets, so they all agree.
                var hoje = DateTimeHelper.Now;
                var hojeStr = hoje.ToString("yyyy-MM-dd");

                var proximosMeses = new StringBuilder();
                for (int i = 1; i <= 12; i++)
                {
                    // Starts from the first day of the current month and adds i months. For any
                    // day in March, i=1 gives April 1 and i=12 gives March 1 of the next year. The
                    // model therefore gets a first-of-month date for each of the next twelve month
                    // names.
                    var d = new DateTime(hoje.Year, hoje.Month, 1).AddMonths(i);
                    proximosMeses.Append($"   - {d.ToString("MMMM", new System.Globalization.CultureInfo("pt-BR"))} = {d:yyyy-MM-dd}\n");
                }
                // Both offsets keep today's day of month. mesHojeMaisUm holds the date twelve
                // months ahead and serves the "em 1 ano"/"em 12 meses" phrases and the JSON
                // example.
                var mesHojeMaisSeis = hoje.AddMonths(6).ToString("yyyy-MM-dd");
                var mesHojeMaisUm = hoje.AddMonths(12).ToString("yyyy-MM-dd");

                // In this interpolated verbatim string, doubled braces become literal JSON braces
                // and doubled quotes become single quotes, so the model sees valid JSON examples.
                var prompt = $@"Você extrai uma META DE POUPANÇA de uma frase em português brasileiro (objetivo de juntar/guardar dinheiro).

FRASE DO USUÁRIO:
{question}

DATA ATUAL: {hojeStr}

INSTRUÇÕES:
1. É uma meta de juntar/guardar/poupar/acumular um valor? Se NÃO for (ex.: lançamento, pergunta de gasto passado), retorne {{""isGoalQuestion"": false}}.
2. ""nome"": objetivo curto (""viagem"", ""reserva de emergência"", ""carro"", ""entrada do apê""). Se não disser, use ""minha meta"".
3. ""valorAlvo"": valor total a juntar. Converta por extenso: ""quinze mil"" = 15000.
4. ""dataMeta"": prazo. Use as referências:
{proximosMeses}   ""em 6 meses"" = {mesHojeMaisSeis} ; ""em 1 ano""/""em 12 meses"" = {mesHojeMaisUm}.
   Se não houver prazo, use null.

RESPONDA APENAS JSON VÁLIDO (sem markdown):
{{ ""isGoalQuestion"": true, ""nome"": ""viagem"", ""valorAlvo"": 15000.00, ""dataMeta"": ""{mesHojeMaisUm}"" }}

EXEMPLOS:
- ""quero juntar 15 mil até dezembro"" → nome ""minha meta"", valorAlvo 15000, dataMeta = dezembro
- ""guardar 5000 pra uma viagem em 6 meses"" → nome ""viagem"", valorAlvo 5000, dataMeta = {mesHojeMaisSeis}
- ""criar uma reserva de emergência de 10 mil"" → nome ""reserva de emergência"", valorAlvo 10000, dataMeta null
- ""quanto gastei com mercado?"" → {{""isGoalQuestion"": false}}";

                // Usage is recorded by the call itself, so calls that return malformed JSON are
                // still costed.
                var resposta = await service.ResponderAsync(userId, "GoalParser", prompt, null, 0.1, 800);
                // The reply text may be wrapped in a markdown fence despite the instruction, so it
                // is unwrapped before parsing.
                var cleanJson = CleanJson(resposta.Texto);

                GoalParseRaw? parsed = null;
                try
                {
                    // Case-insensitive matching lets camelCase keys like "valorAlvo" fill the
                    // PascalCase properties. A dataMeta string that does not parse as a date
                    // throws JsonException, which leaves parsed null.
                    parsed = JsonSerializer.Deserialize<GoalParseRaw>(cleanJson,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (JsonException)
                {
                    // Logs at most the first 400 characters of the bad reply, then falls through
                    // to the rejection below.
                    logger.LogWarning("[AI_GOAL_PARSER] JSON malformado: {T}",
                        cleanJson.Length > 400 ? cleanJson[..400] : cleanJson);
                }

                // Malformed JSON, a "not a goal" answer, and a missing, zero or negative amount
                // all get the same hint message. A goal therefore always carries a positive
                // ValorAlvo.
                if (parsed == null || !parsed.IsGoalQuestion || parsed.ValorAlvo == null || parsed.ValorAlvo <= 0)
                    return new GoalParseDTO { IsGoalQuestion = false, FallbackMessage = "Não entendi a meta. Tente algo como: \"quero juntar R$ 10 mil até dezembro\"." };

                return new GoalParseDTO
                {
                    IsGoalQuestion = true,
                    Nome         = string.IsNullOrWhiteSpace(parsed.Nome) ? "minha meta" : parsed.Nome,
                    ValorAlvo    = parsed.ValorAlvo.Value,
                    DataMeta     = parsed.DataMeta
                };
            }
            catch (Exception ex)
            {
                // Any other failure, including the model call itself, also becomes a non-goal
                // result, with the exception text in the message.
                logger.LogError(ex, "[AI_GOAL_PARSER] Error");
                return new GoalParseDTO { IsGoalQuestion = false, FallbackMessage = $"Erro ao interpretar a meta: {ex.Message}" };
            }
        }

        /// <summary>
        /// Narrativa do consultor. Recebe o resultado já calculado
        /// deterministicamente e devolve 3-5 frases no tom "consultor que
        /// negocia". O backend injeta os números EXATOS no prompt pro modelo
        /// não inventar valores.
        ///
        /// Best-effort: se a chamada ao modelo falha, fica com a narrativa
        /// fallback determinística (<see cref="BuildFallback"/>) — nunca
        /// quebra o fluxo de chat.
        /// </summary>
        public static async Task NarrateNegotiationAsync(
            this AiAssistantService service,
            AlvaVanContext context,
            ILogger logger,
            short userId,
            string question,
            GoalNegotiationResultDTO result)
        {
            try
            {
                // The pt-BR culture makes "C2" produce the "R$ 1.234,56" format that the prompt
                // tells the model to copy.
                var pt = new System.Globalization.CultureInfo("pt-BR");
                // With no suggested cuts, a fixed placeholder line goes in, so the prompt never
                // has an empty list.
                var cortesBlock = result.Cortes.Count > 0
                    ? string.Join("\n", result.Cortes.Select(c =>
                        $"  - {c.CategoriaNome}: cortar {c.CorteSugerido.ToString("C2", pt)}/mês " +
                        $"(gasta ~{c.GastoMedioMensal.ToString("C2", pt)}/mês)"))
                    : "  (nenhum corte necessário)";

                // The yes/no answer on whether the cuts fall short of the gap is worked out here
                // and handed to the model, so the model does not compare the amounts itself.
                var narrativaPrompt = $@"Você é o consultor financeiro do MoneyGenie ajudando a planejar uma meta. O usuário disse: ""{question}""

Dados JÁ CALCULADOS (use EXATAMENTE, não recalcule):
- Meta: {result.Nome}, alvo {result.ValorAlvo.ToString("C2", pt)} em {result.MesesRestantes} meses
- Aporte mensal necessário: {result.AporteMensalNecessario.ToString("C2", pt)}
- Sobra mensal disponível hoje (média 3 meses): {result.SobraMensalDisponivel.ToString("C2", pt)}
- Gap (quanto falta por mês): {result.Gap.ToString("C2", pt)}
- Viável sem cortes? {(result.MetaViavelSemCortes ? "sim" : "não")}
- Cortes sugeridos:
{cortesBlock}
- Total que os cortes liberam: {result.TotalCortesSugeridos.ToString("C2", pt)}

Escreva 3 a 5 frases em PT-BR, tom de consultor que negocia (direto e prático). Se viável sem cortes, parabenize e diga o aporte. Se precisa cortar, explique o gap e proponha os cortes listados. Se os cortes não cobrem o gap ({(result.TotalCortesSugeridos < result.Gap ? "É O CASO" : "não é o caso")}), seja honesto que ainda falta e sugira esticar o prazo. USE EXATAMENTE os números (formato R$ 1.234,56). Negrito ** permitido; sem cabeçalho markdown.";

                var resposta = await service.ResponderAsync(userId, "GoalNarrator", narrativaPrompt, null, 0.4, 1000);
                result.ModelUsed = resposta.Modelo;
                // A blank reply leaves any existing Narrativa untouched, so the check below can
                // still fill in the fallback.
                if (!string.IsNullOrWhiteSpace(resposta.Texto)) result.Narrativa = resposta.Texto;
                // Acumula os tokens no resultado pra transparência
                result.InputTokens += resposta.Entrada;
                // The counts are added rather than assigned, so they build on whatever totals
                // result already carries.
                result.OutputTokens += resposta.Saida;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[AI_GOAL_NARRATOR] Error — fallback");
            }

            // Runs after both success and failure. It fills the narrative only when nothing usable
            // is set, whether from an exception or from an empty reply.
            if (string.IsNullOrWhiteSpace(result.Narrativa))
                result.Narrativa = BuildFallback(result);
        }

        /// <summary>Narrativa determinística — nunca falha, serve de fallback.</summary>
        private static string BuildFallback(GoalNegotiationResultDTO r)
        {
            var pt = new System.Globalization.CultureInfo("pt-BR");
            // When the goal fits without cuts, the message just compares the required monthly
            // amount with the average surplus.
            if (r.MetaViavelSemCortes)
            {
                return $"Dá pra fazer! Pra juntar {r.ValorAlvo.ToString("C2", pt)} em {r.MesesRestantes} meses " +
                       $"você precisa guardar {r.AporteMensalNecessario.ToString("C2", pt)}/mês, e sua sobra média é " +
                       $"{r.SobraMensalDisponivel.ToString("C2", pt)}/mês — cabe sem cortar nada. " +
                       $"Se topar, crio a meta e a transferência automática.";
            }
            else
            {
                // cortesText stays null when no cuts exist. That null then chooses both the "no
                // obvious cuts" sentence and an empty closing sentence.
                var cortesText = r.Cortes.Count > 0
                    ? string.Join("; ", r.Cortes.Select(c =>
                        $"{c.CategoriaNome} −{c.CorteSugerido.ToString("C2", pt)}"))
                    : null;
                var sufCortes = cortesText != null
                    ? $" Sugiro cortar: {cortesText} (libera {r.TotalCortesSugeridos.ToString("C2", pt)}/mês)."
                    : " Não achei cortes óbvios em categorias supérfluas; talvez valha esticar o prazo ou rever gastos fixos.";
                // Example: with a gap of R$ 300,00 and cuts totalling R$ 250,00, fechaConta is
                // false and the text suggests extending the deadline. Cuts totalling R$ 300,00 or
                // more close the gap.
                var fechaConta = r.TotalCortesSugeridos >= r.Gap;
                var sufFinal = cortesText == null
                    ? ""
                    : fechaConta
                        ? " Isso fecha a conta. Aceita que eu já organizo?"
                        : " Ainda não fecha tudo — considere esticar o prazo. Quer aplicar o que dá?";

                return $"Pra juntar {r.ValorAlvo.ToString("C2", pt)} em {r.MesesRestantes} meses você precisa de " +
                       $"{r.AporteMensalNecessario.ToString("C2", pt)}/mês, mas sua sobra é " +
                       $"{r.SobraMensalDisponivel.ToString("C2", pt)}/mês — faltam " +
                       $"{r.Gap.ToString("C2", pt)}.{sufCortes}{sufFinal}";
            }
        }

        /// <summary>
        /// Removes a leading ```json or ``` fence and a trailing ``` fence. After a ```json prefix
        /// is removed, the next line does not fire because the text then starts with a newline.
        /// </summary>
        private static string CleanJson(string t)
        {
            t = t.Trim();
            if (t.StartsWith("```json")) t = t.Substring(7);
            if (t.StartsWith("```")) t = t.Substring(3);
            if (t.EndsWith("```")) t = t.Substring(0, t.Length - 3);
            return t.Trim();
        }

        /// <summary>
        /// Has the same shape as the model's JSON. Nullable members stay null when a key is absent,
        /// and a missing isGoalQuestion reads as false, which ParseGoalAsync rejects.
        /// </summary>
        private class GoalParseRaw
        {
            public bool IsGoalQuestion { get; set; }
            public string? Nome { get; set; }
            public decimal? ValorAlvo { get; set; }
            public DateTime? DataMeta { get; set; }
        }
    }
}
