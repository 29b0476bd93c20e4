/*
 * Restricts admin requests in the web pipeline to allowlisted client IPs. InvokeAsync first
 * decides whether a request is admin-bound: its selected endpoint requires an Admin role or
 * policy, or its path sits under one of the area roots. Anything else passes straight through. For
 * admin-bound requests the allowlist is read from configuration on every call, and an empty list
 * turns the check off. Otherwise the connection's remote address is compared with each parsed
 * entry after folding IPv4-mapped IPv6 addresses to IPv4, and a miss is logged and answered with
 * 403 while a hit continues the pipeline.
 */
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Authorization;

namespace NorsaRo.Web.Middleware
{
    public class AdminIpAllowlistMiddleware
    {
        // Raízes das áreas Admin na Web (match de path por ordinal).
        private static readonly string[] AdminPathPrefixes =
        {
            "/Admin",
            "/AnalyticsAdmin",
            "/NovidadesAdmin",
            "/MarketingTemplates",
            "/SupportAdmin",
            "/Bancos"
        };

        private readonly RequestDelegate _next;
        private readonly IConfiguration _config;
        private readonly ILogger<AdminIpAllowlistMiddleware> _logger;

        public AdminIpAllowlistMiddleware(RequestDelegate next, IConfiguration config, ILogger<AdminIpAllowlistMiddleware> logger)
        {
            _next = next;
            _config = config;
            _logger = logger;
        }

        // Raiz exata ou seguida de "/" — evita casar "/AdministradorGeral" com "/Admin".
        private static bool EhRaizAdmin(string path, string raiz)
        {
            if (!path.StartsWith(raiz, StringComparison.OrdinalIgnoreCase)) return false;
            // Matching ignores case, so "/admin/users" matches "/Admin" because the prefix passes
            // and the character at index 6 is '/'. "/AdministradorGeral" fails because index 6 is
            // 'i'. The length test runs first, so indexing never goes past the end.
            return path.Length == raiz.Length || path[raiz.Length] == '/';
        }

        // Endpoint exige Admin (por role ou policy) e não é anônimo?
        private static bool EndpointExigeAdmin(HttpContext context)
        {
            // GetEndpoint stays null until routing has chosen an endpoint, so the role and policy
            // test only applies when this runs after routing; the path roots still catch the
            // areas.
            var ep = context.GetEndpoint();
            if (ep == null) return false;
            // An anonymous marker wins even when Authorize data is also present on the endpoint.
            if (ep.Metadata.GetMetadata<IAllowAnonymous>() != null) return false;
            foreach (var a in ep.Metadata.GetOrderedMetadata<IAuthorizeData>())
            {
                if (!string.IsNullOrEmpty(a.Roles))
                {
                    var roles = a.Roles.Split(',');
                    if (roles.Any(r => r.Trim().Equals("Admin", StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
                // Any policy whose name merely contains "Admin" counts, for example
                // "SuperAdminOnly".
                if (!string.IsNullOrEmpty(a.Policy) && a.Policy.Contains("Admin", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var path = context.Request.Path.Value ?? "";

            // Filtra só endpoints que exigem Admin ou caminhos dentro das áreas admin.
            if (!EndpointExigeAdmin(context) && !AdminPathPrefixes.Any(p => EhRaizAdmin(path, p)))
            {
                await _next(context);
                return;
            }

            // A missing section yields an empty list and blank entries are dropped, so a list
            // holding only blanks also disables the check.
            var allowed = (_config.GetSection("AdminAllowlist:Ips").Get<List<string>>() ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();

            // Nenhum IP configurado: allowlist desativada, segue o pipeline.
            if (allowed.Count == 0)
            {
                await _next(context);
                return;
            }

            var client = context.Connection.RemoteIpAddress;
            if (client != null && client.IsIPv4MappedToIPv6)
                client = client.MapToIPv4();

            var allowedMatch = client != null && allowed.Any(s =>
            {
                // Entries that fail to parse are skipped instead of failing the request; a null
                // client never matches and ends in 403.
                if (!IPAddress.TryParse(s.Trim(), out var ip)) return false;
                var a = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
                return a.Equals(client);
            });

            if (!allowedMatch)
            {
                var seen = client?.ToString() ?? "(indeterminado)";
                _logger.LogWarning("[SECURITY][DIAG] xff-cru=[{Xff}] remote={Remote}",
                    context.Request.Headers["X-Forwarded-For"].ToString(),
                    context.Connection.RemoteIpAddress?.ToString());
                _logger.LogWarning(
                    "[SECURITY] Admin IP allowlist (Web) rejected on {Path}. Seen IPs: [{Seen}]. Allowed: [{Allowed}]",
                    path, seen, string.Join(", ", allowed));

                // The pipeline is not continued, so nothing after this middleware runs for a
                // rejected request.
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsync(
                    $"Admin area restricted. Your IP [{seen}] is not in the allowlist.");
                return;
            }

            await _next(context);
        }
    }
}
