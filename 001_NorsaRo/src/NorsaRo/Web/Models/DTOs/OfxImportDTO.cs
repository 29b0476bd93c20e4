/*
 * Summary of one OFX import for a user and account: file name, import time, transaction total and
 * reconciled count. With no computed members, a pending count must be derived by the reader; 40
 * total and 25 reconciled leave 15.
 */
namespace NorsaRo.Web.Models.DTOs;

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
