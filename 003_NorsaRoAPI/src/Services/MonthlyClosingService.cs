/*
 * During the first days of each month, generates the previous month's report and sends a push
 * notification to each user the entitlement service marks as having premium features. ExecuteAsync
 * waits five minutes, then calls RunOnceAsync at once and again every six hours until the host
 * stops. Each run gathers candidate ids from billing, trial and recent-signup tables, narrows them
 * to premium users without a pushed report for that month, and handles up to MaxPerRun of them.
 * The EnviadoPush flag on the monthly report row marks a user as done, so later runs skip that
 * user and retry anyone who failed.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using System.Threading;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// Detecta a virada do mês e gera o fechamento do mês anterior (relatório mensal + push) para
    /// os usuários com direito a recursos premium.
    ///
    /// Só age nos primeiros MonthlyClosing:WindowDays dias do mês (default 5); a varredura roda a
    /// cada 6 horas.
    ///
    /// Só gera o relatório que aquele mês ainda não tem e só notifica quem ainda não recebeu o push
    /// do mês. Idempotente. Opt-in (MonthlyClosing:Enabled=false por padrão).
    /// </summary>
    public class MonthlyClosingService : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IConfiguration _configuration;
        private readonly ILogger<MonthlyClosingService> _logger;

        private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

        public MonthlyClosingService(
            IServiceScopeFactory scopeFactory,
            IConfiguration configuration,
            ILogger<MonthlyClosingService> logger)
        {
            _scopeFactory = scopeFactory;
            _configuration = configuration;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Pequeno delay inicial para não competir com o startup.
            try { await Task.Delay(InitialDelay, stoppingToken); }
            catch (OperationCanceledException) { return; }

            // The do-while runs the first sweep right after the initial delay instead of waiting a
            // full interval, and an exception from one sweep is logged while the loop goes on.
            using var timer = new PeriodicTimer(Interval);
            do
            {
                try { await RunOnceAsync(stoppingToken); }
                catch (Exception ex) { _logger.LogError(ex, "[MONTHLY_CLOSING] Varredura falhou"); }
            }
            while (await SafeWaitAsync(timer, stoppingToken));
        }

        /// <summary>
        /// Turns cancellation into false, so the loop ends quietly on shutdown instead of throwing
        /// out of ExecuteAsync.
        /// </summary>
        private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
        {
            try { return await timer.WaitForNextTickAsync(ct); }
            catch (OperationCanceledException) { return false; }
        }

        /// <summary>
        /// Public, so it can be called outside the timer; settings are read on every call, so
        /// configuration changes apply from the next sweep.
        /// </summary>
        public async Task RunOnceAsync(CancellationToken ct)
        {
            if (!_configuration.GetValue<bool>("MonthlyClosing:Enabled", false))
            {
                _logger.LogDebug("[MONTHLY_CLOSING] Desabilitado (MonthlyClosing:Enabled=false)");
                return;
            }

            // Fora dos primeiros WindowDays dias do mês não há fechamento; dentro, fecha o mês anterior.
            int windowDays = _configuration.GetValue<int>("MonthlyClosing:WindowDays", 5);
            var hoje = DateTimeHelper.Today;
            // With WindowDays 5, a sweep on the 3rd goes ahead and a sweep on the 6th returns
            // without work.
            if (hoje.Day > windowDays) return;

            // AddMonths crosses year boundaries, so a sweep on 2 January closes December of the
            // previous year.
            var anterior = hoje.AddMonths(-1);
            var (ano, mes) = (anterior.Year, anterior.Month);

            int maxPerRun = _configuration.GetValue<int>("MonthlyClosing:MaxPerRun", 50);

            // One scope and one context serve the whole sweep, so tracked entities build up across
            // every user processed.
            using var scope = _scopeFactory.CreateScope();
            var context       = scope.ServiceProvider.GetRequiredService<AlvaVanContext>();
            var reportService = scope.ServiceProvider.GetRequiredService<IMonthlyReportService>();
            var oneSignal     = scope.ServiceProvider.GetRequiredService<IOneSignalService>();
            var entitlements  = scope.ServiceProvider.GetRequiredService<IEntitlementService>();
            var trialService  = scope.ServiceProvider.GetRequiredService<ITrialService>();

            // Filtrar aqui evita gerar relatório IA (custo) e push para usuário sem direito.
            //
            // Candidatos = linhas que podem ter direito. Superset é seguro: GetManyAsync classifica
            // cada um. Fontes:
            //   - bill_usuario com status ativo;
            //   - usuario_trial ainda não expirado (ExpiredAt = NULL);
            //   - contas criadas dentro do período de trial configurado (+1 dia).
            int diasTrial = await trialService.DiasConfiguradosAsync(ct);
            // With 7 configured trial days the cutoff is eight days before now, so accounts
            // created in the last eight days count as candidates.
            var limiteCadastro = DateTime.UtcNow.AddDays(-(diasTrial + 1));

            // The set removes ids that appear in more than one source before the entitlement
            // lookup.
            var candidatos = new HashSet<short>();
            candidatos.UnionWith(await context.BillUsuarios
                .Where(b => b.BillUsuarioStatus)
                .Select(b => b.UsuarioId)
                .Distinct()
                .ToListAsync(ct));
            candidatos.UnionWith(await context.UsuarioTrials
                .Where(t => t.ExpiredAt == null)
                .Select(t => t.UsuarioId)
                .ToListAsync(ct));
            candidatos.UnionWith(await context.Usuarios
                .Where(u => u.UsuarioDataCriacao != null && u.UsuarioDataCriacao > limiteCadastro)
                .Select(u => u.UsuarioId)
                .ToListAsync(ct));

            var entByUser = await entitlements.GetManyAsync(candidatos.ToList(), ct);
            var premiumIds = entByUser
                .Where(kv => kv.Value.PremiumFeatures)
                .Select(kv => kv.Key)
                .ToList();

            var jaNotificados = await context.RelatoriosMensais
                .Where(r => r.Ano == ano && r.Mes == mes && r.EnviadoPush)
                .Select(r => r.UsuarioId)
                .ToListAsync(ct);
            var jaNotificadosSet = jaNotificados.ToHashSet();

            // Premium users already flagged as pushed for the month are dropped and the rest are
            // capped at MaxPerRun (default 50); the remainder waits for the next sweep six hours
            // later, as long as the day is still inside the window.
            var pendentes = premiumIds.Where(id => !jaNotificadosSet.Contains(id)).Take(maxPerRun).ToList();
            if (pendentes.Count == 0) return;

            _logger.LogInformation("[MONTHLY_CLOSING] {N} usuários com direito pendentes de fechamento {Mes}/{Ano} (de {Cand} candidatos)",
                pendentes.Count, mes, ano, candidatos.Count);

            int ok = 0, falhas = 0;
            // A two-second pause follows each user, even after a failure, so a full batch of 50
            // takes at least 100 seconds; cancellation stops the loop between users.
            foreach (var userId in pendentes)
            {
                if (ct.IsCancellationRequested) break;

                try
                {
                    // An existing report is reused, so a user whose push failed on an earlier
                    // sweep does not get a second generation on retry.
                    var existe = await context.RelatoriosMensais
                        .FirstOrDefaultAsync(r => r.UsuarioId == userId && r.Ano == ano && r.Mes == mes, ct);

                    if (existe == null)
                        await reportService.GenerateReportAsync(userId, ano, mes);

                    var titulo = "📊 Seu fechamento do mês chegou!";
                    var texto = $"O resumo de {MesesNome[mes]} está pronto: nota do mês, assinaturas, gastos fora do padrão e mais.";

                    await oneSignal.EnviarNotificacaoAsync(userId, titulo, texto, new Dictionary<string, string>
                    {
                        { "route", "/Relatorios/MensalIA" },
                        { "ano", ano.ToString() },
                        { "mes", mes.ToString() }
                    });

                    // The row is read again because GenerateReportAsync may have just created it.
                    // If no row exists after generation, the flag stays unset and the user is
                    // picked up again next sweep; the push goes out before the flag is saved, so a
                    // failure while saving repeats the push next sweep.
                    var rel = await context.RelatoriosMensais
                        .FirstOrDefaultAsync(r => r.UsuarioId == userId && r.Ano == ano && r.Mes == mes, ct);
                    if (rel != null)
                    {
                        rel.EnviadoPush = true;
                        await context.SaveChangesAsync(ct);
                    }

                    ok++;
                }
                catch (Exception ex)
                {
                    // The failure counts against this user only, and the loop moves on to the next
                    // id.
                    falhas++;
                    _logger.LogWarning(ex, "[MONTHLY_CLOSING] Falha no fechamento do user {UserId}", userId);
                }

                // Stagger gentil entre usuários
                try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
                catch (OperationCanceledException) { break; }
            }

            _logger.LogInformation("[MONTHLY_CLOSING] Varredura concluída: {Ok} ok, {Falhas} falhas", ok, falhas);
        }

        /// <summary>
        /// Index 0 is empty so that month numbers 1 to 12 map directly to their names.
        /// </summary>
        private static readonly string[] MesesNome =
            { "", "janeiro", "fevereiro", "março", "abril", "maio", "junho", "julho", "agosto", "setembro", "outubro", "novembro", "dezembro" };
    }
}
