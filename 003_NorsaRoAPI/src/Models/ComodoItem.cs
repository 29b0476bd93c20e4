/*
 * Holds an item in a room of a user's property, with name, photo bytes and Gxi string, status, an
 * optional quantity, and the checklist entries that use it.
 */
using System.Collections.Generic;

namespace NorsaRo.API.Models;

public class ComodoItem
{
    public short UsuarioId { get; set; }
    public short PropriedadeId { get; set; }
    public short ComodoId { get; set; }
    public short ComodoItemId { get; set; }
    public string ComodoItemNome { get; set; }
    public byte[] ComodoItemFoto { get; set; }
    public string ComodoItemFotoGxi { get; set; }
    public bool ComodoItemStatus { get; set; }
    /// <summary>
    /// Quantity is optional; null differs from zero.
    /// </summary>
    public short? ComodoItemQtd { get; set; }

    public virtual ICollection<Checklist> Checklists { get; set; } = new List<Checklist>();
}
