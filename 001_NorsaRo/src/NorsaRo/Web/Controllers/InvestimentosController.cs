using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace NorsaRo.Web.Controllers
{
    [Authorize]
    public class InvestimentosController : Controller
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<InvestimentosController> _logger;

        public InvestimentosController(IHttpClientFactory httpClientFactory, ILogger<InvestimentosController> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        private HttpClient GetAuthorizedClient()
        {
            var client = _httpClientFactory.CreateClient("API");
            // The bearer token comes from the "AccessToken" claim. Without it, the request goes
            // out unauthenticated and the backend decides the result.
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
            // Any failure while checking premium status counts as not premium, so API errors send
            // the user to the paywall rather than showing an error page.
            try
            {
                var client = GetAuthorizedClient();
                var data = await Helpers.PremiumHelper.GetPremiumStatusAsync(client);
                // A null status also counts as not premium. The status data, possibly null, is
                // still passed along to build the paywall URL.
                return (data?.HasPremiumFeatures ?? false, data);
            }
            catch { }
            return (false, null);
        }

        // ── Page Actions ───────────────────────────────────────────────

        public async Task<IActionResult> Index()
        {
            var (hasPremium, data) = await CheckPremiumAsync();
            if (!hasPremium)
                return Redirect(Helpers.PremiumHelper.PaywallUrl(data, "investments"));

            ViewBag.Title = "Investimentos";
            var summary = new InvestmentSummaryDTO();

            try
            {
                var client = GetAuthorizedClient();
                var response = await client.GetAsync("api/Investimentos/Summary");
                if (response.IsSuccessStatusCode)
                {
                    // A failed status or a null body leaves an empty summary, so the page still
                    // renders.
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
        /// This action and the JSON endpoints below do not check premium status. Only the page
        /// actions Index, Simulador, Comparar and IRPF redirect to the paywall.
        /// </summary>
        public async Task<IActionResult> Detalhe(int id)
        {
            ViewBag.Title = "Detalhe do Ativo";

            try
            {
                var client = GetAuthorizedClient();
                var item = await client.GetFromJsonAsync<InvestmentItemDTO>(
                    $"api/Investimentos/Asset/{id}");

                // A missing asset or any fetch error redirects to Index instead of showing an
                // error.
                if (item != null)
                {
                    var productRegras = await client.GetFromJsonAsync<List<InvestmentProductRegraDTO>>(
                        "api/Investimentos/ProdutoRegras") ?? new();
                    // The product rule is matched on ProdutoCodigo against the asset's Produto. If
                    // nothing matches, the view gets null.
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
                ViewBag.Produtos = productRegras;
            }
            catch { ViewBag.Produtos = new List<InvestmentProductRegraDTO>(); }

            return View();
        }

        [HttpGet]
        public async Task<IActionResult> Simular(decimal inicial, decimal mensal, int meses,
            string produto, string indexador, decimal taxa)
        {
            try
            {
                var client = GetAuthorizedClient();
                // The numbers are formatted into the query with the server's current culture, so
                // the decimal separator depends on it. produto and indexador are inserted as
                // given, without URL encoding.
                var response = await client.GetAsync(
                    $"api/Investimentos/Simular?inicial={inicial}&mensal={mensal}&meses={meses}&produto={produto}&indexador={indexador}&taxa={taxa}");

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // On success the backend's JSON is relayed untouched, without deserializing it
                    // here.
                    return Content(json, "application/json");
                }
                return BadRequest();
            }
            catch (Exception ex)
            {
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

        [HttpGet]
        public async Task<IActionResult> CompararExec(decimal inicial, int meses, string props)
        {
            try
            {
                var client = GetAuthorizedClient();
                // props is forwarded into the query string exactly as received.
                var response = await client.GetAsync(
                    $"api/Investimentos/Comparar?inicial={inicial}&meses={meses}&props={props}");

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

            // With no year given, the report defaults to the previous calendar year. For example,
            // a request made in 2025 gives 2024.
            var targetAno = ano ?? (DateTime.Today.Year - 1);
            ViewBag.Title = $"Relatório IRPF {targetAno}";

            try
            {
                var client = GetAuthorizedClient();
                var report = await client.GetFromJsonAsync<InvestmentIRPFReportDTO>(
                    $"api/Investimentos/IRPFReport?ano={targetAno}");

                // A null body or a failed fetch still renders the view, with an empty report
                // stamped with the target year.
                return View(report ?? new InvestmentIRPFReportDTO { AnoCalendario = targetAno });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching IRPF report");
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
                var response = await client.GetAsync(
                    $"api/Movimentacoes?ContaId={contaId}");

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                // Both a non-success status and an exception produce an empty JSON array, so the
                // caller cannot tell a failure from an account with no entries.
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
                var response = await client.GetAsync("api/Contas?activeOnly=true");

                if (response.IsSuccessStatusCode)
                {
                    var contas = await response.Content.ReadFromJsonAsync<List<ContaDTO>>();
                    // Accounts with ContaTipo "I" are excluded, so transfers are only offered
                    // between accounts of other types. A null body gives an empty list.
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

        [HttpPost]
        public async Task<IActionResult> ProcessarAporte([FromBody] AporteResgateRequest request)
        {
            try
            {
                var client = GetAuthorizedClient();

                // The contribution is recorded as a plain account transfer with CheckStatusId 1. A
                // missing Descricao falls back to "Aporte". An unparsable Data throws before the
                // request is sent.
                var transferRequest = new
                {
                    ContaOrigemId = request.ContaOrigemId,
                    ContaDestinoId = request.ContaDestinoId,
                    Data = DateTime.Parse(request.Data),
                    Valor = request.Valor,
                    Descricao = request.Descricao ?? "Aporte",
                    CheckStatusId = (short)1,
                    Observacao = "Aporte em investimento"
                };

                _logger.LogInformation(
                    "[APORTE] Processing aporte: {Amount} from account {Source} to {Dest}",
                    request.Valor, request.ContaOrigemId, request.ContaDestinoId);

                var response = await client.PostAsJsonAsync("api/Movimentacoes/Transferencia", transferRequest);

                if (response.IsSuccessStatusCode)
                {
                    return Json(new { success = true, message = "Aporte registrado com sucesso!" });
                }
                else
                {
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogError("[APORTE] API Error: {Status} {Content}", response.StatusCode, error);
                    // The raw body of the API error is passed on to the client inside the message.
                    return Json(new { success = false, message = "Erro ao registrar aporte: " + error });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[APORTE] Exception processing aporte");
                return Json(new { success = false, message = "Erro: " + ex.Message });
            }
        }

        [HttpPost]
        public async Task<IActionResult> ProcessarResgate([FromBody] ResgateRequest request)
        {
            try
            {
                var client = GetAuthorizedClient();
                // DateTime.Parse uses the server's current culture, so the accepted date formats
                // depend on it. A string it cannot parse throws and falls through to the generic
                // error response before anything is posted.
                var dataResgate = DateTime.Parse(request.Data);

                _logger.LogInformation(
                    "[RESGATE] Processing resgate: Principal={Principal}, Rendimento={Rend}, Bruto={Bruto}, Líquido={Liq}, IR={IR}, IOF={IOF}, IsTotal={IsTotal}",
                    request.ValorPrincipal, request.RendimentoBruto, request.ValorBrutoSaida, request.ValorLiquidoDeposito,
                    request.IrDesconto, request.IofDesconto, request.IsTotal);

                // 1. Transfer the net amount (what the user actually receives)
                var descricaoResgate = request.IsTotal
                    ? $"Resgate de investimento | Rendimento: {request.RendimentoBruto:C} | IR: {request.IrDesconto:C} | IOF: {request.IofDesconto:C}"
                    : "Resgate parcial de investimento";

                // Only the net amount (ValorLiquidoDeposito) moves between accounts. On a total
                // redemption, the gross yield and the taxes are recorded on their own afterwards,
                // so the origin account reflects principal, yield and taxes one by one.
                var transferRequest = new
                {
                    ContaOrigemId = request.ContaOrigemId,
                    ContaDestinoId = request.ContaDestinoId,
                    Data = dataResgate,
                    Valor = request.ValorLiquidoDeposito,
                    Descricao = request.Descricao ?? "Resgate",
                    CheckStatusId = (short)1,
                    Observacao = descricaoResgate
                };

                var response = await client.PostAsJsonAsync("api/Movimentacoes/Transferencia", transferRequest);
                // The transfer must succeed before any yield or tax entry is attempted. If it
                // fails, the method returns early, so no follow-up entries exist without it.
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogError("[RESGATE] Transfer API Error: {Status} {Content}", response.StatusCode, error);
                    return Json(new { success = false, message = "Erro ao registrar transferência: " + error });
                }

                // 2. If there's a yield or a loss, create a movimentação for it
                if (request.IsTotal && request.RendimentoBruto != 0)
                {
                    // Only on a total redemption with a nonzero gross yield: a gain or a loss is
                    // posted to the origin account as a separate entry, with the sign of
                    // RendimentoBruto kept, so a loss goes in as a negative credit.
                    var incomeRequest = new
                    {
                        CheckStatusId = (short)0,
                        Data = dataResgate,
                        Descricao = request.RendimentoBruto > 0
                            ? $"Rendimento — {request.Descricao ?? "Resgate"}"
                            : $"Prejuízo — {request.Descricao ?? "Resgate"}",
                        Valor = request.RendimentoBruto,
                        ContaId = request.ContaOrigemId,
                        TipoMovimentacaoCodigo = request.RendimentoBruto > 0 ? "Rendimento" : "Prejuízo",
                        DebitoCreditoFlag = "C",
                        Observacao = "Rendimento bruto do resgate de investimento",
                        Ativo = true
                    };

                    // A failure here only logs a warning and the method still reports success,
                    // because the transfer above has already been recorded and is not rolled back.
                    var incomeResponse = await client.PostAsJsonAsync("api/Movimentacoes", incomeRequest);
                    if (!incomeResponse.IsSuccessStatusCode)
                    {
                        _logger.LogWarning("[RESGATE] Failed to create yield movimentação (non-blocking): {Status}",
                            incomeResponse.StatusCode);
                    }
                    else
                    {
                        _logger.LogInformation("[RESGATE] Created yield movimentação: {Valor}", request.RendimentoBruto);
                    }
                }

                // 3. If there are taxes (IR + IOF), create a tax movimentação
                var totalImpostos = request.IrDesconto + request.IofDesconto;
                if (request.IsTotal && totalImpostos > 0)
                {
                    // Taxes are posted as one entry holding the negated sum of IR and IOF, flagged
                    // "C" like the yield entry, so it lowers the origin account's balance. For
                    // example, IR 15.00 plus IOF 2.50 gives Valor -17.50.
                    var taxRequest = new
                    {
                        CheckStatusId = (short)0,
                        Data = dataResgate,
                        Descricao = $"IR/IOF — {request.Descricao ?? "Resgate"}",
                        Valor = -totalImpostos,
                        ContaId = request.ContaOrigemId,
                        TipoMovimentacaoCodigo = "Impostos",
                        DebitoCreditoFlag = "C",
                        Observacao = $"IR: {request.IrDesconto:C} | IOF: {request.IofDesconto:C}",
                        Ativo = true
                    };

                    // As with the yield entry, a failed tax post does not undo the transfer or
                    // change the success result.
                    var taxResponse = await client.PostAsJsonAsync("api/Movimentacoes", taxRequest);
                    if (!taxResponse.IsSuccessStatusCode)
                    {
                        _logger.LogWarning("[RESGATE] Failed to create tax movimentação (non-blocking): {Status}",
                            taxResponse.StatusCode);
                    }
                    else
                    {
                        _logger.LogInformation("[RESGATE] Created tax movimentação: IR={IR}, IOF={IOF}",
                            request.IrDesconto, request.IofDesconto);
                    }
                }

                return Json(new { success = true, message = "Resgate registrado com sucesso!" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[RESGATE] Exception processing resgate");
                return Json(new { success = false, message = "Erro: " + ex.Message });
            }
        }
    }
}
