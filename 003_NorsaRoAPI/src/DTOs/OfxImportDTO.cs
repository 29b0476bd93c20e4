/*
 * Carries one OFX import for listing: the owning user and account, the file name and import date,
 * and counts of total and reconciled transactions.
 */
namespace NorsaRo.API.DTOs
{
    public class OfxImportDTO
    {
        public int OfxImportId { get; set; }
        public short UsuarioId { get; set; }
        public short ContaId { get; set; }
        public string ContaNome { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public DateTime ImportDate { get; set; }
        public int TotalTransactions { get; set; }
        public int ReconciledCount { get; set; }
    }
}
