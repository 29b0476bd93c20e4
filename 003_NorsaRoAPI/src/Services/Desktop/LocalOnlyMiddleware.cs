using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Token gerado no boot que o próprio app envia em toda requisição à API local.
/// </summary>
public static class LocalBootToken
{
    /// <summary>
    /// There is one token per process, shared by the middleware and the handler so that both use
    /// the same value.
    /// </summary>
    private static string? _value;
    public const string HeaderName = "X-MZ-Local";

    public static string Resolve(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // The check and assignment are not atomic, so two callers racing on first use could each
        // generate a different token.
        if (_value != null) return _value;

        var fromConfig = configuration["Desktop:LocalToken"];
        // Só em config explícita (testes); sem ela é sempre gerado aqui.
        _value = !string.IsNullOrWhiteSpace(fromConfig)
            ? fromConfig!
            : Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        return _value;
    }
}

/// <summary>
/// Middleware que restringe a API local a quem está realmente no app.
///
/// <para>No desktop a API escuta só em loopback, que qualquer processo da
/// máquina alcança. Sem isto, um site aberto no navegador poderia
/// disparar requisições para a API e ler dados (ou gastar a cota de IA) do
/// usuário. Três barreiras:</para>
/// <list type="bullet">
/// <item>origem tem que ser loopback (defesa em profundidade);</item>
/// <item><b>Host</b> tem que ser 127.0.0.1/localhost — bloqueia DNS rebinding,
/// onde um site público resolve o próprio domínio para 127.0.0.1 e passa por cima
/// da checagem de origem;</item>
/// <item>o token do boot precisa vir no header <c>X-MZ-Local</c>. Requisição de
/// navegador cross-origin desse tipo exige preflight CORS, então o token não
/// consegue ser injetado de fora.</item>
/// </list>
/// </summary>
public sealed class LocalOnlyMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<LocalOnlyMiddleware> _logger;
    private readonly string _token;
    private readonly HashSet<string> _allowedHosts;

    public LocalOnlyMiddleware(
        RequestDelegate next,
        ILogger<LocalOnlyMiddleware> logger,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _next = next;
        _logger = logger;
        _token = LocalBootToken.Resolve(configuration);

        // Hosts aceitos: loopback nas mesmas portas em que a API escuta.
        _allowedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ports = configuration["Desktop:LocalPorts"];
        if (!string.IsNullOrWhiteSpace(ports))
        {
            foreach (var port in ports.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                _allowedHosts.Add($"127.0.0.1:{port}");
                _allowedHosts.Add($"localhost:{port}");
                _allowedHosts.Add($"[::1]:{port}");
            }
        }
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var remoteIp = context.Connection.RemoteIpAddress;
        if (remoteIp is null || !IsLoopback(remoteIp))
        {
            _logger.LogWarning("[LOCAL] rejeitado: origem {IP} não é loopback", remoteIp);
            await Deny(context, "local only");
            return;
        }

        // Sem Host de loopback não chega requisição legítima nenhuma: user-agents
        // sempre mandam o Host da URL que montaram. O que muda é para onde o nome
        // do site aponta — rebinding troca o IP e passa a bater no nosso socket.
        if (_allowedHosts.Count > 0)
        {
            var host = context.Request.Headers.Host.ToString();
            if (!_allowedHosts.Contains(host))
            {
                _logger.LogWarning("[LOCAL] rejeitado: Host '{Host}' fora da lista — possível DNS rebinding", host);
                await Deny(context, "bad host");
                return;
            }
        }

        if (!context.Request.Headers.TryGetValue(LocalBootToken.HeaderName, out var sent)
            || !FixedTimeEquals(sent.ToString(), _token))
        {
            _logger.LogWarning("[LOCAL] rejeitado: {Header} ausente ou inválido em {Path}", LocalBootToken.HeaderName, context.Request.Path);
            await Deny(context, "local token required");
            return;
        }

        await _next(context);
    }

    private static bool IsLoopback(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip)) return true;
        // ::ffff:127.0.0.1 — Kestrel pode reportar a forma mapeada.
        return ip.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(ip.MapToIPv4());
    }

    private static bool FixedTimeEquals(string a, string b)
    {
        var aBytes = Encoding.UTF8.GetBytes(a);
        var bBytes = Encoding.UTF8.GetBytes(b);
        return aBytes.Length == bBytes.Length && CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }

    private static async Task Deny(HttpContext context, string reason)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "application/json";
        // The reason is placed into the JSON without escaping, so it must never contain quotes.
        await context.Response.WriteAsync($$$"""{"error":"{{{reason}}}"}""");
    }
}
