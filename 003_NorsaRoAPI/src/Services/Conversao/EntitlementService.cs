using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Resolve o acesso efetivo do usuário: o plano (ou, na ausência dele, o trial) com seus
/// limites de quantidade, recursos e data de validade. O teto de bancos do Open Finance vem
/// do próprio plano (<c>MAX_PLUGGY_BANCOS</c>) ou do valor gravado no usuário.
/// </summary>
public class EntitlementService : IEntitlementService
{
    private readonly AlvaVanContext _context;
    private readonly IAppAuditLogger _audit;
    private readonly ILogger<EntitlementService> _logger;

    public EntitlementService(AlvaVanContext context, IAppAuditLogger audit, ILogger<EntitlementService> logger)
    {
        _context = context;
        _audit = audit;
        _logger = logger;
    }

    public async Task<Entitlements> GetAsync(short usuarioId, CancellationToken ct = default)
    {
        var map = await GetManyAsync(new[] { usuarioId }, ct);
        // An id with no result falls back to Free with no trial history. GetManyAsync adds an
        // entry for every distinct id, so this only matters as a safety net.
        return map.TryGetValue(usuarioId, out var e) ? e : Livre(jaTeveTrial: false, trialExpirado: false);
    }

    public async Task<IReadOnlyDictionary<short, Entitlements>> GetManyAsync(
        IReadOnlyCollection<short> usuarioIds,
        CancellationToken ct = default)
    {
        var result = new Dictionary<short, Entitlements>();
        // An empty input returns an empty map without touching the database.
        if (usuarioIds.Count == 0) return result;

        // A single "now" is used for every user in the batch, so all the comparisons agree with
        // each other.
        var now = UtcDb.Now;
        // Duplicate ids are removed so that each user is resolved and audited once.
        var ids = usuarioIds.Distinct().ToList();

        // Vínculos ativos com planos ativos; a data de vencimento é filtrada por usuário abaixo.
        var vigentes = await _context.BillUsuarios
            .AsNoTracking()
            .Where(bu => ids.Contains(bu.UsuarioId) && bu.BillUsuarioStatus)
            .Join(_context.Bills.AsNoTracking().Where(b => b.BillStatus),
                  bu => bu.BillId,
                  b => b.BillId,
                  (bu, b) => new { bu.UsuarioId, bu.BillId, bu.ExpirationDate, PlanoOfMax = b.MaxPluggyBancos })
            .ToListAsync(ct);

        // Registros de trial dos usuários; sem registro, a janela conta da data de criação.
        var todosTrials = await _context.UsuarioTrials
            .AsNoTracking()
            .Where(t => ids.Contains(t.UsuarioId))
            .ToListAsync(ct);

        var usuarios = await _context.Usuarios
            .AsNoTracking()
            .Where(u => ids.Contains(u.UsuarioId))
            .Select(u => new { u.UsuarioId, u.MaxPluggyBancos, u.UsuarioDataCriacao })
            .ToDictionaryAsync(u => u.UsuarioId, u => u, ct);

        // A user id missing from the Usuarios table has no entry here, and the paid branch then
        // falls back to 0.
        var ofPorUsuario = usuarios.ToDictionary(kv => kv.Key, kv => kv.Value.MaxPluggyBancos);

        // The parameters are read once per batch rather than once per user.
        var trialDiasParam = await LerTrialDiasAsync(ct);
        var ofTrialAtivo = await LerTrialOfHabilitadoAsync(ct);

        foreach (var id in ids)
        {
            // Plano pago vigente — premium mesmo sem trial ativo.
            var plano = vigentes.Where(x => x.UsuarioId == id).ToList();
            // BillUsuario ativo com ExpirationDate NULA é tratado como sem acesso.
            foreach (var semData in plano.Where(s => !s.ExpirationDate.HasValue))
            {
                // This runs on every resolution for each affected row, so the same warning and
                // audit entry repeat on each call until the row is corrected.
                _logger.LogWarning(
                    "[ENTITLEMENT] Usuario {UserId} tem BillUsuario ativo (BillId={BillId}) com ExpirationDate NULA — tratado como SEM acesso.",
                    id, semData.BillId);
                await _audit.LogWarnAsync(
                    source: "PLUGGY", operation: "ENTITLEMENT_EXPIRATION_NULL",
                    message: "Assinatura ativa sem ExpirationDate — tratada como expirada pelo predicado canônico.",
                    usuarioId: id,
                    detailJson: $"{{\"billId\":{semData.BillId}}}");
            }
            // Only rows with a date strictly after now count as current. A row expiring exactly at
            // now grants no access.
            var planoVigente = plano
                .Where(s => s.ExpirationDate.HasValue && s.ExpirationDate.Value > now)
                .ToList();

            // Only the first record per user is used. Which one comes first is not ordered by the
            // query.
            var trial = todosTrials.FirstOrDefault(t => t.UsuarioId == id);
            usuarios.TryGetValue(id, out var usuario);

            // Com registro de trial vale o TrialEndsAt dele; sem registro, a data de criação
            // do usuário somada aos dias de trial do parâmetro.
            var trialEndsEf = trial is { TrialEndsAt: var ef } ? (DateTime?)ef : null;
            // This is the fallback window used when no trial record exists. With no creation date,
            // the user counts as never having had a trial and ends up Free.
            var diasEf = usuario?.UsuarioDataCriacao is { } dc
                ? (DateTime?)dc.AddDays(trialDiasParam)
                : null;

            DateTime? trialExpiraEm;
            bool trialCancelado;

            if (trial is not null)
            {
                trialExpiraEm = trialEndsEf;
                // Trial encerrado antes do fim não volta a conceder acesso.
                trialCancelado = trial.ExpiredAt.HasValue;
            }
            else
            {
                trialExpiraEm = diasEf;
                trialCancelado = false;
            }

            // A cancelled trial or an unknown end date never gives an active trial, whatever the
            // end date is.
            var diaTrialAtivo = !trialCancelado && trialExpiraEm.HasValue && trialExpiraEm.Value > now;
            // "Has had a trial" only means an end date exists. A user whose window is still
            // running also counts, and a cancelled one does too.
            var jaTeveTrial = trialExpiraEm.HasValue;
            // This is also true for a cancelled trial whose end date is still in the future.
            var trialExpirado = jaTeveTrial && !diaTrialAtivo;

            // Plano pago vigente prevalece sobre o trial.
            if (planoVigente.Count > 0)
            {
                // With several current subscriptions, each Max is taken on its own. The expiry,
                // BillId and bank ceiling may therefore come from different rows.
                var maxPlanoVigente = planoVigente.Max(x => x.ExpirationDate);
                // The highest BillId picks the tier: 3 is PREMIUM+, 4 is PREMIUM_PRO, and any
                // other id is PREMIUM. With bills 2 and 4 both current, the result is PremiumPro.
                var planoIdVigente = planoVigente.Max(x => x.BillId);
                var planoOfMaxVigente = planoVigente.Max(x => x.PlanoOfMax);

                ofPorUsuario.TryGetValue(id, out var ofUsuario);
                var ofBaseAtivo = ofUsuario ?? 0;
                // The Open Finance limit is the larger of the user's stored value (null counts as
                // 0) and the plan's MAX_PLUGGY_BANCOS. Example: user 2, plan 5 gives 5.
                var ofMaxBasico = Math.Max(ofBaseAtivo, (int)planoOfMaxVigente);

                var entPago = new Entitlements
                {
                    Plano = planoIdVigente switch { 3 => PlanoEfetivo.PremiumPlus, 4 => PlanoEfetivo.PremiumPro, _ => PlanoEfetivo.Premium },
                    PlanoNome = planoIdVigente switch { 3 => "PREMIUM+", 4 => "PREMIUM_PRO", _ => "PREMIUM" },
                    IsPremiumPago = true,
                    IsTrial = false,
                    ContasMax = int.MaxValue,
                    CartoesMax = int.MaxValue,
                    OpenFinanceMax = ofMaxBasico,
                    AiEnabled = true,
                    PremiumFeatures = true,
                    TrialEndsAt = null,
                    TrialDiasRestantes = null,
                    JaTeveTrial = jaTeveTrial,
                    TrialExpirado = trialExpirado,
                    // Vencimento da assinatura paga, o `ExpirationDate` da BillUsuario.
                    AssinaturaExpiraEm = maxPlanoVigente,
                    TrialOpenFinanceConcedido = false,
                };
                result[id] = entPago;
            }
            else if (diaTrialAtivo)
            {
                // Rounds partial days up, then clamps to 0..TRIAL_DIAS. Example: 2.3 days left
                // gives 3. A 10-day custom TrialEndsAt with TRIAL_DIAS=7 reports 7.
                var trialRestante = (int)Math.Ceiling((trialExpiraEm!.Value - now).TotalDays);
                if (trialRestante < 0) trialRestante = 0;
                if (trialRestante > trialDiasParam) trialRestante = trialDiasParam;

                result[id] = new Entitlements
                {
                    Plano = PlanoEfetivo.Trial,
                    PlanoNome = "TRIAL",
                    IsPremiumPago = false,
                    IsTrial = true,
                    ContasMax = ContasFree,
                    CartoesMax = CartoesFree,
                    // Uma conexão de Open Finance no trial, quando o parâmetro TRIAL_OF_ENABLED permite.
                    OpenFinanceMax = ofTrialAtivo ? OpenFinanceTrial : 0,
                    AiEnabled = true,
                    PremiumFeatures = true,
                    TrialEndsAt = trialExpiraEm,
                    TrialDiasRestantes = trialRestante,
                    JaTeveTrial = true,
                    TrialExpirado = false,
                    AssinaturaExpiraEm = null,
                    TrialOpenFinanceConcedido = ofTrialAtivo,
                };
            }
            else
            {
                // Sem plano ativo e sem trial em andamento → Free.
                result[id] = Livre(jaTeveTrial, trialExpirado);
            }
        }

        return result;
    }

    /// <summary>
    /// `TRIAL_DIAS` em TB_PARAMETROS — janela de trial contada da criação do usuário quando
    /// não há registro em UsuarioTrials. Padrão 7.
    /// </summary>
    private const int TrialDiasPadrao = 7;
    public const int ContasFree = 2;
    public const int CartoesFree = 1;
    public const int OpenFinanceTrial = 1;

    private async Task<int> LerTrialDiasAsync(CancellationToken ct)
    {
        var raw = await _context.Parametros
            .AsNoTracking()
            .Where(p => p.ParametroId.Trim() == "TRIAL_DIAS")
            .Select(p => p.ParametroValor)
            .FirstOrDefaultAsync(ct);
        // A missing, non-numeric, zero or negative value falls back to 7.
        return raw is not null && int.TryParse(raw.Trim(), out var d) && d > 0 ? d : TrialDiasPadrao;
    }

    private async Task<bool> LerTrialOfHabilitadoAsync(CancellationToken ct)
    {
        var raw = await _context.Parametros
            .AsNoTracking()
            .Where(p => p.ParametroId.Trim() == "TRIAL_OF_ENABLED")
            .Select(p => p.ParametroValor)
            .FirstOrDefaultAsync(ct);
        // Ausente ou qualquer valor diferente de '0' → habilitado.
        return raw is null || raw.Trim() != "0";
    }

    private static Entitlements Livre(bool jaTeveTrial, bool trialExpirado) =>
        new()
        {
            Plano = PlanoEfetivo.Free,
            PlanoNome = "FREE",
            IsPremiumPago = false,
            IsTrial = false,
            ContasMax = ContasFree,
            CartoesMax = CartoesFree,
            OpenFinanceMax = 0,
            AiEnabled = false,
            PremiumFeatures = false,
            TrialEndsAt = null,
            TrialDiasRestantes = null,
            JaTeveTrial = jaTeveTrial,
            TrialExpirado = trialExpirado,
            AssinaturaExpiraEm = null,
            TrialOpenFinanceConcedido = false,
        };
}
