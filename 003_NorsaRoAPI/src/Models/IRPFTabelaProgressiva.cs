/*
 * Holds one band of a yearly rate table: decimal lower and upper limits, a rate, an amount to
 * deduct, and sync fields.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace NorsaRo.API.Models;

public class IRPFTabelaProgressiva
{
    public int FaixaId { get; set; }

    public int AnoVigencia { get; set; }

    public int FaixaOrdem { get; set; }

    public decimal LimiteInferior { get; set; }

    public decimal LimiteSuperior { get; set; }

    public decimal Aliquota { get; set; }

    public decimal ParcelaDeduzir { get; set; }

    /// <summary>
    /// A long rather than a DateTime, the same as UpdatedAt in Meta and Movimentacao.
    /// </summary>
    public long UpdatedAt { get; set; }

    public bool IsDeleted { get; set; }

    public Guid? SyncId { get; set; }
}
