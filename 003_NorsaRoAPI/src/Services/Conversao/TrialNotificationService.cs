using System.Globalization;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Email;

namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Régua de comunicação de trial:
/// D0 boas-vindas · D3 uso guiado · D5 faltam 2 dias · D7 último dia · D8 fim do teste
/// · D15 win-back. Cada marco vai por push e, se habilitado, por e-mail.
///
/// Idempotência:
///   1. Cada (UsuarioId, Marco) fica registrado em TrialAvisoLogs; um insert
///      concorrente da mesma chave é absorvido.
///   2. Data: marco só dispara 1×, quando o dia alvo CHEGOU. Marco cujo dia alvo
///      caiu antes da ativação da régua é registrado como suprimido — NUNCA se
///      dispara retroativo.
/// </summary>
public class TrialNotificationService : ITrialNotificationService
{
    private sealed record Marco(string Codigo, int DiaAlvo,
        string TituloPush, string MensagemPush, string AssuntoEmail, string TemplateCode);

    private static readonly Marco[] Marcos =
    [
        new("D0",  0,  "Seu teste de 7 dias começou",
            "Assistente de IA, relatórios avançados, Carnê-Leão, investimentos e 1 banco no Open Finance — tudo liberado.",
            "Seu teste do WellaVik começou", "trial-d0-boas-vindas"),
        new("D3",  3,  "Já experimentou conectar seu banco?",
            "Com o Open Finance, seus lançamentos entram sozinhos. Dá para deixar pronto em 2 minutos.",
            "Faltam 4 dias — o que você ainda não experimentou", "trial-d3-uso"),
        new("D5",  5,  "Faltam 2 dias do seu teste",
            "Depois disso, a sincronização com o banco e o Assistente de IA pausam. Seu histórico fica.",
            "Faltam 2 dias do seu teste", "trial-d5-faltam-2-dias"),
        new("D7",  7,  "Último dia do seu teste",
            "Assine hoje e não perde nada: seus bancos continuam sincronizando e a IA segue ligada.",
            "Último dia do seu teste gratuito", "trial-d7-ultimo-dia"),
        new("D8",  8,  "Seu teste terminou — seus lançamentos continuam aqui",
            "Nada foi apagado. O que pausou foi a sincronização automática com o banco e a IA.",
            "Seu teste terminou (e seus dados continuam com você)", "trial-d8-fim"),
        new("D15", 15, "Que tal retomar de onde parou?",
            "Seus dados estão do jeito que você deixou. Assinando, o banco volta a lançar sozinho.",
            "Seus dados continuam aqui", "trial-d15-winback"),
    ];

    private readonly AlvaVanContext _context;
    private readonly IEntitlementService _entitlements;
    private readonly IOneSignalService _push;
    private readonly IEmailProvider _email;
    private readonly IAppAuditLogger _audit;
    private readonly IConfiguration _config;
    private readonly ILogger<TrialNotificationService> _logger;

    // Partida do processo: fallback da ativação da régua quando a config não a define.
    private static readonly DateTime ProcessoIniciadoEm = UtcDb.Now;

    public TrialNotificationService(
        AlvaVanContext context,
        IEntitlementService entitlements,
        IOneSignalService push,
        IEmailProvider email,
        IAppAuditLogger audit,
        IConfiguration config,
        ILogger<TrialNotificationService> logger)
    {
        _context = context;
        _entitlements = entitlements;
        _push = push;
        _email = email;
        _audit = audit;
        _config = config;
        _logger = logger;
    }

    /// <summary>Ativação da régua (Trial:AvisosAtivadoEm), fallback na partida
    /// do processo. Marco cujo dia alvo é anterior a ela não é enviado. O valor da
    /// config é lido como UTC e devolvido como Unspecified.</summary>
    private DateTime LerAtivadoEm()
    {
        var raw = _config["Trial:AvisosAtivadoEm"];
        if (!string.IsNullOrWhiteSpace(raw)
            && DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var ativado))
            return DateTime.SpecifyKind(ativado, DateTimeKind.Unspecified);

        // Without the config value, the cutoff moves to each process start. After a restart,
        // marcos whose target instant fell before that start are suppressed rather than sent late.
        return ProcessoIniciadoEm;
    }

    public async Task<TrialNotificationReport> RunOnceAsync(CancellationToken ct = default)
    {
        var avaliados = 0;
        var enviados = 0;
        var pulados = 0;
        var falhas = 0;
        var porMarco = new Dictionary<string, int>();

        var agora = UtcDb.Now;

        // Janela de varredura: usuários criados nos últimos 20 dias (cobre o D15).
        var desde = agora.AddDays(-20);

        // Corte de população: marcos cujo dia alvo é anterior à ativação da régua
        // são registrados como suprimidos, sem envio.
        var ativadoEm = LerAtivadoEm();

        // Identidades de teste: vazio/ausente = todos os usuários da janela.
        // Preenchido = só esses usuários.
        var allowlist = ParseAllowlist(_config["Trial:AvisosUserAllowlist"]);

        var trials = await _context.Usuarios
            .AsNoTracking()
            .Where(u => !u.IsDeleted
                     && u.UsuarioDataCriacao != null
                     && u.UsuarioDataCriacao >= desde)
            .Select(u => new { u.UsuarioId, u.UsuarioDataCriacao })
            .ToListAsync(ct);

        var ids = trials.Select(c => c.UsuarioId).ToList();

        // Âncora do cálculo: UsuarioTrials.TrialStartedAt; sem linha, a data de
        // criação do usuário.
        var trialStarts = await _context.UsuarioTrials
            .AsNoTracking()
            .Where(t => ids.Contains(t.UsuarioId))
            .ToDictionaryAsync(t => t.UsuarioId, t => t.TrialStartedAt, ct);

        var jaRegistrados = await _context.TrialAvisoLogs
            .AsNoTracking()
            .Where(a => ids.Contains(a.UsuarioId))
            .Select(a => new { a.UsuarioId, a.Marco })
            .ToListAsync(ct);
        // This is a snapshot taken before the loop. Rows written by other instances after this
        // point are caught only by the unique key in RegistrarAsync.
        var jaRegistradosSet = jaRegistrados.Select(x => (x.UsuarioId, x.Marco)).ToHashSet();

        foreach (var u in trials)
        {
            ct.ThrowIfCancellationRequested();
            var usuarioId = u.UsuarioId;
            if (allowlist != null && !allowlist.Contains(usuarioId))
                continue;
            avaliados++;

            var trialStart = trialStarts.TryGetValue(usuarioId, out var inicio) ? inicio : u.UsuarioDataCriacao!.Value;
            // Whole days are floored, so 2.9 days counts as day 2 and D3 waits for the next pass.
            // A trial start in the future gives a negative value and no marco fires.
            var diasDesde = (int)Math.Floor((agora - trialStart).TotalDays);

            foreach (var marco in Marcos)
            {
                if (diasDesde < marco.DiaAlvo)
                    continue; // dia do marco ainda não chegou

                if (jaRegistradosSet.Contains((usuarioId, marco.Codigo)))
                    continue; // já foi

                // Dia alvo anterior à ativação da régua: registra como suprimido
                // (NENHUM) para nunca disparar retroativo.
                if (trialStart.AddDays(marco.DiaAlvo) < ativadoEm)
                {
                    await RegistrarAsync(usuarioId, marco.Codigo, "NENHUM",
                        "backlog anterior à ativação da régua", ct);
                    // The in-memory set is updated together with the database, so later checks in
                    // this pass see the row without querying again.
                    jaRegistradosSet.Add((usuarioId, marco.Codigo));
                    pulados++;
                    continue;
                }

                // Assinante pago é SUPRIMIDO de todo marco; D8/D15 esperam o trial
                // terminar (sem registro, reavaliados na próxima passada).
                var ent = await _entitlements.GetAsync(usuarioId, ct);
                if (ent.IsPremiumPago)
                {
                    await RegistrarAsync(usuarioId, marco.Codigo, "NENHUM",
                        "assinante — suprimido", ct);
                    jaRegistradosSet.Add((usuarioId, marco.Codigo));
                    pulados++;
                    continue;
                }

                // D8 and D15 are skipped without a log row while the entitlement still reports a
                // trial. Each pass re-checks them until the trial ends, unless the user has become
                // a paying subscriber first.
                if (marco.DiaAlvo >= 8 && ent.IsTrial)
                    continue;

                try
                {
                    var canal = await DispararAsync(usuarioId, marco, ent, ct);
                    // The log row is written only after dispatch returns. If the save throws
                    // something other than DbUpdateException, the message has gone out but the
                    // marco stays unlogged, and the next cycle sends it again.
                    await RegistrarAsync(usuarioId, marco.Codigo, canal, null, ct);
                    jaRegistradosSet.Add((usuarioId, marco.Codigo));
                    enviados++;
                    porMarco[marco.Codigo] = porMarco.GetValueOrDefault(marco.Codigo) + 1;
                }
                catch (OperationCanceledException)
                {
                    throw; // cancelamento de verdade sobe
                }
                catch (Exception ex)
                {
                    // Erro TRANSIENTE (email/push/audit): NÃO registra o marco
                    // (o próximo ciclo retenta) e NÃO aborta o lote.
                    falhas++;
                    _logger.LogError(ex, "[TRIAL-AVISO] Falha no marco {Marco} do usuario {UserId}.",
                        marco.Codigo, usuarioId);
                    await _audit.LogErrorAsync("TRIAL", $"AVISO_{marco.Codigo}", ex, usuarioId);
                    // NÃO vaza alteração pendente de um marco que falhou para o próximo save.
                    _context.ChangeTracker.Clear();
                }
            }
        }

        return new TrialNotificationReport { Avaliados = avaliados, Enviados = enviados, Pulados = pulados, Falhas = falhas, PorMarco = porMarco };
    }

    /// <summary>
    /// Dispara UM marco pelo código (D0/D3/D5/D7/D8/D15) e o registra como se o
    /// cron tivesse enviado. Guard idempotente (TrialAvisoLog). Reusa
    /// DispararAsync/RegistrarAsync — caminho IDÊNTICO ao automático do cron.
    /// Retorna false = marco já registrado (nada enviado).
    /// </summary>
    public async Task<bool> EnviarMarcoAsync(short usuarioId, string marcoCodigo, CancellationToken ct = default)
    {
        var marco = Marcos.FirstOrDefault(m => m.Codigo == marcoCodigo)
            ?? throw new ArgumentException($"Marco desconhecido: {marcoCodigo}", nameof(marcoCodigo));

        // This is the only guard on the manual path. It checks for an existing log row but does
        // not check the target day, the activation cutoff or paid status, so the marco is sent
        // whenever no log row exists.
        if (await _context.TrialAvisoLogs.AnyAsync(a => a.UsuarioId == usuarioId && a.Marco == marcoCodigo, ct))
            return false; // fonte única de idempotência (cron + manual)

        var ent = await _entitlements.GetAsync(usuarioId, ct);
        var canal = await DispararAsync(usuarioId, marco, ent, ct);
        await RegistrarAsync(usuarioId, marcoCodigo, canal, null, ct);
        return true;
    }

    private async Task<string> DispararAsync(short usuarioId, Marco marco, Entitlements ent, CancellationToken ct)
    {
        var canais = new List<string>();

        // Push primeiro (mobile é canal primário); e-mail só se houver endereço.
        // Falha de push não impede a régua.
        try
        {
            // Push failures are only logged here. A push or e-mail that does not throw but returns
            // false still produces a successful result with canal "NENHUM", and that result is
            // recorded as done.
            var pushOk = await _push.EnviarNotificacaoAsync(
                usuarioId, marco.TituloPush, marco.MensagemPush,
                new Dictionary<string, string>
                {
                    ["tipo"] = "TRIAL",
                    ["marco"] = marco.Codigo,
                    ["url"] = marco.DiaAlvo >= 8 ? "/Premium/FimDoTeste" : "/Premium/Upgrade",
                });
            if (pushOk) canais.Add("PUSH");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[TRIAL-AVISO] Push falhou no marco {Marco} (não-fatal).", marco.Codigo);
        }

        // Kill-switch `Trial:AvisosEmailEnabled` (desligado salvo "true"): sem DKIM
        // no domínio, o DMARC p=reject recusa os e-mails.
        var emailHabilitado = string.Equals(_config["Trial:AvisosEmailEnabled"], "true",
            StringComparison.OrdinalIgnoreCase);
        if (emailHabilitado)
        {
            var u = await _context.Usuarios
                .AsNoTracking()
                .Where(u => u.UsuarioId == usuarioId)
                .Select(u => new { u.UsuarioEmail, u.UsuarioNome })
                .FirstOrDefaultAsync(ct);

            if (u != null && !string.IsNullOrWhiteSpace(u.UsuarioEmail))
            {
                // The e-mail send is not wrapped in a try. If it throws, the exception reaches the
                // caller, and on the cron path the marco is left unlogged so the next cycle
                // retries it, including the push.
                var emailOk = await _email.SendAsync(new EmailMessage(
                    u.UsuarioEmail,
                    u.UsuarioNome,
                    marco.AssuntoEmail,
                    "",  // corpo vazio: o provedor renderiza pelo template
                    TemplateCode: marco.TemplateCode,
                    Variables: new Dictionary<string, object>
                    {
                        ["to_name"] = u.UsuarioNome,
                        ["marco"] = marco.Codigo,
                        ["dias_restantes"] = ent.TrialDiasRestantes ?? 0,
                        ["trial_ends_at"] = ent.TrialEndsAt?.ToString("dd/MM/yyyy"),
                        ["upgrade_url"] = (_config["App:WebBaseUrl"] ?? "https://app.example")
                                          + (marco.DiaAlvo >= 8 ? "/Premium/FimDoTeste" : "/Premium/Upgrade"),
                    }), ct);
                if (emailOk) canais.Add("EMAIL");
            }
        }
        else
        {
            _logger.LogDebug("[TRIAL-AVISO] E-mail desligado (Trial:AvisosEmailEnabled != true) — DMARC p=reject sem DKIM do OneSignal em mail.example.");
        }

        // Canal produzido: 0 = NENHUM (audit como WARN), 1 = o canal, 2 = AMBOS.
        var canal = canais.Count switch { 0 => "NENHUM", 1 => canais[0], _ => "AMBOS" };

        await _audit.LogAsync(new AppAuditEntry
        {
            Source = "TRIAL",
            Operation = $"AVISO_{marco.Codigo}",
            Status = canal == "NENHUM" ? "WARN" : "OK",
            UsuarioId = usuarioId,
            Action = canal,
            DetailJson = $"{{\"marco\":\"{marco.Codigo}\",\"canal\":\"{canal}\"," +
                         $"\"emailHabilitado\":{(emailHabilitado ? "true" : "false")}}}",
        });

        return canal;
    }

    /// <summary>"12,34,56" → HashSet. Vazio/ausente → null = sem filtro (produção).</summary>
    private static HashSet<short>? ParseAllowlist(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var ids = raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(x => short.TryParse(x, out var n) ? n : (short)0)
            .Where(n => n > 0)
            .ToHashSet();

        // If no entry is valid, the result is null, which disables the filter. A list with only
        // invalid entries therefore widens the run to all users in the window.
        return ids.Count == 0 ? null : ids;
    }

    /// <summary>
    /// Registro do marco SEM transação explícita — um conflito de chave única
    /// aqui (writer concorrente, outro processo) é absorvido.
    /// </summary>
    private async Task RegistrarAsync(short usuarioId, string marco, string canal, string? detalhe, CancellationToken ct)
    {
        _context.TrialAvisoLogs.Add(new TrialAvisoLog
        {
            UsuarioId = usuarioId,
            Marco = marco,
            EnviadoEm = UtcDb.Now,
            Canal = canal,
            Detalhe = detalhe,
        });

        try
        {
            await _context.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // Outro writer registrou a mesma chave entre o guard e o insert — no-op silencioso.
            _context.ChangeTracker.Clear();
            _logger.LogInformation("[TRIAL-AVISO] Marco {Marco} do usuario {UserId} ja registrado por outra instancia.",
                marco, usuarioId);
        }
    }
}
