/*
 * Declares the per-user assistant contract. Every method takes the short user id first. Parse
 * methods turn text or an image into a typed DTO. Narrate methods take the original question with
 * a result DTO built elsewhere. The rest query the user's data and return summaries or lists.
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services
{
    public interface IAiAssistantService
    {
        /// <summary>
        /// Only the user id and question are required; the model preference, platform and the three
        /// screen parameters all default to null.
        /// </summary>
        Task<AiAssistantResponseDTO> AskQuestionAsync(short userId, string question, string? modelPreference = null, string? platform = null, string? currentScreen = null, string? screenPath = null, string? screenFacts = null);
        Task<ExpenseCommandDTO> ParseExpenseCommandAsync(short userId, string command);
        /// <summary>
        /// The receipt image is passed as a base64 string with its MIME type and an observation
        /// text.
        /// </summary>
        Task<ExpenseCommandDTO> ParseReceiptImageAsync(short userId, string imagemBase64, string mimeType, string observacao);
        Task<AffordCommandDTO> ParseAffordQuestionAsync(short userId, string question);
        /// <summary>
        /// Returns a bare Task, so the caller gets no value back from this call itself.
        /// </summary>
        Task NarrateAffordResultAsync(short userId, string question, PurchaseSimulationResultDTO result);
        Task<GoalParseDTO> ParseGoalQuestionAsync(short userId, string question);
        Task NarrateGoalNegotiationAsync(short userId, string question, GoalNegotiationResultDTO result);
        Task<UserFinancialContextDTO> BuildUserContextAsync(short userId);
        Task<List<TransactionSearchResult>> SearchTransactionsAsync(short userId, string description, string category, int monthsBack, int limit);
        Task<List<AccountBalanceDetail>> GetAccountBalancesAsync(short userId);
        /// <summary>
        /// Several query methods return object or List&lt;object&gt;, so callers get no
        /// compile-time shape for those results.
        /// </summary>
        Task<object> GetMonthlySummaryAsync(short userId, int monthsBack = 0);
        Task<object> GetPeriodBreakdownAsync(short userId, int monthsBack = 0);
        Task<object> GetInvestmentsSummaryAsync(short userId);
        Task<List<CategorySummaryResult>> GetCategorySummaryAsync(short userId, int monthsBack = 1, int limit = 10);
        Task<List<object>> GetCreditCardSummaryAsync(short userId);
        Task<List<object>> GetRecurringExpensesAsync(short userId);
        Task<List<object>> GetUpcomingBillsAsync(short userId, int daysAhead = 7);
        Task<List<object>> GetBudgetStatusAsync(short userId);
        /// <summary>
        /// With the defaults, period 0 is compared with period 1.
        /// </summary>
        Task<object> ComparePeriodsAsync(short userId, int period1 = 0, int period2 = 1);
        Task<List<object>> GetSpendingTrendsAsync(short userId, int monthsBack = 6, string? category = null);
        Task<List<object>> AnalyzePatternsAsync(short userId, string patternType = "weekday");
        Task<object> PredictFutureBalanceAsync(short userId, int monthsAhead = 3);
        /// <summary>
        /// Sensitivity is a double defaulting to 1.5, and the lookback defaults to three months.
        /// </summary>
        Task<List<object>> DetectAnomaliesAsync(short userId, int monthsBack = 3, double sensitivity = 1.5);
        Task<object> OptimizeBudgetAsync(short userId, decimal? targetSavings = null);
        Task<object> SimulateScenarioAsync(short userId, string scenarioType, decimal amount, string? category = null);
        Task<object> GetFinancialGoalsAsync(short userId, bool includeCompleted = false);
        Task<List<object>> GetInstallmentsProjectionAsync(short userId, int monthsAhead = 12);
        /// <summary>
        /// Takes both the informed and the calculated amounts, the transaction list and a local
        /// reconciliation DTO, and returns an AnaliseAiDTO.
        /// </summary>
        Task<AnaliseAiDTO> AnalyzeFaturaDiscrepancyAsync(short userId, decimal valorInformado, decimal valorCalculado, List<MovimentacaoResponseDTO> transacoes, FaturaReconciliacaoDTO localAnalysis);
    }
}
