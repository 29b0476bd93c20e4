using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Web.Middleware;

/// <summary>
/// Rede de segurança do seletor de perfis local: se o registro de perfis não tem mais o perfil do
/// cookie de sessão, a sessão não segue adiante. A API responderia 401 a cada chamada e a
/// interface viraria um erro indefinido.
/// <para>
/// Derruba o cookie e leva ao login, que volta ao seletor de perfis. Só roda na edição local.
/// </para>
/// </summary>
public sealed class PerfilDaSessaoMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<PerfilDaSessaoMiddleware> _logger;

    // Caminhos que precisam funcionar mesmo com a sessão inválida: seletor de perfis, login,
    // ajuda e arquivos estáticos.
    private static readonly string[] Livres =
    [
        "/Perfis", "/Account", "/lib", "/css", "/js", "/images",
        "/ajuda", "/favicon", "/manifest", "/service-worker", "/sw.js",
        "/Home/Error",
    ];

    public PerfilDaSessaoMiddleware(RequestDelegate next, ILogger<PerfilDaSessaoMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    /// <summary>
    /// Scoped services come in as Invoke parameters because the middleware instance lives for the
    /// whole app; an unauthenticated request or the cloud edition passes straight through.
    /// </summary>
    public async Task Invoke(HttpContext ctx, IEditionService edition)
    {
        if (!edition.IsLocal || ctx.User?.Identity?.IsAuthenticated != true)
        {
            await _next(ctx);
            return;
        }

        // Resolved optionally: with no registry there is nothing to check against, so the request
        // goes on.
        var registry = ctx.RequestServices.GetService<IProfileRegistry>();
        if (registry is null)
        {
            await _next(ctx);
            return;
        }

        var caminho = ctx.Request.Path.Value ?? "/";
        // Prefix match with no separator, so "/Perfis" also frees "/PerfisX" and "/css" frees
        // "/cssfoo".
        if (Livres.Any(l => caminho.StartsWith(l, StringComparison.OrdinalIgnoreCase)))
        {
            await _next(ctx);
            return;
        }

        var claim = ctx.User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;
        // A missing or non-numeric UsuarioId claim, or one outside the short range, is let through
        // rather than treated as a removed profile.
        if (!short.TryParse(claim, out var usuarioId) || registry.IsRegistered(usuarioId))
        {
            await _next(ctx);
            return;
        }

        _logger.LogWarning(
            "[DESKTOP] sessão do perfil {Id}, que não está mais no registro: derrubando e mandando ao seletor",
            usuarioId);

        // Sign-out comes first so neither the 409 nor the redirect leaves the stale cookie in
        // place.
        await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);

        // Pedidos AJAX ou JSON não seguem o redirect: recebem 409 com um cabeçalho que marca o
        // perfil inválido.
        if (ctx.Request.Headers["X-Requested-With"] == "XMLHttpRequest"
            || (ctx.Request.Headers.Accept.ToString()?.Contains("application/json") ?? false))
        {
            ctx.Response.StatusCode = StatusCodes.Status409Conflict;
            ctx.Response.Headers["X-MZ-Perfil-Invalido"] = "1";
            return;
        }

        // Depois de logar de novo, o usuário volta ao seletor de perfis.
        ctx.Response.Redirect("/Account/Login?returnUrl=%2FPerfis%3FperfilRemovido%3D1");
    }
}
