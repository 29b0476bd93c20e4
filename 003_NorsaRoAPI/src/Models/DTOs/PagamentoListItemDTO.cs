/*
 * One payment row for listing: who paid, for which plan and provider, the gross, fee and net
 * amounts, the status, and refund or chargeback times.
 */
namespace NorsaRo.API.Models.DTOs;

public class PagamentoListItemDTO
{
    public int BillPagamentoId { get; set; }
    public short UsuarioId { get; set; }
    public string? UsuarioNome { get; set; }
    public string? UsuarioEmail { get; set; }
    public short BillId { get; set; }
    public string? BillNombre { get; set; }
    /// <summary>
    /// Provider and Status are non-nullable but start as null, so whoever builds the row must
    /// assign them.
    /// </summary>
    public string Provider { get; set; } = null!;
    public string? ProviderPaymentId { get; set; }
    public string? ProviderRawType { get; set; }
    public decimal ValorBruto { get; set; }
    public decimal? TaxaProvider { get; set; }
    public decimal? ValorLiquido { get; set; }
    /// <summary>
    /// Currency defaults to BRL when not set.
    /// </summary>
    public string Moeda { get; set; } = "BRL";
    public string Status { get; set; } = null!;
    public string? StatusDetail { get; set; }
    public string? MetodoPagamento { get; set; }
    public DateTime? PagoEm { get; set; }
    public DateTime? ReembolsadoEm { get; set; }
    public decimal? ValorReembolsado { get; set; }
    public DateTime? ChargebackEm { get; set; }
    public DateTime CreatedAt { get; set; }
}
