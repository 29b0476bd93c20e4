/*
 * Declares billing history recording. Payments carry user and bill ids. Refunds and chargebacks
 * are identified only by provider and provider payment id, so the payment must be reachable by
 * that pair.
 */
namespace NorsaRo.API.Services
{
    public interface IBillingHistoryService
    {
        /// <summary>
        /// Only the first six arguments are required. Currency defaults to BRL and every other
        /// optional argument defaults to null.
        /// </summary>
        Task RecordPaymentAsync(
            short usuarioId,
            short billId,
            string provider,
            string providerPaymentId,
            decimal valorBruto,
            string status,
            string? providerRawType = null,
            decimal? taxaProvider = null,
            string moeda = "BRL",
            string? statusDetail = null,
            string? metodoPagamento = null,
            DateTime? pagoEm = null,
            string? payloadHash = null,
            CancellationToken ct = default);

        Task RecordRefundAsync(string provider, string providerPaymentId, DateTime reembolsadoEm, decimal? valorReembolsado = null, CancellationToken ct = default);

        Task RecordChargebackAsync(string provider, string providerPaymentId, DateTime chargebackEm, CancellationToken ct = default);
    }
}
