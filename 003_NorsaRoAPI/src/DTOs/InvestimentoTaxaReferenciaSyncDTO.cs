using System;

namespace NorsaRo.API.DTOs;

/// <summary>
/// DTO para sincronização de taxas de referência de indexadores (catálogo global).
/// </summary>
public class InvestimentoTaxaReferenciaSyncDTO
{
    public int TaxaId { get; set; }
    public string TaxaIndexador { get; set; } = string.Empty;
    /// <summary>
    /// Integer month-year key, the same style as the other MesAno fields here.
    /// </summary>
    public int TaxaMesAno { get; set; }
    public decimal TaxaAnual { get; set; }
    /// <summary>
    /// Monthly and daily rates are nullable, so only TaxaAnual is sure to be present.
    /// </summary>
    public decimal? TaxaMensal { get; set; }
    public decimal? TaxaDiaria { get; set; }
    public DateTime? DataAtualizacao { get; set; }
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? SyncId { get; set; }
}
