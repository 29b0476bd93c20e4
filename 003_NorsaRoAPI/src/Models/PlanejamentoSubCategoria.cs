/*
 * Subcategory row under a PlanejamentoCategoria, carrying user, plan, category and subcategory
 * ids. It adds an optional decimal, nullable bool and short fields, and sync fields.
 */
using System;

namespace NorsaRo.API.Models;

public class PlanejamentoSubCategoria
{
    public short UsuarioId { get; set; }

    public short PlanejamentoId { get; set; }

    public short CategoriaId { get; set; }

    public short SubcategoriaId { get; set; }

    public decimal? PlanejamentoSubCategoriaMetaGa { get; set; }

    public bool? PlanejamentoSubCategoriaNotifi { get; set; }

    public short? PlanejamentoSubCategoriaGastoV { get; set; }

    public Guid? SyncId { get; set; }

    public long UpdatedAt { get; set; }

    public bool IsDeleted { get; set; }

    /// <summary>
    /// Both navigations start as null! to satisfy nullable checks, so they stay null on a new
    /// instance until assigned.
    /// </summary>
    public virtual PlanejamentoCategoria PlanejamentoCategoria { get; set; } = null!;

    public virtual SubCategoria SubCategoria { get; set; } = null!;
}
