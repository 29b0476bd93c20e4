/*
 * Carries only the email address submitted for a forgotten-password request.
 */
namespace NorsaRo.API.Controllers;

public class ForgotPasswordRequest
{
    public string Email { get; set; } = null!;
}
