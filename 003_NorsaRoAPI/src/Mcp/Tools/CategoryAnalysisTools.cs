/*
 * Exposes four MCP tools about categories, credit cards, recurring expenses and upcoming bills,
 * each a thin wrapper. A tool resolves the caller's user id through IMcpCallerContext, forwards
 * its arguments unchanged to the matching IAiAssistantService method and serializes whatever comes
 * back as indented JSON. The defaults on the optional parameters are the values used when a client
 * leaves an argument out.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using NorsaRo.API.Services;

namespace NorsaRo.API.Mcp.Tools
{
    [McpServerToolType]
    public class CategoryAnalysisTools
    {
        /// <summary>
        /// Shared across the class's tools so serializer metadata is built once.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new() { WriteIndented = true };

        [McpServerTool(Name = "get_category_summary")]
        [Description("Resumo de gastos agrupados por categoria, ordenados do maior para o menor. Use quando perguntarem 'maiores gastos', 'onde gastei mais', 'categorias com mais despesas', etc.")]
        public static async Task<string> GetCategorySummary(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Quantos meses atrás analisar (padrão: 1)")] int months_back = 1,
            [Description("Número máximo de categorias a retornar (padrão: 10)")] int limit = 10)
        {
            // With the defaults this asks for at most 10 categories covering one month back; both
            // numbers reach the service without any range check here.
            var result = await assistantService.GetCategorySummaryAsync(chamador.UsuarioId, months_back, limit);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "get_credit_card_summary")]
        [Description("Resumo dos cartões de crédito: nome, banco, saldo atual. Use quando perguntarem sobre 'cartões', 'limite', 'fatura', etc.")]
        public static async Task<string> GetCreditCardSummary(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador)
        {
            // This tool and the next take no argument besides the caller, so the request they make
            // depends only on the user id.
            var result = await assistantService.GetCreditCardSummaryAsync(chamador.UsuarioId);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "get_recurring_expenses")]
        [Description("Lista todas as despesas fixas/recorrentes do usuário com valores e datas. Use quando perguntarem 'despesas fixas', 'gastos recorrentes', 'contas mensais', etc.")]
        public static async Task<string> GetRecurringExpenses(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador)
        {
            var result = await assistantService.GetRecurringExpensesAsync(chamador.UsuarioId);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "get_upcoming_bills")]
        [Description("Lista despesas fixas e faturas que vencem nos próximos dias. Use quando perguntarem 'o que vence', 'próximas contas', 'despesas da semana', etc.")]
        public static async Task<string> GetUpcomingBills(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Quantos dias à frente buscar (padrão: 7)")] int days_ahead = 7)
        {
            // days_ahead defaults to 7 and is not checked here, so a zero or negative value
            // reaches the service as sent.
            var result = await assistantService.GetUpcomingBillsAsync(chamador.UsuarioId, days_ahead);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }
    }
}
