/*
 * Runs as a hosted background worker that periodically reminds the invited user on a shared loan
 * account about upcoming installments, by push and optionally by e-mail. Each sweep opens its own
 * DI scope, checks a feature flag, loads the accepted viewer grants on loan accounts, and then,
 * for each grant, reads the guest's alert preferences to pick the window and the channels. For
 * each installment in that window, it writes an AlertaUsuario row before sending anything. A
 * matching row from the last seven days suppresses the reminder, so repeated sweeps do not resend
 * it. A failure on one grant is logged without stopping the others.
 */
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services.SharedAccount;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Services;

/// <summary>
/// Worker que avisa o convidado de um empréstimo entre amigos compartilhado
/// antes do vencimento de cada parcela.
///
/// O convidado recebe push + e-mail (opcional) sobre a parcela que se aproxima.
///
/// Cadência: roda em BackgroundService, primeira execução 30s após startup,
/// depois a cada 12h. Idempotência: dedupe via AlertaUsuario.AlertaTipo +
/// AlertaMensagem + AlertaData (últimos 7 dias). Re-emissões do mesmo
/// lembrete são suprimidas.
/// </summary>
public class LoanPaymentReminderService : BackgroundService
{
    /// <summary>
    /// The worker lives for the whole app, so it keeps the scope factory instead of a DbContext and
    /// builds scoped services on each sweep.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<LoanPaymentReminderService> _logger;

    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(12);

    /// <summary>
    /// Stored in AlertaUsuario.AlertaTipo and used as part of the dedupe key, so changing it would
    /// make earlier alerts stop counting as already sent.
    /// </summary>
    private const string AlertaTipo = "EMPRESTIMO_VENCIMENTO";

    public LoanPaymentReminderService(
        IServiceScopeFactory scopeFactory,
        ILogger<LoanPaymentReminderService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Waits the initial delay, runs one sweep at once, then one sweep per timer tick until
    /// shutdown. A failed sweep is logged and the loop goes on, but cancellation ends the worker.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await Task.Delay(InitialDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        // PeriodicTimer counts from its creation, not from the end of a sweep. If a sweep outruns
        // the 12h interval, the next wait returns at once instead of piling up ticks.
        using var timer = new PeriodicTimer(Interval);
        do
        {
            try { await RunOnceAsync(stoppingToken); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ENTRE-AMIGOS REMINDER] Falha na varredura de lembretes.");
            }
        }
        while (await SafeWaitAsync(timer, stoppingToken));
    }

    /// <summary>
    /// Turns cancellation during the wait into false, so the do-while ends quietly instead of
    /// throwing out of ExecuteAsync.
    /// </summary>
    private static async Task<bool> SafeWaitAsync(
        PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// Varre todos os empréstimos compartilhados e aceitos com parcelas vencendo
    /// dentro da janela configurada pelo convidado
    /// (`ConfiguracaoAlerta.AlertaVencimentoDiasAntecedencia`, padrão 3 dias) e
    /// envia lembretes ao convidado. Idempotente via
    /// AlertaUsuario.AlertaTipo+AlertaMensagem.
    /// </summary>
    public async Task RunOnceAsync(CancellationToken ct)
    {
        // The context and services from this scope are shared by every grant in the sweep and are
        // disposed when the sweep ends.
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AlvaVanContext>();
        var feature = scope.ServiceProvider.GetRequiredService<ContaCompartilhadaFeature>();

        // Read on every sweep, so turning the flag off or on takes effect at the next tick without
        // a restart.
        if (!feature.Enabled) return;

        var oneSignal = scope.ServiceProvider.GetRequiredService<IOneSignalService>();
        var emailService = scope.ServiceProvider.GetRequiredService<IEmailService>();

        // Local midnight of the current day. It anchors the installment window, the balance cutoff
        // and the dedupe window.
        var today = DateTime.Today;

        // Empréstimos com uma conta-empréstimo aceita no convite.
        // `ContaTipo == "E "` cobre registros gravados com espaço à direita.
        var grants = await (
            from g in context.ContaCompartilhamentos
            where !g.IsDeleted
                  && g.Status == "ACEITO"
                  && g.Permissao == "VISUALIZADOR"
                  && g.ConvidadoUsuarioId != null
            join c in context.Conta on new { U = g.OwnerUsuarioId, C = g.ContaId } equals new { U = c.UsuarioId, C = c.ContaId }
            where !c.IsDeleted
                  && (c.ContaTipo == "E" || c.ContaTipo == "E ")
            select new
            {
                OwnerUsuarioId = g.OwnerUsuarioId,
                ContaId = g.ContaId,
                ConvidadoUsuarioId = g.ConvidadoUsuarioId!.Value,
                ContaDes = c.ContaDes,
                ContaSaldoInicial = c.ContaSaldoInicial
            }).ToListAsync(ct);

        // Nothing to remind, so the sweep returns without the completion log.
        if (grants.Count == 0) return;

        foreach (var grant in grants)
        {
            // Anything thrown while handling one grant is caught below, so one bad account does
            // not block reminders for the others.
            try
            {
                // Preferência de alerta do convidado decide janela + canal.
                var configAlerta = await context.ConfiguracaoAlertas
                    .FirstOrDefaultAsync(
                        x => x.UsuarioId == grant.ConvidadoUsuarioId,
                        ct);
                // A guest with no preferences row gets the defaults: reminders on, a three-day
                // window, and both push and e-mail on.
                if (configAlerta != null && !configAlerta.AlertaVencimentoAtivo) continue;

                // With the default 3 and today the 10th, the limit is midnight on the 13th, so
                // installments dated from the 10th to the 13th at midnight are picked up.
                var diasAntecedencia = configAlerta?.AlertaVencimentoDiasAntecedencia ?? 3;
                var limite = today.AddDays(diasAntecedencia);

                var movs = await context.Movimentacaos
                    .Where(m => m.UsuarioId == grant.OwnerUsuarioId
                                && !m.IsDeleted
                                && m.ContaId == grant.ContaId
                                && m.MovimentacaoDespfixa != true
                                && m.MovimentacaoPosicao != "C"
                                && m.MovimentacaoData >= today
                                && m.MovimentacaoData <= limite)
                    .OrderBy(m => m.MovimentacaoData)
                    .Select(m => new
                    {
                        m.MovimentacaoId,
                        m.MovimentacaoData,
                        m.MovimentacaoValor,
                        m.MovimentacaoDesc
                    })
                    .ToListAsync(ct);

                // Balance, user names and alerts are only loaded for grants that have at least one
                // installment in the window.
                if (movs.Count == 0) continue;

                // Saldo aproximado: ContaSaldoInicial + parcelas já lançadas
                // até hoje. Serve só para a direção da mensagem.
                // `decimal?` no Sum: SUM sobre 0 linhas retorna NULL no Postgres.
                var deltaParcelas = (await context.Movimentacaos
                    .Where(m => m.UsuarioId == grant.OwnerUsuarioId
                                && !m.IsDeleted
                                && m.ContaId == grant.ContaId
                                && m.MovimentacaoDespfixa != true
                                && m.MovimentacaoData <= today
                                && (m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M"))
                    .SumAsync(m => (decimal?)m.MovimentacaoValor, ct)) ?? 0m;
                // The sign of this approximate balance picks the message direction. For example,
                // an opening balance of 1000 with parcels summing to -400 gives 600, which is
                // above zero, so the owner is treated as the debtor. A balance of exactly zero
                // falls on the receiving side.
                var saldoAtualAprox = grant.ContaSaldoInicial + deltaParcelas;
                var granterIsDevedor = saldoAtualAprox > 0;

                var convidado = await context.Usuarios
                    .Where(u => u.UsuarioId == grant.ConvidadoUsuarioId)
                    .Select(u => new { u.UsuarioEmail, u.UsuarioNome })
                    .FirstOrDefaultAsync(ct);
                // Nome do dono da conta, exibido como "seu amigo X".
                var ownerNome = (await context.Usuarios
                    .Where(u => u.UsuarioId == grant.OwnerUsuarioId)
                    .Select(u => u.UsuarioNome)
                    .FirstOrDefaultAsync(ct)) ?? "seu amigo";

                // Convidado não encontrado: pula, a próxima varredura tenta de novo.
                if (convidado is null) continue;

                // When the account has no description, a fixed fallback title is used. Surrounding
                // spaces are trimmed so the same account always yields the same message text for
                // dedupe.
                var titulo = (grant.ContaDes ?? "Empréstimo").Trim();

                // Each installment in the window gets its own reminder and its own dedupe check.
                foreach (var mov in movs)
                {
                    // The amount is shown without its sign, since the direction is carried by the
                    // wording and the push title instead.
                    var valor = Math.Abs(mov.MovimentacaoValor);
                    // Formatted as currency with the pt-BR culture, so the message text, and with
                    // it the dedupe key, does not depend on the server's culture.
                    var fmtValor = valor.ToString("C", new System.Globalization.CultureInfo("pt-BR"));
                    var fmtData = mov.MovimentacaoData.ToString("dd/MM/yyyy");

                    // Mensagem do push (e-mail mesma): direção depende do
                    // saldo aproximado da conta do granter.
                    //   granterIsDevedor=true  → parcela a pagar
                    //   granterIsDevedor=false → parcela a receber
                    var msg = granterIsDevedor
                        ? $"Parcela de {fmtValor} de \"{titulo}\" (com {ownerNome}) vence em {fmtData}."
                        : $"{ownerNome} tem uma parcela de {fmtValor} de \"{titulo}\" vencendo em {fmtData}.";

                    var tituloPush = granterIsDevedor
                        ? "📅 Empréstimo a pagar"
                        : "📅 Empréstimo a receber";

                    // Dedupe: se já emitimos lembrete com a mesma mensagem nos
                    // últimos 7 dias para este destinatário, pula.
                    var jaEmitido = await context.AlertaUsuarios.AnyAsync(
                        a => a.UsuarioId == grant.ConvidadoUsuarioId
                             && !a.IsDeleted
                             && a.AlertaTipo == AlertaTipo
                             && a.AlertaMensagem == msg
                             && a.AlertaData >= today.AddDays(-7),
                        ct);
                    // The key is the exact message text, so a change in amount, date, title, owner
                    // name or direction counts as a new reminder and is sent again.
                    if (jaEmitido) continue;

                    // The in-app alert is always recorded, whatever push and e-mail preferences
                    // the guest has.
                    context.AlertaUsuarios.Add(new AlertaUsuario
                    {
                        UsuarioId = grant.ConvidadoUsuarioId,
                        AlertaTipo = AlertaTipo,
                        AlertaTitulo = tituloPush,
                        AlertaMensagem = msg,
                        AlertaData = DateTime.UtcNow,
                        AlertaLido = false,
                        SyncId = Guid.NewGuid(),
                        UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        IsDeleted = false
                    });
                    // Saved before any send, so a later push or e-mail failure still counts as
                    // emitted, and that reminder is not retried within the seven-day window.
                    await context.SaveChangesAsync(ct);

                    // Payload handed to the push service along with the title and message,
                    // identifying the installment and the account.
                    var deepLinkData = new Dictionary<string, string>
                    {
                        ["action"] = "LOAN_PAYMENT_DUE",
                        ["movimentacaoId"] = mov.MovimentacaoId.ToString(),
                        ["contaId"] = grant.ContaId.ToString(),
                        ["deeplink"] = "moneygenie://entreamigos"
                    };

                    // Push — gateado por ConfiguracaoAlerta.CanalPushAtivo do convidado.
                    if (configAlerta?.CanalPushAtivo != false)
                    {
                        // Push errors are only logged as warnings, so the e-mail and the remaining
                        // installments still go out.
                        try
                        {
                            await oneSignal.EnviarNotificacaoAsync(
                                grant.ConvidadoUsuarioId, tituloPush, msg, deepLinkData);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "[ENTRE-AMIGOS REMINDER] Push falhou (não-fatal) user={U}", grant.ConvidadoUsuarioId);
                        }
                    }

                    // E-mail — gateado por `CanalEmailAtivo`.
                    if ((configAlerta?.CanalEmailAtivo ?? true)
                        && !string.IsNullOrWhiteSpace(convidado.UsuarioEmail))
                    {
                        // Sent only when the guest has a non-blank e-mail address, and like push,
                        // a failure here is logged without stopping the loop.
                        try
                        {
                            await emailService.SendLoanPaymentReminderAsync(
                                convidado.UsuarioEmail,
                                convidado.UsuarioNome ?? "",
                                ownerNome,
                                titulo,
                                valor,
                                mov.MovimentacaoData,
                                granterIsDevedor);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "[ENTRE-AMIGOS REMINDER] E-mail falhou (não-fatal) user={U}", grant.ConvidadoUsuarioId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the owner and account of the failed grant. Alerts already saved for that
                // grant stay saved, so they are not repeated on the next sweep.
                _logger.LogError(ex, "[ENTRE-AMIGOS REMINDER] Falha ao processar grant owner={O} conta={C}", grant.OwnerUsuarioId, grant.ContaId);
            }
        }

        // The count is the number of loan grants found, not the number of reminders sent.
        _logger.LogInformation("[ENTRE-AMIGOS REMINDER] Varredura concluída ({N} grants de empréstimo).", grants.Count);
    }
}
