/*
 * Exposes four analysis queries as MCP tools. Each static method receives the assistant service
 * and the caller context as injected parameters and takes the user id from the caller. It passes
 * its own arguments to the matching IAiAssistantService method and returns the result as indented
 * JSON text. The Description texts are what an MCP client reads to choose a tool and fill its
 * arguments. Reading chamador.UsuarioId throws AuthenticationException when the request has no
 * valid user claim, so no service call is made for such a caller.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using NorsaRo.API.Services;

namespace NorsaRo.API.Mcp.Tools
{
    [McpServerToolType]
    public class AdvancedAnalysisTools
    {
        /// <summary>
        /// One options instance is shared by all tools in the class. Reusing it lets
        /// System.Text.Json cache type metadata instead of rebuilding it per call.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new() { WriteIndented = true };

        [McpServerTool(Name = "get_budget_status")]
        [Description("Status dos orçamentos/planejamentos: valor planejado vs realizado, % utilizado. Use quando perguntarem 'estou dentro do orçamento', 'como está meu planejamento', etc.")]
        public static async Task<string> GetBudgetStatus(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador)
        {
            var result = await assistantService.GetBudgetStatusAsync(chamador.UsuarioId);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "compare_periods")]
        [Description("Compara receitas e despesas entre dois períodos (meses). Use quando perguntarem 'comparar meses', 'gastei mais que', 'diferença entre meses', etc.")]
        public static async Task<string> ComparePeriods(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Primeiro período (0 = mês atual, 1 = mês passado)")] int period1_months_back = 0,
            [Description("Segundo período para comparar")] int period2_months_back = 1)
        {
            // Both offsets count whole months back from the current one, so per the parameter
            // descriptions the defaults compare this month (0) with last month (1).
            var result = await assistantService.ComparePeriodsAsync(chamador.UsuarioId, period1_months_back, period2_months_back);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "get_spending_trends")]
        [Description("Tendências de gastos por categoria ao longo do tempo, incluindo médias e variações. Use quando perguntarem 'tendência', 'média de gastos', 'padrão de consumo', etc.")]
        public static async Task<string> GetSpendingTrends(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Quantos meses analisar (padrão: 6)")] int months_back = 6,
            [Description("Categoria específica para analisar (opcional)")] string? category = null)
        {
            var result = await assistantService.GetSpendingTrendsAsync(chamador.UsuarioId, months_back, category);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "analyze_patterns")]
        [Description("Analisa padrões de consumo: dia da semana ou sazonalidade mensal. Use quando perguntarem 'quando gasto mais', 'dia da semana', 'padrão de consumo', etc.")]
        public static async Task<string> AnalyzePatterns(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Tipo de padrão: 'weekday' (dia da semana) ou 'monthly' (sazonalidade mensal)")] string pattern_type = "weekday")
        {
            // pattern_type is passed through as given; its description names "weekday" and
            // "monthly" as the expected values, with "weekday" used when the argument is left out.
            var result = await assistantService.AnalyzePatternsAsync(chamador.UsuarioId, pattern_type);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }
    }
}
