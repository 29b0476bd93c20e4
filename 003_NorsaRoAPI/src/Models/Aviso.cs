/*
 * Notice addressed to a user, with a timestamp, optional title, message and link, and a viewed
 * flag.
 */
namespace NorsaRo.API.Models;

public class Aviso
{
    public short UsuarioId { get; set; }

    public short AvisoId { get; set; }

    public DateTime AvisoDataHora { get; set; }

    public string? AvisoTitulo { get; set; }

    public string? AvisoMensagem { get; set; }

    public string? AvisoLink { get; set; }

    public bool AvisoVisualizado { get; set; }

    /// <summary>
    /// Navigation is nullable even though UsuarioId is not.
    /// </summary>
    public virtual Usuario? Usuario { get; set; }
}
