/*
 * Per-category share of a Planejamento, carrying user, plan and category ids, an optional amount
 * and accrued total, and the subcategory rows beneath it.
 */
using System;
using System.Collections.Generic;

namespace NorsaRo.API.Models;

public class PlanejamentoCategoria
{
    public short UsuarioId { get; set; }

    public short PlanejamentoId { get; set; }

    public short CategoriaId { get; set; }

    public decimal? PlanejamentoCategoriaValor { get; set; }

    public decimal? PlanejamentoCategoriaTotalApur { get; set; }

    /// <summary>
    /// The percentage is a nullable short and IsPlanejamentoCategoriaPercent is a separate flag,
    /// and this class does not tie one to the other.
    /// </summary>
    public short? PlanejamentoCategoriaPercentua { get; set; }

    public bool IsPlanejamentoCategoriaPercent { get; set; }

    public Guid? SyncId { get; set; }

    public long UpdatedAt { get; set; }

    public bool IsDeleted { get; set; }

    public virtual Categoria Categoria { get; set; }

    public virtual Planejamento Planejamento { get; set; }

    public virtual ICollection<PlanejamentoSubCategoria> PlanejamentoSubCategoria { get; set; } = new List<PlanejamentoSubCategoria>();
}
