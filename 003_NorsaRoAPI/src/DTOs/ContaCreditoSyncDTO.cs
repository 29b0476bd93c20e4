/*
 * Carries, for one user, account and month value, a status, a position code, payment details and
 * an optional calculated invoice value, along with sync and deletion fields.
 */
using System;

namespace NorsaRo.API.DTOs;

public class ContaCreditoSyncDTO
{
    public short CcusuarioId { get; set; }
    public short CccontaId { get; set; }
    public int Ccmesano { get; set; }
    public bool Ccstatus { get; set; }
    /// <summary>
    /// Defaults to "A", so a new instance never holds null here.
    /// </summary>
    public string Ccposicao { get; set; } = "A";
    public DateTime? CcDataPagamento { get; set; }
    public decimal CcValorPagamento { get; set; }
    public short? CccontaIdpagamento { get; set; }
    public decimal? CcvalorFatCalculado { get; set; }
    public string? CartaoNome { get; set; }
    public long UpdatedAt { get; set; }
    public Guid? SyncId { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? ContaSyncId { get; set; }
}
