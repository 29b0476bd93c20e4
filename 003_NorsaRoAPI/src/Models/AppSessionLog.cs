using System.ComponentModel.DataAnnotations;

namespace NorsaRo.API.Models;

/// <summary>Registra cada abertura do aplicativo por usuário para trilha de atividade.</summary>
public class AppSessionLog
{
    /// <summary>Chave primária autoincremental.</summary>
    public int Id { get; set; }

    /// <summary>ID do usuário que abriu o aplicativo.</summary>
    public short UsuarioId { get; set; }

    /// <summary>Plataforma do dispositivo: "ios", "android", "windows", "macos", "linux", "unknown".</summary>
    /// <example>android</example>
    public string? Platform { get; set; }

    /// <summary>Versão do aplicativo no momento da abertura.</summary>
    /// <example>1.0.7</example>
    public string? AppVersion { get; set; }

    /// <summary>Data e hora (UTC) em que o aplicativo foi aberto.</summary>
    public DateTime SessionStart { get; set; }

    /// <summary>Referência ao usuário associado a esta sessão.</summary>
    public virtual Usuario? Usuario { get; set; }
}
