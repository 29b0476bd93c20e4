/*
 * Carries one card account's figures for its current invoice month: totals computed by the app,
 * optional Pluggy balance and limit data, and boolean flags describing the data's state. The
 * nullable members let the balance, limit and date values be absent independently of the app
 * totals.
 */
namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// DTO para retornar insights do cartão.
    /// </summary>
    public class CartaoInsightDTO
    {
        public short ContaId { get; set; }
        public int MesAnoFaturaCorrente { get; set; }
        
        public decimal ValorAppFaturaCorrente { get; set; }
        
        public decimal ValorAppDividaTotal { get; set; }
        
        /// <summary>
        /// Nullable, and paired with PluggyBalanceUpdatedAt, so a missing balance can be told apart
        /// from a zero balance.
        /// </summary>
        public decimal? PluggyBalance { get; set; }
        
        public DateTime? PluggyBalanceUpdatedAt { get; set; }
        
        public decimal? Diferenca { get; set; }
        
        public bool SnapshotIndisponivel { get; set; }
        
        public decimal? CreditLimit { get; set; }
        public decimal? AvailableLimit { get; set; }
        public decimal? UsedLimit { get; set; }
        public decimal? MinimumPayment { get; set; }
        public DateTime? CloseDate { get; set; }
        public DateTime? DueDate { get; set; }
        
        // Flags
        public bool HasPluggy { get; set; }
        public bool IsStale { get; set; }
        public bool MissingFechamento { get; set; }
        public bool MissingVencimento { get; set; }
        public bool IsPremium { get; set; }
    }
}
