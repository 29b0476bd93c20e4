/*
 * Links an Aula to an enrolled student. It carries the four ids shared with both the Aula and the
 * TurmaAluno it references, plus creation audit, status and entry time.
 */
namespace NorsaRo.API.Models;

public class AulaAluno
{
    public short CursoId { get; set; }

    public short TurmaId { get; set; }

    public short AulaId { get; set; }

    public short AlunoId { get; set; }

    public DateTime AulaalunoDataCriacao { get; set; }

    public string AulaalunoUsuarioCriacao { get; set; } = null!;

    public bool AulaalunoStatus { get; set; }

    public DateTime AulaalunoHodaEntrada { get; set; }

    public virtual Aula Aula { get; set; } = null!;

    public virtual TurmaAluno TurmaAluno { get; set; } = null!;
}
