using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace NorsaRo.API.Services.Security;

/// <summary>
/// Requirement vazio — a semantica do acesso eh "o claim `email` do JWT bate com a allowlist".
/// A handler eh registrada em <c>AddAuthorization(...).DefaultPolicy</c> como policy "AdminEmail";
/// controllers admin usam <c>[Authorize(Policy = "AdminEmail")]</c> e nao precisam mais
/// checar <c>user.Email == "admin@..."</c> diretamente — a policy garante.
/// </summary>
public class AdminEmailAllowlistRequirement : IAuthorizationRequirement { }

/// <summary>
/// Reads options through IOptionsMonitor, so allowlist changes apply on the next request without a
/// restart.
/// </summary>
public class AdminEmailAllowlistHandler : AuthorizationHandler<AdminEmailAllowlistRequirement>
{
    private readonly IOptionsMonitor<AdminAllowlistOptions> _options;
    private readonly ILogger<AdminEmailAllowlistHandler> _logger;
    private const string FallbackEmail = "admin@finance-app.example";

    public AdminEmailAllowlistHandler(
        IOptionsMonitor<AdminAllowlistOptions> options,
        ILogger<AdminEmailAllowlistHandler> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Returning without calling Succeed leaves the requirement unmet, so access is denied.
    /// </summary>
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, AdminEmailAllowlistRequirement requirement)
    {
        // Claims are tried in a fixed order. sub and nameidentifier are used only when no email
        // claim exists, and they count only if their value contains '@'.
        var email = context.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value
                  ?? context.User.FindFirst("email")?.Value
                  ?? context.User.FindFirst("sub")?.Value
                  ?? context.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;

        // A value without '@' cannot match an email entry, so it is rejected early.
        if (string.IsNullOrEmpty(email) || !email.Contains('@'))
        {
            _logger.LogWarning("[SECURITY] Admin allowlist: request sem email claim reconhecivel");
            return Task.CompletedTask;
        }

        var allowlist = _options.CurrentValue.Emails;
        // An empty or missing allowlist falls back to a single hardcoded address rather than
        // denying everyone.
        if (allowlist == null || allowlist.Count == 0)
            allowlist = new List<string> { FallbackEmail };

        // The allowlist entry is trimmed but the claim is not, so a claim with surrounding spaces
        // never matches.
        var ok = allowlist.Any(e => string.Equals(e.Trim(), email, StringComparison.OrdinalIgnoreCase));
        if (ok)
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        // The rejected email is logged so failed admin attempts can be traced.
        _logger.LogWarning("[SECURITY] Admin allowlist: email {Email} NAO esta na allowlist", email);
        return Task.CompletedTask;
    }
}
