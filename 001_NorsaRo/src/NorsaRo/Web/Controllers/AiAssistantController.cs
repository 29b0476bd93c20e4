/*
 * Proxies the AI assistant screens of the web app to a backend API, passing each call through the
 * named "API" HttpClient with the signed-in user's bearer token attached. OnActionExecuting gates
 * every action on the edition's AI flag before anything else runs. Each data action follows the
 * same pattern: build an authorized client, forward the JSON body unchanged to a matching
 * api/AiAssistant route, then relay either the parsed JSON or the upstream status code. Bodies are
 * typed as object, so this layer does no validation of its own.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Web.Controllers;

[Authorize]
public class AiAssistantController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IEditionService _edition;

    /// <summary>
    /// Runs before every action in this controller; assigning context.Result short-circuits the
    /// action, so with AI disabled each route answers 404 and the base filter logic is skipped by
    /// the early return.
    /// </summary>
    public override void OnActionExecuting(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext context)
    {
        if (!_edition.AiEnabled)
        {
            context.Result = NotFound();
            return;
        }

        base.OnActionExecuting(context);
    }

    public AiAssistantController(IHttpClientFactory httpClientFactory, IEditionService edition)
    {
        _edition = edition;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// The token comes from an "AccessToken" claim on the cookie principal; if the claim is
    /// missing, no Authorization header is set and the API receives the request anonymously, so its
    /// own authorization decides the outcome.
    /// </summary>
    private HttpClient CreateClient()
    {
        var client = _httpClientFactory.CreateClient("API");
        var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (token != null)
        {
            // Setting DefaultRequestHeaders here affects only this instance, because the factory
            // hands out a new HttpClient on each CreateClient call.
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        return client;
    }

    /// <summary>
    /// Embed mode matches "1" or "true" in any casing, so "TRUE" hides the menu while "yes" or null
    /// leaves both ViewBag flags unset and the full layout renders.
    /// </summary>
    public IActionResult Index(string? embed = null)
    {
        if (embed == "1" || string.Equals(embed, "true", StringComparison.OrdinalIgnoreCase))
        {
            ViewBag.HideMenu = true;
            ViewBag.AiEmbed = true;
        }

        return View();
    }

    [HttpGet]
    public async Task<IActionResult> GetModels()
    {
        var client = CreateClient();
        var response = await client.GetAsync("api/AiAssistant/models");
        if (response.IsSuccessStatusCode)
        {
            // Deserializing to object yields a JsonElement, which Json() writes back out, so the
            // API's payload shape passes through untouched.
            var data = await response.Content.ReadFromJsonAsync<object>();
            return Json(data);
        }

        // On failure only the status code is relayed; the upstream error body is dropped here,
        // unlike Ask.
        return StatusCode((int)response.StatusCode);
    }

    [HttpPost]
    public async Task<IActionResult> Ask([FromBody] object request)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/AiAssistant/ask", request);
        if (response.IsSuccessStatusCode)
        {
            var data = await response.Content.ReadFromJsonAsync<object>();
            return Json(data);
        }

        var statusCode = (int)response.StatusCode;
        // The upstream error text is returned as the response body so the client sees the API's
        // own message alongside its status.
        var content = await response.Content.ReadAsStringAsync();
        return StatusCode(statusCode, content);
    }

    [HttpPost]
    public async Task<IActionResult> SaveModelsConfig([FromBody] object config)
    {
        // Posts to the same config route as the POST overload of Config, and returns the same
        // fixed confirmation message on success.
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/AiAssistant/config", config);
        if (response.IsSuccessStatusCode)
        {
            return Ok(new { message = "Configuração salva com sucesso" });
        }

        var statusCode = (int)response.StatusCode;
        var content = await response.Content.ReadAsStringAsync();
        return StatusCode(statusCode, content);
    }

    [HttpGet]
    public async Task<IActionResult> Config()
    {
        var client = CreateClient();
        var response = await client.GetAsync("api/AiAssistant/config");
        if (response.IsSuccessStatusCode)
        {
            var data = await response.Content.ReadFromJsonAsync<object>();
            return Json(data);
        }

        return StatusCode((int)response.StatusCode);
    }

    [HttpPost]
    public async Task<IActionResult> Config([FromBody] object config)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/AiAssistant/config", config);
        if (response.IsSuccessStatusCode)
        {
            return Ok(new { message = "Configuração salva com sucesso" });
        }

        var statusCode = (int)response.StatusCode;
        var content = await response.Content.ReadAsStringAsync();
        return StatusCode(statusCode, content);
    }

    [HttpPost]
    public async Task<IActionResult> CanIAfford([FromBody] object request)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/AiAssistant/can-i-afford", request);
        // The body is read as a string before the status check so one read serves both paths:
        // parsed JSON on success, raw text on failure.
        var content = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            var data = System.Text.Json.JsonSerializer.Deserialize<object>(content);
            return Json(data);
        }

        return StatusCode((int)response.StatusCode, content);
    }

    [HttpPost]
    public async Task<IActionResult> NegotiateGoal([FromBody] object request)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/AiAssistant/negotiate-goal", request);
        var content = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            var data = System.Text.Json.JsonSerializer.Deserialize<object>(content);
            return Json(data);
        }

        return StatusCode((int)response.StatusCode, content);
    }

    [HttpPost]
    public async Task<IActionResult> NegotiateGoalApply([FromBody] object request)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/AiAssistant/negotiate-goal/apply", request);
        var content = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            var data = System.Text.Json.JsonSerializer.Deserialize<object>(content);
            return Json(data);
        }

        return StatusCode((int)response.StatusCode, content);
    }

    [HttpPost]
    public async Task<IActionResult> ParseExpense([FromBody] object command)
    {
        // The timestamp is captured once, so the request and response log lines share it and can
        // be paired in the console output.
        var timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        // The full command is serialized into the console log before forwarding, and the API's
        // response body is written out after it.
        Console.WriteLine($"[{timestamp}] [WEB] ParseExpense called with: {System.Text.Json.JsonSerializer.Serialize(command)}");
        
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/AiAssistant/parse-expense", command);
        var content = await response.Content.ReadAsStringAsync();

        Console.WriteLine($"[{timestamp}] [WEB] API Response ({response.StatusCode}): {content}");

        if (response.IsSuccessStatusCode)
        {
            var data = System.Text.Json.JsonSerializer.Deserialize<object>(content);
            return Json(data);
        }

        return StatusCode((int)response.StatusCode, content);
    }
}
