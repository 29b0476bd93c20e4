using System.Linq;
using Microsoft.AspNetCore.Http;

namespace NorsaRo.Web.Middleware;

/// <summary>
/// Forces signed-in users to accept the latest Terms of Service before using the
/// platform. Only GET requests are checked, and paths the user must reach to accept
/// (the acceptance page, account endpoints, legal pages, API, static assets) are skipped.
/// </summary>
public class TermosAceiteMiddleware
{
    private readonly RequestDelegate _next;
    private readonly Microsoft.Extensions.Logging.ILogger<TermosAceiteMiddleware> _logger;

    private static readonly string[] WhitelistedPathPrefixes =
    [
        "/Termos/",
        "/Account/",
        "/Home/Terms",
        "/Home/Privacy",
        "/Home/Cookies",
        "/api/",
        "/css/",
        "/js/",
        "/lib/",
        "/images/",
        "/icons/",
        "/favicon",
        "/_vs/",
        "/_framework/",
        "/_blazor/",
    ];

    public TermosAceiteMiddleware(RequestDelegate next, Microsoft.Extensions.Logging.ILogger<TermosAceiteMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    /// <summary>
    /// Only GET is checked, so form posts made mid-session are never interrupted by a redirect.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, System.Net.Http.IHttpClientFactory httpClientFactory)
    {
        if (context.User?.Identity?.IsAuthenticated != true
            || !HttpMethods.IsGet(context.Request.Method)
            || IsWhitelisted(context.Request.Path))
        {
            await _next(context);
            return;
        }

        // Cache the result in session so we don't hit the API on every request
        if (context.Session.GetString("TermosAceiteOk") == "1")
        {
            await _next(context);
            return;
        }

        var accessToken = context.User.Claims
            .FirstOrDefault(c => c.Type == "AccessToken")?.Value;

        // Without a token the API cannot be asked, so the request is let through.
        if (string.IsNullOrEmpty(accessToken))
        {
            await _next(context);
            return;
        }

        try
        {
            var http = httpClientFactory.CreateClient("API");
            // The header is set on a client from the factory, so each request sets its own token.
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await http.GetAsync("api/Termos/Status");
            // A non-success status is neither redirected nor cached, so the next GET asks again.
            if (response.IsSuccessStatusCode)
            {
                TermosAceiteMiddleware.TermosStatusResponse? status = await response.Content.ReadFromJsonAsync<TermosAceiteMiddleware.TermosStatusResponse>();
                if (status?.PrecisaAceitar == true)
                {
                    _logger.LogInformation(
                        "[TermosAceite] Redirecting user to /Termos/Aceitar (current={Atual}, accepted={Aceita})",
                        status.VersaoAtual, status.VersaoAceita);
                    // The path and query are escaped together so the acceptance page can send the
                    // user back to the exact URL, e.g. "/Conta?x=1" becomes "%2FConta%3Fx%3D1".
                    context.Response.Redirect("/Termos/Aceitar?returnUrl=" + Uri.EscapeDataString(context.Request.Path + context.Request.QueryString));
                    return;
                }

                // User has accepted current version — cache for the session
                context.Session.SetString("TermosAceiteOk", "1");
            }
        }
        catch (Exception ex)
        {
            // If the API is temporarily down, fail open so we don't lock users out.
            _logger.LogWarning(ex, "[TermosAceite] Falha ao verificar status — liberando acesso por segurança.");
        }

        await _next(context);
    }

    /// <summary>
    /// Comparison ignores case; "/Termos/" keeps the trailing slash, so "/Termos" itself is still
    /// checked.
    /// </summary>
    private static bool IsWhitelisted(PathString path)
    {
        var p = path.Value ?? "";
        foreach (var prefix in WhitelistedPathPrefixes)
        {
            if (p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private class TermosStatusResponse
    {
        public string VersaoAtual { get; set; } = "";
        public string? VersaoAceita { get; set; }
        public bool PrecisaAceitar { get; set; }
    }
}
