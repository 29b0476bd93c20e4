/*
 * Student record tied to a required Usuario through AlunoNavigation. It also holds its chats,
 * requests and class enrollments.
 */
namespace NorsaRo.API.Models;

public class Aluno
{
    public short AlunoId { get; set; }

    public string? AlunoMatricula { get; set; }

    public short AlunoStatusCadastro { get; set; }

    public DateTime? AlunoDataCriacao { get; set; }

    public DateTime? AlunoDataInclusao { get; set; }

    public string? AlunoUsuarioInclusao { get; set; }

    /// <summary>
    /// Declared with null!, so it stays unset until loaded or assigned. The compiler will not warn
    /// about that.
    /// </summary>
    public virtual Usuario AlunoNavigation { get; set; } = null!;

    /// <summary>
    /// These collections start as empty lists rather than null, so they can be enumerated before
    /// loading.
    /// </summary>
    public virtual ICollection<Chat> Chats { get; set; } = new List<Chat>();

    public virtual ICollection<Solicitacao> Solicitacaos { get; set; } = new List<Solicitacao>();

    public virtual ICollection<TurmaAluno> TurmaAlunos { get; set; } = new List<TurmaAluno>();
}
