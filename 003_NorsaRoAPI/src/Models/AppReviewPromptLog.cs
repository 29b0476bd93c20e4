using System.ComponentModel.DataAnnotations;

namespace NorsaRo.API.Models;

/// <summary>Registra quando o prompt de avaliação foi exibido para um usuário.</summary>
public class AppReviewPromptLog
{
    /// <summary>Chave primária autoincremental.</summary>
    public int Id { get; set; }

    /// <summary>ID do usuário que recebeu o prompt.</summary>
    public short UsuarioId { get; set; }

    /// <summary>Plataforma do dispositivo: "ios", "android", "windows", "macos", "linux".</summary>
    /// <example>android</example>
    public string? Platform { get; set; }

    /// <summary>Versão do aplicativo no momento da exibição do prompt.</summary>
    /// <example>1.0.7</example>
    public string? AppVersion { get; set; }

    /// <summary>Data e hora (UTC) em que o prompt foi exibido.</summary>
    public DateTime PromptShownAt { get; set; }

    /// <summary>Referência ao usuário que recebeu o prompt.</summary>
    public virtual Usuario? Usuario { get; set; }
}
