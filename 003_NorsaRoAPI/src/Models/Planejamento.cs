/*
 * Budget plan owned by a user, with planned amount, date range, accumulated total, type, warning
 * percentage and expected monthly income. It also carries sync fields and child category and
 * monthly-result collections.
 */
using System;
using System.Collections.Generic;

namespace NorsaRo.API.Models;

public class Planejamento
{
    public short UsuarioId { get; set; }

    public short PlanejamentoId { get; set; }

    public decimal? PlanejamentoValorPlan { get; set; }

    public DateTime PlanejamentoDataini { get; set; }

    public DateTime PlanejamentoDataFim { get; set; }

    public decimal PlanejamentoTotalApurado { get; set; }

    public string? PlanejamentoDesc { get; set; }

    public short PlanejamentoTipo { get; set; }

    /// <summary>
    /// A short, so it holds a whole-number percentage, and no range check exists in this class.
    /// </summary>
    public short PlanejamentoPercentualAviso { get; set; }

    public decimal? PlanejamentoRecebeMes { get; set; }

    public Guid? SyncId { get; set; }

    public long UpdatedAt { get; set; }

    public bool IsDeleted { get; set; }

    public virtual Usuario Usuario { get; set; }

    public virtual ICollection<PlanejamentoCategoria> PlanejamentoCategoria { get; set; } = new List<PlanejamentoCategoria>();

    /// <summary>
    /// Both child collections start empty, so a new plan never exposes null here.
    /// </summary>
    public virtual ICollection<PlanejamentoResultadoMes> PlanejamentoResultadoMes { get; set; } = new List<PlanejamentoResultadoMes>();
}
