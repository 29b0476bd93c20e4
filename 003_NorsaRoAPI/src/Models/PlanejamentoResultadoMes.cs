/*
 * Per-month total for a Planejamento, with the month held as an int in PlanejamentoMesano and the
 * total as a decimal.
 */
namespace NorsaRo.API.Models;

public class PlanejamentoResultadoMes
{
    public short UsuarioId { get; set; }

    public short PlanejamentoId { get; set; }

    public int PlanejamentoMesano { get; set; }

    public decimal PlanejamentoTotalApuradoMes { get; set; }

    public virtual Planejamento Planejamento { get; set; }
}
