namespace NorsaRo.API.Services.Conversao;

/// <summary>Cota global de conexões Pluggy (teto geral e pool reservado ao trial).</summary>
public interface IPluggyQuotaGuard
{
    Task<QuotaSnapshot> GetSnapshotAsync(CancellationToken ct = default);
    Task<QuotaDecision> CanConnectAsync(short usuarioId, bool isTrial, CancellationToken ct = default);
    Task CheckAndAlertAsync(CancellationToken ct = default);
}
