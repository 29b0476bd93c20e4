/*
 * Serves the premium paywall, payment checkout and admin billing pages by relaying browser
 * requests to a named "API" HTTP client and then rendering a view, redirecting, or returning JSON.
 * Each action that calls the backend gets its client from CreateClient, which attaches the
 * signed-in user's AccessToken claim as a bearer token, so every backend call runs with that
 * user's identity and role. User actions read premium status and plans to fill the paywall views,
 * then post to a preapproval or preference endpoint and send the browser to the InitPoint URL that
 * comes back. Admin-role actions list, create, update and toggle products and subscriptions, and
 * proxy event and user data as JSON. Failures are logged and passed to the next page as TempData
 * messages, and failed loads fall back to empty lists so the views can still render.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Helpers;
using NorsaRo.Web.Models;
using NorsaRo.Web.Models.DTOs;
using System.Net.Http.Headers;

namespace NorsaRo.Web.Controllers
{
    /// <summary>
    /// Keeps no state of its own between requests beyond the injected services; ViewBag and
    /// ViewData carry data to the view in the same request, and TempData carries messages across
    /// the redirects that most POST actions end with.
    /// </summary>
    public class PremiumController : Controller
    {
        /// <summary>
        /// Each CreateClient call on the factory returns a new HttpClient instance, so the per-user
        /// Authorization header set in CreateClient stays on that instance and is not shared with
        /// other requests.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<PremiumController> _logger;
        /// <summary>
        /// Read for "MercadoPago:Enabled" and "Lgpd:CurrentTermsVersion"; both have in-code
        /// fallbacks, so neither key has to be present.
        /// </summary>
        private readonly IConfiguration _config;

        public PremiumController(
            IHttpClientFactory httpClientFactory,
            ILogger<PremiumController> logger,
            IConfiguration config)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _config = config;
        }

        /// <summary>
        /// Builds the backend client for the current request. If the user has no AccessToken claim,
        /// the client is returned without an Authorization header and the backend decides how to
        /// treat the anonymous call.
        /// </summary>
        private HttpClient CreateClient()
        {
            var client = _httpClientFactory.CreateClient("API");

            // If several AccessToken claims exist, the first one wins.
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            return client;
        }

        /// <summary>
        /// Re-read from configuration on every access rather than cached. A missing key yields null
        /// and falls back to true, so payments are enabled unless the key is explicitly false.
        /// </summary>
        private bool MpEnabled => _config.GetValue<bool?>("MercadoPago:Enabled") ?? true;

        /// <summary>
        /// Paywall page. Users who already have premium features go to the Dashboard; everyone else
        /// gets trial flags, the consent version and the plan lists in ViewBag. The feature
        /// argument is only echoed to the view.
        /// </summary>
        [Authorize]
        public async Task<IActionResult> Upgrade(string feature = "")
        {
            ViewBag.Feature = feature;
            ViewBag.MpEnabled = MpEnabled;

            var client = CreateClient();
            var premiumStatus = await PremiumHelper.GetPremiumStatusAsync(client);
            // The null-conditional makes this a bool?, so a null status (no data from the helper)
            // compares unequal to true and the user falls through to the paywall.
            if (premiumStatus?.HasPremiumFeatures == true)
            {
                return RedirectToAction("Index", "Dashboard");
            }

            // Null status or null fields become false, so the view always receives plain booleans
            // here.
            ViewBag.JaTeveTrial = premiumStatus?.JaTeveTrial ?? false;
            ViewBag.TrialExpirado = premiumStatus?.TrialExpirado ?? false;

            // The two ViewData entries are mutually exclusive. For example, an active trial with 3
            // days left sets PaywallTrialDays to 3; an expired trial with no premium sets only
            // PaywallTrialExpirado. A trial that reports no day count sets neither.
            if (premiumStatus?.IsTrial == true && premiumStatus.TrialDaysRemaining.HasValue)
                ViewData["PaywallTrialDays"] = premiumStatus.TrialDaysRemaining.Value;
            else if (premiumStatus?.TrialExpirado == true && premiumStatus?.HasPremiumFeatures != true)
                ViewData["PaywallTrialExpirado"] = true;

            // Falls back to "v1" when the configuration key is absent.
            ViewBag.ConsentVersao = _config["Lgpd:CurrentTermsVersion"] ?? "v1";

            // A failure loading plans must not block the paywall, so the exception is logged as a
            // warning and the page renders without plans.
            try
            {
                await PremiumHelper.LoadPlansIntoViewBagAsync(client, ViewBag);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Erro ao carregar planos para Upgrade");
                // Empty lists of the types the helper would have stored, so the view can enumerate
                // Plans and Ofertas without null checks.
                ViewBag.Plans = new List<NorsaRo.API.Models.DTOs.ProductDTO>();
                ViewBag.Ofertas = new List<PlanoOferta>();
            }

            return View();
        }

        /// <summary>
        /// Follows the same steps as Upgrade, with the same premium redirect and trial flags, but
        /// sets no Feature value and renders its own view. It uses a distinct log message so
        /// plan-load failures can be told apart.
        /// </summary>
        [Authorize]
        public async Task<IActionResult> FimDoTeste()
        {
            ViewBag.MpEnabled = MpEnabled;

            var client = CreateClient();
            var premiumStatus = await PremiumHelper.GetPremiumStatusAsync(client);
            if (premiumStatus?.HasPremiumFeatures == true)
            {
                return RedirectToAction("Index", "Dashboard");
            }

            ViewBag.JaTeveTrial = premiumStatus?.JaTeveTrial ?? false;
            ViewBag.TrialExpirado = premiumStatus?.TrialExpirado ?? false;

            if (premiumStatus?.IsTrial == true && premiumStatus.TrialDaysRemaining.HasValue)
                ViewData["PaywallTrialDays"] = premiumStatus.TrialDaysRemaining.Value;
            else if (premiumStatus?.TrialExpirado == true && premiumStatus?.HasPremiumFeatures != true)
                ViewData["PaywallTrialExpirado"] = true;

            ViewBag.ConsentVersao = _config["Lgpd:CurrentTermsVersion"] ?? "v1";

            try
            {
                await PremiumHelper.LoadPlansIntoViewBagAsync(client, ViewBag);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Erro ao carregar planos para FimDoTeste");
                ViewBag.Plans = new List<NorsaRo.API.Models.DTOs.ProductDTO>();
                ViewBag.Ofertas = new List<PlanoOferta>();
            }

            return View();
        }

        /// <summary>
        /// Lists the add-on offers and flags any legacy store subscription. Unlike Upgrade, it does
        /// not redirect users who already have premium.
        /// </summary>
        [Authorize]
        public async Task<IActionResult> UpgradeOpenFinance()
        {
            ViewBag.MpEnabled = MpEnabled;
            ViewBag.ConsentVersao = _config["Lgpd:CurrentTermsVersion"] ?? "v1";

            var client = CreateClient();
            // Loads the offers through PlanosOfertaHelper; only offers with IsAddOn set are kept,
            // sorted by MaxBancos in ascending order.
            var planos = await PlanosOfertaHelper.CarregarAsync(client, _logger);

            var addOns = planos
                .Where(o => o.IsAddOn)
                .OrderBy(o => o.MaxBancos)
                .ToList();

            // Max throws on an empty sequence, hence the Count guard. With offers of MaxBancos 3
            // and 5, maiorTeto is 5; with no add-ons it is 0 and nothing is projected.
            var maiorTeto = addOns.Count > 0 ? addOns.Max(o => o.MaxBancos) : 0;

            // Projects each offer to a lower-camel-case anonymous object cast to object, so
            // ViewBag.AddOns is a List<object>. Every offer whose MaxBancos equals the maximum is
            // marked recomendado, so ties mark more than one.
            ViewBag.AddOns = addOns
                .Select(o => (object)new
                {
                    billId = o.BillId,
                    nome = o.Nome,
                    maxBancos = o.MaxBancos,
                    preco = o.Preco,
                    briefDescriptor = $"Conecte até {o.MaxBancos} bancos no Open Finance",
                    recomendado = o.MaxBancos == maiorTeto
                })
                .ToList();

            try
            {
                // Uses the same authenticated client. On a non-success status no legacy ViewBag
                // entries are set at all, whereas an exception sets HasLegacySubscription to
                // false.
                var statusResp = await client.GetAsync("api/Billing/SubscriptionStatus");
                if (statusResp.IsSuccessStatusCode)
                {
                    var status = await statusResp.Content.ReadFromJsonAsync<PremiumStatusDTO>();
                    // True only when the subscription is premium and its Provider is exactly one
                    // of APPLE, GOOGLE or GOOGLE_LEGACY; the comparison is case-sensitive.
                    var isLegacy = status?.IsPremium == true && (status.Provider == "APPLE" || status.Provider == "GOOGLE" || status.Provider == "GOOGLE_LEGACY");
                    ViewBag.HasLegacySubscription = isLegacy;
                    ViewBag.LegacyProvider = status?.Provider;
                    ViewBag.LegacyExpirationDate = status?.ExpirationDate;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "UpgradeOpenFinance: falha ao detectar legacy subscription");
                ViewBag.HasLegacySubscription = false;
            }

            return View();
        }

        /// <summary>
        /// Starts a recurring add-on payment. The guard order is: bill id, then payment switch,
        /// then consent version, then the backend call. Every failure returns to UpgradeOpenFinance
        /// with a TempData error, and success leaves the site for the returned InitPoint.
        /// </summary>
        [Authorize]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> StartOpenFinanceCheckout(short billId, string? consentVersao)
        {
            // Only bill ids 3 and 4 are accepted; any other posted value is rejected before the
            // backend is called.
            if (billId != 3 && billId != 4)
            {
                TempData["Error"] = "Plano inválido.";
                return RedirectToAction("UpgradeOpenFinance");
            }

            if (!MpEnabled)
            {
                TempData["Error"] = "O pagamento via Mercado Pago está temporariamente indisponível. Tente novamente em alguns minutos.";
                return RedirectToAction("UpgradeOpenFinance");
            }

            // Uses the posted consent version if it is not blank, otherwise the configured
            // version, otherwise "v1".
            var versao = !string.IsNullOrWhiteSpace(consentVersao)
                ? consentVersao
                : (_config["Lgpd:CurrentTermsVersion"] ?? "v1");

            try
            {
                var client = CreateClient();
                // Built from the incoming request's scheme and host and sent as backUrlBase, so
                // the return URLs point back to whichever host served this request.
                var baseUrl = $"{Request.Scheme}://{Request.Host}";

                var request = new { backUrlBase = baseUrl, consentVersao = versao };
                var response = await client.PostAsJsonAsync($"api/MercadoPago/preapproval/{billId}", request);

                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync();
                    _logger.LogError("MP preapproval OpenFinance erro: {Status} {Body}", response.StatusCode, body);
                    // The int cast shows a numeric code such as 502 rather than the enum name.
                    TempData["Error"] = $"Não foi possível iniciar o pagamento ({(int)response.StatusCode}). Tente novamente.";
                    return RedirectToAction("UpgradeOpenFinance");
                }

                var result = await response.Content.ReadFromJsonAsync<MpCheckoutResult>();
                if (result == null || string.IsNullOrEmpty(result.InitPoint))
                {
                    TempData["Error"] = "Mercado Pago não retornou link de pagamento.";
                    return RedirectToAction("UpgradeOpenFinance");
                }

                // Redirects to an external URL taken as returned by the backend.
                return Redirect(result.InitPoint);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro em StartOpenFinanceCheckout billId={BillId}", billId);
                TempData["Error"] = "Erro ao processar checkout: " + ex.Message;
                return RedirectToAction("UpgradeOpenFinance");
            }
        }

        /// <summary>
        /// Checkout page for one plan. It loads all products and picks the one whose ProductId
        /// matches and which is active; an inactive or unknown plan redirects to Upgrade with an
        /// error.
        /// </summary>
        [Authorize]
        public async Task<IActionResult> Checkout(short planId)
        {
            if (!MpEnabled)
            {
                TempData["Error"] = "O pagamento via Mercado Pago está em ativação. Use Google Play ou App Store por enquanto.";
                return RedirectToAction("Upgrade");
            }

            var client = CreateClient();

            try
            {
                var productsResp = await client.GetAsync("api/Billing/Products");
                if (!productsResp.IsSuccessStatusCode)
                {
                    TempData["Error"] = "Nao foi possivel carregar o plano.";
                    return RedirectToAction("Upgrade");
                }

                var products = await productsResp.Content.ReadFromJsonAsync<List<NorsaRo.API.Models.DTOs.ProductDTO>>();
                var plan = products?.FirstOrDefault(p => p.ProductId == planId && p.IsActive);
                if (plan is null)
                {
                    TempData["Error"] = "Plano nao encontrado.";
                    return RedirectToAction("Upgrade");
                }

                ViewBag.Plan = plan;
                ViewBag.ConsentVersao = _config["Lgpd:CurrentTermsVersion"] ?? "v1";
                return View();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro em Checkout GET");
                TempData["Error"] = "Erro ao carregar checkout.";
                return RedirectToAction("Upgrade");
            }
        }

        /// <summary>
        /// Validates in this order: payment switch, consent checkbox, method present, method
        /// allowed. Each failure redirects to the GET Checkout with the same planId so the plan
        /// reloads and the TempData error shows. consentVersao is forwarded exactly as posted.
        /// </summary>
        [Authorize]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Checkout(short planId, string? metodo, bool consent, string consentVersao)
        {
            if (!MpEnabled)
            {
                TempData["Error"] = "O pagamento via Mercado Pago está em ativação. Use Google Play ou App Store por enquanto.";
                return RedirectToAction("Upgrade");
            }

            if (!consent)
            {
                TempData["Error"] = "Voce precisa aceitar os Termos de Uso e a Politica de Privacidade.";
                return RedirectToAction("Checkout", new { planId });
            }

            if (string.IsNullOrWhiteSpace(metodo))
            {
                TempData["Error"] = "Selecione um metodo de pagamento.";
                return RedirectToAction("Checkout", new { planId });
            }

            // Only "credit_card" and "boleto" pass. Because the method is limited to these
            // literals, it can be put into the query string below without escaping.
            if (metodo != "credit_card" && metodo != "boleto")
            {
                TempData["Error"] = "Metodo de pagamento indisponivel. Use cartao de credito ou boleto.";
                return RedirectToAction("Checkout", new { planId });
            }

            var client = CreateClient();

            try
            {
                var baseUrl = $"{Request.Scheme}://{Request.Host}";
                var request = new { backUrlBase = baseUrl, consentVersao };

                // Card payments use the same preapproval endpoint as StartOpenFinanceCheckout;
                // boleto uses the preference endpoint with the method in the query. For example,
                // plan 7 with boleto posts to "api/MercadoPago/preference/7?metodo=boleto".
                var endpoint = metodo == "credit_card"
                    ? $"api/MercadoPago/preapproval/{planId}"
                    : $"api/MercadoPago/preference/{planId}?metodo={metodo}";

                var response = await client.PostAsJsonAsync(endpoint, request);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    _logger.LogError("MP checkout erro: {Status} {Body}", response.StatusCode, errorContent);
                    // Unlike StartOpenFinanceCheckout, this shows the status enum name, such as
                    // BadRequest, rather than its number.
                    TempData["Error"] = $"Erro ao iniciar pagamento Mercado Pago: {response.StatusCode}";
                    return RedirectToAction("Checkout", new { planId });
                }

                var result = await response.Content.ReadFromJsonAsync<MpCheckoutResult>();
                if (result == null || string.IsNullOrEmpty(result.InitPoint))
                {
                    TempData["Error"] = "Mercado Pago nao retornou link de pagamento.";
                    return RedirectToAction("Checkout", new { planId });
                }

                return Redirect(result.InitPoint);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro em Checkout POST");
                TempData["Error"] = "Erro ao processar checkout: " + ex.Message;
                return RedirectToAction("Checkout", new { planId });
            }
        }

        [Authorize]
        public IActionResult Success(string? @ref) { ViewBag.ExternalReference = @ref; return View(); }

        [Authorize]
        public IActionResult Failure(string? @ref) { ViewBag.ExternalReference = @ref; return View(); }

        [Authorize]
        public IActionResult Pending(string? @ref) { ViewBag.ExternalReference = @ref; return View(); }

        #region Admin Actions

        /// <summary>
        /// Admin product list. Every failure path still renders the view, with an empty list and a
        /// TempData error, instead of redirecting.
        /// </summary>
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> Products()
        {
            try
            {
                var client = CreateClient();
                var response = await client.GetAsync("api/Premium/Products");

                if (response.IsSuccessStatusCode)
                {
                    var products = await response.Content.ReadFromJsonAsync<List<NorsaRo.API.Models.Bill>>();
                    return View(products ?? new List<NorsaRo.API.Models.Bill>());
                }

                TempData["Error"] = $"Erro ao carregar produtos: {response.StatusCode}";
                return View(new List<NorsaRo.API.Models.Bill>());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao carregar produtos");
                TempData["Error"] = $"Erro ao carregar produtos: {ex.Message}";
                return View(new List<NorsaRo.API.Models.Bill>());
            }
        }

        /// <summary>
        /// Admin subscription list. Only the filters that were supplied go into the query string;
        /// strings are escaped, while booleans are interpolated and so render as "True" or "False".
        /// For example, activeOnly=true with provider "X" gives "?activeOnly=True&amp;provider=X".
        /// </summary>
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> Subscriptions(string? search, bool? activeOnly, string? provider, string? lifecycleStatus, bool? autoRenew, string? expira)
        {
            try
            {
                var client = CreateClient();

                var queryParams = new List<string>();
                if (!string.IsNullOrEmpty(search)) queryParams.Add($"search={Uri.EscapeDataString(search)}");
                if (activeOnly.HasValue) queryParams.Add($"activeOnly={activeOnly.Value}");
                if (!string.IsNullOrEmpty(provider)) queryParams.Add($"provider={Uri.EscapeDataString(provider)}");
                if (!string.IsNullOrEmpty(lifecycleStatus)) queryParams.Add($"lifecycleStatus={Uri.EscapeDataString(lifecycleStatus)}");
                if (autoRenew.HasValue) queryParams.Add($"autoRenew={autoRenew.Value}");
                if (!string.IsNullOrEmpty(expira)) queryParams.Add($"expira={Uri.EscapeDataString(expira)}");

                // With no filters the query string is empty and the backend's defaults apply.
                var queryString = queryParams.Any() ? "?" + string.Join("&", queryParams) : "";
                var response = await client.GetAsync($"api/Premium/Subscriptions{queryString}");

                if (response.IsSuccessStatusCode)
                {
                    var subscriptions = await response.Content.ReadFromJsonAsync<List<NorsaRo.API.Models.DTOs.SubscriptionListItemDTO>>();
                    // The filters are echoed back only on success; on an error the view gets none
                    // of them.
                    ViewBag.Search = search;
                    ViewBag.ActiveOnly = activeOnly;
                    ViewBag.Provider = provider;
                    ViewBag.LifecycleStatus = lifecycleStatus;
                    ViewBag.AutoRenew = autoRenew;
                    ViewBag.Expira = expira;
                    return View(subscriptions ?? new List<NorsaRo.API.Models.DTOs.SubscriptionListItemDTO>());
                }

                TempData["Error"] = $"Erro ao carregar assinaturas: {response.StatusCode}";
                return View(new List<NorsaRo.API.Models.DTOs.SubscriptionListItemDTO>());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao carregar assinaturas");
                TempData["Error"] = $"Erro ao carregar assinaturas: {ex.Message}";
                return View(new List<NorsaRo.API.Models.DTOs.SubscriptionListItemDTO>());
            }
        }

        /// <summary>
        /// Accepts a POST with an antiforgery token and hands over to the GET Checkout for the same
        /// plan, so renewal goes through the normal checkout validation.
        /// </summary>
        [Authorize]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public IActionResult Renew(short planId) =>
            RedirectToAction("Checkout", new { planId });

        /// <summary>
        /// Cancels auto-renewal through the backend. Whatever the outcome, it redirects to
        /// Settings/Index, with success or failure reported only through TempData.
        /// </summary>
        [Authorize]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CancelMp(short planId, string? motivo)
        {
            var client = CreateClient();
            try
            {
                var url = $"api/MercadoPago/cancel/{planId}";
                // The optional reason is escaped and appended only when it is non-empty; the POST
                // itself has no body.
                if (!string.IsNullOrEmpty(motivo))
                    url += "?motivo=" + Uri.EscapeDataString(motivo);

                var response = await client.PostAsync(url, null);

                if (response.IsSuccessStatusCode)
                {
                    TempData["Success"] = "Renovação automática cancelada. Você mantém o acesso até o vencimento.";
                }
                else
                {
                    var body = await response.Content.ReadAsStringAsync();
                    _logger.LogError("CancelMp falhou: {Status} {Body}", response.StatusCode, body);
                    TempData["Error"] = "Não foi possível cancelar a assinatura. Tente novamente em alguns minutos.";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro em CancelMp");
                TempData["Error"] = "Erro ao cancelar: " + ex.Message;
            }

            return RedirectToAction("Index", "Settings");
        }

        /// <summary>
        /// Admin payment list. Dates are sent as yyyy-MM-dd, so any time of day in the bound value
        /// is dropped, and the same strings are echoed to ViewBag.
        /// </summary>
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> Pagamentos(string? search, string? provider, string? status, DateTime? dateFrom, DateTime? dateTo)
        {
            try
            {
                var client = CreateClient();

                var queryParams = new List<string>();
                if (!string.IsNullOrEmpty(search)) queryParams.Add($"search={Uri.EscapeDataString(search)}");
                if (!string.IsNullOrEmpty(provider)) queryParams.Add($"provider={Uri.EscapeDataString(provider)}");
                if (!string.IsNullOrEmpty(status)) queryParams.Add($"status={Uri.EscapeDataString(status)}");
                if (dateFrom.HasValue) queryParams.Add($"dateFrom={dateFrom.Value:yyyy-MM-dd}");
                if (dateTo.HasValue) queryParams.Add($"dateTo={dateTo.Value:yyyy-MM-dd}");

                var queryString = queryParams.Any() ? "?" + string.Join("&", queryParams) : "";
                var response = await client.GetAsync($"api/Premium/Pagamentos{queryString}");

                if (response.IsSuccessStatusCode)
                {
                    var pagamentos = await response.Content.ReadFromJsonAsync<List<NorsaRo.API.Models.DTOs.PagamentoListItemDTO>>();
                    ViewBag.Search = search;
                    ViewBag.Provider = provider;
                    ViewBag.Status = status;
                    ViewBag.DateFrom = dateFrom?.ToString("yyyy-MM-dd");
                    ViewBag.DateTo = dateTo?.ToString("yyyy-MM-dd");
                    return View(pagamentos ?? new List<NorsaRo.API.Models.DTOs.PagamentoListItemDTO>());
                }

                TempData["Error"] = $"Erro ao carregar pagamentos: {response.StatusCode}";
                return View(new List<NorsaRo.API.Models.DTOs.PagamentoListItemDTO>());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao carregar pagamentos");
                TempData["Error"] = $"Erro ao carregar pagamentos: {ex.Message}";
                return View(new List<NorsaRo.API.Models.DTOs.PagamentoListItemDTO>());
            }
        }

        /// <summary>
        /// Admin subscription events. days is always sent and defaults to 30, with no range check,
        /// so zero or negative values reach the backend unchanged. search is appended with "&amp;"
        /// because the query already begins with "?days=".
        /// </summary>
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> Eventos(string? search, int days = 30)
        {
            try
            {
                var client = CreateClient();

                var query = $"?days={days}";
                if (!string.IsNullOrEmpty(search)) query += $"&search={Uri.EscapeDataString(search)}";
                var response = await client.GetAsync($"api/Premium/Eventos{query}");

                if (response.IsSuccessStatusCode)
                {
                    var events = await response.Content.ReadFromJsonAsync<List<NorsaRo.API.Models.DTOs.SubscriptionEventDTO>>();
                    ViewBag.Search = search;
                    ViewBag.Days = days;
                    return View(events ?? new List<NorsaRo.API.Models.DTOs.SubscriptionEventDTO>());
                }

                TempData["Error"] = $"Erro ao carregar eventos: {response.StatusCode}";
                return View(new List<NorsaRo.API.Models.DTOs.SubscriptionEventDTO>());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao carregar eventos de assinatura");
                TempData["Error"] = $"Erro ao carregar eventos: {ex.Message}";
                return View(new List<NorsaRo.API.Models.DTOs.SubscriptionEventDTO>());
            }
        }

        /// <summary>
        /// JSON proxy for one user and bill, with the backend asked for up to 200 events.
        /// </summary>
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> EventosJson(short userId, short billId)
        {
            try
            {
                var client = CreateClient();
                var response = await client.GetAsync($"api/Premium/Eventos?userId={userId}&billId={billId}&take=200");
                // The body is read before the status check, so a backend error body is relayed
                // with the backend's own status code; a success body is passed through as raw JSON
                // without re-serialization.
                var json = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) return StatusCode((int)response.StatusCode, json);
                return Content(json, "application/json");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro no proxy EventosJson");
                // Exceptions become a 500 with an object carrying only the exception message.
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Flips a subscription through the backend with an empty POST; a failure shows the
        /// backend's response body in TempData.
        /// </summary>
        [Authorize(Roles = "Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ToggleSubscription(short userId, short billId)
        {
            try
            {
                var client = CreateClient();
                var response = await client.PostAsync($"api/Premium/ToggleSubscription?userId={userId}&billId={billId}", null);

                if (response.IsSuccessStatusCode)
                {
                    TempData["Success"] = "Assinatura atualizada com sucesso!";
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    TempData["Error"] = $"Erro ao atualizar assinatura: {errorContent}";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao atualizar assinatura");
                TempData["Error"] = $"Erro ao atualizar assinatura: {ex.Message}";
            }

            return RedirectToAction("Subscriptions");
        }

        /// <summary>
        /// Creates a product after checking the price locally; an invalid price never reaches the
        /// backend.
        /// </summary>
        [Authorize(Roles = "Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateProduct(string name, string googleProductId, string price, string icon)
        {
            try
            {
                // Commas become dots before an invariant-culture parse, so " 29,90 " becomes
                // 29.90. A null price becomes an empty string and fails the parse. A value like
                // "1.234,56" turns into "1.234.56", which does not parse and is rejected.
                var priceNormalized = price?.Trim().Replace(",", ".") ?? string.Empty;
                // Zero and negative prices are rejected just like unparseable ones.
                if (!decimal.TryParse(priceNormalized, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsedPrice) || parsedPrice <= 0)
                {
                    TempData["Error"] = $"Preço inválido: '{price}'. Use ponto ou vírgula como separador decimal (ex: 29.90 ou 29,90).";
                    return RedirectToAction("Products");
                }

                var client = CreateClient();
                var request = new { Name = name, GoogleProductId = googleProductId, Price = parsedPrice, Icon = icon };
                var response = await client.PostAsJsonAsync("api/Premium/CreateProduct", request);

                if (response.IsSuccessStatusCode)
                {
                    TempData["Success"] = "Produto criado com sucesso!";
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    TempData["Error"] = $"Erro ao criar produto: {errorContent}";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao criar produto");
                TempData["Error"] = $"Erro ao criar produto: {ex.Message}";
            }

            return RedirectToAction("Products");
        }

        /// <summary>
        /// Updates a product where the price is optional: a blank price sends Price as null. A
        /// non-blank price follows the same normalization and positivity rules as CreateProduct.
        /// </summary>
        [Authorize(Roles = "Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateProduct(short id, string name, string googleProductId, string? price, string icon)
        {
            try
            {
                decimal? parsedPrice = null;
                if (!string.IsNullOrWhiteSpace(price))
                {
                    var normalized = price.Trim().Replace(",", ".");
                    if (decimal.TryParse(normalized, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var p) && p > 0)
                    {
                        parsedPrice = p;
                    }
                    else
                    {
                        TempData["Error"] = $"Preço inválido: '{price}'. Use ponto ou vírgula como separador decimal (ex: 29.90 ou 29,90).";
                        return RedirectToAction("Products");
                    }
                }

                var client = CreateClient();
                var request = new { Name = name, GoogleProductId = googleProductId, Price = parsedPrice, Icon = icon };
                var response = await client.PutAsJsonAsync($"api/Premium/UpdateProduct/{id}", request);

                if (response.IsSuccessStatusCode)
                {
                    TempData["Success"] = "Produto atualizado com sucesso!";
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    TempData["Error"] = $"Erro ao atualizar produto: {errorContent}";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao atualizar produto");
                TempData["Error"] = $"Erro ao atualizar produto: {ex.Message}";
            }

            return RedirectToAction("Products");
        }

        /// <summary>
        /// Toggles a product through an empty POST; any outcome returns to the Products list.
        /// </summary>
        [Authorize(Roles = "Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ToggleProduct(short id)
        {
            try
            {
                var client = CreateClient();
                var response = await client.PostAsync($"api/Premium/ToggleProduct/{id}", null);

                if (response.IsSuccessStatusCode)
                {
                    TempData["Success"] = "Status do produto alterado com sucesso!";
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    TempData["Error"] = $"Erro ao alterar status: {errorContent}";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao alterar status do produto");
                TempData["Error"] = $"Erro ao alterar status: {ex.Message}";
            }

            return RedirectToAction("Products");
        }

        /// <summary>
        /// Admin-created subscription. Fields that were not posted are sent as null, so the backend
        /// chooses their defaults.
        /// </summary>
        [Authorize(Roles = "Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateSubscription(short userId, short billId, decimal? valor, DateTime? expirationDate, int? maxPluggyBancos)
        {
            try
            {
                var client = CreateClient();
                var request = new
                {
                    UserId = userId,
                    BillId = billId,
                    Valor = valor,
                    ExpirationDate = expirationDate,
                    MaxPluggyBancos = maxPluggyBancos
                };

                var response = await client.PostAsJsonAsync("api/Premium/CreateSubscription", request);

                if (response.IsSuccessStatusCode)
                {
                    TempData["Success"] = "Assinatura criada com sucesso!";
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    TempData["Error"] = $"Erro ao criar assinatura: {errorContent}";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao criar assinatura");
                TempData["Error"] = $"Erro ao criar assinatura: {ex.Message}";
            }

            return RedirectToAction("Subscriptions");
        }

        /// <summary>
        /// valor is not nullable, so a missing form value binds as 0. status defaults to false,
        /// which is also what an unchecked checkbox produces, since it posts no value.
        /// </summary>
        [Authorize(Roles = "Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateSubscription(short userId, short billId, decimal valor, DateTime? expirationDate, bool status = false, int? maxPluggyBancos = null)
        {
            try
            {
                var client = CreateClient();
                var request = new
                {
                    UserId = userId,
                    BillId = billId,
                    Valor = valor,
                    ExpirationDate = expirationDate,
                    Status = status,
                    MaxPluggyBancos = maxPluggyBancos
                };

                // The user and bill ids appear both in the route and in the body.
                var response = await client.PutAsJsonAsync($"api/Premium/UpdateSubscription/{userId}/{billId}", request);

                if (response.IsSuccessStatusCode)
                {
                    TempData["Success"] = "Assinatura atualizada com sucesso!";
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    TempData["Error"] = $"Erro ao atualizar assinatura: {errorContent}";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao atualizar assinatura");
                TempData["Error"] = $"Erro ao atualizar assinatura: {ex.Message}";
            }

            return RedirectToAction("Subscriptions");
        }

        /// <summary>
        /// Returns a compact list of bills for admin pickers. preco is the first BillValores
        /// entry's BillValorRs, or null when there are no values. If the body deserializes to null,
        /// simplified is null and is serialized as null.
        /// </summary>
        [Authorize(Roles = "Admin")]
        [HttpGet]
        public async Task<IActionResult> GetBillsJson()
        {
            try
            {
                var client = CreateClient();
                var response = await client.GetAsync("api/Premium/Products");

                if (response.IsSuccessStatusCode)
                {
                    var products = await response.Content.ReadFromJsonAsync<List<NorsaRo.API.Models.Bill>>();
                    var simplified = products?.Select(b => new
                    {
                        billId = b.BillId,
                        billNombre = b.BillNombre,
                        preco = b.BillValores?.FirstOrDefault()?.BillValorRs
                    }).ToList();
                    return Json(simplified);
                }

                return Json(new List<object>());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao carregar produtos para JSON");
                return Json(new List<object>());
            }
        }

        /// <summary>
        /// Admin user lookup. It fetches the whole user list, filters, sorts and trims it in
        /// memory, then adds a hasPremium flag from one active-subscriptions call. Any failure
        /// returns an empty JSON array.
        /// </summary>
        [Authorize(Roles = "Admin")]
        [HttpGet]
        public async Task<IActionResult> GetUsersJson(string search = "", int take = 25)
        {
            try
            {
                var client = CreateClient();
                var response = await client.GetAsync("api/Usuarios");
                if (!response.IsSuccessStatusCode)
                    return Json(new List<object>());

                var usuarios = await response.Content.ReadFromJsonAsync<List<NorsaRo.API.Models.Usuario>>();
                var lista = usuarios ?? new();

                if (!string.IsNullOrWhiteSpace(search))
                {
                    var term = search.Trim();
                    var termLower = term.ToLowerInvariant();
                    // TryParse leaves 0 on failure, which is why its result can be discarded. The
                    // check maybeId > 0 below means non-numeric, zero or negative terms never
                    // match by id.
                    var maybeId = 0;
                    _ = int.TryParse(term, out maybeId);
                    // A numeric term matches the exact user id as well as any name, surname or
                    // email containing it. For example, "12" returns user 12 and anyone whose
                    // email contains "12". Text matching is case-insensitive via lowercasing.
                    lista = lista.Where(u =>
                        (maybeId > 0 && u.UsuarioId == maybeId) ||
                        (u.UsuarioNome?.ToLowerInvariant().Contains(termLower) ?? false) ||
                        (u.UsuarioSobrenome?.ToLowerInvariant().Contains(termLower) ?? false) ||
                        (u.UsuarioEmail?.ToLowerInvariant().Contains(termLower) ?? false)
                    ).ToList();
                }

                // Clamps take to the range 5 to 200: 1000 becomes 200, 0 becomes 5, and 25 stays
                // 25.
                var cappedTake = take > 200 ? 200 : (take < 5 ? 5 : take);
                // Users with a null name sort as empty strings, so they come first; the clamp is
                // applied after sorting.
                var ordered = lista.OrderBy(u => u.UsuarioNome ?? string.Empty).Take(cappedTake).ToList();
                var ids = ordered.Select(u => u.UsuarioId).ToList();

                // A HashSet gives constant-time lookup for each user's hasPremium flag below.
                var activeIds = new HashSet<short>();
                if (ids.Any())
                {
                    try
                    {
                        // A single call for up to 500 active subscriptions is used for all listed
                        // users rather than one call per user. It is skipped when no users are
                        // listed.
                        var subsResp = await client.GetAsync("api/Premium/Subscriptions?activeOnly=true&take=500");
                        if (subsResp.IsSuccessStatusCode)
                        {
                            var subs = await subsResp.Content.ReadFromJsonAsync<List<NorsaRo.API.Models.DTOs.SubscriptionListItemDTO>>() ?? new();
                            foreach (var s in subs)
                                activeIds.Add(s.UsuarioId);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only a warning: the list is still returned, with
                        // hasPremium false for everyone.
                        _logger.LogWarning(ex, "Falha ao buscar assinaturas para flag hasPremium");
                    }
                }

                var shaped = ordered.Select(u => new
                {
                    userId = u.UsuarioId,
                    nome = u.UsuarioNome,
                    sobrenome = u.UsuarioSobrenome,
                    email = u.UsuarioEmail,
                    status = u.UsuarioStatus,
                    hasPremium = activeIds.Contains(u.UsuarioId),
                    display = $"{u.UsuarioNome} ({u.UsuarioEmail})"
                }).ToList();

                return Json(shaped);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao carregar usuários para JSON");
                return Json(new List<object>());
            }
        }

        /// <summary>
        /// Deserialization target for checkout responses. ReadFromJsonAsync uses web defaults, so
        /// camel-case JSON names match these properties, and InitPoint is the URL the browser is
        /// sent to.
        /// </summary>
        private class MpCheckoutResult
        {
            public string? InitPoint { get; set; }
            public string? ProviderRef { get; set; }
            public string? ExternalReference { get; set; }
        }

        #endregion
    }
}
