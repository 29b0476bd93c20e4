namespace NorsaRo.API.Controllers;

/// <summary>
/// PIN de verificação do reset de senha.
/// </summary>
public class ValidateResetPinRequest
{
    /// <summary>
    /// Same shape as the sign-up PIN check; nothing validates either field here.
    /// </summary>
    public string Email { get; set; } = null!;
    public string Pin { get; set; } = null!;
}
