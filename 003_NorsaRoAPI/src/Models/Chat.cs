using System;
using System.Collections.Generic;

namespace NorsaRo.API.Models;

/// <summary>
/// Holds a chat tied to a professional request and a professional, with an optional student, and
/// the chat's messages.
/// </summary>
public class Chat
{
    public short ChatId { get; set; }
    public bool ChatStatus { get; set; }
    public DateTime ChatDataInclusao { get; set; }
    public string ChatUsuarioInclusao { get; set; }
    public short SolicitacaoId { get; set; }
    public short ProfissionalId { get; set; }
    /// <summary>
    /// AlunoId can be null while the Aluno navigation is declared non-nullable, so code must check
    /// Aluno before using it.
    /// </summary>
    public short? AlunoId { get; set; }

    public virtual Aluno Aluno { get; set; }
    public virtual SolicitacaoProfissional SolicitacaoProfissionai { get; set; }
    public virtual ICollection<ChatMensagem> ChatMensagems { get; set; } = new List<ChatMensagem>();
}
