/*
 * Exposes the web app's own api/DriverPreferences routes and relays each one to the same path on
 * the backend API, attaching the user's AccessToken claim as a Bearer token. All four actions
 * follow one pattern: build the client, send the request, read the body as text, then return it as
 * JSON on success or pass the API's status code and body through on failure. Exceptions are logged
 * and become a 500 with a small error object. The routes cover listing all preferences, checking
 * and marking one key as seen, and deleting the whole collection.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// The route template resolves to api/DriverPreferences, matching the backend path each action
/// forwards to.
/// </summary>
[Authorize]
[Route("api/[controller]")]
[ApiController]
public class DriverPreferencesController : ControllerBase
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DriverPreferencesController> _logger;

    public DriverPreferencesController(IHttpClientFactory httpClientFactory, ILogger<DriverPreferencesController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Builds a fresh factory client for each request; with no AccessToken claim no Authorization
    /// header is set, and whatever status the API then returns is relayed by the calling action.
    /// </summary>
    private HttpClient CreateAuthenticatedClient()
    {
        var client = _httpClientFactory.CreateClient("API");
        var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (tokenClaim != null)
        {
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokenClaim.Value);
        }
        return client;
    }

    [HttpGet]
    public async Task<IActionResult> GetPreferences()
    {
        try
        {
            _logger.LogInformation("[WEB PROXY] GetPreferences - Fetching all driver preferences");

            var client = CreateAuthenticatedClient();
            var response = await client.GetAsync("api/DriverPreferences");
            // The body is read before the status check so it can be returned on success and also
            // logged and relayed on failure.
            var content = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("[WEB PROXY] Success - Retrieved preferences");
                return Content(content, "application/json");
            }
            else
            {
                _logger.LogWarning("[WEB PROXY] API returned {StatusCode}: {Content}",
                    response.StatusCode, content);
                // Relays the API's status code: for example a 401 from the API reaches the browser
                // as 401 with the API's body, not as a 500.
                return StatusCode((int)response.StatusCode, content);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WEB PROXY] Error proxying GetPreferences to API");
            return StatusCode(500, new { error = "Error retrieving preferences" });
        }
    }

    [HttpGet("{driverKey}")]
    public async Task<IActionResult> HasSeenDriver(string driverKey)
    {
        try
        {
            _logger.LogInformation("[WEB PROXY] HasSeenDriver - DriverKey: {DriverKey}", driverKey);

            // Claims are read here only for logging: the UsuarioId value, or "NULL" when the claim
            // is absent, and whether a token is present.
            var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            _logger.LogInformation("[WEB PROXY] User authenticated - UsuarioId: {UsuarioId}, HasToken: {HasToken}",
                userIdClaim?.Value ?? "NULL", tokenClaim != null);

            var client = CreateAuthenticatedClient();
            // driverKey from the route is inserted into the API path as received.
            var response = await client.GetAsync($"api/DriverPreferences/{driverKey}");
            var content = await response.Content.ReadAsStringAsync();

            // Logs the full API reply at information level on every call, whether it succeeded or
            // not.
            _logger.LogInformation("[WEB PROXY] API Response - Status: {StatusCode}, Content: {Content}",
                response.StatusCode, content);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("[WEB PROXY] Success - Driver preference checked");
                return Content(content, "application/json");
            }
            else
            {
                _logger.LogWarning("[WEB PROXY] API returned {StatusCode}: {Content}",
                    response.StatusCode, content);
                return StatusCode((int)response.StatusCode, content);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WEB PROXY] Error proxying HasSeenDriver to API");
            return StatusCode(500, new { error = "Error checking preference" });
        }
    }

    [HttpPost("{driverKey}")]
    public async Task<IActionResult> MarkDriverAsSeen(string driverKey)
    {
        try
        {
            _logger.LogInformation("[WEB PROXY] MarkDriverAsSeen - DriverKey: {DriverKey}", driverKey);

            var client = CreateAuthenticatedClient();
            // Marking is a POST with no body; the API's reply body is passed back as returned.
            var response = await client.PostAsync($"api/DriverPreferences/{driverKey}", null);
            var content = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("[WEB PROXY] Success - Driver marked as seen");
                return Content(content, "application/json");
            }
            else
            {
                _logger.LogWarning("[WEB PROXY] API returned {StatusCode}: {Content}",
                    response.StatusCode, content);
                return StatusCode((int)response.StatusCode, content);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WEB PROXY] Error proxying MarkDriverAsSeen to API");
            return StatusCode(500, new { error = "Error saving preference" });
        }
    }

    [HttpDelete]
    public async Task<IActionResult> ResetPreferences()
    {
        try
        {
            _logger.LogInformation("[WEB PROXY] ResetPreferences - Resetting all driver preferences");

            var client = CreateAuthenticatedClient();
            // Sends a DELETE to the collection route with no body; the reply is handled the same
            // way as in the other actions.
            var response = await client.DeleteAsync("api/DriverPreferences");
            var content = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("[WEB PROXY] Success - Preferences reset");
                return Content(content, "application/json");
            }
            else
            {
                _logger.LogWarning("[WEB PROXY] API returned {StatusCode}: {Content}",
                    response.StatusCode, content);
                return StatusCode((int)response.StatusCode, content);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WEB PROXY] Error proxying ResetPreferences to API");
            return StatusCode(500, new { error = "Error resetting preferences" });
        }
    }
}
