/*
 * Associates an Aula, by its three ids, with a room identified by AulaSalaGuid and a creation
 * time.
 */
namespace NorsaRo.API.Models;

public class AulaAulaSala
{
    public short CursoId { get; set; }

    public short TurmaId { get; set; }

    public short AulaId { get; set; }

    public Guid AulaSalaGuid { get; set; }

    public DateTime AulaSalaDataCriacao { get; set; }

    public virtual Aula Aula { get; set; } = null!;
}
