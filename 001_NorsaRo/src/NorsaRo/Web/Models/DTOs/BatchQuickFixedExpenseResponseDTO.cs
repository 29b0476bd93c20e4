/*
 * Result of a batch creation: created and failed counts, error messages and the new record ids.
 */
namespace NorsaRo.Web.Models.DTOs
{
    public class BatchQuickFixedExpenseResponseDTO
    {
        public int TotalCriadas { get; set; }
        public int TotalErros { get; set; }
        public List<string> Erros { get; set; } = new();
        public List<decimal> MovimentacaoIds { get; set; } = new();
    }
}
