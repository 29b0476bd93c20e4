/*
 * Assigns a professional to an Aula. The assignment is also reachable through that professional's
 * TurmaProfissional for the same class.
 */
namespace NorsaRo.API.Models;

public class AulaProfissional
{
    public short CursoId { get; set; }

    public short TurmaId { get; set; }

    public short AulaId { get; set; }

    public short ProfissionalId { get; set; }

    public virtual Aula Aula { get; set; } = null!;

    public virtual TurmaProfissional TurmaProfissional { get; set; } = null!;
}
