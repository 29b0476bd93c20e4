using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using System.Security.Claims;

namespace NorsaRo.API.Controllers
{
    public partial class AdminController : ControllerBase
    {
        [HttpGet("anonymization-candidates")]
        public async Task<IActionResult> GetAnonymizationCandidates()
        {
            // Each user is paired with every one of their rows in UsuarioExclusaoLogs, so a user
            // with several log rows appears once per row.
            var candidates = await (from u in EligibleForAnonymizationQuery()
                                    join l in _context.UsuarioExclusaoLogs on u.UsuarioId equals l.UsuarioId
                                    orderby l.ExclusaoData
                                    select new
                                    {
                                        // Sorting by ExclusaoData before Take(500) returns the
                                        // oldest deletions first. YearsInactive divides by 365.25
                                        // to allow for leap years, and the cast truncates, so 800
                                        // days gives 2.19, which becomes 2.
                                        u.UsuarioId,
                                        u.UsuarioNome,
                                        u.UsuarioEmail,
                                        l.ExclusaoData,
                                        YearsInactive = (int)((DateTime.UtcNow - l.ExclusaoData).TotalDays / 365.25)
                                    })
                .Take(500)
                .ToListAsync();

            return Ok(candidates);
        }

        // [PT-BR] GET /api/admin/bank-analytics – retorna TODAS as contas do tipo Bank, contagens por
        //         instituicao bancaria e logos. Requer cargo Admin.
        // [EN]    GET /api/admin/bank-analytics – returns ALL Bank-type accounts with per-institution
        //         counts and logos. Requires Admin role.
        [HttpGet("bank-analytics")]
        public async Task<ActionResult<BankAnalyticsDTO>> GetBankAnalytics()
        {
            // The grouping key includes the active flag, so each bank yields up to two rows, one
            // per status. UserCount counts accounts in that row, not distinct users.
            var rawAccountCounts = await _context.UsuarioContas.AsNoTracking()
                .Where(c => c.ContaTipoId == 6 && c.InstituicaoBancariaId != null)
                .GroupBy(c => new { c.InstituicaoBancariaId!.Value, c.InstituicaoBancaria!.InstituicaoBancariaNome, c.UsuarioContaBancariaAtiva })
                .Select(g => new
                {
                    InstituicaoBancariaId = g.Key.Value,
                    InstituicaoBancariaNome = g.Key.InstituicaoBancariaNome,
                    UsuarioContaBancariaAtiva = g.Key.UsuarioContaBancariaAtiva,
                    UserCount = g.Count(),
                    ActiveCount = g.Sum(x => x.UsuarioContaBancariaAtiva ? 1 : 0)
                })
                .ToListAsync();

            // Logos are loaded in a separate query and matched in memory. A bank with no match
            // gets a null LogoUrl instead of failing.
            var allUniqueBanks = await _context.InstituicaoBancarias.AsNoTracking()
                .Select(b => new { b.InstituicaoBancariaId, b.InstituicaoBancariaUrlLogo })
                .ToListAsync();

            // Build response in memory now that all data is in memory
            var responseRanking = rawAccountCounts.Select(g => new BankRankingItem
            {
                BankId = g.InstituicaoBancariaId,
                BankName = g.InstituicaoBancariaNome,
                LogoUrl = allUniqueBanks.FirstOrDefault(b => b.InstituicaoBancariaId == g.InstituicaoBancariaId) is { } bank
                    ? ResolveBankLogoUrl(bank.InstituicaoBancariaUrlLogo, g.InstituicaoBancariaNome)
                    : null,
                Value = g.UserCount
            })
            .OrderByDescending(x => x.Value)
            .ToList();

            // Only rows from the active group are used, so Value here is the bank's count of
            // active accounts.
            var responseActiveRanking = rawAccountCounts
                .Where(g => g.UsuarioContaBancariaAtiva)
                .Select(g => new BankRankingItem
                {
                    BankId = g.InstituicaoBancariaId,
                    BankName = g.InstituicaoBancariaNome,
                    LogoUrl = allUniqueBanks.FirstOrDefault(b => b.InstituicaoBancariaId == g.InstituicaoBancariaId) is { } bank
                        ? ResolveBankLogoUrl(bank.InstituicaoBancariaUrlLogo, g.InstituicaoBancariaNome)
                        : null,
                    Value = g.UserCount
                })
                .OrderByDescending(x => x.Value)
                .ToList();

            // Only rows from the inactive group are used, so Value here is the bank's count of
            // inactive accounts.
            var responseInactiveRanking = rawAccountCounts
                .Where(g => !g.UsuarioContaBancariaAtiva)
                .Select(g => new BankRankingItem
                {
                    BankId = g.InstituicaoBancariaId,
                    BankName = g.InstituicaoBancariaNome,
                    LogoUrl = allUniqueBanks.FirstOrDefault(b => b.InstituicaoBancariaId == g.InstituicaoBancariaId) is { } bank
                        ? ResolveBankLogoUrl(bank.InstituicaoBancariaUrlLogo, g.InstituicaoBancariaNome)
                        : null,
                    Value = g.UserCount
                })
                .OrderByDescending(x => x.Value)
                .ToList();

            // Distinct counts each user once, even if they hold several accounts of this type.
            // Unlike the rankings, this count also includes accounts with no
            // InstituicaoBancariaId.
            var totalUsers = await _context.UsuarioContas.AsNoTracking()
                .Where(c => c.ContaTipoId == 6)
                .Select(c => c.UsuarioId)
                .Distinct()
                .CountAsync();

            // A user holding both active and inactive accounts is counted here, so activeUsers
            // never exceeds totalUsers.
            var activeUsers = await _context.UsuarioContas.AsNoTracking()
                .Where(c => c.ContaTipoId == 6 && c.UsuarioContaBancariaAtiva)
                .Select(c => c.UsuarioId)
                .Distinct()
                .CountAsync();

            return Ok(new BankAnalyticsDTO
            {
                TotalUsersWithBankAccounts = totalUsers,
                ActiveUsersWithBankAccounts = activeUsers,
                BankRanking = responseRanking,
                ActiveBankRanking = responseActiveRanking,
                InactiveBankRanking = responseInactiveRanking
            });
        }
    }
}
