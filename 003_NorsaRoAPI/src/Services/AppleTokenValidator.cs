/*
 * Validates Apple-issued JWT id tokens and returns the resulting claims principal. ValidateAsync
 * checks that the token is readable, gets signing keys from GetKeysAsync and builds fresh
 * validation parameters from configuration on each call. GetKeysAsync serves keys from the memory
 * cache, or downloads them through FetchJwksAsync while holding a single-permit semaphore. When no
 * cached key matches the token's key id, the keys are force-refreshed and validation is tried
 * exactly once more. Issuer, lifetime and signature are always checked, while audience is checked
 * only when client ids are configured.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;

namespace NorsaRo.API.Services;

/// <summary>
/// Validates Apple idTokens by downloading and caching Apple's public signing keys (JWKS)
/// at <c>https://appleid.apple.com/auth/keys</c>.
///
/// Keys are cached in <see cref="IMemoryCache"/> and re-fetched when a token references an
/// unknown <c>kid</c> or when the cache entry expires.
/// </summary>
public class AppleTokenValidator : IAppleTokenValidator
{
    private const string AppleIssuer = "https://appleid.apple.com";
    private const string JwksUrl = "https://appleid.apple.com/auth/keys";
    private const string KeysCacheKey = "apple:jwks:keys";
    /// <summary>
    /// Passed to _cache.Set as an expiration relative to the time of the fetch, so the keys are
    /// downloaded again at most every 12 hours unless a refresh is forced.
    /// </summary>
    private static readonly TimeSpan KeysCacheTtl = TimeSpan.FromHours(12);

    private readonly HttpClient _httpClient;
    private readonly IMemoryCache _cache;
    private readonly IConfiguration _configuration;
    private readonly ILogger<AppleTokenValidator> _logger;
    /// <summary>
    /// One permit serializes JWKS downloads among concurrent callers of this instance.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public AppleTokenValidator(HttpClient httpClient, IMemoryCache cache, IConfiguration configuration, ILogger<AppleTokenValidator> logger)
    {
        _httpClient = httpClient;
        _cache = cache;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Empty or unreadable tokens throw SecurityTokenException before any keys are fetched.
    /// Failures raised by the handler, such as an expired token, propagate to the caller unchanged.
    /// </summary>
    public async Task<ClaimsPrincipal> ValidateAsync(string idToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(idToken))
            throw new SecurityTokenException("Apple id_token is empty.");

        var handler = new JwtSecurityTokenHandler();
        // Keeps raw claim names such as `sub` and `email_verified` in the principal.
        handler.InboundClaimTypeMap.Clear();

        if (!handler.CanReadToken(idToken))
            throw new SecurityTokenException("Apple id_token is not a valid JWT.");

        var keys = await GetKeysAsync(forceRefresh: false, cancellationToken);
        var validationParameters = BuildValidationParameters(keys);

        try
        {
            return handler.ValidateToken(idToken, validationParameters, out _);
        }
        catch (SecurityTokenSignatureKeyNotFoundException)
        {
            // Apple rotated their keys. Force one JWKS refresh and retry once.
            _logger.LogInformation("[APPLE AUTH] Signing key not found, refreshing JWKS and retrying.");
            // Only a missing key triggers this path. If the refreshed keys still lack the token's
            // key id, the retry throws and the exception reaches the caller.
            keys = await GetKeysAsync(forceRefresh: true, cancellationToken);
            validationParameters = BuildValidationParameters(keys);
            return handler.ValidateToken(idToken, validationParameters, out _);
        }
    }

    private TokenValidationParameters BuildValidationParameters(IEnumerable<SecurityKey> keys)
    {
        // Audience is the Service ID or the Bundle ID.
        // We accept any of the configured values so the same backend serves both surfaces.
        var clientIds = _configuration.GetSection("Apple:ClientIds").Get<List<string>>();
        if (clientIds == null || clientIds.Count == 0)
        {
            var single = _configuration["Apple:ClientId"];
            if (!string.IsNullOrWhiteSpace(single))
                clientIds = new List<string> { single };
        }

        // False only when neither setting yields a value. ValidAudiences is then null and is not
        // consulted.
        var validateAudience = clientIds is { Count: > 0 };
        if (!validateAudience)
            _logger.LogWarning("[APPLE AUTH] Audience validation disabled: configure Apple:ClientIds with your Service ID / Bundle ID.");

        return new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = AppleIssuer,
            ValidateAudience = validateAudience,
            ValidAudiences = clientIds,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromMinutes(5),
            ValidateIssuerSigningKey = true,
            IssuerSigningKeys = keys
        };
    }

    private async Task<IEnumerable<SecurityKey>> GetKeysAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        // Fast path without taking the lock. A forced refresh skips it and always ends in a
        // download.
        if (!forceRefresh && _cache.TryGetValue(KeysCacheKey, out List<SecurityKey>? cached) && cached is not null)
            return cached;

        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            // Double-check inside the lock in case another caller already refreshed.
            if (!forceRefresh && _cache.TryGetValue(KeysCacheKey, out cached) && cached is not null)
                return cached;

            // If the fetch throws, the cache is left untouched, the exception propagates and the
            // finally block still releases the lock.
            var fresh = await FetchJwksAsync(cancellationToken);
            _cache.Set(KeysCacheKey, fresh, KeysCacheTtl);
            return fresh;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private async Task<List<SecurityKey>> FetchJwksAsync(CancellationToken cancellationToken)
    {
        // A configured Apple:JwksUrl overrides the built-in endpoint.
        using var response = await _httpClient.GetAsync(_configuration["Apple:JwksUrl"] ?? JwksUrl, cancellationToken);
        // A non-success HTTP status throws HttpRequestException here, before the body is read.
        response.EnsureSuccessStatusCode();

        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("keys", out var keysArray) || keysArray.ValueKind != JsonValueKind.Array)
            throw new SecurityTokenException("Apple JWKS response missing 'keys' array.");

        var rsaKeys = new List<SecurityKey>(keysArray.GetArrayLength());
        foreach (var jwk in keysArray.EnumerateArray())
        {
            var kty = jwk.TryGetProperty("kty", out var ktyEl) ? ktyEl.GetString() : null;
            // Only RSA keys are loaded; tokens signed with other key types
            // fail signature verification.
            if (!string.Equals(kty, "RSA", StringComparison.Ordinal))
                continue;

            var kid = jwk.TryGetProperty("kid", out var kidEl) ? kidEl.GetString() : null;
            var n = jwk.TryGetProperty("n", out var nEl) ? nEl.GetString() : null;
            var e = jwk.TryGetProperty("e", out var eEl) ? eEl.GetString() : null;
            // Entries missing the modulus or exponent are skipped without a message.
            if (n is null || e is null) continue;

            var parameters = new RSAParameters
            {
                Modulus = Base64UrlEncoder.DecodeBytes(n),
                Exponent = Base64UrlEncoder.DecodeBytes(e)
            };

            var rsa = RSA.Create();
            rsa.ImportParameters(parameters);
            // KeyId carries the JWK's kid so the handler can match it against the token header's
            // key id. A missing kid leaves it null.
            var rsaKey = new RsaSecurityKey(rsa) { KeyId = kid };
            rsaKeys.Add(rsaKey);
        }

        // At least one usable RSA key is required, and an empty result throws here instead of
        // being cached.
        if (rsaKeys.Count == 0)
            throw new SecurityTokenException("Apple JWKS returned no RSA keys.");

        return rsaKeys;
    }
}
