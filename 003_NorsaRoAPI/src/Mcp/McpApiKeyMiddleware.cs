/*
 * Guards each request whose path begins with the /mcp segment with two checks in turn. First, the
 * X-API-Key header must equal the configured Mcp:ApiKey. Then the request must carry a user
 * identity as a positive short UsuarioId claim. Each failure writes a JSON error and ends the
 * request without calling the rest of the pipeline, while other paths pass straight through. The
 * claim is read from context.User, so authentication must run earlier in the pipeline for the
 * identity check to see it.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorsaRo.API.Mcp
{
    public class McpApiKeyMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IConfiguration _config;
        private readonly ILogger<McpApiKeyMiddleware> _logger;

        public McpApiKeyMiddleware(RequestDelegate next, IConfiguration config, ILogger<McpApiKeyMiddleware> logger)
        {
            _next = next;
            _config = config;
            _logger = logger;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // StartsWithSegments matches /mcp and /mcp/... in any case, but not /mcpx.
            if (context.Request.Path.StartsWithSegments("/mcp"))
            {
                var headerApiKey = context.Request.Headers["X-API-Key"].FirstOrDefault();
                var expectedApiKey = _config["Mcp:ApiKey"];

                // A missing key setting is answered with 503 before the header is looked at, so an
                // unset key never lets a request through.
                if (string.IsNullOrEmpty(expectedApiKey))
                {
                    _logger.LogError("[MCP_AUTH] CRITICAL: Mcp:ApiKey not configured. Blocking MCP request from {IP}.",
                        context.Connection.RemoteIpAddress);
                    context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync("{\"error\":\"MCP endpoint disabled: API key not configured\"}");
                    return;
                }

                if (string.IsNullOrEmpty(headerApiKey) || !FixedTimeEquals(headerApiKey, expectedApiKey))
                {
                    _logger.LogWarning("[MCP_AUTH] Invalid or missing API Key from {IP}", context.Connection.RemoteIpAddress);
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync("{\"error\":\"Invalid or missing MCP API Key\"}");
                    return;
                }

                // short.TryParse rejects a missing claim, non-numeric text and values past 32767
                // such as "40000". The <= 0 check also rejects "0" and negatives.
                var usuarioId = context.User?.FindFirst("UsuarioId")?.Value;
                if (!short.TryParse(usuarioId, out var usuario) || usuario <= 0)
                {
                    _logger.LogWarning("[MCP_AUTH] Chave valida mas SEM identidade de usuario (IP {IP}). O cliente precisa mandar tambem Authorization: Bearer <JWT>.",
                        context.Connection.RemoteIpAddress);
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync("{\"error\":\"MCP requer o JWT do usuario alem da X-API-Key. Envie Authorization: Bearer <token>.\"}");
                    return;
                }

                _logger.LogInformation("[MCP_AUTH] Chave valida + usuario {UsuarioId}. Acesso concedido de {IP}",
                    usuario, context.Connection.RemoteIpAddress);
            }

            await _next(context);
        }

        /// <summary>
        /// Compares the UTF-8 bytes. Different lengths give false, and for equal lengths the time
        /// taken does not depend on where the bytes differ.
        /// </summary>
        private static bool FixedTimeEquals(string a, string b)
        {
            var bytesA = Encoding.UTF8.GetBytes(a);
            var bytesB = Encoding.UTF8.GetBytes(b);
            return CryptographicOperations.FixedTimeEquals(bytesA, bytesB);
        }
    }
}
