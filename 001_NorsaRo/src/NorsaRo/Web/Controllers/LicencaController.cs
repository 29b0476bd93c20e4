/*
 * Web-side proxy for the local edition's device-code licensing. Every action returns 404 unless
 * the edition is local, then calls the matching api/Desktop/license endpoint through the "API"
 * client and relays the response body as JSON text. Iniciar starts the device flow, Consultar
 * polls it with the user's code, Estado reads the current state and Colar submits a license key
 * directly.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.Web.Controllers;

/// <summary>Vincula-se ao credenciador com código do usuário (device code).</summary>
[Microsoft.AspNetCore.Authorization.Authorize]
public class LicencaController : Controller
{
    private readonly IHttpClientFactory _http;
    private readonly NorsaRo.API.Services.Desktop.IEditionService _edition;

    public LicencaController(IHttpClientFactory http, NorsaRo.API.Services.Desktop.IEditionService edition)
    {
        _http = http;
        _edition = edition;
    }

    [HttpGet]
    public IActionResult Index()
    {
        if (!_edition.IsLocal) return NotFound();
        return View();
    }

    [HttpGet]
    public async Task<IActionResult> Estado()
    {
        if (!_edition.IsLocal) return NotFound();
        var api = _http.CreateClient("API");
        // The API's body is relayed unchanged but its status code is not carried over, so the
        // browser gets a success status with whatever JSON the API sent.
        var resp = await api.GetAsync("api/Desktop/license/estado");
        var txt = await resp.Content.ReadAsStringAsync();
        return Content(txt, "application/json");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Iniciar()
    {
        if (!_edition.IsLocal) return NotFound();
        var api = _http.CreateClient("API");
        var resp = await api.PostAsync("api/Desktop/license/device/start", null);
        var txt = await resp.Content.ReadAsStringAsync();
        return Content(txt, "application/json");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Consultar(string codigo)
    {
        if (!_edition.IsLocal) return NotFound();
        var api = _http.CreateClient("API");
        // A null codigo is sent as an empty value, and the code is escaped so characters such as &
        // or spaces stay inside the query parameter.
        var resp = await api.PostAsync($"api/Desktop/license/device/poll?codigo={Uri.EscapeDataString(codigo ?? "")}", null);
        var txt = await resp.Content.ReadAsStringAsync();
        return Content(txt, "application/json");
    }

    /// <summary>Cola uma license key no credenciador.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Colar(string licenseKey)
    {
        if (!_edition.IsLocal) return NotFound();
        var api = _http.CreateClient("API");
        var resp = await api.PostAsJsonAsync("api/Desktop/license/colar", new { licenseKey = licenseKey });
        var txt = await resp.Content.ReadAsStringAsync();
        return Content(txt, "application/json");
    }
}
