/*
 * Holds one reference rate for an indexer and a TaxaMesAno; TaxaAnual is required, while the
 * monthly and daily figures are nullable.
 */
namespace NorsaRo.Web.Models.DTOs;

public class InvestimentoTaxaReferenciaDTO
{
    public int TaxaId { get; set; }
    /// <summary>
    /// Initialized with null!, so it is null on a new instance until assigned, despite the
    /// non-nullable type.
    /// </summary>
    public string TaxaIndexador { get; set; } = null!;
    public int TaxaMesAno { get; set; }
    public decimal TaxaAnual { get; set; }
    public decimal? TaxaMensal { get; set; }
    public decimal? TaxaDiaria { get; set; }
    public DateTime DataAtualizacao { get; set; }
}
