/*
 * Exposes four general-purpose MCP tools: an overall financial snapshot, a transaction search,
 * account balances and a monthly summary. Each method first gets the user id from
 * IMcpCallerContext, which throws when the request has no valid user claim. It then calls one
 * IAiAssistantService method with that id and its own arguments and returns the result serialized
 * as indented JSON.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using NorsaRo.API.Services;
using System.Text.Json;

namespace NorsaRo.API.Mcp.Tools
{
    [McpServerToolType]
    public class FinancialOverviewTools
    {
        /// <summary>
        /// Reused by every tool here; WriteIndented makes the JSON returned to the client
        /// multi-line.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOpts = new() { WriteIndented = true };

        [McpServerTool(Name = "get_financial_overview")]
        [Description("Obtém visão geral financeira do usuário: saldo total, receitas e despesas do mês, top categorias de gastos, metas ativas e transações recentes. Use quando o usuário perguntar 'como estão minhas finanças', 'resumo geral', etc.")]
        public static async Task<string> GetFinancialOverview(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador)
        {
            // Unlike the other tools in this class, this one calls BuildUserContextAsync and
            // serializes the user context object it returns.
            var result = await assistantService.BuildUserContextAsync(chamador.UsuarioId);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "search_transactions")]
        [Description("Busca transações financeiras por descrição, categoria ou período. Use para encontrar gastos específicos como 'uber', 'mercado', 'ifood', 'pedágio', etc.")]
        public static async Task<string> SearchTransactions(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Texto para buscar na descrição (ex: 'pedágio', 'uber')")] string? description = null,
            [Description("Nome da categoria para filtrar (ex: 'Alimentação', 'Transporte')")] string? category = null,
            [Description("Quantos meses atrás buscar (padrão: 1)")] int months_back = 1,
            [Description("Número máximo de resultados (padrão: 20, máximo: 50)")] int limit = 20)
        {
            // Both filters are null when omitted. All four arguments are passed on exactly as the
            // client sent them, with months_back 1 and limit 20 when left out.
            var result = await assistantService.SearchTransactionsAsync(chamador.UsuarioId, description, category, months_back, limit);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "get_account_balances")]
        [Description("Lista todas as contas bancárias e cartões de crédito com saldos atuais, banco e tipo. Use quando perguntarem sobre saldos, 'quanto tenho na conta', distribuição entre contas, etc.")]
        public static async Task<string> GetAccountBalances(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador)
        {
            // There is no argument besides the caller, so the request depends only on the user id.
            var result = await assistantService.GetAccountBalancesAsync(chamador.UsuarioId);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }

        [McpServerTool(Name = "get_monthly_summary")]
        [Description("Resumo financeiro mensal: total de receitas, despesas e saldo resultante. Use para 'quanto gastei este mês', 'receitas vs despesas', 'saldo do mês', etc.")]
        public static async Task<string> GetMonthlySummary(
            IAiAssistantService assistantService,
            IMcpCallerContext chamador,
            [Description("Qual mês analisar (0 = mês atual, 1 = mês passado, 2 = dois meses atrás)")] int months_back = 0)
        {
            // months_back counts back from the current month: per the parameter description, 0 is
            // this month and 2 is two months ago.
            var result = await assistantService.GetMonthlySummaryAsync(chamador.UsuarioId, months_back);
            return JsonSerializer.Serialize(result, _jsonOpts);
        }
    }
}
