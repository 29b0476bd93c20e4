/*
 * Carries one category line of a plan: a planned amount, optional value, total and percentage
 * fields, sync UUIDs for the plan and category, and a deletion flag.
 */
using System;

namespace NorsaRo.API.DTOs;

public class PlanejamentoCategoriaSyncDTO
{
    public short UsuarioId { get; set; }
    public int PlanejamentoId { get; set; }
    /// <summary>
    /// Typed int here, whereas PlanejamentoResultadoMesSyncDTO uses short for its category and plan
    /// ids.
    /// </summary>
    public int CategoriaId { get; set; }
    public decimal PcValorPlanejado { get; set; }
    public decimal? PlanejamentoCategoriaValor { get; set; }
    public decimal? PlanejamentoCategoriaTotalApur { get; set; }
    public short? PlanejamentoCategoriaPercentua { get; set; }
    public bool IsPlanejamentoCategoriaPercent { get; set; }
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? SyncId { get; set; }
    public Guid? PlanejamentoSyncId { get; set; }
    public Guid? CategoriaSyncId { get; set; }
}
