/*
 * Per-user row with a short id, a text value, a discard flag and a short movement id.
 */
namespace NorsaRo.API.Models;

public class MovDuplicada
{
    public short UsuarioId { get; set; }

    public short MovDuplicadasId { get; set; }

    public string MovDuplicadasValor { get; set; }

    public bool MovDuplicadasDescarta { get; set; }

    public short MovDuplicadasMovId { get; set; }

    public virtual Usuario Usuario { get; set; }
}
