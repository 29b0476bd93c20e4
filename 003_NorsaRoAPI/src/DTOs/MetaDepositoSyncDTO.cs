using System;

namespace NorsaRo.API.DTOs;

/// <summary>DTO para sincronização de depósitos de metas com UUID para sync cross-device.</summary>
public class MetaDepositoSyncDTO
{
    public int MetaDepositoId { get; set; }
    public int MetaId { get; set; }
    public short UsuarioId { get; set; }
    public decimal DepositoValor { get; set; }
    public DateTime DepositoData { get; set; }
    public string? DepositoObs { get; set; }
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? SyncId { get; set; }
    /// <summary>
    /// Goal link by SyncId beside MetaId, since the integer id may differ between devices.
    /// </summary>
    public Guid? MetaSyncId { get; set; }
}
