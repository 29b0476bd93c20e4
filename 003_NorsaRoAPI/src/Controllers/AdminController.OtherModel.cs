/*
 * Serves admin HTTP endpoints over the app's EF Core database: user listing and moderation (block,
 * unblock, plan change, password reset and import, bank-link upsert), push sending through
 * FirebaseService, and read-only analytics on users, banks, revenue, churn, retention, sessions
 * and devices. The mutating handlers mostly follow one path: find the user by its short key,
 * return a NotFound envelope with success=false and an error code when absent, stage changes on
 * tracked entities, then call SaveChangesAsync once at the end. Some of them also run raw SQL
 * UPDATEs, which take effect immediately and outside that save. The analytics handlers load
 * projected rows with AsNoTracking and do most of their grouping and counting in memory with LINQ
 * to Objects. The injected context, FirebaseService and logger are shared by every action, and
 * GetCurrentUserId reads the caller's numeric id from the NameIdentifier claim.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Models.Entities;
using NorsaRo.API.Services;
using NorsaRo.API.Utils;

namespace NorsaRo.API.Controllers;

public partial class AdminController(
    AppDbContext context,
    FirebaseService firebaseService,
    ILogger<AdminController> logger)
    : ControllerBase
{
    // =========================================================================
    // USUÁRIOS
    // =========================================================================

    [HttpGet("users")]
    public async Task<IActionResult> GetUsers(
        [FromQuery] string? search,
        [FromQuery] string? plano = null,
        [FromQuery] bool? ativo = null,
        [FromQuery] string? sistemaOperacional = null,
        [FromQuery] int page = 1,
        [FromQuery] int limit = 50,
        CancellationToken ct = default)
    {
        // The caller's own id comes from the claim, and its row is excluded so the listing never
        // shows the requesting admin. If the claim is missing or not numeric, GetCurrentUserId
        // throws before any query runs.
        var currentUserId = GetCurrentUserId();

        var query = context.Usuarios
            .Where(u => u.UsuarioId != currentUserId);

        // Each filter is added to the same IQueryable, so the count and the page below are each
        // built as a single SQL statement. Contains is translated by the provider into a SQL
        // substring match on name, surname or email.
        if (!string.IsNullOrWhiteSpace(search))
            query = query.Where(u =>
                u.UsuarioNome.Contains(search)          ||
                u.UsuarioSobrenome.Contains(search)     ||
                u.UsuarioEmail.Contains(search));

        if (!string.IsNullOrWhiteSpace(sistemaOperacional))
            query = query.Where(u => u.UsuarioSistemaOperacional == sistemaOperacional);

        // This becomes an EXISTS subquery. A user matches if any of their billing rows, not only
        // the latest, satisfies both conditions. A null plano or null ativo switches off its own
        // half of the condition, so ativo=false alone lists users who have at least one inactive
        // billing row.
        if (!string.IsNullOrWhiteSpace(plano) || ativo.HasValue)
            query = query.Where(u => context.UsuariosBilling.Any(b => b.UsuarioId == u.UsuarioId
                && (plano == null || b.UsuarioBillAccountType == plano)
                && (ativo == null || b.UsuarioBillStatus == ativo)));

        // The total is counted on the filtered query before Skip/Take, so it covers all pages, not
        // just the one returned.
        var total = await query.CountAsync(ct);

        // The paging is offset-based. With page=3 and limit=50, 100 rows are skipped and 50 taken,
        // newest sign-ups first. The nested Billing subquery keeps at most one billing row per
        // user: the one with the highest UsuarioBillHistoricGuid.
        var rows = await query
            .OrderByDescending(u => u.UsuarioDataCriacao)
            .Skip((page - 1) * limit)
            .Take(limit)
            .Select(u => new
            {
                u.UsuarioId,
                u.UsuarioNome,
                UsuarioSobrenome = u.UsuarioSobrenome,
                u.UsuarioEmail,
                u.UsuarioGamGuid,
                Billing = context.UsuariosBilling
                    .Where(b => b.UsuarioId == u.UsuarioId)
                    .OrderByDescending(b => b.UsuarioBillHistoricGuid)
                    .Select(b => new { b.UsuarioBillAccountType, b.UsuarioBillStatus, b.UsuarioBillVencimento })
                    .Take(1)
                    .ToList(),
                u.UsuarioDataCriacao,
                u.UsuarioSistemaOperacional,
                u.UsuarioDataLancamentoUltimo,
            })
            .AsNoTracking()
            .ToListAsync(ct);

        // This flattening runs in memory. The casts to string? and bool? make a user with no
        // billing row report null for plan and status rather than the non-null defaults "" or
        // false.
        var items = rows.Select(u => new
            {
                u.UsuarioId,
                u.UsuarioNome,
                u.UsuarioSobrenome,
                u.UsuarioEmail,
                AtType = u.Billing.Select(b => (string?)b.UsuarioBillAccountType).FirstOrDefault(),
                UsuarioBillStatus = u.Billing.Select(b => (bool?)b.UsuarioBillStatus).FirstOrDefault(),
                UsuarioBillVencimento = u.Billing.Select(b => b.UsuarioBillVencimento).FirstOrDefault(),
                u.UsuarioGamGuid,
                u.UsuarioSistemaOperacional,
                u.UsuarioDataCriacao,
                u.UsuarioDataLancamentoUltimo
            })
            .ToList();

        // pages rounds up. For example, total=101 and limit=50 gives ceil(2.02) = 3.
        return Ok(new
        {
            success = true,
            data = items,
            pagination = new
            {
                total,
                page,
                limit,
                pages = (int)Math.Ceiling((double)total / limit)
            }
        });
    }

    /// <summary>
    /// Soft-blocks a user. The user is marked deleted, their open sessions are revoked in the
    /// database, and their tokens are dropped through TokenInvalidationService.
    /// </summary>
    [HttpPut("users/{id:int}/block")]
    public async Task<IActionResult> BlockUser(int id, CancellationToken ct)
    {
        // The entity key is a short while the route value is an int, so the id is cast before
        // FindAsync.
        var usuario = await context.Usuarios.FindAsync([(short)id], ct);

        if (usuario is null)
            return NotFound(new
            {
                success = false,
                error = new
                {
                    code    = "USER_NOT_FOUND",
                    message = "Usuário não encontrado"
                }
            });

        // Soft delete: marca como inativo e revoga todas as sessões ativas
        var qtx = await context.Database.ExecuteSqlRawAsync(
            "UPDATE usuarios SET usuario_data_delete = NOW() WHERE usuario_id = {0}", [id], ct);
        // Both UPDATEs run at once through ExecuteSqlRawAsync, with {0} bound as a parameter, and
        // no SaveChangesAsync is involved. The tracked usuario instance is not refreshed by them.
        // Because of the "revogado_em IS NULL" guard, qtx2 counts only sessions newly revoked by
        // this call: a second block of the same user logs 0.
        var qtx2 = await context.Database.ExecuteSqlRawAsync(
            "UPDATE app_sessoes SET revogado_em = NOW(), revogado_motivo = 'admin_block' WHERE usuario_id = {0} AND revogado_em IS NULL", [id], ct);
        // Invalida refresh tokens via TokenInvalidationService
        var tokenInvalidation = HttpContext.RequestServices
            .GetRequiredService<TokenInvalidationService>();
        // The service is resolved per request from HttpContext.RequestServices instead of the
        // constructor. It is given the same short id the database rows use.
        tokenInvalidation.Invalidate((short)id);

        logger.LogInformation("Admin bloqueou usuário {UserId} e revogou {Count} sessões",
            id, qtx2);

        return Ok(new
        {
            success = true,
            message = "Usuário bloqueado com sucesso"
        });
    }

    /// <summary>
    /// Reverses BlockUser only for the user row. Sessions and tokens revoked at block time stay
    /// revoked, so the user has to sign in again.
    /// </summary>
    [HttpPut("users/{id:int}/unblock")]
    public async Task<IActionResult> UnblockUser(int id, CancellationToken ct)
    {
        var usuario = await context.Usuarios.FindAsync([(short)id], ct);

        if (usuario is null)
            return NotFound(new
            {
                success = false,
                error = new
                {
                    code    = "USER_NOT_FOUND",
                    message = "Usuário não encontrado"
                }
            });

        // Clearing UsuarioDataDelete on the tracked entity is what GetUserStats and
        // GetInactiveUsers read as "not blocked". SaveChangesAsync persists it.
        usuario.UsuarioDataDelete = null;
        await context.SaveChangesAsync(ct);

        logger.LogInformation("Admin desbloqueou o usuário {UserId}", id);

        return Ok(new
        {
            success = true,
            message = "Usuário desbloqueado com sucesso"
        });
    }

    [HttpPut("users/{id:int}/plan")]
    public async Task<IActionResult> ChangePlan(
        int id, [FromBody] ChangePlanRequest req, CancellationToken ct)
    {
        // The user lookup runs first, so an unknown id returns 404 even when the plan value is
        // also invalid.
        var usuario = await context.Usuarios.FindAsync([(short)id], ct);

        if (usuario is null)
            return NotFound(new
            {
                success = false,
                error = new { code = "USER_NOT_FOUND", message = "Usuário não encontrado" }
            });

        // Only the newest active billing row is considered, ordered by UsuarioBillHistoricGuid
        // descending. Older active rows for the same user are left untouched.
        var billingActive = await context.UsuariosBilling
            .Where(b => b.UsuarioId == id && b.UsuarioBillStatus == true)
            .OrderByDescending(b => b.UsuarioBillHistoricGuid)
            .FirstOrDefaultAsync(ct);

        // The check is exact and case-sensitive. "Monthly" or a null plan is rejected with
        // INVALID_PLAN, and nothing has been changed by this point.
        var validTypes = new[] { "trial", "free", "monthly", "yearly" };
        if (!validTypes.Contains(req.UsuarioBillAccountType))
            return BadRequest(new
            {
                success = false,
                error = new { code = "INVALID_PLAN", message = "Tipo de plano inválido" }
            });

        // With an active row, only the account type changes in place. Value, dates and status are
        // kept, and Motivo is overwritten only when the request sends a non-blank one. With no
        // active row, a new active row is inserted with value 0, payment and debit stamped now,
        // and a default Motivo when none is given.
        if (billingActive != null)
        {
            billingActive.UsuarioBillAccountType = req.UsuarioBillAccountType;
            if (!string.IsNullOrWhiteSpace(req.Motivo))
                billingActive.UsuarioBillMotivo = req.Motivo;
        }
        else
        {
            context.UsuariosBilling.Add(new()
            {
                UsuarioId = (short)id,
                UsuarioBillAccountType = req.UsuarioBillAccountType,
                UsuarioBillMotivo = req.Motivo ?? "Admin alterou plano",
                UsuarioBillStatus = true,
                UsuarioBillValor = 0,
                UsuarioBillPagamento = DateTime.UtcNow,
                UsuarioBillDebito = DateTime.UtcNow,
            });
        }

        // One SaveChangesAsync commits either the in-place update or the new billing row.
        await context.SaveChangesAsync(ct);

        logger.LogInformation(
            "Admin alterou plano do usuário {UserId} para {Plano}",
            id, req.UsuarioBillAccountType);

        return Ok(new
        {
            success = true,
            message = $"Plano alterado para '{req.UsuarioBillAccountType}'"
        });
    }

    /// <summary>
    /// Replaces a user's password with a hash of the supplied one and revokes their open sessions
    /// and refresh tokens.
    /// </summary>
    [HttpPut("users/{id:int}/password")]
    public async Task<IActionResult> ResetPassword(
        int id, [FromBody] ResetPasswordRequest req, CancellationToken ct)
    {
        var usuario = await context.Usuarios.FindAsync([(short)id], ct);

        if (usuario is null)
            return NotFound(new
            {
                success = false,
                error = new { code = "USER_NOT_FOUND", message = "Usuário não encontrado" }
            });

        // The minimum is six characters. A null, empty or whitespace-only value is rejected before
        // anything is changed.
        if (string.IsNullOrWhiteSpace(req.Senha) || req.Senha.Length < 6)
            return BadRequest(new
            {
                success = false,
                error = new { code = "INVALID_PASSWORD", message = "Senha inválida" }
            });

        // The hash is only staged on the tracked entity here. It reaches the database at the
        // SaveChangesAsync further down.
        usuario.UsuarioPassword = AuthHelpers.HashPassword(req.Senha);

        // Revoga todas as sessões e Refresh Tokens do usuário
        await context.Database.ExecuteSqlRawAsync("UPDATE app_sessoes SET revogado_em = NOW(), revogado_motivo = 'password_reset' WHERE usuario_id = {0} AND revogado_em IS NULL", [(short)id], ct);
        // Both revocation UPDATEs execute immediately, ahead of the save that writes the new hash.
        // If that save then fails, the sessions and tokens are already revoked while the old
        // password hash remains.
        await context.Database.ExecuteSqlRawAsync("UPDATE app_refresh_tokens SET token_revoked = true WHERE usuario_id = {0} AND token_revoked = false", [(short)id], ct);

        await context.SaveChangesAsync(ct);

        return Ok(new
        {
            success = true,
            message = "Senha redefinida com sucesso"
        });
    }

    /// <summary>
    /// PUT /api/Admin/users/{id}/bank-accounts
    /// Atualiza vínculos bancários de um usuário (atualiza saldos e transactions count)
    /// </summary>
    [HttpPut("users/{id:int}/bank-accounts")]
    public async Task<IActionResult> UpdateUserBankAccounts(int id, [FromBody] BankAccountLinkItem[] items, CancellationToken ct)
    {
        // Upserts bank links for one user, keyed by InstituicaoId. Each item either updates the
        // existing link for that institution or stages a new one.
        var usuario = await context.Usuarios.FindAsync([(short)id], ct);

        if (usuario is null)
            return NotFound(new
            {
                success = false,
                error = new { code = "USER_NOT_FOUND", message = "Usuário não encontrado" }
            });

        // updated counts both updates and inserts. failed counts items whose lookup or staging
        // threw.
        var updated = 0;
        var failed = 0;
        var errors = new List<BankAccountError>();
        // A single timestamp is taken for the whole batch, so every touched link gets the same
        // CreatedAt.
        var now = DateTime.UtcNow;

        // Each item triggers its own database lookup. Links staged earlier in this same loop are
        // not saved yet, so two items with the same InstituicaoId both insert when no link exists
        // for it.
        foreach (var item in items)
        {
            try
            {
                // Verifica se já existe vínculo para este instituicao_id
                var existingVinculo = await context.UsuariosBancosContas
                    .Where(v => v.UsuarioId == id && v.InstituicaoId == item.InstituicaoId)
                    .FirstOrDefaultAsync(ct);

                if (existingVinculo is not null)
                {
                    // Atualiza vínculo existente
                    existingVinculo.VinculoNome = item.VinculoNome;
                    existingVinculo.VinculoTipo = item.VinculoTipo;
                    existingVinculo.VinculoBalance = item.VinculoBalance;
                    existingVinculo.VinculoTransactionsCount = item.VinculoTransactionsCount;
                    // CreatedAt is reset on update as well as on insert. GetPremiumCandidates uses
                    // CreatedAt for its 30-day "recent" count, so an admin update makes a link
                    // count as recent again.
                    existingVinculo.CreatedAt = now;

                    updated++;

                    logger.LogInformation(
                        "Admin {AdminUserId} atualizou vínculo bancário do usuário {UsuarioId} (instituicao_id: {InstituicaoId})",
                        GetCurrentUserId(), id, item.InstituicaoId);
                }
                else
                {
                    // Cria novo vínculo
                    var newVinculo = new UsuarioBancoConta
                    {
                        UsuarioId = (short)id,
                        InstituicaoId = item.InstituicaoId,
                        VinculoGuid = null,
                        VinculoNome = item.VinculoNome,
                        VinculoTipo = item.VinculoTipo,
                        VinculoBalance = item.VinculoBalance,
                        VinculoTransactionsCount = item.VinculoTransactionsCount,
                        CreatedAt = now
                    };

                    context.UsuariosBancosContas.Add(newVinculo);
                    updated++;

                    logger.LogInformation(
                        "Admin {AdminUserId} criou novo vínculo bancário para usuário {UsuarioId} (instituicao_id: {InstituicaoId})",
                        GetCurrentUserId(), id, item.InstituicaoId);
                }
            }
            catch (Exception ex)
            {
                // A failing item is recorded with its InstituicaoId and exception message, and the
                // loop continues with the next item. The try block covers only the lookup and
                // staging; an exception from the final SaveChangesAsync is not caught here.
                errors.Add(new BankAccountError { Instituicao = item.InstituicaoId.ToString(), Error = ex.Message });
                failed++;

                logger.LogError(ex,
                    "Erro ao atualizar vínculo bancário do usuário {UsuarioId} - instituicao_id {InstituicaoId}",
                    id, item.InstituicaoId);
            }
        }

        // Every staged update and insert is written in this one save.
        await context.SaveChangesAsync(ct);

        // Success is true only when no item failed. The HTTP status is still 200 when some items
        // failed.
        var result = new BankAccountUpdateResult
        {
            Success = failed == 0,
            Message = $"{updated} vínculos atualizados, {failed} falhas",
            Updated = updated,
            Failed = failed,
            Errors = errors.ToArray()
        };

        return Ok(new
        {
            success = result.Success,
            data = result,
            message = result.Message
        });
    }

    /// <summary>
    /// Computes user counts, sign-up series and platform split for a dashboard. The response is
    /// cacheable for 60 seconds.
    /// </summary>
    [HttpGet("users/stats")]
    [ResponseCache(Duration = 60)]
    public async Task<IActionResult> GetUserStats(CancellationToken ct)
    {
        // Every user with a creation date is loaded into memory, and all the series below are
        // counted from this single list.
        var todosUsuarios = await context.Usuarios.AsNoTracking()
            .Where(u => u.UsuarioDataCriacao != null)
            .Select(u => new { u.UsuarioDataCriacao, u.UsuarioSistemaOperacional, u.UsuarioDataDelete })
            .ToListAsync(ct);

        var total = todosUsuarios.Count;
        var ativos = todosUsuarios.Count(u => u.UsuarioDataDelete == null);
        // Blocked means soft-deleted (UsuarioDataDelete set), so ativos + blocked always equals
        // total.
        var blocked = todosUsuarios.Count(u => u.UsuarioDataDelete != null);

        var now  = DateTime.UtcNow;
        var porDia = new List<int>();
        // This builds seven daily buckets in UTC, oldest first. i=6 is six days ago and i=0 is
        // today.
        for (var i = 6; i >= 0; i--)
        {
            var dia = now.Date.AddDays(-i);
            porDia.Add(todosUsuarios.Count(u => u.UsuarioDataCriacao!.Value.Date == dia));
        }
        var porSemana = new List<int>();
        for (var i = 3; i >= 0; i--)
        {
            // This builds four 7-day windows ending today, oldest first. For i=0 the window is
            // today-6 through today; for i=3 it is today-27 through today-21. Together they cover
            // 28 days with no overlap.
            var inicioSem = now.Date.AddDays(-(i * 7 + 6));
            porSemana.Add(todosUsuarios.Count(u =>
                u.UsuarioDataCriacao!.Value.Date >= inicioSem &&
                u.UsuarioDataCriacao!.Value.Date <
                    inicioSem.AddDays(7)));
        }
        var porMes = new List<int>();
        for (var i = 5; i >= 0; i--)
        {
            // Month arithmetic wraps into the previous year. If the current month is 3 and i=5,
            // then 3-5 = -2, giving month 10 of the previous year. The result is six monthly
            // buckets, oldest first.
            var mes  = now.Month - i <= 0 ? now.Month - i + 12 : now.Month - i;
            var ano  = now.Month - i <= 0 ? now.Year - 1 : now.Year;
            porMes.Add(todosUsuarios.Count(u =>
                u.UsuarioDataCriacao!.Value.Month == mes &&
                u.UsuarioDataCriacao!.Value.Year  == ano));
        }

        // OS strings are bucketed by case-sensitive substring, with "Android" checked before
        // "iOS". Users with a null OS are skipped, and a platform with no users produces no entry
        // at all.
        var plataformas = todosUsuarios
            .Where(u => u.UsuarioSistemaOperacional != null)
            .GroupBy(u => u.UsuarioSistemaOperacional!.Contains("Android") ? "Android"
                        : u.UsuarioSistemaOperacional!.Contains("iOS")     ? "iOS"
                        : "Outro")
            .Select(g => new { Plataforma = g.Key, Total = g.Count() })
            .ToList();

        return Ok(new
        {
            success = true,
            data = new
            {
                total,
                ativos,
                blocked,
                porDia,
                porSemana,
                porMes,
                plataformas
            }
        });
    }

    /// <summary>
    /// Sends a push to every active device token of the user with the given email.
    /// </summary>
    [HttpPost("push")]
    public async Task<IActionResult> SendPushToUser(
        [FromBody] AdminPushRequest req, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.UsuarioEmail))
            return BadRequest(new
            {
                success = false,
                error = new { code = "INVALID_EMAIL", message = "Email obrigatório" }
            });

        if (string.IsNullOrWhiteSpace(req.Title))
            return BadRequest(new
            {
                success = false,
                error = new { code = "INVALID_TITLE", message = "Título obrigatório" }
            });

        // The user is matched on the exact email, after both required fields have been checked.
        var usuario = await context.Usuarios
            .FirstOrDefaultAsync(u => u.UsuarioEmail == req.UsuarioEmail, ct);

        if (usuario is null)
            return NotFound(new
            {
                success = false,
                error = new { code = "USER_NOT_FOUND", message = "Usuário não encontrado" }
            });

        // Only tokens flagged active and non-null are sent to. A user with none gets a 404 with
        // NO_FCM_TOKEN.
        var tokens = await context.FirebaseTokens
            .Where(t => t.UsuarioId == usuario.UsuarioId &&
                        t.IsActive == true &&
                        t.FcmToken != null)
            .Select(t => t.FcmToken!)
            .ToListAsync(ct);

        if (tokens.Count == 0)
            return NotFound(new
            {
                success = false,
                error = new { code = "NO_FCM_TOKEN", message = "Usuário sem FCM token registrado" }
            });

        // Body is passed through even when empty or null; only Title is required. The count in the
        // reply is the number of tokens targeted, not a count of confirmed deliveries.
        await firebaseService.SendPushAsync(tokens, req.Title, req.Body);

        logger.LogInformation("Admin enviou push para {Email}", req.UsuarioEmail);

        return Ok(new
        {
            success = true,
            message = $"Push enviado para {tokens.Count} dispositivo(s)"
        });
    }

    /// <summary>
    /// Sets passwords in bulk by email. Each item is processed independently, and all changes are
    /// committed in one save at the end.
    /// </summary>
    [HttpPost("users/import-passwords")]
    public async Task<IActionResult> ImportPasswords(
        [FromBody] ImportPasswordItem[] items, CancellationToken ct)
    {
        var updated = 0;
        var failed = 0;
        var errors = new List<PasswordUpdateError>();

        foreach (var item in items)
        {
            try
            {
                // Each item runs its own query by exact email. An unknown email is recorded as a
                // failure and the loop moves on.
                var usuario = await context.Usuarios
                    .FirstOrDefaultAsync(u => u.UsuarioEmail == item.UsuarioEmail, ct);

                if (usuario is null)
                {
                    errors.Add(new PasswordUpdateError { Email = item.UsuarioEmail, Error = "Usuário não encontrado" });
                    failed++;
                    continue;
                }

                // The value is stored exactly as supplied, without the AuthHelpers.HashPassword
                // step that ResetPassword applies. Sessions and tokens are not revoked here.
                usuario.UsuarioPassword = item.UsuarioPassword;
                updated++;

                logger.LogInformation("Admin {UserId} atualizou senha do usuário {UserEmail}", GetCurrentUserId(), item.UsuarioEmail);
            }
            catch (Exception ex)
            {
                errors.Add(new PasswordUpdateError { Email = item.UsuarioEmail, Error = ex.Message });
                failed++;

                logger.LogError(ex, "Erro ao atualizar senha do usuário {UserEmail}", item.UsuarioEmail);
            }
        }

        // A single save writes every staged password. If it throws, the exception leaves the
        // action and no result body is built.
        await context.SaveChangesAsync(ct);

        var result = new PasswordUpdateResult
        {
            Success = failed == 0,
            Message = $"{updated} senhas atualizadas, {failed} falhas",
            Updated = updated,
            Failed = failed,
            Errors = errors.ToArray()
        };

        return Ok(new
        {
            success = result.Success,
            data = result,
            message = result.Message
        });
    }

    /// <summary>
    /// Parses the NameIdentifier claim as a short. A missing claim or a non-numeric value throws
    /// rather than returning a default.
    /// </summary>
    private short GetCurrentUserId() =>
        short.Parse(User.FindFirstValue(ClaimTypes.NameIdentifier)!);

    /// <summary>
    /// Top bancos por popularidade (vínculos) com contagem de conexões Pluggy.
    /// </summary>
    [HttpGet("banks/ranking")]
    [ResponseCache(Duration = 120)]
    public async Task<IActionResult> GetBankRanking([FromQuery] int top = 15, CancellationToken ct = default)
    {
        // Every bank is loaded with two correlated counts: all links pointing to it, and distinct
        // users holding those links. The ranking itself happens in memory afterwards.
        var bancos = await context.Bancos
            .AsNoTracking()
            .Select(b => new
            {
                b.BancoId,
                b.BancoNome,
                PluggyHabilitado = b.BancoPluggyAtivo ?? false,
                TotalContas = context.UsuariosBancosContas.Count(v => v.BancoId == b.BancoId),
                TotalUsuarios = context.UsuariosBancosContas
                    .Where(v => v.BancoId == b.BancoId)
                    .Select(v => v.UsuarioId)
                    .Distinct()
                    .Count()
            })
            .ToListAsync(ct);

        // Only connections with status "ativo" are counted, grouped by the bank name stored on the
        // connection.
        var pluggyPerBank = await context.PluggyConnections
            .AsNoTracking()
            .Where(c => c.Status == "ativo")
            .GroupBy(c => c.BancoNome)
            .Select(g => new { BancoNome = g.Key, Conexoes = g.Count() })
            .ToListAsync(ct);

        // Names match case-insensitively when equal or when either contains the other, and every
        // matching group is summed. For example, a bank named "Alpha" also collects the
        // connections of a group named "Banco Alpha", so one group can count toward several banks.
        int Conexoes(string bancoNome) =>
            pluggyPerBank.Where(p => { var l = p.BancoNome.ToLowerInvariant(); var b = bancoNome.ToLowerInvariant(); return l == b || l.Contains(b) || b.Contains(l); }).Sum(p => p.Conexoes);

        // Banks are ranked by distinct users, ties are broken by Pluggy connections, and the list
        // is cut to top, which defaults to 15.
        var ranking = bancos
            .Select(b => new BankRankingItem
            {
                BancoNome = b.BancoNome,
                TotalContas = b.TotalContas,
                TotalUsuarios = b.TotalUsuarios,
                ConexoesPluggy = Conexoes(b.BancoNome),
                PluggyHabilitado = b.PluggyHabilitado,
            })
            .OrderByDescending(r => r.TotalUsuarios)
            .ThenByDescending(r => r.ConexoesPluggy)
            .Take(top)
            .ToList();

        return Ok(new { success = true, data = ranking });
    }

    /// <summary>
    /// Usuários Free que atingiram o limite de 3 contas bancárias.
    /// Bom critério para upgrade proativo.
    /// </summary>
    [HttpGet("users/premium-candidates")]
    [ResponseCache(Duration = 120)]
    public async Task<IActionResult> GetPremiumCandidates(CancellationToken ct)
    {
        // cutoff30d is the lower bound for the "recent links" count further down.
        var now = DateTime.UtcNow;
        var inicioJanela = now.AddDays(-30);
        var cutoff30d = now.AddDays(-30);

        // Assinaturas de todos os usuários
        var assinaturas = await context.UsuariosBilling
            .AsNoTracking()
            .Select(b => new
            {
                b.UsuarioId,
                Valor = b.UsuarioBillValor ?? 0,
                CreatedAt = b.UsuarioBillCreatedAt,
                ExpirationDate = b.UsuarioBillExpirationDate,
                BillUsuarioStatus = b.UsuarioBillStatus
            })
            .ToListAsync(ct);

        // IDs de usuários com Premium ativo
        var premiumIds = assinaturas
            .Where(s => s.BillUsuarioStatus &&
                        (s.ExpirationDate == null || s.ExpirationDate > now))
            .Select(s => s.UsuarioId)
            .ToHashSet();

        // Contagem de contas bancárias por usuário
        var candidatos = await context.UsuariosBancosContas
            .AsNoTracking()
            .GroupBy(v => v.UsuarioId)
            .Select(g => new
            {
                UsuarioId = g.Key,
                TotalContas = g.Count()
            })
            .ToListAsync(ct);

        // Join com dados do usuário e banco mais recente
        var usuarios = await context.Usuarios
            .AsNoTracking()
            .Where(u => candidatos.Select(c => c.UsuarioId).Contains(u.UsuarioId))
            .Select(u => new { u.UsuarioId, u.UsuarioNome, u.UsuarioEmail, u.UsuarioDataUltimoAcesso })
            .ToListAsync(ct);

        // This is an inner join, so link-holders without a user row drop out. Premium users are
        // excluded, and the 20 users with the most links are kept, whatever their count.
        // BancosAtivos starts at 0 and is filled in below.
        var result = candidatos
            .Join(usuarios, c => c.UsuarioId, u => u.UsuarioId, (c, u) => new PremiumCandidateItem
            {
                UsuarioId = u.UsuarioId,
                Nome = u.UsuarioNome,
                Email = u.UsuarioEmail,
                TotalContas = c.TotalContas,
                BancosAtivos = 0, // joint per-id seria caro aqui
                UltimoAcesso = u.UsuarioDataUltimoAcesso,
            })
            .Where(c => !premiumIds.Contains(c.UsuarioId))
            .OrderByDescending(c => c.TotalContas)
            .Take(20)
            .ToList();

        // Calcula BancosAtivos por candidato em uma única consulta em lote
        var candidatoIds = result.Select(r => r.UsuarioId).ToList();
        // The two batch queries are skipped when there are no candidates, so every item keeps
        // BancosAtivos 0.
        if (candidatoIds.Count > 0)
        {
            // Counts distinct InstituicaoId per candidate, but only for links whose bank has
            // BancoAtivo true.
            var bancosAtivosRaw = await context.UsuariosBancosContas
                .AsNoTracking()
                .Where(v => candidatoIds.Contains(v.UsuarioId))
                .Join(context.Bancos.AsNoTracking().Where(b => b.BancoAtivo == true),
                      v => v.BancoId, b => b.BancoId, (v, _) => v)
                .GroupBy(v => v.UsuarioId)
                .Select(g => new
                {
                    g.Key,
                    Count = g.Select(v => v.InstituicaoId).Distinct().Count()
                })
                .ToListAsync(ct);

            // This is the same count as above, limited to links with CreatedAt in the last 30
            // days.
            var bancosAtivosRecentesRaw = await context.UsuariosBancosContas
                .AsNoTracking()
                .Where(v => candidatoIds.Contains(v.UsuarioId))
                .Where(v => v.CreatedAt >= cutoff30d)
                .Join(context.Bancos.AsNoTracking().Where(b => b.BancoAtivo == true),
                      v => v.BancoId, b => b.BancoId, (v, _) => v)
                .GroupBy(v => v.UsuarioId)
                .Select(g => new
                {
                    g.Key,
                    Count = g.Select(v => v.InstituicaoId).Distinct().Count()
                })
                .ToListAsync(ct);

            // Candidates absent from a map get 0 from GetValueOrDefault, for example a user whose
            // every link points to an inactive bank.
            var totalMap = bancosAtivosRaw.ToDictionary(x => x.Key, x => x.Count);
            var recentesMap = bancosAtivosRecentesRaw.ToDictionary(x => x.Key, x => x.Count);

            foreach (var item in result)
            {
                item.BancosAtivos = totalMap.GetValueOrDefault(item.UsuarioId);
                // The candidate flag depends on distinct institutions at active banks, not on
                // TotalContas. A user with 5 links to 2 institutions is not flagged.
                item.EhCandidato = item.BancosAtivos >= 3;
                item.BancosAtivosRecentes = recentesMap.GetValueOrDefault(item.UsuarioId);
            }
        }

        logger.LogInformation("Admin consultou {Count} candidatos a conversão Premium", result.Count);
        return Ok(new { success = true, data = result });
    }

    /// <summary>
    /// Diagnostic endpoint returning the total user count and the hosting environment name. The
    /// attribute on this action limits it to the Admin role.
    /// </summary>
    [Authorize(Roles = "Admin")]
    [HttpGet("revenue/debug-launches")]
    public async Task<IActionResult> GetRevenueDebugLaunches(CancellationToken ct)
    {
        var totalUsers = await context.Usuarios.AsNoTracking().CountAsync(ct);
        return Ok(new {
            totalUsers,
            environmentName = HttpContext.RequestServices.GetRequiredService<IWebHostEnvironment>().EnvironmentName
        });
    }

    /// <summary>
    /// Revenue analytics para admin.
    /// Métricas: MRR, ARR, churn rate, conversão.
    /// Nota: MRR é estimado pela faixa de valor da assinatura (R$12 / R$29 / R$49).
    /// </summary>
    [HttpGet("revenue")]
    [ResponseCache(Duration = 120)]
    public async Task<IActionResult> GetRevenueAnalytics(CancellationToken ct)
    {
        // All month bounds are UTC. monthStart is midnight on day 1 of the current month.
        var now = DateTime.UtcNow;
        var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // monthEnd is the last tick of the month's last day, so comparisons using it include
        // that whole day.
        var monthEnd = monthStart.AddMonths(1).AddTicks(-1);

        // Every billing row is loaded once, and the MRR, monthly revenue, platform split and churn
        // figures below are all computed in memory from it.
        var todos = await context.UsuariosBilling
            .AsNoTracking()
            .Select(s => new
            {
                s.UsuarioBillStatus,
                s.UsuarioBillExpirationDate,
                s.UsuarioBillCreatedAt,
                s.UsuarioBillValor,
                s.UsuarioBillPagamento,
                s.UsuarioBillDebito,
                s.UsuarioBillRecorrente,
                s.UsuarioBillAccountType,
            })
            .ToListAsync(ct);

        // ===== RECEITA MENSALIZADA (MRR aproximado) =====
        var ativasComVencimento = todos.Where(s =>
            s.UsuarioBillStatus == true &&
            s.UsuarioBillExpirationDate != null &&
            s.UsuarioBillExpirationDate > now);

        // This and the set above are disjoint and together make up every active, unexpired row.
        // Active rows whose expiration date is already past fall in neither.
        var ativasSemVencimento = todos.Where(s =>
            s.UsuarioBillStatus == true &&
            s.UsuarioBillExpirationDate == null);

        // MRR por faixa de valor da assinatura
        decimal MRR(decimal? valor) => valor switch
        {
            >= 49m => 49m,
            >= 29m => 29m,
            >= 12m => 12m,
            _ => 0m,
        };

        // Each row contributes its band, not its raw value. Values 35, 60 and 11.99 contribute 29,
        // 49 and 0 respectively, and a null value also contributes 0.
        var mrrAtual = ativasComVencimento.Sum(s => MRR(s.UsuarioBillValor))
                     + ativasSemVencimento.Sum(s => MRR(s.UsuarioBillValor));
        // ARR is simply twelve times the banded MRR.
        var arrAtual = mrrAtual * 12;

        // ===== RECEITA REAL DO MÊS (Novas assinaturas, inclusive as expiradas no meio do mês) =====
        // Captura todas as assinaturas criadas neste mês independente da duração (1, 3, 6 ou 12 meses)
        var receitaNovasAssinaturasMes = todos
            .Where(s => s.UsuarioBillCreatedAt >= monthStart && s.UsuarioBillCreatedAt <= monthEnd)
            .Sum(s => s.UsuarioBillValor ?? 0);

        // Captura renovações/pagamentos do Apple/Google realizados dentro deste mês (pode ser de assinaturas de 12 meses)
        var receitaPagamentosAppStore = todos
            .Where(s => s.UsuarioBillPagamento >= monthStart && s.UsuarioBillPagamento <= monthEnd)
            .Sum(s => s.UsuarioBillValor ?? 0);

        // ===== DISTRIBUIÇÃO POR ORIGEM =====
        var porPlataforma = todos
            .Where(s => s.UsuarioBillStatus == true && s.UsuarioBillDebito != null && s.UsuarioBillDebito > now)
            .GroupBy(s => s.UsuarioBillRecorrente == true ? "Google/Apple" : "Manual")
            .Select(g => new { Plataforma = g.Key, Total = g.Count() })
            .ToList();

        // ===== CHURN =====
        var akses30d = todos.Where(s => s.UsuarioBillCreatedAt >= now.AddDays(-30)).ToList();
        // Among rows created in the last 30 days, a row counts as churned when it is inactive and
        // has either no expiration date or one that passed within the last 30 days.
        var churnados = akses30d.Count(s =>
            s.UsuarioBillStatus == false &&
            (s.UsuarioBillExpirationDate == null ||
             (s.UsuarioBillExpirationDate < now &&
              s.UsuarioBillExpirationDate >= now.AddDays(-30))));
        // This is a percentage rounded to one decimal. For example, 3 churned out of 40 recent
        // rows gives 7.5. With no recent rows it returns 0.0 instead of dividing by zero.
        var churnRate = akses30d.Count > 0
            ? Math.Round((double)churnados / akses30d.Count * 100, 1)
            : 0.0;

        // ===== LISTA DE USUÁRIOS PRO ATIVOS =====
        var proUsers = await context.UsuariosBilling
            .AsNoTracking()
            .Where(s =>
                s.UsuarioBillStatus == true &&
                (s.UsuarioBillExpirationDate == null || s.UsuarioBillExpirationDate > now))
            .Select(s => new
            {
                s.UsuarioId,
                s.UsuarioBillAccountType,
                s.UsuarioBillExpirationDate,
                s.UsuarioBillValor,
                s.UsuarioBillRecorrente,
                s.UsuarioBillPagamento,
            })
            .OrderByDescending(s => s.UsuarioBillValor)
            .Take(50)
            .ToListAsync(ct);

        // The ids are widened to int for the list and narrowed back to short inside the predicate,
        // so the Contains becomes an IN list over at most 50 ids.
        var userIds = proUsers.Select(p => (int)p.UsuarioId).ToList();
        var usuarios = await context.Usuarios
            .AsNoTracking()
            .Where(u => userIds.Contains((short)u.UsuarioId))
            .Select(u => new { u.UsuarioId, u.UsuarioNome, u.UsuarioEmail, u.UsuarioDataAlteracao })
            .ToListAsync(ct);

        // =========================
        // NOVAS MÉTRICAS
        // =========================

        // KPIs financeiros rápidos em dólar para o header
        const decimal _usdRateRev = 5.80m;
        // BRL amounts are converted to USD by dividing by 5.80 and rounding to cents. For example,
        // an MRR of 290 becomes 50.00.
        var arrUsd = Math.Round(arrAtual / _usdRateRev, 2);
        var mrrUsd = Math.Round(mrrAtual / _usdRateRev, 2);
        var revenueNovasAssinaturasMesUsd = Math.Round(receitaNovasAssinaturasMes / _usdRateRev, 2);
        var revenuePagamentosAppStoreUsd = Math.Round(receitaPagamentosAppStore / _usdRateRev, 2);

        // MRR por plano (BRL)
        var proRecords = await context.UsuariosBilling
            .AsNoTracking()
            .Where(s => s.UsuarioBillStatus == true && (s.UsuarioBillExpirationDate == null || s.UsuarioBillExpirationDate > now))
            .Select(s => new { s.UsuarioBillAccountType, s.UsuarioBillValor, s.UsuarioBillPagamento, s.UsuarioBillCreatedAt })
            .ToListAsync(ct);

        const decimal USD_TO_BRL = 5.80m;
        // Only val is used. It is banded by MRR and then converted, so a value of 49 gives 8.45
        // regardless of the payment and creation dates passed in.
        decimal MRRUsd(decimal? val, DateTime? pagamento, DateTime? created)
        {
            // A null value is treated as 0, which bands to 0.
            var valBrl = val ?? 0;
            return Math.Round(MRR(valBrl) / USD_TO_BRL, 2);
        }

        // Active rows are grouped by plan, with a null plan labelled "desconhecido". Free and
        // trial plans are dropped. Each group reports banded MRR in USD and BRL, sorted by the USD
        // figure.
        var mrrByPlan = proRecords
            .GroupBy(r => r.UsuarioBillAccountType ?? "desconhecido")
            .Where(g => g.Key != "free" && g.Key != "trial")
            .Select(g => new
            {
                plan = g.Key,
                count = g.Count(),
                mrr = Math.Round(g.Sum(x => MRR(x.UsuarioBillValor)) / USD_TO_BRL, 2),
                mrrBrl = Math.Round(g.Sum(x => MRR(x.UsuarioBillValor)), 2)
            })
            .OrderByDescending(x => x.mrr)
            .ToList();

        // Breakdown valor_anual por tipo de plano no status ativo
        var anualBreakdown = await context.UsuariosBilling
            .AsNoTracking()
            .Where(s => s.UsuarioBillStatus == true
                     && (s.UsuarioBillExpirationDate == null || s.UsuarioBillExpirationDate > now)
                     && s.UsuarioBillAccountType != "free"
                     && s.UsuarioBillAccountType != "trial")
            .GroupBy(s => s.UsuarioBillAccountType)
            .Select(g => new
            {
                plan = g.Key,
                total = g.Sum(x => (x.UsuarioBillValor ?? 0) * (x.UsuarioBillAccountType == "yearly" || x.UsuarioBillAccountType == "12MESES" || x.UsuarioBillAccountType == "anual" ? 12 : x.UsuarioBillAccountType == "lifetime" || x.UsuarioBillAccountType == "6MESES" || x.UsuarioBillAccountType == "semestral" ? 6 : x.UsuarioBillAccountType == "quarterly" || x.UsuarioBillAccountType == "TRIMESTRAL" ? 3 : x.UsuarioBillAccountType == "monthly" || x.UsuarioBillAccountType == "1MES" || x.UsuarioBillAccountType == "mensal" ? 1 : 1)),
                count = g.Count()
            })
            .OrderByDescending(x => x.total)
            .ToListAsync(ct);

        // Cálculo de MRR consolidado a partir do valor_anual dos registros ativos (formato BRL → USD)
        var totalAnualBrl = anualBreakdown.Sum(x => x.total);
        // Each active paid row's value was multiplied by a months factor: 12 for yearly, anual or
        // 12MESES; 6 for lifetime, semestral or 6MESES; 3 for quarterly or TRIMESTRAL; 1
        // otherwise. Dividing the total by 12 gives a monthly figure, so one yearly row of 100
        // yields an MRR of 100.
        var mrrBrlFromAnual = Math.Round(totalAnualBrl / 12, 2);
        // The annual-based MRR is converted to USD with the same rate of 5.80.
        var mrrUsdFromAnual = Math.Round(mrrBrlFromAnual / USD_TO_BRL, 2);

        // Projeção MRR próximos 3 meses
        var projMrr1m = Math.Round(mrrAtual * 1.05m, 2);
        // The projections are fixed multiples of the banded MRR and do not depend on any trend. An
        // mrrAtual of 1000 projects 1050 after one month and 1150 after three.
        var projMrr1mUsd = Math.Round(projMrr1m / _usdRateRev, 2);
        var projMrr3m = Math.Round(mrrAtual * 1.15m, 2);
        var projMrr3mUsd = Math.Round(projMrr3m / _usdRateRev, 2);

        // Cohorts de ativação por mês de signup
        var totalBillingIds = await context.UsuariosBilling
            .AsNoTracking()
            .Select(b => new { b.UsuarioId, b.UsuarioBillStatus, b.UsuarioBillCreatedAt })
            .ToListAsync(ct);
        
        // The window is five months back from now, so the oldest month bucket is usually partial.
        // Rows are bucketed by UTC month of creation. For example, 20 rows with 5 active give
        // activationRate 25.0.
        var finalCohorts = totalBillingIds
            .Where(s => s.UsuarioBillCreatedAt >= now.AddMonths(-5))
            .GroupBy(s => new DateTime(s.UsuarioBillCreatedAt.Year, s.UsuarioBillCreatedAt.Month, 1, 0, 0, 0, DateTimeKind.Utc))
            .OrderBy(g => g.Key)
            .Select(g => new {
                month = g.Key.ToString("yyyy-MM"),
                signedUp = g.Count(),
                activated = g.Count(s => s.UsuarioBillStatus == true),
                activationRate = g.Count() > 0 ? Math.Round((double)g.Count(s => s.UsuarioBillStatus == true) / g.Count() * 100, 1) : 0.0
            })
            .ToList();

        // The original BRL field names are kept alongside the USD ones. proUsers is projected
        // lazily while the response is serialized, and each entry finds its user by a linear scan
        // of the at most 50 loaded users.
        return Ok(new
        {
            success = true,
            data = new
            {
                // Compatibilidade com HTML atual (campos originais em BRL)
                mrrAtual,
                arrAtual,
                mrrBrl = mrrAtual,
                arrBrl = arrAtual,
                mrrUsd,
                arrUsd,
                receitaNovasAssinaturasMes,
                receitaPagamentosAppStore,
                revenueNovasAssinaturasMesUsd,
                revenuePagamentosAppStoreUsd,

                porPlataforma,
                churnRate,
                akquisicao30d = akses30d.Count,
                churned30d = churnados,
                proUsers = proUsers.Select(p => new
                {
                    usuarioId = p.UsuarioId,
                    plano = p.UsuarioBillAccountType,
                    vencimento = p.UsuarioBillExpirationDate,
                    valor = p.UsuarioBillValor,
                    valorUsd = MRRUsd(p.UsuarioBillValor, p.UsuarioBillPagamento,  null),
                    recorrente = p.UsuarioBillRecorrente,
                    usuario = usuarios
                        .Where(u => u.UsuarioId == p.UsuarioId)
                        .Select(u => new { u.UsuarioNome, u.UsuarioEmail, u.UsuarioDataAlteracao })
                        .FirstOrDefault()
                }),
                // Novas métricas dólar em cards
                mrrByPlan,
                projMrr1m,
                projMrr1mUsd,
                projMrr3m,
                projMrr3mUsd,
                anualBreakdown,
                mrrFromAnualBrl = mrrBrlFromAnual,
                mrrFromAnualUsd = mrrUsdFromAnual,
                cohorts = finalCohorts
            }
        });
    }

    /// GET /api/admin/users/churn-risk — usuários em risco de cancelar Pro.
    [HttpGet("users/churn-risk")]
    [ResponseCache(Duration = 60)]
    public async Task<IActionResult> GetChurnRiskUsers(CancellationToken ct)
    {
        // The risk window is open at now and closed at now + 7 days. An expiration exactly 7 days
        // ahead is included; one exactly now is not.
        var now = DateTime.UtcNow;
        var sevenDaysFromNow = now.AddDays(7);

        // Seleciona usuários com assinatura ativa que vencem em 7 dias ou menos
        // e que não têm renovação recorrente
        var riskyUsers = await (
            from b in context.UsuariosBilling.AsNoTracking()
            where b.UsuarioBillStatus == true
               && b.UsuarioBillExpirationDate != null
               && b.UsuarioBillExpirationDate <= sevenDaysFromNow
               && b.UsuarioBillExpirationDate > now
               && b.UsuarioBillRecorrente != true
            join u in context.Usuarios.AsNoTracking() on b.UsuarioId equals u.UsuarioId
            select new
            {
                // Recorrente must not be true, so null counts as non-recurring. The join is inner,
                // so billing rows without a user row are dropped, and a user with several
                // qualifying rows appears once per row.
                b.UsuarioId,
                u.UsuarioNome,
                u.UsuarioEmail,
                b.UsuarioBillAccountType,
                b.UsuarioBillExpirationDate,
                u.UsuarioDataUltimoAcesso,
                b.UsuarioBillCreatedAt
            }
        ).ToListAsync(ct);

        // dias truncates toward zero, so 2.9 days remaining reports 2.
        return Ok(new
        {
            success = true,
            data = riskyUsers.Select(u => new
            {
                u.UsuarioId,
                u.UsuarioNome,
                u.UsuarioEmail,
                u.UsuarioBillAccountType,
                u.UsuarioBillExpirationDate,
                u.UsuarioDataUltimoAcesso,
                dias = (int)(u.UsuarioBillExpirationDate!.Value - now).TotalDays
            })
        });
    }

    /// GET /api/admin/users/inactive — usuários que deixaram de usar o app.
    [HttpGet("users/inactive")]
    [ResponseCache(Duration = 120)]
    public async Task<IActionResult> GetInactiveUsers(CancellationToken ct)
    {
        // Lists non-deleted users who have sessions but none started in the last 30 days.
        var now = DateTime.UtcNow;
        var cutoff30d = now.AddDays(-30);

        // Usuários cuja última sessão foi há mais de 30 dias
        var recentlyActiveUserIds = await (
            from s in context.SessoesAtivas.AsNoTracking()
            where s.IniciadoEm >= cutoff30d
            select s.UsuarioId).ToListAsync(ct);

        // The HashSet holds users with at least one session started in the last 30 days. It is
        // used below to exclude them.
        var activeRecentlySet = recentlyActiveUserIds.ToHashSet();

        // Left joins attach each non-deleted user's latest session start and total movement count.
        // Users with no sessions or no movements still come through, with null and 0.
        var inactiveUsers = await (
            from u in context.Usuarios.AsNoTracking()
            where u.UsuarioDataDelete == null
            join sess in context.SessoesAtivas.AsNoTracking()
                  .GroupBy(s => s.UsuarioId)
                  .Select(g => new { UsuarioId = g.Key, UltimaSessao = (System.DateTime?)g.Max(s => s.IniciadoEm) })
                on u.UsuarioId equals sess.UsuarioId into sessoes
            from sess in sessoes.DefaultIfEmpty()
            join mov in context.Movimentacoes.AsNoTracking()
                .GroupBy(m => m.UsuarioId)
                .Select(g => new { UsuarioId = g.Key, Total = g.Count() })
                on u.UsuarioId equals mov.UsuarioId into movs
            from mov in movs.DefaultIfEmpty()
            select new
            {
                u.UsuarioId,
                Nome = u.UsuarioNome,
                u.UsuarioEmail,
                Plataforma = u.UsuarioSistemaOperacional,
                UltimaSessao = sess == null ? (System.DateTime?)null : sess.UltimaSessao,
                TotalMovimentacoes = mov == null ? 0 : mov.Total
            }
        ).ToListAsync(ct);

        // Only users with at least one session and none in the last 30 days are kept. DiasInativo
        // truncates, so a last session 45.7 days ago gives 45.
        return Ok(new { success = true, data = inactiveUsers.Where(u => !activeRecentlySet.Contains(u.UsuarioId) && u.UltimaSessao != null).Select(u => new NorsaRo.API.Models.DTOs.InactiveUserItem
        {
            UsuarioId = u.UsuarioId,
            Nome = u.Nome,
            Email = u.UsuarioEmail,
            Plataforma = u.Plataforma,
            UltimaSessao = u.UltimaSessao,
            TotalMovimentacoes = u.TotalMovimentacoes,
            DiasInativo = u.UltimaSessao == null ? 999 : (int)(now - u.UltimaSessao.Value).TotalDays
        }) });
    }

    /// <summary>
    /// Builds monthly sign-up cohorts and, for each, the percentage of users who had a session in
    /// each of the following calendar months.
    /// </summary>
    [HttpGet("users/cohorts")]
    [ResponseCache(Duration = 300)]
    public async Task<IActionResult> GetCohortRetention(CancellationToken ct)
    {
        // The six-month cutoff is rolling from now rather than anchored to a month start, so the
        // oldest cohort is usually partial.
        var now = DateTime.UtcNow;
        var sixMonthsAgo = now.AddMonths(-6);

        // Usuários cadastrados nos últimos 6 meses
        var usuarios = await context.Usuarios
            .AsNoTracking()
            .Where(u => u.UsuarioDataCriacao >= sixMonthsAgo &&
                        u.UsuarioDataDelete == null)
            .Select(u => new { u.UsuarioId, u.UsuarioDataCriacao })
            .ToListAsync(ct);

        // Sessões ativas nos últimos 7 meses
        var finalSeteMesesAgo = now.AddMonths(-7);
        // Sessions are loaded from seven months back so that activity in the earliest cohort month
        // is covered.
        var sessions = await context.SessoesAtivas
            .AsNoTracking()
            .Where(s => s.IniciadoEm >= finalSeteMesesAgo)
            .Select(s => new { s.UsuarioId, s.IniciadoEm })
            .ToListAsync(ct);

        // Each user maps to keys of the form year*100+month, so month 3 of year Y becomes Y*100+3.
        // A user with no sessions gets an empty sequence from the lookup, not an exception.
        var sessionLookup = sessions.ToLookup(
            s => s.UsuarioId,
            s => s.IniciadoEm.Year * 100 + s.IniciadoEm.Month);

        // Agrupa por mês de cadastro e calcula retenção em M+0..M+5
        var cohorts = usuarios
            .GroupBy(u => new
            {
                Year = u.UsuarioDataCriacao.HasValue ? u.UsuarioDataCriacao.Value.Year : now.Year,
                Month = u.UsuarioDataCriacao.HasValue ? u.UsuarioDataCriacao.Value.Month : now.Month
            })
            .OrderBy(g => g.Key.Year)
            .ThenBy(g => g.Key.Month)
            .Select(g =>
            {
                var mesKey = g.Key.Year * 100 + g.Key.Month;
                var cohortUsers = g.Select(u => u.UsuarioId).ToList();
                var total = cohortUsers.Count;

                var retencionMensal = new List<double>();
                var cohortStart = new DateTime(g.Key.Year, g.Key.Month, 1);

                // Offsets run from M+0 to M+5 and stop once the target month is after the current
                // one. The current month's cohort therefore gets one entry, and a cohort from two
                // months ago gets three.
                for (int offset = 0; offset <= 5; offset++)
                {
                    var targetMonth = cohortStart.AddMonths(offset);
                    var targetKey = targetMonth.Year * 100 + targetMonth.Month;
                    if (targetKey > now.Year * 100 + now.Month) break;

                    // A user counts as retained in a month if they started any session in that
                    // calendar month.
                    var returned = cohortUsers.Count(uid =>
                        sessionLookup[uid].Contains(targetKey));

                    // The share is rounded to one decimal, so 7 returning out of 20 gives 35.0.
                    retencionMensal.Add(total > 0 ? Math.Round((double)returned / total * 100, 1) : 0);
                }

                return new CohortRow
                {
                    MesCadastro = $"{g.Key.Year}-{g.Key.Month:D2}",
                    TotalUsuarios = total,
                    RetencaoMensal = retencionMensal
                };
            })
            .ToList();

        return Ok(new { success = true, data = cohorts });
    }

    /// <summary>
    /// Returns a user's most recent sessions, newest first, revoked ones included. limit defaults
    /// to 20.
    /// </summary>
    [HttpGet("users/{userId:int}/sessions")]
    public async Task<IActionResult> GetUserSessions(
        int userId,
        [FromQuery] int limit = 20,
        CancellationToken ct = default)
    {
        var sessoes = await context.SessoesAtivas
            .Where(s => s.UsuarioId == (short)userId)
            .OrderByDescending(s => s.IniciadoEm)
            .Take(limit)
            .Select(s => new
            {
                s.SessaoGuid,
                s.SessaoTipo,
                s.Plataforma,
                s.DeviceOs,
                s.DeviceMachine,
                s.AppVersao,
                s.IniciadoEm,
                s.UltimoUsoEm,
                s.ExpiraEm,
                s.RevogadoEm,
                s.RevogadoMotivo
            })
            .ToListAsync(ct);

        return Ok(new { success = true, data = sessoes });
    }

    // =========================================================================
    // ENDPOINT: Dispositivos / Sessões
    // Agrupa as sessões por máquina, sessão e perfil de instalação,
    // com filtro opcional de máquinas usadas por mais de um usuário.
    // =========================================================================
    [HttpGet("devices")]
    [ResponseCache(Duration = 30)]
    public async Task<IActionResult> GetDevices(
        [FromQuery] string? search,
        [FromQuery] bool? apenasDuplicados,
        [FromQuery] int page = 1,
        [FromQuery] int limit = 20,
        CancellationToken ct = default)
    {
        // Every session with a machine id is loaded. The user name and email come from correlated
        // subqueries, and grouping, filtering and paging all happen in memory afterwards.
        var brutos = await context.SessoesAtivas.AsNoTracking()
            .Where(s => s.DeviceMachine != null)
            .Select(s => new
            {
                s.VinculoId,
                s.UsuarioId,
                s.SessaoGuid,
                DeviceMachine       = s.DeviceMachine!,
                s.DeviceOs,
                s.InstalacaoPerfilId,
                s.Plataforma,
                s.DeviceApp,
                s.AppVersao,
                s.CriadoEm,
                s.ExpiraEm,
                s.UltimoUsoEm,
                s.RevogadoEm,
                s.RevogadoMotivo,
                s.Status,
                UsuarioNome  = context.Usuarios.Where(u => u.UsuarioId == s.UsuarioId).Select(u => u.UsuarioNome).FirstOrDefault(),
                UsuarioEmail = context.Usuarios.Where(u => u.UsuarioId == s.UsuarioId).Select(u => u.UsuarioEmail).FirstOrDefault()
            })
            .ToListAsync(ct);

        // Each group is one machine, session GUID and install profile. The row with the highest
        // VinculoId decides the user, platform and status shown, and status "ativo" maps to
        // "ATIVO" while anything else maps to "EXPIRADO".
        var agrupado = brutos
            .GroupBy(x => new { x.DeviceMachine, x.SessaoGuid, x.InstalacaoPerfilId })
            .Select(g =>
            {
                var lista = g.OrderByDescending(x => x.VinculoId).ToList();
                var ultimo = lista[0];
                var ativo  = ultimo.Status == "ativo";
                return new
                {
                    g.Key.DeviceMachine,
                    DeviceKey = g.Key.DeviceMachine.Length > 12
                        ? g.Key.DeviceMachine.Substring(0, 12)
                        : g.Key.DeviceMachine,
                    g.Key.InstalacaoPerfilId,
                    UsuarioId     = ultimo.UsuarioId,
                    UsuarioNome   = ultimo.UsuarioNome,
                    UsuarioEmail  = ultimo.UsuarioEmail,
                    Plataforma    = ultimo.Plataforma,
                    DeviceOs      = ultimo.DeviceOs,
                    AppVersao     = ultimo.AppVersao,
                    Status        = ativo ? "ATIVO" : "EXPIRADO",
                    IsAtivo       = ativo,
                    RevogadoEm    = ultimo.RevogadoEm,
                    RevogadoMotivo= ultimo.RevogadoMotivo,
                };
            })
            .ToList();

        // The search is a case-insensitive substring match on machine, OS or email, applied after
        // grouping.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.ToLowerInvariant();
            agrupado = agrupado.Where(x =>
                (x.DeviceMachine?.ToLowerInvariant().Contains(s) ?? false) ||
                (x.DeviceOs?.ToLowerInvariant().Contains(s) ?? false) ||
                (x.UsuarioEmail?.ToLowerInvariant().Contains(s) ?? false)).ToList();
        }

        // Keeps only machines whose groups belong to more than one distinct user, then flattens
        // them back into rows. The rows end up in machine-grouped order.
        if (apenasDuplicados is true)
            agrupado = agrupado
                .Where(x => !string.IsNullOrWhiteSpace(x.DeviceMachine))
                .GroupBy(x => x.DeviceMachine!)
                .Where(g => g.Select(x => x.UsuarioId).Distinct().Count() > 1)
                .SelectMany(g => g.ToList())
                .ToList();

        // total counts every row left after the filters. Paging treats a page below 1 as 1 and
        // clamps limit to 1–100, so limit=500 returns at most 100 rows.
        var total    = agrupado.Count;
        var pageData = agrupado
            .Skip((Math.Max(page, 1) - 1) * Math.Clamp(limit, 1, 100))
            .Take(Math.Clamp(limit, 1, 100))
            .ToList();

        return Ok(new { success = true, data = pageData,
            pagination = new { total, page, limit, pages = (int)Math.Ceiling((double)total / limit) }});
    }

    /// Estatísticas de dispositivos: máquinas únicas, com vários perfis e com vários usuários.
    [HttpGet("device-stats")]
    [ResponseCache(Duration = 120)]
    public async Task<IActionResult> GetDeviceStats(CancellationToken ct)
    {
        // Counts distinct machines, machines with more than one profile or user, and machines
        // shared by several users.
        var allDevices = await context.SessoesAtivas.AsNoTracking()
            .Where(s => s.DeviceMachine != null)
            .Select(s => new { s.DeviceMachine, s.InstalacaoPerfilId, s.UsuarioId })
            .ToListAsync(ct);

        var byMachine = allDevices.Where(x => !string.IsNullOrWhiteSpace(x.DeviceMachine))
            .GroupBy(x => x.DeviceMachine!)
            .Select(g => new { Maquina = g.Key, PerfisUnicos = g.Select(x => x.InstalacaoPerfilId).Distinct().Count(), UsuariosUnicos = g.Select(x => x.UsuarioId).Distinct().Count() });

        var totalUnique = byMachine.Count();
        // A machine counts here if it has several install profiles or several users. The same
        // number is returned under both duplicateMachines and newAppCount.
        var newApp = byMachine.Count(x => x.PerfisUnicos > 1 || x.UsuariosUnicos > 1);
        // This counts only machines used by more than one distinct user, a subset of the count
        // above.
        var multiUser = byMachine.Count(x => x.UsuariosUnicos > 1);

        return Ok(new { success = true, data = new { totalDevices = totalUnique, duplicateMachines = newApp, newAppCount = newApp, multiUserCount = multiUser }});
    }

    /// <summary>
    /// Lists one row per machine, install profile and user, with duplicates (Geracao above 1) first
    /// and the most recently used next.
    /// </summary>
    [HttpGet("devices/duplicates")]
    [ResponseCache(Duration = 30)]
    public async Task<IActionResult> GetDuplicateDevices(CancellationToken ct)
    {
        var allDevices = await context.SessoesAtivas.AsNoTracking()
            .Where(s => s.DeviceMachine != null)
            .Select(s => new
            {
                s.VinculoId, s.UsuarioId, s.InstalacaoPerfilId,
                Maquina = s.DeviceMachine!,
                s.Apelido,
                SistemaOperacional = s.DeviceOs,
                s.AppVersao, s.Geracao, s.Status,
                s.CriadoEm, s.UltimoUsoEm, s.RevogadoEm, s.RevogadoMotivo
            })
            .ToListAsync(ct);

        // Every user is loaded once into a dictionary, so owner names are found without a query
        // per group.
        var donosPorId = (await context.Usuarios.AsNoTracking()
            .Select(u => new { u.UsuarioId, u.UsuarioNome, u.UsuarioSobrenome, u.UsuarioEmail })
            .ToListAsync(ct)).ToDictionary(u => u.UsuarioId);

        var resultado = allDevices
            .GroupBy(x => new { x.Maquina, x.InstalacaoPerfilId, x.UsuarioId })
            .Select(g =>
            {
                // The row with the highest VinculoId supplies Status and the revocation fields.
                // The other fields are aggregated over the whole group.
                var lista  = g.OrderByDescending(x => x.VinculoId).ToList();
                var ultimo = lista[0];
                var usados = lista.Where(x => x.UltimoUsoEm.HasValue).ToList();
                // NuncaUsado is true when no row in the group has an UltimoUsoEm value.
                var nuncaUsado = usados.Count == 0;
                // The highest Geracao in the group decides IsDuplicate, which is set when it is
                // greater than 1.
                var geracao = lista.Max(x => x.Geracao);
                var ultimoUso = lista.Max(x => x.UltimoUsoEm);
                // If the owner is not in the dictionary, u stays null and both the name and email
                // come out null.
                donosPorId.TryGetValue(g.Key.UsuarioId, out var u);
                return new
                {
                    g.Key.Maquina,
                    DeviceKey = g.Key.Maquina.Length > 12
                        ? g.Key.Maquina.Substring(0, 12)
                        : g.Key.Maquina,
                    g.Key.InstalacaoPerfilId,
                    g.Key.UsuarioId,
                    UsuarioNome   = u == null ? null : (u.UsuarioNome + " " + u.UsuarioSobrenome).Trim(),
                    UsuarioEmail  = u?.UsuarioEmail,
                    Apelido       = lista.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Apelido))?.Apelido,
                    SistemaOperacional = lista.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.SistemaOperacional))?.SistemaOperacional,
                    AppVersao     = lista.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.AppVersao))?.AppVersao,
                    Status        = ultimo.Status,
                    IsAtivo       = ultimo.Status == "ATIVO",
                    RevogadoEm    = ultimo.RevogadoEm,
                    RevogadoMotivo= ultimo.RevogadoMotivo,
                    PrimeiroUsoEm = lista.Min(x => x.CriadoEm),
                    UltimoVinculoEm = lista.Max(x => x.CriadoEm),
                    UltimoUsoEm   = ultimoUso,
                    Geracao       = geracao,
                    IsDuplicate    = geracao > 1,
                    NuncaUsado     = nuncaUsado,
                    VezesVinculado = lista.Count,
                };
            })
            .OrderByDescending(x => x.IsDuplicate)
            .ThenByDescending(x => x.UltimoUsoEm)
            .ToList();

        // total counts only the duplicate rows, while data holds every row. The pagination block
        // reports a single page whose limit equals the number of rows returned.
        var total    = resultado.Count(x => x.IsDuplicate);
        return Ok(new { success = true, data = resultado,
            pagination = new { total, page = 1, limit = resultado.Count }});
    }
}
