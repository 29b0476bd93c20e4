/*
 * Key-value setting that maps a string id to an optional string value.
 */
namespace NorsaRo.API.Models;

public class Parametro
{
    public string ParametroId { get; set; }

    public string? ParametroValor { get; set; }
}
