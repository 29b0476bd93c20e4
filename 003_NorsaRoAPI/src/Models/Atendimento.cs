/*
 * Session for a request handled by a professional, with a date, a status flag and an optional
 * video call link.
 */
namespace NorsaRo.API.Models;

public class Atendimento
{
    public short AtendimentoId { get; set; }

    public short SolicitacaoId { get; set; }

    public short ProfissionalId { get; set; }

    public bool AtendimentoStatus { get; set; }

    public DateTime AtendimentoData { get; set; }

    public string? AtendimentoLinkVideoChamada { get; set; }

    public DateTime? AtendimentoDataInclusao { get; set; }

    public string? AtendimentoUsuarioInclusao { get; set; }

    /// <summary>
    /// Required navigation declared with null!, unset until loaded or assigned.
    /// </summary>
    public virtual SolicitacaoProfissional SolicitacaoProfissionai { get; set; } = null!;
}
