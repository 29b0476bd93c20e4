/*
 * Loads every user once per call, combines several database reads into one in-memory row per user,
 * and applies an eligibility rule before any marketing-segment predicate. Summaries count each
 * segment. User lists return one segment's members, optionally only those with push, ordered by
 * recency. The batch filter reduces a given id list to the eligible ids. The segment table is
 * static and read-only, so nothing is shared between calls except these definitions; each public
 * call rebuilds all rows from scratch.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.API.Services;

public class MarketingSegmentService : IMarketingSegmentService
{
    private readonly AlvaVanContext _context;

    public MarketingSegmentService(AlvaVanContext context)
    {
        _context = context;
    }

    // "Ex-assinantes que cancelaram" ficam de fora de TODOS os segmentos automáticos.
    private static readonly string[] BlockedLifecycle = { "CANCELED", "REVOKED", "REFUNDED", "CHARGED_BACK" };

    /// <summary>
    /// Builds one summary per entry in Segments; every predicate is evaluated against the same
    /// snapshot of rows and the same "now".
    /// </summary>
    public async Task<List<MarketingSegmentSummaryDTO>> GetSegmentSummariesAsync()
    {
        var now = DateTimeHelper.Now;
        var users = await BuildEnrichedUserRowsAsync();

        var eligible = users.Where(PassesGoldenRule).ToList();

        return Segments
            .Select(kv =>
            {
                // PushCount is taken from this filtered list, so it counts eligible segment
                // members with push and can never exceed Count.
                var filtered = eligible.Where(u => kv.Value.Predicate(u, now)).ToList();
                return new MarketingSegmentSummaryDTO
                {
                    Key = kv.Key,
                    Label = kv.Value.Label,
                    Description = kv.Value.Description,
                    Icon = kv.Value.Icon,
                    Count = filtered.Count,
                    PushCount = filtered.Count(u => u.HasPush)
                };
            })
            .ToList();
    }

    public async Task<List<MarketingSegmentUserDTO>?> GetSegmentUsersAsync(string key, bool hasPushOnly)
    {
        // An unknown key yields null rather than an empty list, so callers can tell a missing
        // segment from an empty one.
        if (!Segments.TryGetValue(key, out var def))
            return null;

        var now = DateTimeHelper.Now;
        var users = await BuildEnrichedUserRowsAsync();

        IEnumerable<SegmentUserRow> filtered = users
            .Where(PassesGoldenRule)
            .Where(u => def.Predicate(u, now));

        // The push filter comes after eligibility and the segment predicate, so it only narrows
        // the segment and never adds users.
        if (hasPushOnly)
            filtered = filtered.Where(u => u.HasPush);

        // Users with no login or app activity map to DateTime.MinValue and therefore sort last.
        return filtered
            .OrderByDescending(u => u.LastActivity ?? DateTime.MinValue)
            .Select(u => new MarketingSegmentUserDTO
            {
                UsuarioId = u.UsuarioId,
                Nome = u.Nome,
                Email = u.Email,
                IsPremium = u.IsPremium,
                HasPush = u.HasPush,
                LastActivity = u.LastActivity
            })
            .ToList();
    }

    // Aplica elegibilidade (golden rule) aos ids recebidos.
    // Usado pelo preview de lotes pra respeitar a mesma regra da campanha direta.
    public async Task<List<short>> FilterEligibleAsync(IEnumerable<short> userIds)
    {
        // Duplicate ids collapse here. An empty input returns before any database query runs.
        var idSet = userIds.ToHashSet();
        if (idSet.Count == 0)
            return new List<short>();

        var users = await BuildEnrichedUserRowsAsync();

        // Output follows the order of rows from the database, not the input order. Ids with no
        // matching Usuario row are silently dropped.
        return users
            .Where(u => idSet.Contains(u.UsuarioId))
            .Where(PassesGoldenRule)
            .Select(u => u.UsuarioId)
            .ToList();
    }

    /// <summary>
    /// Runs five separate queries and joins their results in memory by user id. The Usuario query
    /// reads every user, including inactive ones, because Ativo is only evaluated later by
    /// PassesGoldenRule.
    /// </summary>
    private async Task<List<SegmentUserRow>> BuildEnrichedUserRowsAsync()
    {
        // 1. Users who opted out
        var unsubscribed = await _context.UserCustomizations
            .Where(uc => uc.UserCustomizationsKey == "Marketing_Unsubscribed"
                      && uc.UserCustomizationsValue == "true")
            .Select(uc => uc.UserCustomizationsId)
            .ToListAsync();
        // The opt-out set is keyed by UserCustomizationsId, and it is later matched against
        // UsuarioGamGuid, not UsuarioId.
        var unsubscribedSet = unsubscribed.ToHashSet();

        // 2. Latest subscription status per user
        var bills = await _context.BillUsuarios
            .Select(b => new
            {
                b.UsuarioId,
                b.LifecycleStatus,
                b.CreatedAt,
                b.UpdatedAt
            })
            .ToListAsync();

        // Only users with at least one bill get an entry, and every entry counts as EverHadPremium
        // even when the stored status is null.
        var latestSubByUser = bills
            .GroupBy(b => b.UsuarioId)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    // Newest CreatedAt wins, and UpdatedAt breaks ties. For two bills created at
                    // the same moment, the one updated later supplies the status. Each group has
                    // at least one bill, so First does not throw.
                    var latest = g.OrderByDescending(b => b.CreatedAt)
                                  .ThenByDescending(b => b.UpdatedAt)
                                  .First();
                    return latest.LifecycleStatus;
                });

        // 3. Push user IDs
        var pushUserIds = (await _context.DeviceUsuarios
            .Where(d => !string.IsNullOrEmpty(d.PushToken))
            .Select(d => d.UsuarioId)
            .Distinct()
            .ToListAsync())
            .ToHashSet();

        // 4. Trial state per user (status/data comparados em memória — independe da collation do banco)
        //    true = trial ainda ativo; false = trial expirado.
        var nowUtc = UtcDb.Now;
        // Expects at most one trial row per user, since ToDictionary throws on a repeated key. A
        // row with ExpiredAt null and TrialEndsAt after nowUtc maps to true (active). A set
        // ExpiredAt, or an end date already passed, maps to false.
        var trialByUser = (await _context.UsuarioTrials
            .Select(t => new { t.UsuarioId, t.TrialEndsAt, t.ExpiredAt })
            .ToListAsync())
            .ToDictionary(
                t => t.UsuarioId,
                t => t.ExpiredAt == null && t.TrialEndsAt > nowUtc);

        // 5. All active users
        var rows = await _context.Usuarios
            .Select(u => new
            {
                u.UsuarioId,
                Nome = (u.UsuarioNome + " " + (u.UsuarioSobrenome ?? "")).Trim(),
                Email = u.UsuarioEmail,
                Ativo = u.UsuarioStatus,
                Gam = u.UsuarioGamGuid,
                TotalMovimentacoes = u.Movimentacaos.Count(),
                UltimoLogin = u.UsuarioLogs
                    .Where(l => l.UsuarioLogChave == "LOGIN" || l.UsuarioLogChave == "LOGIN_EXTERNAL")
                    .OrderByDescending(l => l.UsuarioLogDataHora)
                    .Select(l => (DateTime?)l.UsuarioLogDataHora)
                    .FirstOrDefault(),
                u.LastAppLogin,
                DataCriacao = u.UsuarioDataCriacao,
                IsPremium = u.BillUsuarios.Any(bu =>
                    bu.BillUsuarioStatus &&
                    (bu.ExpirationDate == null || bu.ExpirationDate > DateTime.UtcNow))
            })
            .ToListAsync();

        // Materialised lookups from the earlier steps are merged into each row without further
        // queries.
        return rows.Select(r =>
        {
            // A null status here means either the user has no bills or the latest bill has no
            // lifecycle status. The golden rule and the "expremium" segment treat both cases the
            // same.
            var latestSub = latestSubByUser.TryGetValue(r.UsuarioId, out var sub) ? sub : null;

            // JaTeveTrial is true for any trial row. TrialExpirado is true only when a row exists
            // and was mapped to false above; users without a trial row get false for both.
            return new SegmentUserRow
            {
                UsuarioId = r.UsuarioId,
                Nome = r.Nome,
                Email = r.Email,
                Ativo = r.Ativo,
                MarketingUnsubscribed = unsubscribedSet.Contains(r.Gam),
                TotalMovimentacoes = r.TotalMovimentacoes,
                UltimoLogin = r.UltimoLogin,
                LastAppLogin = r.LastAppLogin,
                DataCriacao = r.DataCriacao,
                IsPremium = r.IsPremium,
                LatestLifecycleStatus = latestSub,
                EverHadPremium = latestSubByUser.ContainsKey(r.UsuarioId),
                HasPush = pushUserIds.Contains(r.UsuarioId),
                JaTeveTrial = trialByUser.ContainsKey(r.UsuarioId),
                TrialExpirado = trialByUser.TryGetValue(r.UsuarioId, out var trialAtivo) && !trialAtivo
            };
        }).ToList();
    }

    /// <summary>
    /// A null lifecycle passes. A user whose latest bill is "CANCELED" is excluded from every
    /// segment even if another active bill still makes IsPremium true.
    /// </summary>
    private static bool PassesGoldenRule(SegmentUserRow u) =>
        u.Ativo &&
        !u.MarketingUnsubscribed &&
        (u.LatestLifecycleStatus == null ||
         !BlockedLifecycle.Contains(u.LatestLifecycleStatus));

    /// <summary>
    /// Returns fractional days. It returns null when there is no activity at all, so every
    /// predicate using the "is double d" pattern rejects such users.
    /// </summary>
    private static double? DaysSinceActivity(SegmentUserRow u, DateTime now) =>
        u.LastActivity is DateTime d ? (now - d).TotalDays : null;

    /// <summary>
    /// A user with no creation date can never match "fugiram".
    /// </summary>
    private static double? DaysSinceRegister(SegmentUserRow u, DateTime now) =>
        u.DataCriacao is DateTime d ? (now - d).TotalDays : null;

    /// <summary>
    /// Segments may overlap. A user with movements whose last activity was 10 days ago matches both
    /// "ativos" (10 ≤ 15) and "em_risco" (10 &gt; 7 and ≤ 30). Predicates only see rows that
    /// already passed PassesGoldenRule.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SegmentDef> Segments =
        new Dictionary<string, SegmentDef>
        {
            ["ativos"] = new(
                "Ativos",
                "Usaram o app nos últimos 15 dias e têm movimentações.",
                "🟢",
                (u, now) => u.TotalMovimentacoes > 0 &&
                            DaysSinceActivity(u, now) is double d && d <= 15),

            ["em_risco"] = new(
                "Em risco (sumindo)",
                "Ativos que não voltam há mais de uma semana (7 a 30 dias).",
                "🟡",
                (u, now) => u.TotalMovimentacoes > 0 &&
                            DaysSinceActivity(u, now) is double d && d > 7 && d <= 30),

            ["fugiram"] = new(
                "Cadastraram e fugiram",
                "Criaram conta mas nunca lançaram nenhuma movimentação.",
                "👻",
                (u, now) => u.TotalMovimentacoes == 0 &&
                            DaysSinceRegister(u, now) is double d && d >= 3),

            ["expremium"] = new(
                "Ex-Premium (não renovou)",
                "Já foram Premium e a assinatura expirou — alvo de win-back. (Cancelados ficam de fora.)",
                "💔",
                (u, now) => u.EverHadPremium &&
                            !u.IsPremium &&
                            (u.LatestLifecycleStatus == "EXPIRED" ||    // sincronização marcou como expirado
                             u.LatestLifecycleStatus == null ||         // ciclo finalizado, nunca houve assinatura Google
                             u.LatestLifecycleStatus == "ACTIVE")),     // ex-assinante Google expirado (lifecycle não virou EXPIRED)

            ["premium_engajado"] = new(
                "Premium engajado",
                "Assinantes ativos que usam o app (atividade nos últimos 15 dias).",
                "⭐",
                (u, now) => u.IsPremium &&
                            DaysSinceActivity(u, now) is double d && d <= 15),

            ["nunca_teve_trial"] = new(
                "Nunca teve trial",
                "Não-assinantes que nunca receberam o teste de 7 dias — alvo das ondas de convite.",
                "🎁",
                (u, now) => !u.IsPremium && !u.JaTeveTrial && !u.EverHadPremium),

            ["trial_expirado"] = new(
                "Trial expirado (não assinou)",
                "Testaram os 7 dias, o teste acabou e não assinaram — alvo de win-back.",
                "⏳",
                (u, now) => !u.IsPremium && u.TrialExpirado),

            ["todos"] = new(
                "Todos elegíveis",
                "Toda a base, exceto cancelados, inativos e quem optou por sair.",
                "📋",
                (_, _) => true),
        };

    /// <summary>
    /// Holds the display metadata plus the predicate; the DateTime argument is the "now" captured
    /// once per public call.
    /// </summary>
    private sealed record SegmentDef(
        string Label,
        string Description,
        string Icon,
        Func<SegmentUserRow, DateTime, bool> Predicate);

    /// <summary>
    /// An in-memory projection used only inside this service; values are set once at construction
    /// through init accessors.
    /// </summary>
    private sealed class SegmentUserRow
    {
        public short UsuarioId { get; init; }
        public string Nome { get; init; } = "";
        public string Email { get; init; } = "";
        /// <summary>
        /// Comes from UsuarioStatus, and false makes the user fail the golden rule.
        /// </summary>
        public bool Ativo { get; init; }
        public bool MarketingUnsubscribed { get; init; }
        public int TotalMovimentacoes { get; init; }
        public DateTime? UltimoLogin { get; init; }       // último login na conta
        public DateTime? LastAppLogin { get; init; }      // último acesso pelo app
        public DateTime? DataCriacao { get; init; }       // Usuario.UsuarioDataCriacao
        public bool IsPremium { get; init; }
        /// <summary>
        /// Status of the most recent bill, chosen by CreatedAt then UpdatedAt.
        /// </summary>
        public string? LatestLifecycleStatus { get; init; }
        public bool EverHadPremium { get; init; }         // teve alguma assinatura (qualquer status)
        public bool HasPush { get; init; }                // DeviceUsuario com PushToken não-nulo
        public bool JaTeveTrial { get; init; }            // tem registro de trial (ativo ou vencido)
        public bool TrialExpirado { get; init; }          // trial registrado e já vencido

        // Último acesso considerando os dois canais: login na conta e uso do app.
        public DateTime? LastActivity =>
            UltimoLogin == null ? LastAppLogin
            : LastAppLogin == null ? UltimoLogin
            : UltimoLogin > LastAppLogin ? UltimoLogin : LastAppLogin;
    }
}
