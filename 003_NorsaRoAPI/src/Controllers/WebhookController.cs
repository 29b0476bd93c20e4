/*
 * Receives purchase and subscription events from Google Play (Pub/Sub push), the App Store and
 * Mercado Pago, checks each request by the means its source offers, and turns the event into
 * changes on the matching BillUsuario row plus entries in the billing history. The Google Play and
 * App Store V2 handlers run in one order: authenticate, decode, find the subscription, change
 * status, expiration and price, call SaveChangesAsync, then record payments or refunds and send
 * Discord or email notices. Those later steps sit in their own try blocks, so their failures never
 * undo state already saved. Mercado Pago events are logged in WebhooksRecebidos for idempotency,
 * and each handler re-reads the resource through the MP client instead of acting on the posted
 * body. All handlers share one AlvaVanContext, so every SaveChangesAsync also flushes any tracked
 * change a helper made before it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.IdentityModel.Tokens.Jwt;
using Google.Apis.Auth;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Routes resolve to api/Webhook/&lt;action&gt;. Each action is AllowAnonymous because the callers
/// are external platforms, so authentication happens inside each action: an OIDC bearer token for
/// Google, a JWKS or x5c-certificate check of a signed JWT for Apple, and the x-signature header
/// for Mercado Pago.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public class WebhookController : ControllerBase
{
    /// <summary>
    /// The one unit of work for the request. The handlers and their private helpers change tracked
    /// entities on it and persist them with SaveChangesAsync.
    /// </summary>
    private readonly AlvaVanContext _context;
    private readonly ILogger<WebhookController> _logger;
    private readonly IConfiguration _configuration;
    private readonly IEmailService _emailService;
    private readonly IDiscordNotificationService _discordService;
    private readonly IBillingHistoryService _billingHistory;
    /// <summary>
    /// Optional, and null when the Mercado Pago client is not registered. MercadoPagoNotification
    /// returns 503 in that case before any helper dereferences it.
    /// </summary>
    private readonly Services.MercadoPago.IMercadoPagoClient? _mpClient;
    /// <summary>
    /// Optional x-signature validator. Like the client, a null value makes the Mercado Pago
    /// endpoint answer 503 straight away.
    /// </summary>
    private readonly Services.MercadoPago.IMercadoPagoSignatureValidator? _mpSigValidator;
    /// <summary>
    /// Unwrapped options. When null, ValidateMpValueAsync falls back to a 1.0% allowed price
    /// deviation.
    /// </summary>
    private readonly Services.MercadoPago.MercadoPagoOptions? _mpOpts;
    /// <summary>
    /// Optional audit sink. Every use is null-checked and wrapped in try/catch, so an audit failure
    /// can never change a handler's result.
    /// </summary>
    private readonly IAppAuditLogger? _audit;
    /// <summary>
    /// Required. It is called for double-charge reminders when a SUPERSEDED subscription renews,
    /// and after a Mercado Pago activation to detect a clash with store subscriptions.
    /// </summary>
    private readonly Services.Billing.IBillingConflictDetector _conflictDetector;
    /// <summary>
    /// Optional. When null, approved desktop payments (DESK_ references) are only logged and no
    /// sale is concluded.
    /// </summary>
    private readonly Services.Desktop.IDesktopSalesService? _desktopSales;

    /// <summary>
    /// The Mercado Pago, audit and desktop dependencies default to null, so the controller can
    /// still be constructed when those services are absent from DI. Each one is null-checked where
    /// it is used.
    /// </summary>
    public WebhookController(AlvaVanContext context, ILogger<WebhookController> logger, IConfiguration configuration, IEmailService emailService, IDiscordNotificationService discordService, IBillingHistoryService billingHistory, Services.Billing.IBillingConflictDetector conflictDetector, Services.MercadoPago.IMercadoPagoClient? mpClient = null, Services.MercadoPago.IMercadoPagoSignatureValidator? mpSigValidator = null, Microsoft.Extensions.Options.IOptions<Services.MercadoPago.MercadoPagoOptions>? mpOpts = null, IAppAuditLogger? audit = null, Services.Desktop.IDesktopSalesService? desktopSales = null)
    {
        _context = context;
        _logger = logger;
        _configuration = configuration;
        _emailService = emailService;
        _discordService = discordService;
        _billingHistory = billingHistory;
        _desktopSales = desktopSales;
        _conflictDetector = conflictDetector;
        _mpClient = mpClient;
        _mpSigValidator = mpSigValidator;
        // IOptions is read once here. A missing options object leaves _mpOpts null, not a default
        // instance.
        _mpOpts = mpOpts?.Value;
        _audit = audit;
    }

    /// <summary>
    /// Pub/Sub push endpoint for Real-Time Developer Notifications. It reads the raw body itself
    /// because the envelope (message.data in base64) must be decoded before the inner
    /// DeveloperNotification can be parsed.
    /// </summary>
    [HttpPost("GooglePlay")]
    [AllowAnonymous]
    public async Task<IActionResult> GooglePlayNotification()
    {
        // Everything below shares one catch. Its status code decides whether Pub/Sub redelivers,
        // so the only non-2xx results are the explicit 400/401 returns and transient database
        // failures.
        try
        {
            // Validar token OIDC do Google Pub/Sub (push subscription envia Authorization: Bearer <JWT>)
            // Quando RequireOidc=true, exige token valido; sem header a requisicao e rejeitada.
            var requireOidc = string.Equals(_configuration["Webhook:Google:RequireOidc"], "true", StringComparison.OrdinalIgnoreCase);
            // When blank, no audience is set on the validation settings, so the token is accepted
            // for any audience as long as its signature and lifetime check out.
            var expectedAudience = _configuration["Webhook:Google:OidcAudience"];
            var expectedServiceAccount = _configuration["Webhook:Google:ExpectedServiceAccount"];
            var authHeader = Request.Headers["Authorization"].FirstOrDefault();

            // The prefix test is case-sensitive, so a header beginning with lowercase "bearer " is
            // handled as if no token were sent and falls to the RequireOidc branches.
            if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer "))
            {
                // Range slice after the seven-character "Bearer " prefix. For "Bearer abc" this
                // yields "abc".
                var token = authHeader["Bearer ".Length..];
                try
                {
                    var validationSettings = new GoogleJsonWebSignature.ValidationSettings();
                    if (!string.IsNullOrWhiteSpace(expectedAudience))
                    {
                        validationSettings.Audience = new[] { expectedAudience };
                    }
                    // Checks the signature and expiry and throws InvalidJwtException on failure,
                    // which is caught below as 401. Any other exception from this call escapes to
                    // the outer catch, where IsTransient decides between 500 and 200.
                    var payload = await GoogleJsonWebSignature.ValidateAsync(token, validationSettings);
                    // The service-account check runs only when ExpectedServiceAccount is
                    // configured. The email comparison ignores case.
                    if (!string.IsNullOrWhiteSpace(expectedServiceAccount) && !string.Equals(payload.Email, expectedServiceAccount, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogWarning("[WEBHOOK] Google Play token de SA inesperada: {Email}", payload.Email);
                        return Unauthorized(new { error = "Unexpected token issuer" });
                    }
                    _logger.LogInformation("[WEBHOOK] Google Play token validated. Email: {Email}", payload.Email);
                }
                catch (InvalidJwtException ex)
                {
                    _logger.LogWarning("[WEBHOOK] Google Play token validation FAILED: {Error}", ex.Message);
                    return Unauthorized(new { error = "Invalid Google Pub/Sub token" });
                }
            }
            else if (requireOidc)
            {
                _logger.LogWarning("[WEBHOOK] Google Play SEM Authorization header e RequireOidc=true → rejeitado (401).");
                return Unauthorized(new { error = "Missing Google Pub/Sub token" });
            }
            else
            {
                _logger.LogWarning("[WEBHOOK] Google Play webhook received WITHOUT Authorization header. (RequireOidc=false)");
            }

            // Reading by hand is needed because the action has no bound parameter. The using
            // disposes the reader, and with it the request stream, after this action.
            using var reader = new StreamReader(Request.Body, System.Text.Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            _logger.LogInformation("[WEBHOOK] Google Play received (body length: {Length})", body.Length);

            // Case-insensitive names match Google's camelCase JSON to the model properties.
            // AllowReadingFromString lets numeric properties arrive as quoted JSON strings.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
            };
            
            // Malformed JSON throws here. The outer catch treats that as non-transient and answers
            // 200, so Pub/Sub stops redelivering a message that could never parse.
            var notification = JsonSerializer.Deserialize<GooglePlayNotification>(body, options);
            
            // A null envelope, message or data all give 400. Pub/Sub treats that as a failed
            // delivery and may retry.
            if (notification?.Message?.Data == null)
            {
                _logger.LogWarning("Notificação Google Play inválida (Message ou Data nulos)");
                return BadRequest("Invalid notification");
            }

            // Decodificar Base64
            var data = Convert.FromBase64String(notification.Message.Data);
            var json = System.Text.Encoding.UTF8.GetString(data);
            
            var devNotification = JsonSerializer.Deserialize<DeveloperNotification>(json, options);
            if (devNotification == null)
            {
                _logger.LogWarning("Dados da notificação inválidos após decodificação (null)");
                return BadRequest("Invalid notification data");
            }
            
            // Only subscription notifications change state. Test notifications are logged with
            // their version, and any other shape gets a warning and still returns 200.
            if (devNotification.SubscriptionNotification != null)
            {
                await ProcessSubscriptionNotification(devNotification.SubscriptionNotification, devNotification.EventTimeMillis);
            }
            else if (devNotification.TestNotification != null)
            {
                _logger.LogInformation("Notificação de teste recebida versão " + devNotification.TestNotification.Version);
            }
            else
            {
                _logger.LogWarning("Tipo de notificação não suportado ou vazio");
            }

            // Retorna 200 OK para confirmar recebimento
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao processar webhook Google Play");
            try
            {
                // Audit errors are swallowed so the response still depends only on the original
                // exception.
                if (_audit != null) await _audit.LogErrorAsync("WEBHOOK", "GOOGLE_PLAY", ex);
            }
            catch { }
            // Transient errors (DB timeout/connection drop) retornam 500 para que
            // Pub/Sub faça retry automaticamente. Demais errors retornam 200 para
            // evitar loops infinitos de DLQ (notificação inválida, etc).
            return IsTransient(ex) ? StatusCode(500, "transient error, will retry") : Ok();
        }
    }

    /// <summary>
    /// Walks the whole InnerException chain, because EF Core wraps provider errors (for example in
    /// DbUpdateException). PostgresException is a subclass of NpgsqlException, so it is tested
    /// first: SQLSTATE filtering then applies to server errors, and only other Npgsql errors, such
    /// as connection failures without a server code, fall to the else-if. Example: a
    /// DbUpdateException wrapping PostgresException 40P01 returns true; one wrapping a
    /// constraint-violation code outside the list skips both branches, the loop reaches a null
    /// inner exception, and the result is false.
    /// </summary>
    private static bool IsTransient(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is TimeoutException) return true;
            if (e is Npgsql.PostgresException pg)
            {
                // A null SqlState becomes an empty string, so it matches none of the codes and the
                // exception is not transient.
                var sqlState = pg.SqlState ?? string.Empty;
                // 08xxx = connection exception class, 57P01 = admin shutdown, 53300 = too_many_connections,
                // 40001/40P01 = serialization failure/deadlock (também transient).
                if (sqlState.StartsWith("08") || sqlState == "57P01" || sqlState == "53300" || sqlState == "40001" || sqlState == "40P01")
                    return true;
            }
            else if (e is Npgsql.NpgsqlException) return true;
        }
        // Reached when no exception in the chain matched, for example JsonException or
        // FormatException. The caller then answers 200 to stop redelivery.
        return false;
    }

    /// <summary>
    /// Runs after Pub/Sub authentication. It finds the BillUsuario by PurchaseToken, applies the
    /// event-specific change, saves, and then, as steps that cannot undo the save, writes billing
    /// history and sends notifications. isFreshPayment (types 1, 2, 4, 7) marks the events treated
    /// as a real charge for history.
    /// </summary>
    private async Task ProcessSubscriptionNotification(SubscriptionNotification notification, long eventTimeMillis)
    {
        var purchaseToken = notification.PurchaseToken;
        var notificationType = notification.NotificationType;

        // RTDN v2: notificationId 4 = SUBSCRIPTION_PURCHASED (compra nova) e 7 = SUBSCRIPTION_RESTARTED.
        // 1 = SUBSCRIPTION_RECOVERED, 2 = SUBSCRIPTION_RENEWED (refresh de janela). Os demais
        // (cancel/expire/onhold/deferred/etc.) sao eventos de transicao de status que nao geram fee.
        var isFreshPayment = notificationType is 1 or 2 or 4 or 7;

        // The full purchase token is written to the log here, while the audit entry below keeps
        // only a prefix.
        _logger.LogInformation("Processando notificação tipo {Type} para token {Token}", notificationType, purchaseToken);

        // Buscar ou criar assinatura
        var subscription = await _context.BillUsuarios
            .Include(bu => bu.Bill)
            .FirstOrDefaultAsync(bu => bu.PurchaseToken == purchaseToken);

        // An unknown token returns without saving, and the caller still answers 200, so Pub/Sub
        // does not redeliver and the event survives only in logs and the audit anomaly. In the
        // audit JSON a token longer than 16 characters is cut to its first 16. A null token fails
        // the lifted length comparison and interpolates as an empty string.
        if (subscription == null)
        {
            _logger.LogWarning("Assinatura não encontrada para token {Token}", purchaseToken);
            // Pode ser uma nova compra que ainda não foi registrada pelo app
            // Ou a notificação chegou antes do registro
            // Registrar como anomalia para auditoria (não há erro técnico, mas token desconhecido)
            try
            {
                if (_audit != null) await _audit.LogAnomalyAsync("WEBHOOK", "GOOGLE_TOKEN_NOT_FOUND", 
                    $"{{\"notificationType\":{notificationType},\"tokenShort\":\"{(purchaseToken?.Length > 16 ? purchaseToken.Substring(0,16) : purchaseToken)}\"}}");
            }
            catch { }
            return;
        }

        // Plan length for expiration math. A missing Bill or a PeriodMonths of 0 or less falls
        // back to 1, since the null-lifted comparison is false. PeriodMonths 12 gives 12; 0 gives
        // 1.
        int GetIapPeriodMonths() => subscription.Bill?.PeriodMonths > 0 ? subscription.Bill.PeriodMonths : 1;

        // Each case sets UpdatedAt except default. An unknown type therefore reaches
        // SaveChangesAsync with no change unless the PENDING_VERIFICATION step below applies.
        switch (notificationType)
        {
            // Expiration restarts from now instead of extending the stored date, so unused time
            // left on the old date is not added.
            case 1: // SUBSCRIPTION_RECOVERED
                _logger.LogInformation("Assinatura recuperada: {Token}", purchaseToken);
                subscription.BillUsuarioStatus = true;
                subscription.ExpirationDate = DateTime.UtcNow.AddMonths(GetIapPeriodMonths());
                subscription.UpdatedAt = DateTime.UtcNow;
                break;

            // Renewal is additive. With a 1-month plan, an expiration 5 days ahead becomes that
            // date plus one month; an expiration already past, or null, becomes now plus one
            // month.
            case 2: // SUBSCRIPTION_RENEWED
                _logger.LogInformation("Assinatura renovada: {Token}", purchaseToken);
                subscription.BillUsuarioStatus = true;
                var renewMonths = GetIapPeriodMonths();
                if (subscription.ExpirationDate.HasValue && subscription.ExpirationDate.Value > DateTime.UtcNow)
                {
                    subscription.ExpirationDate = subscription.ExpirationDate.Value.AddMonths(renewMonths);
                }
                else
                {
                    subscription.ExpirationDate = DateTime.UtcNow.AddMonths(renewMonths);
                }
                subscription.UpdatedAt = DateTime.UtcNow;
                // Assinatura marcada como SUPERSEDED (upgrade) sendo renovada: avisa sobre cobrança dupla.
                if (subscription.LifecycleStatus == "SUPERSEDED")
                {
                    // A reminder failure is only logged. The renewal changes above still reach
                    // SaveChangesAsync.
                    try
                    {
                        await _conflictDetector.SendDoubleChargeReminderAsync(subscription.UsuarioId, subscription);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[WEBHOOK Google] double-charge reminder falhou");
                    }
                }
                break;

            // Cancellation only turns off AutoRenew. BillUsuarioStatus and ExpirationDate stay as
            // they are, so access lasts until the paid period ends and EXPIRED (13) turns it off.
            case 3: // SUBSCRIPTION_CANCELED
                _logger.LogInformation("Assinatura cancelada: {Token}", purchaseToken);
                subscription.AutoRenew = false;
                subscription.UpdatedAt = DateTime.UtcNow;
                // Mantém ativo até expiração, mas sinaliza que não renova
                break;

            // A new purchase sets expiration to now plus the plan length whatever was stored, and
            // turns both status and AutoRenew on.
            case 4: // SUBSCRIPTION_PURCHASED
                _logger.LogInformation("Nova assinatura: {Token}", purchaseToken);
                subscription.BillUsuarioStatus = true;
                subscription.AutoRenew = true;
                subscription.ExpirationDate = DateTime.UtcNow.AddMonths(GetIapPeriodMonths());
                subscription.UpdatedAt = DateTime.UtcNow;
                break;

            // On hold turns access off but keeps ExpirationDate. A later RECOVERED (1) turns it
            // back on and restarts the period from now.
            case 5: // SUBSCRIPTION_ON_HOLD
                _logger.LogInformation("Assinatura em espera: {Token}", purchaseToken);
                subscription.BillUsuarioStatus = false;
                subscription.UpdatedAt = DateTime.UtcNow;
                break;

            // Grace period leaves access and expiration untouched and only stamps UpdatedAt.
            case 6: // SUBSCRIPTION_IN_GRACE_PERIOD
                _logger.LogInformation("Assinatura em período de carência: {Token}", purchaseToken);
                subscription.UpdatedAt = DateTime.UtcNow;
                break;

            // Restart keeps a future expiration and resets it to now plus the plan length only
            // when it is null or already past.
            case 7: // SUBSCRIPTION_RESTARTED
                _logger.LogInformation("Assinatura reiniciada: {Token}", purchaseToken);
                subscription.BillUsuarioStatus = true;
                subscription.AutoRenew = true;
                if (subscription.ExpirationDate == null || subscription.ExpirationDate < DateTime.UtcNow)
                {
                    subscription.ExpirationDate = DateTime.UtcNow.AddMonths(GetIapPeriodMonths());
                }
                subscription.UpdatedAt = DateTime.UtcNow;
                break;

            // The query takes the most recent active BillValor of the plan by BillValorData and
            // treats it as the accepted price. When the plan has no active BillValor,
            // BillUsuarioValor is left unchanged.
            case 8: // SUBSCRIPTION_PRICE_CHANGE_CONFIRMED
                _logger.LogInformation("Price change CONFIRMED (Google): {Token}", purchaseToken);
                // User accepted the new price - update BillValor immutably
                var pendingPriceGoogle = await _context.BillValores
                    .Where(bv => bv.BillId == (int)subscription.BillId && bv.BillValorStatus == true)
                    .OrderByDescending(bv => bv.BillValorData)
                    .FirstOrDefaultAsync();
                // Only BillUsuarioValor changes. The BillValor row itself is read and never
                // modified.
                if (pendingPriceGoogle != null)
                {
                    var previousPriceGoogle = subscription.BillUsuarioValor;
                    subscription.BillUsuarioValor = pendingPriceGoogle.BillValorRs;
                    _logger.LogInformation("Price updated (user accepted): {Old} -> {New} for user {UserId}", 
                        previousPriceGoogle, pendingPriceGoogle.BillValorRs, subscription.UsuarioId);
                }
                subscription.UpdatedAt = DateTime.UtcNow;
                break;

            // Deferral only stamps UpdatedAt; expiration is not moved.
            case 9: // SUBSCRIPTION_DEFERRED
                _logger.LogInformation("Assinatura adiada: {Token}", purchaseToken);
                subscription.UpdatedAt = DateTime.UtcNow;
                break;

            // Paused turns access off and keeps ExpirationDate, matching ON_HOLD.
            case 10: // SUBSCRIPTION_PAUSED
                _logger.LogInformation("Assinatura pausada: {Token}", purchaseToken);
                subscription.BillUsuarioStatus = false;
                subscription.UpdatedAt = DateTime.UtcNow;
                break;

            // A schedule change alters nothing until the pause takes effect, so only UpdatedAt
            // moves.
            case 11: // SUBSCRIPTION_PAUSE_SCHEDULE_CHANGED
                _logger.LogInformation("Agendamento de pausa alterado: {Token}", purchaseToken);
                subscription.UpdatedAt = DateTime.UtcNow;
                break;

            // Revocation turns both access and auto-renew off at once. The refund lookup after the
            // save handles the money side.
            case 12: // SUBSCRIPTION_REVOKED
                _logger.LogInformation("Assinatura revogada: {Token}", purchaseToken);
                subscription.BillUsuarioStatus = false;
                subscription.AutoRenew = false;
                subscription.UpdatedAt = DateTime.UtcNow;
                break;

            // Expiration turns access off but leaves AutoRenew as it was.
            case 13: // SUBSCRIPTION_EXPIRED
                _logger.LogInformation("Assinatura expirada: {Token}", purchaseToken);
                subscription.BillUsuarioStatus = false;
                subscription.UpdatedAt = DateTime.UtcNow;
                break;

            // Unknown types are logged and leave UpdatedAt unchanged.
            default:
                _logger.LogWarning("Tipo de notificação desconhecido: {Type}", notificationType);
                break;
        }

        // Assinatura em PENDING_VERIFICATION que recebe evento de pagamento real passa para ACTIVE.
        var escapouDePreview = subscription.LifecycleStatus == "PENDING_VERIFICATION"
            && notificationType is 1 or 2 or 4 or 7; // RECOVERED/RENEWED/PURCHASED/RESTARTED
        // The pattern "is 1 or 2 or 4 or 7" binds to notificationType before &&, so this is true
        // only for a PENDING_VERIFICATION row receiving one of the four payment events. Every
        // other lifecycle value is left as it is.
        if (escapouDePreview)
        {
            subscription.LifecycleStatus = "ACTIVE";
        }

        // One save covers the switch and the lifecycle change. A database failure here reaches
        // GooglePlayNotification's catch, where IsTransient may return 500 to get a redelivery.
        await _context.SaveChangesAsync();
        _logger.LogInformation("Assinatura atualizada com sucesso: {Token}", purchaseToken);

        // Registra cobrança real no histórico para renovações/novas compras, com ID sintético
        // formado por token, tipo de notificação e horário do evento.
        try
        {
            // History is written only for the four payment types with a non-empty token. The id
            // joins the first 32 characters of the token, the type and the event time. For
            // example, a 100-character token, type 2 and time 1700000000000 give "<first 32
            // chars>_NT2_1700000000000", so a redelivery of the same event builds the same id. The
            // amount is the stored BillUsuarioValor, and the currency is fixed to BRL.
            if (!string.IsNullOrEmpty(purchaseToken) && isFreshPayment)
            {
                var tokenShort = purchaseToken.Length > 32 ? purchaseToken.Substring(0, 32) : purchaseToken;
                var orderId = $"{tokenShort}_NT{notificationType}_{eventTimeMillis}";
                // A missing event time deserializes as 0 and is replaced with the current UTC
                // time.
                var occurredAt = eventTimeMillis > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds(eventTimeMillis).UtcDateTime
                    : DateTime.UtcNow;
                await _billingHistory.RecordPaymentAsync(
                    usuarioId: subscription.UsuarioId,
                    billId: subscription.BillId,
                    provider: "GOOGLE",
                    providerPaymentId: orderId,
                    valorBruto: subscription.BillUsuarioValor,
                    status: "approved",
                    statusDetail: $"google_nt_{notificationType}",
                    moeda: "BRL",
                    metodoPagamento: "iap_google",
                    pagoEm: occurredAt);
            }
            else if (!string.IsNullOrEmpty(purchaseToken) && notificationType == 12)
            {
                // REVOKED: registra refund no histórico
                var tokenShort = purchaseToken.Length > 32 ? purchaseToken.Substring(0, 32) : purchaseToken;
                // Finds the latest approved GOOGLE payment whose id begins with the same
                // 32-character token prefix. This matches ids built in the branch above because
                // they start with tokenShort; a token shorter than 32 characters matches on the
                // whole token.
                var original = await _context.BillPagamentos
                    .Where(p => p.Provider == "GOOGLE"
                             && p.ProviderPaymentId.StartsWith(tokenShort)
                             && p.Status == "approved")
                    .OrderByDescending(p => p.PagoEm)
                    .FirstOrDefaultAsync();
                // With no approved payment on record for this token, no refund entry is written,
                // although the subscription was still revoked above.
                if (original != null)
                {
                    await _billingHistory.RecordRefundAsync(
                        provider: "GOOGLE",
                        providerPaymentId: original.ProviderPaymentId,
                        DateTime.UtcNow);
                }
            }
        }
        catch (Exception histEx)
        {
            // Logged only. The subscription change is already saved and the caller still answers
            // 200.
            _logger.LogError(histEx, "[WEBHOOK] Google: falha ao registrar BillPagamento (nao bloqueia handler)");
        }

        // Notifica Discord para cancelamento, expiração e revogação
        if (notificationType == 3 || notificationType == 12 || notificationType == 13)
        {
            // FindAsync may return entities the context already tracks. Both lookups run only for
            // types 3, 12 and 13, and a missing user skips every notice.
            try
            {
                var cUser = await _context.Usuarios.FindAsync(subscription.UsuarioId);
                var cBill = await _context.Bills.FindAsync(subscription.BillId);
                if (cUser != null)
                {
                    // Maps the three allowed types to the Portuguese label shown in the Discord
                    // message.
                    var typeStr = notificationType switch { 3 => "Cancelado", 12 => "Revogado", 13 => "Expirado", _ => "Desconhecido" };
                    await _discordService.SendPremiumCancelledNotificationAsync(cUser.UsuarioNome, cUser.UsuarioEmail, cBill?.BillNombre ?? "Premium", $"Google Play ({typeStr})", subscription.ExpirationDate);
                    // Notifica o USUÁRIO apenas em cancelamento (3) — Expired/Revoked são estados finais,
                    // não faz sentido mandar email de "você cancelou" quando o usuário não fez nada.
                    if (notificationType == 3)
                    {
                        // Only type 3 emails the user; revocation and expiration reach Discord
                        // alone.
                        await _emailService.SendUserPremiumCancelledAsync(cUser.UsuarioEmail, cUser.UsuarioNome, cBill?.BillNombre ?? "Premium", subscription.ExpirationDate);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send cancellation notification via webhook");
            }
        }

        // Notifica admin quando nova assinatura é confirmada
        if (notificationType == 4)
        {
            // The admin notice for a new purchase goes out after the save and history steps. Its
            // failure is logged and changes nothing.
            try
            {
                var nUser = await _context.Usuarios.FindAsync(subscription.UsuarioId);
                var nBill = await _context.Bills.FindAsync(subscription.BillId);
                if (nUser != null)
                    await _discordService.SendNewPremiumNotificationAsync(nUser.UsuarioNome, nUser.UsuarioEmail, nBill?.BillNombre ?? "Premium", "Google Play (Webhook)");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send admin premium notification via webhook");
            }
        }
    }

    // ===== Apple Server-to-Server =====

    [HttpPost("Apple")]
    [AllowAnonymous]
    public async Task<IActionResult> AppleNotification([FromBody] AppleNotificationPayload model)
    {
        // Validates the posted JWT against Apple's JWKS and logs any events claim. No subscription
        // or history data is changed, so any request that passes returns 200 without side effects.
        try
        {
            if (string.IsNullOrWhiteSpace(model?.Payload))
            {
                _logger.LogWarning("Webhook Apple recebido sem payload.");
                return BadRequest();
            }

            // Validate JWT signature from Apple
            // Apple signs the payload with their private key. We validate using Apple's public JWKS.
            var handler = new JwtSecurityTokenHandler();

            // CanReadToken checks only that the string is a well-formed JWT; the signature is
            // checked later in ValidateToken.
            if (!handler.CanReadToken(model.Payload))
            {
                _logger.LogWarning("Webhook Apple: Payload não é um JWT válido.");
                return BadRequest();
            }

            // Fetch Apple's JWKS (public keys) for signature validation
            try
            {
                // The key set is downloaded on every request. A failure of this HTTP call is not a
                // SecurityTokenValidationException, so it reaches the outer catch and returns 500.
                var jwksUrl = "https://appleid.apple.com/auth/keys";
                using var httpClient = new System.Net.Http.HttpClient();
                var jwksJson = await httpClient.GetStringAsync(jwksUrl);
                var jwks = new Microsoft.IdentityModel.Tokens.JsonWebKeySet(jwksJson);

                // Issuer, audience and signing key are all enforced; only lifetime is skipped.
                var validationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidIssuer = "https://appleid.apple.com",
                    ValidateAudience = true,
                    ValidAudience = "YOUR_APPLE_BUNDLE_ID",
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKeys = jwks.Keys,
                    ValidateLifetime = false // Apple JWTs may not have strict expiry for notifications
                };

                // Exceptions derived from SecurityTokenValidationException become the 401 below.
                // Any other exception from this call goes to the outer catch and becomes 500.
                var claimsPrincipal = handler.ValidateToken(model.Payload, validationParameters, out var validatedToken);
                _logger.LogInformation("[WEBHOOK] Apple JWT validated successfully. Issuer: {Issuer}", validatedToken.Issuer);

                // Check if there's an event claim (informational)
                var eventClaim = claimsPrincipal.Claims.FirstOrDefault(c => c.Type == "events");
                if (eventClaim != null)
                {
                    _logger.LogInformation("[WEBHOOK] Apple Event: {Event}", eventClaim.Value);
                }
            }
            catch (Microsoft.IdentityModel.Tokens.SecurityTokenValidationException ex)
            {
                _logger.LogWarning("[WEBHOOK] Apple JWT signature validation FAILED: {Error}", ex.Message);
                return Unauthorized(new { error = "Invalid Apple JWT signature" });
            }

            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao processar webhook Apple");
            try
            {
                if (_audit != null) await _audit.LogErrorAsync("WEBHOOK", "APPLE", ex);
            }
            catch { }
            // Any unexpected error, including a failed key download, gives 500 after a best-effort
            // audit entry.
            return StatusCode(500);
        }
    }
    /// <summary>
    /// Endpoint for Apple App Store Server Notifications V2.
    /// Receives signed JWS payloads when subscription status changes.
    /// </summary>
    [HttpPost("AppleSubscription")]
    [AllowAnonymous]
    public async Task<IActionResult> AppleSubscriptionNotification([FromBody] AppleSubscriptionPayload model)
    {
        // The signedPayload is a JWS whose x5c header carries the signing chain. The order is:
        // parse without checking, build and pin the chain, verify the signature with the leaf key,
        // then decode the nested transaction and renewal JWS and update the BillUsuario found by
        // original transaction id. Every rejection before the signature check is 400 or 401. Once
        // verified, a missing id or unknown subscription still answers 200.
        try
        {
            if (string.IsNullOrWhiteSpace(model?.SignedPayload))
            {
                _logger.LogWarning("[WEBHOOK] Apple Subscription: empty signedPayload");
                return BadRequest();
            }

            // Read the header to get the x5c certificate chain
            var handlerJwt = new JwtSecurityTokenHandler();
            // A string that is not a readable JWT is rejected before any certificate work.
            if (!handlerJwt.CanReadToken(model.SignedPayload))
            {
                _logger.LogWarning("[WEBHOOK] Apple Subscription: signedPayload is not a valid JWT");
                return BadRequest();
            }

            // ReadJwtToken parses without checking the signature. The header is used only to get
            // the certificates that the signature is checked against below.
            var jwt = handlerJwt.ReadJwtToken(model.SignedPayload);

            // Apple sends the public key chain (x5c) in the JWT header
            if (!jwt.Header.TryGetValue("x5c", out var x5cObj) || x5cObj == null)
            {
                _logger.LogWarning("[WEBHOOK] Apple Subscription: no x5c certificates in JWT header");
                return BadRequest();
            }

            // Serialize/deserialize to get the array
            var x5cJson = JsonSerializer.Serialize(x5cObj);
            // The round trip through JSON turns the header value, whatever object type the handler
            // parsed it into, into a string array. A non-array value throws here and ends in the
            // outer catch with 500.
            var x5cArray = JsonSerializer.Deserialize<string[]>(x5cJson);
            // An empty array means there is no leaf certificate to take the key from, so the
            // request is rejected.
            if (x5cArray == null || x5cArray.Length == 0)
            {
                _logger.LogWarning("[WEBHOOK] Apple Subscription: empty x5c array");
                return BadRequest();
            }

            // Build certificate chain
            System.Security.Cryptography.X509Certificates.X509Certificate2[] x5CCerts;
            try
            {
                // Each x5c entry is a base64 DER certificate. Index 0 is the signing leaf and the
                // rest are the intermediates and root that follow it.
                x5CCerts = x5cArray.Select(c => System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(Convert.FromBase64String(c))).ToArray();
            }
            catch (Exception certEx)
            {
                _logger.LogWarning("[WEBHOOK] Apple Subscription: invalid x5c certificate data: {Error}", certEx.Message);
                return BadRequest(new { error = "Invalid x5c certificate data" });
            }

            // SECURITY: Validate the certificate chain to ensure the signing certificate
            // chains up to Apple's root CA. Without this, anyone could forge JWS payloads
            // using a self-signed certificate.
            var pinnedRootThumbprint = _configuration["Webhook:Apple:RootCaThumbprint"];
            // The chain object is disposed at the end of this block. Signature checking and all
            // subscription handling run inside it because they use the chain's result.
            using (var certChain = new System.Security.Cryptography.X509Certificates.X509Chain())
            {
                // Revocation is not checked, so building the chain needs no network call for CRL
                // or OCSP.
                certChain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck; // Apple V2 doesn't use OCSP
                // With a pinned root thumbprint the root may be outside the system store (the pin
                // identifies it); without a pin the chain must end in a root the system trusts.
                if (!string.IsNullOrWhiteSpace(pinnedRootThumbprint))
                {
                    // With a pin set, an unknown root no longer fails the build and the thumbprint
                    // test below takes over. Without a pin, the chain must end in a root from the
                    // system store.
                    certChain.ChainPolicy.VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.AllowUnknownCertificateAuthority;
                }

                // Add intermediate certificates to the chain policy
                foreach (var intermediateCert in x5CCerts.Skip(1))
                    certChain.ChainPolicy.ExtraStore.Add(intermediateCert);

                // Builds from the leaf, using the other x5c certificates as candidates. A false
                // result carries the reasons in ChainStatus.
                var chainValid = certChain.Build(x5CCerts[0]);
                if (!chainValid)
                {
                    // All chain status messages are joined into one log line for diagnosis.
                    var chainErrors = string.Join(", ", certChain.ChainStatus.Select(s => s.StatusInformation));
                    _logger.LogWarning("[WEBHOOK] Apple Subscription: certificate chain validation failed: {Errors}", chainErrors);
                    return Unauthorized(new { error = "Invalid certificate chain" });
                }

                // SECURITY: Verify the root CA is Apple's Root CA (issuer name, and the pinned
                // thumbprint when one is configured).
                var rootCert = certChain.ChainElements[^1].Certificate;
                // For a self-signed root the issuer is its own subject. The substring test ignores
                // case and runs whether or not a pin is set.
                var rootIssuer = rootCert.Issuer;
                if (!rootIssuer.Contains("Apple Root CA", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("[WEBHOOK] Apple Subscription: root cert is NOT Apple Root CA. Issuer: {Issuer}", rootIssuer);
                    return Unauthorized(new { error = "Certificate not issued by Apple" });
                }
                // Windows-style thumbprints are hex strings, so the pin is compared ignoring case.
                // With no pin configured, only the issuer-name test above applies.
                if (!string.IsNullOrWhiteSpace(pinnedRootThumbprint)
                    && !string.Equals(rootCert.Thumbprint, pinnedRootThumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("[WEBHOOK] Apple Subscription: root cert thumbprint does not match the pinned Apple Root CA");
                    return Unauthorized(new { error = "Certificate not issued by Apple" });
                }

                // Extract the ECDSA public key from Apple's signing certificate (first in x5c)
                using var ecdsaKey = System.Security.Cryptography.X509Certificates.ECDsaCertificateExtensions.GetECDsaPublicKey(x5CCerts[0]);

                // Validate the signature using the ECDSA public key from Apple's certificate
                var key = ecdsaKey != null
                    ? (Microsoft.IdentityModel.Tokens.SecurityKey)new Microsoft.IdentityModel.Tokens.ECDsaSecurityKey(ecdsaKey)
                    : (Microsoft.IdentityModel.Tokens.SecurityKey)new Microsoft.IdentityModel.Tokens.X509SecurityKey(x5CCerts[0]);

                // Configure crypto provider workaround for ECDSA
                if (ecdsaKey != null)
                {
                    ((Microsoft.IdentityModel.Tokens.SecurityKey)key).CryptoProviderFactory = new Microsoft.IdentityModel.Tokens.CryptoProviderFactory { CacheSignatureProviders = false };
                }

                // Issuer and audience checks are off; the signature against the leaf key is what
                // counts, since the chain checks above tie that key to the Apple root. Lifetime is
                // off because the payload carries its own timestamps.
                var tokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = key,
                    ValidateLifetime = false // Apple sends timestamps in the JWT itself
                };

                try
                {
                    // Throws on a bad signature. The validated token is discarded and the already
                    // parsed jwt is used from here on.
                    handlerJwt.ValidateToken(model.SignedPayload, tokenValidationParameters, out var validatedToken);
                }
                catch (Microsoft.IdentityModel.Tokens.SecurityTokenValidationException sigEx)
                {
                    // A rejected signature is logged, recorded as an audit anomaly when auditing
                    // is present, and answered with 401.
                    _logger.LogWarning("[WEBHOOK] Apple Subscription JWT validation FAILED: {Error}", sigEx.Message);
                    if (_audit != null)
                    {
                        try { await _audit.LogAnomalyAsync("WEBHOOK", "APPLE_V2_SIGNATURE_REJECTED", System.Text.Json.JsonSerializer.Serialize(new { error = sigEx.Message })); }
                        catch { }
                    }
                    return Unauthorized(new { error = "Invalid Apple JWT signature" });
                }

                // If we get here, signature is valid
                var payloadJson = jwt.Payload.SerializeToJson();

                // Case-insensitive matching maps Apple's camelCase claims onto the model
                // properties.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                var notification = JsonSerializer.Deserialize<AppleV2Notification>(payloadJson, options);
                // A payload that deserializes to null is answered with 400.
                if (notification == null)
                {
                    _logger.LogWarning("[WEBHOOK] Apple Subscription: could not deserialize notification payload");
                    return BadRequest();
                }

                _logger.LogInformation("[WEBHOOK] Apple Subscription: type={Type}, subtype={Subtype}",
                    notification.NotificationType, notification.Subtype);

                // Decode the signedTransactionInfo to get the original transaction ID
                string? originalTransactionId = null;
                // These stay null when the matching nested JWS is absent. Each null later gets a
                // default: now for the dates, BillUsuarioValor for the amount, BRL for the
                // currency, false for auto-renew.
                string? transactionId = null;
                string? productId = null;
                long? expiresDate = null;
                long? purchaseDate = null;
                long? newPriceMilli = null;
                string? currency = null;
                bool? renewStatus = null;

                // The nested signedTransactionInfo is only parsed, not checked separately. It sits
                // inside the outer payload whose signature was verified above.
                if (!string.IsNullOrEmpty(notification.Data?.SignedTransactionInfo))
                {
                    var txJwt = handlerJwt.ReadJwtToken(notification.Data.SignedTransactionInfo);
                    var txPayload = txJwt.Payload.SerializeToJson();
                    var txInfo = JsonSerializer.Deserialize<AppleTransactionInfo>(txPayload, options);

                    originalTransactionId = txInfo?.OriginalTransactionId;
                    transactionId = txInfo?.TransactionId;
                    productId = txInfo?.ProductId;
                    expiresDate = txInfo?.ExpiresDate;
                    purchaseDate = txInfo?.PurchaseDate;
                    newPriceMilli = txInfo?.Price;
                    currency = txInfo?.Currency;
                }

                // Decode the signedRenewalInfo for auto-renew status
                if (!string.IsNullOrEmpty(notification.Data?.SignedRenewalInfo))
                {
                    var renewJwt = handlerJwt.ReadJwtToken(notification.Data.SignedRenewalInfo);
                    var renewPayload = renewJwt.Payload.SerializeToJson();
                    var renewInfo = JsonSerializer.Deserialize<AppleRenewalInfo>(renewPayload, options);
                    // renewStatus is true only when autoRenewStatus equals 1. A present renewal
                    // JWS with any other value, or one that deserializes to null, gives false. It
                    // stays null only when SignedRenewalInfo is absent.
                    renewStatus = renewInfo?.AutoRenewStatus == 1;
                }

                _logger.LogInformation("[WEBHOOK] Apple Subscription: originalTransactionId={TxId}, productId={ProductId}, autoRenew={AutoRenew}",
                    originalTransactionId, productId, renewStatus);

                // Without an original transaction id no row can be matched. The answer is still
                // 200, so the event ends here.
                if (string.IsNullOrEmpty(originalTransactionId))
                {
                    _logger.LogWarning("[WEBHOOK] Apple Subscription: no originalTransactionId — cannot match subscription");
                    return Ok();
                }

                // Find the matching BillUsuario by OrderId = originalTransactionId
                var subscription = await _context.BillUsuarios
                    .Include(bu => bu.Bill)
                    .FirstOrDefaultAsync(bu => bu.OrderId == originalTransactionId);

                // The row is looked up first by OrderId, then by PurchaseToken, both compared with
                // the original transaction id.
                if (subscription == null)
                {
                    // Try matching by PurchaseToken as fallback
                    subscription = await _context.BillUsuarios
                        .Include(bu => bu.Bill)
                        .FirstOrDefaultAsync(bu => bu.PurchaseToken == originalTransactionId);
                }

                // An unknown subscription is logged and answered with 200, so the event is not
                // processed later.
                if (subscription == null)
                {
                    _logger.LogWarning("[WEBHOOK] Apple Subscription: no subscription found for originalTransactionId={TxId}", originalTransactionId);
                    return Ok();
                }

                // Same fallback as in the Google path: a plan length that is missing or 0 or less
                // counts as 1 month.
                int GetIapPeriodMonths() => subscription.Bill?.PeriodMonths > 0 ? subscription.Bill.PeriodMonths : 1;

                // Handle all Apple notification types
                switch (notification.NotificationType)
                {
                    // Apple's expiresDate is in Unix milliseconds and replaces the stored
                    // expiration outright. Only when it is absent does the code use now plus the
                    // plan length.
                    case "SUBSCRIBED":
                        // INITIAL_BUY, RESUBSCRIBE, DOWNGRADE
                        subscription.BillUsuarioStatus = true;
                        subscription.AutoRenew = true;
                        if (expiresDate.HasValue)
                            subscription.ExpirationDate = DateTimeOffset.FromUnixTimeMilliseconds(expiresDate.Value).UtcDateTime;
                        else
                            subscription.ExpirationDate = DateTime.UtcNow.AddMonths(GetIapPeriodMonths());
                        subscription.UpdatedAt = DateTime.UtcNow;
                        _logger.LogInformation("[WEBHOOK] Apple: SUBSCRIBED for {TxId}", originalTransactionId);
                        break;

                    // Apple's expiresDate wins when present. Otherwise a future expiration is
                    // extended by the plan length, and a past or null one restarts from now.
                    case "DID_RENEW":
                        // RENEWAL or BILLING_RECOVERY
                        subscription.BillUsuarioStatus = true;
                        if (expiresDate.HasValue)
                        {
                            subscription.ExpirationDate = DateTimeOffset.FromUnixTimeMilliseconds(expiresDate.Value).UtcDateTime;
                        }
                        else if (subscription.ExpirationDate.HasValue && subscription.ExpirationDate.Value > DateTime.UtcNow)
                        {
                            subscription.ExpirationDate = subscription.ExpirationDate.Value.AddMonths(GetIapPeriodMonths());
                        }
                        else
                        {
                            subscription.ExpirationDate = DateTime.UtcNow.AddMonths(GetIapPeriodMonths());
                        }
                        subscription.UpdatedAt = DateTime.UtcNow;
                        _logger.LogInformation("[WEBHOOK] Apple: DID_RENEW for {TxId}", originalTransactionId);
                        // Assinatura marcada como SUPERSEDED (upgrade) sendo renovada: avisa sobre cobrança dupla.
                        if (subscription.LifecycleStatus == "SUPERSEDED")
                        {
                            try
                            {
                                await _conflictDetector.SendDoubleChargeReminderAsync(subscription.UsuarioId, subscription);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "[WEBHOOK Apple] double-charge reminder falhou");
                            }
                        }
                        break;

                    // Without renewal info, renewStatus is null and AutoRenew becomes false.
                    case "DID_CHANGE_RENEWAL_STATUS":
                        // AUTO_RENEW_ENABLED or AUTO_RENEW_DISABLED
                        subscription.AutoRenew = renewStatus ?? false;
                        subscription.UpdatedAt = DateTime.UtcNow;
                        _logger.LogInformation("[WEBHOOK] Apple: DID_CHANGE_RENEWAL_STATUS autoRenew={AutoRenew} for {TxId}",
                            subscription.AutoRenew, originalTransactionId);
                        break;

                    // Expiration turns off both access and auto-renew, unlike Google's EXPIRED,
                    // which leaves AutoRenew alone.
                    case "EXPIRED":
                        subscription.BillUsuarioStatus = false;
                        subscription.AutoRenew = false;
                        subscription.UpdatedAt = DateTime.UtcNow;
                        _logger.LogInformation("[WEBHOOK] Apple: EXPIRED for {TxId}", originalTransactionId);
                        break;

                    // A refund revokes access at once. The refund history entry is written after
                    // the save, keyed by transactionId.
                    case "REFUND":
                        subscription.BillUsuarioStatus = false;
                        subscription.AutoRenew = false;
                        subscription.UpdatedAt = DateTime.UtcNow;
                        _logger.LogInformation("[WEBHOOK] Apple: REFUND for {TxId}", originalTransactionId);
                        break;

                    // Only access is turned off; AutoRenew keeps its last value.
                    case "GRACE_PERIOD_EXPIRED":
                        subscription.BillUsuarioStatus = false;
                        subscription.UpdatedAt = DateTime.UtcNow;
                        _logger.LogInformation("[WEBHOOK] Apple: GRACE_PERIOD_EXPIRED for {TxId}", originalTransactionId);
                        break;

                    // OFFER_REDEEMED: only the timestamp is updated — the state change comes with SUBSCRIBED.
                    case "OFFER_REDEEMED":

                    // These types change nothing but UpdatedAt, so the save still records that the
                    // event arrived.
                    case "DID_CHANGE_RENEWAL_INFO":
                    case "DID_FAIL_TO_RENEW":
                    case "RENEWAL_EXTENDED":
                    case "CONSUMPTION_REQUEST":
                    case "TEST":
                        subscription.UpdatedAt = DateTime.UtcNow;
                        _logger.LogInformation("[WEBHOOK] Apple: {Type} for {TxId} (timestamp updated)",
                            notification.NotificationType, originalTransactionId);
                        break;

                    // Only the ACCEPTED subtype copies the newest active BillValor of the plan
                    // into BillUsuarioValor; other subtypes only stamp UpdatedAt.
                    case "PRICE_INCREASE":
                        _logger.LogInformation("[WEBHOOK] Apple: PRICE_INCREASE subtype={Subtype} for {TxId}",
                            notification.Subtype, originalTransactionId);
                        if (notification.Subtype == "ACCEPTED")
                        {
                            // User accepted the new price - update BillValor immutably
                            var pendingPrice = await _context.BillValores
                                .Where(bv => bv.BillId == subscription.BillId && bv.BillValorStatus == true)
                                .OrderByDescending(bv => bv.BillValorData)
                                .FirstOrDefaultAsync();
                            if (pendingPrice != null)
                            {
                                var previousPrice = subscription.BillUsuarioValor;
                                subscription.BillUsuarioValor = pendingPrice.BillValorRs;
                                _logger.LogInformation("Apple price increase ACCEPTED: {Old} -> {New} for user {UserId}",
                                    previousPrice, pendingPrice.BillValorRs, subscription.UsuarioId);
                            }
                        }
                        subscription.UpdatedAt = DateTime.UtcNow;
                        break;

                    // Unknown types are logged without touching UpdatedAt.
                    default:
                        _logger.LogWarning("[WEBHOOK] Apple: unknown notification type {Type}", notification.NotificationType);
                        break;
                }

                // Assinatura em PENDING_VERIFICATION que recebe prova de pagamento real passa para ACTIVE.
                var saindoDoPreview = subscription.LifecycleStatus == "PENDING_VERIFICATION"
                    && (notification.NotificationType == "SUBSCRIBED"
                        || notification.NotificationType == "DID_RENEW");
                // Only SUBSCRIBED and DID_RENEW promote a PENDING_VERIFICATION row to ACTIVE.
                // Other lifecycle values stay as they are.
                if (saindoDoPreview)
                {
                    subscription.LifecycleStatus = "ACTIVE";
                }

                // One save covers the switch and the lifecycle change. The history and
                // notification steps after it cannot undo it.
                await _context.SaveChangesAsync();

                // Registra transações reais (SUBSCRIBED/DID_RENEW) e estornos (REFUND) no histórico imutável.
                try
                {
                    // The amount uses the transaction price in milliunits when present: a price of
                    // 9990 gives 9990 / 1000 = 9.99. Otherwise it falls back to the stored
                    // BillUsuarioValor. The currency defaults to BRL, and the payment date to now
                    // when purchaseDate is missing.
                    var isFreshPayment = notification.NotificationType == "SUBSCRIBED"
                        || notification.NotificationType == "DID_RENEW";
                    var occurredAt = purchaseDate.HasValue
                        ? DateTimeOffset.FromUnixTimeMilliseconds(purchaseDate.Value).UtcDateTime
                        : DateTime.UtcNow;
                    var amount = newPriceMilli.HasValue
                        ? (decimal)newPriceMilli.Value / 1000m
                        : subscription.BillUsuarioValor;
                    var cur = !string.IsNullOrEmpty(currency) ? currency : "BRL";
                    // The payment is keyed by transactionId, which differs on each renewal, while
                    // the row was matched by originalTransactionId. Without a transactionId
                    // nothing is recorded.
                    if (isFreshPayment && !string.IsNullOrEmpty(transactionId))
                    {
                        await _billingHistory.RecordPaymentAsync(
                            usuarioId: subscription.UsuarioId,
                            billId: subscription.BillId,
                            provider: "APPLE",
                            providerPaymentId: transactionId,
                            valorBruto: amount,
                            status: "approved",
                            statusDetail: notification.NotificationType,
                            moeda: cur,
                            metodoPagamento: "iap_apple",
                            pagoEm: occurredAt);
                    }
                    else if (notification.NotificationType == "REFUND" && !string.IsNullOrEmpty(transactionId))
                    {
                        // The refund entry uses the same transactionId as the original payment
                        // entry.
                        await _billingHistory.RecordRefundAsync(
                            provider: "APPLE",
                            providerPaymentId: transactionId,
                            DateTime.UtcNow);
                    }
                }
                catch (Exception histEx)
                {
                    // Logged only. The response is still 200 because the subscription change is
                    // already saved.
                    _logger.LogError(histEx, "[WEBHOOK] Apple: falha ao registrar BillPagamento (nao bloqueia handler)");
                }
                // Auto-renew changes, expirations and refunds are the events that may send a
                // cancellation notice.
                if (notification.NotificationType == "DID_CHANGE_RENEWAL_STATUS"
                    || notification.NotificationType == "EXPIRED"
                    || notification.NotificationType == "REFUND")
                {
                    // Skip only when AUTO_RENEW_ENABLED (clutter). DISABLE/EXPIRED/REFUND são signal real.
                    if (notification.NotificationType != "DID_CHANGE_RENEWAL_STATUS" || renewStatus == false)
                    {
                        // DID_CHANGE_RENEWAL_STATUS notifies only when renewStatus is exactly
                        // false. A null value, from an event without renewal info, sends nothing,
                        // even though AutoRenew was set to false above.
                        try
                        {
                            var cUser = await _context.Usuarios.FindAsync(subscription.UsuarioId);
                            var cBill = await _context.Bills.FindAsync(subscription.BillId);
                            if (cUser != null)
                            {
                                await _discordService.SendPremiumCancelledNotificationAsync(cUser.UsuarioNome, cUser.UsuarioEmail, cBill?.BillNombre ?? "Premium", $"App Store ({notification.NotificationType})", subscription.ExpirationDate);
                                if (notification.NotificationType == "DID_CHANGE_RENEWAL_STATUS")
                                {
                                    // Only turning off auto-renew emails the user; expiration and
                                    // refund reach Discord alone.
                                    await _emailService.SendUserPremiumCancelledAsync(cUser.UsuarioEmail, cUser.UsuarioNome, cBill?.BillNombre ?? "Premium", subscription.ExpirationDate);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to send Apple cancellation notification");
                        }
                    }
                }

                // Only the INITIAL_BUY subtype sends the new-premium notice. Resubscribes and
                // downgrades under SUBSCRIBED send none.
                if (notification.NotificationType == "SUBSCRIBED" && notification.Subtype == "INITIAL_BUY")
                {
                    try
                    {
                        var cUser = await _context.Usuarios.FindAsync(subscription.UsuarioId);
                        var cBill = await _context.Bills.FindAsync(subscription.BillId);
                        if (cUser != null)
                            await _discordService.SendNewPremiumNotificationAsync(cUser.UsuarioNome, cUser.UsuarioEmail, cBill?.BillNombre ?? "Premium", "App Store (Webhook)");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to send admin Apple premium notification");
                    }
                }
            }

            // Also reached after signature validation succeeds; every accepted path ends with 200.
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing Apple Subscription webhook");
            try
            {
                if (_audit != null) await _audit.LogErrorAsync("WEBHOOK", "APPLE_SUBSCRIPTION", ex);
            }
            catch { }
            // Unexpected failures, including a database error during the save, are answered with
            // 500.
            return StatusCode(500);
        }
    }

    // =====================================================================
    // MERCADO PAGO WEBHOOK — secundário (cobra cartão fora das lojas)
    // =====================================================================
    /// <summary>
    /// Recebe notificação MP. Valida x-signature, re-busca o recurso via API
    /// (nunca confia no body pra decidir estado), processa e registra em BillPagamento.
    /// </summary>
    [HttpPost("MercadoPago")]
    [AllowAnonymous]
    public async Task<IActionResult> MercadoPagoNotification([FromBody] MpWebhookPayload? payload)
    {
        // Answers 503 before any work when the MP services are not registered, so the helpers'
        // null-forgiving uses of _mpClient are never reached with null.
        if (_mpClient == null || _mpSigValidator == null)
        {
            _logger.LogError("MP webhook chamado mas servicos MP nao registrados no DI.");
            return StatusCode(503);
        }

        // 1) Valida assinatura ANTES de qualquer processamento (se secret configurado).
        var xSignature = Request.Headers["x-signature"].FirstOrDefault();
        // x-request-id doubles as the idempotency key below. The signature is checked against the
        // data id taken from the body.
        var xRequestId = Request.Headers["x-request-id"].FirstOrDefault();
        var dataId = payload?.Data?.Id;

        // The signature is checked before the payload is required to be complete, so a bad
        // signature gives 401 even for an empty body. The reason string is returned in the
        // response.
        if (!_mpSigValidator.Validate(xSignature, xRequestId, dataId, out var sigReason))
        {
            _logger.LogWarning("MP webhook rejeitado por assinatura invalida: {Reason}", sigReason);
            return Unauthorized(new { error = "invalid_signature", reason = sigReason });
        }

        // Type and data id are required; without them there is no resource to fetch.
        if (payload == null || string.IsNullOrEmpty(payload.Type) || string.IsNullOrEmpty(dataId))
        {
            _logger.LogWarning("MP webhook payload incompleto");
            return BadRequest();
        }

        // 2) Idempotência por header x-request-id.
        var eventoId = !string.IsNullOrEmpty(xRequestId) ? xRequestId : $"{dataId}_{payload.Type}_{payload.Action}".Substring(0, Math.Min(100, $"{dataId}_{payload.Type}_{payload.Action}".Length));
        // Looks up an earlier delivery from the same provider with the same event id.
        var existing = await _context.WebhooksRecebidos
            .FirstOrDefaultAsync(w => w.Provider == "MERCADO_PAGO" && w.EventoId == eventoId);
        // Only PROCESSED events are skipped. PENDING, FAILED and SKIPPED records are handled
        // again, and each attempt is counted on the same row.
        if (existing != null && existing.Status == "PROCESSED")
        {
            _logger.LogInformation("MP webhook duplicado ignorado: eventoId={EventoId}", eventoId);
            return Ok(new { ok = true, duplicate = true });
        }

        // SHA-256 of the pipe-joined fields, as 64 lowercase hex characters. It is set only when
        // the record is created, so a retry keeps the first hash.
        var hashInput = $"{dataId}|{payload.Type}|{payload.Action}|{xRequestId}";
        var hashBytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(hashInput));
        var hash = Convert.ToHexString(hashBytes).ToLowerInvariant();

        // An existing row is reused, so repeated deliveries of one event id keep one record with a
        // growing attempt count. The payload snippet is cut at 2000 characters.
        var record = existing ?? new WebhookRecebido
        {
            Provider = "MERCADO_PAGO",
            EventoId = eventoId,
            Tipo = payload.Type ?? "",
            Action = payload.Action,
            ResourceId = dataId,
            PayloadHash = hash,
            PayloadSnippet = Truncate(JsonSerializer.Serialize(payload), 2000),
            RecebidoEm = DateTime.UtcNow,
            Status = "PENDING"
        };
        if (existing == null) _context.WebhooksRecebidos.Add(record);
        // Tentativas increases on every pass, the first one included, so a new record is saved
        // with 1.
        record.Tentativas++;
        // Saved before processing, so the attempt is on record even if a handler throws.
        await _context.SaveChangesAsync();

        // 3) Processa por tipo.
        try
        {
            // Each handler fetches the resource again by id through the MP client. The body's type
            // decides only which fetch to make.
            switch (payload.Type)
            {
                case "payment":
                    await HandleMpPaymentAsync(dataId);
                    break;
                case "subscription_preapproval":
                    await HandleMpPreapprovalAsync(dataId);
                    break;
                case "subscription_authorized_payment":
                    await HandleMpAuthorizedPaymentAsync(dataId);
                    break;
                // Unhandled types are marked SKIPPED and answered with 200. A redelivery
                // reprocesses them, since only PROCESSED is skipped.
                default:
                    _logger.LogInformation("MP webhook tipo nao tratado: {Type}", payload.Type);
                    record.Status = "SKIPPED";
                    record.ProcessadoEm = DateTime.UtcNow;
                    await _context.SaveChangesAsync();
                    return Ok();
            }
            // PROCESSED is set only after the handler returns normally. Handlers that return
            // early, for example for an unparsable reference, still count as processed.
            record.Status = "PROCESSED";
            record.ProcessadoEm = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            return Ok(new { ok = true });
        }
        catch (Exception ex)
        {
            // A failure marks the record FAILED and answers 500. A later delivery with the same
            // event id runs the handler again. Changes a handler already saved before throwing
            // stay in place.
            _logger.LogError(ex, "MP webhook erro ao processar eventoId={EventoId} tipo={Type}", eventoId, payload.Type);
            record.Status = "FAILED";
            record.ErroMsg = Truncate(ex.ToString(), 2000);
            await _context.SaveChangesAsync();
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Handles a one-off payment. DESK_ references go to the desktop sale service. All others must
    /// parse as U{user}_B{bill}, are always written to billing history, and then turn premium on
    /// only when the payment is approved and its amount passes the price check.
    /// </summary>
    private async Task HandleMpPaymentAsync(string paymentId)
    {
        // The null-forgiving operator relies on MercadoPagoNotification's 503 return when
        // _mpClient is null.
        var pay = await _mpClient!.GetPaymentAsync(paymentId);
        if (pay == null)
        {
            _logger.LogWarning("MP payment {Id} nao retornou body em GET", paymentId);
            return;
        }

        // Desktop (loja própria, vitalício): external_reference = "DESK_{user_code}".
        // Conclui a venda. Sem vínculo de assinatura/BillUsuario.
        if (Services.Desktop.DesktopSalesService.UserCodeDaRef(pay.ExternalReference) != null)
        {
            // A desktop sale is concluded only for an approved payment when the service is
            // registered. Any other status is logged and returned without creating history or
            // subscription data. A missing payer email is passed as an empty string.
            if (pay.Status == "approved" && _desktopSales != null)
            {
                await _desktopSales.ConcluirAsync(pay.ExternalReference!, paymentId, pay.TransactionAmount, pay.Payer?.Email ?? "");
            }
            else
            {
                _logger.LogInformation("[VENDA] pagamento {Pid} de desktop em status '{St}' — nada a emitir ainda", paymentId, pay.Status);
            }
            return;
        }

        // A reference that does not parse gives (0, 0). The payment is then dropped without a
        // history entry, and the event is still marked PROCESSED.
        var (userId, billId) = ParseExternalReference(pay.ExternalReference);
        if (userId == 0 || billId == 0)
        {
            _logger.LogWarning("MP payment {Id} sem external_reference parsavel: '{Ref}'", paymentId, pay.ExternalReference);
            return;
        }

        // Registra sempre em BillPagamento (todos eventos approved/refunded/chargeback/etc)
        var feeBrl = pay.FeeDetails?.Sum(f => f.Amount) ?? 0m;
        // Every status is recorded, not only approved, after normalization. The fee is the sum of
        // FeeDetails amounts: fees of 1.50 and 0.49 give 1.99, and a sum of 0 is stored as null.
        // The ids are narrowed to short to match the history method.
        await _billingHistory.RecordPaymentAsync(
            usuarioId: (short)userId,
            billId: (short)billId,
            provider: "MERCADO_PAGO",
            providerPaymentId: paymentId,
            valorBruto: pay.TransactionAmount,
            status: NormalizeMpStatus(pay.Status),
            statusDetail: $"payment.{pay.Status}",
            taxaProvider: feeBrl > 0 ? feeBrl : null,
            moeda: pay.CurrencyId ?? "BRL",
            providerRawType: pay.StatusDetail,
            metodoPagamento: pay.PaymentTypeId ?? pay.PaymentMethodId,
            pagoEm: pay.DateApproved);

        // Only approved and refunded change anything beyond the history entry. Rejected, pending
        // or charged-back payments are recorded above and leave the subscription unchanged.
        if (pay.Status == "approved")
        {
            // Valida se valor bate com BillValor vigente. Se cair >MaxValueDeviationPercent
            // do esperado para o bill, é anomalia — NÃO ativa premium, registra em auditoria
            // e notifica admin. Protege contra preço adulterado/não-auditado por omissão.
            var valueOk = await ValidateMpValueAsync((short)billId, pay.TransactionAmount, $"payment {paymentId}");
            // A price mismatch leaves the history entry in place but does not touch the
            // subscription. ValidateMpValueAsync has already logged and audited the case.
            if (!valueOk)
            {
                _logger.LogError("MP payment {Id} VALOR DIVERGENTE: recebido={Got} — premium NAO ativado. user={User} bill={Bill}",
                    paymentId, pay.TransactionAmount, userId, billId);
                return;
            }

            // The row is looked up by user and plan. If none exists, the payment stays only in
            // history and premium is not granted.
            var sub = await _context.BillUsuarios
                .Include(b => b.Bill)
                .Include(b => b.Usuario)
                .FirstOrDefaultAsync(b => b.UsuarioId == userId && b.BillId == billId);
            if (sub != null)
            {
                // Taken before the row is changed, so the Discord notice and conflict check below
                // run only on a move into ACTIVE.
                var wasActive = sub.BillUsuarioStatus && sub.LifecycleStatus == "ACTIVE";

                // Guarda SAFE-HOLD (2026-04-22): se a row atual pertence a IAP com validade
                // vigente, payment avulso MP não deveria tê-la sobrescrevido — mas pode ser que
                // o user comprou MP externamente enquanto já tinha IAP. Nesse caso registramos
                // anomalia pra admin reconciliar e SEGUIMOS sobrescrevendo (MP é mais recente).
                // Não bloqueamos porque webhook já é autoridade financeira. Só marcamos auditoria.
                var rowIsActiveIap = (sub.Provider == "GOOGLE" || sub.Provider == "APPLE")
                    && sub.LifecycleStatus == "ACTIVE"
                    && (sub.ExpirationDate == null || sub.ExpirationDate > DateTime.UtcNow);
                // An active store subscription being taken over is only audited. The code below
                // still overwrites the row with Mercado Pago data.
                if (rowIsActiveIap && _audit != null)
                {
                    try
                    {
                        await _audit.LogAnomalyAsync("BILLING", "MP_OVER_ACTIVE_IAP",
                            $"{{\"user\":{userId},\"iap\":\"{sub.Provider}\",\"iapOrderId\":\"{sub.OrderId}\",\"mpPayment\":\"{paymentId}\"}}");
                    }
                    catch { }
                }

                // The row now belongs to Mercado Pago. Earlier cancel data is cleared so a
                // reactivated subscription no longer looks cancelled.
                sub.Provider = "MERCADO_PAGO";
                sub.MetodoPagamento = pay.PaymentTypeId ?? pay.PaymentMethodId;
                sub.BillUsuarioDescricao = $"Mercado Pago — {pay.PaymentTypeId ?? pay.PaymentMethodId ?? "payment"}";
                sub.BillUsuarioStatus = true;
                sub.LifecycleStatus = "ACTIVE";
                sub.CanceledAt = null;
                sub.CancelReason = null;
                // Estende expiração aditivamente
                var months = sub.Bill?.PeriodMonths is > 0 ? sub.Bill.PeriodMonths : 1;
                // One timestamp is used for both sides of the date comparison below.
                var now = DateTime.UtcNow;
                // The comparison is by calendar date. An expiration later today is not after
                // now.Date, so the period restarts from now and the remaining hours are lost; an
                // expiration tomorrow or later is extended by the plan length; null restarts from
                // now.
                sub.ExpirationDate = (sub.ExpirationDate ?? now).Date > now.Date
                    ? sub.ExpirationDate!.Value.AddMonths(months)
                    : now.AddMonths(months);
                sub.UpdatedAt = DateTime.UtcNow;
                // Saved before the notifications, so their failures cannot undo the activation.
                await _context.SaveChangesAsync();

                // Runs only when the row was not already active with status on, and only if the
                // Usuario navigation loaded. Discord and the conflict detector each have their own
                // try, so one failing does not skip the other.
                if (!wasActive && sub.Usuario != null)
                {
                    try
                    {
                        await _discordService.SendNewPremiumNotificationAsync(
                            sub.Usuario.UsuarioNome, sub.Usuario.UsuarioEmail, sub.Bill?.BillNombre ?? "Premium",
                            $"Mercado Pago ({pay.PaymentTypeId ?? pay.PaymentMethodId ?? "payment"})");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[WEBHOOK MP] Falha ao notificar Discord para payment {Id}", paymentId);
                    }
                    // Conflict detector (MP novo ACTIVE pode deixar souGooglePremium/souApplePremium casado)
                    try { await _conflictDetector.DetectAfterMpActivationAsync((short)userId, sub); }
                    catch (Exception ex) { _logger.LogError(ex, "[WEBHOOK MP] Conflict detector falhou para payment {Id}", paymentId); }
                }
            }
        }
        else if (pay.Status == "refunded")
        {
            // Estorno administrativo no MP — atualiza BillPagamento já foi feito acima.
            // Se quiser revogar premium, dar override manual via admin (não automatiza aqui
            // porque refunds parciais são possíveis).
            await _billingHistory.RecordRefundAsync(
                provider: "MERCADO_PAGO",
                providerPaymentId: paymentId,
                DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Handles a subscription-plan event. It re-reads the preapproval, finds the row by user and
    /// plan, protects an active store subscription, and grants access on "authorized" only if an
    /// approved MP payment exists. It then saves and notifies on lifecycle transitions.
    /// </summary>
    private async Task HandleMpPreapprovalAsync(string preapprovalId)
    {
        // As with payments, the state comes from the fetched preapproval, not from the webhook
        // body.
        var pre = await _mpClient!.GetPreapprovalAsync(preapprovalId);
        if (pre == null)
        {
            _logger.LogWarning("MP preapproval {Id} nao retornou body", preapprovalId);
            return;
        }

        var (userId, billId) = ParseExternalReference(pre.ExternalReference);
        // An unparsable reference returns silently with nothing logged, and the event still ends
        // as PROCESSED.
        if (userId == 0 || billId == 0) return;

        var sub = await _context.BillUsuarios
            .Include(b => b.Bill)
            .Include(b => b.Usuario)
            .FirstOrDefaultAsync(b => b.UsuarioId == userId && b.BillId == billId);
        // No matching row means nothing is created. The event is dropped.
        if (sub == null) return;

        // Taken before any change, so the notifications below react only to real transitions into
        // ACTIVE or CANCELED.
        var prevLifecycle = sub.LifecycleStatus;
        // Compared in lower case. A null status matches no case and only UpdatedAt is saved.
        var status = pre.Status?.ToLowerInvariant();

        // SAFE-HOLD: não sobrescreve linha de IAP ativo com evento MP de card (cenário raro:
        // user que migrou IAP→MP, depois cancelou MP, IAP ainda dentro da validade — não
        // queremos desativar o IAP por causa do evento MP). Log + skip.
        var rowIsActiveIap = (sub.Provider == "GOOGLE" || sub.Provider == "APPLE")
            && sub.LifecycleStatus == "ACTIVE"
            && (sub.ExpirationDate == null || sub.ExpirationDate > DateTime.UtcNow);
        // Every status except "authorized" is ignored while a store subscription on this row is
        // active and unexpired. "authorized" goes on and takes over the row, with an audit entry.
        if (rowIsActiveIap && status != "authorized")
        {
            _logger.LogWarning("[WEBHOOK MP] preapproval {Id} status={Status} ignorado: linha pertence a IAP {Prov} ativa (user={User})",
                pre.Id, status, sub.Provider, userId);
            return;
        }

        // Valida presença de pagamento aprovado antes de ativar — MP pode mandar
        // `authorized` sem cobrança de fato; firmar premium nesse estado dá acesso de graça.
        // Mesma regra aplica a `paused`/`cancelled` pra revogar acesso de quem nunca pagou.
        var pagou = await PagouAlgumaVezAsync(sub.UsuarioId, sub.BillId);

        // The paid-ever flag comes from approved MP payments that were neither refunded nor
        // charged back. It separates a real subscriber from an authorization that was never
        // charged.
        switch (status)
        {
            // Provider, subscription id, payment method and auto-renew are rewritten whether or
            // not a payment exists. ProviderSubscriptionId is what HandleMpAuthorizedPaymentAsync
            // later matches on.
            case "authorized":
                // safe-hold já retornou antes para outros status; aqui a linha de IAP ativo
                // é sobrescrita pelo MP e a anomalia é auditada.
                if (rowIsActiveIap && _audit != null)
                {
                    try { await _audit.LogAnomalyAsync("BILLING", "MP_OVER_ACTIVE_IAP",
                        $"{{\"user\":{userId},\"iap\":\"{sub.Provider}\",\"iapOrderId\":\"{sub.OrderId}\",\"mpPreapproval\":\"{pre.Id}\"}}"); } catch { }
                }
                // Sempre reescreve Provider/MP id quando preapproval ativa (user migrou IAP→MP).
                sub.Provider = "MERCADO_PAGO";
                sub.ProviderSubscriptionId = pre.Id;
                sub.MetodoPagamento = "credit_card";
                sub.AutoRenew = true;
                // With no approved payment the lifecycle becomes PENDING. BillUsuarioStatus and
                // ExpirationDate are left as they were, and an anomaly is audited.
                if (!pagou)
                {
                    // Sem prova de pagamento aprovado: NAO conceder acesso. Mantem PENDING
                    // ate o primeiro payment.approved (que atualizara via HandleMpPaymentAsync).
                    sub.LifecycleStatus = "PENDING";
                    _logger.LogWarning("[WEBHOOK MP] preapproval {Id} authorized SEM pagamento aprovado — acesso NAO concedido (user={User} bill={Bill}). Aguardando payment/authorized_payment approved.", pre.Id, sub.UsuarioId, sub.BillId);
                    if (_audit != null)
                    {
                        try { await _audit.LogAnomalyAsync("BILLING", "MP_AUTHORIZED_SEM_PAGAMENTO",
                            $"{{\"user\":{userId},\"bill\":{billId},\"mpPreapproval\":\"{pre.Id}\"}}"); } catch { }
                    }
                    // Leaving the switch still reaches the UpdatedAt stamp and the save below.
                    break;
                }
                // With an approved payment on record, access is turned on and the lifecycle
                // becomes ACTIVE.
                sub.BillUsuarioStatus = true;
                sub.LifecycleStatus = "ACTIVE";
                // Só estende expiração se nextPaymentDate > expiração atual (evita reduzir
                // o tempo que já foi pago).
                if (pre.NextPaymentDate != null &&
                    (sub.ExpirationDate == null || pre.NextPaymentDate.Value > sub.ExpirationDate.Value))
                {
                    // Expiration only moves forward. With an expiration 10 days out and a next
                    // payment 30 days out, it becomes the payment date; an earlier payment date
                    // leaves it unchanged.
                    sub.ExpirationDate = pre.NextPaymentDate.Value;
                }
                break;

            // Only rows owned by Mercado Pago are touched. A paid subscriber keeps
            // BillUsuarioStatus and ExpirationDate while PENDING; one who never paid also loses
            // access at once.
            case "paused":
                if (sub.Provider == "MERCADO_PAGO")
                {
                    sub.LifecycleStatus = "PENDING"; // pausa reversível a qualquer momento
                    if (!pagou)
                    {
                        // Paused é transiência, mas se nunca houve pagamento revoga logo.
                        RevogarAcessoNaoPago(sub, "MP paused sem pagamento aprovado (preapproval " + pre.Id + ")");
                    }
                }
                break;

            // A paid subscriber keeps access until ExpirationDate, with only renewal and lifecycle
            // changed. A subscriber who never paid is revoked at once.
            case "cancelled":
                if (sub.Provider == "MERCADO_PAGO")
                {
                    sub.AutoRenew = false;
                    sub.LifecycleStatus = "CANCELED";
                    sub.CanceledAt = DateTime.UtcNow;
                    if (!pagou)
                    {
                        RevogarAcessoNaoPago(sub, "MP cancelled sem pagamento aprovado (preapproval " + pre.Id + ")");
                    }
                }
                break;
        }

        // Every path that reaches here is saved, including statuses no case handles, which only
        // change UpdatedAt.
        sub.UpdatedAt = DateTime.UtcNow;
        // This one save persists the switch's changes and any revocation done by
        // RevogarAcessoNaoPago.
        await _context.SaveChangesAsync();

        // Notificações: (1) nova aprovação, (2) cancelamento
        try
        {
            var billName = sub.Bill?.BillNombre ?? "Premium";
            // The two flags cannot both be true, since the lifecycle ends in only one value.
            // Notices need the Usuario navigation to be loaded.
            var becameActive = prevLifecycle != "ACTIVE" && sub.LifecycleStatus == "ACTIVE";
            var becameCancelled = prevLifecycle != "CANCELED" && sub.LifecycleStatus == "CANCELED";

            if (becameActive && sub.Usuario != null)
            {
                await _discordService.SendNewPremiumNotificationAsync(
                    sub.Usuario.UsuarioNome, sub.Usuario.UsuarioEmail, billName, "Mercado Pago");
            }
            else if (becameCancelled && sub.Usuario != null)
            {
                await _discordService.SendPremiumCancelledNotificationAsync(
                    sub.Usuario.UsuarioNome, sub.Usuario.UsuarioEmail, billName, "Mercado Pago", sub.ExpirationDate);
            }
        }
        catch (Exception ex)
        {
            // Notification failures are logged only; the preapproval state is already saved.
            _logger.LogError(ex, "[WEBHOOK MP] Falha ao notificar Discord para preapproval {Id}", preapprovalId);
        }

        // Conflict detector: se MP virou ACTIVE, pode deixar Google/Apple casado com Bill diferente
        if (prevLifecycle != "ACTIVE" && sub.LifecycleStatus == "ACTIVE")
        {
            // Runs only when the lifecycle moved into ACTIVE during this call, matching the
            // payment path's check on wasActive.
            try { await _conflictDetector.DetectAfterMpActivationAsync((short)userId, sub); }
            catch (Exception ex) { _logger.LogError(ex, "[WEBHOOK MP] Conflict detector falhou para preapproval {Id}", preapprovalId); }
        }
    }

    /// <summary>
    /// Handles a recurring charge of a preapproval. The row is found by ProviderSubscriptionId,
    /// which only the "authorized" preapproval branch sets. If this event arrives before that, no
    /// row matches and the event ends as PROCESSED with no effect.
    /// </summary>
    private async Task HandleMpAuthorizedPaymentAsync(string authorizedPaymentId)
    {
        var ap = await _mpClient!.GetAuthorizedPaymentAsync(authorizedPaymentId);
        // A missing resource or preapproval id returns silently.
        if (ap == null || string.IsNullOrEmpty(ap.PreapprovalId)) return;

        // Bate com BillUsuario via ProviderSubscriptionId
        var sub = await _context.BillUsuarios
            .Include(b => b.Bill)
            .FirstOrDefaultAsync(b => b.ProviderSubscriptionId == ap.PreapprovalId && b.Provider == "MERCADO_PAGO");
        // Only rows already owned by Mercado Pago match, so a charge never takes over a store
        // subscription here.
        if (sub == null) return;

        // Registra cobrança recorrente real
        if (ap.Payment?.Id != null && ap.Status == "approved")
        {
            // History is written before the price check. A mismatched charge is still recorded as
            // approved and so counts for PagouAlgumaVezAsync, while it does not renew the
            // subscription. The currency is fixed to BRL.
            await _billingHistory.RecordPaymentAsync(
                usuarioId: sub.UsuarioId,
                billId: sub.BillId,
                provider: "MERCADO_PAGO",
                providerPaymentId: ap.Payment.Id.Value.ToString(),
                valorBruto: ap.TransactionAmount,
                status: "approved",
                statusDetail: "authorized_payment",
                moeda: "BRL",
                metodoPagamento: "credit_card",
                pagoEm: ap.DebitDate);

            // Valida valor do débito vs BillValor vigente.
            var valueOk = await ValidateMpValueAsync(sub.BillId, ap.TransactionAmount,
                $"authorized_payment {authorizedPaymentId}");
            // A mismatch is logged and audited, and expiration and status stay as they were.
            if (!valueOk)
            {
                _logger.LogError("MP authorized_payment {Id} VALOR DIVERGENTE: recebido={Got} — assinatura NAO renovada. user={User}",
                    authorizedPaymentId, ap.TransactionAmount, sub.UsuarioId);
                return;
            }

            // Renova expiração a partir do débito bem-sucedido
            var months = sub.Bill?.PeriodMonths is > 0 ? sub.Bill.PeriodMonths : 1;
            // Unlike the one-off payment path, this compares full timestamps. An expiration later
            // today is still in the future, so it is extended and no hours are lost.
            var now = DateTime.UtcNow;
            sub.ExpirationDate = sub.ExpirationDate.HasValue && sub.ExpirationDate.Value > now
                ? sub.ExpirationDate.Value.AddMonths(months)
                : now.AddMonths(months);
            // A successful debit also turns on access and lifecycle; a PENDING row from a
            // preapproval with no payment becomes ACTIVE here.
            sub.BillUsuarioStatus = true;
            sub.LifecycleStatus = "ACTIVE";
            sub.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Consulta se user já teve pelo menos 1 BillPagamento MP aprovado efetivo (receita real).
    /// Usado pra gate anti-trial: preapproval authorized sem pagamento real NÃO concede premium.
    /// </summary>
    private Task<bool> PagouAlgumaVezAsync(short usuarioId, short billId)
    {
        // Read-only query with no tracking, so it cannot add entities to the pending save. It
        // counts only Mercado Pago rows for this user and plan that are approved and have neither
        // a refund nor a chargeback date.
        return _context.BillPagamentos.AsNoTracking()
            .AnyAsync(p => p.UsuarioId == usuarioId
                && p.BillId == billId
                && p.Provider == "MERCADO_PAGO"
                && p.Status == "approved"
                && p.ReembolsadoEm == null
                && p.ChargebackEm == null);
    }

    /// <summary>
    /// Revoga acesso premium MP para user que nunca pagou. Usado quando preapproval
    /// chega em cancelled/paused sem pagamento aprovado — evita ficar com lifecycle
    /// cancelado/pausado mas ainda exibindo premium.
    /// </summary>
    private void RevogarAcessoNaoPago(Models.BillUsuario sub, string motivo)
    {
        // Changes the tracked entity only; the caller's SaveChangesAsync persists it. Clearing
        // ExpirationDate removes any remaining paid period.
        sub.BillUsuarioStatus = false;
        sub.ExpirationDate = null;
        sub.AutoRenew = false;
        // An earlier cancellation time is kept; only a null one is set to now.
        sub.CanceledAt ??= DateTime.UtcNow;
        // The reason is cut at 200 characters; Truncate adds an ellipsis, giving 201.
        sub.CancelReason = Truncate(motivo, 200);
        _logger.LogWarning("[WEBHOOK MP] Acesso revogado (nunca pago) user={User} bill={Bill}: {Motivo}",
            sub.UsuarioId, sub.BillId, motivo);
    }

    /// <summary>
    /// Valida se o valor vindo do webhook MP bate com o BillValor vigente do bill
    /// dentro de MercadoPagoOptions.MaxValueDeviationPercent. Protege contra:
    /// - preço adulterado em AdminBills sem rodar reembolsos
    /// - fraude onde atacante PATCH bill valor e aguarda webhook fiscal fora do ar
    ///
    /// Se MaxValueDeviationPercent = 0 (ou negativo), validação desligada.
    /// Retorna true se ok (ou se não tem referência pra comparar). Se retornar false,
    /// caller NÃO deve ativar premium/renovar — a divergência é registrada em log e,
    /// quando há auditoria configurada, via IAppAuditLogger.LogAnomalyAsync.
    /// </summary>
    private async Task<bool> ValidateMpValueAsync(short billId, decimal receivedAmount, string context)
    {
        // Without options the limit is 1.0%. Zero or a negative value turns the check off and
        // accepts any amount.
        var maxDeviation = _mpOpts?.MaxValueDeviationPercent ?? 1.0m;
        if (maxDeviation <= 0m) return true; // validação desligada

        // The reference price is the most recent active BillValor of the plan. Selecting a
        // nullable decimal makes the result null when there is none.
        var vigente = await _context.BillValores
            .Where(v => v.BillId == billId && v.BillValorStatus)
            .OrderByDescending(v => v.BillValorData)
            .Select(v => (decimal?)v.BillValorRs)
            .FirstOrDefaultAsync();

        // With no price, or a price of 0 or less, there is nothing to compare against, so the
        // amount is accepted with a warning. This also avoids dividing by zero below.
        if (vigente == null || vigente <= 0m)
        {
            _logger.LogWarning("MP value check ({Ctx}): nao ha BillValor vigente pra billId={Bill} — aceitando por nao haver baseline.", context, billId);
            return true;
        }

        var expected = vigente.Value;
        // The deviation is relative to the expected price. Expected 29.90 and received 30.50 gives
        // 0.60 / 29.90 × 100 ≈ 2.01%, which fails a 1% limit; received 30.10 gives 0.20 / 29.90 ×
        // 100 ≈ 0.67%, which passes.
        var deviationPct = Math.Abs(receivedAmount - expected) / expected * 100m;
        if (deviationPct > maxDeviation)
        {
            _logger.LogError("MP ANOMALY ({Ctx}): bill={Bill} esperado={Expected} recebido={Got} desvio={DevPct}% (max permitido {Max}%)",
                context, billId, expected, receivedAmount, deviationPct, maxDeviation);
            if (_audit != null)
            {
                try
                {
                    // The audit detail is JSON built by hand, with the deviation as a two-decimal
                    // string. A failing audit call is swallowed, so the result is still false.
                    await _audit.LogAnomalyAsync(
                        source: "MERCADOPAGO",
                        operation: "WEBHOOK_VALUE_MISMATCH",
                        detailJson: $"{{\"bill\":{billId},\"expected\":{expected},\"got\":{receivedAmount},\"devPct\":\"{deviationPct:F2}\",\"ctx\":\"{context}\"}}");
                }
                catch { /* ignore audit error — não pode bloquear a validação */ }
            }
            // false tells callers not to activate or renew. The history entry the caller wrote
            // stays.
            return false;
        }
        // Within the allowed deviation the amount is accepted and the caller goes on to activate
        // or renew.
        return true;
    }

    // ---- Helpers MP ----

    /// <summary>
    /// Formato: "U{userId}_B{billId}".
    /// Retorna (0, 0) se formato inválido.
    /// </summary>
    private static (int userId, int billId) ParseExternalReference(string? extRef)
    {
        // Example: "U42_B7" gives (42, 7). Extra parts are ignored, so "U42_B7_x" also gives (42,
        // 7). "DESK_…" fails the U/B prefix test, and "U_B7" fails the number parse; both give (0,
        // 0).
        if (string.IsNullOrWhiteSpace(extRef)) return (0, 0);
        // Split on underscores; only the first two parts are read.
        var parts = extRef.Split('_');
        if (parts.Length < 2) return (0, 0);
        if (!parts[0].StartsWith('U') || !parts[1].StartsWith('B')) return (0, 0);
        if (!int.TryParse(parts[0].AsSpan(1), out var userId)) return (0, 0);
        if (!int.TryParse(parts[1].AsSpan(1), out var billId)) return (0, 0);
        return (userId, billId);
    }

    /// <summary>
    /// Normaliza statuses MP para os valores canônicos de pagamento.
    /// </summary>
    private static string NormalizeMpStatus(string? status) => status switch
    {
        "approved" => "approved",
        "refunded" => "refunded",
        "charged_back" => "charged_back",
        "rejected" => "rejected",
        "cancelled" => "rejected",
        "pending" or "in_process" or "authorized" => "pending",
        _ => status ?? "unknown"
    };

    /// <summary>
    /// Strings at or under max come back unchanged. Longer ones keep max characters plus "…", so
    /// the result is max + 1 characters long.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "…";
}
