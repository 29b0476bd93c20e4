/*
 * Removes Pluggy bank connections for users whose billing has lapsed, or for one chosen user under
 * an admin override. The action validates the request and derives a cutoff date from graceDays. It
 * then picks candidate users from the database and, outside force mode, drops anyone the
 * entitlement helper reports as paying or on trial. A dry run returns a report and stops there. A
 * real run goes through the candidates one by one, checks each entitlement again, calls the
 * injected cleaner, adds up its counts and writes an audit entry. It shares the partial class's
 * _context, _entitlements, _logger and _audit fields.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// The action answers on both POST routes, and only callers that satisfy the AdminOnly policy
    /// reach it.
    /// </summary>
    [HttpPost("cleanup-expired")]
    [Authorize(Policy = "AdminOnly")]
    [HttpPost("admin/cleanup-expired")]
    public async Task<IActionResult> CleanupExpired([FromBody] NorsaRo.API.DTOs.PluggyCleanupExpiredDTO request, [FromServices] IPluggyConnectionCleaner cleaner, CancellationToken ct)
    {
        // Both ends are inclusive, so 0 means any bill expired before now no longer protects the
        // user.
        if (request.GraceDays < 0 || request.GraceDays > 365)
            return BadRequest("graceDays deve ser entre 0 e 365");

        // Force=true é override admin de 1 caso (reembolso, fraude, suporte) —
        // não pode ser rodado em mass mode (sem onlyUserId).
        if (request.Force && !request.OnlyUserId.HasValue)
            return BadRequest("force=true só é permitido com onlyUserId (override admin de 1 usuário, não mass run)");

        try
        {
            // A bill whose ExpirationDate is after this cutoff still counts as current. With
            // GraceDays=30, a bill that expired 10 days ago lies after the cutoff, so it still
            // keeps that user out of the candidates.
            var cutoff = DateTime.UtcNow.AddDays(-request.GraceDays);

            // Stays empty on the force path, so the dry-run report there lists no protected users.
            var protegidos = new List<short>();
            List<short> candidates;
            // Force mode skips both the bill filter and the entitlement filter. The result holds
            // the single requested id if that user has at least one connection, and is empty
            // otherwise.
            if (request.Force && request.OnlyUserId.HasValue)
            {
                candidates = await _context.PluggyConnections
                    .Where(c => c.UsuarioId == request.OnlyUserId.Value)
                    .Select(c => c.UsuarioId)
                    .Distinct()
                    .ToListAsync(ct);
            }
            else
            {
                // Usuários com connections, em que NENHUMA tem BillUsuario atual + não-vencido
                var query = _context.PluggyConnections
                    .Select(c => c.UsuarioId)
                    .Distinct()
                    .Where(uid => !_context.BillUsuarios.Any(b =>
                        b.UsuarioId == (int)uid &&
                        b.BillUsuarioStatus &&
                        (b.ExpirationDate == null || b.ExpirationDate > cutoff)));
                // Without force, onlyUserId only narrows the normal selection, so a user with a
                // current bill is still left out.
                if (request.OnlyUserId.HasValue)
                    query = query.Where(uid => uid == request.OnlyUserId.Value);
                candidates = await query.ToListAsync(ct);

                // Rede de segurança: confere entitlement efetivo via helper.
                // Um usuário pagante NUNCA pode ter o Pluggy deletado automaticamente.
                if (candidates.Count > 0)
                {
                    // Ids missing from the returned dictionary fail TryGetValue and are not
                    // protected, so they stay candidates.
                    var entsCandidatos = await _entitlements.GetManyAsync(candidates, ct);
                    protegidos = candidates.Where(uid => entsCandidatos.TryGetValue(uid, out var e) && (e.IsPremiumPago || e.IsTrial)).ToList();
                    if (protegidos.Count > 0)
                    {
                        _logger.LogWarning("[PLUGGY CLEANUP] {N} usuário(s) preservado(s) por entitlement (pagante ou em teste) apesar de não terem BillUsuario válido: {Ids}", protegidos.Count, string.Join(",", protegidos));
                        // The protected ids were already logged above; removing them here keeps
                        // them out of both the dry run and the deletion loop.
                        candidates = candidates.Except(protegidos).ToList();
                    }
                }
            }

            // Builds one row per candidate with its connection count and latest bill expiry, which
            // is null when the user has no bills. Rows are sorted by connection count, highest
            // first. These rows feed only the dry-run listing and totalConnections. A candidate
            // with no Usuarios row gets no row here.
            var avulsos = await _context.Usuarios
                .Where(u => candidates.Contains(u.UsuarioId))
                .Select(u => new
                {
                    u.UsuarioId,
                    u.UsuarioNome,
                    u.UsuarioEmail,
                    Connections = _context.PluggyConnections.Count(pc => pc.UsuarioId == u.UsuarioId),
                    LastExpiration = _context.BillUsuarios
                        .Where(b => b.UsuarioId == u.UsuarioId)
                        .Max(b => (DateTime?)b.ExpirationDate)
                })
                .OrderByDescending(x => x.Connections)
                .ToListAsync(ct);

            // The dry run returns before anything is deleted or audited, so it can be called again
            // freely.
            if (request.DryRun)
            {
                _logger.LogInformation("[PLUGGY ADMIN] cleanup-expired DRY-RUN: {Count} usuários elegíveis (graceDays={Grace}, onlyUserId={Only}, force={Force})",
                    candidates.Count, request.GraceDays, request.OnlyUserId, request.Force);

                var entsSample = await _entitlements.GetManyAsync(candidates, ct);
                var users = avulsos
                    .Select(a =>
                    {
                        // When the user has no entry, e stays null and plano, situacao and isTrial
                        // come out as null.
                        entsSample.TryGetValue(a.UsuarioId, out var e);
                        return new
                        {
                            a.UsuarioId,
                            a.UsuarioNome,
                            a.UsuarioEmail,
                            a.Connections,
                            a.LastExpiration,
                            plano = e?.PlanoNome,
                            situacao = e == null ? null : e.IsPremiumPago ? "pago" : e.IsTrial ? "teste" : "free",
                            isTrial = e?.IsTrial
                        };
                    })
                    .ToList();

                // Mostra o estado dos usuários protegidos também — facilita diagnóstico
                // de "por que esse user não foi tocado?"
                var entsProtegidos = await _entitlements.GetManyAsync(protegidos, ct);
                var protegidosUsuarios = await _context.Usuarios
                    .Where(u => protegidos.Contains(u.UsuarioId))
                    .Select(u => new { u.UsuarioId, u.UsuarioNome })
                    .ToListAsync(ct);

                // Everything in protegidos was kept because it is paying or on trial. So any user
                // not flagged as paying is labelled "Em teste", and a missing entitlement falls
                // back to "Free" as the plan name.
                var blockedReasons = protegidosUsuarios
                    .Select(u =>
                    {
                        entsProtegidos.TryGetValue(u.UsuarioId, out var e);
                        return new
                        {
                            u.UsuarioId,
                            u.UsuarioNome,
                            plano = e?.PlanoNome ?? "Free",
                            motivo = e != null && e.IsPremiumPago ? "Pagante" : "Em teste"
                        };
                    })
                    .ToList();

                // totalCandidates already excludes protected users, and
                // totalProtegidoPorEntitlement counts them separately.
                return Ok(new
                {
                    dryRun = true,
                    force = request.Force,
                    graceDays = request.GraceDays,
                    cutoff,
                    totalCandidates = candidates.Count,
                    totalConnections = avulsos.Sum(x => x.Connections),
                    totalProtegidoPorEntitlement = protegidos.Count,
                    blockedReasons,
                    users
                });
            }

            // Execução real
            var deleted = 0;
            // These counters add up across every user whose cleanup finished; aborted users and
            // users that threw add nothing.
            var failedItems = 0;
            var contasCleared = 0;
            var localConns = 0;
            var localTxs = 0;
            var details = new List<object>();
            var abortados = new List<short>();

            // Each user is handled in its own try, so one failure is recorded and the loop moves
            // on to the next user.
            foreach (var userId in candidates)
            {
                try
                {
                    // Anti-race: re-checa o entitlement imediatamente antes de deletar.
                    // Se o usuário virou pagante ou entrou em teste desde a prévia, ABORTAR.
                    // Force=true (override admin) pula essa guarda.
                    if (!request.Force)
                    {
                        // This is a fresh lookup for each user, made just before deletion, so a
                        // user who became paying or started a trial after the candidate query is
                        // still spared.
                        var ent = await _entitlements.GetAsync(userId, ct);
                        if (ent.IsPremiumPago || ent.IsTrial)
                        {
                            abortados.Add(userId);
                            _logger.LogWarning("[PLUGGY ADMIN] cleanup-expired ABORTADO para {UserId}: virou {Plano} entre a prévia e a execução.",
                                userId, ent.PlanoNome);
                            await _audit.LogWarnAsync("PLUGGY", "CLEANUP_ABORTADO",
                                "Usuário recuperou direito entre a prévia e a execução — conexões preservadas.",
                                userId, detailJson: $"{{\"plano\":\"{ent.PlanoNome}\"}}");
                            // The aborted entry goes into details, and continue skips the cleaner,
                            // so nothing for this user is deleted.
                            details.Add(new { userId, abortado = true, plano = ent.PlanoNome });
                            continue;
                        }
                    }

                    // The reason text is passed to the cleaner and says whether this is an
                    // override or an expiry-based run.
                    var motivo = request.Force
                        ? "Override admin (reembolso/fraude/suporte) — admin cleanup"
                        : $"Assinatura expirada {request.GraceDays}+ dias — admin cleanup";
                    var result = await cleaner.CleanupAsync(userId, motivo, ct);
                    deleted += result.DeletedPluggyItems;
                    // Items the cleaner could not delete are counted but do not stop the run; they
                    // make this user's audit status WARN.
                    failedItems += result.FailedPluggyItemIds.Count;
                    contasCleared += result.ContasReferencesCleared;
                    localConns += result.LocalConnectionsRemoved;
                    localTxs += result.LocalTransactionsRemoved;

                    details.Add(new
                    {
                        userId,
                        deletedPluggyItems = result.DeletedPluggyItems,
                        failedPluggyItemIds = result.FailedPluggyItemIds,
                        localConnectionsRemoved = result.LocalConnectionsRemoved,
                        localAccountMappingsRemoved = result.LocalAccountMappingsRemoved,
                        localTransactionsRemoved = result.LocalTransactionsRemoved,
                        localCategoryMappingsRemoved = result.LocalCategoryMappingsRemoved,
                        localUsageLogsRemoved = result.LocalUsageLogsRemoved,
                        contasReferencesCleared = result.ContasReferencesCleared
                    });

                    // Trilha de auditoria canônica
                    await _audit.LogAsync(new AppAuditEntry
                    {
                        Source = "PLUGGY",
                        Operation = "CLEANUP_EXPIRED",
                        Status = result.FailedPluggyItemIds.Count > 0 ? "WARN" : "OK",
                        UsuarioId = (short)userId,
                        ItemCount = result.DeletedPluggyItems,
                        DetailJson = System.Text.Json.JsonSerializer.Serialize(new
                        {
                            graceDays = request.GraceDays,
                            deletedItems = result.DeletedPluggyItems,
                            failedItems = result.FailedPluggyItemIds,
                            connsRemoved = result.LocalConnectionsRemoved,
                            mapsRemoved = result.LocalAccountMappingsRemoved,
                            txsRemoved = result.LocalTransactionsRemoved,
                            catsRemoved = result.LocalCategoryMappingsRemoved,
                            usageRemoved = result.LocalUsageLogsRemoved,
                            contasCleared = result.ContasReferencesCleared
                        })
                    });
                }
                catch (Exception ex)
                {
                    // The error message is stored in details, while this user's counts stay out of
                    // the totals.
                    _logger.LogError(ex, "[PLUGGY ADMIN] cleanup-expired failed for user {UserId}", userId);
                    details.Add(new { userId, error = ex.Message });
                    await _audit.LogErrorAsync("PLUGGY", "CLEANUP_EXPIRED", ex, userId);
                }
            }

            // The candidates figure excludes aborted users but still includes users that threw.
            // For example, 5 candidates with 1 aborted and 1 exception are reported as
            // candidates=4 and abortados=1.
            return Ok(new
            {
                dryRun = false,
                graceDays = request.GraceDays,
                candidates = candidates.Count - abortados.Count,
                abortados = abortados.Count,
                userIdsAbortados = abortados,
                deletedPluggyItems = deleted,
                failedPluggyItems = failedItems,
                localConnectionsRemoved = localConns,
                localTransactionsRemoved = localTxs,
                contasReferencesCleared = contasCleared,
                details
            });
        }
        catch (Exception ex)
        {
            // Errors outside the per-user try, such as the candidate queries, return a plain 500
            // with no partial details.
            _logger.LogError(ex, "[PLUGGY ADMIN] cleanup-expired top-level error");
            return StatusCode(500, "Erro no cleanup-expired");
        }
    }
}
