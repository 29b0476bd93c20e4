/*
 * Declares suggested transfer pair detection for a user with an optional since date; unlike the
 * OFX variant, it takes no cancellation token.
 */
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Services;

public interface ITransferDetectionService
{
    Task<List<SuggestedTransferPair>> DetectAsync(
        short usuarioId,
        DateTime? sinceDate = null);
}
