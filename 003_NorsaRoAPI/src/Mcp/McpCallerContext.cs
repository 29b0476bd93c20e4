/*
 * Supplies the id of the user behind the current MCP tool call: each read of UsuarioId takes the
 * UsuarioId claim from the current HTTP request and throws AuthenticationException when there is
 * no request or the claim is not a positive short, the same rule McpApiKeyMiddleware applies.
 */
namespace NorsaRo.API.Mcp;

using System.Security.Authentication;
using Microsoft.AspNetCore.Http;

public sealed class McpCallerContext : IMcpCallerContext
{
    private readonly IHttpContextAccessor _http;

    public McpCallerContext(IHttpContextAccessor http)
    {
        _http = http;
    }

    public short UsuarioId
    {
        get
        {
            var ctx = _http.HttpContext
                      ?? throw new AuthenticationException("Ferramenta MCP chamada fora de uma requisicao HTTP: nao ha chamador para autorizar.");

            var id = ctx.User?.FindFirst("UsuarioId")?.Value;
            if (!short.TryParse(id, out var usuario) || usuario <= 0)
            {
                throw new AuthenticationException(
                    "Requisicao MCP sem identidade. Envie o JWT do usuario no cabecalho Authorization: Bearer <token>, alem da X-API-Key da integracao.");
            }

            return usuario;
        }
    }
}
