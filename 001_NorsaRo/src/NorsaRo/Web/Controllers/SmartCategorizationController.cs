/*
 * Serves the smart categorization page and its AJAX endpoints by forwarding each request to the
 * backend API's Categorization routes through the named "API" HttpClient. Every action first calls
 * SetAuthHeader, which puts a bearer token on that client's default headers, and only then sends
 * its request. Index fills ViewBag with raw JSON strings for the view. Train posts a training
 * request with default values for missing inputs, and DeleteRule, GetStats and GetRules relay
 * results to the browser. Failures come back as JSON objects with a success flag rather than as
 * error status codes, except in Index, which redirects to the dashboard.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http.Headers;
using System.Text.Json;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Controller for Smart Categorization management
/// </summary>
[Authorize]
public class SmartCategorizationController : Controller
{
    /// <summary>
    /// Created once per controller instance; SetAuthHeader changes its DefaultRequestHeaders, so
    /// the token applies to every call the action makes after that.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<SmartCategorizationController> _logger;

    public SmartCategorizationController(
        IHttpClientFactory httpClientFactory,
        ILogger<SmartCategorizationController> logger)
    {
        _httpClient = httpClientFactory.CreateClient("API");
        _logger = logger;
    }

    private void SetAuthHeader()
    {
        // Cleared before the lookup so that, when no token is found, the call goes out with no
        // Authorization header rather than one set earlier on this client.
        _httpClient.DefaultRequestHeaders.Authorization = null; // Clear first
        // Session is checked first and the claim is only a fallback; a token found in the claim is
        // copied into session so later requests read it from there.
        var token = HttpContext.Session.GetString("AccessToken");
        if (string.IsNullOrEmpty(token))
        {
            token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (!string.IsNullOrEmpty(token))
            {
                HttpContext.Session.SetString("AccessToken", token);
            }
        }

        if (!string.IsNullOrEmpty(token))
        {
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            _logger.LogInformation("[AUTH] Token set for API call");
        }
        else
        {
            _logger.LogWarning("[AUTH] No token found for API call");
        }
    }

    /// <summary>
    /// Main page for Smart Categorization management
    /// </summary>
    public async Task<IActionResult> Index()
    {
        SetAuthHeader();
        try
        {
            // Load stats
            var statsResponse = await _httpClient.GetAsync("api/Categorization/Stats");
            // A failed stats or rules call is not treated as an error: the matching ViewBag entry
            // stays unset and the view still renders.
            if (statsResponse.IsSuccessStatusCode)
            {
                var statsContent = await statsResponse.Content.ReadAsStringAsync();
                // The API's JSON text goes to the view as a string; parsing it is left to the
                // view.
                ViewBag.Stats = statsContent;
            }

            // Load rules
            var rulesResponse = await _httpClient.GetAsync("api/Categorization/Rules");
            if (rulesResponse.IsSuccessStatusCode)
            {
                var rulesContent = await rulesResponse.Content.ReadAsStringAsync();
                ViewBag.Rules = rulesContent;
            }

            return View();
        }
        catch (Exception ex)
        {
            // Only exceptions, such as a network failure, reach here; the user is sent to the
            // dashboard with a Portuguese error message in TempData.
            _logger.LogError(ex, "Error loading Smart Categorization page");
            TempData["Error"] = "Erro ao carregar página de categorização inteligente";
            return RedirectToAction("Index", "Dashboard");
        }
    }

    /// <summary>
    /// Triggers model training
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Train(DateTime? dataInicio, DateTime? dataFim, int? minOccurrences)
    {
        SetAuthHeader();
        try
        {
            _logger.LogInformation("[TRAIN] Starting training with dates {Start} to {End}, minOccurrences: {Min}",
                dataInicio, dataFim, minOccurrences);

            // Missing inputs get defaults: with no dates the window is the six months before now,
            // and minOccurrences falls back to 2. Property names are serialized as written, so the
            // API receives dataInicio, dataFim and minOccurrences.
            var request = new
            {
                dataInicio = dataInicio ?? DateTime.Now.AddMonths(-6),
                dataFim = dataFim ?? DateTime.Now,
                minOccurrences = minOccurrences ?? 2
            };

            var json = JsonSerializer.Serialize(request);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync("api/Categorization/Train", content);

            _logger.LogInformation("[TRAIN] API Response: {StatusCode}", response.StatusCode);

            if (response.IsSuccessStatusCode)
            {
                var responseContent = await response.Content.ReadAsStringAsync();
                // Deserializing to object yields a JSON element that is written back out unchanged
                // under data, wrapping the API's reply in the success envelope.
                return Json(new { success = true, data = JsonSerializer.Deserialize<object>(responseContent) });
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("[TRAIN] API Error: {StatusCode} - {Error}", response.StatusCode, error);
                // The API's error body is passed to the browser as is, in the error field.
                return Json(new { success = false, error });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error training model");
            return Json(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Deletes a merchant rule
    /// </summary>
    [HttpDelete]
    public async Task<IActionResult> DeleteRule(int id)
    {
        SetAuthHeader();
        try
        {
            var response = await _httpClient.DeleteAsync($"api/Categorization/Rules/{id}");

            if (response.IsSuccessStatusCode)
            {
                return Json(new { success = true });
            }
            else
            {
                // On a non-success status the API's body is discarded and a fixed message is
                // returned instead.
                return Json(new { success = false, error = "Erro ao deletar regra" });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting rule");
            return Json(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Gets categorization statistics
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetStats()
    {
        SetAuthHeader();
        try
        {
            var response = await _httpClient.GetAsync("api/Categorization/Stats");

            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                // The API's JSON is relayed without parsing or wrapping.
                return Content(content, "application/json");
            }
            else
            {
                // This branch and the catch below both answer with HTTP 200, so the caller must
                // check the success flag to detect a failure.
                return Json(new { success = false });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting stats");
            return Json(new { success = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Gets merchant rules
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetRules()
    {
        SetAuthHeader();
        try
        {
            var response = await _httpClient.GetAsync("api/Categorization/Rules");

            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                return Content(content, "application/json");
            }
            else
            {
                // Uses the same envelope as GetStats, where a failure shows only as success false.
                return Json(new { success = false });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting rules");
            return Json(new { success = false, error = ex.Message });
        }
    }
}
