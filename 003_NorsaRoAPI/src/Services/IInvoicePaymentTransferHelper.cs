/*
 * Declares one async call that turns an InvoicePaymentInput into an InvoicePaymentResult.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services;

public interface IInvoicePaymentTransferHelper
{
    Task<InvoicePaymentResult> CreateAsync(InvoicePaymentInput input);
}
