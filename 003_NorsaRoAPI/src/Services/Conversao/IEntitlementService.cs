/*
 * Declares entitlement lookup for one user or for a batch of user ids; the batch call returns a
 * read-only dictionary keyed by short.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services.Conversao;

public interface IEntitlementService
{
    Task<Entitlements> GetAsync(short usuarioId, CancellationToken ct = default);
    Task<IReadOnlyDictionary<short, Entitlements>> GetManyAsync(IReadOnlyCollection<short> usuarioIds, CancellationToken ct = default);
}
