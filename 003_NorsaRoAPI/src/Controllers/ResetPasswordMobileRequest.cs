namespace NorsaRo.API.Controllers;

/// <summary>
/// Reset de senha via mobile — identifica o usuário pelo EMAIL + PIN (em vez de token na URL).
/// </summary>
public class ResetPasswordMobileRequest
{
    /// <summary>
    /// E-mail plus PIN identify the user here, and no password length rule applies.
    /// </summary>
    public string Email { get; set; } = null!;
    public string Pin { get; set; } = null!;
    public string NewPassword { get; set; } = null!;
}
