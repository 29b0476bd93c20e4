/*
 * Carries one plan header as a sync payload: description, month value, totals, start and end
 * dates, type, warning percentage and active flag. It also holds its sync UUID and deletion flag,
 * and the category and subcategory DTOs refer back to it through PlanejamentoSyncId.
 */
using System;

namespace NorsaRo.API.DTOs;

public class PlanejamentoSyncDTO
{
    public short UsuarioId { get; set; }
    public int PlanejamentoId { get; set; }
    /// <summary>
    /// Defaults to empty, so the description is never null on a new instance.
    /// </summary>
    public string PlanejamentoDescricao { get; set; } = string.Empty;
    public int PlanejamentoMesAno { get; set; }
    public decimal PlanejamentoValorTotal { get; set; }
    public decimal? PlanejamentoValorPlan { get; set; }
    public DateTime PlanejamentoDataini { get; set; }
    public DateTime PlanejamentoDataFim { get; set; }
    public decimal PlanejamentoTotalApurado { get; set; }
    public short PlanejamentoTipo { get; set; }
    public short PlanejamentoPercentualAviso { get; set; }
    public decimal? PlanejamentoRecebeMes { get; set; }
    public bool PlanejamentoAtivo { get; set; }
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? SyncId { get; set; }
}
