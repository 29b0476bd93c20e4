/*
 * Class session inside a Turma of a Curso. It carries CursoId, TurmaId and AulaId, the same trio
 * its child rows repeat to reference it, plus the subject and absence data.
 */
namespace NorsaRo.API.Models;

public class Aula
{
    public short CursoId { get; set; }

    public short TurmaId { get; set; }

    public short AulaId { get; set; }

    public DateTime AulaData { get; set; }

    /// <summary>
    /// Start and end are full DateTime values kept apart from AulaData. Callers must read the time
    /// part consistently.
    /// </summary>
    public DateTime AulaHoraInicio { get; set; }

    public DateTime AulaHoraFim { get; set; }

    public short MateriaId { get; set; }

    public bool IsAulaProfissionalAusente { get; set; }

    /// <summary>
    /// Justification is optional and only meaningful when the absence flag is true.
    /// </summary>
    public string? AulaAusenciaJustificativa { get; set; }

    public short? AulaStatus { get; set; }

    public virtual ICollection<AulaAulaSala> AulaAulaSalas { get; set; } = new List<AulaAulaSala>();

    public virtual ICollection<AulaProfissional> AulaProfissionals { get; set; } = new List<AulaProfissional>();

    /// <summary>
    /// Per-student attendance rows for this session.
    /// </summary>
    public virtual ICollection<AulaAluno> Aulaalunos { get; set; } = new List<AulaAluno>();

    public virtual Materia Materia { get; set; } = null!;

    // Compositional: an Aula references its Turma, which references its Curso.
    public virtual Turma Turma { get; set; } = null!;
}
