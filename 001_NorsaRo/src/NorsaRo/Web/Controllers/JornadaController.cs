/*
 * Drives the user-journey guide. Index sends signed-in users to the dashboard with the journey
 * flag and sends everyone else to login. Bootstrap fires three API GETs in parallel, forwarding
 * the user's access token when there is one. It merges the results into one JSON object with
 * contas, categorias and trial, falling back to empty values for each failed call, or for all of
 * them on an exception.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Controlador da Jornada do Usuário — guia interativo do MVP.
/// </summary>
public class JornadaController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<JornadaController> _logger;

    public JornadaController(IHttpClientFactory httpClientFactory, ILogger<JornadaController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    [HttpGet]
    public IActionResult Index()
    {
        if (User.Identity?.IsAuthenticated != true)
            return RedirectToAction("Login", "Account");

        return Redirect("/Dashboard?jornada=1");
    }

    [HttpGet]
    public async Task<IActionResult> Bootstrap()
    {
        if (User.Identity?.IsAuthenticated != true)
            return Unauthorized();

        var client = _httpClientFactory.CreateClient("API");
        // The bearer header is set only when an AccessToken claim exists; otherwise the API calls
        // go out without authorization.
        var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (!string.IsNullOrEmpty(token))
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

        try
        {
            var contasTask = client.GetAsync("api/Contas?activeOnly=true");
            var categoriasTask = client.GetAsync("api/Categorias?activeOnly=true");
            var trialTask = client.GetAsync("api/Entitlements/status");
            
            // Awaiting all three first means the later .Result reads never block, because each
            // task has already completed.
            await Task.WhenAll(contasTask, categoriasTask, trialTask);

            // A failed status or a null JSON body yields an empty list, so the client always
            // receives an array for contas and categorias.
            var contas = contasTask.Result.IsSuccessStatusCode 
                ? (await contasTask.Result.Content.ReadFromJsonAsync<List<Dictionary<string, object>>>()) ?? new List<Dictionary<string, object>>()
                : new List<Dictionary<string, object>>();
                
            var categorias = categoriasTask.Result.IsSuccessStatusCode 
                ? (await categoriasTask.Result.Content.ReadFromJsonAsync<List<Dictionary<string, object>>>()) ?? new List<Dictionary<string, object>>()
                : new List<Dictionary<string, object>>();

            // trial becomes null when the status call fails, rather than an empty object.
            var trial = trialTask.Result.IsSuccessStatusCode 
                ? await trialTask.Result.Content.ReadFromJsonAsync<Dictionary<string, object>>() 
                : null;

            return Json(new { contas, categorias, trial });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Jornada] Bootstrap falhou");
            // Keeps the same JSON shape as the success path so the caller can read either response
            // unchanged.
            return Json(new { contas = Array.Empty<object>(), categorias = Array.Empty<object>(), trial = (object?)null });
        }
    }
}
