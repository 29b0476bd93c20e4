using System.Security.Claims;

namespace NorsaRo.API.Mcp;

/// <summary>
/// Identidade resolvida do chamador do MCP (pelderix-mcp). Preenchida pelo
/// <see cref="Auth.ServiceKeyAuthenticationHandler"/> a partir dos claims do principal
/// de serviço + header X-On-Behalf-Of. Os tools DEVEM usar <see cref="UsuarioId"/> como
/// escopo implícito em toda query, nunca repassar ao cliente (defesa em profundidade —
/// o LLM não fica sujeito a prompt-injection para acessar dados de outros usuários).
/// </summary>
public interface IMcpCallerContext
{
    /// <summary>
    /// A short id; every tool query must be scoped by it.
    /// </summary>
    short UsuarioId { get; }
}
