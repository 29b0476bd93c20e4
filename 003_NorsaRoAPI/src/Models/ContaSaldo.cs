using System.Collections.Generic;

namespace NorsaRo.API.Models;

/// <summary>
/// Holds the current balance of one account for a user, with its history rows.
/// </summary>
public class ContaSaldo
{
    public short UsuarioId { get; set; }
    public short ContaSaldoContaId { get; set; }
    public decimal ContaSaldoValor { get; set; }
    public virtual Conta Conta { get; set; }
    public virtual ICollection<ContaSaldoHistorico> ContaSaldoHistoricos { get; set; } = new List<ContaSaldoHistorico>();
}
