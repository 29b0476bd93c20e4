namespace NorsaRo.API.Services.Conversao;

/// <summary>Avisos dos marcos do trial (e-mail/push), um envio por marco.</summary>
public interface ITrialNotificationService
{
    Task<TrialNotificationReport> RunOnceAsync(CancellationToken ct = default);
    Task<bool> EnviarMarcoAsync(short usuarioId, string marcoCodigo, CancellationToken ct = default);
}
