/*
 * Builds one admin analytics snapshot of premium conversion. It covers a user funnel, the list of
 * active premium subscriptions, current monthly recurring revenue, cash for the last 30 days and
 * for all time, a twelve-month revenue and subscriber series, a per-platform conversion breakdown
 * and a ranked list of engaged users without premium. The EF Core queries run one after another on
 * the shared _context, and the revenue figures are then aggregated in memory from one loaded
 * subscription window. The active premium list supplies both the premium count and the set of
 * users excluded from the candidates. Any exception becomes a logged 500 response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Controllers
{
    public partial class AdminController : ControllerBase
    {
        /// <summary>
        /// A subscription counts as active premium when BillUsuarioStatus is true and
        /// ExpirationDate is null or later than now. The same rule is repeated in the revenue and
        /// platform queries.
        /// </summary>
        [HttpGet("premium-conversion")]
        public async Task<ActionResult<PremiumConversionDTO>> GetPremiumConversion()
        {
            try
            {
                // now is read once, so every window and the active checks all refer to the same
                // instant. cutoff30d is shared by the 30-day revenue and the session counts.
                var now = DateTimeHelper.Now;
                var cutoff30d = now.AddDays(-30);

                // 1. Funil base
                var totalUsuarios = await _context.Usuarios
                    .CountAsync(u => !u.IsDeleted);

                var usuariosAtivos = await _context.Usuarios
                    .CountAsync(u => !u.IsDeleted && u.UsuarioStatus);

                // Each funnel stage filters only on IsDeleted and its own condition, so a user
                // counted here or in the next stage need not be counted as active.
                var usuariosComContas = await _context.Usuarios
                    .CountAsync(u => !u.IsDeleted && u.Conta.Any(c => !c.IsDeleted));

                var usuariosComMovimentacoes = await _context.Usuarios
                    .CountAsync(u => !u.IsDeleted && u.Movimentacaos.Any(m => !m.IsDeleted && !m.MovimentacaoDespfixa));

                // 2. Premium ativos detalhados
                var premiumAtivos = await _context.BillUsuarios
                    .Where(bu => bu.BillUsuarioStatus &&
                        (bu.ExpirationDate == null || bu.ExpirationDate > now))
                    .Select(bu => new PremiumUserItem
                    {
                        UsuarioId = bu.UsuarioId,
                        Nome = (bu.Usuario.UsuarioNome + " " + (bu.Usuario.UsuarioSobrenome ?? "")).Trim(),
                        Email = bu.Usuario.UsuarioEmail,
                        Plano = bu.Bill.BillNombre ?? "",
                        Plataforma = bu.Usuario.Platform ?? "WEB",
                        DataAssinatura = bu.CreatedAt,
                        Expiracao = bu.ExpirationDate,
                        UsaOpenFinance = _context.PluggyConnections.Any(pc =>
                            pc.UsuarioId == bu.UsuarioId && pc.Status != "DISCONNECTED"),
                        TotalMovimentacoes = bu.Usuario.Movimentacaos.Count(m => !m.IsDeleted && !m.MovimentacaoDespfixa)
                    })
                    .ToListAsync();

                // This counts subscription rows, not distinct users. A user with two active rows
                // counts twice here and in the overall TaxaConversao.
                var usuariosPremium = premiumAtivos.Count;

                // 2b. Serie mensal de receita e assinantes - consulta unica
                var inicioJanela = now.AddMonths(-13);
                // Every row with no expiry, or expiring at or after the point 13 months back, is
                // loaded once into memory. A row that expired earlier cannot overlap any month of
                // the twelve-month series, so all later sums skip the database.
                var assinaturasNaJanela = await _context.BillUsuarios
                    .Where(bu => bu.ExpirationDate == null || bu.ExpirationDate >= inicioJanela)
                    .Select(bu => new
                    {
                        bu.BillId,
                        bu.BillUsuarioValor,
                        bu.CreatedAt,
                        bu.ExpirationDate,
                        bu.BillUsuarioStatus
                    })
                    .ToListAsync();

                // The current MRR uses the same active rule as premiumAtivos, applied to the
                // in-memory window, with each row passed through MonthlyValue together with its
                // BillId.
                var receitaMensal = assinaturasNaJanela
                    .Where(bu => bu.BillUsuarioStatus && (bu.ExpirationDate == null || bu.ExpirationDate > now))
                    .Sum(bu => MonthlyValue(bu.BillId, bu.BillUsuarioValor));
                // Cash received in the last 30 days, by creation date. It uses the raw
                // BillUsuarioValor without monthly conversion, and only rows that are present in
                // assinaturasNaJanela.
                var receitaUltimos30d = assinaturasNaJanela
                    .Where(bu => bu.CreatedAt >= cutoff30d && bu.BillUsuarioStatus)
                    .Sum(bu => bu.BillUsuarioValor);
                // This is the only all-time figure: it sums every BillUsuarios row regardless of
                // status or window. The nullable cast lets an empty table yield null, which
                // becomes 0.
                var receitaAcumulada = (await _context.BillUsuarios
                    .SumAsync(bu => (decimal?)bu.BillUsuarioValor)).GetValueOrDefault();

                // pt-BR is used only for the chart labels, which show an abbreviated Portuguese
                // month name and a two-digit year.
                var brl = new CultureInfo("pt-BR");
                var evolucaoReceita = new List<EvolucaoMensalItem>();
                // i runs from 11 down to 0, giving twelve entries ordered oldest first and ending
                // with the current month.
                for (int i = 11; i >= 0; i--)
                {
                    // The month's first day is built from now's year and month, then shifted back
                    // i months. monthEnd is one tick before the next month starts, so the <=
                    // comparisons include the whole last day.
                    var monthStart = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-i);
                    var monthEnd   = monthStart.AddMonths(1).AddTicks(-1);

                    // A subscription counts toward a month's MRR if it was created by the month's
                    // end and had not expired before the month's start. BillUsuarioStatus is not
                    // checked here, unlike in receitaMensal.
                    var mrrMes = assinaturasNaJanela
                        .Where(bu => bu.CreatedAt <= monthEnd && (bu.ExpirationDate == null || bu.ExpirationDate > monthStart))
                        .Sum(bu => MonthlyValue(bu.BillId, bu.BillUsuarioValor));

                    // BillId 1 and 2 are counted separately with the same overlap rule. A row with
                    // any other BillId adds to Mrr but to neither count.
                    var assinantesMensaisMes = assinaturasNaJanela.Count(bu => bu.BillId == 1 && bu.CreatedAt <= monthEnd && (bu.ExpirationDate == null || bu.ExpirationDate > monthStart));
                    var assinantesAnuaisMes  = assinaturasNaJanela.Count(bu => bu.BillId == 2 && bu.CreatedAt <= monthEnd && (bu.ExpirationDate == null || bu.ExpirationDate > monthStart));

                    // Assinantes novos no mês
                    var novosAssinantes = assinaturasNaJanela
                        .Where(bu => bu.CreatedAt >= monthStart && bu.CreatedAt <= monthEnd)
                        .ToList();
                    // The month's cash is the raw value of the subscriptions created inside the
                    // month, of any status.
                    var receitaCaixaMes = novosAssinantes.Sum(bu => bu.BillUsuarioValor);

                    evolucaoReceita.Add(new EvolucaoMensalItem
                    {
                        Mes              = monthStart.ToString("yyyy-MM"),
                        Label            = monthStart.ToString("MMM/yy", brl),
                        Mrr              = Math.Round(mrrMes, 2),
                        ReceitaCaixa     = Math.Round(receitaCaixaMes, 2),
                        AssinantesMensais = assinantesMensaisMes,
                        AssinantesAnuais  = assinantesAnuaisMes,
                        NovosAssinantes  = novosAssinantes.Count
                    });
                }

                // 3. Breakdown por plataforma — 1 query agrupada, zero N+1
                var porPlataformaRaw = await _context.Usuarios
                    .Where(u => !u.IsDeleted && u.UsuarioStatus)
                    .GroupBy(u => u.Platform ?? "WEB")
                    .Select(g => new
                    {
                        Plataforma = g.Key,
                        Total = g.Count(),
                        Premium = g.Count(u => u.BillUsuarios.Any(bu =>
                            bu.BillUsuarioStatus &&
                            (bu.ExpirationDate == null || bu.ExpirationDate > now)))
                    })
                    .ToListAsync();

                // The rate is a percentage rounded to one decimal; for example, 3 premium out of
                // 40 gives 7.5. A zero total yields 0 instead of dividing. Premium here counts
                // users with at least one active row, not rows.
                var porPlataforma = porPlataformaRaw
                    .Select(p => new PremiumByPlatformItem
                    {
                        Plataforma = p.Plataforma,
                        Total = p.Total,
                        Premium = p.Premium,
                        TaxaConversao = p.Total > 0 ? Math.Round((double)p.Premium / p.Total * 100, 1) : 0
                    })
                    .ToList();

                // 4. Candidatos elegiveis - engajados sem premium
                var premiumIds = premiumAtivos.Select(p => p.UsuarioId).ToHashSet();

                // Sessoes App nos ultimos 30 dias - único GroupBy no banco, dict em memória
                var sessoes30d = await _context.AppSessionLogs
                    .Where(s => s.SessionStart >= cutoff30d)
                    .GroupBy(s => s.UsuarioId)
                    .Select(g => new { UsuarioId = g.Key, Sessions30d = g.Count() })
                    .ToDictionaryAsync(x => x.UsuarioId, x => x.Sessions30d);

                // Passo 1: ordenar por engajamento bruto (count real, não boolean)
                // Âncora de login unificada: LOGIN + LOGIN_EXTERNAL para não excluir
                // usuários que entraram via Google/Apple mas não via e-mail/senha.
                var candidatosRaw = await _context.Usuarios
                    .Where(u => !u.IsDeleted
                             && u.UsuarioStatus
                             && u.Movimentacaos.Any(m => !m.IsDeleted))
                    .OrderByDescending(u => u.Movimentacaos.Count(m => !m.IsDeleted))
                    .Take(100)
                    .Select(u => new PremiumCandidateItem
                    {
                        UsuarioId = u.UsuarioId,
                        Nome = (u.UsuarioNome + " " + (u.UsuarioSobrenome ?? "")).Trim(),
                        Email = u.UsuarioEmail,
                        Plataforma = u.Platform ?? "WEB",
                        TotalMovimentacoes = u.Movimentacaos.Count(m => !m.IsDeleted && !m.MovimentacaoDespfixa),
                        TotalContas = u.Conta.Count(c => !c.IsDeleted),
                        UltimoLogin = u.UsuarioLogs
                            .Where(l => l.UsuarioLogChave == "LOGIN" || l.UsuarioLogChave == "LOGIN_EXTERNAL")
                            .OrderByDescending(l => l.UsuarioLogDataHora)
                            .Select(l => (DateTime?)l.UsuarioLogDataHora)
                            .FirstOrDefault()
                    })
                    .ToListAsync();

                // Passo 2: filtrar quem já é premium (em memória — lista pequena)
                var candidatos = candidatosRaw
                    .Where(c => !premiumIds.Contains(c.UsuarioId))
                    .ToList();

                // Passo 3: injetar contagem de sessões e reordenar por sinal de engajamento real
                // composto: sessões 30d (peso maior) → movimentações totais (fallback secundário)
                foreach (var c in candidatos)
                    c.Sessions30d = sessoes30d.GetValueOrDefault(c.UsuarioId, 0);

                // The final order is 30-day sessions, then non-fixed movements, and only the first
                // 30 are kept. The database pre-selected the top 100 by all non-deleted movements,
                // fixed ones included. For example, if 12 of those 100 are premium, 88 remain, are
                // re-ranked, and 30 are returned. Fewer than 30 come back when fewer remain.
                candidatos = candidatos
                    .OrderByDescending(c => c.Sessions30d)
                    .ThenByDescending(c => c.TotalMovimentacoes)
                    .Take(30)
                    .ToList();

                // The overall rate divides premium rows by all non-deleted users, not only active
                // ones; for example, 25 of 1000 gives 2.5.
                return new PremiumConversionDTO
                {
                    TotalUsuarios = totalUsuarios,
                    UsuariosAtivos = usuariosAtivos,
                    UsuariosComContas = usuariosComContas,
                    UsuariosComMovimentacoes = usuariosComMovimentacoes,
                    PremiumAtivos = usuariosPremium,
                    TaxaConversao = totalUsuarios > 0
                        ? Math.Round((double)usuariosPremium / totalUsuarios * 100, 1) : 0,
                    ReceitaMensal = Math.Round(receitaMensal, 2),
                    ReceitaUltimos30d = Math.Round(receitaUltimos30d, 2),
                    ReceitaAcumulada = Math.Round(receitaAcumulada, 2),
                    PorPlataforma = porPlataforma,
                    UsuariosPremium = premiumAtivos,
                    CandidatosConversao = candidatos,
                    EvolucaoReceita = evolucaoReceita
                };
            }
            catch (Exception ex)
            {
                // Every exception type is caught here. Details go only to the log, and the client
                // receives a fixed message with status 500.
                _logger.LogError(ex, "Erro em premium-conversion");
                return StatusCode(500, new { message = "Erro ao gerar analytics de conversão" });
            }
        }
    }
}
