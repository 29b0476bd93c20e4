/*
 * Backs the signed-in user's settings page and a few JSON and file endpoints by calling the
 * backend API through the named "API" HttpClient, which carries the user's access token as a
 * Bearer header. Index loads premium status first, because that result decides the upgrade offers
 * and sets the starting Open Finance ceiling. It then adds the linked-desktop state, profile,
 * account count and Open Finance usage to ViewBag, and most of these fetches fall back to defaults
 * on failure so the page still renders. AiConfig, SubmitFeedback and Diagnostico pass bodies and
 * status codes between the browser and the backend, and HelpKbaseExport serves a JSON file from
 * the content root to admins.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using NorsaRo.Web.Models;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Helpers;
using NorsaRo.API.Helpers;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Every action needs an authenticated user, and HelpKbaseExport also needs the Admin role.
/// </summary>
[Authorize]
public class SettingsController : Controller
{
    /// <summary>
    /// Each action creates its own client from the "API" registration through GetAuthorizedClient.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<SettingsController> _logger;
    private readonly IWebHostEnvironment _env;
    private readonly IConfiguration _config;

    public SettingsController(
        IHttpClientFactory httpClientFactory,
        ILogger<SettingsController> logger,
        IWebHostEnvironment env,
        IConfiguration config)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _env = env;
        _config = config;
    }

    // Feature flag do Mercado Pago — False esconde a oferta de upgrade web (MP) nas telas.
    // So ativa depois da licenca de producao do Checkout Pro. Padrao True p/ nao regredir em dev/teste.
    private bool MpEnabled => _config.GetValue<bool?>("MercadoPago:Enabled") ?? true;

    /// <summary>
    /// A missing claim, a non-numeric value or a number outside short range (for example 40000) all
    /// give 0, so Index then requests api/Usuarios/0.
    /// </summary>
    private short GetUsuarioId()
    {
        var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        return short.TryParse(claim?.Value, out var id) ? id : (short)0;
    }

    // Edição local (desktop) vinculada ao app do celular: informa se ela esta vinculada
    // e com qual conta/plano. Falha silenciosa -> mantem o que ja foi preenchido.
    private async Task PreencherVinculoAsync(HttpClient client)
    {
        // This is set before the early returns and the catch, so the view always gets a defined
        // flag, including in the web edition.
        ViewBag.VinculoConfigurado = false;
        if (!PremiumHelper.IsLocalEdition) return; // vinculo so faz sentido no desktop

        try
        {
            var disp = await client.GetFromJsonAsync<JsonElement>("api/Desktop/vinculo/disponivel");
            // The state endpoint is only queried once availability reports configurado true.
            // GetBoolean throws on a non-boolean value, and the catch below absorbs that.
            if (!disp.TryGetProperty("configurado", out var cfg) || !cfg.GetBoolean()) return;
            ViewBag.VinculoConfigurado = true;

            var est = await client.GetFromJsonAsync<JsonElement>("api/Desktop/vinculo/estado");
            if (!est.TryGetProperty("vinculado", out var vinc) || !vinc.GetBoolean()) return;

            // The email is assigned before the rights are parsed, so a later exception can leave
            // the link half filled: the email is shown but the plan is not.
            ViewBag.VinculoEmail = est.TryGetProperty("email", out var em) ? em.GetString() : null;
            if (est.TryGetProperty("direitos", out var d) && d.ValueKind == JsonValueKind.Object)
            {
                ViewBag.VinculoPlano = d.TryGetProperty("plano", out var pl) ? pl.GetString() : null;
                // A negative value means unlimited: -1 gives "sem limite", 3 gives "3 banco(s)",
                // and a missing or non-integer value becomes 0, which gives "0 banco(s)".
                var open = d.TryGetProperty("openFinanceMax", out var ofx) && ofx.TryGetInt32(out var o) ? o : 0;
                ViewBag.VinculoOfMax = open < 0 ? "sem limite" : $"{open} banco(s)";
            }
            // The timestamp is read as written (UTC, or no zone taken as UTC), then shown in the app
            // time zone as a day only.
            if (est.TryGetProperty("direitosAtualizadosEm", out var at) && at.ValueKind == JsonValueKind.String
                && at.TryGetDateTime(out var dt))
                ViewBag.VinculoAtualizadoEm = TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(dt, DateTimeKind.Utc), DateTimeHelper.TimeZone).ToString("dd/MM/yyyy");
        }
        catch
        {
            // falha silenciosa
        }
    }

    /// <summary>
    /// With no AccessToken claim the client is returned without an Authorization header, so the
    /// backend sees an anonymous call.
    /// </summary>
    private HttpClient GetAuthorizedClient()
    {
        var client = _httpClientFactory.CreateClient("API");
        var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (accessToken != null)
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }

    // GET /Settings/AiConfig
    // Lê a configuração do agente de IA do backend.
    [HttpGet("Settings/AiConfig")]
    public async Task<IActionResult> AiConfig()
    {
        // No try here, so a transport error propagates. The backend body is returned as JSON with
        // this response's default status, even when the backend failed.
        var client = GetAuthorizedClient();
        var response = await client.GetAsync("api/Desktop/ai-config");
        var body = await response.Content.ReadAsStringAsync();
        return Content(body, "application/json");
    }

    // POST /Settings/AiConfig
    // Salva a configuração do agente de IA no backend.
    [HttpPost("Settings/AiConfig")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AiConfig([FromBody] JsonElement payload)
    {
        var client = GetAuthorizedClient();
        var content = new StringContent(payload.GetRawText(), Encoding.UTF8, "application/json");
        var response = await client.PutAsync("api/Desktop/ai-config", content);
        var body = await response.Content.ReadAsStringAsync();
        // The backend status is copied, so the browser sees a validation error as its real code
        // instead of 200.
        Response.StatusCode = (int)response.StatusCode;
        return Content(body, "application/json");
    }

    // GET /Settings/Diagnostico
    // Baixa o diagnóstico de suporte (JSON agregado) gerado pelo backend.
    [HttpGet("Settings/Diagnostico")]
    public async Task<IActionResult> Diagnostico()
    {
        var client = GetAuthorizedClient();
        // Any non-success from the backend, whatever its code, is reported to the browser as 404.
        var response = await client.GetAsync("api/Desktop/diagnostics?download=true");
        if (!response.IsSuccessStatusCode)
            return NotFound();

        var bytes = await response.Content.ReadAsByteArrayAsync();
        // The timestamp in the file name uses the UTC clock, not the app time zone used elsewhere.
        var fileName = $"wellavik-diagnostico-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json";
        return File(bytes, "application/json", fileName);
    }

    public async Task<IActionResult> Index()
    {
        try
        {
            var client = GetAuthorizedClient();
            var userId = GetUsuarioId();

            // Premium status (tolerante a falhas do backend — dados opcionais)
            var premiumStatus = await PremiumHelper.GetPremiumStatusAsync(client);
            // IsPaid comes from the status's IsPremium, while the view's IsPremium below comes
            // from HasPremiumFeatures. The two ViewBag keys are different things.
            bool isPaid = premiumStatus?.IsPremium ?? false;
            bool hasPremiumFeatures = premiumStatus?.HasPremiumFeatures ?? false;

            ViewBag.IsPremium = hasPremiumFeatures;
            ViewBag.IsPaid = isPaid;
            ViewBag.PlanName = premiumStatus?.PlanName ?? "Gratuito";
            ViewBag.ExpirationDate = premiumStatus?.ExpirationDate;
            ViewBag.DaysRemaining = premiumStatus?.DaysRemaining ?? 0;
            ViewBag.AutoRenew = premiumStatus?.AutoRenew ?? false;
            ViewBag.Provider = premiumStatus?.Provider;
            ViewBag.MetodoPagamento = premiumStatus?.MetodoPagamento;
            ViewBag.BillId = premiumStatus?.BillId;
            ViewBag.IsManualRenewal = premiumStatus?.IsManualRenewal ?? false;
            ViewBag.NeedsRenewalSoon = premiumStatus?.NeedsRenewalSoon ?? false;
            ViewBag.IsTrial = premiumStatus?.IsTrial ?? false;
            ViewBag.TrialDaysRemaining = premiumStatus?.TrialDaysRemaining ?? 0;
            ViewBag.TrialEndsAt = premiumStatus?.TrialEndsAt;
            ViewBag.TrialExpirado = premiumStatus?.TrialExpirado ?? false;
            ViewBag.JaTeveTrial = premiumStatus?.JaTeveTrial ?? false;
            // With no status these fall back to 2 accounts and 1 card, the same limits the outer
            // catch sets.
            ViewBag.ContasMax = premiumStatus?.ContasMax ?? 2;
            ViewBag.CartoesMax = premiumStatus?.CartoesMax ?? 1;
            ViewBag.MpEnabled = MpEnabled;

            // Licenca/app vinculada — feature offline/desktop. SaaS (web) nao tem vinculo -> maxima.
            await PreencherVinculoAsync(client);

            // User profile (personal tab)
            try
            {
                // A failure here only logs a warning. The User* keys stay unset and the rest of
                // the page still loads.
                var userResponse = await client.GetAsync($"api/Usuarios/{userId}");
                if (userResponse.IsSuccessStatusCode)
                {
                    var user = await userResponse.Content.ReadFromJsonAsync<UsuarioDTO>();
                    if (user != null)
                    {
                        ViewBag.UserName = user.UsuarioNome;
                        ViewBag.UserSobrenome = user.UsuarioSobrenome;
                        ViewBag.UserEmail = user.UsuarioEmail;
                        ViewBag.UserPhone = user.UsuarioCelular;
                        ViewBag.TwoFactorEnabled = user.TwoFactorEnabled;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to fetch user profile for settings");
            }

            // Bank account count (security tab)
            try
            {
                var contasResponse = await client.GetAsync("api/Contas");
                if (contasResponse.IsSuccessStatusCode)
                {
                    // Counted as the API's ContasMax counts: the user's own accounts, cards apart.
                    var contas = await contasResponse.Content.ReadFromJsonAsync<List<ContaDTO>>();
                    // Example: 3 own checking accounts, 1 shared account and 1 of type "R" give an
                    // AccountCount of 3.
                    ViewBag.AccountCount = contas?.Count(c => !c.IsShared && c.ContaTipo != "R") ?? 0;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to fetch account count for settings");
                ViewBag.AccountCount = 0;
            }

            // Open Finance / Pluggy — weboffice nao esta no JWT, fonte = backend
            int ofTeto = premiumStatus?.OpenFinanceMax ?? 0;
            try
            {
                // api/Billing só existe na nuvem; a edição local não o monta.
                var pluggyResponse = PremiumHelper.IsLocalEdition ? null : await client.GetAsync("api/Billing/PluggyLimit");
                // In the local edition the response is null, which takes the else branch.
                if (pluggyResponse?.IsSuccessStatusCode == true)
                {
                    var limit = await pluggyResponse.Content.ReadFromJsonAsync<NorsaRo.API.Models.DTOs.PluggyLimitDTO>();
                    // The ceiling is the larger of the plan value and Pluggy's value. With a plan
                    // of 2, MaxBancos 5 and CurrentCount 4, the ceiling is 5 and more banks can be
                    // connected.
                    ofTeto = Math.Max(ofTeto, limit?.MaxBancos ?? 0);
                    ViewBag.OpenFinanceCount = limit?.CurrentCount ?? 0;
                    ViewBag.OpenFinanceCanConnectMore = (limit?.CurrentCount ?? 0) < ofTeto;
                }
                else
                {
                    ViewBag.OpenFinanceCount = 0;
                    // Without a usage count, connecting more is allowed whenever the ceiling is
                    // above zero.
                    ViewBag.OpenFinanceCanConnectMore = ofTeto > 0;
                }
            }
            catch (Exception exOf)
            {
                _logger.LogWarning(exOf, "Failed to fetch Pluggy limit for settings");
                ViewBag.OpenFinanceCount = 0;
                ViewBag.OpenFinanceCanConnectMore = ofTeto > 0;
            }
            // This is assigned after the try, so it holds the raised ceiling on success and the
            // plan value on the failure paths.
            ViewBag.OpenFinanceMax = ofTeto;

            // Ofertas de upgrade: so para quem ainda nao paga, fora da edicao local e com a
            // licenca de producao do Checkout Pro ativa (flag MercadoPago:Enabled).
            // Fail-closed: desligado -> lista vazia, CTAs escondidas.
            ViewBag.Ofertas = !isPaid && MpEnabled && !PremiumHelper.IsLocalEdition
                ? await PlanosOfertaHelper.CarregarAsync(client, _logger)
                : new List<PlanoOferta>();

            // Falls back to "v1" when the configuration key is absent.
            ViewBag.ConsentVersao = _config["Lgpd:CurrentTermsVersion"] ?? "v1";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading settings page data");
            // Keys assigned before the failure keep their values. Keys not yet reached and not
            // reset here, such as MpEnabled or OpenFinanceMax, stay unset for the view.
            ViewBag.IsPremium = false;
            ViewBag.IsPaid = false;
            ViewBag.PlanName = "Gratuito";
            ViewBag.AccountCount = 0;
            ViewBag.IsTrial = false;
            ViewBag.TrialExpirado = false;
            ViewBag.ContasMax = 2;
            ViewBag.CartoesMax = 1;
            ViewBag.Ofertas = new List<PlanoOferta>();
        }

        // Both the normal and the failure path render the same view.
        return View();
    }

    public IActionResult Help() => View();

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SubmitFeedback([FromBody] FeedbackDto dto)
    {
        // A null body or a blank message is rejected with 400 before the backend is called.
        if (dto == null || string.IsNullOrWhiteSpace(dto.Message))
            return BadRequest(new { success = false, message = "Mensagem é obrigatória." });

        try
        {
            var client = GetAuthorizedClient();
            // The whole DTO is forwarded, Type included, without checking Type.
            var response = await client.PostAsJsonAsync("api/Support/feedback", dto);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Feedback rejeitado pela API: {Status}", response.StatusCode);
                // The backend status code is returned to the caller with only success = false, and
                // the backend body is dropped.
                return StatusCode((int)response.StatusCode, new { success = false });
            }
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao enviar feedback ao backend");
            // Transport or serialization errors become 500 with success = false.
            return StatusCode(500, new { success = false });
        }
    }

    [Authorize(Roles = "Admin")]
    public IActionResult HelpKbaseExport()
    {
        // The path is fixed under the content root, and no request input takes part in it.
        var path = Path.Combine(_env.ContentRootPath, "App_Data", "kbase", "norsaro-kbase.json");
        if (!System.IO.File.Exists(path))
        {
            _logger.LogWarning("Arquivo de base de conhecimento não encontrado em {Path}", path);
            return NotFound("Base de conhecimento ainda não gerada.");
        }

        return PhysicalFile(path, "application/json", "norsaro-kbase.json");
    }

    /// <summary>
    /// Request body for SubmitFeedback. Only Message is checked, and Type may be null.
    /// </summary>
    public class FeedbackDto
    {
        public string Type { get; set; }
        public string Message { get; set; }
    }
}
