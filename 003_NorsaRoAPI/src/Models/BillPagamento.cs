/*
 * Records one provider payment for a user's bill entry. Each row keeps the gross, fee and net
 * amounts, a status with optional detail, and times for payment, refund and chargeback. It points
 * back to its BillUsuario through UsuarioId plus BillId.
 */
using System;

namespace NorsaRo.API.Models;

public class BillPagamento
{
    public int BillPagamentoId { get; set; }
    public short UsuarioId { get; set; }
    public short BillId { get; set; }

    /// <summary>
    /// The null! initializer only silences the nullable warning, so Provider, ProviderPaymentId and
    /// Status must be set before the row is saved.
    /// </summary>
    public string Provider { get; set; } = null!;
    public string ProviderPaymentId { get; set; } = null!;
    public string? ProviderRawType { get; set; }

    public decimal ValorBruto { get; set; }
    public decimal? TaxaProvider { get; set; }
    public decimal? ValorLiquido { get; set; }
    /// <summary>
    /// Defaults to the ISO 4217 code for the Brazilian real.
    /// </summary>
    public string Moeda { get; set; } = "BRL";

    public string Status { get; set; } = null!;
    public string? StatusDetail { get; set; }

    public string? MetodoPagamento { get; set; }
    public DateTime? PagoEm { get; set; }
    public DateTime? ReembolsadoEm { get; set; }
    public decimal? ValorReembolsado { get; set; }
    public DateTime? ChargebackEm { get; set; }

    /// <summary>
    /// Both timestamps are taken in UTC when the object is constructed, not when it is saved.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string? PayloadHash { get; set; }

    public virtual BillUsuario BillUsuario { get; set; } = null!;
}
