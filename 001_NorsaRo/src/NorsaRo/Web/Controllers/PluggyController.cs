/*
 * Renders an Open Finance hub page and relays the browser's JSON calls to a backend API through
 * the named "API" HttpClient. Index first checks premium status through PremiumHelper and
 * redirects to a paywall when access is denied. Otherwise it preloads two lists into ViewBag for
 * the page's scripts. Every relay action calls SetAuthHeader first, so the shared client carries
 * the user's bearer token, then sends the request and hands the upstream response to
 * ProxyJsonResponse. ProxyJsonResponse returns the upstream status and body as JSON, or a 502 JSON
 * error when the upstream answered with HTML.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Helpers;
using NorsaRo.Web.Models.DTOs;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Json;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Every action requires an authenticated user, because the claims read below (UsuarioId,
/// AccessToken) only exist for a signed-in principal.
/// </summary>
[Authorize]
public class PluggyController : Controller
{
    /// <summary>
    /// One client per controller instance: SetAuthHeader writes its DefaultRequestHeaders and
    /// ImportHistory changes its Timeout, so those changes affect every request this instance
    /// sends.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Kept so PremiumHelper can build its own authenticated client, separate from _httpClient.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<PluggyController> _logger;

    public PluggyController(IHttpClientFactory httpClientFactory, ILogger<PluggyController> logger)
    {
        // The "API" client's base address and handlers are configured elsewhere; the relative
        // paths used below such as "api/pluggy/status" resolve against it.
        _httpClient = httpClientFactory.CreateClient("API");
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Gets the user ID from the user's claims.
    /// </summary>
    private short GetUsuarioId()
    {
        var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        return short.TryParse(claim?.Value, out var uid) ? uid : (short)0;
    }

    /// <summary>
    /// Sets the Authorization header with the JWT token from the cookie-based claims, or from the session as a fallback.
    /// </summary>
    private void SetAuthHeader()
    {
        // Records where the token came from, only for the debug log below.
        var tokenSource = "Cookie";
        // The token claim in the auth cookie is tried first; the session value is read only when
        // the claim is missing or empty.
        var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (string.IsNullOrEmpty(token))
        {
            token = HttpContext.Session.GetString("AccessToken");
            if (!string.IsNullOrEmpty(token)) tokenSource = "SessionFallback";
        }
        // With no token from either source, no Authorization header is set and the request goes
        // out without one.
        if (!string.IsNullOrEmpty(token))
        {
            // Set before the inspection block, so a token that fails to decode is still sent.
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            try
            {
                // ReadJwtToken only parses the token and does not validate its signature or
                // lifetime; the values are read for logging only.
                var jwt = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(token);
                var tokenUid = jwt.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;
                var tokenSub = jwt.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
                var tokenExp = jwt.ValidTo;
                var cookieUid = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;
                var cookieName = User.Identity?.Name;
                // Compares the cookie's UsuarioId with the one inside the token as strings; when
                // both are missing the comparison is null == null, which logs match=True.
                var sameUid = cookieUid == tokenUid;
                _logger.LogWarning(
                    "[AUTH-DEBUG] source={Source} cookie={CookieUid}/{CookieName} tokenUid={TokenUid} tokenSub={TokenSub} tokenExp={Exp} match={Match} sessionId={Sid}",
                    tokenSource, cookieUid, cookieName, tokenUid, tokenSub, tokenExp, sameUid, HttpContext.Session.Id);
            }
            catch (Exception ex)
            {
                // Decoding failures are logged and swallowed, so a non-JWT token never stops the
                // request that follows.
                _logger.LogWarning(ex, "[AUTH-DEBUG] Failed to decode token for inspection");
            }
        }
    }

    /// <summary>
    /// Obtém o estado premium do usuário via API
    /// </summary>
    private async Task<(bool HasAccess, bool IsPremium, int TrialDaysRemaining, PremiumStatusDTO? premiumStatus)> CheckOpenFinanceAccessAsync()
    {
        PremiumStatusDTO? premiumStatus = null;
        try
        {
            // Uses a client built from the cookie principal rather than _httpClient, so this call
            // does not depend on SetAuthHeader.
            var premiumClient = PremiumHelper.CreateAuthenticatedClient(_httpClientFactory, User);
            premiumStatus = await PremiumHelper.GetPremiumStatusAsync(premiumClient);

            // Access is granted only when HasPremiumFeatures is explicitly true; a null status or
            // a false flag falls through to the denied result.
            if (premiumStatus?.HasPremiumFeatures == true)
            {
                // A missing trial count becomes 0, so callers can compare it numerically without
                // null checks.
                return (true, premiumStatus.IsPremium, premiumStatus.TrialDaysRemaining ?? 0, premiumStatus);
            }
        }
        catch (Exception ex)
        {
            // Any failure in the premium lookup counts as no access, so an API outage sends the
            // user to the paywall instead of an error page.
            _logger.LogWarning(ex, "[PLUGGY-WEB] Error checking premium access");
        }

        // premiumStatus is returned even on denial so PaywallUrl can use whatever status was
        // fetched; it stays null if the call threw.
        return (false, false, 0, premiumStatus);
    }

    /// <summary>
    /// GET /Pluggy — Main pluggy page (hub)
    /// Premium feature - Open Finance
    /// </summary>
    public async Task<IActionResult> Index()
    {
        // Must run before the two GETs below so they carry the bearer token.
        SetAuthHeader();

        var (hasOpenFinanceAccess, isPremium, trialDaysRemaining, premiumStatus) = await CheckOpenFinanceAccessAsync();
        if (!hasOpenFinanceAccess)
        {
            // The "openfinance" argument is passed to PaywallUrl together with the fetched status.
            return Redirect(PremiumHelper.PaywallUrl(premiumStatus, "openfinance"));
        }

        ViewBag.IsPremium = isPremium;
        ViewBag.TrialDaysRemaining = trialDaysRemaining;
        // Trial is active only for non-premium users with days left: isPremium false and 5 days
        // gives true; isPremium true gives false whatever the count.
        ViewBag.IsTrialActive = !isPremium && trialDaysRemaining > 0;
        // A missing OpenFinanceMax becomes 0.
        ViewBag.MaxBancos = premiumStatus?.OpenFinanceMax ?? 0;

        try
        {
            // Load categories and accounts for the confirm form
            var catTask = _httpClient.GetAsync("api/Categorias?activeOnly=true");
            // Both GETs start before either is awaited, so they run concurrently.
            var contasTask = _httpClient.GetAsync("api/Contas?activeOnly=true");
            // After WhenAll both tasks have completed, so reading .Result below does not block.
            await Task.WhenAll(catTask, contasTask);

            // A non-success status yields "[]", so the view always receives a JSON array string.
            ViewBag.CategoriasJson = catTask.Result.IsSuccessStatusCode
                ? await catTask.Result.Content.ReadAsStringAsync() : "[]";
            ViewBag.ContasJson = contasTask.Result.IsSuccessStatusCode
                ? await contasTask.Result.Content.ReadAsStringAsync() : "[]";

            // Status and transactions are not preloaded; empty placeholders only
            ViewBag.StatusJson = "{}";
            // The page loads status and transactions later through GetStatus and GetTransactions;
            // these are empty JSON shapes for it to start from.
            ViewBag.TransactionsJson = "{\"transactions\":[]}";
        }
        catch (Exception ex)
        {
            // On any exception all four ViewBag values are reset to empty JSON, so the view still
            // renders with the same keys.
            _logger.LogError(ex, "[PLUGGY-WEB] Error loading Pluggy Index");
            ViewBag.StatusJson = "{}";
            ViewBag.TransactionsJson = "{\"transactions\":[]}";
            ViewBag.CategoriasJson = "[]";
            ViewBag.ContasJson = "[]";
        }

        // Reached on both the success and the failure path of the preload.
        return View();
    }

    [HttpPost]
    public async Task<IActionResult> CreateConnectToken()
    {
        SetAuthHeader();
        // Sends a POST with no body; the upstream response goes to the client unchanged through
        // ProxyJsonResponse.
        var response = await _httpClient.PostAsync("api/pluggy/connect-token", null);
        // The upstream status code is passed through, so an API 4xx or 5xx reaches the browser
        // with the same code.
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> Sync([FromBody] object payload)
    {
        SetAuthHeader();
        // The body is bound as a plain object and re-serialized by PostAsJsonAsync, so the JSON is
        // forwarded without being checked against any model.
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/sync", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> Connect()
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsync("api/pluggy/connect", null);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> ProcessConnection([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/process-connection", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpGet]
    public async Task<IActionResult> GetStatus()
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync("api/pluggy/status");
        return await ProxyJsonResponse(response);
    }

    [HttpGet]
    public async Task<IActionResult> GetTransactions(string status = "PENDING",
        short? contaId = null, int? connectionId = null, int page = 1, int pageSize = 30)
    {
        SetAuthHeader();
        // The parameters are placed into the query as given; the defaults produce
        // "status=PENDING&page=1&pageSize=30", and contaId 3 then appends "&contaId=3".
        var url = $"api/pluggy/transactions?status={status}&page={page}&pageSize={pageSize}";
        if (contaId.HasValue) url += $"&contaId={contaId}";
        if (connectionId.HasValue) url += $"&connectionId={connectionId}";
        var response = await _httpClient.GetAsync(url);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> ConfirmTransaction([FromBody] object payload)
    {
        // Unlike the other relays, this action logs the payload and the response and does not use
        // ProxyJsonResponse, so it skips the HTML check and returns the upstream body as JSON with
        // the upstream status.
        try
        {
            SetAuthHeader();

            _logger.LogInformation("[PLUGGY-WEB] ConfirmTransaction called with payload: {Payload}",
                JsonSerializer.Serialize(payload));

            var response = await _httpClient.PostAsJsonAsync("api/pluggy/confirm", payload);

            var body = await response.Content.ReadAsStringAsync();
            _logger.LogInformation("[PLUGGY-WEB] ConfirmTransaction API responded {StatusCode}: {Content}",
                (int)response.StatusCode, body.Length > 500 ? body[..500] : body);

            return new ContentResult
            {
                StatusCode = (int)response.StatusCode,
                Content = body,
                ContentType = "application/json"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY-WEB] ConfirmTransaction EXCEPTION");
            // Any exception, including a failed connection, becomes a 500 carrying the exception
            // message.
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpPost]
    public async Task<IActionResult> ConfirmBatch([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/confirm-batch", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> LinkTransaction([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/link", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> DiscardTransaction([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/discard", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> DiscardBatch([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/discard-batch", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> ReconcileTransfer([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/reconcile-transfer", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpGet]
    public async Task<IActionResult> SuggestedTransfers()
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync("api/pluggy/transferencias/detectar");
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> DismissTransferSuggestion([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/dismiss-transfer-suggestion", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> ReconcileInvoice([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/reconcile-invoice", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> DismissBillPaymentSuggestion([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/dismiss-bill-payment-suggestion", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpGet]
    public async Task<IActionResult> GetAccountMappings(int? connectionId = null)
    {
        SetAuthHeader();
        var url = "api/pluggy/accounts";
        // connectionId is the only possible parameter, so it is appended with "?" rather than "&".
        if (connectionId.HasValue) url += $"?connectionId={connectionId}";
        var response = await _httpClient.GetAsync(url);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> MapAccount([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/map-account", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> AutoCreateAccount([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/auto-create-account", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> EditDescription([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/edit-description", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> RestoreTransaction([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/restore-transaction", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> Disconnect([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/disconnect", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> ForceSync([FromBody] object payload)
    {
        SetAuthHeader();
        // Sends to the same endpoint as Sync with the same payload handling.
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/sync", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> PreviewHistory([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/preview-history", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> ImportHistory([FromBody] object payload)
    {
        SetAuthHeader();
        // HttpClient allows Timeout to change only before its first request; this works because
        // SetAuthHeader sends nothing and this request is the instance's first.
        _httpClient.Timeout = TimeSpan.FromMinutes(6);
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/import-history", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> LogSyncIssue([FromBody] object payload)
    {
        // Forwards a client-reported sync issue to the API. The response is
        // not proxied; the caller always gets a success result.
        try
        {
            SetAuthHeader();
            // The upstream response is ignored; only exceptions thrown by the send reach the catch
            // below.
            await _httpClient.PostAsJsonAsync("api/pluggy/log-client-issue", payload);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PLUGGY WEB] LogSyncIssue forward failed");
        }
        // The caller gets success whether or not the forward worked, so reporting an issue never
        // becomes a client error.
        return Ok(new { success = true });
    }

    [HttpGet]
    public async Task<IActionResult> GetSubcategorias(short categoriaId)
    {
        SetAuthHeader();
        // categoriaId is a short bound from the query or route and is placed into the path.
        var response = await _httpClient.GetAsync($"api/Subcategorias/ByCategoria/{categoriaId}");
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> SyncConnectors()
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsync("api/pluggy/sync-connectors", null);
        return await ProxyJsonResponse(response);
    }

    [HttpGet]
    public async Task<IActionResult> GetPluggyCategories()
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync("api/pluggy/categories");
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> MapBancoManual([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/map-banco", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpGet]
    public async Task<IActionResult> GetBancos()
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync("api/pluggy/admin/bancos-mapping");
        return await ProxyJsonResponse(response);
    }

    [HttpGet]
    public async Task<IActionResult> GetConnectors()
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync("api/pluggy/connectors");
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> AutoCreateAllUnmapped()
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsync("api/pluggy/auto-create-all-unmapped", null);
        return await ProxyJsonResponse(response);
    }

    [HttpGet]
    public async Task<IActionResult> ReplaceCandidates(int mappingId)
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync($"api/pluggy/replace-candidates/{mappingId}");
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> ReplaceAccount([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/replace-account", payload);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> AutoCreateCategoryMappings()
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsync("api/pluggy/auto-create-category-mappings", null);
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> AutoConfirmTransactions()
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsync("api/pluggy/auto-confirm-transactions", null);
        return await ProxyJsonResponse(response);
    }

    // -----------------------------------------------------------------------
    // Preferences
    // -----------------------------------------------------------------------

    [HttpGet]
    public async Task<IActionResult> GetPreferences()
    {
        SetAuthHeader();
        var response = await _httpClient.GetAsync("api/pluggy/preferences");
        return await ProxyJsonResponse(response);
    }

    [HttpPost]
    public async Task<IActionResult> SavePreferences([FromBody] object payload)
    {
        SetAuthHeader();
        var response = await _httpClient.PostAsJsonAsync("api/pluggy/preferences", payload);
        return await ProxyJsonResponse(response);
    }

    // -----------------------------------------------------------------------
    // Helpers
    // -----------------------------------------------------------------------

    private async Task<IActionResult> ProxyJsonResponse(HttpResponseMessage response)
    {
        // The body is read once and reused, both for HTML detection and as the returned content.
        var body = await response.Content.ReadAsStringAsync();
        // A missing Content-Type becomes "", which does not match "html".
        var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
        // Leading whitespace is ignored, so a body of "  <html>" still starts with "<".
        var trimmed = (body ?? string.Empty).TrimStart();
        // Either test is enough: a body starting with "<" or a Content-Type such as "text/html"
        // marks the response as HTML.
        var looksLikeHtml = trimmed.StartsWith("<", StringComparison.Ordinal)
                            || contentType.Contains("html", StringComparison.OrdinalIgnoreCase);

        // If the API returned an HTML error page, log it server-side and
        // answer the client with a clean JSON payload instead of raw HTML.
        if (looksLikeHtml)
        {
            // Taken from the request that produced the response, so the log shows which upstream
            // path failed; empty when the request is unavailable.
            var path = response.RequestMessage?.RequestUri?.PathAndQuery ?? "";
            var method = response.RequestMessage?.Method?.Method ?? "";
            // At most the first 200 characters go into the log, the diagnostic entry and the
            // client error.
            var sample = body.Length > 200 ? body[..200] : body;
            // Read straight from the claims for the log; the diagnostic entry below sends
            // usuarioId as 0.
            var uid = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;

            _logger.LogError(
                "[PLUGGY-PROXY] Upstream returned non-JSON. uid={Uid} method={Method} path={Path} status={Status} upstreamCt={Ct} bodySample={Sample}",
                uid, method, path, (int)response.StatusCode, contentType, sample);

            // Send a diagnostic entry to the API without waiting for it.
            try
            {
                // Anonymous object serialized to JSON for the log-client-issue endpoint, with the
                // method, path, content type, status and sample packed into rawResponse.
                var diag = new
                {
                    usuarioId = 0,
                    operation = "PROXY",
                    operationType = "upstream_html_response",
                    pluggyStatus = (int)response.StatusCode,
                    pluggyRetries = 0,
                    rawResponse = $"{method} {path} ct={contentType} status={(int)response.StatusCode} sample={sample}"
                };
                // The task is discarded, not awaited: the 502 below is returned without waiting,
                // and the catch covers only exceptions thrown while starting the send.
                _ = _httpClient.PostAsJsonAsync("api/pluggy/log-client-issue", diag);
            }
            catch
            {
                // Best-effort — never let logging break the response
            }

            // Status 502 with a JSON body carrying the upstream status, path, content type and
            // sample, so the page can parse every error from this proxy as JSON.
            return new ContentResult
            {
                // 502 marks this as an upstream issue.
                StatusCode = 502,
                Content = JsonSerializer.Serialize(new
                {
                    error = "upstream_returned_html",
                    statusCode = (int)response.StatusCode,
                    path,
                    contentType,
                    bodySample = sample
                }),
                ContentType = "application/json"
            };
        }

        // Non-HTML responses pass through with the upstream status and body, labeled
        // application/json whatever type the upstream declared.
        return new ContentResult
        {
            StatusCode = (int)response.StatusCode,
            Content = body,
            ContentType = "application/json"
        };
    }
}
