/*
 * Declares bill payment detection for a user, returning BillPaymentMatch values in a dictionary
 * keyed by long.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using System.Text.Json;

namespace NorsaRo.API.Services;

public interface IPluggyBillPaymentDetector
{
    Task<Dictionary<long, BillPaymentMatch>> DetectAsync(short usuarioId, CancellationToken ct = default);
}
