/*
 * Checks a subscription against the App Store Server API and turns the answer into a
 * PurchaseValidationResult. ValidateAsync first checks the feature flag and the required settings.
 * It then uses BuildJwt to sign a new bearer token and sends a GET for the transaction id passed
 * as purchaseToken. From the reply it reads only the first data entry and that entry's first
 * lastTransactions item. ParseJwsPayload and Base64UrlDecode decode the transaction and renewal
 * payloads, which are then checked for bundle, product and expiry. Failures become IsValid=false
 * results with a reason rather than exceptions.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace NorsaRo.API.Services.Billing;

/// <summary>
/// Validador Apple App Store Server API (App Store Connect Server API v1).
///
/// Fluxo:
///  1. Gera JWT assinado com a chave EC P-256 (.p8). TTL 20 minutos,
///     gerado a cada chamada.
///  2. <c>GET /inApps/v1/subscriptions/{originalTransactionId}</c> na base
///     do Apple (sandbox ou prod).
///  3. Decodifica <c>lastTransactions[0].signedTransactionInfo</c> (JWS
///     ES256 da Apple) pra inspecionar bundleId/productId/expiresDate.
///
/// NOTA: se a flag Features:AppleRealVerification estiver desligada, a
/// validação devolve IsValid=false sem chamar a Apple.
/// </summary>
public sealed class ApplePurchaseValidator : IPurchaseValidator
{
    /// <summary>
    /// These hosts are used only when AppleStoreKitBaseUrl is blank; AppleUseSandbox then picks
    /// between them.
    /// </summary>
    private const string ProdHost    = "https://api.storekit.itunes.apple.com";
    private const string SandboxHost = "https://api.storekit-sandbox.itunes.apple.com";

    /// <summary>
    /// The options are read once, in the constructor, so this instance keeps the values it was
    /// built with.
    /// </summary>
    private readonly PurchaseValidationOptions _opts;
    private readonly ILogger<ApplePurchaseValidator> _logger;
    /// <summary>
    /// Each call creates the named client "AppleStoreKit" from this factory.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;

    public ApplePurchaseValidator(
        IOptions<PurchaseValidationOptions> opts,
        ILogger<ApplePurchaseValidator> logger,
        IHttpClientFactory httpClientFactory)
    {
        _opts = opts.Value;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// purchaseToken is used as the original transaction id in the URL path, and productId is
    /// compared with the decoded transaction.
    /// </summary>
    public async Task<PurchaseValidationResult> ValidateAsync(
        string productId, string purchaseToken, string orderId, string packageName,
        CancellationToken ct = default)
    {
        // The flag is checked before any key or network work, so a disabled validator never
        // touches the private key.
        if (!_opts.AppleRealVerificationEnabled)
            return new(IsValid: false, ExpirationDate: null, AutoRenewing: false, Reason: "Validação Apple desabilitada (feature flag)");

        // All four settings are required: the bundle id goes into the JWT "bid" claim and is also
        // compared with the transaction payload.
        if (string.IsNullOrWhiteSpace(_opts.AppleKeyId) ||
            string.IsNullOrWhiteSpace(_opts.AppleIssuerId) ||
            string.IsNullOrWhiteSpace(_opts.ApplePrivateKeyPem) ||
            string.IsNullOrWhiteSpace(_opts.AppleBundleId))
        {
            _logger.LogError("[APPLE-VALIDATE] Configuração incompleta (KeyId/IssuerId/PrivateKeyPem/BundleId)");
            return new(false, null, false, "Configuração Apple incompleta");
        }

        string jwt;
        try
        {
            // A new token is signed on every call, so nothing is cached between requests.
            jwt = BuildJwt(_opts.AppleKeyId, _opts.AppleIssuerId, _opts.AppleBundleId, _opts.ApplePrivateKeyPem);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[APPLE-VALIDATE] Falha ao assinar JWT (chave EC inválida?)");
            return new(false, null, false, "Falha ao montar credencial Apple");
        }

        var baseHost = !string.IsNullOrWhiteSpace(_opts.AppleStoreKitBaseUrl)
            ? _opts.AppleStoreKitBaseUrl.TrimEnd('/')
            : _opts.AppleUseSandbox ? SandboxHost : ProdHost;
        // Escaping keeps a token that contains "/" or "?" inside a single path segment.
        var url = baseHost + "/inApps/v1/subscriptions/" + Uri.EscapeDataString(purchaseToken);

        try
        {
            // Disposing a factory-created client leaves the pooled handler, which the factory
            // owns, in place.
            using var http = _httpClientFactory.CreateClient("AppleStoreKit");
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

            using var resp = await http.SendAsync(req, ct);
            // A 404 gets its own reason before the generic non-success branch.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new(IsValid: false, ExpirationDate: null, AutoRenewing: false, Reason: "Transação não encontrada na App Store");

            if (!resp.IsSuccessStatusCode)
            {
                // The body is cut to 500 characters before logging, so a large error page can't
                // flood the log.
                var body = await resp.Content.ReadAsStringAsync(ct);
                _logger.LogWarning("[APPLE-VALIDATE] HTTP {Status} de {Url}. body={Body}",
                    resp.StatusCode, url, body.Length > 500 ? body[..500] : body);
                return new(IsValid: false, ExpirationDate: null, AutoRenewing: false,
                    Reason: $"HTTP {(int)resp.StatusCode} da App Store");
            }

            var json = await resp.Content.ReadAsStringAsync(ct);

            // Matching is case-insensitive, on top of the explicit JsonPropertyName mappings.
            var parsed = JsonSerializer.Deserialize<AppleStatusResponse>(json, _jsonOpts);
            if (parsed?.Data is null || parsed.Data.Length == 0)
                return new(IsValid: false, ExpirationDate: null, AutoRenewing: false, Reason: "Resposta Apple sem data");

            // Any data entries or transactions after the first are ignored.
            var data = parsed.Data[0];
            var lastTx = data.LastTransactions?.FirstOrDefault();
            if (lastTx is null)
                return new(IsValid: false, ExpirationDate: null, AutoRenewing: false, Reason: "Apple não devolveu lastTransactions");

            // A null or malformed renewal payload is tolerated: it only forces AutoRenewing to
            // false.
            var info = ParseJwsPayload<AppleTransactionInfo>(lastTx.SignedTransactionInfo);
            var renewal = ParseJwsPayload<AppleRenewalInfo>(lastTx.SignedRenewalInfo);

            if (info is null)
                return new(IsValid: false, ExpirationDate: null, AutoRenewing: false, Reason: "Falha ao parsear signedTransactionInfo");

            // bundleId do subscription Apple precisa bater com o nosso. Se vier
            // outro bundleId (ex: cliente reusando token de outro app, ou sandbox
            // de teste com config errada), rejeita.
            if (!string.IsNullOrEmpty(info.BundleId) &&
                !info.BundleId.Equals(_opts.AppleBundleId, StringComparison.OrdinalIgnoreCase))
            {
                // This is reached only when the payload's bundleId is present and differs ignoring
                // case; a missing or empty bundleId skips the check.
                _logger.LogWarning("[APPLE-VALIDATE] bundleId divergente. expected={Expected} got={Got}",
                    _opts.AppleBundleId, info.BundleId);
                return new(false, null, false, "bundleId divergente");
            }

            // productId informado pelo client precisa bater com o da transação Apple.
            if (!string.IsNullOrEmpty(info.ProductId) &&
                !info.ProductId.Equals(productId, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("[APPLE-VALIDATE] productId divergente. expected={Expected} got={Got}",
                    productId, info.ProductId);
                return new(false, null, false, "productId divergente");
            }

            // expiresDate is in milliseconds since the Unix epoch, so 1500 becomes 1.5 seconds
            // past the epoch. A missing value stays null.
            DateTimeOffset? expiresAt = info.ExpiresDate.HasValue
                ? DateTimeOffset.FromUnixTimeMilliseconds(info.ExpiresDate.Value)
                : null;

            // A missing expiry counts as invalid. The computed expiry is still returned so callers
            // can see when it lapsed. An expiry exactly equal to now passes, because the test is
            // strictly less than.
            if (expiresAt is null || expiresAt < DateTimeOffset.UtcNow)
                return new(IsValid: false, ExpirationDate: expiresAt, AutoRenewing: false,
                    Reason: "Assinatura Apple expirada ou sem expiresDate");

            // Only a status of exactly 1 counts as renewing; a null renewal payload or any other
            // value gives false.
            var autoRenewing = renewal?.AutoRenewStatus == 1;
            // Null fields appear as empty text here, for example "type=;inAppOwnership=".
            return new(IsValid: true, ExpirationDate: expiresAt, AutoRenewing: autoRenewing,
                Reason: null,
                RawState: $"type={info.Type};inAppOwnership={info.InAppOwnershipType}");
        }
        catch (Exception ex)
        {
            // The reason carries only the exception type name, such as "Exceção:
            // HttpRequestException". A cancelled request lands here too.
            _logger.LogError(ex, "[APPLE-VALIDATE] Erro na chamada à App Store Server API");
            return new(false, null, false, "Exceção: " + ex.GetType().Name);
        }
    }

    // ─── Helpers ───

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Builds an ES256 token with the key id in the header, issuer as iss, audience
    /// "appstoreconnect-v1", the bundle id as "bid", and a 20-minute window.
    /// </summary>
    private static string BuildJwt(string keyId, string issuerId, string bundleId, string privateKeyPem)
    {
        // The ECDsa object is disposed when the method returns, after WriteToken has already
        // produced the signed string.
        using var ecdsa = ECDsa.Create();
        // An invalid PEM throws here, and ValidateAsync maps that to "Falha ao montar credencial
        // Apple".
        ecdsa.ImportFromPem(privateKeyPem);

        var key = new ECDsaSecurityKey(ecdsa) { KeyId = keyId };
        // Desabilita o cache de providers: cada JWT é gerado sob demanda e a
        // chave ECDsa é descartada ao fim deste método.
        key.CryptoProviderFactory = new CryptoProviderFactory
        {
            CacheSignatureProviders = false
        };

        // EcdsaSha256 is the ES256 algorithm, which needs a P-256 key.
        var creds = new SigningCredentials(key, SecurityAlgorithms.EcdsaSha256);

        // One timestamp feeds both nbf and exp, so the window is exactly 20 minutes.
        var now = DateTime.UtcNow;
        var token = new JwtSecurityToken(
            issuer:    issuerId,
            audience:  "appstoreconnect-v1",
            claims:    new[] { new Claim("bid", bundleId) },
            notBefore: now,
            expires:   now.AddMinutes(20),
            signingCredentials: creds);

        // The output is the compact form header.payload.signature.
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>
    /// JWS do Apple = base64url(header).base64url(payload).base64url(signature).
    /// Só o payload é decodificado; a assinatura não é verificada aqui, pois o
    /// JWS vem direto da App Store Server API.
    /// Retorna null se o JWS estiver malformado.
    /// </summary>
    private static T? ParseJwsPayload<T>(string? jws) where T : class
    {
        // A null or empty JWS gives null, just like a malformed one.
        if (string.IsNullOrEmpty(jws)) return null;
        var parts = jws.Split('.');
        // The input must have exactly three dot-separated segments; for example "a.b" returns
        // null.
        if (parts.Length != 3) return null;

        try
        {
            // Only the middle segment is decoded; the header and signature are ignored.
            var payload = Base64UrlDecode(parts[1]);
            return JsonSerializer.Deserialize<T>(payload, _jsonOpts);
        }
        catch
        {
            // Bad base64 or JSON that doesn't deserialize both end here as null.
            return null;
        }
    }

    /// <summary>
    /// Turns base64url text into bytes by restoring the standard alphabet and padding.
    /// </summary>
    private static byte[] Base64UrlDecode(string s)
    {
        // base64url uses '-' and '_' where standard base64 uses '+' and '/'.
        s = s.Replace('-', '+').Replace('_', '/');
        // Length mod 4 decides the padding. For example, "YWI" (remainder 3) becomes "YWI=" and
        // decodes to "ab". A remainder of 1 is left as is, FromBase64String throws, and
        // ParseJwsPayload returns null.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "=";  break;
        }
        return Convert.FromBase64String(s);
    }

    // ─── DTOs ───

    private sealed class AppleStatusResponse
    {
        /// <summary>
        /// Only Data[0] is ever read by ValidateAsync.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public AppleStatusData[]? Data { get; set; }
    }

    /// <summary>
    /// Only LastTransactions[0] is read from each entry.
    /// </summary>
    private sealed class AppleStatusData
    {
        [System.Text.Json.Serialization.JsonPropertyName("lastTransactions")]
        public AppleLastTransaction[]? LastTransactions { get; set; }
    }

    /// <summary>
    /// Both fields are JWS strings that ParseJwsPayload decodes without checking the signature.
    /// </summary>
    private sealed class AppleLastTransaction
    {
        [System.Text.Json.Serialization.JsonPropertyName("signedTransactionInfo")]
        public string? SignedTransactionInfo { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("signedRenewalInfo")]
        public string? SignedRenewalInfo { get; set; }
    }

    /// <summary>
    /// The deserialization target for the signedTransactionInfo payload. BundleId and ProductId
    /// drive the match checks, ExpiresDate drives the expiry, and Type and InAppOwnershipType only
    /// feed RawState.
    /// </summary>
    private sealed class AppleTransactionInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("bundleId")]
        public string? BundleId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("productId")]
        public string? ProductId { get; set; }

        /// <summary>
        /// The value is in epoch milliseconds, not seconds; FromUnixTimeMilliseconds depends on
        /// that.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("expiresDate")]
        public long? ExpiresDate { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public string? Type { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("inAppOwnershipType")]
        public string? InAppOwnershipType { get; set; }
    }

    /// <summary>
    /// The deserialization target for the signedRenewalInfo payload; only the auto-renew status is
    /// read.
    /// </summary>
    private sealed class AppleRenewalInfo
    {
        /// <summary>
        /// ValidateAsync treats the value 1 as auto-renewing.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("autoRenewStatus")]
        public int? AutoRenewStatus { get; set; }
    }
}
