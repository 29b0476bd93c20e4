/*
 * Lookup row pairing an int id with an optional text value and a sort order.
 */
namespace NorsaRo.API.Models;

public class MesAno
{
    public int MesanoId { get; set; }

    public string? MesanoValor { get; set; }

    public int MesanoOrdem { get; set; }
}
