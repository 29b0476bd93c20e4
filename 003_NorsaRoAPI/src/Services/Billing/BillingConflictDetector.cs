/*
 * Resolves overlap between a Mercado Pago subscription and a Google Play or App Store subscription
 * for the same user, in both directions. Each detection method loads the user's active rows of the
 * other kind from the context and changes their lifecycle fields. It saves all of them in one
 * SaveChangesAsync call, and only then sends an audit entry, an in-app alert, an email and a
 * Discord message for each changed row. Every notification channel sits in its own try/catch, so a
 * failure is only logged and never undoes the saved state. The reminder method writes nothing to
 * the database and only re-sends notifications for a store renewal.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services.MercadoPago;

namespace NorsaRo.API.Services.Billing;

/// <summary>
/// Detecta e resolve conflitos "Mercado Pago + IAP ativos em paralelo", que aconteciam
/// quando um user pagava via cartao (MP) e depois comprava via Google Play/App Store.
/// Antes disso, ambos os sistemas iam cobrando, e o user pagava em dobro.
///
/// Fluxo:
///   - User paga MP → marca IAP como SUPERSEDED → user eh avisado pra cancelar
///     a assinatura na store e continua com acesso MP normalmente.
///   - User compra IAP quando ja tem MP ativo → backend cancela MP → marca MP como
///     CANCELED (ou CANCEL_PENDING se a cancelacao no MP falhar) → user migra pra IAP.
///   - Se a store renovar uma IAP ja SUPERSEDED, o user eh avisado de novo da
///     cobranca dupla.
/// </summary>
public sealed class BillingConflictDetector : IBillingConflictDetector
{
    private readonly AlvaVanContext _db;
    private readonly IAlertaService _alerta;
    private readonly IEmailService _email;
    private readonly IDiscordNotificationService _discord;
    private readonly IMercadoPagoClient _mp;
    /// <summary>
    /// Optional dependency: every use checks for null first, so the detector works without an audit
    /// logger registered.
    /// </summary>
    private readonly IAppAuditLogger? _audit;
    private readonly ILogger<BillingConflictDetector> _logger;

    /// <summary>
    /// Store subscription pages sent to the user as cancelUrl; APPLE picks the App Store page and
    /// any other provider gets the Google Play page.
    /// </summary>
    private const string GoogleCancelUrl = "https://play.google.com/store/account/subscriptions";
    private const string AppleCancelUrl = "https://apps.apple.com/account/subscriptions";

    /// <summary>
    /// audit defaults to null, so the class can be built even when no audit logger is available.
    /// </summary>
    public BillingConflictDetector(
        AlvaVanContext db,
        IAlertaService alerta,
        IEmailService email,
        IDiscordNotificationService discord,
        IMercadoPagoClient mp,
        ILogger<BillingConflictDetector> logger,
        IAppAuditLogger? audit = null)
    {
        _db = db;
        _alerta = alerta;
        _email = email;
        _discord = discord;
        _mp = mp;
        _logger = logger;
        _audit = audit;
    }

    /// <summary>
    /// Called after a Mercado Pago subscription becomes active. It marks the user's live store
    /// subscriptions as superseded and tells the user to cancel them in the store. Nothing on the
    /// Mercado Pago side is changed.
    /// </summary>
    public async Task DetectAfterMpActivationAsync(short userId, BillUsuario newMpSub, CancellationToken ct = default)
    {
        // One timestamp is taken once, so the expiration filter and every CanceledAt/UpdatedAt set
        // in this call use the same instant.
        var now = DateTime.UtcNow;

        // A store row counts as live only if its status flag is true, its lifecycle is ACTIVE and
        // it has no expiration or a future one; a row that expired one minute before now is
        // ignored.
        var activeIaps = await _db.BillUsuarios
            .Include(b => b.Bill)
            .Where(b => b.UsuarioId == userId
                && (b.Provider == "GOOGLE" || b.Provider == "APPLE")
                && b.LifecycleStatus == "ACTIVE"
                && b.BillUsuarioStatus
                && (b.ExpirationDate == null || b.ExpirationDate > now))
            .ToListAsync(ct);

        // No live store subscription means no conflict, so nothing is written and nothing is sent.
        if (activeIaps.Count == 0) return;

        // The user is looked up before any row changes; if the user is missing, the method returns
        // with every store row left as it was.
        var usuario = await _db.Usuarios.FindAsync(new object[] { userId }, ct);
        if (usuario == null) return;

        // Falls back to a fixed plan name when the Bill navigation is null.
        var mpPlanName = newMpSub.Bill?.BillNombre ?? "MoneyGenie Premium";

        foreach (var iap in activeIaps)
        {
            if (iap.LifecycleStatus == "SUPERSEDED") continue;

            iap.LifecycleStatus = "SUPERSEDED";
            iap.AutoRenew = false;
            iap.CanceledAt = now;
            // The Mercado Pago subscription is recorded by its user id and bill id pair, plus the
            // plan name, because the reason text is the only link kept between the two rows.
            iap.CancelReason = $"Substituida por MERCADO_PAGO (BillUsuario MP id virtual={newMpSub.UsuarioId}/{newMpSub.BillId}, mpPlan={mpPlanName})";
            iap.UpdatedAt = now;

            _logger.LogWarning(
                "[BillingConflict] IAP {Provider} bill={IapBill} marcada SUPERSEDED por MP bill={MpBill} (user={User}, iapExpira={Exp})",
                iap.Provider, iap.BillId, newMpSub.BillId, userId, iap.ExpirationDate);
        }

        // All superseded rows are committed together before any notification, so a failing channel
        // below can't leave rows half-marked.
        await _db.SaveChangesAsync(ct);

        // Notifica depois de commit (best-effort, nao bloqueia o flow principal)
        foreach (var iap in activeIaps.Where(i => i.CancelReason?.Contains("Substituida por MERCADO_PAGO") ?? false))
        {
            // Any provider other than APPLE is shown to the user as Google Play.
            var storeName = iap.Provider == "APPLE" ? "App Store" : "Google Play";
            var cancelUrl = iap.Provider == "APPLE" ? AppleCancelUrl : GoogleCancelUrl;

            // Audit trail permanente. Util no pos-mortem de refund/suporte.
            try
            {
                // The JSON extra holds the store order id and expiration, so the double charge can
                // be traced later without joining tables.
                if (_audit != null)
                {
                    await _audit.LogWarnAsync(
                        "BILLING",
                        "IAP_SUPERSEDED",
                        $"IAP {iap.Provider} substituida por MP",
                        userId,
                        System.Text.Json.JsonSerializer.Serialize(new {
                            iapStore = iap.Provider,
                            iapBill = iap.BillId,
                            iapExpiration = iap.ExpirationDate,
                            orderId = iap.OrderId,
                            mpBill = newMpSub.BillId,
                            mpPlanName,
                            storeName,
                        }),
                        null);
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "[BillingConflict] audit log falhou"); }

            // Avisa que ele ainda tem IAP ativa e precisa cancelar la pra nao ser cobrado em dobro
            try
            {
                // Each channel has its own try/catch, so a failed alert still lets the email and
                // Discord steps run. A null expiration shows the text "em breve" instead of a
                // date.
                await _alerta.CriarEEnviarAlertaAsync(userId, "warning",
                    "Cancele sua assinatura antiga",
                    $"Sua nova assinatura {mpPlanName} pelo Mercado Pago esta ativa. Voce ainda tem assinatura na {storeName} ate {iap.ExpirationDate?.ToString("dd/MM/yyyy") ?? "em breve"} — cancele la para nao ser cobrado em dobro.",
                    new Dictionary<string, string>
                    {
                        ["cancelUrl"] = cancelUrl,
                        ["store"] = storeName,
                    });
            }
            catch (Exception ex) { _logger.LogError(ex, "[BillingConflict] alerta in-app falhou"); }

            try
            {
                // The user's name is sent as an empty string when null; the email address is
                // passed unchanged.
                await _email.SendIapSupersededByMpAsync(
                    usuario.UsuarioEmail,
                    usuario.UsuarioNome ?? "",
                    storeName,
                    iap.ExpirationDate,
                    mpPlanName,
                    cancelUrl);
            }
            catch (Exception ex) { _logger.LogError(ex, "[BillingConflict] email falhou"); }

            try
            {
                // With a null ExpirationDate, the dd/MM/yyyy format in the interpolation renders
                // as an empty string and does not throw.
                await _discord.SendBillingConflictNotificationAsync(
                    usuario.UsuarioNome ?? "?",
                    usuario.UsuarioEmail ?? "?",
                    "MP_REPLACES_IAP",
                    $"IAP {iap.Provider} ativa ate {iap.ExpirationDate:dd/MM/yyyy} (orderId={iap.OrderId}). Novo MP: {mpPlanName}. User avisado pra cancelar.");
            }
            catch (Exception ex) { _logger.LogError(ex, "[BillingConflict] Discord falhou"); }
        }
    }

    /// <summary>
    /// Called after a store subscription becomes active. It cancels the user's active Mercado Pago
    /// subscriptions remotely, records each result locally, and then notifies the user and the
    /// team.
    /// </summary>
    public async Task DetectAfterIapActivationAsync(short userId, BillUsuario newIapSub, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;

        // Busca MPs ativos do user. Sem filtrar por ExpirationDate — se o user
        // comprou IAP enquanto MP tava "ativo" (incluindo em retry window do
        // PastDue), a IAP toma precedencia. Recorrencia duplicada eh pior que
        // ficar sem o MP por X dias.
        var activeMps = await _db.BillUsuarios
            .Include(b => b.Bill)
            .Where(b => b.UsuarioId == userId
                && b.Provider == "MERCADO_PAGO"
                && b.LifecycleStatus == "ACTIVE"
                && b.BillUsuarioStatus)
            .ToListAsync(ct);

        // Without an active Mercado Pago row there is nothing to cancel, so the method returns
        // before any remote call.
        if (activeMps.Count == 0) return;

        var usuario = await _db.Usuarios.FindAsync(new object[] { userId }, ct);
        if (usuario == null) return;

        // The new subscription's provider decides the store name used in every message below.
        var storeName = newIapSub.Provider == "APPLE" ? "App Store" : "Google Play";
        var iapPlanName = newIapSub.Bill?.BillNombre ?? "MoneyGenie Premium";

        foreach (var mp in activeMps)
        {
            // Tenta cancelar no Mercado Pago (libera novas compras e evita cobranca futura).
            var canceledOk = false;
            // A row without a provider subscription id gets no remote cancel attempt, so
            // canceledOk stays false and the row ends as CANCEL_PENDING.
            if (!string.IsNullOrEmpty(mp.ProviderSubscriptionId))
            {
                try
                {
                    await _mp.CancelPreapprovalAsync(mp.ProviderSubscriptionId, ct);
                    // Set only when the remote cancel returns without throwing; any exception
                    // leaves the row for the CANCEL_PENDING path.
                    canceledOk = true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "[BillingConflict] CancelPreapproval falhou (user={User}, mpSub={Sub}) — marcando CANCEL_PENDING",
                        userId, mp.ProviderSubscriptionId);

                    if (_audit != null)
                    {
                        try
                        {
                            // The audit write is wrapped in an empty catch, so a failing audit
                            // can't stop the row from being marked CANCEL_PENDING below.
                            await _audit.LogErrorAsync(
                                "BILLING",
                                "MP_CANCEL_FAILED",
                                ex,
                                userId,
                                null,
                                null,
                                null,
                                $"{{\"mpSub\":\"{mp.ProviderSubscriptionId}\"}}",
                                null);
                        }
                        catch { }
                    }
                }
            }

            // Marca MP como CANCELED (ou CANCEL_PENDING se a API MP falhou) no banco local
            mp.LifecycleStatus = canceledOk ? "CANCELED" : "CANCEL_PENDING";
            // AutoRenew, CanceledAt and CancelReason are set the same way whether or not the
            // remote cancel succeeded; only LifecycleStatus tells the two outcomes apart.
            mp.AutoRenew = false;
            mp.CanceledAt = now;
            mp.CancelReason = $"Substituida por {newIapSub.Provider} IAP (bill={newIapSub.BillId})";
            mp.UpdatedAt = now;
        }

        // One save commits every Mercado Pago row, so the loop below reads each row's final
        // status, including CANCEL_PENDING.
        await _db.SaveChangesAsync(ct);

        // Notifica depois de commit (best-effort, nao bloqueia o flow principal)
        foreach (var mp in activeMps)
        {
            try
            {
                if (_audit != null)
                {
                    var extra = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        mpBill = mp.BillId,
                        mpSub = mp.ProviderSubscriptionId,
                        iapStore = newIapSub.Provider,
                        iapBill = newIapSub.BillId,
                        mpStatus = mp.LifecycleStatus,
                    });

                    await _audit.LogWarnAsync(
                        "BILLING",
                        "MP_SUPERSEDED_BY_IAP",
                        $"MP cancelada em favor de {newIapSub.Provider}",
                        userId,
                        extra,
                        null);
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "[BillingConflict] audit log falhou"); }

            try
            {
                // The alert is "success" only after a confirmed remote cancel. CANCEL_PENDING gets
                // "warning" and asks the user to cancel in Mercado Pago by hand.
                var mpCanceled = mp.LifecycleStatus == "CANCELED";
                await _alerta.CriarEEnviarAlertaAsync(userId, mpCanceled ? "success" : "warning",
                    "Assinatura migrada",
                    mpCanceled
                        ? $"Sua assinatura {iapPlanName} via {storeName} esta ativa. Sua assinatura anterior no Mercado Pago foi cancelada automaticamente."
                        : $"Sua assinatura {iapPlanName} via {storeName} esta ativa. Nao conseguimos cancelar automaticamente sua assinatura anterior no Mercado Pago — cancele la para nao ser cobrado em dobro.",
                    null);
            }
            catch (Exception ex) { _logger.LogError(ex, "[BillingConflict] alerta in-app falhou"); }

            try
            {
                // The confirmation email goes out only for CANCELED; a CANCEL_PENDING row gets
                // just the in-app alert and the Discord message.
                if (mp.LifecycleStatus == "CANCELED")
                    await _email.SendMpCanceledByIapAsync(usuario.UsuarioEmail, usuario.UsuarioNome ?? "", storeName, iapPlanName);
            }
            catch (Exception ex) { _logger.LogError(ex, "[BillingConflict] email falhou"); }

            try
            {
                // The Discord text carries the final status and shows "-" when the row had no
                // subscription id, so failed cancels can be found in the team channel.
                await _discord.SendBillingConflictNotificationAsync(
                    usuario.UsuarioNome ?? "?",
                    usuario.UsuarioEmail ?? "?",
                    "IAP_REPLACES_MP",
                    $"MP {mp.LifecycleStatus} (subId={mp.ProviderSubscriptionId ?? "-"}). Nova IAP: {newIapSub.Provider} {iapPlanName}.");
            }
            catch (Exception ex) { _logger.LogError(ex, "[BillingConflict] Discord falhou"); }
        }
    }

    /// <summary>
    /// Used when a store renews a subscription that was already superseded. It does not read or
    /// change that subscription's state, so the caller must have made that check first. It only
    /// sends notifications.
    /// </summary>
    public async Task SendDoubleChargeReminderAsync(short userId, BillUsuario renewedIapSub, CancellationToken ct = default)
    {
        // A missing user ends the call before any audit entry or notification.
        var usuario = await _db.Usuarios.FindAsync(new object[] { userId }, ct);
        if (usuario == null) return;

        var storeName = renewedIapSub.Provider == "APPLE" ? "App Store" : "Google Play";
        var cancelUrl = renewedIapSub.Provider == "APPLE" ? AppleCancelUrl : GoogleCancelUrl;

        try
        {
            // Audit trail — anomalia operacional (Google Play/Apple cobrou de novo
            // apos supersedida, indicando que user nao cancelou manualmente o IAP).
            if (_audit != null)
            {
                // Recorded as an anomaly rather than a warning, with the renewal's order id and
                // new expiration in the JSON.
                await _audit.LogAnomalyAsync(
                    "BILLING",
                    "IAP_DOUBLE_CHARGE_RENEWAL",
                    System.Text.Json.JsonSerializer.Serialize(new {
                        store = renewedIapSub.Provider,
                        iapBill = renewedIapSub.BillId,
                        orderId = renewedIapSub.OrderId,
                        newExpiration = renewedIapSub.ExpirationDate,
                    }),
                    userId);
            }
        }
        catch (Exception ex) { _logger.LogError(ex, "[BillingConflict] audit log falhou"); }

        try
        {
            // Uses "error" severity, the strongest of the three levels this class sends, because
            // money has already been charged twice.
            await _alerta.CriarEEnviarAlertaAsync(userId, "error",
                "Cobranca duplicada detectada",
                $"A {storeName} cobrou voce de novo apesar de ja ter assinatura no Mercado Pago. Cancele agora para parar futuras cobrancas.",
                new Dictionary<string, string>
                {
                    ["cancelUrl"] = cancelUrl,
                    ["store"] = storeName,
                });
        }
        catch (Exception ex) { _logger.LogError(ex, "[BillingConflict] alerta in-app falhou"); }

        try
        {
            await _email.SendIapDoubleChargeReminderAsync(
                usuario.UsuarioEmail, usuario.UsuarioNome ?? "", storeName, cancelUrl);
        }
        catch (Exception ex) { _logger.LogError(ex, "[BillingConflict] email falhou"); }

        try
        {
            // Reuses the MP_REPLACES_IAP event tag, so the team can group these renewals with the
            // original conflict.
            await _discord.SendBillingConflictNotificationAsync(
                usuario.UsuarioNome ?? "?",
                usuario.UsuarioEmail ?? "?",
                "MP_REPLACES_IAP",
                $"⚠️ Cobranca dupla — IAP {renewedIapSub.Provider} renovou apesar de SUPERSEDED. User reavisado.");
        }
        catch (Exception ex) { _logger.LogError(ex, "[BillingConflict] Discord falhou"); }
    }
}
