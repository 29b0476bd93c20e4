/*
 * Carries the reset token and the new password for a token-based reset.
 */
namespace NorsaRo.API.Controllers;

public class ResetPasswordRequest
{
    public string Token { get; set; } = null!;
    public string NewPassword { get; set; } = null!;
}
