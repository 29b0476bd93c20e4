/*
 * Relays the browser's share actions to the internal API and forwards the signed-in user's access
 * token as a Bearer header. Every action builds a fresh client through Api() and calls one
 * endpoint under api/Compartilhamentos. It reads the whole response body as a string and returns
 * it with the API's own status code, so errors from the API reach the page unchanged. The read
 * actions set the JSON content type explicitly. The write actions pass the text through StatusCode
 * and require an antiforgery token.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Controller MVC para compartilhamento de totais entre usuários. Atua como proxy
/// para a API .NET. O JS no cliente dispara estas actions via fetch relativo, que
/// atira aqui (ASP.NET), e este controller chama a API interna com o JWT do usuário.
/// </summary>
[Authorize]
public class CompartilhamentosController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<CompartilhamentosController> _logger;

    public CompartilhamentosController(IHttpClientFactory httpClientFactory,
        ILogger<CompartilhamentosController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Each CreateClient call yields a new HttpClient instance, so setting DefaultRequestHeaders
    /// here affects only the request being made. When the AccessToken claim is absent or empty, the
    /// client is returned without an Authorization header and the API decides how to answer.
    /// </summary>
    private HttpClient Api()
    {
        var client = _httpClientFactory.CreateClient("API");
        var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (!string.IsNullOrEmpty(accessToken))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
                accessToken);
        }
        return client;
    }

    [HttpGet]
    public IActionResult Index() => View();

    [HttpGet]
    public async Task<IActionResult> Given()
    {
        // The API's status code is passed back with the body, which is relayed as JSON.
        var resp = await Api().GetAsync("api/Compartilhamentos/given");
        var json = await resp.Content.ReadAsStringAsync();
        return new ContentResult { Content = json, ContentType = "application/json", StatusCode = (int)resp.StatusCode };
    }

    [HttpGet]
    public async Task<IActionResult> Received()
    {
        // Same relay as Given, against the received endpoint. A 404 or 500 from the API reaches
        // the browser with that status and its body.
        var resp = await Api().GetAsync("api/Compartilhamentos/received");
        var json = await resp.Content.ReadAsStringAsync();
        return new ContentResult { Content = json, ContentType = "application/json", StatusCode = (int)resp.StatusCode };
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Criar([FromBody] JsonElement body)
    {
        // GetRawText returns the incoming JSON text as it arrived, so the payload is forwarded
        // without being bound to a model or checked field by field here.
        var content = new StringContent(body.GetRawText(), Encoding.UTF8, "application/json");
        var resp = await Api().PostAsync("api/Compartilhamentos", content);
        var statusCode = (int)resp.StatusCode;
        var json = await resp.Content.ReadAsStringAsync();
        // Unlike Given and Received, the string is wrapped in an ObjectResult. Its content type is
        // therefore left to the configured output formatters rather than fixed to JSON.
        return StatusCode(statusCode, json);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Accept(int id)
    {
        // The id from the request is placed straight into the API path, and the POST carries no
        // body.
        var resp = await Api().PostAsync($"api/Compartilhamentos/{id}/accept", null);
        var statusCode = (int)resp.StatusCode;
        var json = await resp.Content.ReadAsStringAsync();
        return StatusCode(statusCode, json);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Decline(int id)
    {
        var resp = await Api().PostAsync($"api/Compartilhamentos/{id}/decline", null);
        var statusCode = (int)resp.StatusCode;
        var json = await resp.Content.ReadAsStringAsync();
        return StatusCode(statusCode, json);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> IncluirTotais(int id, [FromBody] JsonElement body)
    {
        var content = new StringContent(body.GetRawText(), Encoding.UTF8, "application/json");
        var resp = await Api().PostAsync($"api/Compartilhamentos/{id}/incluir-totais", content);
        var statusCode = (int)resp.StatusCode;
        var json = await resp.Content.ReadAsStringAsync();
        return StatusCode(statusCode, json);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Revoke(int id)
    {
        var resp = await Api().PostAsync($"api/Compartilhamentos/{id}/revoke", null);
        var statusCode = (int)resp.StatusCode;
        var json = await resp.Content.ReadAsStringAsync();
        return StatusCode(statusCode, json);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Permissao(int id, [FromBody] JsonElement body)
    {
        var content = new StringContent(body.GetRawText(), Encoding.UTF8, "application/json");
        // This endpoint is updated with PUT, while the other write actions use POST.
        var resp = await Api().PutAsync($"api/Compartilhamentos/{id}/permissao", content);
        var statusCode = (int)resp.StatusCode;
        var json = await resp.Content.ReadAsStringAsync();
        return StatusCode(statusCode, json);
    }
}
