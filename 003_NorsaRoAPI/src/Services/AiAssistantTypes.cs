namespace NorsaRo.API.Models.DTOs
{
    /// <summary>Resposta do assistente: o texto e o custo da chamada ao modelo.</summary>
    public class AiAssistantResponseDTO
    {
        public string Answer { get; set; } = string.Empty;
        public string? ModelUsed { get; set; }
        public int InputTokens { get; set; }
        public int OutputTokens { get; set; }
        public decimal EstimatedCost { get; set; }
    }
}

namespace NorsaRo.API.Services
{
    /// <summary>Lançamento encontrado por <see cref="IAiAssistantService.SearchTransactionsAsync"/>.</summary>
    public class TransactionSearchResult
    {
        public DateTime Date { get; set; }
        public string Description { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string? Category { get; set; }
        public string? Subcategory { get; set; }
        public string? Account { get; set; }
    }

    /// <summary>Saldo de uma conta ou cartão do usuário.</summary>
    public class AccountBalanceDetail
    {
        public short AccountId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string? Bank { get; set; }
        public decimal Balance { get; set; }
    }

    /// <summary>Total de uma categoria no período.</summary>
    public class CategorySummaryResult
    {
        public string Category { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public int Count { get; set; }
        public decimal Percentage { get; set; }
    }
}
