namespace NorsaRo.API.Controllers;

/// <summary>
/// Fluxo MOBILE SEM confirmação de e-mail: e-mail + PIN informados pelo app.
/// </summary>
public class ValidatePinRequest
{
    /// <summary>
    /// Null! only silences nullability warnings; no attribute here rejects a missing e-mail or PIN.
    /// </summary>
    public string Email { get; set; } = null!;
    public string Pin { get; set; } = null!;
}
