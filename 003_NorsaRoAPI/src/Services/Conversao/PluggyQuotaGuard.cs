/*
 * Limits how many Pluggy bank connections can be active at once and raises capacity alerts.
 * `GetSnapshotAsync` counts every connection not marked "DISCONNECTED", counts those owned by
 * users whose backend entitlement says `IsTrial`, and reads the limits from `Parametros`.
 * `CanConnectAsync` checks a fresh snapshot against the global cap first and the trial pool
 * second. `CheckAndAlertAsync` picks the most severe level, records it in `PluggyQuotaAlertas` and
 * notifies Discord at most once per level per silence window. All queries go through the one
 * injected context.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Proteção do pool compartilhado Pluggy. Ao nos aproximarmos do teto contratado o SISTEMA BLOQUEIA a
/// entrada nova, em vez de esperar o Pluggy cortar; há ainda um pool separado para usuários em teste e
/// alertas de capacidade para o operador.
/// </summary>
public class PluggyQuotaGuard : IPluggyQuotaGuard
{
    private readonly AlvaVanContext _context;
    private readonly IEntitlementService _entitlements;
    private readonly IDiscordNotificationService _discord;
    private readonly IAppAuditLogger _audit;
    private readonly ILogger<PluggyQuotaGuard> _logger;

    public PluggyQuotaGuard(
        AlvaVanContext context,
        IEntitlementService entitlements,
        IDiscordNotificationService discord,
        IAppAuditLogger audit,
        ILogger<PluggyQuotaGuard> logger)
    {
        _context = context;
        _entitlements = entitlements;
        _discord = discord;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// These defaults apply whenever the matching `Parametros` row is missing, non-numeric or
    /// negative.
    /// </summary>
    private const int TetoGlobalPadrao = 500;
    private const int PoolTrialPadrao = 100;
    private const int AlertaPctPadrao = 80;
    /// <summary>
    /// Alerts are deduplicated per level within this window, measured back from the current time.
    /// </summary>
    private static readonly TimeSpan JanelaSilencio = TimeSpan.FromHours(12);

    public async Task<QuotaSnapshot> GetSnapshotAsync(CancellationToken ct = default)
    {
        var agora = UtcDb.Now;
        // Any status other than "DISCONNECTED" occupies a slot.
        var ocupadas = await _context.PluggyConnections.CountAsync(c => c.Status != "DISCONNECTED", ct);

        // "Em teste" lê o entitlement do backend (fonte de autoridade, nunca só CategoriaId do app).
        var donos = await _context.PluggyConnections
            .Where(c => c.Status != "DISCONNECTED")
            .Select(c => c.UsuarioId)
            .Distinct()
            .ToListAsync(ct);

        var ocupadasTrial = 0;
        if (donos.Count > 0)
        {
            var ents = await _entitlements.GetManyAsync(donos, ct);
            // Owners absent from the returned dictionary are treated as not in trial.
            var emTeste = donos.Where(id => ents.TryGetValue(id, out var e) && e.IsTrial).ToHashSet();
            if (emTeste.Count > 0)
            {
                // Connections are counted rather than owners, so a trial user with two active
                // connections uses two slots of the trial pool.
                ocupadasTrial = await _context.PluggyConnections
                    .CountAsync(c => c.Status != "DISCONNECTED" && emTeste.Contains(c.UsuarioId), ct);
            }
        }

        // Limits are reread on every snapshot, so an operator's edit applies on the next call.
        var (teto, pool, pct) = await LerParametrosAsync(ct);
        return new QuotaSnapshot
        {
            Ocupadas = ocupadas,
            OcupadasPorTrial = ocupadasTrial,
            TetoGlobal = teto,
            PoolTrial = pool,
            AlertaPct = pct,
        };
    }

    public async Task<QuotaDecision> CanConnectAsync(short usuarioId, bool isTrial, CancellationToken ct = default)
    {
        var snap = await GetSnapshotAsync(ct);

        // The global check runs first, so a trial user blocked by both limits gets
        // `GLOBAL_POOL_FULL`; e.g. 500 occupied with a cap of 500 blocks everyone.
        if (snap.Ocupadas >= snap.TetoGlobal)
        {
            _logger.LogError("[PLUGGY QUOTA] Teto global atingido: {Ocupadas}/{Teto}. Usuario {UserId} bloqueado (isTrial={IsTrial}).",
                snap.Ocupadas, snap.TetoGlobal, usuarioId, isTrial);
            await _audit.LogAnomalyAsync(
                "PLUGGY",
                "QUOTA_GLOBAL_FULL",
                $"{{\"ocupadas\":{snap.Ocupadas},\"teto\":{snap.TetoGlobal},\"isTrial\":{(isTrial ? "true" : "false")}}}",
                usuarioId);
            // This takes its own fresh snapshot and swallows its own failures, so alerting never
            // changes the decision being returned.
            await CheckAndAlertAsync(ct);

            return new QuotaDecision
            {
                Allowed = false,
                Reason = "GLOBAL_POOL_FULL",
                Message = "Estamos no limite de conexões bancárias disponíveis no momento. Já fomos avisados e vamos ampliar a capacidade — tente de novo mais tarde ou importe seu extrato por OFX enquanto isso.",
                Snapshot = snap,
            };
        }

        // `isTrial` comes from the caller, not from the snapshot; non-trial users are limited only
        // by the global cap, e.g. 100 trial connections in a pool of 100 block only trial users.
        if (isTrial && snap.OcupadasPorTrial >= snap.PoolTrial)
        {
            _logger.LogWarning("[PLUGGY QUOTA] Pool de trial cheio: {Trial}/{Pool} (global {Ocupadas}/{Teto}). Usuario {UserId} bloqueado.",
                snap.OcupadasPorTrial, snap.PoolTrial, snap.Ocupadas, snap.TetoGlobal, usuarioId);
            await _audit.LogWarnAsync(
                "PLUGGY",
                "QUOTA_TRIAL_POOL_FULL",
                "Pool de trial esgotado — trial concedido sem o componente de Open Finance.",
                usuarioId,
                $"{{\"trial\":{snap.OcupadasPorTrial},\"pool\":{snap.PoolTrial}}}");

            return new QuotaDecision
            {
                Allowed = false,
                Reason = "TRIAL_POOL_FULL",
                Message = "As vagas de Open Finance do período de teste acabaram por enquanto. Todo o resto do teste continua liberado, e assinando você conecta seu banco na hora.",
                Snapshot = snap,
            };
        }

        return new QuotaDecision { Allowed = true, Snapshot = snap };
    }

    public async Task CheckAndAlertAsync(CancellationToken ct = default)
    {
        try
        {
            var snap = await GetSnapshotAsync(ct);
            // A cap of zero or less skips alerting entirely.
            if (snap.TetoGlobal <= 0)
            {
                return;
            }

            // Nível mais grave primeiro — não há por que mandar um aviso de 80% depois de já ter batido 100%.
            string? nivel = null;
            // The global levels are checked from most to least severe; 90% is fixed, while the
            // lower threshold comes from `AlertaPct`.
            if (snap.Ocupadas >= snap.TetoGlobal)
            {
                nivel = "FULL";
            }
            else if (snap.OcupacaoPct >= 90)
            {
                nivel = "WARN90";
            }
            else if (snap.OcupacaoPct >= snap.AlertaPct)
            {
                nivel = "WARN80";
            }

            // Trial-pool levels are considered only when no global level fired, and the `PoolTrial
            // > 0` guard keeps the division below from dividing by zero.
            if (nivel is null && snap.PoolTrial > 0)
            {
                var trialCheio = snap.OcupadasPorTrial >= snap.PoolTrial;
                // The cast to double avoids integer division, e.g. 85 trial connections in a pool
                // of 100 give 85.0, which at the default `AlertaPct` of 80 yields `TRIAL_WARN80`.
                var trialPct = (double)snap.OcupadasPorTrial * 100 / snap.PoolTrial;
                if (trialCheio)
                {
                    nivel = "TRIAL_FULL";
                }
                else if (trialPct >= snap.AlertaPct)
                {
                    nivel = "TRIAL_WARN80";
                }
            }

            if (nivel is null)
            {
                return;
            }

            var desde = UtcDb.Now - JanelaSilencio;
            // Deduplication is per level, so `WARN80` followed by `WARN90` within 12 hours still
            // sends both alerts.
            var jaAvisado = await _context.PluggyQuotaAlertas.AnyAsync(a => a.Nivel == nivel && a.CriadoEm >= desde, ct);
            if (jaAvisado)
            {
                return;
            }

            _context.PluggyQuotaAlertas.Add(new PluggyQuotaAlerta
            {
                Nivel = nivel,
                Conexoes = snap.Ocupadas,
                Teto = snap.TetoGlobal,
                CriadoEm = UtcDb.Now,
            });
            // The alert row is saved before the Discord send, so a failed send still suppresses
            // that level for the window.
            await _context.SaveChangesAsync(ct);

            await _discord.SendPluggyQuotaAlertAsync(nivel, snap.Ocupadas, snap.TetoGlobal,
                snap.OcupadasPorTrial, snap.PoolTrial);

            _logger.LogWarning("[PLUGGY QUOTA] Alerta {Nivel} disparado: {Ocupadas}/{Teto} ({Pct:F1}%), trial {Trial}/{Pool}.",
                nivel, snap.Ocupadas, snap.TetoGlobal, snap.OcupacaoPct, snap.OcupadasPorTrial, snap.PoolTrial);
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, is logged and swallowed, so callers never
            // see an alerting failure.
            _logger.LogError(ex, "[PLUGGY QUOTA] Falha ao avaliar/disparar alerta de capacidade.");
        }
    }

    /// <summary>
    /// Teto/pool/limiar saem da tabela Parametros (editáveis pelo operador sem subir container) —
    /// fail-safe: qualquer valor ausente ou inválido cai no padrão, para nunca zerarmos o teto por engano.
    /// </summary>
    private async Task<(int Teto, int Pool, int Pct)> LerParametrosAsync(CancellationToken ct)
    {
        string[] chaves = ["LCT_QTD_PLUGGY_TETO_GLOBAL", "LCT_QTD_PLUGGY_POOL_TRIAL", "LCT_QTD_PLUGGY_ALERTA_PCT"];
        // Keys are compared after trimming, so stored ids with surrounding spaces still match; two
        // rows with the same trimmed id would make `ToDictionary` throw.
        var linhas = await _context.Parametros.Where(p => chaves.Contains(p.ParametroId.Trim())).ToListAsync(ct);
        var mapa = linhas.ToDictionary(p => p.ParametroId.Trim(), p => p.ParametroValor.Trim());

        // Zero is accepted as a value; negative or unparsable text falls back to the default, e.g.
        // "abc" for the cap yields 500.
        int Int(string chave, int padrao) =>
            mapa.TryGetValue(chave, out var v) && int.TryParse(v, out var n) && n >= 0 ? n : padrao;

        return (Int(chaves[0], TetoGlobalPadrao), Int(chaves[1], PoolTrialPadrao), Int(chaves[2], AlertaPctPadrao));
    }
}
