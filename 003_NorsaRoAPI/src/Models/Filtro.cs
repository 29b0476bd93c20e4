/*
 * Per-user saved filter value, identified by the user and a string FiltroId.
 */
namespace NorsaRo.API.Models
{
    public class Filtro
    {
        public short UsuarioId { get; set; }

        public string FiltroId { get; set; }

        public string FiltroValor { get; set; }

        public virtual Usuario Usuario { get; set; } = null!;
    }
}
