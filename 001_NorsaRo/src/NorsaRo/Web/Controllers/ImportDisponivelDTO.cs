/*
 * Carries an availability flag with an optional server value.
 */
namespace NorsaRo.Web.Controllers;

public sealed class ImportDisponivelDTO
{
    public bool Disponivel { get; set; }
    /// <summary>
    /// Nullable, so it can be absent.
    /// </summary>
    public string? Servidor { get; set; }
}
