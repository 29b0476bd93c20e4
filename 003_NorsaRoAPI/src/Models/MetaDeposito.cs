/*
 * One deposit toward a Meta, linked by MetaId, with amount, date, note and the same SyncId, long
 * UpdatedAt and IsDeleted fields that Meta carries.
 */
using System;

namespace NorsaRo.API.Models;

public class MetaDeposito
{
    public int MetaDepositoId { get; set; }

    public int MetaId { get; set; }

    public short UsuarioId { get; set; }

    public decimal DepositoValor { get; set; }

    public DateTime DepositoData { get; set; }

    public string? DepositoObs { get; set; }

    public Guid? SyncId { get; set; }

    public long UpdatedAt { get; set; }

    public bool IsDeleted { get; set; }

    public virtual Meta Meta { get; set; } = null!;
}
