/*
 * Serves the credit-card pages of the web front end by forwarding each action to a backend API and
 * turning its replies into views, redirects or JSON. Each action first builds one HttpClient
 * through GetClient, which carries the signed-in user's bearer token, and reuses it for all of
 * that action's API calls. Cards are accounts of type "R"; accounts of type "C" are the other
 * accounts the invoice page lists. An optional owner id switches the invoice, payment, reversal
 * and reconciliation calls to a card shared by another user.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Helpers;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace NorsaRo.Web.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user, because GetClient reads the API token from that
    /// user's claims.
    /// </summary>
    [Authorize]
    public class CartoesController : Controller
    {
        private readonly IHttpClientFactory _clientFactory;
        private readonly ILogger<CartoesController> _logger;

        public CartoesController(IHttpClientFactory clientFactory, ILogger<CartoesController> logger)
        {
            _clientFactory = clientFactory;
            _logger = logger;
        }

        private HttpClient GetClient()
        {
            // The "API" named client supplies the base address, so every request path below is
            // relative.
            var client = _clientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            // With no "AccessToken" claim the request goes out without an Authorization header,
            // and the API decides how to answer.
            if (!string.IsNullOrEmpty(token))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return client;
        }

        // GET: /Cartoes
        public async Task<IActionResult> Index()
        {
            var client = GetClient();
            
            // 1. Busca Cartões com Resumo
            var response = await client.GetAsync("api/Cartoes/Resumo");
            var cartoes = new List<CartaoResumoDTO>();
            if (response.IsSuccessStatusCode)
            {
                cartoes = await response.Content.ReadFromJsonAsync<List<CartaoResumoDTO>>() ?? new List<CartaoResumoDTO>();
            }

            var premiumStatus = await PremiumHelper.GetPremiumStatusAsync(client);
            var isPremium = premiumStatus?.IsPremium ?? false;

            // Buscar infos das contas para exibir dia de vencimento correto
            var contasResp = await client.GetAsync("api/Contas?activeOnly=true");
            // The count takes every type "R" account the activeOnly query returns, while ContaInfo
            // below also drops any still flagged IsDeleted.
            int activeCardCount = 0;
            if (contasResp.IsSuccessStatusCode)
            {
                var contas = await contasResp.Content.ReadFromJsonAsync<List<ContaDTO>>();
                activeCardCount = contas?.Count(c => c.ContaTipo == "R") ?? 0;

                // Grouping by ContaId and keeping the first account of each group stops
                // ToDictionary from throwing on duplicate ids.
                ViewBag.ContaInfo = (contas ?? new List<ContaDTO>())
                    .Where(c => c.ContaTipo == "R" && !c.IsDeleted)
                    .GroupBy(c => c.ContaId)
                    .ToDictionary(g => g.Key, g => g.First());
            }

            ViewBag.IsPremium = isPremium;
            // A user without premium may create a card only while they have none: a count of 0
            // allows it, and a count of 1 blocks it.
            ViewBag.CanCreateCard = isPremium || activeCardCount < 1;
            ViewBag.CardCount = activeCardCount;

            return View(cartoes);
        }

        // GET: /Cartoes/Fatura/{id}
        public async Task<IActionResult> Fatura(short id, int? mesAno, short? ownerUsuarioId = null)
        {
            var client = GetClient();
            // A null owner id and an owner id of 0 both mean the user's own card.
            var hasOwner = ownerUsuarioId.HasValue && ownerUsuarioId.Value != 0;
            var ownerQs = hasOwner ? $"?ownerUsuarioId={ownerUsuarioId.Value}" : "";

            // Only the user's own card is checked here: it must exist, not be deleted and have
            // type "R" after trimming. A shared card skips this check.
            if (!hasOwner) {
                // validações do próprio cartão
                var contaResp = await client.GetAsync($"api/Contas/{id}");
                if (!contaResp.IsSuccessStatusCode) {
                    TempData["Error"] = "Cartão não encontrado ou inativo.";
                    return RedirectToAction("Index");
                }
                var conta = await contaResp.Content.ReadFromJsonAsync<ContaDTO>();
                if (conta == null || conta.IsDeleted || (conta.ContaTipo?.Trim() ?? "") != "R") {
                    TempData["Error"] = "Cartão não encontrado ou inativo.";
                    return RedirectToAction("Index");
                }
            }

            // 1. Busca Resumo (Lista de Meses)
            var respList = await client.GetAsync($"api/Cartoes/{id}/Faturas{ownerQs}");
            var faturas = new List<FaturaResumoDTO>();
            if (respList.IsSuccessStatusCode)
            {
                var list = await respList.Content.ReadFromJsonAsync<List<FaturaResumoDTO>>();
                if (list == null) list = new List<FaturaResumoDTO>();
                faturas = list;
                // Ascending order by MesAno, which is year * 100 + month, puts months in calendar
                // order because the month always stays below 100.
                faturas = faturas.OrderBy(f => f.MesAno).ToList();
            }

            // Define o mês selecionado
            if (mesAno == null)
            {
                // Tenta achar o Atual ou o mais recente
                var atual = faturas.FirstOrDefault(f => f.IsAtual) ?? faturas.FirstOrDefault();
                // With no invoice flagged IsAtual, the first entry is used, which is the lowest
                // MesAno after the sort. With an empty list, the current month is built from the
                // server's local clock.
                if (atual != null) mesAno = atual.MesAno;
                else mesAno = (DateTime.Now.Year * 100) + DateTime.Now.Month; // Default se vazio
            }

            // 2. Busca Detalhe do Mês Selecionado (Busca direta)
            var response = await client.GetAsync($"api/Cartoes/{id}/Faturas/{mesAno}{ownerQs}");
            FaturaDetalheDTO detalhe;
            
            if (response.IsSuccessStatusCode)
            {
                var raw = await response.Content.ReadFromJsonAsync<FaturaDetalheDTO>();
                detalhe = raw ?? new FaturaDetalheDTO();
            }
            else
            {
                // Se falhar (ex: NotFound), cria um objeto vazio com o MesAno correto para a View não quebrar
                var req = new FaturaDetalheDTO
                {
                    ContaId = id,
                    MesAno = mesAno.Value,
                    Status = "Futura"
                };
                // The placeholder lets the view render a month the API could not return, marked
                // with status "Futura".
                detalhe = req;
            }

            ViewBag.Faturas = faturas;
            ViewBag.ContaId = id;
            ViewBag.OwnerUsuarioId = hasOwner ? ownerUsuarioId.Value : (short)0;
            
            // Check Premium Status
            var premiumStatus = await PremiumHelper.GetPremiumStatusAsync(client);
            // This page uses HasPremiumFeatures, while Index uses IsPremium.
            ViewBag.IsPremium = premiumStatus?.HasPremiumFeatures ?? false;
            
            // Buscar Contas para exibir dias de vencimento e fechamento corretos
            var resContas = await client.GetAsync("api/Contas?activeOnly=true");
            if (resContas.IsSuccessStatusCode) {
                var contas = await resContas.Content.ReadFromJsonAsync<List<ContaDTO>>() ?? new List<ContaDTO>();
                // For the own card the view gets the user's non-shared type "C" accounts. For a
                // shared card it gets shared type "C" accounts of that same owner. ViewBag.Contas
                // stays unset if the call fails.
                ViewBag.Contas = !hasOwner
                    ? contas.Where(c => c.ContaTipo == "C" && !c.IsDeleted && !c.IsShared).ToList()
                    : contas.Where(c => c.ContaTipo == "C" && !c.IsDeleted && c.IsShared && c.OwnerUsuarioId == ownerUsuarioId.Value).ToList();
            }

            // The card account is fetched again even when hasOwner skipped the first check.
            // DiaVencimento falls back to 0 when the account comes back null.
            var resConta = await client.GetAsync($"api/Contas/{id}");
            if (resConta.IsSuccessStatusCode) {
                 var conta = await resConta.Content.ReadFromJsonAsync<ContaDTO>();
                 ViewBag.DiaVencimento = conta?.ContaVencimentoFatura ?? (short)0;
                 ViewBag.CartaoConta = conta;
            }

            return View(detalhe);
        }

        // POST: /Cartoes/{id}/Faturas/{mesAno}/Pagar
        [HttpPost]
        public async Task<IActionResult> Pagar(short id, int mesAno, PagarFaturaRequest request)
        {
            _logger.LogInformation($"[WEB PAGAR] Iniciando pagamento - CartaoId: {id}, MesAno: {mesAno}, ContaOrigem: {request.ContaOrigemId}, Valor: {request.ValorPagamento}");
            var client = GetClient();
            
            // The route values overwrite whatever card and month the form posted, so the API call
            // and the redirect use the same invoice.
            request.ContaCartaoId = id;
            request.MesAno = mesAno;
            
            // Parse value explicitly
            decimal val = 0;
            // The amount arrives as text and is parsed by the flexible binder, so amounts the
            // binder accepts in other formats reach the API as one decimal.
            NorsaRo.Web.Models.Binders.FlexibleDecimalModelBinder.TryParseFlexible(request.ValorPagamento ?? "", out val);
            
            // AUTO-CORRECT: If value is negative, flip to positive
            if (val < 0) val = val * -1;

            _logger.LogInformation($"[WEB PAGAR] Enviando POST para API: api/Cartoes/{id}/Faturas/{mesAno}/Pagar. ValorParsed: {val}");

            // Create new request with explicit value
            var processedRequest = new 
            {
                request.ContaCartaoId,
                request.MesAno,
                request.ContaOrigemId,
                request.DataPagamento,
                ValorPagamento = val,
                request.Obs,
                request.OwnerUsuarioId
            };

            var response = await client.PostAsJsonAsync($"api/Cartoes/{id}/Faturas/{mesAno}/Pagar", processedRequest);
            _logger.LogInformation($"[WEB PAGAR] Resposta da API: {response.StatusCode}");

            if (response.IsSuccessStatusCode)
            {
                TempData["Success"] = "Pagamento registrado com sucesso!";
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("[WEB PAGAR] Erro da API: " + error);
                // The API's error body is shown to the user as it came back.
                TempData["Error"] = "Erro ao registrar pagamento: " + error;
            }

            // An owner id of 0 is turned into null, so the redirected invoice page treats the card
            // as the user's own.
            return RedirectToAction("Fatura", new { id = id, mesAno = mesAno, ownerUsuarioId = request.OwnerUsuarioId == 0 ? (short?)null : request.OwnerUsuarioId });
        }

        // POST: /Cartoes/Reverter (Support POST from Bootstrap Modal)
        [HttpPost, ValidateAntiForgeryToken]
        public async Task<IActionResult> Reverter([FromQuery] short id, [FromQuery] int mesAno, [FromQuery] short? ownerUsuarioId = null)
        {
            _logger.LogInformation($"[WEB REVERT] Reverting Payment for {id} - {mesAno}");
            var client = GetClient();
            // The owner parameter starts with "&" because it is appended to a query string that
            // already holds contaId and mesAno.
            var ownerQs = ownerUsuarioId.HasValue && ownerUsuarioId.Value != 0 ? $"&ownerUsuarioId={ownerUsuarioId.Value}" : "";
            var response = await client.PostAsync($"api/Cartoes/revertpagamento?contaId={id}&mesAno={mesAno}{ownerQs}", null);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation($"[WEB REVERT] SUCCESS for {id}-{mesAno}");
                // The reply is plain text starting with "SUCCESS:" or "ERROR:", with no HTTP error
                // status in either case.
                return Content($"SUCCESS: Pagamento da fatura {mesAno} revertido com sucesso!");
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError($"[WEB REVERT] ERROR for {id}-{mesAno}: {error}");
                return Content($"ERROR: " + error);
            }
        }

        // POST: /Cartoes/{id}/Faturas/{mesAno}/Reconcile
        public class ReconcileWebRequest
        {
            /// <summary>
            /// The only value the browser posts; it becomes ValorInformado in the API request.
            /// </summary>
            public decimal ValorInformado { get; set; }
        }

        [HttpPost]
        public async Task<IActionResult> Reconcile(short id, int mesAno, [FromBody] ReconcileWebRequest request, [FromQuery] short? ownerUsuarioId = null)
        {
            var client = GetClient();
            var ownerQsRec = ownerUsuarioId.HasValue && ownerUsuarioId.Value != 0 ? $"?ownerUsuarioId={ownerUsuarioId.Value}" : "";

            // Premium feature: buscar status PRIMEIRO (não chamar a Gemini por trial expirado)
            var premiumStatus = await PremiumHelper.GetPremiumStatusAsync(client);
            var isPremium = premiumStatus?.HasPremiumFeatures ?? false;

            if (!isPremium)
            {
                // 403 com `upgradeRequired` vira o PaywallModal; `Error` mantém o fallback.
                return StatusCode(403, new
                {
                    Error = "Recurso exclusivo Premium",
                    upgradeRequired = PremiumHelper.PaywallUrl(premiumStatus, null)
                });
            }

            var apiRequest = new ReconciliacaoRequest { 
                ValorInformado = request.ValorInformado,
                IncludeAi = true // Flag to trigger Gemini
            };

            var response = await client.PostAsJsonAsync($"api/Cartoes/{id}/Faturas/{mesAno}/Reconcile{ownerQsRec}", apiRequest);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("[WEB RECONCILE] Error from API: " + error);
                // The API's status code and error text pass through unchanged.
                return StatusCode((int)response.StatusCode, new { Error = error });
            }

            var result = await response.Content.ReadFromJsonAsync<FaturaReconciliacaoDTO>();
            // isPremium is always true here, since users without premium features were sent back
            // earlier.
            return Json(new { data = result, isPremium = isPremium });
        }
    }
}
