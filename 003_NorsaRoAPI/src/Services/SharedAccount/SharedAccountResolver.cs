/*
 * Works out which accounts a user can reach by combining their own accounts with accepted sharing
 * grants. GetSharedWithMeAsync is the base query. GetAccessibleAccountsAsync adds its rows after
 * the owned ones, and GetSharedKeysAsync turns those rows into owner/account keys.
 * ResolveRoleAsync checks a single account. Grants match accounts on both account id and owner id,
 * and deleted rows on either side are skipped.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services.SharedAccount;

/// <summary>
/// Resolve acessibilidade de contas entre donos, combinando propriedade direta (Conta.UsuarioId)
/// com compartilhamento (ContaCompartilhamento).
/// </summary>
public sealed class SharedAccountResolver : ISharedAccountResolver
{
    private readonly AlvaVanContext _ctx;
    private readonly ContaCompartilhadaFeature _feature;

    public SharedAccountResolver(AlvaVanContext ctx, ContaCompartilhadaFeature feature)
    {
        _ctx = ctx;
        _feature = feature;
    }

    /// <summary>
    /// Reflects the feature flag; of the methods here, only ResolveRoleAsync reads it.
    /// </summary>
    public bool Enabled => _feature.Enabled;

    /// <summary>
    /// Only accepted, non-deleted grants on non-deleted accounts are returned. The owner name comes
    /// from a left join, so it is null when no user row matches.
    /// </summary>
    public async Task<IReadOnlyList<AccessibleAccount>> GetSharedWithMeAsync(short me)
    {
        // The join needs both ContaId and owner to match, so a grant naming an owner who does not
        // own that account yields no row.
        var query =
            from g in _ctx.ContaCompartilhamentos
            where g.ConvidadoUsuarioId == me
               && g.Status == "ACEITO"
               && !g.IsDeleted
            join c in _ctx.Conta on new { Cid = g.ContaId, Uid = g.OwnerUsuarioId } equals new { Cid = c.ContaId, Uid = c.UsuarioId }
            where !c.IsDeleted
            join o in _ctx.Usuarios on c.UsuarioId equals o.UsuarioId into owners
            from o in owners.DefaultIfEmpty()
            select new
            {
                g.ContaId,
                g.OwnerUsuarioId,
                g.Permissao,
                OwnerNome = o != null ? o.UsuarioNome : null,
                g.IncluirNosTotais,
            };

        var items = await query.ToListAsync();
        // Every row here is marked shared, and its role comes from the grant's permission text.
        return items
            .Select(x => new AccessibleAccount(
                ContaId: x.ContaId,
                OwnerUsuarioId: x.OwnerUsuarioId,
                Role: MapRole(x.Permissao),
                IsShared: true,
                OwnerNome: x.OwnerNome,
                IncluirNosTotais: x.IncluirNosTotais))
            .ToList();
    }

    public async Task<IReadOnlyList<AccessibleAccount>> GetAccessibleAccountsAsync(short me)
    {
        var propriasIds = await _ctx.Conta
            .Where(c => c.UsuarioId == me && !c.IsDeleted)
            .Select(c => c.ContaId)
            .ToListAsync();
        // Owned accounts get the Owner role, no owner name and IncluirNosTotais false, and they
        // come before shared ones.
        var owned = propriasIds.Select(id => new AccessibleAccount(id, me, AccessRole.Owner, false, null)).ToList();
        var shared = await GetSharedWithMeAsync(me);
        owned.AddRange(shared);
        return owned;
    }

    public async Task<IReadOnlyList<long>> GetSharedKeysAsync(short me, bool onlyIncludedInTotals)
    {
        var list = await GetSharedWithMeAsync(me);
        // Keys use the same formula as SharedAccountMasking.Key: owner 7 and account 42 give
        // 700042. A short ContaId stays below 100000, so keys do not collide.
        return list
            .Where(s => !onlyIncludedInTotals || s.IncluirNosTotais)
            .Select(s => (long)s.OwnerUsuarioId * 100000L + s.ContaId)
            .ToList();
    }

    public async Task<AccessRole?> ResolveRoleAsync(short me, short ownerUsuarioId, short contaId)
    {
        // The owner check runs before the feature check, so owners resolve even with sharing
        // disabled.
        if (me == ownerUsuarioId) return AccessRole.Owner;
        if (!_feature.Enabled) return null;

        var permissao = await _ctx.ContaCompartilhamentos
            .Where(g => g.ConvidadoUsuarioId == me
                     && g.OwnerUsuarioId == ownerUsuarioId
                     && g.ContaId == contaId
                     && g.Status == "ACEITO"
                     && !g.IsDeleted)
            .Join(
                _ctx.Conta,
                g => new { Cid = g.ContaId, Uid = g.OwnerUsuarioId },
                c => new { Cid = c.ContaId, Uid = c.UsuarioId },
                (g, c) => new { Conta = c, Permissao = g.Permissao })
            .Where(x => !x.Conta.IsDeleted)
            .Select(x => x.Permissao)
            .FirstOrDefaultAsync();

        // Null means no accepted, live grant on a live account was found.
        return permissao is null ? null : MapRole(permissao);
    }

    /// <summary>
    /// Trimming and upper-casing make " colaborador " map to Collaborator; null, empty or any other
    /// value falls back to Viewer.
    /// </summary>
    private static AccessRole MapRole(string? permissao) =>
        (permissao ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            "COLABORADOR" => AccessRole.Collaborator,
            _ => AccessRole.Viewer,
        };
}
