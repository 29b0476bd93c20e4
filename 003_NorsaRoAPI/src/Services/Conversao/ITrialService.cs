/*
 * Grants the Premium trial, expires trials that are due, and reports how many trial days are
 * configured.
 */
namespace NorsaRo.API.Services.Conversao;

/// <summary>Concessão e expiração do trial Premium.</summary>
public interface ITrialService
{
    Task<TrialGrantResult> GrantAsync(short usuarioId, string source, CancellationToken ct = default);
    Task<TrialExpirationReport> ExpireDueAsync(CancellationToken ct = default);
    Task<int> DiasConfiguradosAsync(CancellationToken ct = default);
}
