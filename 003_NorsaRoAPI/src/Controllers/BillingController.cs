using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Billing;
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// Every endpoint requires authentication except Products. The user id always comes from the
    /// "UsuarioId" claim.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class BillingController : ControllerBase
    {
        private readonly AlvaVanContext _context;
        private readonly ILogger<BillingController> _logger;
        private readonly IDiscordNotificationService _discordService;
        private readonly IBillingHistoryService _billingHistory;
        private readonly GooglePlayPurchaseValidator _googleValidator;
        private readonly ApplePurchaseValidator _appleValidator;
        private readonly IBillingConflictDetector _conflictDetector;
        private readonly IEntitlementService _entitlements;
        private readonly IAppAuditLogger? _audit;

        /// <summary>
        /// The audit logger is optional and stays null when it is not supplied. Every use of it
        /// checks for null first.
        /// </summary>
        public BillingController(
            AlvaVanContext context,
            ILogger<BillingController> logger,
            IDiscordNotificationService discordService,
            IBillingHistoryService billingHistory,
            GooglePlayPurchaseValidator googleValidator,
            ApplePurchaseValidator appleValidator,
            IBillingConflictDetector conflictDetector,
            IEntitlementService entitlements,
            IAppAuditLogger? audit = null)
        {
            _context = context;
            _logger = logger;
            _discordService = discordService;
            _billingHistory = billingHistory;
            _googleValidator = googleValidator;
            _appleValidator = appleValidator;
            _conflictDetector = conflictDetector;
            _entitlements = entitlements;
            _audit = audit;
        }

        /// <summary>
        /// Lista todos os produtos/planos disponíveis (público)
        /// Cache de 5 minutos para reduzir queries repetidas
        /// </summary>
        [HttpGet("Products")]
        [AllowAnonymous]
        [ResponseCache(Duration = 300, Location = ResponseCacheLocation.Any)] // 5 minutos
        public async Task<ActionResult<IEnumerable<ProductDTO>>> GetProducts()
        {
            try
            {
                // This is a left join that keeps only the newest active price per bill. A bill
                // with no active price is still listed, with Price 0.
                var products = await _context.Bills
                    .Where(bill => bill.BillStatus && bill.IsPublic)
                    .GroupJoin(
                        _context.BillValores,
                        bill => bill.BillId,
                        billValor => billValor.BillId,
                        (bill, billValores) => new { bill, billValores })
                    .SelectMany(
                        x => x.billValores.Where(bv => bv.BillValorStatus).OrderByDescending(bv => bv.BillValorData).Take(1).DefaultIfEmpty(),
                        (x, billValor) => new ProductDTO
                        {
                            ProductId = x.bill.BillId,
                            ProductName = x.bill.BillNombre ?? "Premium",
                            ProductDescription = x.bill.BillNombre ?? "Premium",
                            Price = billValor != null ? billValor.BillValorRs : 0m,
                            GoogleProductId = x.bill.GoogleProductId ?? "",
                            Period = x.bill.PeriodMonths == 1 ? "monthly" : "yearly",
                            IsActive = x.bill.BillStatus
                        })
                    .ToListAsync();

                _logger.LogInformation($"Retornando {products.Count} produtos ativos");
                foreach (var p in products)
                {
                    _logger.LogInformation($"Produto: ID={p.ProductId}, Nome={p.ProductName}, Preço={p.Price}, Period={p.Period}");
                }
                return Ok(products);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar produtos");
                return StatusCode(500, new { message = "Erro ao buscar produtos" });
            }
        }

        /// <summary>
        /// Lista as ofertas de planos mensais disponíveis
        /// </summary>
        [HttpGet("Ofertas")]
        public async Task<ActionResult<IEnumerable<OfertaPlanoDTO>>> GetOfertas()
        {
            try
            {
                // Only monthly plans are offered. Non-public bills are included and flagged
                // IsAddOn.
                var offers = await _context.Bills
                    .Where(bill => bill.BillStatus && bill.PeriodMonths == 1)
                    .GroupJoin(
                        _context.BillValores,
                        bill => bill.BillId,
                        billValor => billValor.BillId,
                        (bill, billValores) => new { bill, billValores })
                    .SelectMany(
                        x => x.billValores.Where(bv => bv.BillValorStatus).OrderByDescending(bv => bv.BillValorData).Take(1).DefaultIfEmpty(),
                        (x, billValor) => new OfertaPlanoDTO
                        {
                            BillId = x.bill.BillId,
                            Nome = x.bill.BillNombre ?? "Premium",
                            Preco = billValor != null ? billValor.BillValorRs : 0m,
                            MaxBancos = x.bill.MaxPluggyBancos,
                            IsAddOn = !x.bill.IsPublic
                        })
                    .ToListAsync();

                // Plans with no active price come out of the join with Preco 0 and are dropped
                // here. Filtering and sorting happen in memory, cheapest first.
                var validOffers = offers
                    .Where(o => o.Preco > 0)
                    .OrderBy(o => o.Preco)
                    .ToList();

                return Ok(validOffers);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar ofertas de assinatura");
                return StatusCode(500, new { message = "Erro ao buscar ofertas" });
            }
        }

        /// <summary>
        /// Verifica uma compra (Google Play ou Apple App Store)
        /// </summary>
        [HttpPost("VerifyPurchase")]
        public async Task<ActionResult<PurchaseVerificationResponse>> VerifyPurchase([FromBody] PurchaseVerificationRequest request)
        {
            try
            {
                var userIdClaim = User.FindFirst("UsuarioId")?.Value;
                // The id must parse as a short. A non-numeric claim, or one above 32767, returns
                // 401.
                if (string.IsNullOrEmpty(userIdClaim) || !short.TryParse(userIdClaim, out short userId))
                {
                    return Unauthorized(new PurchaseVerificationResponse { Success = false, Message = "Usuário não autenticado" });
                }

                _logger.LogInformation($"Verificando compra para usuário {userId}, produto {request.ProductId}, packageName={request.PackageName}, orderId={request.OrderId}");

                // Detecta origem do recibo: Google Play usa orderId com prefixo "GPA.", App Store usa numérico puro
                var isAppleReceipt = !(request.OrderId?.StartsWith("GPA.", StringComparison.OrdinalIgnoreCase) ?? false);
                var storeReceiptLabel = isAppleReceipt ? "App Store" : "Google Play";

                // GUARDS do recibo (URS C.8: W5) — formato essencial, mesmo em modo Sandbox.
                // Compra fake do mockProvider passaria pelo flow antigo (trust client);
                // exigimos formato minimamente plausível antes de liberar premium.
                if (string.IsNullOrWhiteSpace(request.PurchaseToken) || request.PurchaseToken.Length < 10)
                {
                    _logger.LogWarning("VerifyPurchase rejected: token format inválido (user={UserId}, len={Len})",
                        userId, request.PurchaseToken?.Length ?? 0);
                    return BadRequest(new PurchaseVerificationResponse { Success = false, Message = "Token de compra inválido" });
                }
                if (string.IsNullOrWhiteSpace(request.OrderId) || request.OrderId.Length < 5)
                {
                    _logger.LogWarning("VerifyPurchase rejected: orderId inválido (user={UserId})", userId);
                    return BadRequest(new PurchaseVerificationResponse { Success = false, Message = "OrderId inválido" });
                }

                // Tenta lookup direto pelo GoogleProductId
                var bill = await _context.Bills
                    .Include(b => b.BillValores)
                    .FirstOrDefaultAsync(b => b.GoogleProductId == request.ProductId);

                // Se não achou direto E é recibo Apple (orderId com formato numérico App Store),
                // tenta fallback por mapeamento de product IDs Apple → Google
                if (bill == null && isAppleReceipt)
                {
                    // Mapeia Apple product ID → busca Bill pelo padrão monthly/yearly
                    var isMonthly = request.ProductId.Contains("monthly");
                    // This fallback picks a plan by position, not by id: active bills are ordered
                    // by BillId, and the second one is taken unless the product id contains
                    // "monthly". Adding, removing or deactivating a bill with a lower BillId
                    // shifts which plan an Apple purchase maps to. With only one active bill, a
                    // non-monthly Apple product finds nothing and gets "Produto não encontrado".
                    bill = await _context.Bills
                        .Where(b => b.BillStatus)
                        .OrderBy(b => b.BillId)
                        .Skip(isMonthly ? 0 : 1) // Premium Essencial=0, Premium Completo=1
                        .Include(b => b.BillValores)
                        .FirstOrDefaultAsync();

                    _logger.LogInformation($"Apple fallback bill lookup: {(bill?.BillNombre ?? "NOT FOUND")}");
                }

                // STRICT (V-M3 / seção 3.1 da auditoria): se o bill não está no DB,
                // erro mesmo em Sandbox. Antes caía em modo trust-the-client que
                // aceitava qualquer ProductId (inclusive "fake.product.id") e
                // ativava Premium. Localmente usa SandboxBillingService que insere
                // bills de teste no startup.
                if (bill == null)
                {
                    return BadRequest(new PurchaseVerificationResponse { Success = false, Message = "Produto não encontrado" });
                }

                // "monthly" is matched case-sensitively. Any other product id gets one year.
                // Example: "premium_monthly" gets now + 1 month, and "premium_Monthly" gets now +
                // 1 year. A validator expiration, when present, replaces this value below.
                var expirationDate = request.ProductId.Contains("monthly")
                    ? DateTime.UtcNow.AddMonths(1)
                    : DateTime.UtcNow.AddYears(1);

                // ============================================================
                // VALIDAÇÃO REAL COM STORE (URS C.8) — W1 (Apple), W2 (Google)
                // ============================================================
                // ProductId, OrderId e PurchaseToken vindos do cliente não são
                // confiáveis sem validação no servidor.
                // O validator escolhido depende do formato do recibo:
                //   - Google Play: orderId começa com "GPA."
                //   - App Store:   demais formatos
                var purchaseValidator = isAppleReceipt ? (IPurchaseValidator)_appleValidator : _googleValidator;
                var validation = await purchaseValidator.ValidateAsync(
                    request.ProductId,
                    request.PurchaseToken,
                    request.OrderId,
                    request.PackageName ?? string.Empty,
                    default);

                if (validation.IsValid)
                {
                    if (validation.ExpirationDate.HasValue)
                        expirationDate = validation.ExpirationDate.Value.UtcDateTime;
                    _logger.LogInformation(
                        "VerifyPurchase: validação real {Store} OK (user={UserId}, exp={Exp}, state={State})",
                        storeReceiptLabel, userId, expirationDate, validation.RawState);
                }
                else if (!string.IsNullOrEmpty(validation.Reason)
                    && !validation.Reason.Contains("desabilitada"))
                {
                    // Falha real (assinatura inválida, expirada, etc.) — bloqueia, não cai
                    // em "Modo Sandbox" que era o erro anterior.
                    _logger.LogWarning(
                        "VerifyPurchase: validação real {Store} FALHOU (user={UserId}, reason={Reason})",
                        storeReceiptLabel, userId, validation.Reason);
                    if (_audit is not null)
                    {
                        // Audit is optional and its failures are swallowed, so the rejection
                        // response does not depend on it.
                        try { await _audit.LogAnomalyAsync("BILLING", "VERIFY_PURCHASE_REJECTED",
                            System.Text.Json.JsonSerializer.Serialize(new { store = storeReceiptLabel, reason = validation.Reason, product = request.ProductId, orderId = request.OrderId, packageName = request.PackageName }),
                            usuarioId: userId); } catch { }
                    }
                    try
                    {
                        // The user lookup feeds only the Discord alert. Any failure in it or in
                        // the alert is logged, and the rejection is still returned.
                        var uusuario = await _context.Usuarios
                            .Where(x => x.UsuarioId == userId)
                            .Select(x => new { x.UsuarioNome, x.UsuarioEmail })
                            .FirstOrDefaultAsync();
                        await _discordService.SendPurchaseRejectedNotificationAsync(
                            uusuario?.UsuarioNome ?? $"user {userId}",
                            uusuario?.UsuarioEmail ?? "-",
                            storeReceiptLabel,
                            validation.Reason ?? "-",
                            request.ProductId ?? "-",
                            request.OrderId ?? "-");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "VerifyPurchase: falha ao alertar Discord de compra recusada");
                    }
                    return BadRequest(new PurchaseVerificationResponse
                    {
                        Success = false,
                        Message = "Compra não foi validada pela loja"
                    });
                }
                else
                {
                    // Validação real desativada (kill-switch off) ou sem motivo de
                    // recusa: segue no modo legado de aceitação.
                    _logger.LogInformation(
                        "VerifyPurchase: validação real desabilitada — cai em PENDING_VERIFICATION (user={UserId})",
                        userId);
                }

                // Estado inicial do lifecycle é sempre ACTIVE — o cron VerifyPremium
                // é responsável pela promoção para PENDING_VERIFICATION após 7d de
                // falha + alerta Discord. ASSINATURA-ESTADOS.md.
                var targetStatus = "ACTIVE";
                // Validador (URS C.8) define expiração real. Antes do validador,
                // fallback é expirationDate calculado no início (client referência).
                var targetExpiration = expirationDate;

                // The match is on user and bill only, whatever the status, so buying the same plan
                // again reuses and overwrites this row. A different bill gets a new row.
                var existingSubscription = await _context.BillUsuarios
                    .FirstOrDefaultAsync(bu => bu.UsuarioId == userId
                        && bu.BillId == bill.BillId);

                var provider = isAppleReceipt ? "APPLE" : "GOOGLE";

                // IDEMPOTÊNCIA DE TOKEN: mesmo purchase token / orderId pode chegar duas
                // vezes (mesmo app em dois aparelhos, ou login na Web no mesmo PC). Se o
                // token/orderId JÁ está vinculado a outra conta, a Apple/Google autenticaria
                // a MESMA assinatura para dois usuários simultaneamente (conta compartilhada
                // indevidamente = risco App Review). Bloqueia: a assinatura pertence à
                // conta que a comprou primeiro no mesmo provider.
                var tokenOwner = await _context.BillUsuarios
                    .FirstOrDefaultAsync(bu => bu.UsuarioId != userId
                        && bu.Provider == provider
                        && (bu.PurchaseToken == request.PurchaseToken || bu.OrderId == request.OrderId));
                if (tokenOwner != null)
                {
                    _logger.LogWarning(
                        "VerifyPurchase rejeitado: token/orderId já vinculado a outro usuário {OtherUser} (caller={UserId}, provider={Provider})",
                        tokenOwner.UsuarioId, userId, provider);
                    return BadRequest(new PurchaseVerificationResponse
                    {
                        Success = false,
                        Message = "Esta compra já está vinculada a outra conta."
                    });
                }

                if (existingSubscription == null)
                {
                    // NOVA subscription do CALLER: grava com providerData do validator.
                    var newSubscription = new BillUsuario
                    {
                        UsuarioId = userId,
                        BillId = bill.BillId,
                        BillUsuarioDescricao = $"{storeReceiptLabel} - {request.OrderId}",
                        BillUsuarioValor = bill.BillValores?.FirstOrDefault(v => v.BillValorStatus)?.BillValorRs ?? 0m,
                        BillUsuarioStatus = true,
                        ExpirationDate = targetExpiration,
                        AutoRenew = validation.AutoRenewing || !validation.IsValid, // Sandbox = true
                        PurchaseToken = request.PurchaseToken,
                        OrderId = request.OrderId,
                        Provider = provider,
                        MetodoPagamento = isAppleReceipt ? "iap_apple" : "iap_google",
                        LifecycleStatus = targetStatus,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow
                    };
                    _context.BillUsuarios.Add(newSubscription);
                    _logger.LogInformation("Nova assinatura criada para usuário {UserId} (status={Status}, exp={Exp})", userId, targetStatus, targetExpiration);
                }
                else if (!validation.IsValid && existingSubscription.LifecycleStatus == "ACTIVE"
                    && existingSubscription.ExpirationDate > DateTime.UtcNow.AddHours(48))
                {
                    // SAFETY: estamos no modo legado trust-the-client e a sub existente
                    // está ACTIVE com >48h de vigência. Re-verify por curiosidade/
                    // reconfiguração NÃO pode sobrescrever sub válida nem degradar a
                    // expiração. Mantém sub intacta, atualiza só tokens de auditoria.
                    existingSubscription.PurchaseToken = request.PurchaseToken;
                    existingSubscription.OrderId = request.OrderId;
                    existingSubscription.UpdatedAt = DateTime.UtcNow;
                    _logger.LogInformation(
                        "VerifyPurchase: existing ACTIVE sub preservada (user={UserId}, exp={Exp})",
                        userId, existingSubscription.ExpirationDate);
                    // Retorna expiração REAL da sub ativa para o app não rebaixar a UI
                    // mostrando data antiga do validator (regression view-only).
                    targetExpiration = existingSubscription.ExpirationDate!.Value;
                }
                else
                {
                    // RE-VERIFY de assinatura existente do CALLER: reativa/renova com
                    // os dados do validator (providerData do caller SEMPRE ganha).
                    var lapsed = existingSubscription.ExpirationDate < DateTime.UtcNow.AddDays(-30);
                    existingSubscription.BillUsuarioStatus = true;
                    existingSubscription.ExpirationDate = targetExpiration;
                    existingSubscription.AutoRenew = validation.AutoRenewing || !validation.IsValid;
                    existingSubscription.PurchaseToken = request.PurchaseToken;
                    existingSubscription.OrderId = request.OrderId;
                    existingSubscription.Provider = provider;
                    existingSubscription.BillUsuarioDescricao = $"{storeReceiptLabel} - {request.OrderId}";
                    // REATIVAÇÃO: o cancel (usuário) ou o cron (graça esgotada) pode ter
                    // deixado estes campos stale — nulos na reativação para a sub nova
                    // nascer 100% válida.
                    existingSubscription.ProviderSubscriptionId = null;
                    existingSubscription.MetodoPagamento = isAppleReceipt ? "iap_apple" : "iap_google";
                    existingSubscription.LifecycleStatus = targetStatus;
                    existingSubscription.CanceledAt = null;
                    existingSubscription.CancelReason = null;
                    existingSubscription.UpdatedAt = DateTime.UtcNow;

                    if (lapsed)
                    {
                        // RE-SUBSCRIBE depois de >30d lapsed: aceita preço atual (rate hike natural)
                        // O usuário está re-entrando, então recebe o plano na lista atual.
                        var currentPrice = bill.BillValores?.FirstOrDefault(v => v.BillValorStatus)?.BillValorRs;
                        if (currentPrice.HasValue)
                        {
                            var oldPrice = existingSubscription.BillUsuarioValor;
                            existingSubscription.BillUsuarioValor = currentPrice.Value;
                            _logger.LogInformation("Re-subscribe after lapse (>30d) for user {UserId}: price {Old} -> {New}", userId, oldPrice, currentPrice.Value);
                        }
                    }
                    else
                    {
                        _logger.LogInformation("Renewal for user {UserId}: preserving BillUsuarioValor={Price} (grandfathered)",
                            userId, existingSubscription.BillUsuarioValor);
                    }
                }

                // Loaded after the subscription changes so the same SaveChanges commits both.
                // Later, the notification uses it too.
                var usuario = await _context.Usuarios.FindAsync(userId);
                // Fills the bank limit only when it is unset, and never overwrites a value already
                // stored for the user.
                if (usuario != null && usuario.MaxPluggyBancos == null)
                {
                    usuario.MaxPluggyBancos = 2;
                }
                // The subscription row and the MaxPluggyBancos default are committed together
                // here. Payment history, Discord and conflict detection all run after the commit,
                // so their failures never undo an activation.
                await _context.SaveChangesAsync();

                // Registra o pagamento no histórico de cobrança.
                // Falha do registro NAO bloqueia o VerifyPurchase — auditoria eh best-effort.
                if (!string.IsNullOrEmpty(request.OrderId))
                {
                    try
                    {
                        // For a new subscription, existingSubscription is null, so the chain goes
                        // from the active plan price straight to 0.
                        var valorReal = bill.BillValores?.FirstOrDefault(v => v.BillValorStatus)?.BillValorRs
                                        ?? existingSubscription?.BillUsuarioValor
                                        ?? 0m;
                        await _billingHistory.RecordPaymentAsync(
                            usuarioId: userId,
                            billId: bill.BillId,
                            provider: provider,
                            providerPaymentId: request.OrderId,
                            valorBruto: valorReal,
                            status: "approved",
                            providerRawType: "verify_purchase",
                            moeda: "BRL",
                            metodoPagamento: isAppleReceipt ? "iap_apple" : "iap_google",
                            pagoEm: DateTime.UtcNow);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex,
                            "Falha ao registrar BillPagamento (nao bloqueia VerifyPurchase) user={UserId}",
                            userId);
                    }
                }

                try
                {
                    if (usuario != null)
                    {
                        var statusSuffix = targetStatus == "ACTIVE" ? string.Empty : " [PENDING_VERIFICATION]";
                        await _discordService.SendNewPremiumNotificationAsync(usuario.UsuarioNome, usuario.UsuarioEmail, (bill.BillNombre ?? "Premium") + statusSuffix, storeReceiptLabel);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to send admin premium notification for user {UserId}", userId);
                }

                // CONFLICT DETECTOR (V-M4 / V-X3 / V-M5): se acabou de virar Premium
                // por IAP, dispara scan para detectar se há outro user Premium com
                // mesmo CPF/PIX/Google/contas bancárias. Falha do scan não bloqueia
                // a resposta do verify.
                if (validation.IsValid)
                {
                    try
                    {
                        var bu = existingSubscription;
                        // A new subscription is not tracked in existingSubscription, so its row is
                        // reloaded after the commit, with Bill included, before scanning.
                        if (bu is null)
                        {
                            bu = await _context.BillUsuarios
                                .Include(b => b.Bill)
                                .FirstOrDefaultAsync(b => b.UsuarioId == userId && b.BillId == bill.BillId);
                        }
                        if (bu is not null)
                        {
                            await _conflictDetector.DetectAfterIapActivationAsync(
                                userId, bu, default);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex,
                            "Conflict detector falhou para user {UserId}", userId);
                    }
                }

                var finalStatus = new SubscriptionStatusDTO
                {
                    IsPremium = true,
                    PlanName = bill.BillNombre,
                    ExpirationDate = targetExpiration,
                    AutoRenew = true,
                    DaysRemaining = (int)(targetExpiration - DateTime.UtcNow).TotalDays
                };

                return Ok(new PurchaseVerificationResponse
                {
                    Success = true,
                    Message = "Compra verificada e assinatura ativada!",
                    Subscription = finalStatus
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao verificar compra");
                return StatusCode(500, new PurchaseVerificationResponse
                {
                    Success = false,
                    Message = "Erro ao processar compra"
                });
            }
        }

        [HttpGet("PluggyLimit")]
        public async Task<ActionResult<PluggyLimitDTO>> GetPluggyLimit()
        {
            var userIdClaim = User.FindFirst("UsuarioId")?.Value;
            if (string.IsNullOrEmpty(userIdClaim) || !short.TryParse(userIdClaim, out short userId))
                return Unauthorized();

            var ent = await _entitlements.GetAsync(userId);
            var maxBancos = ent.OpenFinanceMax;
            var currentCount = await _context.PluggyConnections.CountAsync(c => c.UsuarioId == userId && c.Status != "DISCONNECTED");

            return Ok(new PluggyLimitDTO
            {
                MaxBancos = maxBancos,
                CurrentCount = currentCount,
                CanConnectMore = currentCount < maxBancos
            });
        }

        /// <summary>
        /// Retorna o status da assinatura do usuário
        /// </summary>
        [HttpGet("SubscriptionStatus")]
        public async Task<ActionResult<SubscriptionStatusDTO>> GetSubscriptionStatus()
        {
            try
            {
                var userIdClaim = User.FindFirst("UsuarioId")?.Value;
                if (string.IsNullOrEmpty(userIdClaim) || !short.TryParse(userIdClaim, out short userId))
                {
                    return Unauthorized();
                }

                // Entitlements (trial = Premium completo; bancos via granularidade)
                var ent = await _entitlements.GetAsync(userId);

                // Busca assinatura ativa mais recente; prazo vencido é tratado abaixo
                var subscription = await _context.BillUsuarios
                    .Include(bu => bu.Bill)
                    .ThenInclude(b => b.BillValores)
                    .Where(bu => bu.UsuarioId == userId && bu.BillUsuarioStatus)
                    .OrderByDescending(bu => bu.ExpirationDate)
                    .FirstOrDefaultAsync();

                // An expiration in the past counts as not premium, even if BillUsuarioStatus is
                // still true. A null expiration is not treated as expired.
                if (subscription == null || (subscription.ExpirationDate.HasValue && subscription.ExpirationDate.Value < DateTime.UtcNow))
                {
                    var emptyStatus = new SubscriptionStatusDTO
                    {
                        IsPremium = false,
                        PlanName = null,
                        ExpirationDate = null,
                        AutoRenew = false,
                        DaysRemaining = 0
                    };
                    return Ok(WithEntitlements(emptyStatus, ent));
                }

                // A subscription without an expiration is reported with 999 days remaining.
                var daysRemaining = subscription.ExpirationDate.HasValue ? (int)(subscription.ExpirationDate.Value - DateTime.UtcNow).TotalDays : 999;

                // Compara o preço travado do usuário com o preço atual do plano
                var currentBillValue = subscription.Bill.BillValores?
                    .Where(v => v.BillValorStatus)
                    .OrderByDescending(v => v.BillValorData)
                    .Select(v => (decimal?)v.BillValorRs)
                    .FirstOrDefault();

                // A locked price of 0 never counts as legacy. Example: locked 9.90 against a
                // current 14.90 gives true, and locked 14.90 against 14.90 gives false.
                var isLegacyPrice = currentBillValue.HasValue
                    && subscription.BillUsuarioValor > 0
                    && subscription.BillUsuarioValor < currentBillValue.Value;

                // Pagamento manual (PIX/Boleto do Mercado Pago) nao tem renovacao automatica:
                // o app precisa avisar o usuario ANTES de expirar.
                var isManual = subscription.Provider == "MERCADO_PAGO"
                    && (subscription.MetodoPagamento == "pix" || subscription.MetodoPagamento == "boleto");
                // Only Mercado Pago PIX or boleto subscriptions are flagged. Thanks to truncation,
                // 7.9 days left counts as 7 and triggers the warning. Expired subscriptions never
                // reach this point.
                var needsRenewalSoon = isManual && daysRemaining <= 7;

                var status = new SubscriptionStatusDTO
                {
                    IsPremium = true,
                    PlanName = subscription.Bill.BillNombre,
                    ExpirationDate = subscription.ExpirationDate,
                    AutoRenew = subscription.AutoRenew,
                    DaysRemaining = daysRemaining,
                    LockedPrice = subscription.BillUsuarioValor,
                    IsLegacyPrice = isLegacyPrice,
                    Provider = subscription.Provider,
                    MetodoPagamento = subscription.MetodoPagamento,
                    BillId = subscription.BillId,
                    LifecycleStatus = subscription.LifecycleStatus,
                    IsManualRenewal = isManual,
                    NeedsRenewalSoon = needsRenewalSoon
                };
                return Ok(WithEntitlements(status, ent));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar status de assinatura");
                return StatusCode(500, new { message = "Erro ao buscar status" });
            }
        }

        /// <summary>Acrescenta os campos de trial/feature-flags de entitlement.</summary>
        private static SubscriptionStatusDTO WithEntitlements(SubscriptionStatusDTO dto, Entitlements ent)
        {
            dto.IsTrial = ent.IsTrial;
            dto.TrialEndsAt = ent.TrialEndsAt;
            dto.TrialDaysRemaining = ent.TrialDiasRestantes;
            dto.HasPremiumFeatures = ent.PremiumFeatures;
            dto.AiEnabled = ent.AiEnabled;
            // int.MaxValue stands for "unlimited" and goes out to the client as -1. OpenFinanceMax
            // is passed through without this mapping.
            dto.ContasMax = ent.ContasMax == int.MaxValue ? -1 : ent.ContasMax;
            dto.CartoesMax = ent.CartoesMax == int.MaxValue ? -1 : ent.CartoesMax;
            dto.OpenFinanceMax = ent.OpenFinanceMax;
            dto.JaTeveTrial = ent.JaTeveTrial;
            dto.TrialExpirado = ent.TrialExpirado;
            return dto;
        }

    }
}
