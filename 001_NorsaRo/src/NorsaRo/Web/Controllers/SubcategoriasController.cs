/*
 * Provides a small API-style proxy under this web app's api/Subcategorias route, so browser AJAX
 * calls can reach the backend API's matching endpoints with the user's bearer token attached. Each
 * action builds a client through CreateAuthenticatedClient, forwards the request, and relays the
 * response body or status code back.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http.Headers;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Proxy controller para Subcategorias - redireciona chamadas AJAX para a API
/// </summary>
[Authorize]
[Route("api/[controller]")]
[ApiController]
public class SubcategoriasController : ControllerBase
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<SubcategoriasController> _logger;

    public SubcategoriasController(IHttpClientFactory httpClientFactory, ILogger<SubcategoriasController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// The bearer token comes only from the AccessToken claim; without that claim the request goes
    /// out with no Authorization header.
    /// </summary>
    private HttpClient CreateAuthenticatedClient()
    {
        var client = _httpClientFactory.CreateClient("API");

        var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (token != null)
        {
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token.Value);
        }

        return client;
    }

    /// <summary>
    /// Proxy para GET /api/Subcategorias/ByCategoria/{categoriaId}
    /// </summary>
    [HttpGet("ByCategoria/{categoriaId}")]
    public async Task<IActionResult> GetByCategoria(
        short categoriaId,
        [FromQuery] bool? activeOnly = null,
        [FromQuery] short? ownerUsuarioId = null)
    {
        _logger.LogInformation($"[WEB PROXY] GetByCategoria - CategoriaId: {categoriaId}, ActiveOnly: {activeOnly}, Owner: {ownerUsuarioId}");

        var client = CreateAuthenticatedClient();

        var url = $"api/Subcategorias/ByCategoria/{categoriaId}";
        var queryParams = new List<string>();

        // bool.ToString gives "True" or "False", so the value is lowercased to true or false for
        // the query string.
        if (activeOnly.HasValue)
        {
            queryParams.Add($"activeOnly={activeOnly.Value.ToString().ToLower()}");
        }
        // An owner id of 0 is treated the same as no value and left out. For example, categoriaId
        // 3, activeOnly true and ownerUsuarioId 0 produce
        // api/Subcategorias/ByCategoria/3?activeOnly=true.
        if (ownerUsuarioId.HasValue && ownerUsuarioId.Value != 0)
        {
            queryParams.Add($"ownerUsuarioId={ownerUsuarioId.Value}");
        }

        if (queryParams.Count > 0)
        {
            url += "?" + string.Join("&", queryParams);
        }

        _logger.LogInformation($"[WEB PROXY] Calling API: {url}");
        var response = await client.GetAsync(url);

        if (response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync();
            _logger.LogInformation($"[WEB PROXY] Success - Content length: {content.Length}");
            return Content(content, "application/json");
        }

        _logger.LogError($"[WEB PROXY] API returned status: {response.StatusCode}");
        // The API's status code is returned with an empty body; its error content is dropped here,
        // unlike in Create and Update.
        return StatusCode((int)response.StatusCode);
    }

    /// <summary>
    /// Proxy para POST /api/Subcategorias
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] object subcategoria)
    {
        var client = CreateAuthenticatedClient();

        // The body is bound as an untyped object and serialized back to JSON, so the payload
        // reaches the API in the shape the browser sent it.
        var response = await client.PostAsJsonAsync("api/Subcategorias", subcategoria);

        if (response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync();
            return Content(content, "application/json");
        }

        var error = await response.Content.ReadAsStringAsync();
        // On failure, both the API's status code and its error text are passed on to the caller.
        return StatusCode((int)response.StatusCode, error);
    }

    /// <summary>
    /// Proxy para PUT /api/Subcategorias/{categoriaId}/{subcategoriaId}
    /// </summary>
    [HttpPut("{categoriaId}/{subcategoriaId}")]
    public async Task<IActionResult> Update(short categoriaId, short subcategoriaId, [FromBody] object subcategoria)
    {
        var client = CreateAuthenticatedClient();

        var response = await client.PutAsJsonAsync($"api/Subcategorias/{categoriaId}/{subcategoriaId}", subcategoria);

        if (response.IsSuccessStatusCode)
        {
            // Any success from the API is answered with 204, and any body the API returned is
            // discarded.
            return NoContent();
        }

        var error = await response.Content.ReadAsStringAsync();
        return StatusCode((int)response.StatusCode, error);
    }
}
