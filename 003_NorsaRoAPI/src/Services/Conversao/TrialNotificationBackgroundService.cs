using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Host da régua de avisos de trial (doc 17 §11). Varre periodicamente (a cada 6h,
/// espelho dos demais watchdogs) e usa o BackgroundEmailQueue que já existe — o e-mail
/// nunca vira rate-limit nem compete com request de usuário.
///
/// Gated por <c>Trial:AvisosEnabled</c> (default DESLIGADO) pela mesma razão dos demais
/// watchdogs: enquanto a conta de e-mail transacional da infra não for confirmada, a
/// varredura roda mas não envia (o gate do serviço só deixa a EXPIRACAO passar — ela é ação
/// de produto, não mensagem). Ligar em Production sem isso é a armadilha que durou 7 meses
/// no código legado de trial (doc 13 §6.6). O host só sobe se explicitamente ligado.
/// </summary>
public class TrialNotificationBackgroundService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _config;
    private readonly ILogger<TrialNotificationBackgroundService> _logger;

    /// <summary>Intervalo entre varreduras quando o AvisosIntervalHours não é informado.</summary>
    private const int IntervaloHorasPadrao = 6;
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(4);

    public TrialNotificationBackgroundService(
        IServiceScopeFactory scopeFactory,
        IConfiguration config,
        ILogger<TrialNotificationBackgroundService> logger)
    {
        _scopeFactory = scopeFactory;
        _config = config;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Only "true", in any letter case, turns this on. Any other value, or a missing key, keeps
        // the sweep from starting.
        if (!string.Equals(_config["Trial:AvisosEnabled"], "true", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("[TRIAL-AVISO] Régua DESLIGADA (Trial:AvisosEnabled != true).");
            return;
        }

        // Cancellation during the four-minute delay exits before the first sweep.
        try { await Task.Delay(InitialDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        // A missing, non-numeric or non-positive value falls back to 6 hours. For example, "24"
        // gives one sweep per day.
        var horas = int.TryParse(_config["Trial:AvisosIntervalHours"], out var h) && h > 0
            ? h : IntervaloHorasPadrao;
        using var timer = new PeriodicTimer(TimeSpan.FromHours(horas));

        do
        {
            try
            {
                // The scope is created inside the try, so failures while resolving the service are
                // also caught and do not stop the loop.
                using var scope = _scopeFactory.CreateScope();
                var servico = scope.ServiceProvider.GetRequiredService<ITrialNotificationService>();
                var report = await servico.RunOnceAsync(stoppingToken);

                // Skipped items alone do not produce a log entry. PorMarco is rendered as
                // "key=value" pairs joined by commas, for example "A=2,B=0".
                if (report.Enviados > 0 || report.Falhas > 0)
                    _logger.LogInformation(
                        "[TRIAL-AVISO] avaliados={A} enviados={E} pulados={P} falhas={F} porMarco={M}",
                        report.Avaliados, report.Enviados, report.Pulados, report.Falhas,
                        string.Join(",", report.PorMarco.Select(kv => $"{kv.Key}={kv.Value}")));
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // Nunca derruba o host por causa de varredura: loga e tenta na próxima rodada.
                _logger.LogError(ex, "[TRIAL-AVISO] Falha na varredura.");
            }
        } while (await SafeWaitAsync(timer, stoppingToken));
    }

    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }
}
