/*
 * Exposes two MCP tools: one returns the caller's financial goals and one forwards a free-form
 * question to the assistant service. Both resolve the user id through IMcpCallerContext first,
 * call IAiAssistantService and return its result as indented JSON. The ask tool's description
 * tells clients to use it only when no specific tool fits.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using NorsaRo.API.Services;
using System.Text.Json;

namespace NorsaRo.API.Mcp.Tools
{
    [McpServerToolType]
    public class GoalsAssistantTools
    {
        private static readonly JsonSerializerOptions _jsonOpts = new() { WriteIndented = true };

        [McpServerTool(Name = "get_financial_goals")]
        [Description("Obtém todas as metas financeiras com progresso detalhado, depósitos recentes e projeções. Use quando perguntarem 'metas', 'objetivos financeiros', 'quanto falta guardar', 'progresso da meta', 'quanto preciso economizar por mês', etc.")]
        public static async Task<string> GetFinancialGoals(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Se true, inclui metas já concluídas. Padrão: false (apenas ativas)")] bool include_completed = false)
        {
            // include_completed defaults to false, so completed goals are requested only when the
            // client asks for them.
            var result = await assistantService.GetFinancialGoalsAsync(chamador.UsuarioId, include_completed);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "ask_ai_assistant")]
        [Description("Faz uma pergunta livre ao assistente financeiro IA do NorsaRo. O assistente tem acesso ao contexto financeiro completo do usuário e pode fornecer análises personalizadas, dicas e insights. Use APENAS quando nenhuma das outras ferramentas específicas for adequada para a pergunta.")]
        public static async Task<string> AskAiAssistant(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Pergunta em linguagem natural (em português)")] string question,
            [Description("Modelo preferido: GEMINI_FLASH (padrão), GEMINI_PRO, OPENAI_MINI, LOCAL")] string? model_preference = null)
        {
            // question has no default, so a client must supply it. model_preference stays null
            // when omitted and is passed through unchanged.
            var result = await assistantService.AskQuestionAsync(chamador.UsuarioId, question, model_preference);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }
    }
}
