using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services.SharedAccount;

/// <summary>
/// Ativação de convites:
///   - Vincula ContaCompartilhamento PENDENTE por email → ConvidadoUsuarioId.
///   - Mantém tudo atrás da feature flag ContaCompartilhada.
/// </summary>
public sealed class InviteActivationService : IInviteActivationService
{
    private readonly AlvaVanContext _ctx;
    private readonly ContaCompartilhadaFeature _feature;

    public InviteActivationService(AlvaVanContext ctx, ContaCompartilhadaFeature feature)
    {
        _ctx = ctx;
        _feature = feature;
    }

    public async Task<int> BindPendingInvitesAsync(string email, short userId)
    {
        // Atalhos: flag desligada ou email inválido → zero vínculos.
        if (!_feature.Enabled) return 0;
        // Stored ConvidadoEmail must already be trimmed and lowercased, since the comparison below
        // is exact equality.
        var norm = (email ?? string.Empty).Trim().ToLowerInvariant();
        // Null, empty or whitespace-only emails bind nothing and never touch the database.
        if (norm.Length == 0) return 0;

        // Busca convites pendentes por email, sem usuário associado ainda.
        var pendentes = await _ctx.ContaCompartilhamentos
            .Where(g =>
                g.ConvidadoEmail == norm &&
                g.ConvidadoUsuarioId == null &&
                g.Status == "PENDENTE" &&
                !g.IsDeleted)
            .ToListAsync();

        // Only invites with no user yet are loaded, so running this again for the same email binds
        // nothing new; Status stays PENDENTE.
        foreach (var g in pendentes)
        {
            g.ConvidadoUsuarioId = userId;
        }

        // SaveChanges is skipped when nothing matched, avoiding an empty round-trip.
        if (pendentes.Count > 0)
        {
            await _ctx.SaveChangesAsync();
        }

        // Returns how many invites were bound, which is 0 when the flag is off or the email is
        // blank.
        return pendentes.Count;
    }
}
