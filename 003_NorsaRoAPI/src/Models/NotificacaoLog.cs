/*
 * Notification record keyed by a Guid, with a short type, three short entity ids, title, message,
 * recipient user and an opening time.
 */
using System;

namespace NorsaRo.API.Models;

public class NotificacaoLog
{
    public Guid NotificacaoLogId { get; set; }

    public DateTime NotificacaoLogData { get; set; }

    public short NotificacaoLogTipo { get; set; }

    public short NotificacaoLogEntidadeId1 { get; set; }

    public short NotificacaoLogEntidadeId2 { get; set; }

    public short NotificacaoLogEntidadeId3 { get; set; }

    public string? NotificacaoLogTitulo { get; set; }

    public string? NotificacaoLogMensagem { get; set; }

    public short NotificacaoLogUsuarioId { get; set; }

    /// <summary>
    /// Non-nullable, so it holds DateTime.MinValue when never assigned.
    /// </summary>
    public DateTime NotificacaoLogAbertura { get; set; }

    public virtual Usuario NotificacaoLogUsuario { get; set; } = null!;
}
