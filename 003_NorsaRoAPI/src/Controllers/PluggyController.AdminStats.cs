/*
 * Builds an admin-only statistics report on Pluggy bank connections and returns it as one JSON
 * object. It reads the quota snapshot and counts connections. It then sorts users with active
 * connections into paid premium, trial or no entitlement using the entitlements service. For each
 * user it attaches the newest unexpired paid license, their name, connection and transaction
 * counts, and last sync. It also builds a per-product summary and a sorted per-user list. Any
 * exception is logged and turned into a 500 response.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Models;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        /// <summary>
        /// Estatísticas de usuários com conexões Pluggy — ADMIN.
        ///
        /// Premium vs Trial vêm do mesmo motor de entitlements que controla o sync.
        /// Sem direito = com conexão mas sem licença nem trial.
        /// </summary>
        [HttpGet("admin/stats")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<IActionResult> GetPluggyAdminStats()
        {
            try
            {
                // The snapshot supplies the global ceiling and the occupancy fields that are
                // copied unchanged into the response.
                var q = await _quotaGuard.GetSnapshotAsync();   // mesma fonte do /plans/quota
                var tetoGlobal = q.TetoGlobal;
                // This counts active connection rows, not distinct users: one user with three
                // active connections adds 3. It feeds the response's used, percentage and status
                // values and the non-premium connection remainder.
                var totalUsuarios = await _context.PluggyConnections
                    .Where(c => c.Status == "ACTIVE").CountAsync();
                // Counts connections of every status, so it is at least as large as the active
                // count above.
                var totalConexoes = await _context.PluggyConnections.CountAsync();

                var usersWithConnections = await _context.PluggyConnections
                    .Where(c => c.Status == "ACTIVE").Select(c => c.UsuarioId).Distinct().ToListAsync();

                // Later lines index this result directly as ents[id] for every user in the list.
                // They depend on it holding an entry per requested id; a missing key throws and
                // ends in the 500 branch.
                var ents = await _entitlements.GetManyAsync(usersWithConnections);

                // Mapa usuário → licença paga mais recente (maior BillId), ativa e ainda não expirada.
                var r = await _context.BillUsuarios
                    .Where(bu => usersWithConnections.Contains(bu.UsuarioId)
                                 && bu.BillUsuarioStatus
                                 && bu.ExpirationDate != null
                                 && bu.ExpirationDate > DateTime.UtcNow)
                    .Join(_context.Bills.Where(b => b.BillStatus),
                          bu => bu.BillId, b => b.BillId,
                          (bu, b) => new { bu.UsuarioId, bu.BillId, BillNombre = b.BillNombre, b.PeriodMonths, bu.ExpirationDate, bu.Provider, bu.AutoRenew })
                    .ToListAsync();

                // When a user has several qualifying licenses, the highest BillId wins. For
                // example, active bills 3 and 7 for the same user keep bill 7 only.
                var licencaPorUsuario = r
                    .GroupBy(a => a.UsuarioId)
                    .ToDictionary(g => g.Key, g =>
                    {
                        return g.OrderByDescending(a => a.BillId).First();
                    });

                // Premium and trial are separate sets, so a user with both flags set is in both.
                // Wherever a single label is chosen, premium takes precedence.
                var premiumUserIds = ents.Where(kv => kv.Value.IsPremiumPago).Select(kv => kv.Key).ToHashSet();
                var trialUserIds = ents.Where(kv => kv.Value.IsTrial).Select(kv => kv.Key).ToHashSet();
                // Users in neither set form the no-entitlement group, so the three groups together
                // cover every user with an active connection.
                var semDireitoIds = usersWithConnections.Where(id => !(ents[id].IsPremiumPago || ents[id].IsTrial)).ToHashSet();

                // Detalhe por usuário
                var userDetails = await _context.PluggyConnections
                    .Where(c => c.Status == "ACTIVE")
                    .GroupBy(c => c.UsuarioId)
                    .Select(g => new
                    {
                        UsuarioId = g.Key,
                        ConnectionCount = g.Count(),
                        LastSync = (DateTime?)g.Max(c => c.LastSyncAt)
                    }).ToListAsync();

                // This is the same user set as the distinct list above, taken before the name
                // filter below, so transaction counts are also fetched for users that get dropped.
                var userIds = userDetails.Select(u => u.UsuarioId).ToList();

                var usuarios = await _context.Usuarios
                    .Where(u => userIds.Contains(u.UsuarioId))
                    .Select(u => new { u.UsuarioId, u.UsuarioNome })
                    .ToDictionaryAsync(u => u.UsuarioId, u => u.UsuarioNome);

                // Users without a matching Usuario row are removed from the per-user data. Sums of
                // connections then leave them out, while the head counts built from the distinct
                // list still include them.
                userDetails = userDetails.Where(u => usuarios.ContainsKey(u.UsuarioId)).ToList();

                // Counts are kept per user and per status. Summing them gives a user's transaction
                // total, and counting the rows gives how many distinct statuses that user has.
                var txCounts = await _context.PluggyTransactions
                    .Where(t => userIds.Contains(t.UsuarioId))
                    .GroupBy(t => new { t.UsuarioId, t.Status })
                    .Select(g => new { g.Key.UsuarioId, g.Key.Status, Count = g.Count() })
                    .ToListAsync();

                // Counts mappings with a ContaId across all users, not just those with active
                // connections.
                var totalMapeamentos = await _context.PluggyAccountMappings
                    .Where(m => m.ContaId != null).CountAsync();

                var conexoesPremium = userDetails
                    .Where(u => premiumUserIds.Contains(u.UsuarioId))
                    .Sum(u => u.ConnectionCount);
                // The remainder is active connections minus premium users' connections. For
                // example, 10 active with 6 belonging to premium users gives 4.
                var conexoesSemPremium = totalUsuarios - conexoesPremium;

                var limites = await GetPluggyLimitsAsync();

                // Resumo por produto: 1 licença = 1 usuário
                var resumoPorProduto = licencaPorUsuario.Values
                    .GroupBy(a => a.BillNombre.Trim())
                    .Select(g => new
                    {
                        Produto = g.Key,
                        PlanCodigo = g.Key, // ✅ Retorna o nome do produto como código
                        Usuarios = g.Count(),
                        Conexoes = userDetails.Where(u => g.Any(a => a.UsuarioId == u.UsuarioId)).Sum(u => u.ConnectionCount)
                    })
                    .OrderByDescending(g => g.Usuarios)
                    .ToList();

                // Product names are trimmed before grouping, so names that differ only by
                // surrounding spaces merge into one row. Products are ordered by user count, and
                // the trial and no-entitlement rows are appended after that ordering, so they
                // always come last. A licensed user who is also flagged as trial is counted in
                // both rows.
                if (trialUserIds.Count > 0)
                {
                    resumoPorProduto.Add(new
                    {
                        Produto = "Teste (sem licença)",
                        PlanCodigo = "TESTE",
                        Usuarios = trialUserIds.Count,
                        Conexoes = userDetails.Where(u => trialUserIds.Contains(u.UsuarioId)).Sum(u => u.ConnectionCount)
                    });
                }

                // Adiciona grupo sem direito — SOMENTE se NÃO tem direito premium E NÃO é trial.
                if (semDireitoIds.Count > 0)
                {
                    // The user count here comes from the full set, but the connection sum only
                    // covers users that survived the name filter.
                    var conReais = userDetails.Where(u => semDireitoIds.Contains(u.UsuarioId)).ToList();
                    resumoPorProduto.Add(new
                    {
                        Produto = "Sem direito",
                        PlanCodigo = "SEM_DIREITO",
                        Usuarios = semDireitoIds.Count,
                        Conexoes = conReais.Sum(u => u.ConnectionCount)
                    });
                }

                // The percentage is rounded to one decimal and forced to 0 when the ceiling is 0,
                // which avoids a division by zero. With a ceiling of 50, 40 used gives 80.0 and
                // HIGH, 25 gives MEDIUM and 24 gives LOW. A ceiling of 0 always yields HIGH.
                // License days remaining round up and never go below 0, so 2.1 days reads as 3.
                // That list is ordered soonest-expiring first.
                var response = new
                {
                    limit = tetoGlobal,
                    used = totalUsuarios,
                    connections = totalConexoes,
                    percentage = tetoGlobal > 0 ? Math.Round((double)totalUsuarios / tetoGlobal * 100, 1) : 0,
                    status = totalUsuarios >= tetoGlobal * 0.8 ? "HIGH" : totalUsuarios >= tetoGlobal * 0.5 ? "MEDIUM" : "LOW",

                    // Ocupação no formato "Usados/Limite" das telas de cliente
                    ocupadas = q.Ocupadas,
                    ocupacaoPct = Math.Round(q.OcupacaoPct, 1),
                    ocupadasPorTrial = q.OcupadasPorTrial,
                    poolTrial = q.PoolTrial,
                    livresTrial = q.LivresTrial,
                    livresGlobal = q.LivresGlobal,
                    alertaPct = q.AlertaPct,
                    conexoesPremium = conexoesPremium,
                    conexoesSemPremium = conexoesSemPremium,
                    mapeamentosConcluidos = totalMapeamentos,

                    // Premium, Trial ou sem direito — vêm do motor de entitlements.
                    users = usersWithConnections.Count,
                    premium = premiumUserIds.Count,
                    semPremium = usersWithConnections.Count - premiumUserIds.Count,
                    testes = trialUserIds.Count,
                    semLicenca = semDireitoIds.Count, // com conexão, sem nem ser premium nem trial
                    conexoesTeste = userDetails.Where(u => trialUserIds.Contains(u.UsuarioId)).Sum(u => u.ConnectionCount),
                    conexoesSemDireito = userDetails.Where(u => semDireitoIds.Contains(u.UsuarioId)).Sum(u => u.ConnectionCount),

                    licencasPorVencimento = userDetails
                        .Where(u => licencaPorUsuario.ContainsKey(u.UsuarioId))
                        .Select(u => new
                        {
                            u.UsuarioId,
                            UsuarioNome = usuarios.GetValueOrDefault(u.UsuarioId, "[Excluido]"),
                            DiasRestantes = licencaPorUsuario.TryGetValue(u.UsuarioId, out var lic6) && lic6.ExpirationDate != null
                                ? Math.Max(0, (int)Math.Ceiling(((DateTime)lic6.ExpirationDate - DateTime.UtcNow).TotalDays))
                                : (int?)null,
                            u.ConnectionCount
                        })
                        .OrderBy(u => u.DiasRestantes)
                        .ToList(),

                    // ✅ Resumo por plano (agrupado)
                    resumoPorProduto = resumoPorProduto,

                    pluggyLimits = new
                    {
                        bankFree = limites.BankFree,
                        ccFree = limites.CcFree,
                        bankPremium = limites.BankPremium,
                        ccPremium = limites.CcPremium,
                        connFree = limites.ConnFree,
                        connPremium = limites.ConnPremium,
                        connPremiumPlus = limites.ConnPremiumPlus,
                        connPro = limites.ConnPro
                    },

                    userDetailsList = userDetails.Select(u => new
                    {
                        u.UsuarioId,
                        UsuarioNome = usuarios.GetValueOrDefault(u.UsuarioId, "[Excluido]"),
                        TemDireito = !semDireitoIds.Contains(u.UsuarioId),
                        Tipo = semDireitoIds.Contains(u.UsuarioId)
                            ? "Sem direito"
                            : premiumUserIds.Contains(u.UsuarioId)
                                ? (ents[u.UsuarioId].PlanoNome ?? "PREMIUM")
                                : trialUserIds.Contains(u.UsuarioId)
                                    ? "Teste"
                                    : (ents[u.UsuarioId].PlanoNome ?? "SEM LICENÇA"),
                        Segmento = semDireitoIds.Contains(u.UsuarioId)
                            ? "SEM DIREITO"
                            : premiumUserIds.Contains(u.UsuarioId)
                                ? "PREMIUM"
                                : "TESTE",

                        // ✅ NOVOS CAMPOS - Dados detalhados da licença (bill)
                        Provider = licencaPorUsuario.TryGetValue(u.UsuarioId, out var lic4) ? lic4.Provider : null,
                        BillId = licencaPorUsuario.TryGetValue(u.UsuarioId, out var lic) ? (short?)lic.BillId : null,
                        BillNome = licencaPorUsuario.TryGetValue(u.UsuarioId, out var lic2) ? lic2.BillNombre : null,
                        AutoRenew = licencaPorUsuario.TryGetValue(u.UsuarioId, out var lic5) ? (bool?)lic5.AutoRenew : null,
                        ExpirationDate = licencaPorUsuario.TryGetValue(u.UsuarioId, out var lic3) ? lic3.ExpirationDate : null,

                        // Trial (quando não tem licença paga)
                        TrialDiasRestantes = ents[u.UsuarioId].TrialEndsAt is { } trialFim
                            ? (int)Math.Ceiling((trialFim - DateTime.UtcNow).TotalDays)
                            : (int?)null, // null = sem trial
                        DataInicioTrial = (DateTime?)null, // Entitlements não guarda o início do trial

                        AcimaDoLimite = false,
                        u.ConnectionCount,
                        IsPremium = premiumUserIds.Contains(u.UsuarioId),
                        IsTrial = trialUserIds.Contains(u.UsuarioId),
                        PeriodMonths = licencaPorUsuario.TryGetValue(u.UsuarioId, out var lic7) ? lic7.PeriodMonths : 0,
                        u.LastSync,
                        Transacoes = txCounts.Where(t => t.UsuarioId == u.UsuarioId).Sum(t => t.Count),
                        StatusTransacoes = txCounts.Count(t => t.UsuarioId == u.UsuarioId),
                        DiasSemSync = u.LastSync.HasValue ? (int)(DateTime.UtcNow - u.LastSync.Value).TotalDays : -1
                    })
                    .OrderByDescending(u => u.AcimaDoLimite)
                    .ThenBy(u => u.Segmento == "SEM DIREITO" ? 0 : u.Segmento == "TESTE" ? 1 : 2)
                    .ThenBy(u => u.TrialDiasRestantes ?? 999)
                    .ThenByDescending(u => u.ConnectionCount)
                    .ToList()
                };

                // The per-user list arrives ordered no-entitlement first, then every non-premium
                // entitled user (labelled TESTE), then premium. Within each segment, users are
                // ordered by trial days left, with missing values treated as 999, then by
                // connection count descending. Trial days are not clamped and can be negative.
                // DiasSemSync truncates to whole days and is -1 for users who never synced.
                // PeriodMonths is 0 for users without a license.
                return Ok(response);
            }
            catch (Exception ex)
            {
                // Failures in any query or in the dictionary lookups land here, so the caller
                // never receives partial statistics.
                _logger.LogError(ex, "[PLUGGY ADMIN] Error getting stats");
                return StatusCode(500, "Erro ao buscar estatísticas do Pluggy");
            }
        }
    }
}
