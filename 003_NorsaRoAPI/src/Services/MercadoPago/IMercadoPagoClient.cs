/*
 * Contract for the Mercado Pago calls: one-off checkout preferences, recurring preapprovals,
 * lookups of payments and authorized payments, cancellation and refunds. Creating and refunding
 * take an idempotency key, so repeating a call with the same key marks it as the same request.
 */
namespace NorsaRo.API.Services.MercadoPago;

public interface IMercadoPagoClient
{
    bool IsConfigured { get; }
    bool IsSandbox { get; }
    Task<MpPreferenceResponse> CreatePreferenceAsync(MpPreferenceRequest req, string idempotencyKey, CancellationToken ct = default);
    Task<MpPreapprovalResponse> CreatePreapprovalAsync(MpPreapprovalRequest req, string idempotencyKey, CancellationToken ct = default);
    Task<MpPaymentResponse> GetPaymentAsync(string paymentId, CancellationToken ct = default);
    Task<MpPreapprovalResponse> GetPreapprovalAsync(string preapprovalId, CancellationToken ct = default);
    Task<MpAuthorizedPaymentResponse> GetAuthorizedPaymentAsync(string authorizedPaymentId, CancellationToken ct = default);
    Task CancelPreapprovalAsync(string preapprovalId, CancellationToken ct = default);
    Task<MpRefund> RefundPaymentAsync(string paymentId, decimal? amount, string idempotencyKey, CancellationToken ct = default);
}
