/*
 * Works out which client IP address to use for an allowlist check and whether that address can be
 * trusted. Resolver takes the address from a forwarding header only when the request carries the
 * configured proxy secret, and otherwise uses the connection's remote address. Permitido then
 * matches that result against the configured address strings, with both sides normalized so an
 * IPv4-mapped IPv6 address equals its plain IPv4 form.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace NorsaRo.API.Services.Security;

public static class ClientIpResolver
{

    public const string ClientIpHeader = "X-NorsaRo-Client-IP";

    public const string ProxyAuthHeader = "X-MZ-Proxy-Auth";

    public static Resultado Resolver(HttpContext ctx, AdminAllowlistOptions opcoes)
    {
        var segredo = opcoes.ProxySecret;
        if (!string.IsNullOrWhiteSpace(segredo))
        {
            var header = ctx.Request.Headers[ProxyAuthHeader].ToString();
            if (!string.IsNullOrEmpty(header) && ComparacaoConstante(header, segredo))
            {
                var repassado = ctx.Request.Headers[ClientIpHeader].ToString();
                if (IPAddress.TryParse(repassado.Trim(), out var ipRepassado))
                    return new Resultado(Normalizar(ipRepassado), true, "repasse-autenticado");
                // A correct secret with a missing or unparseable forwarded IP gives an untrusted
                // result instead of falling back to the connection address.
                return new Resultado(null, false, "repasse-autenticado-sem-ip");
            }
        }
        var remote = ctx.Connection.RemoteIpAddress;
        if (remote != null)
            return new Resultado(Normalizar(remote), true, "conexao");

        return new Resultado(null, false, "sem-ip-de-conexao");
    }

    public static bool Permitido(Resultado r, IEnumerable<string> permitidos)
    {
        // Untrusted or missing results are rejected before any entry is read, and null or
        // unparseable entries are skipped.
        if (r.Ip == null || !r.Confiavel) return false;
        foreach (var item in permitidos)
        {
            if (IPAddress.TryParse(item?.Trim(), out var candidato) && Normalizar(candidato).Equals(r.Ip))
                return true;
        }
        return false;
    }

    private static IPAddress Normalizar(IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

    private static bool ComparacaoConstante(string a, string b)
    {
        var ba = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);

        // FixedTimeEquals returns false when the byte lengths differ.
        return CryptographicOperations.FixedTimeEquals(ba, bb);
    }

    public readonly record struct Resultado(IPAddress? Ip, bool Confiavel, string Origem);
}
