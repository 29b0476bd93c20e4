namespace NorsaRo.API.DTOs
{
    /// <summary>
    /// Uma transação como a API do Pluggy a devolve em GET /transactions (página em
    /// <see cref="PluggyTransactionListResponseDTO.Results"/>).
    /// </summary>
    public class PluggyTransactionResponseDTO
    {
        public string Id { get; set; } = "";
        public DateTime Date { get; set; }
        public string? Description { get; set; }
        public string? DescriptionRaw { get; set; }
        public decimal Amount { get; set; }
        /// <summary>DEBIT ou CREDIT.</summary>
        public string? Type { get; set; }
        public string? CategoryId { get; set; }
        public string? Category { get; set; }
        public PluggyMerchantDTO? Merchant { get; set; }
        public PluggyPaymentDataDTO? PaymentData { get; set; }
    }

    /// <summary>Mapeamento conta Pluggy ↔ conta local no painel administrativo do Open Finance.</summary>
    public class AdminOfMappingDTO
    {
        public int PluggyAccountMappingId { get; set; }
        public int PluggyConnectionId { get; set; }
        public string ConnectorName { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string AccountType { get; set; } = "";
        public string AccountSubtype { get; set; } = "";
        public string? AccountNumberLast4 { get; set; }
        public decimal? PluggyBalance { get; set; }
        public short? ContaId { get; set; }
        public string? ContaDes { get; set; }
        public List<string> Issues { get; set; } = new();
        public string? BloqueioTexto { get; set; }
    }

    /// <summary>Resultado de um passo do heal administrativo (OK, SKIPPED, DRY_RUN ou ERROR).</summary>
    public class AdminHealStepResultDTO
    {
        public string Step { get; set; } = "";
        public string Target { get; set; } = "";
        public string Status { get; set; } = "";
        public string? Detail { get; set; }
    }
}
