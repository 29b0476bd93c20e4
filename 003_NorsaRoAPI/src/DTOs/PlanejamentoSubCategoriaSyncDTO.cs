/*
 * Carries one subcategory line of a plan: a planned amount, optional numeric and notification
 * settings, and sync UUIDs linking it to its plan, category and subcategory.
 */
using System;

namespace NorsaRo.API.DTOs;

public class PlanejamentoSubCategoriaSyncDTO
{
    public short UsuarioId { get; set; }
    public int PlanejamentoId { get; set; }
    public int CategoriaId { get; set; }
    public int SubcategoriaId { get; set; }
    public decimal PscValorPlanejado { get; set; }
    public decimal? PlanejamentoSubCategoriaMetaGa { get; set; }
    /// <summary>
    /// A nullable bool, so a payload can leave this unset instead of sending true or false.
    /// </summary>
    public bool? PlanejamentoSubCategoriaNotifi { get; set; }
    public short? PlanejamentoSubCategoriaGastoV { get; set; }
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? SyncId { get; set; }
    public Guid? PlanejamentoSyncId { get; set; }
    public Guid? CategoriaSyncId { get; set; }
    public Guid? SubCategoriaSyncId { get; set; }
}
