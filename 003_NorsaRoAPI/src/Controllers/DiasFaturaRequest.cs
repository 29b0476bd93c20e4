/*
 * Carries two optional integer day values; no range is checked here.
 */
namespace NorsaRo.API.Controllers;

public class DiasFaturaRequest
{
    public int? Fechamento { get; set; }
    public int? Vencimento { get; set; }
}
