/*
 * Declares purchase validation from a product id, purchase token, nullable order id and package
 * name, producing a PurchaseValidationResult asynchronously.
 */
using Google.Apis.AndroidPublisher.v3; // Pacote Google.Apis.AndroidPublisher.v3 — namespace no csproj
using Google.Apis.AndroidPublisher.v3.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Services.Billing;

public interface IPurchaseValidator
{
    Task<PurchaseValidationResult> ValidateAsync(string productId, string purchaseToken, string? orderId, string packageName, CancellationToken ct = default);
}
