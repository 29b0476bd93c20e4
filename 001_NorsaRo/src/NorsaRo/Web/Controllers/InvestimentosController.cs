/*
 * Serves the investment pages and their JSON endpoints by relaying each request to a backend API.
 * The API is reached through the "API" named HttpClient, with a bearer token taken from the
 * signed-in user's claims. Index, Simulador, Comparar and IRPF first run CheckPremiumAsync and
 * send users without premium to a paywall URL; the other actions skip that check. Most backend
 * failures are logged and replaced by empty models or lists, so views and scripts still get a
 * usable shape. Aporte and resgate are handed to the injected investments service rather than
 * called over HTTP here.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace NorsaRo.Web.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user, but the "AccessToken" claim read below can still
    /// be absent.
    /// </summary>
    [Authorize]
    public class InvestimentosController : Controller
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<InvestimentosController> _logger;
        private readonly Services.IInvestimentosService _service;

        public InvestimentosController(IHttpClientFactory httpClientFactory, ILogger<InvestimentosController> logger, Services.IInvestimentosService service)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _service = service;
        }

        /// <summary>
        /// Builds the client used by every backend call. CreateClient hands back a new HttpClient
        /// each time, so the Authorization header set here stays on this one client. When the user
        /// has no "AccessToken" claim, the request goes out with no Authorization header and the
        /// API decides how to answer.
        /// </summary>
        private HttpClient GetAuthorizedClient()
        {
            var client = _httpClientFactory.CreateClient("API");
            var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessToken != null)
            {
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken.Value);
            }
            return client;
        }

        // ── Premium Check ───────────────────────────────────────────────

        private async Task<(bool hasPremium, Models.DTOs.PremiumStatusDTO? data)> CheckPremiumAsync()
        {
            // Any exception while fetching status is swallowed and reported as (false, null). An
            // unreachable API therefore sends premium pages to the paywall instead of raising an
            // error.
            try
            {
                var client = GetAuthorizedClient();
                var data = await Helpers.PremiumHelper.GetPremiumStatusAsync(client);
                // A null status body counts as no premium, but the status data is still returned
                // so the paywall URL can be built from it.
                return (data?.HasPremiumFeatures ?? false, data);
            }
            catch { }
            return (false, null);
        }

        // ── Page Actions ───────────────────────────────────────────────

        public async Task<IActionResult> Index()
        {
            var (hasPremium, data) = await CheckPremiumAsync();
            // The "investments" key is passed to PaywallUrl along with whatever status data came
            // back, which may be null.
            if (!hasPremium)
                return Redirect(Helpers.PremiumHelper.PaywallUrl(data, "investments"));

            ViewBag.Title = "Investimentos";
            // Starts from an empty summary, so a non-success response or an exception still
            // renders the view with default values.
            var summary = new InvestmentSummaryDTO();

            try
            {
                var client = GetAuthorizedClient();
                var response = await client.GetAsync("api/Investimentos/Summary");
                if (response.IsSuccessStatusCode)
                {
                    // A success response with a null body also falls back to the empty summary.
                    summary = await response.Content.ReadFromJsonAsync<InvestmentSummaryDTO>()
                        ?? new InvestmentSummaryDTO();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching investment summary");
            }

            return View(summary);
        }

        /// <summary>
        /// Has no premium check. GetFromJsonAsync throws on a non-success status, so a missing
        /// asset ends up in the catch and then redirects to Index.
        /// </summary>
        public async Task<IActionResult> Detalhe(int id)
        {
            ViewBag.Title = "Detalhe do Ativo";

            try
            {
                var client = GetAuthorizedClient();
                var item = await client.GetFromJsonAsync<InvestmentItemDTO>(
                    $"api/Investimentos/Asset/{id}");

                if (item != null)
                {
                    // The rules are fetched only after the asset loads. If this second call fails,
                    // the asset that did load is discarded and the user is still redirected to
                    // Index.
                    var productRegras = await client.GetFromJsonAsync<List<InvestmentProductRegraDTO>>(
                        "api/Investimentos/ProdutoRegras") ?? new();
                    // Matches on ProdutoCodigo equal to item.Produto. If several rules match, only
                    // the first is used; if none match, ProductRule is null and the view must
                    // handle that.
                    ViewBag.ProductRule = productRegras.FirstOrDefault(r => r.ProdutoCodigo == item.Produto);
                    return View(item);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching asset detail for ID {Id}", id);
            }

            return RedirectToAction("Index");
        }

        public async Task<IActionResult> Simulador()
        {
            var (hasPremium, data) = await CheckPremiumAsync();
            if (!hasPremium)
                return Redirect(Helpers.PremiumHelper.PaywallUrl(data, "investments"));

            ViewBag.Title = "Simulador de Investimentos";

            try
            {
                var client = GetAuthorizedClient();
                var productRegras = await client.GetFromJsonAsync<List<InvestmentProductRegraDTO>>(
                    "api/Investimentos/ProdutoRegras") ?? new();
                // On failure the catch sets an empty list, so the view always gets a non-null
                // Produtos list.
                ViewBag.Produtos = productRegras;
            }
            catch { ViewBag.Produtos = new List<InvestmentProductRegraDTO>(); }

            return View();
        }

        /// <summary>
        /// Used by the simulator page's script. A success body is returned verbatim as JSON, any
        /// non-success upstream status becomes a plain 400, and an exception becomes a 500.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Simular(decimal inicial, decimal mensal, int meses,
            string produto, string indexador, decimal taxa)
        {
            try
            {
                var client = GetAuthorizedClient();
                // The numbers are formatted into the query with the invariant culture, which the
                // API's query binding reads. produto and indexador are inserted as
                // given, without URL encoding.
                var response = await client.GetAsync(FormattableString.Invariant(
                    $"api/Investimentos/Simular?inicial={inicial}&mensal={mensal}&meses={meses}&produto={produto}&indexador={indexador}&taxa={taxa}"));

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return BadRequest();
            }
            catch (Exception ex)
            {
                // The exception message itself is sent as the response body.
                return StatusCode(500, ex.Message);
            }
        }

        public async Task<IActionResult> Comparar()
        {
            var (hasPremium, data) = await CheckPremiumAsync();
            if (!hasPremium)
                return Redirect(Helpers.PremiumHelper.PaywallUrl(data, "investments"));

            ViewBag.Title = "Comparador de Investimentos";

            try
            {
                var client = GetAuthorizedClient();
                var productRegras = await client.GetFromJsonAsync<List<InvestmentProductRegraDTO>>(
                    "api/Investimentos/ProdutoRegras") ?? new();
                ViewBag.Produtos = productRegras;
            }
            catch { ViewBag.Produtos = new List<InvestmentProductRegraDTO>(); }

            return View();
        }

        /// <summary>
        /// Follows the same relay pattern as Simular: props is placed in the query as given, and
        /// inicial and meses are formatted with the invariant culture.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> CompararExec(decimal inicial, int meses, string props)
        {
            try
            {
                var client = GetAuthorizedClient();
                var response = await client.GetAsync(FormattableString.Invariant(
                    $"api/Investimentos/Comparar?inicial={inicial}&meses={meses}&props={props}"));

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return BadRequest();
            }
            catch (Exception ex)
            {
                return StatusCode(500, ex.Message);
            }
        }

        public async Task<IActionResult> IRPF(int? ano)
        {
            var (hasPremium, data) = await CheckPremiumAsync();
            if (!hasPremium)
                return Redirect(Helpers.PremiumHelper.PaywallUrl(data, "investments"));

            // With no ano given, the report is for the previous calendar year: if the current year
            // is Y, it asks for Y - 1.
            var targetAno = ano ?? (DateTime.Today.Year - 1);
            ViewBag.Title = $"Relatório IRPF {targetAno}";

            try
            {
                var client = GetAuthorizedClient();
                var report = await client.GetFromJsonAsync<InvestmentIRPFReportDTO>(
                    $"api/Investimentos/IRPFReport?ano={targetAno}");

                // A null report becomes an empty DTO carrying the requested year, so the page
                // title and the report agree.
                return View(report ?? new InvestmentIRPFReportDTO { AnoCalendario = targetAno });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching IRPF report");
                // On error the same empty DTO is rendered, so the page never turns into a redirect
                // or an error status.
                return View(new InvestmentIRPFReportDTO { AnoCalendario = targetAno });
            }
        }

        // ── API Endpoints (JSON) ────────────────────────────────────────

        [HttpGet]
        public async Task<IActionResult> GetProdutoRegras()
        {
            try
            {
                var client = GetAuthorizedClient();
                // A non-success status throws here and becomes a 400. A null body is passed on and
                // serialized as JSON null.
                var regras = await client.GetFromJsonAsync<List<InvestmentProductRegraDTO>>(
                    "api/Investimentos/ProdutoRegras");
                return Json(regras);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching product rules");
                return BadRequest();
            }
        }

        [HttpGet]
        public async Task<IActionResult> GetSummary()
        {
            try
            {
                var client = GetAuthorizedClient();
                var summary = await client.GetFromJsonAsync<InvestmentSummaryDTO>(
                    "api/Investimentos/Summary");
                // Unlike GetProdutoRegras, a failure here answers with a 500 rather than a 400.
                return Json(summary);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching investment summary");
                return StatusCode(500);
            }
        }

        // ── Conta / Movimentação endpoints for aporte/resgate ──────────

        [HttpGet]
        public async Task<IActionResult> GetMovimentacoesByConta(int contaId)
        {
            try
            {
                var client = GetAuthorizedClient();
                // The account movements are relayed as raw JSON. Both a non-success status and an
                // exception produce an empty array, so the calling script always receives a list.
                var response = await client.GetAsync(
                    $"api/Movimentacoes?ContaId={contaId}");

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return Json(new List<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching movimentacoes for contaId {ContaId}", contaId);
                return Json(new List<object>());
            }
        }

        [HttpGet]
        public async Task<IActionResult> GetContasForTransfer()
        {
            try
            {
                var client = GetAuthorizedClient();
                // Only active accounts are requested, and those with ContaTipo "I" are then
                // dropped from the list.
                var response = await client.GetAsync("api/Contas?activeOnly=true");

                if (response.IsSuccessStatusCode)
                {
                    var contas = await response.Content.ReadFromJsonAsync<List<ContaDTO>>();
                    // A null deserialized list becomes an empty list rather than JSON null.
                    var contasCorrentes = contas?
                        .Where(c => c.ContaTipo != "I")
                        .ToList() ?? new List<ContaDTO>();

                    return Json(contasCorrentes);
                }
                return Json(new List<ContaDTO>());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching contas for transfer");
                return Json(new List<ContaDTO>());
            }
        }

        // Aporte e resgate vão pelo IInvestimentosService, a cópia única dessas chamadas à API (a mesma do V2).
        [HttpPost]
        public async Task<IActionResult> ProcessarAporte([FromBody] AporteRequestDTO request)
        {
            // Passes 0 as the first argument and serializes whatever result the service returns.
            // On an exception, a { success = false, message } object prefixed with "Erro: " is
            // returned with a 200 status, so the client must check success rather than the HTTP
            // status.
            try { return Json(await _service.ProcessarAporteAsync(0, request)); }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[APORTE] Exception processing aporte");
                return Json(new { success = false, message = "Erro: " + ex.Message });
            }
        }

        [HttpPost]
        public async Task<IActionResult> ProcessarResgate([FromBody] ResgateRequestDTO request)
        {
            // Mirrors ProcessarAporte: 0 as the first argument, and exceptions are turned into a
            // success = false JSON object.
            try { return Json(await _service.ProcessarResgateAsync(0, request)); }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[RESGATE] Exception processing resgate");
                return Json(new { success = false, message = "Erro: " + ex.Message });
            }
        }
    }
}
