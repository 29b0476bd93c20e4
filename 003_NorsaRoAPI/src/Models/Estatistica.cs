/*
 * Entity holding one decimal statistic for a user, identified by type and key strings and
 * optionally tied to a Reserva.
 */
namespace NorsaRo.API.Models
{
    public class Estatistica
    {
        public short UsuarioId { get; set; }

        public string EstatisticasTipo { get; set; } = null!;

        public string EstatisticasChave { get; set; } = null!;

        public decimal EstatisticasValor { get; set; }

        public short? ReservaId { get; set; }

        public virtual Reserva? Reserva { get; set; }
    }
}
