/*
 * Builds an admin retention report from the user and app-session tables. It covers active-user
 * rates over 7, 30 and 90 days, onboarding completion, signup cohorts for the last six calendar
 * months, a short list of lapsed users who had real activity, and feature-adoption counts. Each
 * figure comes from its own query, awaited one after another on the shared _context. The cohort
 * and inactivity joins are finished in memory. Any exception is logged and becomes a 500 response
 * with a generic error body.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

public partial class AdminController : ControllerBase
{
    [HttpGet("retention-analytics")]
    public async Task<ActionResult<RetentionAnalyticsDTO>> GetRetentionAnalytics()
    {
        // The try covers every query, so a failure anywhere yields the 500 response instead of an
        // unhandled exception.
        try
        {
            // Captured once so every time window and the inactivity day counts measure from the
            // same instant.
            var now = DateTimeHelper.Now;

            // Counts only non-deleted users whose status flag is set; this is the denominator for
            // the three retention rates and for TotalAtivos.
            var totalUsers = await _context.Usuarios
                .CountAsync(u => !u.IsDeleted && u.UsuarioStatus);

            // Retenção: usuários com sessão nos últimos N dias
            var activesLastDays = async (int days) => await _context.AppSessionLogs
                .Where(s => s.SessionStart >= now.AddDays(-days))
                .Select(s => s.UsuarioId)
                .Distinct()
                .CountAsync();

            // Awaited in sequence because an EF Core DbContext cannot run concurrent queries.
            var active7 = await activesLastDays(7);
            var active30 = await activesLastDays(30);
            var active90 = await activesLastDays(90);

            // Includes users regardless of status flag; it is the denominator for the onboarding
            // rate only.
            var totalRegistered = await _context.Usuarios
                .CountAsync(u => !u.IsDeleted);

            // A null OnboardingCompleted counts as not completed.
            var usersWithOnboarding = await _context.Usuarios
                .CountAsync(u => !u.IsDeleted && (u.OnboardingCompleted ?? false));

            // Cohorts: agrupa por mês de cadastro, contando quantos logaram NOS MESES SEGUINTES
            // (Cohort "real" exigiria view do banco; aqui fazemos agrupamento em memória p/ 6m)
            var sixMonthsAgo = new DateTime(now.Year, now.Month, 1).AddMonths(-5);
            // The window starts on the first day of the month five months before the current one,
            // so it spans six calendar months including this one: mid-March gives the first of the
            // previous October.
            var usersCohort = await _context.Usuarios
                .Where(u => !u.IsDeleted && u.UsuarioDataCriacao >= sixMonthsAgo)
                .Select(u => new { u.UsuarioId, u.UsuarioDataCriacao })
                .ToListAsync();

            // Months are encoded as Year*100+Month so they compare as plain integers, and grouping
            // leaves one row per user per month with a session.
            var sessionUsers = await _context.AppSessionLogs
                .Where(s => s.SessionStart >= sixMonthsAgo)
                .GroupBy(s => new { s.UsuarioId, Month = s.SessionStart.Year * 100 + s.SessionStart.Month })
                .Select(g => new { g.Key.UsuarioId, g.Key.Month })
                .ToListAsync();

            // Lookup O(1): monta dicionário usuario -> set(meses em que logou)
            var sessionLookup = sessionUsers.ToLookup(s => s.UsuarioId, s => s.Month);

            // A user with a null creation date falls into the current month's cohort. RetainedM0
            // counts users with a session in their own signup month. The lookup indexer returns an
            // empty sequence for users without sessions, so no key check is needed.
            var cohorts = usersCohort
                .GroupBy(u => new { (u.UsuarioDataCriacao ?? now).Year, (u.UsuarioDataCriacao ?? now).Month })
                .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month)
                .Select(g => new CohortRow
                {
                    Cohort = $"{g.Key.Year}-{g.Key.Month:00}",
                    Size = g.Count(),
                    RetainedM0 = g.Count(u => sessionLookup[u.UsuarioId].Contains(g.Key.Year * 100 + g.Key.Month))
                })
                .ToList();

            // Usuários sem sessão nos últimos 30 dias - candidatos a re-engage
            var recentlyActive = await _context.AppSessionLogs
                .Where(s => s.SessionStart >= now.AddDays(-30))
                .Select(s => s.UsuarioId)
                .Distinct()
                .ToListAsync();

            // The set gives constant-time membership tests for the inactivity filter below. A user
            // is listed when not seen in 30 days and having more than five non-deleted, non-fixed
            // movements. No session at all gives 999 days. The cast truncates, so 45.6 days
            // becomes 45. Sorting ascending and taking 30 puts the most recently lapsed first.
            var activeRecentlySet = recentlyActive.ToHashSet();

            // Busca apenas usuários ativos da lista atual (não todos os usuários)
            var usuariosAtivos = await _context.Usuarios
                .Where(u => !u.IsDeleted && u.UsuarioStatus && u.Movimentacaos.Any(m => !m.IsDeleted))
                .Select(u => new
                {
                    u.UsuarioId,
                    Nome = (u.UsuarioNome + " " + (u.UsuarioSobrenome ?? "")).Trim(),
                    u.UsuarioEmail,
                    Plataforma = u.Platform ?? "WEB",
                    UltimaSessao = u.AppSessionLogs.OrderByDescending(s => s.SessionStart).Select(s => (DateTime?)s.SessionStart).FirstOrDefault(),
                    TotalMovimentacoes = u.Movimentacaos.Count(m => !m.IsDeleted && !m.MovimentacaoDespfixa)
                })
                .ToListAsync();

            // Filtra em memória os inativos
            var inativos = usuariosAtivos
                .Where(u => !activeRecentlySet.Contains(u.UsuarioId) && u.TotalMovimentacoes > 5)
                .Select(u => new InactiveUserItem
                {
                    UsuarioId = u.UsuarioId,
                    Nome = u.Nome,
                    Email = u.UsuarioEmail,
                    UltimaSessao = u.UltimaSessao,
                    DiasInativo = u.UltimaSessao.HasValue
                        ? (int)(now - u.UltimaSessao.Value).TotalDays
                        : 999,
                    Plataforma = u.Plataforma,
                    TotalMovimentacoes = u.TotalMovimentacoes
                })
                .OrderBy(u => u.DiasInativo)
                .Take(30)
                .ToList();

            // Seven more count queries run one by one inside the initializer. Investments mean an
            // account of type "I", and Open Finance counts any linked connection.
            var featureUsage = new FeatureUsageStats
            {
                TotalAtivos = totalUsers,
                ComContas = await _context.Usuarios.CountAsync(u => !u.IsDeleted && u.UsuarioStatus && u.Conta.Any(c => !c.IsDeleted)),
                ComMovimentacoes = await _context.Usuarios.CountAsync(u => !u.IsDeleted && u.UsuarioStatus && u.Movimentacaos.Any(m => !m.IsDeleted && !m.MovimentacaoDespfixa)),
                ComInvestimentos = await _context.Usuarios.CountAsync(u => !u.IsDeleted && u.UsuarioStatus && u.Conta.Any(c => !c.IsDeleted && c.ContaTipo == "I")),
                ComOpenFinance = await _context.Usuarios.CountAsync(u => !u.IsDeleted && u.UsuarioStatus && u.PluggyConnections.Any()),
                ComDespesasFixas = await _context.Usuarios.CountAsync(u => !u.IsDeleted && u.UsuarioStatus && u.Movimentacaos.Any(m => !m.IsDeleted && m.MovimentacaoDespfixa)),
                ComPlanejamento = await _context.Usuarios.CountAsync(u => !u.IsDeleted && u.UsuarioStatus && u.Planejamentos.Any(p => !p.IsDeleted))
            };

            // Rates are percentages rounded to one decimal: 37 active out of 250 gives 14.8. A
            // zero denominator returns 0 rather than dividing.
            return new RetentionAnalyticsDTO
            {
                Retencao7d = totalUsers > 0 ? Math.Round((double)active7 / totalUsers * 100, 1) : 0,
                Retencao30d = totalUsers > 0 ? Math.Round((double)active30 / totalUsers * 100, 1) : 0,
                Retencao90d = totalUsers > 0 ? Math.Round((double)active90 / totalUsers * 100, 1) : 0,
                OnboardingCompletionRate = totalRegistered > 0 ? Math.Round((double)usersWithOnboarding / totalRegistered * 100, 1) : 0,
                Cohorts = cohorts,
                UsuariosInativos = inativos,
                FeatureUsage = featureUsage
            };
        }
        catch (Exception ex)
        {
            // The exception details go only to the log. The client receives the fixed message
            // below.
            _logger.LogError(ex, "Erro em retention-analytics");
            return StatusCode(500, new { error = "Erro ao gerar analytics de retenção" });
        }
    }
}
