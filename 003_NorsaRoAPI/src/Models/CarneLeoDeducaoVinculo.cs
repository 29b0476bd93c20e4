using NorsaRo.API.Services.Json;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Models;

/// <summary>
/// Vinculo entre uma receita PF e uma categoria de deducao permitida.
/// Cada vinculo deve respeitar os grupos legais da categoria de destino,
/// validado na app pelo DeducaoLegalService antes do save.
/// </summary>
public class CarneLeoDeducaoVinculo
{
    /// <summary>
    /// Links are per user; the income and deduction subcategories are optional.
    /// </summary>
    public int VinculoId { get; set; }
    public short UsuarioId { get; set; }
    public short CategoriaReceitaId { get; set; }
    public short? SubcategoriaReceitaId { get; set; }
    public short CategoriaDeducaoId { get; set; }
    public short? SubcategoriaDeducaoId { get; set; }

    /// <summary>
    /// Epoch timestamp and soft-delete flag used for sync, as in the other synced models.
    /// </summary>
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? SyncId { get; set; }

    public virtual Usuario Usuario { get; set; } = null!;
}
