/*
 * Exposes JSON endpoints under api/cartoes that pass card requests on to the backend API with the
 * user's Bearer token and return its status code and body unchanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.Web.Controllers;

[Authorize]
[Route("api/cartoes")]
[ApiController]
public class CartoesApiController : ControllerBase
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<CartoesApiController> _logger;

    public CartoesApiController(IHttpClientFactory httpClientFactory, ILogger<CartoesApiController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Applies the same token handling as the MVC controllers: the AccessToken claim becomes a
    /// Bearer header, or no header is set when the claim is missing.
    /// </summary>
    private HttpClient CreateAuthenticatedClient()
    {
        var client = _httpClientFactory.CreateClient("API");
        var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (accessToken != null)
        {
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        }
        return client;
    }

    [HttpGet("{contaId}/insight")]
    public async Task<IActionResult> GetInsight(short contaId)
    {
        var client = CreateAuthenticatedClient();
        var response = await client.GetAsync($"api/Cartoes/{contaId}/pluggy-insight");
        // The body is read as a raw string, so both errors and successes pass through without
        // being deserialized; a failing status is returned with the same code and text.
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) return StatusCode((int)response.StatusCode, content);
        // The success body is labeled application/json without being parsed.
        return Content(content, "application/json");
    }

    [HttpPost("{contaId}/ajustar-fatura")]
    public async Task<IActionResult> AjustarFatura(short contaId, [FromBody] object payload)
    {
        var client = CreateAuthenticatedClient();
        var response = await client.PostAsJsonAsync($"api/Cartoes/{contaId}/ajustar-fatura", payload);
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) return StatusCode((int)response.StatusCode, content);
        return Content(content, "application/json");
    }
}
