using System;

namespace NorsaRo.API.Models;

/// <summary>
/// Holds one message of a Chat, with owner text, body, date and an optional status.
/// </summary>
public class ChatMensagem
{
    public short ChatId { get; set; }
    public short ChatMensagemId { get; set; }
    public string ChatMensagemPertence { get; set; }
    public string ChatMensagemTexto { get; set; }
    public DateTime ChatMensagemData { get; set; }
    /// <summary>
    /// Nullable, so a message can exist with no status set.
    /// </summary>
    public bool? ChatMensagemStatus { get; set; }

    public virtual Chat Chat { get; set; }
}
