/*
 * Serves the monthly Carnê-Leão pages and actions for signed-in users by forwarding each request
 * to the backend API through the "API" HttpClient, which carries the user's access token. Index
 * first checks premium status and redirects to the paywall when the features are absent. It then
 * loads the requested month's summary and the history list. The configuration page and the three
 * POST actions pass their query parameters on to the API and turn its success or failure into
 * plain status results.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NorsaRo.Web.Helpers;
using NorsaRo.Web.Models.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;

namespace NorsaRo.Web.Controllers;

[Authorize]
public class CarneLeoController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<CarneLeoController> _logger;

    public CarneLeoController(IHttpClientFactory httpClientFactory, ILogger<CarneLeoController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Creates a client from the factory's "API" registration and copies the signed-in user's
    /// AccessToken claim into a Bearer header; if that claim is missing, the request is sent with
    /// no Authorization header.
    /// </summary>
    private HttpClient GetAuthorizedClient()
    {
        var client = _httpClientFactory.CreateClient("API");
        var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (accessToken != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
        return client;
    }

    /// <summary>
    /// mesAno is an integer of the form year*100 + month; when it is absent, the current month is
    /// used.
    /// </summary>
    public async Task<IActionResult> Index(int? mesAno)
    {
        try
        {
            var client = GetAuthorizedClient();
            var premium = await PremiumHelper.GetPremiumStatusAsync(client);
            // Only an explicit true passes; a null status or false redirects to the paywall for
            // the investments feature. If the premium lookup throws, the empty catch below lets
            // the page render anyway.
            if (premium?.HasPremiumFeatures != true)
            {
                return Redirect(PremiumHelper.PaywallUrl(premium, "investments"));
            }
        }
        catch
        {
        }

        ViewBag.Title = "Carnê-Leão Mensal";

        // Default to current year/month if none selected
        var targetMesAno = mesAno ?? ((DateTime.Today.Year * 100) + DateTime.Today.Month);

        try
        {
            // Summary and history are requested one after the other; history only fills
            // ViewBag.MesesDisponiveis, so if it fails the list stays unset and the summary is
            // unaffected.
            var client = GetAuthorizedClient();

            // 1. Get Summary data for requested month
            var summaryResponse = await client.GetAsync($"api/CarneLeo/Summary?mesAno={targetMesAno}");

            // 2. Get History Dashboard data
            var historyResponse = await client.GetAsync("api/CarneLeo/History");
            if (historyResponse.IsSuccessStatusCode)
            {
                ViewBag.MesesDisponiveis = await historyResponse.Content.ReadFromJsonAsync<List<CarneLeoMensalDTO>>();
            }

            // When the summary call fails without throwing, the method falls through to the empty
            // model below with no error message.
            if (summaryResponse.IsSuccessStatusCode)
            {
                var summary = await summaryResponse.Content.ReadFromJsonAsync<CarneLeoCalculationResultDTO>();
                return View(summary);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching Carnê-Leão data");
            // The user sees only this short message; the exception details go to the log alone.
            TempData["ErrorMessage"] = "Erro ao carregar dados do Carnê-Leão.";
        }

        // The fallback model carries only the month, so the view can still show which month was
        // requested; month 7 of year Y, for example, gives Y*100+7.
        return View(new CarneLeoCalculationResultDTO { MesAno = targetMesAno });
    }

    public async Task<IActionResult> Configuracoes()
    {
        ViewBag.Title = "Configurações do Carnê-Leão";
        try
        {
            var client = GetAuthorizedClient();
            var configs = await client.GetFromJsonAsync<List<CarneLeoConfigDTO>>("api/CarneLeo/Config");
            // A null JSON body becomes an empty list, so the view never receives null; any
            // exception also yields an empty list.
            return View(configs ?? new List<CarneLeoConfigDTO>());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching Carne-Leao config");
            return View(new List<CarneLeoConfigDTO>());
        }
    }

    [HttpPost]
    public async Task<IActionResult> ToggleTributavel(short cat, short sub, bool status)
    {
        try
        {
            var client = GetAuthorizedClient();
            var response = await client.PostAsync($"api/CarneLeo/ToggleTributavel?cat={cat}&sub={sub}&status={status}", null);
            // Returns 200 with the API's success flag as a boolean body, so a rejected toggle
            // still answers 200 with false; only an exception gives 400.
            return Ok(response.IsSuccessStatusCode);
        }
        catch
        {
            return BadRequest();
        }
    }

    [HttpPost]
    public async Task<IActionResult> AddVinculo(short catRec, short? subRec, short catDed, short? subDed)
    {
        try
        {
            var client = GetAuthorizedClient();
            // A null subRec or subDed is interpolated as an empty string, so that parameter is
            // sent with no value.
            var response = await client.PostAsync($"api/CarneLeo/AddVinculo?catRec={catRec}&subRec={subRec}&catDed={catDed}&subDed={subDed}", null);
            return response.IsSuccessStatusCode ? Ok() : BadRequest();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding CarneLeo vinculo");
            return StatusCode(500);
        }
    }

    [HttpPost]
    public async Task<IActionResult> MarcarPago(int mesAno)
    {
        try
        {
            var client = GetAuthorizedClient();
            var response = await client.PostAsync($"api/CarneLeo/MarcarPago?mesAno={mesAno}", null);
            // An API rejection maps to 400 and a thrown exception to 500, as in AddVinculo.
            return response.IsSuccessStatusCode ? Ok() : BadRequest();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error marking CarneLeo as paid");
            return StatusCode(500);
        }
    }
}
