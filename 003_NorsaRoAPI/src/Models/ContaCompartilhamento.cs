using System;

namespace NorsaRo.API.Models;

/// <summary>
/// Compartilhamento de conta bancaria entre usuarios. O owner (dono)
/// convida outro usuario (por email) pra ver, gerir, ou ambos, os dados da conta.
///
/// Permissao:
///   "VISAO"  -> convidado entra em read-only: ve saldo, extrato, movimentacoes.
///   "GESTAO" -> convidado pode tudo que pode o owner exceto apagar a conta nem
///               revogar o compartilhamento.
///
/// Status:
///   "PENDENTE" -> ainda nao aceito pelo convidado.
///   "ATIVO"    -> aceito; o convidado ve a conta.
///   "RECUSADO" -> convidado declinou; soft delete na proxima sync.
///   "REVOGADO" -> owner revogou depois de aceito; convidado perde acesso na proxima sync.
///
/// IsDeleted segue o padrao do projeto: deletada logicamente (nao fisicamente),
/// pra propagar via sync PWA↔GX.
/// </summary>
public class ContaCompartilhamento
{
    /// <summary>
    /// Share of one account from its owner to an invitee named by email.
    /// </summary>
    public int ContaCompartilhamentoId { get; set; }
    public short OwnerUsuarioId { get; set; }
    public short ContaId { get; set; }
    public string ConvidadoEmail { get; set; }
    /// <summary>
    /// Null until the invitee is matched to a user account.
    /// </summary>
    public short? ConvidadoUsuarioId { get; set; }
    /// <summary>
    /// Kept as text; expected values are VISAO or GESTAO.
    /// </summary>
    public string Permissao { get; set; }
    public string Status { get; set; }
    /// <summary>
    /// Token sent in the invite; nullable once the invite is no longer pending.
    /// </summary>
    public string? ConviteToken { get; set; }
    public DateTime DataConvite { get; set; }
    /// <summary>
    /// Null while Status is PENDENTE.
    /// </summary>
    public DateTime? DataResposta { get; set; }
    /// <summary>Quando true, os saldos/movimentacoes desta conta agregada serao
    /// somados nos totais (saldo total, receita mensal, despesa mensal, etc) do
    /// convidado. Quando false, a conta aparece normalmente na lista e dashboard,
    /// mas os totais do convidado ignoram tudo o que vier dela — util pra conta
    /// compartilhada operacional/empresarial que nao deve inflar o "meu" dinheiro.
    /// Permanece aplicavel tambem ao owner: cada parte decide o que quer ver no
    /// seu agregado. Edicao via PWA (recurso so funciona online).</summary>
    public bool IncluirNosTotais { get; set; }

    /// <summary>Identificador unico para sync PWA↔GX.</summary>
    public Guid? SyncId { get; set; }
    /// <summary>
    /// Only the shared account is navigable; the owner is held by id alone.
    /// </summary>
    public virtual Conta Conta { get; set; }
    public long UpdatedAt { get; set; }         // epoch ms — preenchido pela trigger BU_CONTACOMPARTILHAMENTO
    public bool IsDeleted { get; set; }
}
