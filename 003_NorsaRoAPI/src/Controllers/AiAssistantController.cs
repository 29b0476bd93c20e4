using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;
using NorsaRo.API.Services.Desktop;
using NorsaRo.API.Filters;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// Authorize is set on the class, so every action needs an authenticated caller unless the
    /// action says otherwise, as GetAvailableModels does with AllowAnonymous.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class AiAssistantController : ControllerBase
    {
        private readonly IAiAssistantService _assistantService;
        private readonly IPurchaseSimulationService _simulationService;
        private readonly IGoalNegotiationService _goalService;
        private readonly AlvaVanContext _context;
        private readonly IConfiguration _configuration;
        private readonly HttpClient _httpClient;
        private readonly ILogger<AiAssistantController> _logger;

        /// <summary>
        /// Used only by the deprecated trial-status action; the AI actions go through _paywall
        /// instead.
        /// </summary>
        private readonly IEntitlementService _entitlements;
        /// <summary>
        /// Source of the allow/deny decision that CheckAiAccessAsync returns, and of the payload
        /// that AiBloqueado sends as the 403 body.
        /// </summary>
        private readonly IPaywallResponses _paywall;

        /// <summary>
        /// Fixed trial length reported to clients and used to derive elapsed days: with 3 days
        /// remaining, diasDecorridos is 7 - 3 = 4.
        /// </summary>
        private const int TrialDiasTotalExibicao = 7;

        public AiAssistantController(
            IAiAssistantService assistantService,
            IPurchaseSimulationService simulationService,
            IGoalNegotiationService goalService,
            AlvaVanContext context,
            IConfiguration configuration,
            HttpClient httpClient,
            ILogger<AiAssistantController> logger,
            IEntitlementService entitlements,
            IPaywallResponses paywall)
        {
            _paywall = paywall;
            _entitlements = entitlements;
            _assistantService = assistantService;
            _simulationService = simulationService;
            _goalService = goalService;
            _context = context;
            _configuration = configuration;
            _httpClient = httpClient;
            _logger = logger;
        }

        /// <summary>
        /// Runs the steps in a fixed order: check the question, resolve the user, ask the paywall,
        /// then call the service. An empty question therefore gets 400 without any paywall lookup.
        /// </summary>
        [RequiresAi]
        [HttpPost("ask")]
        [EnableRateLimiting("ai")]
        public async Task<IActionResult> AskQuestion([FromBody] AiAssistantRequestDTO request)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(request.Question))
                {
                    return BadRequest(new { message = "Question is required" });
                }

                // A missing claim, a non-numeric value, or a number outside the short range
                // (-32768..32767) all lead to the same 401.
                var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out short userId))
                {
                    return Unauthorized(new { message = "Invalid user" });
                }

                // The paywall is consulted per request, on top of the RequiresAi attribute, and a
                // denial short-circuits before the assistant service is called.
                var (allowed, decision) = await CheckAiAccessAsync(userId);
                if (!allowed) return AiBloqueado(decision);

                var response = await _assistantService.AskQuestionAsync(
                    userId,
                    request.Question,
                    request.ModelPreference,
                    request.Platform,
                    request.CurrentScreen,
                    request.ScreenPath,
                    request.ScreenFacts);
                // The service's response object is serialized unchanged.
                return Ok(response);
            }
            catch (Exception ex)
            {
                // The exception text itself is returned in the 500 body.
                return StatusCode(500, new { message = ex.Message });
            }
        }

        [RequiresAi]
        [HttpGet("trial-status")]
        [Obsolete("Use GET /api/Entitlements/status")]
        public async Task<IActionResult> GetTrialStatus()
        {
            try
            {
                var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out short userId))
                {
                    return Unauthorized(new { message = "Invalid user" });
                }

                var e = await _entitlements.GetAsync(userId);

                // Builds a snapshot from the entitlement record, substituting 0 when
                // TrialDiasRestantes is null.
                return Ok(new
                {
                    isPremiumPago = e.IsPremiumPago,
                    isTrial = e.IsTrial,
                    trialDiasTotal = TrialDiasTotalExibicao,
                    trialDiasRestantes = e.TrialDiasRestantes ?? 0,
                    diasDecorridos = e.TrialEndsAt.HasValue
                        ? Math.Max(0, TrialDiasTotalExibicao - (e.TrialDiasRestantes ?? 0))
                        : 0,
                    aiEnabled = e.AiEnabled,
                    jaTeveTrial = e.JaTeveTrial,
                    trialExpirado = e.TrialExpirado,
                    trialEndsAt = e.TrialEndsAt,
                    planoNome = e.PlanoNome,
                });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = ex.Message });
            }
        }

        /// <summary>
        /// Wraps the paywall call in a tuple so each caller can deconstruct it and test the flag
        /// without reaching into the decision.
        /// </summary>
        private async Task<(bool allowed, AiAccessDecision decision)> CheckAiAccessAsync(short userId)
        {
            var decision = await _paywall.CheckAiAsync(userId);
            return (decision.Allowed, decision);
        }

        /// <summary>
        /// Always responds 403 and uses the decision's Payload as the body, so the shape of the
        /// denial is decided by the paywall service.
        /// </summary>
        private ObjectResult AiBloqueado(AiAccessDecision decisao) => StatusCode(403, decisao.Payload);

        /// <summary>
        /// AllowAnonymous overrides the class-level Authorize, so this list can be fetched before
        /// login.
        /// </summary>
        [HttpGet("models")]
        [AllowAnonymous]
        public IActionResult GetAvailableModels()
        {
            try
            {
                // The list is hard-coded and every entry has available = true. The ids are the
                // strings that the config endpoints store and return; GetConfig's default,
                // GEMINI_FLASH, is the first entry.
                var models = new[]
                {
                    new { id = "GEMINI_FLASH", name = "Gemini 2.5 Flash", description = "Rápido e econômico - ideal para perguntas simples", provider = "Google", available = true },
                    new { id = "GEMINI_PRO", name = "Gemini 2.5 Pro", description = "Análises profundas e insights complexos", provider = "Google", available = true },
                    new { id = "LOCAL", name = "Phi-4 (Local)", description = "Modelo local - sem custo, sem limites", provider = "Local", available = true },
                    new { id = "OPENAI_MINI", name = "GPT-4o Mini", description = "OpenAI - Rápido e econômico", provider = "OpenAI", available = true },
                    new { id = "OPENAI_GPT4O", name = "GPT-4o", description = "OpenAI - Mais preciso", provider = "OpenAI", available = true }
                };

                return Ok(models);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = ex.Message });
            }
        }

        /// <summary>
        /// Not marked RequiresAi and has no paywall check, so users without AI access can still
        /// save a provider choice.
        /// </summary>
        [HttpPost("config")]
        public async Task<IActionResult> SaveConfig([FromBody] AiConfigDTO config)
        {
            try
            {
                var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out short userId))
                {
                    return Unauthorized(new { message = "Invalid user" });
                }

                // Upsert keyed by user: user 42 reads and writes the row "AI_PROVIDER_42", so
                // repeated saves update one row instead of adding new ones.
                var existingConfig = await _context.Parametros
                    .FirstOrDefaultAsync(p => p.ParametroId == $"AI_PROVIDER_{userId}");

                if (existingConfig == null)
                {
                    var parametro = new Models.Parametro
                    {
                        ParametroId = $"AI_PROVIDER_{userId}",
                        ParametroValor = config.Provider
                    };
                    _context.Parametros.Add(parametro);
                }
                else
                {
                    // config.Provider is stored exactly as sent; it is not compared with the ids
                    // returned by GetAvailableModels.
                    existingConfig.ParametroValor = config.Provider;
                }

                // One SaveChanges call persists either the insert or the update.
                await _context.SaveChangesAsync();

                return Ok(new { message = "Configuration saved successfully" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = ex.Message });
            }
        }

        [HttpGet("config")]
        public async Task<IActionResult> GetConfig()
        {
            try
            {
                var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out short userId))
                {
                    return Unauthorized(new { message = "Invalid user" });
                }

                var config = await _context.Parametros
                    .FirstOrDefaultAsync(p => p.ParametroId == $"AI_PROVIDER_{userId}");

                // When the user has never saved a preference, the response falls back to
                // "GEMINI_FLASH".
                return Ok(new { provider = config?.ParametroValor ?? "GEMINI_FLASH" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = ex.Message });
            }
        }

        /// <summary>
        /// Pipeline: the assistant parses the sentence into a purchase, the simulation service
        /// projects it month by month, and the assistant narrates the outcome.
        /// </summary>
        [RequiresAi]
        [HttpPost("can-i-afford")]
        [EnableRateLimiting("ai")]
        public async Task<ActionResult<PurchaseSimulationResultDTO>> CanIAfford(
            [FromBody] CanIAffordRequestDTO request)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(request?.Question))
                    return BadRequest(new { message = "Question is required" });

                var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out short userId))
                    return Unauthorized(new { message = "Invalid user" });

                var (allowedAfford, decisionAfford) = await CheckAiAccessAsync(userId);
                if (!allowedAfford) return AiBloqueado(decisionAfford);

                var compra = await _assistantService.ParseAffordQuestionAsync(userId, request.Question);
                // A sentence that is not about a purchase still returns 200. The verdict is empty
                // and the narrative is the parser's fallback message, or a fixed Portuguese
                // example prompt when the parser gives none.
                if (!compra.IsAffordQuestion)
                    return Ok(new PurchaseSimulationResultDTO
                    {
                        Verdict = "",
                        Compra  = compra,
                        Narrativa = compra.FallbackMessage
                            ?? "Não entendi a compra. Tente algo como: \"posso comprar uma TV de R$ 3.000 em 10x?\"",
                    });

                // The projection horizon is Parcelas + 1, clamped to 6..24 months: 10 installments
                // give 11, 3 give 6, and 30 give 24.
                var monthsAhead = Math.Min(24, Math.Max(6, compra.Parcelas + 1));
                var result = await _simulationService.SimulateAsync(userId, compra, monthsAhead);
                // Awaited before returning, so the response is sent only after the narration call
                // finishes; the result object is what goes back to the client.
                await _assistantService.NarrateAffordResultAsync(userId, request.Question, result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                // The exception is logged here, and the client gets a generic Portuguese message
                // rather than ex.Message.
                _logger.LogError(ex, "[CAN_I_AFFORD] Error processing question");
                return StatusCode(500, new { message = "Erro ao processar a simulação. Tente novamente." });
            }
        }

        /// <summary>
        /// Takes an already structured purchase, so it skips AI parsing, the paywall and the "ai"
        /// rate limit. It also has no try/catch, so exceptions propagate to the ASP.NET pipeline.
        /// </summary>
        [HttpPost("simulate-purchase")]
        public async Task<ActionResult<PurchaseSimulationResultDTO>> SimulatePurchase(
            [FromBody] AffordCommandDTO compra)
        {
            // ValorTotal is nullable; null, zero and negative totals are all rejected with 400.
            if (compra == null || compra.ValorTotal == null || compra.ValorTotal <= 0)
                return BadRequest(new { message = "ValorTotal é obrigatório e deve ser positivo." });

            var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out short userId))
                return Unauthorized(new { message = "Invalid user" });

            // Marked as an affordability question because the caller supplied the structured data
            // directly. An installment count of 0 or less becomes 1, which with the clamp below
            // yields a 6-month horizon.
            compra.IsAffordQuestion = true;
            if (compra.Parcelas < 1) compra.Parcelas = 1;
            var monthsAhead = Math.Min(24, Math.Max(6, compra.Parcelas + 1));

            var result = await _simulationService.SimulateAsync(userId, compra, monthsAhead);
            return Ok(result);
        }

        /// <summary>
        /// Same parse-then-compute-then-narrate order as CanIAfford, using the goal parser and the
        /// goal negotiation service.
        /// </summary>
        [RequiresAi]
        [HttpPost("negotiate-goal")]
        [EnableRateLimiting("ai")]
        public async Task<ActionResult<GoalNegotiationResultDTO>> NegotiateGoal(
            [FromBody] NegotiateGoalRequestDTO request)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(request?.Question))
                    return BadRequest(new { message = "Question is required" });

                var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out short userId))
                    return Unauthorized(new { message = "Invalid user" });

                var (allowedNeg, decisionNeg) = await CheckAiAccessAsync(userId);
                if (!allowedNeg) return AiBloqueado(decisionNeg);

                var meta = await _assistantService.ParseGoalQuestionAsync(userId, request.Question);
                // A non-goal sentence returns 200 with IsGoalQuestion false and only a narrative,
                // either the parser's fallback or a fixed Portuguese example.
                if (!meta.IsGoalQuestion)
                {
                    return Ok(new GoalNegotiationResultDTO
                    {
                        IsGoalQuestion = false,
                        Narrativa = meta.FallbackMessage
                            ?? "Não entendi a meta. Tente algo como: \"quero juntar R$ 10 mil até dezembro\"."
                    });
                }

                var result = await _goalService.NegotiateAsync(userId, meta);
                await _assistantService.NarrateGoalNegotiationAsync(userId, request.Question, result);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[NEGOTIATE_GOAL] Error");
                return StatusCode(500, new { message = "Erro ao negociar a meta. Tente novamente." });
            }
        }

        [RequiresAi]
        [HttpPost("negotiate-goal/apply")]
        [EnableRateLimiting("ai")]
        public async Task<ActionResult<NegotiateGoalApplyResultDTO>> NegotiateGoalApply(
            [FromBody] NegotiateGoalApplyDTO request)
        {
            try
            {
                // Only the presence of a body is checked here; the body's content is left to
                // ApplyAsync.
                if (request == null)
                    return BadRequest(new { message = "Body is required" });

                var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out short userId))
                    return Unauthorized(new { message = "Invalid user" });

                var (allowedApply, decisionApply) = await CheckAiAccessAsync(userId);
                if (!allowedApply) return AiBloqueado(decisionApply);

                // ApplyAsync receives the client's chosen plan, not a question, so no parsing or
                // narration step runs.
                var result = await _goalService.ApplyAsync(userId, request);
                return Ok(result);
            }
            catch (ArgumentException argEx)
            {
                return BadRequest(new { message = argEx.Message });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[NEGOTIATE_GOAL_APPLY] Error");
                return StatusCode(500, new { message = "Erro ao aplicar o plano. Tente novamente." });
            }
        }

        [RequiresAi]
        [HttpPost("parse-expense")]
        [EnableRateLimiting("ai")]
        public async Task<IActionResult> ParseExpenseCommand([FromBody] ParseExpenseCommandRequestDTO request)
        {
            // Logged before validation, so every call appears in the log, including rejected ones.
            _logger.LogInformation("====== [PARSE_EXPENSE] ENDPOINT CALLED ======");
            
            try
            {
                // When the body or command is missing the log shows "NULL", and the check below
                // then returns 400.
                _logger.LogInformation("[PARSE_EXPENSE_CONTROLLER] Received command: {Command}", request?.Command ?? "NULL");
                
                if (string.IsNullOrWhiteSpace(request?.Command))
                {
                    return BadRequest(new { message = "Command is required" });
                }

                var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out short userId))
                {
                    return Unauthorized(new { message = "Invalid user" });
                }

                var (allowedParse, decisionParse) = await CheckAiAccessAsync(userId);
                if (!allowedParse) return AiBloqueado(decisionParse);

                _logger.LogInformation("[PARSE_EXPENSE_CONTROLLER] Calling service for user {UserId}", userId);
                // Returns the service result as-is; isExpenseCommand in it tells the client
                // whether the text was recognised as an expense, and the response is 200 either
                // way.
                var result = await _assistantService.ParseExpenseCommandAsync(userId, request.Command);
                
                _logger.LogInformation(
                    "[PARSE_EXPENSE_CONTROLLER] Service returned: isExpenseCommand={IsExpense}",
                    result.IsExpenseCommand);
                
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PARSE_EXPENSE_CONTROLLER] Error processing command");
                // Unlike the other AI parsers, this handler returns the raw exception message to
                // the client.
                return StatusCode(500, new { message = ex.Message });
            }
        }

        /// <summary>
        /// The body limit of 14,000,000 bytes is enforced by ASP.NET before the action runs; the
        /// Base64 length cap below is a second, tighter check on the image field alone.
        /// </summary>
        [RequiresAi]
        [HttpPost("parse-receipt")]
        [EnableRateLimiting("ai")]
        [RequestSizeLimit(14_000_000L)]
        public async Task<IActionResult> ParseReceipt([FromBody] ParseReceiptRequestDTO request)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(request?.ImagemBase64))
                {
                    return BadRequest(new { message = "ImagemBase64 é obrigatório" });
                }

                var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out short userId))
                {
                    return Unauthorized(new { message = "Invalid user" });
                }

                var (allowedReceipt, decisionReceipt) = await CheckAiAccessAsync(userId);
                if (!allowedReceipt) return AiBloqueado(decisionReceipt);

                // Limpa prefixo data-URL e valida.
                var base64 = request.ImagemBase64.Trim();
                // Only a value starting with "data:" that also has a comma is stripped:
                // "data:image/png;base64,AAAA" becomes "AAAA", while a bare Base64 string is left
                // untouched.
                var comma = base64.IndexOf(",", StringComparison.Ordinal);
                if (base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
                    base64 = base64[(comma + 1)..];

                // TetoImagemBytes is compared with the Base64 character count after stripping.
                // 7,000,000 characters decode to about 5,250,000 bytes, since every 4 characters
                // carry 3 bytes.
                if (base64.Length > TetoImagemBytes)
                {
                    return BadRequest(new { message = "Imagem muito grande. Reduza a foto e tente de novo." });
                }

                // Decoding is done only to reject malformed input with 400. The decoded bytes are
                // discarded, and the Base64 text is what the service receives.
                try { Convert.FromBase64String(base64); }
                catch (FormatException) { return BadRequest(new { message = "Imagem inválida." }); }

                // A missing MimeType is treated as image/jpeg; the value is trimmed and lowercased
                // before the lookup.
                var mime = (request.MimeType ?? "image/jpeg").Trim().ToLowerInvariant();
                if (!MimesAceitos.Contains(mime))
                {
                    return BadRequest(new { message = "Formato não suportado. Envie JPEG, PNG, WEBP ou HEIC." });
                }

                // Observacao is passed through unvalidated and may be null.
                var result = await _assistantService.ParseReceiptImageAsync(userId, base64, mime, request.Observacao);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Failures are logged, and the client sees only a generic Portuguese message.
                _logger.LogError(ex, "[PARSE_RECEIPT] Error processing receipt image");
                return StatusCode(500, new { message = "Erro ao ler o comprovante. Tente novamente." });
            }
        }

        // ---------- helpers do parse-receipt ----------

        /// <summary>
        /// Teto em caracteres Base64.
        /// </summary>
        private const int TetoImagemBytes = 7_000_000;

        /// <summary>
        /// The lookup ignores case through OrdinalIgnoreCase. Besides the formats named in the
        /// error message, it also accepts the aliases image/jpg and image/heif.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> MimesAceitos =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "image/jpeg",
                "image/jpg",
                "image/png",
                "image/webp",
                "image/heic",
                "image/heif",
            };
    }
}
