/*
 * Wraps the Mercado Pago REST API behind IMercadoPagoClient. Each public call checks configuration
 * first, builds a request against a relative path, and usually sends it through SendAsync.
 * SendAsync logs failures and throws HttpRequestException, returns null for a blank body, and
 * otherwise deserializes the JSON without regard to property-name case. Creation and refund POSTs
 * carry an X-Idempotency-Key header. CancelPreapprovalAsync sends its request directly and
 * discards the body when the call succeeds.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace NorsaRo.API.Services.MercadoPago;

/// <summary>
/// Cliente HTTP pra Mercado Pago, exposto pela interface IMercadoPagoClient.
/// Respostas de erro do MP sao logadas e relancadas como HttpRequestException.
/// </summary>
public class MercadoPagoClient : IMercadoPagoClient
{
    private readonly HttpClient _http;
    private readonly MercadoPagoOptions _opts;
    private readonly ILogger<MercadoPagoClient> _logger;

    /// <summary>
    /// Changes the injected HttpClient's base address, timeout and default Authorization header, so
    /// that client should not be shared with code expecting other settings.
    /// </summary>
    public MercadoPagoClient(HttpClient http, IOptions<MercadoPagoOptions> opts, ILogger<MercadoPagoClient> logger)
    {
        _opts = opts.Value;
        _logger = logger;
        _http = http;
        _http.BaseAddress = new Uri(_opts.BaseUrl.TrimEnd('/') + "/");
        _http.Timeout = TimeSpan.FromSeconds(30);
        var token = _opts.AccessToken?.Trim();
        // A null, empty or whitespace token adds no Authorization header at all.
        if (!string.IsNullOrWhiteSpace(token))
        {
            _http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }
    }

    public bool IsConfigured => _opts.IsConfigured;
    public bool IsSandbox => _opts.IsSandbox;

    public async Task<MpPreferenceResponse> CreatePreferenceAsync(
        MpPreferenceRequest req, string idempotencyKey, CancellationToken ct = default)
    {
        EnsureConfigured();
        using var msg = BuildPost("checkout/preferences", req, idempotencyKey);
        // SendAsync returns null for a blank success body, and creation calls turn that into an
        // InvalidOperationException.
        return await SendAsync<MpPreferenceResponse>(msg, ct)
               ?? throw new InvalidOperationException("MP retornou response vazio em CreatePreference");
    }

    public async Task<MpPreapprovalResponse> CreatePreapprovalAsync(
        MpPreapprovalRequest req, string idempotencyKey, CancellationToken ct = default)
    {
        EnsureConfigured();
        using var msg = BuildPost("preapproval", req, idempotencyKey);
        return await SendAsync<MpPreapprovalResponse>(msg, ct)
               ?? throw new InvalidOperationException("MP retornou response vazio em CreatePreapproval");
    }

    public async Task<MpPaymentResponse> GetPaymentAsync(string paymentId, CancellationToken ct = default)
    {
        EnsureConfigured();
        using var msg = new HttpRequestMessage(HttpMethod.Get, $"v1/payments/{paymentId}");
        // Unlike the creation calls, this passes a null result from a blank body straight to the
        // caller.
        return await SendAsync<MpPaymentResponse>(msg, ct);
    }

    public async Task<MpPreapprovalResponse> GetPreapprovalAsync(string preapprovalId, CancellationToken ct = default)
    {
        EnsureConfigured();
        using var msg = new HttpRequestMessage(HttpMethod.Get, $"preapproval/{preapprovalId}");
        return await SendAsync<MpPreapprovalResponse>(msg, ct);
    }

    public async Task<MpAuthorizedPaymentResponse> GetAuthorizedPaymentAsync(string authorizedPaymentId, CancellationToken ct = default)
    {
        EnsureConfigured();
        using var msg = new HttpRequestMessage(HttpMethod.Get, $"authorized_payments/{authorizedPaymentId}");
        return await SendAsync<MpAuthorizedPaymentResponse>(msg, ct);
    }

    public async Task CancelPreapprovalAsync(string preapprovalId, CancellationToken ct = default)
    {
        EnsureConfigured();
        var body = new { status = "cancelled" };
        using var msg = new HttpRequestMessage(HttpMethod.Put, $"preapproval/{preapprovalId}")
        {
            Content = JsonContent.Create(body)
        };
        using var resp = await _http.SendAsync(msg, ct);
        // Logs the raw body before EnsureSuccessStatusCode throws HttpRequestException carrying
        // the status code.
        if (!resp.IsSuccessStatusCode)
        {
            var txt = await resp.Content.ReadAsStringAsync(ct);
            _logger.LogError("MP CancelPreapproval falhou: {Status} {Body}", resp.StatusCode, txt);
            resp.EnsureSuccessStatusCode();
        }
    }

    public async Task<MpRefund> RefundPaymentAsync(
        string paymentId, decimal? amount, string idempotencyKey, CancellationToken ct = default)
    {
        EnsureConfigured();
        // With no amount, an empty JSON object "{}" is posted. Otherwise an MpRefundRequest with
        // the amount is posted.
        object body = amount is null
            ? new { } // refund total
            : new MpRefundRequest { Amount = amount };

        using var msg = new HttpRequestMessage(HttpMethod.Post, $"v1/payments/{paymentId}/refunds")
        {
            Content = JsonContent.Create(body)
        };
        // Only the refund POST and the BuildPost calls send this header. GET and PUT requests go
        // without it.
        msg.Headers.Add("X-Idempotency-Key", idempotencyKey);
        return await SendAsync<MpRefund>(msg, ct);
    }

    // ----------- helpers -----------

    private void EnsureConfigured()
    {
        // Depends only on the options' IsConfigured flag, and runs before any request is built or
        // sent.
        if (!_opts.IsConfigured)
        {
            throw new InvalidOperationException(
                "MercadoPago nao esta configurado (AccessToken vazio). Defina MercadoPago__AccessToken em env.");
        }
    }

    private HttpRequestMessage BuildPost<T>(string path, T body, string idempotencyKey)
    {
        var msg = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body),
        };
        msg.Headers.Add("X-Idempotency-Key", idempotencyKey);
        return msg;
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage msg, CancellationToken ct) where T : class
    {
        using var resp = await _http.SendAsync(msg, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogError("MP {Method} {Url} falhou: {Status} {Body}",
                msg.Method, msg.RequestUri, (int)resp.StatusCode, Truncate(body, 1000));
            throw new HttpRequestException(
                $"MP {(int)resp.StatusCode} {msg.Method} {msg.RequestUri?.PathAndQuery}: {Truncate(body, 800)}",
                inner: null,
                statusCode: resp.StatusCode);
        }
        // Returns null despite the non-nullable T, which callers must handle.
        if (string.IsNullOrWhiteSpace(body)) return null!;
        try
        {
            return JsonSerializer.Deserialize<T>(body, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            })!;
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "MP {Method} {Url} resposta nao parseavel: {Body}",
                msg.Method, msg.RequestUri, Truncate(body, 500));
            // Rethrows the original JsonException after logging, keeping its stack trace.
            throw;
        }
    }

    /// <summary>
    /// Strings no longer than max come back unchanged. Longer ones keep the first max characters
    /// plus a one-character ellipsis, giving max + 1 characters.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "…";
}
