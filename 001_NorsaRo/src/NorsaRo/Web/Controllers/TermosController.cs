/*
 * Runs the terms-of-use and privacy acceptance page for signed-in users. The GET action shows the
 * current terms version read from the API's Termos/Status endpoint, and the POST action records
 * acceptance through Termos/Aceitar. All status lookups go through FetchStatus, which turns any
 * failure into null, so the page still renders with fallback values when the API cannot be
 * reached. A successful acceptance stores a session flag and redirects to a local return URL or
 * the dashboard. Every failure path redirects back to the GET page with an error in TempData.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.Web.Controllers;

[Authorize]
public class TermosController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<TermosController> _logger;

    public TermosController(IHttpClientFactory httpClientFactory, ILogger<TermosController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> Aceitar(string? returnUrl = null)
    {
        ViewBag.HideMenu = true;
        // An empty or missing returnUrl becomes "/" for the view. It is only checked for being
        // local when the POST redirects to it.
        ViewBag.ReturnUrl = string.IsNullOrEmpty(returnUrl) ? "/" : returnUrl;

        var status = await FetchStatus();
        ViewBag.VersaoAtual = status?.VersaoAtual ?? "atual";
        // True when the user has no accepted version on record, and also when the status call
        // failed, because status is then null.
        ViewBag.PrimeiroAceite = string.IsNullOrEmpty(status?.VersaoAceita);

        return View();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Aceitar(bool aceitoTermos, bool aceitoPrivacidade, string? returnUrl = null)
    {
        // Both boxes must be ticked, or the form is shown again with the same view data that the
        // GET action sets up.
        if (!aceitoTermos || !aceitoPrivacidade)
        {
            ModelState.AddModelError("", "É necessário aceitar ambos os documentos para continuar.");
            ViewBag.HideMenu = true;
            ViewBag.ReturnUrl = string.IsNullOrEmpty(returnUrl) ? "/" : returnUrl;
            var status = await FetchStatus();
            ViewBag.VersaoAtual = status?.VersaoAtual ?? "atual";
            ViewBag.PrimeiroAceite = string.IsNullOrEmpty(status?.VersaoAceita);
            return View();
        }

        // The version comes from the API at submit time rather than from the form, so the
        // acceptance is recorded for whatever version the API reports then.
        var versao = await FetchVersaoAtual();
        if (string.IsNullOrEmpty(versao))
        {
            TempData["ErrorMessage"] = "Não foi possível obter a versão atual dos termos. Tente novamente.";
            return RedirectToAction(nameof(Aceitar), new { returnUrl });
        }

        try
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (!string.IsNullOrEmpty(token))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // For the web platform, IP address and device are sent as null, and only the browser's
            // User-Agent header is forwarded.
            var body = new
            {
                versao = versao,
                plataforma = "Web",
                ipAddress = (string?)null,
                device = (string?)null,
                userAgent = Request.Headers.UserAgent.ToString()
            };
            var resp = await client.PostAsJsonAsync("api/Termos/Aceitar", body);

            if (!resp.IsSuccessStatusCode)
            {
                var respBody = await resp.Content.ReadAsStringAsync();
                _logger.LogError("[TermosWeb.Aceitar] API returned {Code}: {Body}", resp.StatusCode, respBody);
                TempData["ErrorMessage"] = "Erro ao registrar aceite. Tente novamente.";
                return RedirectToAction(nameof(Aceitar), new { returnUrl });
            }

            // Marca na sessão que aceite foi feito nesta sessão
            HttpContext.Session.SetString("TermosAceiteOk", "1");

            // Url.IsLocalUrl rejects absolute URLs pointing to other hosts, so any non-local
            // returnUrl falls back to the dashboard.
            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);
            return RedirectToAction("Index", "Dashboard");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[TermosWeb.Aceitar] Falha ao chamar API.");
            TempData["ErrorMessage"] = "Erro de conexão. Tente novamente.";
            return RedirectToAction(nameof(Aceitar), new { returnUrl });
        }
    }

    /// <summary>
    /// Returns null when the status call fails, or returns the empty default when the API leaves
    /// out VersaoAtual. Either result makes the POST redirect with an error.
    /// </summary>
    private async Task<string?> FetchVersaoAtual()
    {
        var status = await FetchStatus();
        return status?.VersaoAtual;
    }

    /// <summary>
    /// Non-success statuses and any exception, including network and JSON errors, return null
    /// instead of propagating. Callers therefore treat an unreachable API the same as having no
    /// status.
    /// </summary>
    private async Task<StatusDto?> FetchStatus()
    {
        try
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (!string.IsNullOrEmpty(token))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var resp = await client.GetAsync("api/Termos/Status");
            if (!resp.IsSuccessStatusCode) return null;

            return await resp.Content.ReadFromJsonAsync<StatusDto>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shape of the Termos/Status response as read by ReadFromJsonAsync. VersaoAtual starts as "",
    /// so a missing field reads as empty rather than null.
    /// </summary>
    private class StatusDto
    {
        public string VersaoAtual { get; set; } = "";
        public string? VersaoAceita { get; set; }
    }
}
