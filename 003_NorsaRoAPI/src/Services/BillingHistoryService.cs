/*
 * Records payment events from a payment provider in the BillPagamentos table, keyed by the pair of
 * provider and provider payment id. RecordPaymentAsync looks that pair up and either updates the
 * existing row or inserts a new one, so repeated notifications for one payment change a single row
 * instead of adding rows. RecordRefundAsync and RecordChargebackAsync only update a row that
 * already exists and otherwise log a warning, so a payment must be recorded before its refund or
 * chargeback can be. Each method saves through the injected context by itself.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services;

/// <summary>
/// Registra cada cobranca processada. Usa UPSERT idempotente por (provider, providerPaymentId).
/// </summary>
public class BillingHistoryService : IBillingHistoryService
{
    private readonly AlvaVanContext _context;
    private readonly ILogger<BillingHistoryService> _logger;

    public BillingHistoryService(AlvaVanContext context, ILogger<BillingHistoryService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task RecordPaymentAsync(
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
        CancellationToken ct = default)
    {
        // Null or whitespace identifiers cannot serve as the lookup key, so the call logs a
        // warning and returns without touching the database.
        if (string.IsNullOrWhiteSpace(provider) || string.IsNullOrWhiteSpace(providerPaymentId))
        {
            _logger.LogWarning(
                "BillingHistory: skip - provider/providerPaymentId vazio (provider={Provider}, id={Id})",
                provider, providerPaymentId);
            return;
        }

        var existing = await _context.BillPagamentos
            .FirstOrDefaultAsync(p => p.Provider == provider && p.ProviderPaymentId == providerPaymentId, ct);

        if (existing != null)
        {
            // Status is always overwritten, while the other fields keep their stored value when
            // the new argument is null, so a later event that carries fewer details does not erase
            // earlier ones.
            existing.Status = status;
            existing.StatusDetail = statusDetail ?? existing.StatusDetail;
            existing.ProviderRawType = providerRawType ?? existing.ProviderRawType;
            existing.PagoEm = pagoEm ?? existing.PagoEm;
            existing.TaxaProvider = taxaProvider ?? existing.TaxaProvider;
            // Net value is recomputed only when a fee arrives, for example gross 100.00 and fee
            // 3.49 give 96.51; the gross value passed in is used for this subtraction, but
            // ValorBruto, the user, bill, currency, method and payload hash are not changed on
            // this path.
            if (taxaProvider.HasValue)
                existing.ValorLiquido = valorBruto - taxaProvider.Value;
            existing.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            // A new row takes every argument as given; ValorLiquido stays null when no fee is
            // supplied.
            var novo = new BillPagamento
            {
                UsuarioId = usuarioId,
                BillId = billId,
                Provider = provider,
                ProviderPaymentId = providerPaymentId,
                ProviderRawType = providerRawType,
                ValorBruto = valorBruto,
                TaxaProvider = taxaProvider,
                ValorLiquido = taxaProvider.HasValue ? valorBruto - taxaProvider.Value : null,
                Moeda = moeda,
                Status = status,
                StatusDetail = statusDetail,
                MetodoPagamento = metodoPagamento,
                PagoEm = pagoEm,
                PayloadHash = payloadHash,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            _context.BillPagamentos.Add(novo);
            _logger.LogInformation(
                "BillingHistory: nova cobranca registrada user={UserId} bill={BillId} provider={Provider} id={ProviderId} valor={Valor}",
                usuarioId, billId, provider, providerPaymentId, valorBruto);
        }

        // One save covers either the update or the insert.
        await _context.SaveChangesAsync(ct);
    }

    public async Task RecordRefundAsync(
        string provider,
        string providerPaymentId,
        DateTime reembolsadoEm,
        decimal? valorReembolsado = null,
        CancellationToken ct = default)
    {
        var existing = await _context.BillPagamentos
            .FirstOrDefaultAsync(p => p.Provider == provider && p.ProviderPaymentId == providerPaymentId, ct);

        // Nothing is created for an unknown pair, so the refund is dropped after the warning.
        if (existing == null)
        {
            _logger.LogWarning(
                "BillingHistory: refund sem cobranca correspondente provider={Provider} id={Id}",
                provider, providerPaymentId);
            return;
        }

        // A later RecordPaymentAsync for the same pair would replace this status with its own.
        existing.Status = "refunded";
        existing.ReembolsadoEm = reembolsadoEm;
        // Without an amount, the whole gross value counts as refunded; a 100.00 payment with no
        // amount gives ValorReembolsado 100.00.
        existing.ValorReembolsado = valorReembolsado ?? existing.ValorBruto;
        existing.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);
        _logger.LogInformation(
            "BillingHistory: reembolso registrado provider={Provider} id={Id} valor={Valor}",
            provider, providerPaymentId, existing.ValorReembolsado);
    }

    public async Task RecordChargebackAsync(
        string provider,
        string providerPaymentId,
        DateTime chargebackEm,
        CancellationToken ct = default)
    {
        var existing = await _context.BillPagamentos
            .FirstOrDefaultAsync(p => p.Provider == provider && p.ProviderPaymentId == providerPaymentId, ct);

        if (existing == null)
        {
            _logger.LogWarning(
                "BillingHistory: chargeback sem cobranca correspondente provider={Provider} id={Id}",
                provider, providerPaymentId);
            return;
        }

        // Only the status, the chargeback date and the update time change; the amounts stay as
        // recorded, and unlike the refund path no information log is written.
        existing.Status = "charged_back";
        existing.ChargebackEm = chargebackEm;
        existing.UpdatedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);
    }
}
