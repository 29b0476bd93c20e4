using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Painel administrativo da conversão (trial + contenção de custo).
///
/// <para>
/// Expõe quantas conexões Pluggy estão ocupadas (GET quota), a concessão de trial a um
/// usuário, o dimensionamento e a execução de ondas de trial e as varreduras de avisos
/// e de expiração sob demanda.
/// </para>
/// </summary>
[ApiController]
[Route("api/admin/conversao")]
[Authorize(Policy = "AdminOnly")]
public class ConversaoAdminController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly IPluggyQuotaGuard _quota;
    private readonly ITrialService _trials;
    private readonly IEntitlementService _entitlements;
    private readonly IAppAuditLogger _audit;
    private readonly ILogger<ConversaoAdminController> _logger;

    public ConversaoAdminController(
        AlvaVanContext context,
        IPluggyQuotaGuard quota,
        ITrialService trials,
        IEntitlementService entitlements,
        IAppAuditLogger audit,
        ILogger<ConversaoAdminController> logger)
    {
        _context = context;
        _quota = quota;
        _trials = trials;
        _entitlements = entitlements;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// Estado do app ante o corte da Pluggy: snapshot do guard + conexões registradas por status.
    /// </summary>
    [HttpGet("quota")]
    public async Task<IActionResult> Quota(CancellationToken ct)
    {
        var snap = await _quota.GetSnapshotAsync(ct);

        // Connections are counted per status straight from the database, next to the guard's
        // snapshot, so the two figures can be compared.
        var porStatus = await _context.PluggyConnections
            .GroupBy(c => c.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        return Ok(new
        {
            ocupadas = snap.Ocupadas,
            ocupadasPorTrial = snap.OcupadasPorTrial,
            tetoGlobal = snap.TetoGlobal,
            poolTrial = snap.PoolTrial,
            alertaPct = snap.AlertaPct,
            livresGlobal = snap.LivresGlobal,
            livresTrial = snap.LivresTrial,
            ocupacaoPct = Math.Round(snap.OcupacaoPct, 2),
            porStatus
        });
    }

    /// <summary>Entitlements calculados de um usuário (diagnóstico de suporte).</summary>
    [HttpGet("entitlements/{usuarioId:int}")]
    public async Task<IActionResult> Entitlements(int usuarioId, CancellationToken ct)
    {
        // Route ids are int but the services take short; values outside the short range wrap
        // instead of being rejected.
        var ent = await _entitlements.GetAsync((short)usuarioId, ct);
        return Ok(ent);
    }

    /// <summary>Concede o trial (+ Open Finance se houver vaga).</summary>
    [HttpPost("trial/{usuarioId:int}")]
    public async Task<IActionResult> ConcederTrial(int usuarioId, CancellationToken ct)
    {
        var result = await _trials.GrantAsync((short)usuarioId, "ADMIN", ct);
        _logger.LogInformation(
            "[CONVERSAO-ADMIN] {Admin} concedeu trial a {UserId}: granted={Granted} reason={Reason} of={Of}.",
            User.Identity?.Name ?? "?", usuarioId, result.Granted, result.Reason, result.OpenFinanceGranted);
        // Every admin grant is audited, including refusals, which are stored as WARN with the
        // refusal reason.
        await _audit.LogAsync(new AppAuditEntry
        {
            Source = "TRIAL",
            Operation = "GRANT_ADMIN",
            Status = result.Granted ? "OK" : "WARN",
            UsuarioId = (short)usuarioId,
            ErrorMessage = result.Reason
        });

        return Ok(new
        {
            result.Granted,
            result.Reason,
            result.OpenFinanceGranted,
            trialEndsAt = result.Trial?.TrialEndsAt
        });
    }

    /// <summary>
    /// Cálculo de onda: dimensiona quantos usuários "nunca tiveram trial" cabem na folga
    /// atual do pool de trial (cabem = floor(livresTrial / taxa)).
    ///
    /// <para>Ordem de prioridade: quem tem push primeiro, depois a atividade mais recente.</para>
    /// </summary>
    [HttpGet("onda")]
    public async Task<IActionResult> DimensionarOnda(
        [FromServices] IMarketingSegmentService segmentos,
        [FromQuery] double taxa = 0.35,
        CancellationToken ct = default)
    {
        if (taxa <= 0 || taxa > 1)
            return BadRequest(new { error = "taxa deve estar em (0, 1]." });

        var snap = await _quota.GetSnapshotAsync(ct);
        // The pool slack is divided by the expected take-up rate, so more users are invited than
        // there are free slots; e.g. 7 free slots at taxa 0.35 gives floor(20.0) = 20 users. taxa
        // is checked to lie in (0, 1] first, which keeps the divisor positive and the result never
        // below LivresTrial.
        var cabem = (int)Math.Floor(snap.LivresTrial / taxa);

        // A null segment result is treated as an empty list so the counts below report zero
        // instead of failing.
        var naoTiveram = await segmentos.GetSegmentUsersAsync("nunca_teve_trial", false)
                         ?? new List<MarketingSegmentUserDTO>();

        // Users with push come first, then the most recent activity; users with no recorded
        // activity sort last via DateTime.MinValue.
        var ordenados = naoTiveram
            .OrderByDescending(u => u.HasPush)
            .ThenByDescending(u => u.LastActivity ?? DateTime.MinValue)
            .ToList();

        // Math.Max guards against a negative cabem, which Take would treat as zero anyway; the
        // list stays empty when the pool has no slack.
        var abrangidos = ordenados.Take(Math.Max(0, cabem)).ToList();

        return Ok(new
        {
            livresTrial = snap.LivresTrial,
            poolTrial = snap.PoolTrial,
            livresGlobal = snap.LivresGlobal,
            taxa,
            totalAbrangidos = abrangidos.Count,
            cabem,
            totalNaoTiveram = naoTiveram.Count,
            comPush = abrangidos.Count(u => u.HasPush),
            detalheAbrangidos = abrangidos.Select(u => new
            {
                u.UsuarioId,
                u.Nome,
                u.HasPush,
                u.LastActivity
            })
        });
    }

    /// <summary>
    /// Efetiva a onda: concede trial a quem o dimensionamento listou como abrangido.
    /// Separado do GET /onda para que a execução seja uma ação explícita (POST) e não
    /// um efeito colateral do cálculo.
    /// </summary>
    [HttpPost("onda/executar")]
    public async Task<IActionResult> ExecutarOnda(
        [FromServices] IMarketingSegmentService segmentos,
        [FromQuery] double taxa = 0.35,
        [FromQuery] int? max = null,
        CancellationToken ct = default)
    {
        if (taxa <= 0 || taxa > 1)
            return BadRequest(new { error = "taxa deve estar em (0, 1]." });

        var snap = await _quota.GetSnapshotAsync(ct);
        // Same sizing as GET /onda, so with no max the users granted here are the same list the
        // preview showed, as long as quota and segment have not changed in between.
        var cabem = (int)Math.Floor(snap.LivresTrial / taxa);
        // max can only shrink the wave, never grow it past what the pool slack allows; a negative
        // max yields zero users through the Math.Max below.
        if (max.HasValue) cabem = Math.Min(cabem, max.Value);

        var naoTiveram = await segmentos.GetSegmentUsersAsync("nunca_teve_trial", false)
                         ?? new List<MarketingSegmentUserDTO>();

        var ordenados = naoTiveram
            .OrderByDescending(u => u.HasPush)
            .ThenByDescending(u => u.LastActivity ?? DateTime.MinValue)
            .ToList();

        var abrangidos = ordenados.Take(Math.Max(0, cabem)).ToList();

        int concedidos = 0;
        int comOf = 0;
        int recusados = 0;

        // Grants run one at a time and each GrantAsync decides on its own, so later users can be
        // refused when earlier grants use up slots; refusals are counted, not raised.
        foreach (var u in abrangidos)
        {
            // Se o cliente desconectar no meio da onda, o loop para em vez de continuar concedendo.
            ct.ThrowIfCancellationRequested();

            var result = await _trials.GrantAsync(u.UsuarioId, "WAVE", ct);
            if (result.Granted)
            {
                concedidos++;
                if (result.OpenFinanceGranted) comOf++;
            }
            else
            {
                recusados++;
            }
        }

        // Logged as a warning so bulk grants stand out from single grants, which are logged as
        // information.
        _logger.LogWarning(
            "[CONVERSAO-ADMIN] {Admin} executou onda: {Concedidos} trials ({ComOf} com Open Finance), {Recusados} recusados.",
            User.Identity?.Name ?? "?", concedidos, comOf, recusados);
        await _audit.LogAsync(new AppAuditEntry
        {
            Source = "TRIAL",
            Operation = "ONDA",
            Status = "OK",
            ItemCount = concedidos,
            DetailJson =
                $"{{\"concedidos\":{concedidos},\"comOpenFinance\":{comOf}," +
                $"\"recusados\":{recusados},\"poolLivreAntes\":{snap.LivresTrial}}}"
        });

        // Snapshot pós-onda: mostra a folga do pool depois da execução.
        var snapDepois = await _quota.GetSnapshotAsync(ct);

        return Ok(new
        {
            concedidos,
            comOpenFinance = comOf,
            recusados,
            poolLivreAntes = snap.LivresTrial,
            poolLivreDepois = snapDepois.LivresTrial
        });
    }

    /// <summary>Roda uma varredura de avisos/reengajamento agora.</summary>
    [HttpPost("avisos/run")]
    public async Task<IActionResult> RodarAvisos(
        [FromServices] ITrialNotificationService avisos,
        CancellationToken ct)
    {
        var report = await avisos.RunOnceAsync(ct);
        return Ok(report);
    }

    /// <summary>Dispara um marco manualmente para um usuário.</summary>
    [HttpPost("avisos/{usuarioId:int}/{marco}")]
    public async Task<IActionResult> DispararMarco(
        int usuarioId,
        string marco,
        [FromServices] ITrialNotificationService avisos,
        CancellationToken ct)
    {
        try
        {
            // Marco is upper-cased so callers can send any casing; an unknown marco surfaces as
            // ArgumentException and becomes a 400.
            var enviou = await avisos.EnviarMarcoAsync((short)usuarioId, marco.ToUpperInvariant(), ct);
            // false from the service is reported as JA_ENVIADO, meaning this milestone had already
            // been sent to the user.
            return Ok(new { enviou, motivo = enviou ? null : "JA_ENVIADO" });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>Aplica a expiração imediatamente.</summary>
    [HttpPost("expire-now")]
    public async Task<IActionResult> ExpirarAgora(CancellationToken ct)
    {
        // The manual expiry sweep is logged with the admin name before it runs, so the trigger is
        // recorded even if the sweep throws.
        _logger.LogWarning("[CONVERSAO-ADMIN] {Admin} disparou varredura de expiracao manual.",
            User.Identity?.Name ?? "?");
        var report = await _trials.ExpireDueAsync(ct);
        return Ok(report);
    }
}
