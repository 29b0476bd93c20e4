/*
 * Builds the admin user list in three steps: it loads the customization IDs flagged as
 * marketing-unsubscribed, counts app sessions per user over the last 30 days, then projects every
 * user into a summary row ordered newest account first. The unsubscribed IDs are passed into the
 * user query, while the session counts are merged onto the rows after that query returns.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Controllers;

public partial class AdminController : ControllerBase
{
    /// <summary>
    /// Both routes map to this one action, so "users" and "users/summary" return identical data.
    /// </summary>
    [HttpGet("users/summary")]
    [HttpGet("users")]
    public async Task<ActionResult<List<AdminUserSummaryDTO>>> GetUsersSummary()
    {
        // Only rows whose value is exactly the string "true" count; these IDs are later matched
        // against each user's UsuarioGamGuid.
        var unsubscribedGuids = await _context.UserCustomizations
            .Where(uc => uc.UserCustomizationsKey == "Marketing_Unsubscribed"
                      && uc.UserCustomizationsValue == "true")
            .Select(uc => uc.UserCustomizationsId)
            .ToListAsync();
        // Both cutoffs come from this single reading of now, so the 7-day window always lies
        // inside the 30-day window.
        var now = Helpers.DateTimeHelper.Now;
        var cutoff7d = now.AddDays(-7);
        // Example: if now is the 40th of a month, cutoff7d is the 33rd and cutoff30d is the 10th.
        var cutoff30d = now.AddDays(-30);

        // Only sessions since cutoff30d are grouped, so a user with no recent session gets no
        // entry. Sessions7d counts a subset of the same group, so it never exceeds Sessions30d.
        var sessionCounts = await _context.AppSessionLogs
            .Where(s => s.SessionStart >= cutoff30d)
            .GroupBy(s => s.UsuarioId)
            .Select(g => new
            {
                UsuarioId = g.Key,
                Sessions7d  = g.Count(s => s.SessionStart >= cutoff7d),
                Sessions30d = g.Count()
            })
            .ToDictionaryAsync(x => x.UsuarioId);

        // Each field is a correlated subquery inside one database query. The login dates are the
        // latest and earliest LOGIN or LOGIN_EXTERNAL log, or null when there is none. The
        // subscription fields take the newest active, unexpired bill. The deletion fields are
        // filled only for users whose UsuarioStatus is false. The in-memory unsubscribed list is
        // used for a membership test.
        var users = await _context.Usuarios
            .OrderByDescending(u => u.UsuarioDataCriacao)
            .Select(u => new AdminUserSummaryDTO
            {
                UsuarioId = u.UsuarioId,
                Nome = (u.UsuarioNome + " " + (u.UsuarioSobrenome ?? "")).Trim(),
                Email = u.UsuarioEmail,
                Role = u.UsuarioRole,
                Ativo = u.UsuarioStatus,
                EmailVerificado = u.EmailVerificado,
                DataCriacao = u.UsuarioDataCriacao,
                TotalMovimentacoes = u.Movimentacaos.Count(),
                UltimoLogin = u.UsuarioLogs
                    .Where(l => l.UsuarioLogChave == "LOGIN" || l.UsuarioLogChave == "LOGIN_EXTERNAL")
                    .OrderByDescending(l => l.UsuarioLogDataHora)
                    .Select(l => (DateTime?)l.UsuarioLogDataHora)
                    .FirstOrDefault(),
                AppVersion = u.AppVersion,
                Platform = u.Platform,
                LastAppLogin = u.LastAppLogin,
                RegistrationSource = u.RegistrationSource,
                ReferralSource = u.ReferralSource,
                OnboardingCompleted = u.OnboardingCompleted ?? false,
                HasAccounts = u.Conta.Any(c => !c.IsDeleted),
                TotalLogins = u.UsuarioLogs
                    .Count(l => l.UsuarioLogChave == "LOGIN" || l.UsuarioLogChave == "LOGIN_EXTERNAL"),
                FirstLoginDate = u.UsuarioLogs
                    .Where(l => l.UsuarioLogChave == "LOGIN" || l.UsuarioLogChave == "LOGIN_EXTERNAL")
                    .OrderBy(l => l.UsuarioLogDataHora)
                    .Select(l => (DateTime?)l.UsuarioLogDataHora)
                    .FirstOrDefault(),
                SubscriptionPlan = u.BillUsuarios
                    .Where(bu => bu.BillUsuarioStatus && (bu.ExpirationDate == null || bu.ExpirationDate > DateTime.UtcNow))
                    .OrderByDescending(bu => bu.CreatedAt)
                    .Select(bu => bu.Bill.BillNombre)
                    .FirstOrDefault(),
                SubscriptionExpiration = u.BillUsuarios
                    .Where(bu => bu.BillUsuarioStatus && (bu.ExpirationDate == null || bu.ExpirationDate > DateTime.UtcNow))
                    .OrderByDescending(bu => bu.CreatedAt)
                    .Select(bu => bu.ExpirationDate)
                    .FirstOrDefault(),
                IsPremium = u.BillUsuarios.Any(bu => bu.BillUsuarioStatus
                    && (bu.ExpirationDate == null || bu.ExpirationDate > DateTime.UtcNow)),
                MarketingUnsubscribed = unsubscribedGuids.Contains(u.UsuarioGamGuid!),
                DeletionReason = !u.UsuarioStatus
                    ? u.UsuarioExclusaoLogs
                        .OrderByDescending(l => l.ExclusaoData)
                        .Select(l => l.ExclusaoMotivo)
                        .FirstOrDefault()
                    : null,
                DeletionDescription = !u.UsuarioStatus
                    ? u.UsuarioExclusaoLogs
                        .OrderByDescending(l => l.ExclusaoData)
                        .Select(l => l.ExclusaoDescricao)
                        .FirstOrDefault()
                    : null,
            })
            .ToListAsync();


        // Users absent from sessionCounts, such as one whose last session was 45 days ago, keep
        // whatever session values the DTO starts with.
        foreach (var u in users)
        {
            if (sessionCounts.TryGetValue(u.UsuarioId, out var sc))
            {
                u.Sessions7d = sc.Sessions7d;
                u.Sessions30d = sc.Sessions30d;
            }
        }

        // With no users this is an empty list rather than a not-found result.
        return users;
    }
}
