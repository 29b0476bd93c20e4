/*
 * Holds one row of a progressive table for an AnoVigencia: its range bounds, order, Aliquota and
 * ParcelaDeduzir, all plain settable values.
 */
namespace NorsaRo.Web.Models.DTOs;

public class IRPFTabelaProgressivaDTO
{
    public int FaixaId { get; set; }
    public int AnoVigencia { get; set; }
    public int FaixaOrdem { get; set; }
    public decimal LimiteInferior { get; set; }
    public decimal LimiteSuperior { get; set; }
    public decimal Aliquota { get; set; }
    public decimal ParcelaDeduzir { get; set; }
}
