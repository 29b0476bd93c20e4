/*
 * Carries one month's Carnê-Leão figures as a sync payload, from the income and deduction totals
 * through the computed tax to its DARF due date and payment state.
 */
using System;

namespace NorsaRo.API.DTOs;

/// <summary>
/// DTO de sincronização do registro mensal do Carnê-Leão.
/// </summary>
public class CarneLeoMensalSyncDTO
{
    public int CarneLeoId { get; set; }
    public short UsuarioId { get; set; }
    public int MesAno { get; set; }
    public decimal ReceitaTotal { get; set; }
    public decimal DeducaoTotal { get; set; }
    /// <summary>
    /// Stored as sent: nothing here derives the base, rate or tax from the totals.
    /// </summary>
    public decimal BaseCalculo { get; set; }
    public decimal AliquotaAplicada { get; set; }
    public decimal IRCalculado { get; set; }
    public DateTime DARFVencimento { get; set; }
    /// <summary>
    /// Starts with this fixed code on a new instance unless the sender sets another, so it is never
    /// null by default.
    /// </summary>
    public string DARFCodigo { get; set; } = "0190";
    public bool Pago { get; set; }
    public DateTime? DataPagamento { get; set; }
    public decimal? MultaJuros { get; set; }
    public long UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? SyncId { get; set; }
}
