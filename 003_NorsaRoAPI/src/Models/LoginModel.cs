/*
 * Carries the email and password strings for a login request.
 */
namespace NorsaRo.API.Models;

public class LoginModel
{
    public string Email { get; set; }

    public string Password { get; set; }
}
