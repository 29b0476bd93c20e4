/*
 * Serves the account (Conta) pages and the JSON endpoints that scripts call, and relays each
 * operation to a backend HTTP API through the named "API" HttpClient, sending the user's
 * AccessToken claim as a Bearer header. List actions fetch api/Contas and then filter, count or
 * pick accounts in memory. The create paths check free-plan limits first: form GETs use
 * ChecarLimiteDeCriacaoAsync, and card POSTs use an inline SubscriptionStatus check, but only when
 * IEditionService reports a Premium controller. Edit re-reads the stored account so that type,
 * bank and statement password come from the API and not from the form. PopulateLists builds the
 * type and bank dropdowns, and every path that renders a form view calls it first.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using NorsaRo.Web.Helpers;
using NorsaRo.API.Services.Desktop;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;

namespace NorsaRo.Web.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user, because the AccessToken and UsuarioId claims
    /// that each action reads come from that principal; when the AccessToken claim is absent,
    /// requests go out with no Authorization header and the API decides the outcome.
    /// </summary>
    [Authorize]
    public class ContasController : Controller
    {
        /// <summary>
        /// The factory hands out a new client for each action; the relative paths used below, such
        /// as "api/Contas", resolve against the base address configured for the "API" name.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<ContasController> _logger;
        /// <summary>
        /// Gates every free-plan limit check: when HasController("Premium") is false, the card and
        /// account limit checks are skipped entirely and creation goes straight to the API.
        /// </summary>
        private readonly IEditionService _edition;

        public ContasController(IHttpClientFactory httpClientFactory, ILogger<ContasController> logger, IEditionService edition)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _edition = edition;
        }

        /// <summary>
        /// Only ChecarLimiteDeCriacaoAsync uses this helper; the other actions create and authorize
        /// their client inline with the same steps, so a change to how the token is attached has to
        /// be made in each of them.
        /// </summary>
        private HttpClient CreateAuthorizedClient()
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                // The header goes on DefaultRequestHeaders, so it applies to every later request
                // made with this client instance, not only the first one.
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            return client;
        }

        /// <summary>
        /// Returns the active accounts as JSON for client-side scripts; any non-success status from
        /// the API becomes a bare 400 with no body.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetContas()
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            // A missing UsuarioId claim falls back to "0" and parses to 0; a claim that is not a
            // number, or that is outside the short range (for example "40000"), makes short.Parse
            // throw and the request fails.
            var usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

            var response = await client.GetAsync("api/Contas?activeOnly=true");
            if (response.IsSuccessStatusCode)
            {
                // The deserialized list goes straight to Json; a literal null body serializes back
                // out as null.
                var dtos = await response.Content.ReadFromJsonAsync<List<ContaDTO>>();
                return Json(dtos);
            }
            return BadRequest();
        }

        /// <summary>
        /// There is no per-account call here: the whole active list is fetched and the wanted
        /// account is picked from it, so an inactive account is never found.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetContaBalance(short contaId)
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            var usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

            var response = await client.GetAsync("api/Contas?activeOnly=true");
            if (response.IsSuccessStatusCode)
            {
                var dtos = await response.Content.ReadFromJsonAsync<List<ContaDTO>>();
                var conta = dtos?.FirstOrDefault(c => c.ContaId == contaId);
                // The balance falls back from ContaSaldoAtual to ContaSaldoInicial to 0. For
                // example, a null current balance and an initial balance of 150 give 150. An
                // unknown or inactive contaId leaves conta null and returns saldo 0 with status
                // 200, not a 404.
                return Json(new { saldo = conta?.ContaSaldoAtual ?? conta?.ContaSaldoInicial ?? 0 });
            }
            return BadRequest();
        }

        /// <summary>
        /// The filter model is both input (Ativo, Termo, Tipo) and output (Contas, TiposList), and
        /// the view receives the same instance back.
        /// </summary>
        public async Task<IActionResult> Index(ContaFilterViewModel filter)
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            var usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

            var activeOnly = filter.Ativo;
            // Ativo is written into the query string in its default string form, so the API
            // decides between active-only and all accounts; the in-memory filters below then work
            // on whatever came back.
            var url = $"api/Contas?activeOnly={activeOnly}";

            var response = await client.GetAsync(url);
            // Starts empty so that a failed API call or a null body still renders the page with no
            // rows instead of throwing.
            var contas = new List<ContaDTO>();
            
            if (response.IsSuccessStatusCode)
            {
                var dtos = await response.Content.ReadFromJsonAsync<List<ContaDTO>>();
                if (dtos != null)
                {
                    contas = dtos;
                }
            }

            if (!string.IsNullOrEmpty(filter.Termo))
            {
                // The term and ContaDes are both lowercased, so "corr" matches "Conta Corrente".
                // ContaNum is null-checked and tested with a plain Contains against the lowercased
                // term.
                var termo = filter.Termo.ToLower();
                contas = contas.Where(c => c.ContaDes.ToLower().Contains(termo) || 
                                           (c.ContaNum != null && c.ContaNum.Contains(termo))).ToList();
            }

            if (!string.IsNullOrEmpty(filter.Tipo))
            {
                // An exact, ordinal match on the type code; the values come from TiposList below,
                // so codes selected there compare equal.
                contas = contas.Where(c => c.ContaTipo == filter.Tipo).ToList();
            }



            filter.Contas = contas;
            // Unlike PopulateLists, this list includes "R", so the index page can filter cards
            // too. Passing filter.Tipo as the selected value keeps the dropdown on the chosen type
            // after the page reloads.
            filter.TiposList = new SelectList(new[] 
            { 
                new { Value = "C", Text = "Conta Corrente" }, 
                new { Value = "P", Text = "Poupança" }, 
                new { Value = "I", Text = "Investimento" }, 
                new { Value = "R", Text = "Cartão de Crédito" }, 
                new { Value = "A", Text = "Dinheiro" }, 
                new { Value = "E", Text = "Empréstimo/Dívida" },
                new { Value = "T", Text = "Transferência" }
            }, "Value", "Text", filter.Tipo);



            // Exibir limites de criação (2 contas + 1 cartão no plano gratuito)
            int activeCheckingCount = contas.Count(c => !c.IsDeleted && c.ContaTipo != "R");
            // Both counts run over contas after the Ativo, Termo and Tipo filters, so they reflect
            // the rows being shown. Every non-"R" type counts as an account. For example, two
            // undeleted "C" accounts and one undeleted "R" card give 2 and 1.
            int activeCardCount = contas.Count(c => !c.IsDeleted && c.ContaTipo == "R");

            try
            {
                // The status call reuses this client, so it carries the same Bearer header as the
                // account list request.
                var statusDto = await NorsaRo.Web.Helpers.PremiumHelper.GetPremiumStatusAsync(client);
                // When the status DTO is null, the defaults are 2 accounts and 1 card; a negative
                // maximum means unlimited, as the checks below show.
                int max = statusDto?.ContasMax ?? 2;
                int maxCards = statusDto?.CartoesMax ?? 1;

                ViewBag.IsPremium = statusDto?.IsPremium ?? false;
                ViewBag.IsTrial = statusDto?.IsTrial ?? false;
                ViewBag.ContasMax = max;
                ViewBag.CartoesMax = maxCards;
                // Creation is allowed when the maximum is negative or the count is under it. With
                // max 2, a count of 2 gives false; with max -1, any count gives true.
                ViewBag.CanCreateAccount = max < 0 || activeCheckingCount < max;
                ViewBag.CanCreateCard = maxCards < 0 || activeCardCount < maxCards;
                ViewBag.ActiveAccountCount = activeCheckingCount + activeCardCount;
            }
            catch (Exception ex)
            {
                // When the status lookup fails, the view is set up as unlimited (-1 with both
                // flags true), so creation is not blocked in the UI; the total active count is
                // still filled in.
                _logger.LogError(ex, "Error checking premium status");
                ViewBag.IsPremium = false;
                ViewBag.IsTrial = false;
                ViewBag.ContasMax = -1; // Erro → não bloqueia (fallback)
                ViewBag.CartoesMax = -1;
                ViewBag.CanCreateAccount = true;
                ViewBag.CanCreateCard = true;
                ViewBag.ActiveAccountCount = activeCheckingCount + activeCardCount;
            }

            return View(filter);
        }

        /// <summary>
        /// Passes the active account list straight to the view as its model; a failed call or a
        /// null body gives an empty list.
        /// </summary>
        public async Task<IActionResult> Calibrar()
        {
            var client = _httpClientFactory.CreateClient("API");

            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            var response = await client.GetAsync("api/Contas?activeOnly=true");
            var contas = new List<ContaDTO>();

            if (response.IsSuccessStatusCode)
            {
                var dtos = await response.Content.ReadFromJsonAsync<List<ContaDTO>>();
                contas = dtos ?? new List<ContaDTO>();
            }

            return View(contas);
        }

        /// <summary>
        /// The optional tipo query value is trimmed and uppercased, then kept only if it is one of
        /// the seven codes. " r " becomes "R" and locks the type in the form; "x" is ignored, and
        /// ContaTipo keeps its default.
        /// </summary>
        public async Task<IActionResult> Create(string? tipo)
        {
            var viewModel = new ContaViewModel();
            
            if (!string.IsNullOrEmpty(tipo))
            {
                var validTypes = new[] { "C", "P", "I", "A", "E", "T", "R" };
                var upperTipo = tipo.Trim().ToUpper();
                if (validTypes.Contains(upperTipo))
                {
                    viewModel.ContaTipo = upperTipo;
                    ViewBag.LockedTipo = upperTipo;
                }
            }

            // Card mode holds only when the accepted tipo is "R". It picks both which limit
            // ChecarLimiteDeCriacaoAsync checks and which type list PopulateLists builds.
            bool isCardMode = viewModel.ContaTipo == "R";

            // Se já estourou o limite (Free pode ter 2 contas + 1 cartão), redireciona pra
            // upgrade ANTES de montar o form — evita o usuário preencher tudo e só descobrir
            // o bloqueio depois de submeter. (O POST também tem a trava, como defesa.)
            var limiteBloqueio = await ChecarLimiteDeCriacaoAsync(isCardMode);
            // A non-null result is the upgrade redirect; returning here skips PopulateLists, so
            // the bank list is not fetched for a blocked user.
            if (limiteBloqueio != null) return limiteBloqueio;

            // The form view needs TiposList and BancosList filled in, and neither comes from the
            // model binder.
            await PopulateLists(viewModel, isCardMode);
            return View(viewModel);
        }

        /// <summary>
        /// Consulta GET /api/Billing/SubscriptionStatus. Retorna null se última verificação
        /// falhou (fallback pra não bloquear usuário legítimo por problema de API).
        /// </summary>
        private async Task<Microsoft.AspNetCore.Mvc.IActionResult?> ChecarLimiteDeCriacaoAsync(bool isCard)
        {
            // Edições que não têm a área Premium (ex.: Desktop standalone com Web)
            // não devem enxergar links de upgrade — esta tela não leva a lugar algum.
            if (!_edition.HasController("Premium")) return null;
            // Returns null to mean "allow" and a redirect only when the limit is reached; every
            // failure path, including exceptions and a non-success list call, returns null, so a
            // broken check never blocks creation.
            try
            {
                var client = CreateAuthorizedClient();
                var premium = await NorsaRo.Web.Helpers.PremiumHelper.GetPremiumStatusAsync(client);
                // The conditional binds looser than ??, so this reads isCard ? (CartoesMax ?? 1) :
                // (ContasMax ?? 2); with a null status, a card gets limit 1 and an account gets
                // limit 2.
                var max = isCard ? premium?.CartoesMax ?? 1 : premium?.ContasMax ?? 2;
                if (max < 0) return null; // ilimitado
                // The list is fetched without activeOnly, and deleted rows are dropped in the
                // count below, so inactive but undeleted accounts still use up the limit.
                var resp = await client.GetAsync("api/Contas");
                if (!resp.IsSuccessStatusCode) return null;
                var contas = await resp.Content.ReadFromJsonAsync<List<ContaDTO>>() ?? new List<ContaDTO>();
                // isCard: true->so contas tipo R, false->so contas nao-R (bug antigo somava tudo)
                var usadas = contas.Count(c => !c.IsDeleted && (c.ContaTipo == "R") == isCard);
                // (ContaTipo == "R") == isCard counts cards when isCard is true and every other
                // type when it is false. For example, with isCard false, undeleted C, P and R
                // accounts, and max 2, usadas is 2, which is not below 2, so the user is
                // redirected.
                if (usadas < max) return null;
                // The feature route value tells the Upgrade page which limit was hit: "cards" or
                // "accounts".
                return RedirectToAction("Upgrade", "Premium", new { feature = isCard ? "cards" : "accounts" });
            }
            catch (Exception ex)
            {
                // Logged as a warning only; returning null lets the form open even when the check
                // could not run.
                _logger.LogWarning(ex, "Falha ao checar limite de criação de conta");
                return null;
            }
        }

        /// <summary>
        /// Steps run in order: model validation, then the card limit check (only for "R" in an
        /// edition with Premium), then the POST to the API, then mapping of the API's response to a
        /// redirect or a re-rendered form.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(ContaViewModel viewModel)
        {
            if (!ModelState.IsValid)
            {
                // The invalid-form path rebuilds the dropdowns, choosing card mode from the
                // trimmed posted type, because select lists are not posted back.
                await PopulateLists(viewModel, viewModel.ContaTipo?.Trim() == "R");
                return View(viewModel);
            }

            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            var usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

            // Check card limit for FREE users before creating
            if (viewModel.ContaTipo == "R" && _edition.HasController("Premium")) // "R" = Cartão de Crédito
            {
                // This card check is separate from ChecarLimiteDeCriacaoAsync. It counts every "R"
                // in the active list and applies a fixed limit of one card unless
                // SubscriptionStatus reports IsPremium; CartoesMax is not read here.
                try
                {
                    // Get user's current credit cards
                    var accountsResponse = await client.GetAsync("api/Contas?activeOnly=true");
                    if (accountsResponse.IsSuccessStatusCode)
                    {
                        var accounts = await accountsResponse.Content.ReadFromJsonAsync<List<ContaDTO>>();
                        var cardCount = accounts?.Count(c => c.ContaTipo == "R") ?? 0;

                        // Check subscription status
                        var subscriptionStatusResponse = await client.GetAsync("api/Billing/SubscriptionStatus");
                        var isPremium = false;
                        // A non-success status leaves isPremium false, so a user who already has a
                        // card is blocked when the status call fails.
                        if (subscriptionStatusResponse.IsSuccessStatusCode)
                        {
                            var statusDto = await subscriptionStatusResponse.Content.ReadFromJsonAsync<PremiumStatusDTO>();
                            isPremium = statusDto?.IsPremium ?? false;
                        }

                        // Block if FREE user already has 1 card
                        if (!isPremium && cardCount >= 1)
                        {
                            // TempData keeps the message across the redirect so that the Upgrade
                            // page can show it.
                            TempData["InfoMessage"] = "Você atingiu o limite de 1 cartão de crédito do plano gratuito. Assine o Premium para cartões ilimitados!";
                            return RedirectToAction("Upgrade", "Premium", new { feature = "cards" });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is only logged, and execution falls through to the POST below,
                    // so the API's own answer decides.
                    _logger.LogError(ex, "Error checking card limit");
                    // Continue with creation if check fails (API will validate)
                }
            }

            // Serialized with the property names exactly as written. A null ContaSaldoInicial is
            // sent as 0m, and ContaIsSistema is always false from this form.
            var createDto = new {
                UsuarioId = usuarioId,
                ContaDes = viewModel.ContaDes,
                ContaTipo = viewModel.ContaTipo,
                ContaSaldoInicial = viewModel.ContaSaldoInicial ?? 0m,
                // ⚠️ CORREÇÃO: Auto-calculado pela API
                ContaIsSistema = false,
                BancoId = viewModel.BancoId,
                ContaVencimentoFatura = NorsaRo.API.Services.FaturaRules.SanitizarDiaDaFatura(viewModel.ContaVencimentoFatura),
                ContaFechamentoFatura = NorsaRo.API.Services.FaturaRules.SanitizarDiaDaFatura(viewModel.ContaFechamentoFatura),
                ContaAg = viewModel.ContaAg,
                ContaNum = viewModel.ContaNum,
                ContaCartaoFinalnum = viewModel.ContaCartaoFinalnum,
                ContaLimite = viewModel.ContaLimite,
                ContaSenhaDesbloqueioExtrato = viewModel.ContaSenhaDesbloqueioExtrato,
                InvestimentoIndexador = viewModel.InvestimentoIndexador,
                InvestimentoTaxaPct = viewModel.InvestimentoTaxaPct,
                InvestimentoTaxaPre = viewModel.InvestimentoTaxaPre,
                InvestimentoProduto = viewModel.InvestimentoProduto,
                InvestimentoVencimento = viewModel.InvestimentoVencimento,
                InvestimentoDataInicio = viewModel.InvestimentoDataInicio
            };

            var response = await client.PostAsJsonAsync("api/Contas", createDto);
            if (response.IsSuccessStatusCode)
            {
                // On success the user lands on Index, and TempData carries the confirmation
                // message.
                TempData["SuccessMessage"] = "Conta criada com sucesso!";
                // Era RedirectToAction("Details", ...) mas o Web
                // não tem action Details no ContasController → 404. Index sempre existe.
                return RedirectToAction(nameof(Index));
            }

            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                // Only 400 responses are inspected. A body containing "ACCOUNT_LIMIT_REACHED", or
                // the substring "limite" (an ordinal, case-sensitive match), sends the user to
                // Upgrade with feature "accounts", whatever type was being created.
                if (errorContent.Contains("ACCOUNT_LIMIT_REACHED") || errorContent.Contains("limite"))
                {
                    TempData["InfoMessage"] = "Você atingiu o limite de contas do plano gratuito.";
                    return RedirectToAction("Upgrade", "Premium", new { feature = "accounts" });
                }
            }

            ModelState.AddModelError("", "Erro ao criar conta.");
            // Any other failure re-renders the form with a generic error; PopulateLists runs with
            // the default isCardMode of false, so the non-card type list is built.
            await PopulateLists(viewModel);
            return View(viewModel);
        }

        /// <summary>
        /// Returns 404 both when the API returns a non-success status and when the body
        /// deserializes to null.
        /// </summary>
        public async Task<IActionResult> Edit(short id)
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            var usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

            var response = await client.GetAsync($"api/Contas/{id}");
            if (!response.IsSuccessStatusCode)
            {
                return NotFound();
            }

            var dto = await response.Content.ReadFromJsonAsync<ContaDTO>();
            if (dto == null)
            {
                return NotFound();
            }

            // The type is trimmed before the comparison, so a stored "R " still counts as a card;
            // ViewBag.IsCard tells the view which layout to use.
            bool isCardMode = dto.ContaTipo?.Trim() == "R";
            ViewBag.IsCard = isCardMode;

            // Copies the stored account into the form model, including the statement password, the
            // investment data and the external-link fields, so the view can show them all.
            var viewModel = new ContaViewModel
            {
                ContaId = dto.ContaId,
                ContaDes = dto.ContaDes,
                ContaTipo = dto.ContaTipo,
                ContaSaldoInicial = dto.ContaSaldoInicial,
                ContaStatus = dto.ContaStatus,
                BancoId = dto.BancoId,
                ContaVencimentoFatura = dto.ContaVencimentoFatura,
                ContaFechamentoFatura = dto.ContaFechamentoFatura,
                ContaAg = dto.ContaAg,
                ContaNum = dto.ContaNum,
                ContaCartaoFinalnum = dto.ContaCartaoFinalnum,
                ContaLimite = dto.ContaLimite,
                ContaSenhaDesbloqueioExtrato = dto.ContaSenhaDesbloqueioExtrato,
                InvestimentoIndexador = dto.InvestimentoIndexador,
                InvestimentoTaxaPct = dto.InvestimentoTaxaPct,
                InvestimentoTaxaPre = dto.InvestimentoTaxaPre,
                InvestimentoProduto = dto.InvestimentoProduto,
                InvestimentoVencimento = dto.InvestimentoVencimento,
                InvestimentoDataInicio = dto.InvestimentoDataInicio,
                ContaPluggyId = dto.ContaPluggyId,
                ContaPluggySts = dto.ContaPluggySts,
                ContaPluggyUltimaAtualizacao = dto.ContaPluggyUltimaAtualizacao,
                ContaPluggyItemId = dto.ContaPluggyItemId,
                PluggyCreditLimit = dto.PluggyCreditLimit
            };

            // Card mode here comes from the stored type, not from a query value, so a card always
            // gets the one-entry type list.
            await PopulateLists(viewModel, isCardMode);
            return View(viewModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(ContaViewModel viewModel)
        {
            // Each step of this POST is logged with the "[EDIT POST]" prefix, so one request can
            // be followed through the logs.
            _logger.LogInformation($"[EDIT POST] Received request for ContaId: {viewModel.ContaId}");
            _logger.LogInformation($"[EDIT POST] ModelState.IsValid: {ModelState.IsValid}");
            
            if (!ModelState.IsValid)
            {
                foreach (var state in ModelState.Values)
                {
                    foreach (var error in state.Errors)
                    {
                        _logger.LogWarning($"[EDIT POST] ModelState Error: {error.ErrorMessage}");
                    }
                }
                // The invalid-form path has to restore ViewBag.IsCard and the lists itself,
                // because neither survives the round trip.
                bool isCardModeError = viewModel.ContaTipo?.Trim() == "R";
                ViewBag.IsCard = isCardModeError;
                await PopulateLists(viewModel, isCardModeError);
                return View(viewModel);
            }

            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            var usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

            // ========== PROTEÇÃO CONTRA ALTERAÇÃO DE TIPO OU BANCO ==========
            // Busca a conta atual para preservar ContaTipo e BancoId originais
            // Isso evita alterações indevidas mesmo se o usuário tentar burlar o frontend
            var getResponse = await client.GetAsync($"api/Contas/{viewModel.ContaId}");
            // When this GET fails or returns null, the override below is skipped, and the posted
            // ContaTipo, BancoId and password are sent as they are.
            if (getResponse.IsSuccessStatusCode)
            {
                var existingConta = await getResponse.Content.ReadFromJsonAsync<ContaDTO>();
                if (existingConta != null)
                {
                    // Verifica se está tentando alterar o tipo (para logging)
                    if (!string.Equals(viewModel.ContaTipo?.Trim(), existingConta.ContaTipo?.Trim(), StringComparison.Ordinal))
                    {
                        // Both sides are trimmed and compared ordinally (null equals null); this
                        // only logs, and the override below runs whether or not a change was
                        // attempted.
                        _logger.LogWarning($"[EDIT POST] BLOCKED ContaTipo change for ContaId={viewModel.ContaId}: was '{existingConta.ContaTipo}' -> attempted '{viewModel.ContaTipo}' (forçando original)");
                    }
                    
                    // Verifica se está tentando alterar o banco (para logging)
                    if (viewModel.BancoId != existingConta.BancoId)
                    {
                        _logger.LogWarning($"[EDIT POST] BLOCKED BancoId change for ContaId={viewModel.ContaId}: was '{existingConta.BancoId}' -> attempted '{viewModel.BancoId}' (forçando original)");
                    }
                    
                    // FORÇA os valores originais
                    viewModel.ContaTipo = existingConta.ContaTipo;
                    // Type and bank are reset to their stored values, and the statement password
                    // below is reset too, so this form cannot change it; UpdatePdfPassword is the
                    // action that writes that field.
                    viewModel.BancoId = existingConta.BancoId;
                    // ⚠️ IMPORTANTE: Preserva a senha original da conta
                    viewModel.ContaSenhaDesbloqueioExtrato = existingConta.ContaSenhaDesbloqueioExtrato;
                }
            }
            // ================================================================

            var updateDto = new
            {
                ContaId = viewModel.ContaId,
                UsuarioId = usuarioId,
                ContaDes = viewModel.ContaDes,
                ContaTipo = viewModel.ContaTipo, // ✅ Now forced to original value above
                ContaSaldoInicial = viewModel.ContaSaldoInicial ?? 0m,
                // ⚠️ CORREÇÃO: Auto-calculado pela API baseado em Tipo
                ContaIsSistema = false,
                BancoId = viewModel.BancoId, // ✅ Now forced to original value
                ContaVencimentoFatura = NorsaRo.API.Services.FaturaRules.SanitizarDiaDaFatura(viewModel.ContaVencimentoFatura),
                ContaFechamentoFatura = NorsaRo.API.Services.FaturaRules.SanitizarDiaDaFatura(viewModel.ContaFechamentoFatura),
                ContaAg = viewModel.ContaAg,
                ContaNum = viewModel.ContaNum,
                ContaCartaoFinalnum = viewModel.ContaCartaoFinalnum,
                ContaLimite = viewModel.ContaLimite,
                ContaSenhaDesbloqueioExtrato = viewModel.ContaSenhaDesbloqueioExtrato, // Safer: Do not strip password chars to avoid data loss if user wants special chars.
                
                // Investimento
                InvestimentoIndexador = viewModel.InvestimentoIndexador,
                InvestimentoTaxaPct = viewModel.InvestimentoTaxaPct,
                InvestimentoTaxaPre = viewModel.InvestimentoTaxaPre,
                InvestimentoProduto = viewModel.InvestimentoProduto,
                InvestimentoVencimento = viewModel.InvestimentoVencimento,
                InvestimentoDataInicio = viewModel.InvestimentoDataInicio
            };

            // Both the URL and the body take the id from the posted model.
            _logger.LogInformation($"[EDIT POST] Sending PUT to api/Contas/{viewModel.ContaId}");
            var response = await client.PutAsJsonAsync($"api/Contas/{viewModel.ContaId}", updateDto);
            _logger.LogInformation($"[EDIT POST] Response Status: {response.StatusCode}");

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation($"[EDIT POST] Successfully updated conta {viewModel.ContaId}");
                TempData["SuccessMessage"] = "Conta atualizada com sucesso!";
                
                // The redirect target is chosen from the type after the override, so cards return
                // to the Cartoes index and all other types return here.
                if (viewModel.ContaTipo?.Trim() == "R")
                {
                    return RedirectToAction(nameof(NorsaRo.Web.Controllers.CartoesController.Index), "Cartoes");
                }
                return RedirectToAction(nameof(Index));
            }
            else
            {
                // On failure the API's body is only logged; the user sees just the status code in
                // the model error.
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError($"[EDIT POST] Failed to update conta. Status: {response.StatusCode}, Error: {errorContent}");
                ModelState.AddModelError("", $"Erro ao atualizar conta: {response.StatusCode}");
                bool isCardModeFail = viewModel.ContaTipo?.Trim() == "R";
                ViewBag.IsCard = isCardModeFail;
                await PopulateLists(viewModel, isCardModeFail);
                return View(viewModel);
            }
        }

        /// <summary>
        /// A soft delete: the stored account is read back and PUT again with IsDeleted set to true,
        /// instead of calling DELETE.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteSafe(short id)
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            var getResponse = await client.GetAsync($"api/Contas/{id}");
            if (!getResponse.IsSuccessStatusCode)
            {
                return NotFound();
            }

            var dto = await getResponse.Content.ReadFromJsonAsync<ContaDTO>();
            if (dto == null)
            {
                return NotFound();
            }

            // Every stored field is echoed back unchanged, apart from IsDeleted. The short members
            // such as dto.InvestimentoIndexador take their property names from the member they
            // project.
            var updateDto = new
            {
                ContaId = dto.ContaId,
                UsuarioId = dto.UsuarioId,
                ContaDes = dto.ContaDes,
                ContaTipo = dto.ContaTipo,
                ContaSaldoInicial = dto.ContaSaldoInicial,
                
                BancoId = dto.BancoId,
                ContaVencimentoFatura = dto.ContaVencimentoFatura,
                ContaFechamentoFatura = dto.ContaFechamentoFatura,
                ContaAg = dto.ContaAg,
                ContaNum = dto.ContaNum,
                ContaCartaoFinalnum = dto.ContaCartaoFinalnum,
                ContaLimite = dto.ContaLimite,
                ContaSenhaDesbloqueioExtrato = dto.ContaSenhaDesbloqueioExtrato,
                dto.InvestimentoIndexador, dto.InvestimentoTaxaPct, dto.InvestimentoTaxaPre,
                dto.InvestimentoProduto, dto.InvestimentoVencimento, dto.InvestimentoDataInicio,
                IsDeleted = true
            };

            var updateResponse = await client.PutAsJsonAsync($"api/Contas/{id}", updateDto);
            if (updateResponse.IsSuccessStatusCode)
            {
                TempData["SuccessMessage"] = "Conta excluída com sucesso!";
                return RedirectToAction(nameof(Index));
            }

            TempData["ErrorMessage"] = "Erro ao excluir conta.";
            // On failure the user is sent to Edit for the same id, and TempData carries the error
            // message.
            return RedirectToAction(nameof(Edit), new { id = id });
        }

        /// <summary>
        /// Loads the confirmation page for a hard delete; returns 404 when the API returns a
        /// non-success status.
        /// </summary>
        public async Task<IActionResult> Delete(short id)
{
    var client = _httpClientFactory.CreateClient("API");
    var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
    if (token != null)
    {
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }
    
    var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
    var usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

    var response = await client.GetAsync($"api/Contas/{id}");
    if (!response.IsSuccessStatusCode)
    {
        return NotFound();
    }

    var dto = await response.Content.ReadFromJsonAsync<ContaDTO>();
    // api/Contas/{id} traz só o BancoId; o nome do banco que a view mostra vem de api/Bancos.
    if (dto != null) dto.Banco = (await client.GetFromJsonAsync<List<BancoDTO>>("api/Bancos"))?.FirstOrDefault(b => b.BancoId == dto.BancoId);
    // GetFromJsonAsync throws on a non-success status from api/Bancos, so a failing bank list
    // makes this action fail; a null account body reaches the view as a null model.
    return View(dto);
}

/// <summary>
/// ActionName("Delete") puts this POST on the same URL as the confirmation GET. It calls DELETE on
/// the API, and both outcomes redirect to Index, differing only in the TempData message.
/// </summary>
[HttpPost]
[ActionName("Delete")]
[ValidateAntiForgeryToken]
public async Task<IActionResult> DeleteConfirmed(short id)
{
    var client = _httpClientFactory.CreateClient("API");
    var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
    if (token != null)
    {
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }
    
    var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
    var usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

    var response = await client.DeleteAsync($"api/Contas/{id}");

    if (response.IsSuccessStatusCode)
    {
        TempData["SuccessMessage"] = "Conta excluída com sucesso!";
        return RedirectToAction(nameof(Index));
    }

    TempData["ErrorMessage"] = "Erro ao excluir conta.";
    return RedirectToAction(nameof(Index));
}

        // API endpoint para buscar bancos via JSON (usado pelos modais JavaScript)
        [HttpGet]
        public async Task<IActionResult> GetBancos()
        {
            // Failures return an empty JSON array with status 200, never an error status, so the
            // modals always get a list they can parse.
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            var response = await client.GetAsync("api/Bancos");
            if (!response.IsSuccessStatusCode)
            {
                return Json(new List<BancoDTO>());
            }

            var bancos = await response.Content.ReadFromJsonAsync<List<BancoDTO>>();
            if (bancos == null)
            {
                return Json(new List<BancoDTO>());
            }

            // Apenas bancos padrão, ordenados por ranking e depois por nome
            var orderedBancos = bancos
                .Where(b => b.BancoPadrao)
                .OrderBy(b => b.BancoRanking ?? 999)
                .ThenBy(b => b.BancoNome)
                .ToList();

            // Only banks with BancoPadrao set are kept. A null ranking sorts as 999, after every
            // ranking below 999, and ties sort by name. For example, rankings 1, null and 5 come
            // out as 1, 5, null.
            return Json(orderedBancos);
        }

        /// <summary>
        /// The JSON counterpart of the form Create: it reads the body, answers with success/message
        /// JSON instead of redirects, and runs the same fixed one-card check for "R".
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> CreateQuick([FromBody] ContaQuickCreateDTO dto)
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            var usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");
            
            // Check card limit for FREE users before creating
            if (dto.ContaTipo == "R" && _edition.HasController("Premium")) // "R" = Cartão de Crédito
            {
                try
                {
                    // Get user's current credit cards
                    var accountsResponse = await client.GetAsync("api/Contas?activeOnly=true");
                    if (accountsResponse.IsSuccessStatusCode)
                    {
                        var accounts = await accountsResponse.Content.ReadFromJsonAsync<List<ContaDTO>>();
                        var cardCount = accounts?.Count(c => c.ContaTipo == "R") ?? 0;

                        _logger.LogInformation($"Card creation check: User has {cardCount} credit cards (ContaTipo=R)");

                        // Check subscription status
                        var subscriptionStatusResponse = await client.GetAsync("api/Billing/SubscriptionStatus");
                        var isPremium = false;
                        if (subscriptionStatusResponse.IsSuccessStatusCode)
                        {
                            var statusDto = await subscriptionStatusResponse.Content.ReadFromJsonAsync<PremiumStatusDTO>();
                            isPremium = statusDto?.IsPremium ?? false;
                            _logger.LogInformation($"Card creation check: User isPremium={isPremium}");
                        }

                        // Block if FREE user already has 1 card
                        if (!isPremium && cardCount >= 1)
                        {
                            _logger.LogWarning($"Card creation blocked: User has {cardCount} cards, limit is 1 for FREE users");
                            // The errorCode "CARD_LIMIT_REACHED" lets script callers tell this
                            // block apart from the generic creation failure returned below.
                            return BadRequest(new 
                            { 
                                success = false, 
                                message = "Você atingiu o limite de 1 cartão de crédito do plano gratuito. Assine o Premium para cartões ilimitados!",
                                errorCode = "CARD_LIMIT_REACHED"
                            });
                        }
                        
                        _logger.LogInformation($"Card creation allowed: User has {cardCount} cards, isPremium={isPremium}");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error checking card limit");
                    // Continue with creation if check fails (API will validate)
                }
            }

            // ContaLimite is sent only for type "R" and is null for every other type;
            // ContaSaldoInicial and the invoice days pass through from the body as received.
            var createDto = new { 
                UsuarioId = usuarioId,
                ContaDes = dto.ContaDes,
                ContaTipo = dto.ContaTipo,
                ContaSaldoInicial = dto.ContaSaldoInicial,
                // ⚠️ CORREÇÃO: Auto-calculado pela API
                ContaIsSistema = false,
                BancoId = dto.BancoId,
                ContaVencimentoFatura = dto.ContaVencimentoFatura,
                ContaFechamentoFatura = dto.ContaFechamentoFatura,
                ContaCartaoFinalnum = dto.ContaCartaoFinalnum,
                ContaLimite = dto.ContaTipo == "R" ? dto.ContaLimite : null
            };

            var response = await client.PostAsJsonAsync("api/Contas", createDto);
            if (response.IsSuccessStatusCode)
            {
                // The API's response body is dropped, and the caller gets only the success flag.
                return Ok(new { success = true });
            }
            return BadRequest(new { success = false, message = "Erro ao criar conta." });
        }

        /// <summary>
        /// The popup form is fixed to investment type "I" and locks it; PopulateLists runs in
        /// non-card mode.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> CreatePopup()
        {
            var viewModel = new ContaViewModel { ContaTipo = "I" };
            ViewBag.LockedTipo = "I";
            await PopulateLists(viewModel); // Carrega a lista de bancos
            return View(viewModel);
        }

        [HttpPost]
        public async Task<IActionResult> CreatePopup([FromBody] ContaQuickCreateDTO dto)
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            var usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");
            
            // ContaTipo is forced to "I" whatever the body says, and this path runs no limit check
            // before the POST.
            var createDto = new { 
                UsuarioId = usuarioId,
                ContaDes = dto.ContaDes,
                ContaTipo = "I", // Força Investimento
                ContaSaldoInicial = dto.ContaSaldoInicial,
                // ⚠️ CORREÇÃO: Auto-calculado pela API
                ContaIsSistema = false,
                BancoId = dto.BancoId,
                
                // Dados de Investimento
                InvestimentoIndexador = dto.InvestimentoIndexador,
                InvestimentoTaxaPct = dto.InvestimentoTaxaPct,
                InvestimentoTaxaPre = dto.InvestimentoTaxaPre,
                InvestimentoProduto = dto.InvestimentoProduto,
                InvestimentoVencimento = dto.InvestimentoVencimento,
                InvestimentoDataInicio = dto.InvestimentoDataInicio
            };

            try 
            {
                var response = await client.PostAsJsonAsync("api/Contas", createDto);
                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        // The response is read as the created account so that the caller can
                        // select the new account by its id and name.
                        var createdAccount = await response.Content.ReadFromJsonAsync<ContaDTO>();
                        if (createdAccount != null)
                        {
                            return Json(new { success = true, id = createdAccount.ContaId, nome = createdAccount.ContaDes });
                        }
                    }
                    catch 
                    {
                        // Fallback se não conseguir ler o JSON (improvável se a API retornar CreatedAtAction)
                        // Tentar buscar a conta recém-criada pelo nome (menos confiável mas funciona como fallback)
                        var allAccountsResponse = await client.GetAsync("api/Contas?activeOnly=true");
                        // Fallback when the response body cannot be read: among the active "I"
                        // accounts with the same description, the one with the highest ContaId is
                        // taken. For example, two "CDB" accounts with ids 12 and 15 give 15.
                        if (allAccountsResponse.IsSuccessStatusCode)
                        {
                            var accounts = await allAccountsResponse.Content.ReadFromJsonAsync<List<ContaDTO>>();
                            var newAccount = accounts?
                                .Where(c => c.ContaTipo == "I" && c.ContaDes == dto.ContaDes)
                                .OrderByDescending(c => c.ContaId)
                                .FirstOrDefault();
                                
                            if (newAccount != null)
                            {
                                return Json(new { success = true, id = newAccount.ContaId, nome = newAccount.ContaDes });
                            }
                        }
                    }
                    
                    // A null created account, or an empty fallback lookup, still counts as success
                    // but with id 0, so callers must treat 0 as "id unknown".
                    return Json(new { success = true, id = 0, nome = dto.ContaDes }); // Sucesso sem ID específico
                }
                
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError($"Error creating investment account via popup: {response.StatusCode} - {error}");
                // The API's raw error body is appended to the message shown to the caller.
                return BadRequest(new { success = false, message = "Erro ao criar conta: " + error });
            }
            catch(Exception ex)
            {
                _logger.LogError(ex, "Error creating investment account via popup");
                // Exceptions become a 500 carrying the exception message.
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Card mode offers only "R"; otherwise the six other codes are offered without "R". In
        /// both cases the current ContaTipo is preselected.
        /// </summary>
        private async Task PopulateLists(ContaViewModel viewModel, bool isCardMode = false)
        {
            // Tipos de Conta
            if (isCardMode)
            {
                // No modo cartão, popula apenas "Cartão de Crédito"
                viewModel.TiposList = new SelectList(new[] 
                { 
                    new { Value = "R", Text = "Cartão de Crédito" }
                }, "Value", "Text", viewModel.ContaTipo);
            }
            else
            {
                // No modo conta, NÃO inclui Cartão (Novo bloco RECURSO 19)
                viewModel.TiposList = new SelectList(new[] 
                { 
                    new { Value = "C", Text = "Conta Corrente" }, 
                    new { Value = "P", Text = "Poupança" }, 
                    new { Value = "I", Text = "Investimento" }, 
                    new { Value = "A", Text = "Dinheiro" }, 
                    new { Value = "E", Text = "Empréstimo/Dívida" },
                    new { Value = "T", Text = "Transferência" }
                }, "Value", "Text", viewModel.ContaTipo);
            }

            // Bancos
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            // BancosList is set on success, or to an empty list when an exception is thrown; a
            // non-success status leaves BancosList as it was before this call.
            try
            {
                var bancosResponse = await client.GetAsync("api/Bancos");
                if (bancosResponse.IsSuccessStatusCode)
                {
                    var bancos = await bancosResponse.Content.ReadFromJsonAsync<List<BancoDTO>>();
                    // The current BancoId is preselected, so an edited or re-rendered form keeps
                    // the bank that was chosen.
                    viewModel.BancosList = new SelectList(bancos, "BancoId", "BancoNome", viewModel.BancoId);
                }
            }
            catch(Exception ex) 
            {
                _logger.LogError(ex, "Error loading bancos");
                viewModel.BancosList = new SelectList(new List<BancoDTO>(), "BancoId", "BancoNome");
            }
        }

        /// <summary>
        /// Both attribute routes reach this proxy. It returns the API's balance as a bare JSON
        /// number, or passes a non-success status code through with no body.
        /// </summary>
        [HttpGet]
        [Route("Contas/{contaId}/saldo-atual")]
        [Route("Contas/GetSaldoAtualProxy/{contaId}")]
        public async Task<IActionResult> GetSaldoAtualProxy(short contaId)
        {
             var client = _httpClientFactory.CreateClient("API");
             var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
             if (token != null)
             {
                 client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
             }

             var response = await client.GetAsync($"api/Contas/{contaId}/saldo-atual");

             if (response.IsSuccessStatusCode)
             {
                 // ReadFromJsonAsync<decimal> expects the API body to be a plain JSON number, not
                 // an object.
                 var saldo = await response.Content.ReadFromJsonAsync<decimal>();
                 return Json(saldo);
             }
             return StatusCode((int)response.StatusCode);
        }

        [HttpPost]
        [Route("Contas/{contaId}/ajustar-saldo")]
        [Route("Contas/AjustarSaldoProxy/{contaId}")]
        public async Task<IActionResult> AjustarSaldoProxy(short contaId, [FromBody] AjusteSaldoRequest request)
        {
             var client = _httpClientFactory.CreateClient("API");
             var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
             if (token != null)
             {
                 client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
             }

             // The request body is forwarded unchanged to the API's adjust endpoint.
             var response = await client.PostAsJsonAsync($"api/Contas/{contaId}/ajustar-saldo", request);

             if (response.IsSuccessStatusCode)
             {
                 // On success the API's result is re-read into AjusteSaldoResponse and returned as
                 // JSON, so only the properties of that class reach the browser.
                 var result = await response.Content.ReadFromJsonAsync<AjusteSaldoResponse>();
                 return Json(result);
             }
             else
             {
                 var content = await response.Content.ReadAsStringAsync();
                 // On failure the API's status code is kept, and its raw body is wrapped as {
                 // error: ... }.
                 return StatusCode((int)response.StatusCode, new { error = content });
             }
        }

        // Alerta de tempo da fatura rotativa — API: POST api/Contas/{id}/dias-fatura
        [HttpPost]
        [Route("Contas/{contaId}/dias-fatura")]
        public async Task<IActionResult> DiasFaturaProxy(short contaId, [FromBody] DiasFaturaProxyRequest request)
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            // The API's status and body are passed through verbatim as JSON; an empty or
            // whitespace body becomes "{}" so callers can always parse the response.
            var response = await client.PostAsJsonAsync($"api/Contas/{contaId}/dias-fatura", request);
            var content = await response.Content.ReadAsStringAsync();
            return new Microsoft.AspNetCore.Mvc.ContentResult
            {
                StatusCode = (int)response.StatusCode,
                Content = string.IsNullOrWhiteSpace(content) ? "{}" : content,
                ContentType = "application/json"
            };
        }

        /// <summary>
        /// A read-modify-write: the full account DTO is fetched, only the statement password is
        /// replaced, and the whole DTO is sent back with PUT.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdatePdfPassword(short contaId, string password)
        {
            try
            {
                var client = _httpClientFactory.CreateClient("API");
                var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
                if (token != null)
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                }

                // 1. Obter dados atuais da conta
                var getResponse = await client.GetAsync($"api/Contas/{contaId}");
                // Any non-success status, including the API's 404, is reported as a 400 with the
                // message "Conta não encontrada.".
                if (!getResponse.IsSuccessStatusCode) 
                    return BadRequest("Conta não encontrada.");

                // Property names are matched case-insensitively, so the API's JSON casing does not
                // decide whether fields are filled before the PUT.
                var contaDto = await getResponse.Content.ReadFromJsonAsync<ContaDTO>(            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (contaDto == null) return BadRequest("Erro ao ler conta.");

                // 2. Atualizar a senha
                contaDto.ContaSenhaDesbloqueioExtrato = password;

                // 3. Enviar de volta client-side para API (Padrão Thin Client)
                var updateResponse = await client.PutAsJsonAsync($"api/Contas/{contaId}", contaDto);

                // The password is stored as given, including null or empty values, since no check
                // is made on it.
                if (updateResponse.IsSuccessStatusCode)
                {
                    return Ok(new { success = true });
                }
                
                var error = await updateResponse.Content.ReadAsStringAsync();
                return BadRequest("Erro ao atualizar senha na API: " + error);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating PDF password");
                // Any exception, including a failure during the PUT, becomes a 500 with the
                // exception message.
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Tela de Manutenção da Conta
        /// </summary>
        public async Task<IActionResult> Maintenance(short id)
        {
            // A read-only view model for maintenance; it maps fewer fields than Edit, leaving out
            // the investment data and the limit, and PopulateLists is not called.
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            var response = await client.GetAsync($"api/Contas/{id}");
            if (!response.IsSuccessStatusCode)
            {
                return NotFound();
            }

            // A null body is treated like a missing account and gives 404.
            var dto = await response.Content.ReadFromJsonAsync<ContaDTO>();
            if (dto == null)
            {
                return NotFound();
            }

            var viewModel = new ContaViewModel
            {
                ContaId = dto.ContaId,
                ContaDes = dto.ContaDes,
                ContaTipo = dto.ContaTipo,
                ContaSaldoInicial = dto.ContaSaldoInicial,
                ContaStatus = dto.ContaStatus,
                BancoId = dto.BancoId,
                ContaVencimentoFatura = dto.ContaVencimentoFatura,
                ContaFechamentoFatura = dto.ContaFechamentoFatura,
                ContaAg = dto.ContaAg,
                ContaNum = dto.ContaNum,
                ContaCartaoFinalnum = dto.ContaCartaoFinalnum,
                ContaSenhaDesbloqueioExtrato = dto.ContaSenhaDesbloqueioExtrato,
                ContaPluggyId = dto.ContaPluggyId,
                ContaPluggyUltimaAtualizacao = dto.ContaPluggyUltimaAtualizacao,
                ContaPluggySts = dto.ContaPluggySts,
                ContaPluggyItemId = dto.ContaPluggyItemId
            };

            return View(viewModel);
        }

        /// <summary>
        /// Exclui todas as movimentações financeiras (Contas e Cartões)
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteAllTransactions(short id)
        {
            // The UsuarioId parse sits inside the try, so a malformed claim also ends in the
            // generic 500 response below.
            try
            {
                var client = _httpClientFactory.CreateClient("API");
                var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
                if (token != null)
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                }
                var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                var usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

                // Logged at warning level before the call, so the destructive request is recorded
                // even if the API fails.
                _logger.LogWarning($"User {usuarioId} is deleting ALL transactions for account {id}");

                var response = await client.DeleteAsync($"api/Contas/{id}/transactions");

                if (response.IsSuccessStatusCode)
                {
                    // Null counts in the API result are returned as 0, so the caller always gets
                    // three numbers.
                    var result = await response.Content.ReadFromJsonAsync<DeleteAllTransactionsResponse>();
                    _logger.LogInformation($"Successfully deleted all transactions for account {id}. Movimentações: {result?.MovimentacoesCount}, Despesas Fixas: {result?.DespesasFixasCount}, Faturas: {result?.FaturasCount}");
                    
                    return Ok(new { 
                        success = true, 
                        movimentacoesCount = result?.MovimentacoesCount ?? 0,
                        despesasFixasCount = result?.DespesasFixasCount ?? 0,
                        faturasCount = result?.FaturasCount ?? 0
                    });
                }
                
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError($"Failed to delete transactions for account {id}. Status: {response.StatusCode}, Error: {error}");
                // The API's status code is kept, but its error body is only logged; the caller
                // gets a fixed message.
                return StatusCode((int)response.StatusCode, new { error = "Erro ao excluir movimentações." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Exception while deleting all transactions for account {id}");
                return StatusCode(500, new { error = "Erro interno ao processar a exclusão." });
            }
        }

        /// <summary>
        /// Bound from the JSON body of AjustarSaldoProxy and forwarded to the API as it is.
        /// </summary>
        public class AjusteSaldoRequest
        {
            public decimal NovoSaldo { get; set; }
            public DateTime DataAjuste { get; set; }
            public string? Descricao { get; set; }
        }

        /// <summary>
        /// The shape that AjustarSaldoProxy deserializes the API's success body into before
        /// returning it as JSON.
        /// </summary>
        public class AjusteSaldoResponse
        {
            public decimal SaldoAtual { get; set; }
            public decimal NovoSaldo { get; set; }
            public decimal ValorAjuste { get; set; }
            public string TipoAjuste { get; set; }
            public bool Sucesso { get; set; }
            public string Mensagem { get; set; }
        }

        /// <summary>
        /// DeleteAllTransactions reads the API's response into this class and returns only the
        /// three counts to its caller.
        /// </summary>
        public class DeleteAllTransactionsResponse
        {
            public int MovimentacoesCount { get; set; }
            public int DespesasFixasCount { get; set; }
            public int FaturasCount { get; set; }
            public bool Success { get; set; }
            public string? Message { get; set; }
        }

    }
}
