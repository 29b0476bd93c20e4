using System;

namespace NorsaRo.API.DTOs;

/// <summary>
/// DTO para sincronizar as faixas da tabela progressiva do IRPF entre dispositivos.
/// </summary>
public class IRPFTabelaProgressivaSyncDTO
{
    public int FaixaId { get; set; }
    public int AnoVigencia { get; set; }
    /// <summary>
    /// Bands are ordered by FaixaOrdem within AnoVigencia; keep both when matching rows.
    /// </summary>
    public int FaixaOrdem { get; set; }
    public decimal LimiteInferior { get; set; }
    public decimal LimiteSuperior { get; set; }
    public decimal Aliquota { get; set; }
    public decimal ParcelaDeduzir { get; set; }
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? SyncId { get; set; }
}
