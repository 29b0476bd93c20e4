using System;

namespace NorsaRo.API.Models;

/// <summary>
/// Holds one dated balance value of an account, linked to its ContaSaldo.
/// </summary>
public class ContaSaldoHistorico
{
    public short UsuarioId { get; set; }
    public short ContaSaldoContaId { get; set; }
    public DateTime ContaSaldoHistoricoData { get; set; }
    public decimal ContaSaldohistoricoValor { get; set; }
    public virtual ContaSaldo ContaSaldo { get; set; }
}
