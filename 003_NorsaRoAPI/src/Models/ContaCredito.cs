/*
 * Records a payment on an account for one Ccmesano value. It holds status, position, payment date
 * and amount, the paying account, and an optional calculated value, plus SyncId, UpdatedAt and
 * IsDeleted for sync.
 */
using System;

namespace NorsaRo.API.Models;

public class ContaCredito
{
    public short CcusuarioId { get; set; }
    public short CccontaId { get; set; }
    public int Ccmesano { get; set; }
    public bool Ccstatus { get; set; }
    public string? Ccposicao { get; set; }
    public DateTime CcDataPagamento { get; set; }
    public decimal CcValorPagamento { get; set; }
    /// <summary>
    /// This paying account is separate from CccontaId, so a payment can come from another account.
    /// </summary>
    public short CccontaIdpagamento { get; set; }
    /// <summary>
    /// Nullable, so a missing calculation differs from a calculated zero.
    /// </summary>
    public decimal? CcvalorFatCalculado { get; set; }

    public virtual Conta Conta { get; set; }

    /// <summary>Identificador unico para sync PWA↔GX.</summary>
    public Guid SyncId { get; set; }
    public long UpdatedAt { get; set; }         // epoch ms — preenchido pela trigger BU_CONTACREDITO
    public bool IsDeleted { get; set; }
}
