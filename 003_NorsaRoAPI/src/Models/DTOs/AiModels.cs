using System.Text.Json;

namespace NorsaRo.API.Models.DTOs
{
    /// <summary>
    /// Request do assistente: pergunta + contexto da tela que o app envia junto.
    ///
    /// <para>ScreenPath/CurrentScreen = "onde o usuário está". ScreenFacts = JSON compacto
    /// com os dados carregados do que ele está vendo. Esses campos são opcionais.</para>
    /// </summary>
    public class AiAssistantRequestDTO
    {
        public string? Question { get; set; }
        /// <summary>
        /// Both this and Platform are optional, just like the screen fields.
        /// </summary>
        public string? ModelPreference { get; set; }
        /// <summary>Onde o usuário está agora. Opcional.</summary>
        public string? CurrentScreen { get; set; }
        public string? Platform { get; set; }
        /// <summary>Caminho da tela atual. Opcional.</summary>
        public string? ScreenPath { get; set; }
        /// <summary>JSON compacto com os dados carregados na tela. Opcional.</summary>
        public string? ScreenFacts { get; set; }
    }

    /// <summary>
    /// Contexto financeiro do usuário enviado do frontend para a IA
    /// </summary>
    public class UserFinancialContextDTO
    {
        // NorsaRo totals
        public decimal TotalBalance { get; set; }
        /// <summary>
        /// Month totals use the same currency as TotalBalance.
        /// </summary>
        public decimal MonthIncome { get; set; }
        public decimal MonthExpenses { get; set; }
        public int TotalTransactions { get; set; }
        public int ActiveAccounts { get; set; }

        // Plans
        public int ActivePlans { get; set; }
        public decimal TopExpenseAmount { get; set; }
        /// <summary>
        /// "N/A" is the text the assistant receives when there is no top expense category.
        /// </summary>
        public string TopExpenseCategory { get; set; } = "N/A";

        // Planned budget (total of planejamentos)
        public decimal PlannedBudgetTotal { get; set; }

        // Goals
        public int ActiveGoals { get; set; }
        public decimal GoalsTotalTarget { get; set; }
        public decimal GoalsTotalSaved { get; set; }
        /// <summary>
        /// Lists are pre-formatted lines and start empty, never null.
        /// </summary>
        public List<string> GoalsSummary { get; set; } = new();

        // Recent transactions
        public List<string> RecentTransactions { get; set; } = new();
    }

    /// <summary>
    /// Configuração do provider de IA (chave API nunca é retornada)
    /// </summary>
    public class AiConfigDTO
    {
        /// <summary>
        /// Only the provider name goes out; the API key has no field here.
        /// </summary>
        public string? Provider { get; set; }
    }

    /// <summary>
    /// Function call provided by the AI
    /// </summary>
    public class AiFunctionCall
    {
        /// <summary>
        /// Null-forgiving default: code that builds the call must always set Name.
        /// </summary>
        public string Name { get; set; } = null!;
        /// <summary>
        /// Values stay as object? because the argument types differ from function to function.
        /// </summary>
        public Dictionary<string, object?> Arguments { get; set; } = new();
    }

    /// <summary>
    /// Result after the API executed a queried function
    /// </summary>
    public class AiFunctionResult
    {
        public string FunctionName { get; set; } = null!;
        /// <summary>
        /// Null when the function produced no value.
        /// </summary>
        public object? Result { get; set; }
    }

    public class TransactionSearchParams
    {
        public string? Description { get; set; }
        public string? Category { get; set; }
        /// <summary>
        /// Defaults when the model omits them: one month back and at most 20 rows.
        /// </summary>
        public int MonthsBack { get; set; } = 1;
        public int Limit { get; set; } = 20;
    }
}
