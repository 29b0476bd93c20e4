/*
 * Records one checklist entry for a user's reservation. It holds a photo as bytes plus a Gxi
 * string, references to a room item and property, a comment, a type, and flags for extra photo,
 * problem report and copy.
 */
using System;

namespace NorsaRo.API.Models;

public class Checklist
{
    public short UsuarioId { get; set; }
    public short ReservaId { get; set; }
    public short ChecklistId { get; set; }
    public DateTime ChecklistCheckinDataHora { get; set; }
    /// <summary>
    /// Image bytes and the Gxi string are stored side by side, so updating one does not change the
    /// other.
    /// </summary>
    public byte[] ChecklistCheckinFoto { get; set; }
    public string ChecklistCheckinFotoGxi { get; set; }
    public short ChComodoId { get; set; }
    public short ChComodoItemId { get; set; }
    public short ChPropriedadeId { get; set; }
    public short ChUsuarioId { get; set; }
    public string ChecklistComentarioIn { get; set; }
    public short ChecklistTipo { get; set; }
    public bool ChecklistFotoAdicional { get; set; }
    public bool? ChecklistApontarproblema { get; set; }
    public bool? ChecklistCopiado { get; set; }

    public virtual ComodoItem ComodoItem { get; set; }
    /// <summary>
    /// Reserva and ReservaNavigation both point to Reserva, and no attribute in this class says
    /// which keys each uses.
    /// </summary>
    public virtual Reserva Reserva { get; set; }
    public virtual Reserva ReservaNavigation { get; set; }
}
