/*
 * Partner row with optional name, description, URL, logo bytes and a separate logo string field.
 */
namespace NorsaRo.API.Models;

public class Parceiro
{
    public short ParceirosId { get; set; }

    public string? ParceirosNome { get; set; }

    public string? ParceirosDescricao { get; set; }

    public byte[]? ParceirosLogotipo { get; set; }

    public string? ParceirosLogotipoGxi { get; set; }

    public string? ParceirosUrl { get; set; }
}
