/*
 * Declares validation of an id token string that yields a ClaimsPrincipal, with optional
 * cancellation.
 */
using System.Security.Claims;

namespace NorsaRo.API.Services;

public interface IAppleTokenValidator
{
    Task<ClaimsPrincipal> ValidateAsync(string idToken, CancellationToken cancellationToken = default);
}
