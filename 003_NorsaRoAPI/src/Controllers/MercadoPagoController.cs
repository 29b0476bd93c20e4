/*
 * Exposes authenticated endpoints that start Mercado Pago checkouts, cancel a recurring
 * subscription and issue admin refunds, persisting state through the EF context. Both checkout
 * actions follow the same path: read the UsuarioId claim, check the enabled flag and client
 * configuration, require a consent version, resolve the active bill and its latest price, record a
 * consent row, upsert a PENDING BillUsuario, build a provider request around a fresh external
 * reference, then store the returned provider id. The external reference is also appended to every
 * return URL. Cancel calls the provider before marking the row canceled, and Refund writes its
 * result to the billing history service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.MercadoPago;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Checkout Mercado Pago (PIX/Boleto one-time + Preapproval recorrente).
/// Esse controller e o caminho usado pelo site quando o user paga via MP.
/// Cancelamento e refund vivem aqui tambem.
/// </summary>
[Route("api/MercadoPago")]
[ApiController]
[Authorize]
public class MercadoPagoController : ControllerBase
{
    private readonly AlvaVanContext _db;
    private readonly IMercadoPagoClient _mp;
    private readonly MercadoPagoOptions _opts;
    private readonly IBillingHistoryService _history;
    private readonly IDiscordNotificationService _discordService;
    private readonly ILogger<MercadoPagoController> _logger;

    public MercadoPagoController(
        AlvaVanContext db,
        IMercadoPagoClient mp,
        IOptions<MercadoPagoOptions> opts,
        IBillingHistoryService history,
        ILogger<MercadoPagoController> logger,
        IDiscordNotificationService discordService)
    {
        _db = db;
        _mp = mp;
        // Value is read once here, so every action on this instance sees the same Enabled,
        // Currency, NotificationUrl and WebReturnBaseUrl settings.
        _opts = opts.Value;
        _history = history;
        _logger = logger;
        _discordService = discordService;
    }

    /// <summary>
    /// Cria uma preferencia unica (PIX/Boleto).Frontend redireciona pra <c>InitPoint</c>.
    /// </summary>
    [HttpPost("preference/{billId:int}")]
    public async Task<ActionResult<CheckoutResultDto>> CreatePreference(
        short billId,
        [FromQuery] string metodo,
        [FromBody] CheckoutRequestDto body)
    {
        // The claim must parse as a short; a missing or non-numeric claim gives 401 before any
        // configuration check runs.
        if (!short.TryParse(User.FindFirst("UsuarioId")?.Value, out short userId)) return Unauthorized();
        // Enabled is checked before IsConfigured, so a disabled integration reports the activation
        // message even when credentials are present.
        if (!_opts.Enabled) return StatusCode(503, new { message = "O pagamento via Mercado Pago esta em ativacao. Use Google Play ou App Store por enquanto." });
        if (!_mp.IsConfigured) return StatusCode(503, new { message = "Mercado Pago nao esta configurado" });

        // A null metodo becomes empty and is rejected; the comparison is case-insensitive, so
        // "PIX" is accepted and stored as "pix".
        var metodoLower = (metodo ?? "").ToLowerInvariant();
        if (metodoLower != "pix" && metodoLower != "boleto")
            return BadRequest(new { message = "metodo deve ser 'pix' ou 'boleto'" });

        // The null-conditional also rejects a missing body, which is what makes the later
        // body.ConsentVersao access safe.
        if (string.IsNullOrWhiteSpace(body?.ConsentVersao))
            return BadRequest(new { message = "Consentimento de LGPD obrigatorio (ConsentVersao)" });

        // A null bill means it is missing or inactive; a found bill can still come back with valor
        // 0 when it has no active price row.
        var (bill, valor, planName) = await ResolveBillAsync(billId);
        if (bill == null) return NotFound(new { message = "Plano nao encontrado ou inativo" });

        var usuario = await _db.Usuarios.FindAsync(userId);
        if (usuario == null) return Unauthorized();

        // The consent row is saved on its own before anything else, so it persists even if the
        // provider call below throws.
        await RecordConsentAsync(userId, "MP_CHECKOUT", body.ConsentVersao, $"/MercadoPago/preference/{billId}?metodo={metodoLower}");

        // Reuses any existing row for this user and bill, overwriting its provider and method and
        // resetting it to PENDING.
        var sub = await GetOrCreatePendingSubscription(userId, bill.BillId, valor, "MERCADO_PAGO", metodoLower);

        var excludedMethods = new List<MpExcluded>
        {
            new() { Id = "credit_card" },
            new() { Id = "debit_card" }
        };
        // Card types are always excluded; pix also excludes ticket and boleto also excludes
        // bank_transfer, so exactly one of those two types is left in the request.
        excludedMethods.Add(metodoLower == "pix" ? new MpExcluded { Id = "ticket" } : new MpExcluded { Id = "bank_transfer" });

        // For user 7 and bill 3 this gives "U7_B3_" plus 32 hex digits (format N drops the
        // hyphens); a new Guid per call keeps each attempt distinct.
        var externalRef = $"U{userId}_B{bill.BillId}_{Guid.NewGuid():N}";

        // The configured base wins and has its trailing slash trimmed; otherwise the
        // client-supplied base is used as given, and only then GuessBackUrlBase.
        var backUrlBase = !string.IsNullOrWhiteSpace(_opts.WebReturnBaseUrl)
            ? _opts.WebReturnBaseUrl!.TrimEnd('/')
            : (body?.BackUrlBase ?? GuessBackUrlBase());

        // Rejection returns 503 after the consent and pending subscription have already been
        // saved.
        if (!IsAcceptableForMp(backUrlBase))
        {
            _logger.LogError("MP back_url base inválido (HTTP/localhost/IP privado): {Base}. Configure MercadoPago:WebReturnBaseUrl.", backUrlBase);
            return StatusCode(503, new { message = "back_url base inválido para MP — configure MercadoPago:WebReturnBaseUrl com HTTPS público" });
        }

        var req = new MpPreferenceRequest
        {
            Items = new List<MpItem>
            {
                new()
                {
                    // For bill 3 the item id is "plan_3".
                    Id = $"plan_{bill.BillId}",
                    Title = planName,
                    Description = "NorsaRo — " + planName,
                    Quantity = 1,
                    UnitPrice = valor,
                    CurrencyId = _opts.Currency
                }
            },
            Payer = new MpPayer { Email = usuario.UsuarioEmail, Name = usuario.UsuarioNome },
            BackUrls = new MpBackUrls
            {
                Success = backUrlBase + "/Premium/Success?ref=" + externalRef,
                Pending = backUrlBase + "/Premium/Pending?ref=" + externalRef,
                Failure = backUrlBase + "/Premium/Failure?ref=" + externalRef
            },
            ExternalReference = externalRef,
            NotificationUrl = string.IsNullOrWhiteSpace(_opts.NotificationUrl) ? null : _opts.NotificationUrl,
            PaymentMethods = new MpPaymentMethods
            {
                ExcludedPaymentTypes = excludedMethods,
                Installments = 1
            },
            Metadata = new Dictionary<string, string>
            {
                ["usuario_id"] = userId.ToString(),
                ["bill_id"] = bill.BillId.ToString(),
                ["metodo"] = metodoLower
            }
        };

        // The key is derived from the per-call external reference, so separate checkout requests
        // never share an idempotency key.
        var idemKey = "pref-" + externalRef;
        var resp = await _mp.CreatePreferenceAsync(req, idemKey);

        // Only the preference id is stored; the row stays PENDING. This save also commits the
        // field changes GetOrCreatePendingSubscription made to an existing row.
        sub.ProviderPreferenceId = resp.Id;
        sub.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        // The sandbox link is used only in sandbox mode and only when it is non-empty; otherwise
        // the production InitPoint is returned.
        var initPoint = _mp.IsSandbox && !string.IsNullOrWhiteSpace(resp.SandboxInitPoint)
            ? resp.SandboxInitPoint!
            : resp.InitPoint!;

        _logger.LogInformation("MP preference criada: user={UserId} bill={BillId} metodo={Metodo} prefId={PrefId}",
            userId, bill.BillId, metodoLower, resp.Id);

        return Ok(new CheckoutResultDto
        {
            InitPoint = initPoint,
            ProviderRef = resp.Id,
            ExternalReference = externalRef
        });
    }

    /// <summary>
    /// Cria uma assinatura recorrente (preapproval).
    /// O user paga com cartao e a cobranca acontece a cada N meses automaticamente.
    /// </summary>
    [HttpPost("preapproval/{billId:int}")]
    public async Task<ActionResult<CheckoutResultDto>> CreatePreapproval(
        short billId,
        [FromBody] CheckoutRequestDto body)
    {
        if (!short.TryParse(User.FindFirst("UsuarioId")?.Value, out short userId)) return Unauthorized();
        if (!_opts.Enabled) return StatusCode(503, new { message = "O pagamento via Mercado Pago esta em ativacao. Use Google Play ou App Store por enquanto." });
        if (!_mp.IsConfigured) return StatusCode(503, new { message = "Mercado Pago nao esta configurado" });

        if (string.IsNullOrWhiteSpace(body?.ConsentVersao))
            return BadRequest(new { message = "Consentimento de LGPD obrigatorio (ConsentVersao)" });

        var (bill, valor, planName) = await ResolveBillAsync(billId);
        if (bill == null) return NotFound(new { message = "Plano nao encontrado ou inativo" });

        var usuario = await _db.Usuarios.FindAsync(userId);
        if (usuario == null) return Unauthorized();

        await RecordConsentAsync(userId, "MP_CHECKOUT", body.ConsentVersao, $"/MercadoPago/preapproval/{billId}");

        // Passing "credit_card" as the method is what makes a newly created row start with
        // AutoRenew true.
        var sub = await GetOrCreatePendingSubscription(userId, bill.BillId, valor, "MERCADO_PAGO", "credit_card");
        var externalRef = $"U{userId}_B{bill.BillId}_{Guid.NewGuid():N}";

        // Resolve back_url pra mesma logica do CreatePreference (explicit setting wins, fallback pra Referer/env).
        var preapprovalBackUrl = !string.IsNullOrWhiteSpace(_opts.WebReturnBaseUrl)
            ? _opts.WebReturnBaseUrl!.TrimEnd('/')
            : (body?.BackUrlBase ?? GuessBackUrlBase());

        // Same rule and 503 response as in CreatePreference, and likewise after consent and the
        // pending row are saved.
        if (!IsAcceptableForMp(preapprovalBackUrl))
        {
            _logger.LogError("MP back_url base inválido (HTTP/localhost/IP privado): {Base}. Configure MercadoPago:WebReturnBaseUrl.", preapprovalBackUrl);
            return StatusCode(503, new { message = "back_url base inválido para MP — configure MercadoPago:WebReturnBaseUrl com HTTPS público" });
        }

        // A PeriodMonths of 0 or less falls back to 1; a 12-month plan becomes one charge every 12
        // months.
        var freq = bill.PeriodMonths > 0 ? bill.PeriodMonths : 1;

        // Recurring billing starts five minutes after now (UTC), with the preapproval created in
        // "pending" status.
        var req = new MpPreapprovalRequest
        {
            Reason = "NorsaRo — " + planName,
            ExternalReference = externalRef,
            PayerEmail = usuario.UsuarioEmail!,
            BackUrl = preapprovalBackUrl + "/Premium/Success?ref=" + externalRef,
            AutoRecurring = new MpAutoRecurring
            {
                Frequency = freq,
                FrequencyType = "months",
                TransactionAmount = valor,
                CurrencyId = _opts.Currency,
                StartDate = DateTime.UtcNow.AddMinutes(5)
            },
            Status = "pending"
        };

        // The "preapproval-" prefix keeps these keys apart from the "pref-" keys of one-time
        // preferences.
        var idemKey = "preapproval-" + externalRef;
        var resp = await _mp.CreatePreapprovalAsync(req, idemKey);

        // This id is what Cancel later sends to CancelPreapprovalAsync.
        sub.ProviderSubscriptionId = resp.Id;
        sub.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        _logger.LogInformation("MP preapproval criada: user={UserId} bill={BillId} subId={SubId}",
            userId, bill.BillId, resp.Id);

        // Unlike CreatePreference there is no sandbox variant; the provider's InitPoint is
        // returned directly.
        return Ok(new CheckoutResultDto
        {
            InitPoint = resp.InitPoint!,
            ProviderRef = resp.Id,
            ExternalReference = externalRef
        });
    }

    /// <summary>Cancela uma assinatura recorrente MP de um user.</summary>
    [HttpPost("cancel/{billId:int}")]
    public async Task<IActionResult> Cancel(short billId, [FromQuery] string? motivo)
    {
        // Cancel does not check Enabled or IsConfigured, only the caller's claim.
        if (!short.TryParse(User.FindFirst("UsuarioId")?.Value, out short userId)) return Unauthorized();

        // Bill and Usuario are loaded so the notification below has a plan name and the user's
        // contact data.
        var sub = await _db.BillUsuarios
            .Include(b => b.Bill)
            .Include(b => b.Usuario)
            .FirstOrDefaultAsync(b => b.UsuarioId == userId && b.BillId == billId);

        if (sub == null) return NotFound();
        // Rows from any other provider get a 400 that names the provider.
        if (sub.Provider != "MERCADO_PAGO") return BadRequest(new { message = $"Essa assinatura e de {sub.Provider}, cancele pela loja correspondente." });

        // One-time pix/boleto rows have no subscription id and are only marked locally; if the
        // provider call throws, none of the local changes below are saved.
        if (!string.IsNullOrWhiteSpace(sub.ProviderSubscriptionId))
            await _mp.CancelPreapprovalAsync(sub.ProviderSubscriptionId!);

        // ExpirationDate is left untouched, and the notification reports it as-is.
        sub.AutoRenew = false;
        sub.LifecycleStatus = "CANCELED";
        sub.CanceledAt = DateTime.UtcNow;
        sub.CancelReason = motivo;
        sub.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();

        _logger.LogInformation("MP assinatura cancelada: user={UserId} bill={BillId}", userId, billId);

        // Discord webhook (best-effort).
        if (sub.Usuario != null)
        {
            // A notification failure is logged and swallowed, so the response is still 200 once
            // the database save has succeeded.
            try
            {
                await _discordService.SendPremiumCancelledNotificationAsync(
                    sub.Usuario.UsuarioNome,
                    sub.Usuario.UsuarioEmail,
                    sub.Bill?.BillNombre ?? "Premium",
                    "Mercado Pago",
                    sub.ExpirationDate);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[MP-CANCEL] Discord notify failed for user={UserId} bill={BillId}", userId, billId);
            }
        }

        return Ok(new { cancelled = true });
    }

    /// <summary>Refund total ou parcial de um pagamento MP. Restrito a Admin.</summary>
    [HttpPost("refund/{paymentId}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Refund(string paymentId, [FromQuery] decimal? amount, [FromQuery] string? motivo)
    {
        if (!_opts.Enabled) return StatusCode(503, new { message = "O pagamento via Mercado Pago esta em ativacao. Use Google Play ou App Store por enquanto." });
        if (!_mp.IsConfigured) return StatusCode(503, new { message = "Mercado Pago nao esta configurado" });
        // A new Guid per request means two admin calls for the same payment carry different
        // idempotency keys.
        var idemKey = $"refund-{paymentId}-{Guid.NewGuid():N}";

        var refund = await _mp.RefundPaymentAsync(paymentId, amount, idemKey);
        if (refund == null) return StatusCode(500, new { message = "MP retornou sem corpo no refund" });

        // The refund date falls back to now when the provider returns none; motivo is only logged,
        // never stored.
        await _history.RecordRefundAsync(
            "MERCADO_PAGO",
            paymentId,
            refund.DateCreated ?? DateTime.UtcNow,
            refund.Amount);

        _logger.LogInformation("MP refund processado: paymentId={Pid} amount={Amount} motivo={Motivo}",
            paymentId, refund.Amount, motivo);

        return Ok(new { refundId = refund.Id, amount = refund.Amount, status = refund.Status });
    }

    private async Task<(Bill? bill, decimal valor, string planName)> ResolveBillAsync(short billId)
    {
        // The filtered Include loads only active price rows, and only active bills match.
        var bill = await _db.Bills
            .Include(b => b.BillValores.Where(v => v.BillValorStatus))
            .FirstOrDefaultAsync(b => b.BillId == billId && b.BillStatus);

        // Callers test only bill for null, so the 0 and empty name here are never used.
        if (bill == null) return (null, 0, "");

        // Picks the most recent active price; with active rows of 10 (older) and 12 (newer) the
        // result is 12, and no active rows gives 0.
        var valor = bill.BillValores?.OrderByDescending(v => v.BillValorData).FirstOrDefault()?.BillValorRs ?? 0m;
        return (bill, valor, bill.BillNombre);
    }

    private async Task RecordConsentAsync(short userId, string tipo, string versao, string contexto)
    {
        // The IP can be null when the connection has no remote address; only the first User-Agent
        // value is kept.
        var ip = HttpContext.Connection.RemoteIpAddress?.ToString();
        var ua = Request.Headers.UserAgent.FirstOrDefault();

        _db.UsuarioConsentimentos.Add(new UsuarioConsentimento
        {
            UsuarioId = userId,
            Tipo = tipo,
            Versao = versao,
            AceitoEm = DateTime.UtcNow,
            IP = ip,
            UserAgent = ua,
            Contexto = contexto
        });
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Returns the single row for this user and bill, creating it if absent; an existing row keeps
    /// its AutoRenew, price and description.
    /// </summary>
    private async Task<BillUsuario> GetOrCreatePendingSubscription(short userId, short billId, decimal valor, string provider, string metodo)
    {
        var existing = await _db.BillUsuarios
            .FirstOrDefaultAsync(b => b.UsuarioId == userId && b.BillId == billId);

        if (existing != null)
        {
            existing.Provider = provider;
            existing.MetodoPagamento = metodo;
            existing.LifecycleStatus = "PENDING";
            existing.UpdatedAt = DateTime.UtcNow;
            // These changes are not saved here; the caller's later SaveChangesAsync commits them.
            return existing;
        }

        var novo = new BillUsuario
        {
            UsuarioId = userId,
            BillId = billId,
            BillUsuarioDescricao = "Mercado Pago — " + metodo,
            BillUsuarioValor = valor,
            BillUsuarioStatus = false,
            ExpirationDate = null,
            AutoRenew = metodo == "credit_card",
            Provider = provider,
            MetodoPagamento = metodo,
            LifecycleStatus = "PENDING",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        _db.BillUsuarios.Add(novo);
        // A new row is saved immediately so it is persisted before the provider call.
        await _db.SaveChangesAsync();
        return novo;
    }

    /// <summary>Resolve o back_url base aceito pelo MP. Tenta nessa ordem:
    /// config explicita (MercadoPago:WebReturnBaseUrl) → Referer (mesma origem do site) → Host (env).
    /// MP rejeita HTTP simples, IPs privados e localhost.</summary>
    private string GuessBackUrlBase()
    {
        // Both checkout actions already apply this setting before calling here, so from them this
        // branch is not reached.
        if (!string.IsNullOrWhiteSpace(_opts.WebReturnBaseUrl))
            return _opts.WebReturnBaseUrl!.TrimEnd('/');

        var referer = Request.Headers["Referer"].FirstOrDefault();
        if (!string.IsNullOrEmpty(referer))
        {
            try
            {
                var uri = new Uri(referer);
                var port = uri.IsDefaultPort ? "" : $":{uri.Port}";
                var fromReferer = uri.Scheme + "://" + uri.Host + port;
                if (IsAcceptableForMp(fromReferer)) return fromReferer;
            }
            catch { }
        }

        var req = Request;
        var fromHost = $"{req.Scheme}://{req.Host}";
        // The Host-based base is returned even when it fails the check; only a warning is logged,
        // and the calling action's own check then returns 503.
        if (!IsAcceptableForMp(fromHost))
        {
            _logger.LogWarning("MP back_url fallback nao parece publico HTTPS: '{Url}'. Configure MercadoPago:WebReturnBaseUrl com dominio publico HTTPS.", fromHost);
        }
        return fromHost;
    }

    private static bool IsAcceptableForMp(string url)
    {
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        if (url.Contains("localhost", StringComparison.OrdinalIgnoreCase)) return false;
        if (url.Contains("127.0.0.1")) return false;
        if (url.Contains("10.10.")) return false;
        return true;
    }
}

public class CheckoutRequestDto
{
    /// <summary>
    /// Used only when no WebReturnBaseUrl is configured.
    /// </summary>
    public string? BackUrlBase { get; set; }
    /// <summary>LGPD: versao dos Termos no momento do checkout.</summary>
    public string ConsentVersao { get; set; } = null!;
}

public class CheckoutResultDto
{
    /// <summary>
    /// InitPoint is the URL the frontend redirects to; ProviderRef is the preference id or the
    /// preapproval id, depending on the action.
    /// </summary>
    public string InitPoint { get; set; } = null!;
    public string ProviderRef { get; set; } = null!;
    public string ExternalReference { get; set; } = null!;
}
