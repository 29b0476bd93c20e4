/*
 * Notification type with a string id and description, and an empty-initialized collection of
 * UsuarioNotificacao links.
 */
using System.Collections.Generic;

namespace NorsaRo.API.Models;

public class Notificacao
{
    public string NotificacaoId { get; set; }

    public string NotificacaoDes { get; set; }

    public virtual ICollection<UsuarioNotificacao> Usuarionotificacaos { get; set; } = new List<UsuarioNotificacao>();
}
