/*
 * Holds one pairing of an income category with a deduction category, each with an optional
 * subcategory, for exchange during synchronization.
 */
using System;

namespace NorsaRo.API.DTOs;

public class CarneLeoDeducaoVinculoSyncDTO
{
    public int VinculoId { get; set; }
    public short UsuarioId { get; set; }
    public short CategoriaReceitaId { get; set; }
    public short? SubcategoriaReceitaId { get; set; }
    public short CategoriaDeducaoId { get; set; }
    public short? SubcategoriaDeducaoId { get; set; }
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? SyncId { get; set; }
    /// <summary>
    /// UUID counterparts of the two category ids, nullable so a payload can omit them.
    /// </summary>
    public Guid? CategoriaReceitaSyncId { get; set; }
    public Guid? CategoriaDeducaoSyncId { get; set; }
}
