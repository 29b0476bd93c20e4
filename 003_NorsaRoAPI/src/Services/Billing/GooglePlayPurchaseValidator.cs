using Google;
using Google.Apis.AndroidPublisher.v3;
using Google.Apis.AndroidPublisher.v3.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Microsoft.Extensions.Options;

namespace NorsaRo.API.Services.Billing;

/// <summary>
/// M8.12 — Validação real server-side das compras Google Play.
///
/// Usa google-apis-androidpublisher v3 com OAuth2 de service account.
/// Configuração (appsettings.json):
///
///   "Billing": {
///     "GoogleRealVerificationEnabled": true,
///     "GoogleServiceAccountJsonPath": "service-account.json"
///   }
///
/// Como gerar service account:
///   1. Play Console → API access → Create new service account
///   2. Selecione projeto Google Cloud (ou crie)
///   3. Google Cloud Console → IAM → criar key JSON
///   4. Volte ao Play Console → conceda "View financial data" + "Manage orders" ao service account
///   5. Baixe JSON e coloque em caminho acessível pelo container/app
/// </summary>
public sealed class GooglePlayPurchaseValidator : IPurchaseValidator
{
    private readonly PurchaseValidationOptions _opts;
    private readonly ILogger<GooglePlayPurchaseValidator> _logger;
    /// <summary>
    /// Built at most once, on first use; a null result is cached too, so a missing or bad
    /// credential is not retried until the process restarts.
    /// </summary>
    private readonly Lazy<AndroidPublisherService?> _service;

    public GooglePlayPurchaseValidator(
        IOptions<PurchaseValidationOptions> opts,
        ILogger<GooglePlayPurchaseValidator> logger)
    {
        _opts = opts.Value;
        _logger = logger;
        _service = new Lazy<AndroidPublisherService?>(BuildService);
    }

    private AndroidPublisherService? BuildService()
    {
        try
        {
            GoogleCredential credential;
            // Inline JSON wins over the file path when both are set.
            if (!string.IsNullOrWhiteSpace(_opts.GoogleServiceAccountJson))
            {
                credential = GoogleCredential
                    .FromJson(_opts.GoogleServiceAccountJson)
                    .CreateScoped(AndroidPublisherService.Scope.Androidpublisher);
            }
            else if (!string.IsNullOrWhiteSpace(_opts.GoogleServiceAccountJsonPath)
                     && File.Exists(_opts.GoogleServiceAccountJsonPath))
            {
                // The stream is only needed while the credential is read, so it is disposed as
                // soon as this block exits.
                using var fs = File.OpenRead(_opts.GoogleServiceAccountJsonPath!);
                credential = GoogleCredential
                    .FromStream(fs)
                    .CreateScoped(AndroidPublisherService.Scope.Androidpublisher);
            }
            else
            {
                // Returning null instead of throwing lets ValidateAsync report an invalid result
                // with a reason rather than fail the request.
                _logger.LogError("[GP-VALIDATE] GoogleServiceAccountJson(Path) não configurado");
                return null;
            }

            return new AndroidPublisherService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "MoneyGenie Purchase Validator",
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[GP-VALIDATE] Falha ao construir AndroidPublisherService");
            return null;
        }
    }

    public async Task<PurchaseValidationResult> ValidateAsync(
        string productId,
        string purchaseToken,
        string orderId,
        string packageName,
        CancellationToken ct = default)
    {
        // With the flag off every purchase comes back invalid; the flag is checked before the
        // service is built, so no credential is loaded.
        if (!_opts.GoogleRealVerificationEnabled)
            return new PurchaseValidationResult(false, null, false, "Validação Google desabilitada (feature flag)");

        var svc = _service.Value;
        if (svc is null)
            return new PurchaseValidationResult(false, null, false, "AndroidPublisherService não disponível (credenciais)");

        try
        {
            // Subscriptions API (Google Play Developer API v3)
            // GET /androidpublisher/v3/applications/{packageName}/purchases/subscriptions/{subscriptionId}/tokens/{token}
            var request = svc.Purchases.Subscriptions.Get(packageName, productId, purchaseToken);
            // Only the subscriptions endpoint is queried, so a one-time product token is not found
            // here.
            SubscriptionPurchase sub = await request.ExecuteAsync(ct);

            // Without an expiry there is nothing to compare with the clock, so the purchase is
            // treated as invalid.
            if (sub.ExpiryTimeMillis is null)
            {
                return new PurchaseValidationResult(false, null, false,
                    "expiryTimeMillis ausente", $"paymentState={sub.PaymentState}");
            }

            // Milliseconds since the Unix epoch, e.g. 1700000000000 becomes 2023-11-14 22:13:20
            // UTC.
            var expiresUtc = DateTimeOffset.FromUnixTimeMilliseconds(sub.ExpiryTimeMillis.Value);

            // Em subscriptions, expiryTimeMillis passado = expirado
            if (expiresUtc < DateTimeOffset.UtcNow)
            {
                return new PurchaseValidationResult(false, expiresUtc, false,
                    "Assinatura expirada", $"paymentState={sub.PaymentState}");
            }

            // PaymentState: 0 = pending, 1 = received, 2 = free trial
            bool ok = sub.PaymentState == 1 || sub.PaymentState == 2;
            // A pending or missing payment state is rejected, but the expiry and auto-renew flag
            // are still returned to the caller.
            if (!ok)
            {
                return new PurchaseValidationResult(false, expiresUtc, sub.AutoRenewing ?? false,
                    $"paymentState={sub.PaymentState} (não reconhecido)", $"paymentState={sub.PaymentState}");
            }

            // Confere orderId do Google bate com o que o cliente enviou (sanidade)
            if (!string.IsNullOrEmpty(sub.OrderId) && !string.IsNullOrEmpty(orderId)
                && !sub.OrderId.Equals(orderId, StringComparison.OrdinalIgnoreCase)
                && !sub.OrderId.StartsWith(orderId.Split('.')[0], StringComparison.OrdinalIgnoreCase))
            {
                // A mismatch is only logged and validation still succeeds. The prefix before the
                // first '.' is also accepted, so "GPA.1234" matches "GPA.1234..5".
                _logger.LogWarning("[GP-VALIDATE] orderId divergente. recebido={Local} google={Remote}",
                    orderId, sub.OrderId);
                // Alguns fluxos da Google alteram o orderId levemente entre libs; não bloqueia,
                // mas registra para auditoria
            }

            return new PurchaseValidationResult(true, expiresUtc, sub.AutoRenewing ?? false,
                null, $"paymentState={sub.PaymentState}");
        }
        catch (GoogleApiException gex) when (gex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // A token the store does not know about is a normal invalid result, not an error, so
            // it is not logged.
            return new PurchaseValidationResult(false, null, false,
                "Subscription não encontrada na Google Play", null);
        }
        catch (Exception ex)
        {
            // Any other failure, including cancellation through ct, becomes an invalid result
            // carrying only the exception type name.
            _logger.LogError(ex, "[GP-VALIDATE] Erro ao validar com Google Play (productId={ProductId})", productId);
            return new PurchaseValidationResult(false, null, false, $"Exceção: {ex.GetType().Name}");
        }
    }
}
