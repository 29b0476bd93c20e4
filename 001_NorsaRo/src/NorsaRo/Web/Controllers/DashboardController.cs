/*
 * Serves the signed-in user's dashboard page and a set of small JSON endpoints by forwarding each
 * request to a backend API through the named "API" HTTP client. Every action first builds a client
 * with GetAuthorizedClient, which copies the user's AccessToken claim into a Bearer header, then
 * calls one API route and reshapes or passes through the reply. Index builds the page model from
 * several API calls in sequence and sets ViewBag flags for premium status and the plan limit. The
 * other actions answer script calls with small success objects. Failures are caught in each action
 * and become a default view model or a false or null JSON result rather than an error status.
 */
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Binding shape with nullable day numbers, so a field left out of the request body binds as null
/// rather than 0.
/// </summary>
public class DiasFaturaProxyRequest
{
    public int? Fechamento { get; set; }
    public int? Vencimento { get; set; }
}

[Authorize]
public class DashboardController : Controller
{
    private readonly ILogger<DashboardController> _logger;
    private readonly IHttpClientFactory _httpClientFactory;

    public DashboardController(ILogger<DashboardController> logger, IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Reads the UsuarioId claim; a missing claim, or a value that does not fit in a short such as
    /// "40000", yields 0.
    /// </summary>
    private short GetUsuarioId()
    {
        var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        return short.TryParse(claim?.Value, out var id) ? id : (short)0;
    }

    /// <summary>
    /// Creates a client from the factory on each call and sets the Bearer header only when an
    /// AccessToken claim exists; without that claim the API request goes out with no Authorization
    /// header.
    /// </summary>
    private HttpClient GetAuthorizedClient()
    {
        var client = _httpClientFactory.CreateClient("API");
        var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (tokenClaim != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenClaim.Value);
        }
        return client;
    }

    public async Task<IActionResult> Index(int? ano = null, int? mes = null)
    {
        _logger.LogInformation("User {UserName} accessed Dashboard.", HttpContext.User.Identity?.Name);
        var viewModel = new DashboardSummaryDTO();
        
        try
        {
            var client = GetAuthorizedClient();
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            string summaryUrl = "api/Dashboard/Summary";
            // The period filter is sent only when both values are present and mes is between 1 and
            // 12; for example mes=13 or a missing ano falls back to the bare Summary route.
            if (ano.HasValue && mes.HasValue && mes.Value >= 1 && mes.Value <= 12)
                summaryUrl += $"?ano={ano.Value}&mes={mes.Value}";
            var response = await client.GetAsync(summaryUrl);
            
            // A failed status keeps the empty DTO created above, so the page still renders with no
            // data instead of an error.
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<DashboardSummaryDTO>(options);
                viewModel = result ?? new DashboardSummaryDTO();
            }

            // Premium status for dashboard widget
            var premiumStatus = await PremiumHelper.GetPremiumStatusAsync(client);
            // A null status from PremiumHelper counts as non-premium.
            bool isPremium = premiumStatus?.HasPremiumFeatures ?? false;
            
            // Get plan count
            var plansResponse = await client.GetAsync("api/Planejamentos?activeOnly=true");
            int planCount = 0;
            if (plansResponse.IsSuccessStatusCode)
            {
                var plans = await plansResponse.Content.ReadFromJsonAsync<List<PlanejamentoSummaryDTO>>(options);
                planCount = plans?.Count ?? 0;
            }

            // Fills any collection the API left null with an empty one, so the view can enumerate
            // them without null checks.
            viewModel.FluxoCaixaSixMonths ??= new List<ChartDataPoint>();
            viewModel.DespesasPorCategoriaTop5 ??= new List<ChartDataPoint>();
            viewModel.PlanningItems ??= new List<DashboardPlanItemDTO>();
            viewModel.ProximasContas ??= new();
            viewModel.FaturasAbertas ??= new List<FaturaCartaoDTO>();
            
            ViewBag.IsPremium = isPremium;
            // Non-premium users may create a plan only while they have fewer than two active ones:
            // planCount 1 gives true and planCount 2 gives false, while premium users always get
            // true.
            ViewBag.CanCreatePlan = isPremium || planCount < 2;
            ViewBag.PlanCount = planCount;
            
            // Verificar e gerar alertas automaticamente (em background)
            _ = Task.Run(async () =>
            {
                try
                {
                    await client.PostAsync("api/alertas/verificar", null);
                    _logger.LogInformation("Verificação automática de alertas executada no Dashboard");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Erro ao verificar alertas automaticamente no Dashboard");
                }
            });
        }
        catch (Exception ex)
        {
            // Any exception in the steps above leaves viewModel as it was built so far and may
            // leave the ViewBag flags unset, so the view has to cope with their absence.
            _logger.LogError(ex, "Error fetching dashboard summary");
        }

        return View(viewModel);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SyncBalance(short contaId, string targetBalance)
    {
        try
        {
            // Parses with the invariant culture, so the dot is the decimal separator: "1,234.50"
            // becomes 1234.50. Text that does not parse is rejected before any API call.
            if (!decimal.TryParse(targetBalance, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal saldoLimpo))
                return Json(new { success = false, message = "Formato de valor inválido." });

            var client = GetAuthorizedClient();
            var request = new { contaId = contaId, targetBalance = saldoLimpo };

            var response = await client.PostAsJsonAsync("api/Contas/SyncBalance", request);

            if (response.IsSuccessStatusCode)
                return Json(new { success = true });

            // The API's error body is returned unchanged as the message for the caller to show.
            var error = await response.Content.ReadAsStringAsync();
            return Json(new { success = false, message = error });
        }
        catch (Exception ex)
        {
            return Json(new { success = false, message = ex.Message });
        }
    }

    // ── Onboarding dismiss — persisted server-side ──
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DismissOnboarding()
    {
        try
        {
            var client = GetAuthorizedClient();
            var response = await client.PostAsync("api/Dashboard/onboarding/dismiss", null);
            // success simply mirrors the API status code; no response body is read.
            return Json(new { success = response.IsSuccessStatusCode });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falha ao dispensar o guia de primeiros passos");
            return Json(new { success = false });
        }
    }

    // ── Onboarding restore ──
    // Turns the guide back on server-side and returns its state.
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> RestoreOnboarding()
    {
        try
        {
            var client = GetAuthorizedClient();
            var response = await client.PostAsync("api/Dashboard/onboarding/restore", null);
            if (!response.IsSuccessStatusCode) return Json(new { success = false });

            // Only Visivel and Passos are forwarded; a null payload yields visivel false and
            // passos 0.
            var payload = await response.Content.ReadFromJsonAsync<RestoreOnboardingResult>();
            return Json(new { success = true, visivel = payload?.Visivel ?? false, passos = payload?.Passos ?? 0 });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falha ao restaurar o guia de primeiros passos");
            return Json(new { success = false });
        }
    }

    [HttpGet]
    public async Task<IActionResult> GetPreferences()
    {
        try
        {
            var client = GetAuthorizedClient();
            var response = await client.GetAsync("api/Dashboard/Preferences");
            
            if (response.IsSuccessStatusCode)
            {
                var jsonContent = await response.Content.ReadAsStringAsync();
                // Passes the API's JSON through without deserializing it, so the caller sees
                // exactly the API's shape.
                return Content(jsonContent, "application/json");
            }
            // A non-success status and an exception both produce a JSON null body, so callers
            // cannot tell an API error from a transport failure.
            return Json(null);
        }
        catch
        {
            return Json(null);
        }
    }

    [HttpGet]
    public async Task<IActionResult> PremiumStatus()
    {
        try
        {
            var client = GetAuthorizedClient();
            var status = await PremiumHelper.GetPremiumStatusAsync(client);
            // Flattens the helper's status into camelCase fields, with false as the null-safe
            // default for the flags.
            return Json(new
            {
                isPremium = status?.IsPremium ?? false,
                planName = status?.PlanName,
                isTrial = status?.IsTrial ?? false,
                hasPremiumFeatures = status?.HasPremiumFeatures ?? false,
                trialDaysRemaining = status?.TrialDaysRemaining,
                trialEndsAt = status?.TrialEndsAt
            });
        }
        catch
        {
            // On failure only isPremium is returned, so the other fields are absent rather than
            // false.
            return Json(new { isPremium = false });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SavePreferences([FromBody] object preferences)
    {
        try
        {
            var client = GetAuthorizedClient();
            var response = await client.PutAsJsonAsync("api/Dashboard/Preferences", preferences);
            
            if (response.IsSuccessStatusCode)
            {
                return Json(new { success = true });
            }
            return Json(new { success = false });
        }
        catch
        {
            return Json(new { success = false });
        }
    }

    // ── Shape of the API's restore onboarding response ──
    private sealed class RestoreOnboardingResult
    {
        /// <summary>
        /// Read from the restore reply but not passed on by RestoreOnboarding.
        /// </summary>
        public bool Restored { get; set; }
        public bool Visivel { get; set; }
        public int Passos { get; set; }
    }
}
