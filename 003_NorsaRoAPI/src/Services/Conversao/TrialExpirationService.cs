using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Varre periodicamente os trials vencidos e DEVOLVE a cota Pluggy de cada um —
/// apaga as conexoes bancarias na Pluggy (doc 16). Sem isto, toda conta trial
/// criada e abandonada consome uma conexao do teto contratado para SEMPRE, e o
/// orcamento de sign-up acabaria bloqueado por defeito do produto, nao por ataque.
///
/// Espelha <see cref="TierWatchdogService"/> (tambem roda a cada 6h): mesma logica de
/// host gateado por configuracao, atraso inicial e scope por execucao.
///
/// Gated por <c>Trial:ExpirationEnabled</c> (default DESLIGADO) pela mesma razao dos
/// demais watchdogs: em ambiente sem worker operacional, ligar isso apagaria conexoes
/// bancarias de usuarios sem que ninguem monitorasse o cancelamento na Pluggy. So
/// ligue o flag com o alerta de falhas operacional no ar (doc 16 §15.5, §14.5).
/// </summary>
public class TrialExpirationService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _config;
    private readonly ILogger<TrialExpirationService> _logger;

    /// <summary>Intervalo entre varreduras quando o ExpirationIntervalHours nao é informado.</summary>
    private const int IntervaloHorasPadrao = 6;
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(3);

    public TrialExpirationService(
        IServiceScopeFactory scopeFactory,
        IConfiguration config,
        ILogger<TrialExpirationService> logger)
    {
        _scopeFactory = scopeFactory;
        _config = config;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Pattern alinhado aos watchdogs existentes (invite/notifications): simplesmente
        // nao roda em Production ate a infra de worker ser provisionada.
        if (!string.Equals(_config["Trial:ExpirationEnabled"], "true", StringComparison.OrdinalIgnoreCase))
        {
            // Aviso alto-falante e de proposito: essa limpeza é o que devolve a cota Pluggy.
            // Subir o trial CELEBRATION com a varredura parada equivale a torrar a quota.
            _logger.LogWarning("[TRIAL-EXPIRE] DESLIGADO (Trial:ExpirationEnabled != true). A cota Pluggy NÃO será devolvida: não ligar TRIAL_AUTO_SIGNUP enquanto esta varredura estiver parada, senão cada trial consome uma conexão do teto contratado para sempre.");
            // Returning here ends only this service. The host keeps running, and this service
            // never retries until the next restart.
            return;
        }

        // If the host stops during this delay, the method exits without running a single sweep.
        try { await Task.Delay(InitialDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        // A missing, non-numeric, zero or negative value falls back to 6 hours. For example, "12"
        // means a sweep every 12 hours, and "0" means every 6.
        var horas = int.TryParse(_config["Trial:ExpirationIntervalHours"], out var h) && h > 0
            ? h : IntervaloHorasPadrao;
        // PeriodicTimer only ticks after a full interval. The do/while runs the first sweep right
        // after the initial delay and waits only between sweeps.
        using var timer = new PeriodicTimer(TimeSpan.FromHours(horas));

        do
        {
            // Cancellation ends the loop. Any other failure is logged, and the next tick tries
            // again.
            try { await RunOnceAsync(stoppingToken); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // Nao derruba o host: a proxima rodada tenta de novo do zero. Os
                // trials ja processados nao sao refeitos (CotaLiberadaEm).
                _logger.LogError(ex, "[TRIAL-EXPIRE] Falha na varredura.");
            }
        } while (await SafeWaitAsync(timer, stoppingToken));
    }

    /// <summary>
    /// Turns cancellation into false so the while condition exits cleanly instead of throwing out
    /// of ExecuteAsync.
    /// </summary>
    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// Uma rodada. Publico para os testes de integracao dispararem sob demanda sem
    /// esperar o ciclo de horas do PeriodicTimer.
    /// </summary>
    public async Task RunOnceAsync(CancellationToken ct)
    {
        // The background service outlives any request, so each sweep gets its own scope. Scoped
        // services are resolved fresh and disposed when the sweep ends.
        using var scope = _scopeFactory.CreateScope();
        var trial = scope.ServiceProvider.GetRequiredService<ITrialService>();
        var report = await trial.ExpireDueAsync(ct);

        // A sweep with no expirations, revocations or failures writes no log entry.
        if (report.TrialsExpirados > 0 || report.AssinaturasRevogadas > 0 || report.Falhas > 0)
        {
            _logger.LogInformation(
                "[TRIAL-EXPIRE] trials={Trials} (cleanup={TCleanup}), assinaturas={Subs} (cleanup={SCleanup}), itemsPluggyDeletados={Items}, falhas={Falhas}, dryRun={Dry}.",
                report.TrialsExpirados, report.TrialsComCleanup,
                report.AssinaturasRevogadas, report.AssinaturasComCleanup,
                report.ConexoesPluggyDeletadas, report.Falhas, report.DryRun);
        }
    }
}
