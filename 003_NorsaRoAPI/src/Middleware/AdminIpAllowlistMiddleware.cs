/*
 * Restricts admin routes to a configured list of client IPs. A request counts as admin when its
 * endpoint's authorization metadata asks for the Admin role or a policy whose name contains Admin,
 * or when its path falls under one of the fixed admin prefixes. Other requests pass straight
 * through. For admin requests ClientIpResolver resolves the client IP from the current options,
 * and a request the list does not permit gets a 403 naming the seen IP. An empty list lets every
 * request through.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorsaRo.API.Services.Security;

namespace NorsaRo.API.Middleware
{
    public class AdminIpAllowlistMiddleware
    {
        private static readonly string[] AdminPathPrefixes =
        {
            "/Admin",
            "/api/Admin",
            "/api/pluggy/admin",
            "/api/MarketingTemplates"
        };

        /// <summary>
        /// Case-insensitive match on whole segments. For raiz "/Admin", the paths "/admin" and
        /// "/Admin/users" match, while "/Administrator" fails because the character after the first
        /// six is 'i', not '/'.
        /// </summary>
        private static bool EhRaizAdmin(string path, string raiz)
        {
            if (!path.StartsWith(raiz, System.StringComparison.OrdinalIgnoreCase)) return false;
            return path.Length == raiz.Length || path[raiz.Length] == '/';
        }

        private readonly RequestDelegate _next;
        private readonly IOptionsMonitor<AdminAllowlistOptions> _options;
        private readonly ILogger<AdminIpAllowlistMiddleware> _logger;

        public AdminIpAllowlistMiddleware(RequestDelegate next,
            IOptionsMonitor<AdminAllowlistOptions> options,
            ILogger<AdminIpAllowlistMiddleware> logger)
        {
            _next = next;
            _options = options;
            _logger = logger;
        }

        /// <summary>
        /// Returns null when no endpoint is set on the context, which leaves the decision to the
        /// path prefixes. An IAllowAnonymous marker gives false whatever Authorize attributes are
        /// also present.
        /// </summary>
        private static bool? EndpointExigeAdmin(HttpContext context)
        {
            var endpoint = context.GetEndpoint();
            if (endpoint is null) return null;

            if (endpoint.Metadata.GetMetadata<IAllowAnonymous>() is not null) return false;

            foreach (var authData in endpoint.Metadata.GetOrderedMetadata<IAuthorizeData>())
            {
                if (!string.IsNullOrEmpty(authData.Roles))
                {
                    // A role list such as "User, admin" is split and each entry trimmed, so the
                    // admin entry matches in any case.
                    var roles = authData.Roles.Split(',');
                    if (roles.Any(r => r.Trim().Equals("Admin", System.StringComparison.OrdinalIgnoreCase))) return true;
                }

                // This is a substring test, so any policy whose name contains Admin in any case,
                // such as "AdminOnly", counts.
                if (!string.IsNullOrEmpty(authData.Policy) &&
                    authData.Policy.Contains("Admin", System.StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var path = context.Request.Path.Value ?? "";

            var ehRotaAdmin = EndpointExigeAdmin(context) == true ||
                              AdminPathPrefixes.Any(p => EhRaizAdmin(path, p));

            if (!ehRotaAdmin)
            {
                await _next(context);
                return;
            }

            // CurrentValue is read on each request, so reloaded configuration takes effect without
            // a restart. Blank entries are dropped before the count, so a list holding only blanks
            // counts as empty.
            var allowedIps = (_options.CurrentValue.Ips ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();

            if (allowedIps.Count == 0)
            {
                await _next(context);
                return;
            }

            var resultado = ClientIpResolver.Resolver(context, _options.CurrentValue);

            if (!ClientIpResolver.Permitido(resultado, allowedIps))
            {
                var vistoRotulo = resultado.Ip?.ToString() ?? "(indeterminado)";
                _logger.LogWarning(
                    "[SECURITY] Admin IP allowlist rejected on {Path}. Seen IP: [{Seen}] " +
                    "(origem={Origem}, confiavel={Confiavel}). Allowed: [{Allowed}]",
                    path, vistoRotulo, resultado.Origem, resultado.Confiavel,
                    string.Join(", ", allowedIps));

                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsync($"Admin area restricted. Your IP [{vistoRotulo}] is not in the allowlist.");
                return;
            }

            await _next(context);
        }
    }
}
