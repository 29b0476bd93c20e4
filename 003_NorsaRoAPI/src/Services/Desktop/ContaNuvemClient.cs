/*
 * Sends GET and POST calls to the cloud server that a local profile was linked from, with the
 * link's bearer access token. Both public methods share one send path: it reads the stored
 * session, renews the token first when it is missing or expired, and after a 401 renews once and
 * retries. Renewal saves the new tokens through the store. It also marks the profile unlinked when
 * the server reports the link as revoked or compromised. A null result means there is no usable
 * link, renewal failed before sending, or the server could not be reached.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Fala com a Nuvem de onde o perfil foi vinculado (<see cref="ContaNuvem.OrigemNuvem"/>), com o
/// access token do vínculo; renova pelo refresh token rotativo quando ele vence ou é recusado.
/// </summary>
public sealed class ContaNuvemClient(IHttpClientFactory http, IContaNuvemStore contas, ILogger<ContaNuvemClient> logger) : IContaNuvemClient
{
    public Task<HttpResponseMessage?> GetAsync(short usuarioIdLocal, string rota, CancellationToken ct = default) =>
        EnviarAsync(usuarioIdLocal, () => new HttpRequestMessage(HttpMethod.Get, rota), ct);

    public Task<HttpResponseMessage?> PostAsync(short usuarioIdLocal, string rota, object? corpo, CancellationToken ct = default) =>
        EnviarAsync(usuarioIdLocal, () => new HttpRequestMessage(HttpMethod.Post, rota) { Content = JsonContent.Create(corpo) }, ct);

    /// <summary>
    /// The builder is a factory, not a message, because a sent HttpRequestMessage cannot be sent
    /// again, so a retry needs a fresh one.
    /// </summary>
    private async Task<HttpResponseMessage?> EnviarAsync(short usuarioIdLocal, Func<HttpRequestMessage> montar, CancellationToken ct)
    {
        var conta = contas.Ler(usuarioIdLocal);
        if (conta is null || conta.Desvinculado || string.IsNullOrWhiteSpace(conta.OrigemNuvem)) return null;

        try
        {
            var cliente = http.CreateClient();
            // The trailing slash makes relative routes resolve under the origin's path instead of
            // replacing its last segment.
            cliente.BaseAddress = new Uri(conta.OrigemNuvem.TrimEnd('/') + "/");
            cliente.Timeout = TimeSpan.FromSeconds(30);

            // A null AccessTokenAte makes this comparison false, so a stored token with no expiry
            // is used as it is.
            if (string.IsNullOrWhiteSpace(conta.AccessToken) || conta.AccessTokenAte <= DateTime.UtcNow)
                conta = await RenovarAsync(cliente, usuarioIdLocal, conta, ct);
            if (conta is null) return null;

            var resposta = await EnviarComTokenAsync(cliente, montar(), conta.AccessToken, ct);
            if (resposta.StatusCode != HttpStatusCode.Unauthorized) return resposta;

            // Token recusado: renova uma vez e tenta de novo.
            conta = await RenovarAsync(cliente, usuarioIdLocal, conta, ct);
            // If renewal fails, the caller gets the original 401 response, not null.
            return conta is null ? resposta : await EnviarComTokenAsync(cliente, montar(), conta.AccessToken, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            logger.LogWarning("[VINCULO] nuvem indisponivel para o perfil {Id}: {Erro}", usuarioIdLocal, ex.Message);
            return null;
        }
    }

    private static Task<HttpResponseMessage> EnviarComTokenAsync(HttpClient cliente, HttpRequestMessage req, string? token, CancellationToken ct)
    {
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return cliente.SendAsync(req, ct);
    }

    private async Task<ContaNuvem?> RenovarAsync(HttpClient cliente, short usuarioIdLocal, ContaNuvem conta, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(conta.RefreshToken)) return null;

        using var resposta = await cliente.PostAsJsonAsync("api/Desktop/vinculo/token", new { refreshToken = conta.RefreshToken }, ct);
        var corpo = await resposta.Content.ReadAsStringAsync(ct);
        using var doc = string.IsNullOrWhiteSpace(corpo) ? null : JsonDocument.Parse(corpo);
        var raiz = doc?.RootElement;

        if (!resposta.IsSuccessStatusCode)
        {
            // A Nuvem revogou o vínculo: o perfil fica marcado como desvinculado.
            var erro = raiz is { ValueKind: JsonValueKind.Object } r && r.TryGetProperty("erro", out var e) ? e.GetString() : null;
            // Other failures, such as a 500 or a 401 with a different error, leave the link
            // intact, and the next call tries again.
            if (resposta.StatusCode == HttpStatusCode.Unauthorized && erro is "revogado" or "comprometido")
            {
                conta.Desvinculado = true;
                conta.DesvinculadoMotivo = erro;
                contas.Gravar(usuarioIdLocal, conta);
            }
            return null;
        }

        conta.AccessToken = raiz?.GetProperty("token").GetString();
        // The expiry is set locally to one hour from now. It is not read from the response.
        conta.AccessTokenAte = DateTime.UtcNow.AddHours(1);
        // The refresh token is replaced only when the response carries a non-empty new one.
        // Otherwise the current one is kept.
        if (raiz?.TryGetProperty("refreshToken", out var novo) == true && !string.IsNullOrWhiteSpace(novo.GetString()))
            conta.RefreshToken = novo.GetString();
        conta.TokenAtualizadoEm = DateTime.UtcNow;
        contas.Gravar(usuarioIdLocal, conta);
        return conta;
    }
}
