using System.ComponentModel.DataAnnotations;

namespace NorsaRo.API.DTOs
{
    /// <summary>Request para descartar uma sugestão de transferência no dashboard</summary>
    public class DismissTransferSuggestionRequest
    {
        /// <summary>
        /// A transfer pair is identified by both legs, the debit and the credit transaction.
        /// </summary>
        public long DebitTransactionId { get; set; }
        public long CreditTransactionId { get; set; }
    }
}
