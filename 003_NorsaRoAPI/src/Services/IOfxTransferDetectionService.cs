/*
 * Declares detection of suggested OFX transfer pairs for a user, taking an optional since date and
 * a cancellation token.
 */
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Services;

public interface IOfxTransferDetectionService
{
    Task<List<OfxSuggestedTransferPair>> DetectAsync(
        short usuarioId,
        DateTime? sinceDate = null,
        CancellationToken ct = default);
}
