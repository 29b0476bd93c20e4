/*
 * Exposes five forward-looking MCP tools: balance forecast, anomaly detection, budget
 * optimization, scenario simulation and installment projection. Each one reads the caller's user
 * id from IMcpCallerContext, which throws AuthenticationException when the request carries no
 * valid user claim. It hands that id plus its own arguments unchanged to one IAiAssistantService
 * method and serializes the result as indented JSON. None of these methods checks or clamps its
 * arguments, so the accepted ranges are whatever the service takes.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using NorsaRo.API.Services;
using System.Text.Json;

namespace NorsaRo.API.Mcp.Tools
{
    [McpServerToolType]
    public class ProjectionTools
    {
        /// <summary>
        /// Shared by all five tools so serializer metadata is not rebuilt on each call.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new() { WriteIndented = true };

        [McpServerTool(Name = "predict_future_balance")]
        [Description("Projeta o saldo futuro baseado em tendências de receitas e despesas dos últimos 6 meses. Use quando perguntarem 'quando vou ficar sem dinheiro', 'projeção de saldo', 'previsão financeira', etc.")]
        public static async Task<string> PredictFutureBalance(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Quantos meses à frente projetar (padrão: 3)")] int months_ahead = 3)
        {
            // months_ahead defaults to 3. The six-month history window named in the tool
            // description is not a parameter of this call.
            var result = await assistantService.PredictFutureBalanceAsync(chamador.UsuarioId, months_ahead);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "detect_anomalies")]
        [Description("Detecta gastos fora do padrão comparado com a média histórica. Use quando perguntarem 'gastos incomuns', 'anomalias', 'o que está diferente', etc.")]
        public static async Task<string> DetectAnomalies(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Quantos meses analisar (padrão: 3)")] int months_back = 3,
            [Description("Sensibilidade da detecção (1.5 = padrão, 2.0 = menos sensível)")] double sensitivity = 1.5)
        {
            // sensitivity defaults to 1.5; per its description, a larger value such as 2.0 makes
            // detection less sensitive.
            var result = await assistantService.DetectAnomaliesAsync(chamador.UsuarioId, months_back, sensitivity);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "optimize_budget")]
        [Description("Sugere otimizações no orçamento identificando categorias com potencial de economia. Use quando perguntarem 'onde posso economizar', 'otimizar orçamento', 'cortar gastos', etc.")]
        public static async Task<string> OptimizeBudget(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Valor alvo de economia mensal em R$ (opcional)")] decimal? target_savings = null)
        {
            // target_savings is nullable, so leaving it out sends null rather than zero to the
            // service.
            var result = await assistantService.OptimizeBudgetAsync(chamador.UsuarioId, target_savings);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "simulate_scenario")]
        [Description("Simula cenários financeiros: 'e se eu cancelar X?', 'e se minha renda aumentar Y%?'. Use para simulações e análises de impacto financeiro.")]
        public static async Task<string> SimulateScenario(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Tipo: 'income_change' (mudança de renda) ou 'expense_reduction' (redução de despesa)")] string scenario_type = "expense_reduction",
            [Description("Valor ou percentual da mudança em R$")] decimal amount = 0,
            [Description("Categoria afetada (opcional)")] string? category = null)
        {
            // With every default the call is an expense_reduction with amount 0 and no category.
            // The amount description calls it either a value or a percentage of the change.
            var result = await assistantService.SimulateScenarioAsync(chamador.UsuarioId, scenario_type, amount, category);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "get_installments_projection")]
        [Description("Projeta todas as parcelas futuras e comprometimento de renda. Use quando perguntarem 'parcelas futuras', 'quanto vou pagar de parcelas', etc.")]
        public static async Task<string> GetInstallmentsProjection(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Quantos meses à frente projetar (padrão: 12)")] int months_ahead = 12)
        {
            // months_ahead defaults to 12, four times the default horizon of
            // predict_future_balance.
            var result = await assistantService.GetInstallmentsProjectionAsync(chamador.UsuarioId, months_ahead);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }
    }
}
