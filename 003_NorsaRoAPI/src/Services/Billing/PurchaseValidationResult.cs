/*
 * Outcome of a store purchase check. Reason explains a rejection, and RawState echoes the payment
 * state.
 */
namespace NorsaRo.API.Services.Billing;

public sealed record PurchaseValidationResult(
    bool IsValid,
    DateTimeOffset? ExpirationDate,
    bool AutoRenewing,
    string? Reason = null,
    string? RawState = null);
