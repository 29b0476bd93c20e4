/*
 * Wraps the Pluggy REST API. It authenticates with a client id and secret, caches the API key it
 * gets back, and exposes calls for connect tokens, items, accounts, transactions, connectors and
 * categories. Credentials and the sandbox flag come from configuration first, and from the
 * Parametros table of the database context only when the setting is blank. Every public call
 * except GetAccessTokenAsync and GetAllItemsAsync starts with SetAuthHeaderAsync, which writes the
 * key into the shared HttpClient's default headers so later requests carry it. List endpoints are
 * read page by page until the page count reported by the API is reached.
 */
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Services;

/// <summary>
/// The token cache lives in this instance's fields, so a key is reused only as long as the same
/// instance is.
/// </summary>
public class PluggyApiClient : IPluggyApiClient
{
    /// <summary>
    /// Configured in the constructor, and its default headers are rewritten by SetAuthHeaderAsync,
    /// so this client is mutable state shared by all calls on the instance.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Read only for the fallback Parametros lookups of the credentials and the sandbox flag.
    /// </summary>
    private readonly AlvaVanContext _context;
    private readonly IConfiguration _configuration;
    private readonly ILogger<PluggyApiClient> _logger;

    /// <summary>
    /// Key returned by the /auth call. Together with _tokenExpiry it lets repeated calls reuse one
    /// key instead of authenticating each time.
    /// </summary>
    private string? _cachedToken;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first GetAccessTokenAsync call always treats the cache
    /// as expired and authenticates.
    /// </summary>
    private DateTime _tokenExpiry = DateTime.MinValue;

    public PluggyApiClient(
        HttpClient httpClient,
        AlvaVanContext context,
        IConfiguration configuration,
        ILogger<PluggyApiClient> logger)
    {
        _httpClient = httpClient;
        _context = context;
        _configuration = configuration;
        _logger = logger;

        // A blank or missing Pluggy:BaseUrl falls back to the built-in host. A non-blank value
        // must be an absolute URI, or the Uri constructor throws.
        var baseUrl = configuration["Pluggy:BaseUrl"];
        _httpClient.BaseAddress = new Uri(
            string.IsNullOrWhiteSpace(baseUrl) ? "https://api.pluggy.ai" : baseUrl);
        // The 180-second limit applies to each request separately. RefreshItemAsync polls with
        // many short requests, so its total wait is not bounded by this value.
        _httpClient.Timeout = TimeSpan.FromSeconds(180);
    }

    /// <summary>
    /// Reads Pluggy credentials. Now sourced from environment variables/secrets
    /// (Pluggy:ClientId / Pluggy:ClientSecret) instead of plaintext DB rows.
    /// Falls back to legacy DB Parametros during migration window — emits
    /// a warning so we know to retire it.
    /// </summary>
    private async Task<(string ClientId, string ClientSecret)> GetCredentialsAsync()
    {
        var clientId = _configuration["Pluggy:ClientId"];
        var clientSecret = _configuration["Pluggy:ClientSecret"];

        // Each credential falls back on its own, so the id may come from configuration while the
        // secret comes from the database, or the reverse.
        if (string.IsNullOrWhiteSpace(clientId))
        {
            clientId = await _context.Parametros
                .Where(p => p.ParametroId == "PLUGGY_CLIENT_ID")
                .Select(p => p.ParametroValor)
                .FirstOrDefaultAsync();
            // The warning is logged only when the database actually supplied a value. A missing
            // row leaves clientId blank and is reported by the check further down.
            if (!string.IsNullOrWhiteSpace(clientId))
                _logger.LogWarning("[PLUGGY] ClientId resolved from DB Parametro (legacy). Set Pluggy__ClientId env var to migrate.");
        }

        if (string.IsNullOrWhiteSpace(clientSecret))
        {
            clientSecret = await _context.Parametros
                .Where(p => p.ParametroId == "PLUGGY_CLIENT_SEC")
                .Select(p => p.ParametroValor)
                .FirstOrDefaultAsync();
            if (!string.IsNullOrWhiteSpace(clientSecret))
                _logger.LogWarning("[PLUGGY] ClientSecret resolved from DB Parametro (legacy). Set Pluggy__ClientSecret env var to migrate.");
        }

        // Fails before any network call when either value is still blank after both sources, so no
        // auth request is ever sent with an empty credential.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            throw new InvalidOperationException(
                "Pluggy credentials not configured. Set Pluggy__ClientId / Pluggy__ClientSecret env vars (or legacy PLUGGY_CLIENT_ID / PLUGGY_CLIENT_SEC in Parametro).");

        // Trimming strips stray whitespace from configuration or database values, which would
        // otherwise be sent verbatim in the auth payload.
        return (clientId.Trim(), clientSecret.Trim());
    }

    /// <summary>
    /// Decides whether GetConnectorsAsync asks for sandbox connectors. A non-blank Pluggy:Sandbox
    /// setting wins outright: "1" or "true" in any letter case gives true, and any other text, such
    /// as "yes", gives false without reading the database. Only when the setting is blank is the
    /// PLUGGY_SANDBOX row read, and there only "1" counts as true.
    /// </summary>
    private async Task<bool> IsSandboxAsync()
    {
        var cfg = _configuration["Pluggy:Sandbox"];
        if (!string.IsNullOrWhiteSpace(cfg))
            return cfg.Trim() == "1" || cfg.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

        var valor = await _context.Parametros
            .Where(p => p.ParametroId == "PLUGGY_SANDBOX")
            .Select(p => p.ParametroValor)
            .FirstOrDefaultAsync();
        return valor?.Trim() == "1";
    }

    /// <summary>
    /// Returns the cached key while the current UTC time is before _tokenExpiry. Otherwise it posts
    /// the credentials to /auth, stores ApiKey and sets the expiry 55 minutes ahead. For example, a
    /// key fetched at 10:00 UTC is reused until just before 10:55, and the first call at or after
    /// 10:55 authenticates again.
    /// </summary>
    public async Task<string> GetAccessTokenAsync()
    {
        if (!string.IsNullOrEmpty(_cachedToken) && DateTime.UtcNow < _tokenExpiry)
            return _cachedToken;

        var (clientId, clientSecret) = await GetCredentialsAsync();
        _logger.LogInformation("[PLUGGY] Authenticating with Pluggy API...");

        // With the camelCase policy in _jsonOptions, this anonymous object is sent as clientId and
        // clientSecret properties.
        var payload = new { clientId, clientSecret };
        var response = await _httpClient.PostAsJsonAsync("/auth", payload, _jsonOptions);

        // On a non-success status, the cache fields keep their previous values, and the status is
        // rethrown after the body is logged.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogError("[PLUGGY] Auth failed: {Status} - {Error}", response.StatusCode, error);
            throw new HttpRequestException($"Pluggy auth failed: {response.StatusCode}");
        }

        var authResponse = await response.Content.ReadFromJsonAsync<PluggyAuthResponseDTO>(_jsonOptions);
        _cachedToken = authResponse?.ApiKey;
        _tokenExpiry = DateTime.UtcNow.AddMinutes(55);

        // Covers both a null response body and a missing ApiKey. The expiry is already set by
        // then, but an empty _cachedToken fails the cache test on the next call, so that call
        // authenticates again.
        if (string.IsNullOrEmpty(_cachedToken))
            throw new InvalidOperationException("Pluggy auth returned empty API key");

        _logger.LogInformation("[PLUGGY] Successfully authenticated");
        return _cachedToken;
    }

    /// <summary>
    /// The user id is sent as its decimal string in clientUserId, and only the AccessToken field of
    /// the response reaches the caller.
    /// </summary>
    public async Task<string> CreateConnectTokenAsync(short usuarioId)
    {
        await SetAuthHeaderAsync();

        var payload = new { clientUserId = usuarioId.ToString() };
        var response = await _httpClient.PostAsJsonAsync("/connect_token", payload, _jsonOptions);

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogError("[PLUGGY] CreateConnectToken failed: {Status} - {Error}", response.StatusCode, error);
            throw new HttpRequestException($"Failed to create connect token: {response.StatusCode}");
        }

        var result = await response.Content.ReadFromJsonAsync<PluggyConnectTokenApiResponseDTO>(_jsonOptions);
        _logger.LogInformation("[PLUGGY] Connect token created for user {UserId}", usuarioId);
        return result!.AccessToken;
    }

    public async Task<PluggyItemResponseDTO> GetItemAsync(string itemId)
    {
        await SetAuthHeaderAsync();

        // Depends on the X-API-KEY default header that SetAuthHeaderAsync placed just above.
        // RefreshItemAsync also calls this method for its polling.
        var response = await _httpClient.GetAsync($"/items/{itemId}");

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogError("[PLUGGY] GetItem failed for {ItemId}: {Status} - {Error}", itemId, response.StatusCode, error);
            throw new HttpRequestException($"Failed to get item {itemId}: {response.StatusCode}");
        }

        return (await response.Content.ReadFromJsonAsync<PluggyItemResponseDTO>(_jsonOptions))!;
    }

    public async Task<List<PluggyAccountResponseDTO>> GetAccountsAsync(string itemId)
    {
        await SetAuthHeaderAsync();

        var response = await _httpClient.GetAsync($"/accounts?itemId={itemId}");

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogError("[PLUGGY] GetAccounts failed for item {ItemId}: {Status} - {Error}", itemId, response.StatusCode, error);
            throw new HttpRequestException($"Failed to get accounts for item {itemId}: {response.StatusCode}");
        }

        var rawJson = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(rawJson);
        // The account array is taken from the results property. If that property is absent, or
        // deserializes to null, an empty list is returned instead of throwing.
        if (doc.RootElement.TryGetProperty("results", out var resultsElement))
        {
            var deserialized = JsonSerializer.Deserialize<List<PluggyAccountResponseDTO>>(resultsElement.GetRawText(), _jsonOptions);
            return deserialized ?? [];
        }

        return [];
    }

    /// <summary>
    /// Dates are formatted as yyyy-MM-dd, so any time of day is dropped. totalPages starts at 1, so
    /// page 1 is always requested. For example, if page 1 reports TotalPages = 3, pages 2 and 3
    /// follow, 100 per page, and the results are joined in page order.
    /// </summary>
    public async Task<List<PluggyTransactionResponseDTO>> GetTransactionsAsync(string accountId, DateTime from, DateTime to)
    {
        await SetAuthHeaderAsync();

        var allTransactions = new List<PluggyTransactionResponseDTO>();
        var page = 1;
        var totalPages = 1;

        while (page <= totalPages)
        {
            var url = $"/transactions?accountId={accountId}&from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}&page={page}&pageSize=100";
            var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("[PLUGGY] GetTransactions failed for account {AccountId}: {Status} - {Error}", accountId, response.StatusCode, error);
                throw new HttpRequestException($"Failed to get transactions for account {accountId}: {response.StatusCode}");
            }

            var pageResult = await response.Content.ReadFromJsonAsync<PluggyTransactionListResponseDTO>(_jsonOptions);

            if (pageResult?.Results != null)
            {
                allTransactions.AddRange(pageResult.Results);
                // The count is taken again from every page that has results. A later page
                // reporting a smaller total ends the loop sooner, and a TotalPages of 0 on page 1
                // stops after that page. A page without Results leaves the count as it was.
                totalPages = pageResult.TotalPages;
            }

            page++;
        }

        _logger.LogInformation("[PLUGGY] Fetched {Count} transactions for account {AccountId}", allTransactions.Count, accountId);
        return allTransactions;
    }

    /// <summary>
    /// Starts an update with a PATCH carrying an empty JSON object. If that PATCH fails, the
    /// warning is logged and the current item is returned at once, without polling.
    /// </summary>
    public async Task<PluggyItemResponseDTO> RefreshItemAsync(string itemId)
    {
        await SetAuthHeaderAsync();

        _logger.LogInformation("[PLUGGY] Triggering refresh for item {ItemId}...", itemId);

        var refreshContent = new StringContent("{}", Encoding.UTF8, "application/json");
        var patchResponse = await _httpClient.PatchAsync($"/items/{itemId}", refreshContent);

        if (!patchResponse.IsSuccessStatusCode)
        {
            var error = await patchResponse.Content.ReadAsStringAsync();
            _logger.LogWarning("[PLUGGY] RefreshItem PATCH failed for {ItemId}: {Status} - {Error}", itemId, patchResponse.StatusCode, error);
            return await GetItemAsync(itemId);
        }

        // Poll until a final status is reached (max ~2 min, every 5s)
        for (int i = 0; i < 24; i++)
        {
            // The delay comes before each GET, so the status is never read immediately after the
            // PATCH. Over up to 24 rounds this gives about 120 seconds of waiting plus request
            // time.
            await Task.Delay(5000);
            try
            {
                var item = await GetItemAsync(itemId);
                var status = item.Status?.ToUpper();
                _logger.LogInformation("[PLUGGY] Item {ItemId} poll #{Poll}: status={Status}", itemId, i + 1, status);

                // Upper-casing makes the match case-insensitive. A null status, or any status
                // outside these four, keeps polling.
                if (status == "UPDATED" || status == "FINISHED" || status == "LOGIN_ERROR" || status == "OUTDATED")
                    return item;
            }
            catch (Exception ex)
            {
                // A failed poll, including an HttpRequestException thrown by GetItemAsync, is
                // logged and still uses up one round, so a passing error does not end the refresh.
                _logger.LogWarning(ex, "[PLUGGY] Error polling item {ItemId} status", itemId);
            }
        }

        _logger.LogWarning("[PLUGGY] Refresh timeout for item {ItemId} — proceeding with existing data", itemId);
        // After the last round, the item is fetched once more and returned whatever its status.
        // Unlike the polls, an error here reaches the caller.
        return await GetItemAsync(itemId);
    }

    /// <summary>
    /// A failed delete is only logged as a warning and never thrown, so callers cannot tell from
    /// this method whether the item was removed.
    /// </summary>
    public async Task DeleteItemAsync(string itemId)
    {
        await SetAuthHeaderAsync();

        var response = await _httpClient.DeleteAsync($"/items/{itemId}");

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogWarning("[PLUGGY] DeleteItem failed for {ItemId}: {Status} - {Error}", itemId, response.StatusCode, error);
        }
        else
        {
            _logger.LogInformation("[PLUGGY] Item {ItemId} deleted successfully", itemId);
        }
    }

    /// <summary>
    /// Leaves the client's default headers alone. The key is fetched once before the loop and
    /// attached to each request, both as X-API-KEY and as a Bearer authorization header.
    /// </summary>
    public async Task<List<PluggyItemSummaryDTO>> GetAllItemsAsync()
    {
        var token = await GetAccessTokenAsync();
        var allItems = new List<PluggyItemSummaryDTO>();
        var page = 1;
        var totalPages = 1;

        while (page <= totalPages)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, $"/items?page={page}&pageSize=100");
            request.Headers.Add("X-API-KEY", token);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("[PLUGGY] GetAllItems failed at page {Page}: {Status} - {Error}", page, response.StatusCode, error);
                throw new HttpRequestException($"Failed to get items: {response.StatusCode}");
            }

            var rawJson = await response.Content.ReadAsStringAsync();
            // Parsed as a JsonDocument so totalPages can be read directly. If that property is
            // missing, totalPages keeps its previous value, which is 1 on the first page, so such
            // a response ends the loop after one page.
            using var doc = JsonDocument.Parse(rawJson);

            // Extrai totalPages da resposta paginada
            if (doc.RootElement.TryGetProperty("totalPages", out var tpElement))
                totalPages = tpElement.GetInt32();

            // Extrai results
            if (doc.RootElement.TryGetProperty("results", out var resultsElement))
            {
                // Only the results array becomes DTOs. A null result adds nothing but still moves
                // on to the next page.
                var pageItems = JsonSerializer.Deserialize<List<PluggyItemSummaryDTO>>(resultsElement.GetRawText(), _jsonOptions);
                if (pageItems != null)
                    allItems.AddRange(pageItems);
            }

            page++;
        }

        _logger.LogInformation("[PLUGGY] Fetched {Count} total Items from Pluggy API", allItems.Count);
        return allItems;
    }

    /// <summary>
    /// Always sends the sandbox query flag explicitly as "true" or "false", as decided by
    /// IsSandboxAsync. Its error message carries the response body, which the other list calls only
    /// log.
    /// </summary>
    public async Task<List<PluggyConnectorListItemDTO>> GetConnectorsAsync()
    {
        await SetAuthHeaderAsync();

        // Sandbox apenas quando configurado como "1"/"true". Senão → prod.
        var sandbox = await IsSandboxAsync();
        var sandboxParam = sandbox ? "true" : "false";

        var allConnectors = new List<PluggyConnectorListItemDTO>();
        var page = 1;
        var totalPages = 1;

        while (page <= totalPages)
        {
            // Paging works as in GetAllItemsAsync: totalPages starts at 1 and is replaced by the
            // value from each page that reports one.
            var response = await _httpClient.GetAsync($"/connectors?page={page}&pageSize=100&sandbox={sandboxParam}");

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("[PLUGGY] GetConnectors failed: {Status} - {Error}", response.StatusCode, error);
                throw new HttpRequestException($"Failed to get connectors: {response.StatusCode} - {error}");
            }

            var rawJson = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(rawJson);

            if (doc.RootElement.TryGetProperty("totalPages", out var tpElement))
                totalPages = tpElement.GetInt32();

            if (doc.RootElement.TryGetProperty("results", out var resultsElement))
            {
                var pageConnectors = JsonSerializer.Deserialize<List<PluggyConnectorListItemDTO>>(resultsElement.GetRawText(), _jsonOptions);
                if (pageConnectors != null)
                    allConnectors.AddRange(pageConnectors);
            }

            page++;
        }

        _logger.LogInformation("[PLUGGY] Found {Count} connectors (sandbox={Sandbox})", allConnectors.Count, sandboxParam);
        return allConnectors;
    }

    /// <summary>
    /// Reads the full category list in pages of 100. A failure on any page throws, and the
    /// categories gathered so far are discarded.
    /// </summary>
    public async Task<List<PluggyCategoryResponseDTO>> GetCategoriesAsync()
    {
        await SetAuthHeaderAsync();

        var allCategories = new List<PluggyCategoryResponseDTO>();
        var page = 1;
        var totalPages = 1;

        while (page <= totalPages)
        {
            var response = await _httpClient.GetAsync($"/categories?page={page}&pageSize=100");

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("[PLUGGY] GetCategories failed at page {Page}: {Status} - {Error}", page, response.StatusCode, error);
                throw new HttpRequestException($"Failed to get categories: {response.StatusCode}");
            }

            var rawJson = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(rawJson);

            if (doc.RootElement.TryGetProperty("totalPages", out var tpElement))
                totalPages = tpElement.GetInt32();

            if (doc.RootElement.TryGetProperty("results", out var resultsElement))
            {
                var pageCategories = JsonSerializer.Deserialize<List<PluggyCategoryResponseDTO>>(resultsElement.GetRawText(), _jsonOptions);
                if (pageCategories != null)
                    allCategories.AddRange(pageCategories);
            }

            page++;
        }

        _logger.LogInformation("[PLUGGY] Fetched {Count} total categories", allCategories.Count);
        return allCategories;
    }

    /// <summary>
    /// Removes before adding, because Add alone would give the custom X-API-KEY header a second
    /// value on the next call. The header then goes on every later request sent through this
    /// HttpClient.
    /// </summary>
    private async Task SetAuthHeaderAsync()
    {
        var token = await GetAccessTokenAsync();
        _httpClient.DefaultRequestHeaders.Remove("X-API-KEY");
        _httpClient.DefaultRequestHeaders.Add("X-API-KEY", token);
    }

    /// <summary>
    /// Used by all serialization in this class. Names match case-insensitively when reading,
    /// outgoing objects use camelCase names, and null properties are left out of request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
