namespace NorsaRo.API.Controllers;

/// <summary>
/// DTO para reenvio de PIN (fluxo mobile sem confirmação de email).
/// </summary>
public class ResendPinRequest
{
    /// <summary>
    /// Needs only the e-mail; a missing one is not rejected by attributes.
    /// </summary>
    public string Email { get; set; } = null!;
}
