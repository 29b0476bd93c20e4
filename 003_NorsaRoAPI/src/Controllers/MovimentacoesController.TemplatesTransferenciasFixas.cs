/*
 * Serves the recurring transfer templates that the caller owns or can see through accounts shared
 * with them, each with its next due date and payment state. Templates and all generated
 * occurrences for the caller and the sharing owners are loaded in bulk up front. Each template is
 * then evaluated in memory against one reference day. A template whose start lies ahead is due on
 * its start date. Otherwise the due day is clamped into the current month and checked against this
 * month's occurrence, whose position decides between pending and moved to next month; results are
 * sorted by due date and then tagged with sharing details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;

namespace NorsaRo.API.Controllers
{
    public partial class MovimentacoesController : ControllerBase
    {
        /// <summary>
        /// Gets all active fixed transfer templates with calculated next due date.
        /// </summary>
        [HttpGet("transferencias-fixas/templates")]
        [HttpGet("FixedTransferTemplates")]
        public async Task<ActionResult<IEnumerable<FixedExpenseTemplateDTO>>> GetTransferenciasFixasTemplates()
        {
            // A zero id from GetUsuarioId ends the request with 401 before any query runs.
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // One reference day is read once, so every template in this request is judged against
            // the same date.
            var today = DateTimeHelper.Today;

            var sharedAccounts  = await _sharedResolver.GetSharedWithMeAsync(usuarioId);
            // Packs owner and account into one long so a pair can be tested with a single Contains
            // in the query; owner 7 with account 12 gives 700012. Packed values stay distinct for
            // every pair whose account id is below 100000.
            var sharedKeysFx      = sharedAccounts.Select(s => (long)s.OwnerUsuarioId * 100000L + s.ContaId).ToList();
            // Owners whose generated occurrences must also be loaded further down.
            var sharedOwnerIdsFx  = sharedAccounts.Select(s => s.OwnerUsuarioId).Distinct().ToList();
            // When an owner shares several accounts, the name from that owner's first entry is
            // used.
            var sharedOwnersDict  = sharedAccounts.GroupBy(s => s.OwnerUsuarioId)
                                       .ToDictionary(g => g.Key, g => g.First().OwnerNome);
            // Lets the query skip the shared-key tests entirely when nothing is shared with the
            // caller.
            var hasSharedFx = sharedKeysFx.Count > 0;

            // A template is a non-deleted row flagged as fixed and tagged TRANSFERENCIA. It is
            // visible when the caller owns it or when its owner-account pair is among the shared
            // keys. Conta is included for the account description.
            var fixedTemplates = await _context.Movimentacaos
                .Include(m => m.Conta)
                .Where(m => !m.IsDeleted
                    && m.MovimentacaoDespfixa == true
                    && m.MovimentacaoTag == "TRANSFERENCIA"
                    && (m.UsuarioId == usuarioId
                        ||  (hasSharedFx
                             && m.ContaId != null
                             && sharedKeysFx.Contains((long)m.UsuarioId * 100000L + (long)m.ContaId))))
                .ToListAsync();

            // The destination account id is held in MovimentacaoTrfContaOrigemId; zero or negative
            // means no destination, and those templates are left out of the lookup.
            var destAccountIds = fixedTemplates
                .Where(t => t.MovimentacaoTrfContaOrigemId > 0)
                .Select(t => (short)t.MovimentacaoTrfContaOrigemId)
                .Distinct()
                .ToList();

            // Names are looked up only among the caller's own accounts, and the query is skipped
            // when no template has a destination.
            var destAccounts = destAccountIds.Any()
                ? await _context.Conta
                    .Where(c => c.UsuarioId == usuarioId && destAccountIds.Contains(c.ContaId))
                    .ToDictionaryAsync(c => c.ContaId, c => c.ContaDes)
                : new Dictionary<short, string>();

            // Loads every generated occurrence of the caller and of every sharing owner once, so
            // each template is matched in memory rather than with a query per template; ids are
            // per user, so a template matches only its owner's occurrences.
            var movimentacoes = await _context.Movimentacaos
                .Where(m => (
                    m.UsuarioId == usuarioId ||
                    (hasSharedFx && sharedOwnerIdsFx.Contains(m.UsuarioId))
                )
                && !m.IsDeleted
                && (m.MovimentacaoOrigemId != 0
                    || m.MovimentacaoOrigemTemplateId != null))
                .Select(m => new
                {
                    m.UsuarioId,
                    m.MovimentacaoOrigemId,
                    m.MovimentacaoOrigemTemplateId,
                    m.MovimentacaoData,
                    m.MovimentacaoPosicao
                })
                .ToListAsync();

            var result = new List<FixedExpenseTemplateDTO>();

            foreach (var template in fixedTemplates)
            {
                // Only date parts are compared, so a template stays listed through the whole day
                // of its end date.
                var isActive = template.MovimentacaoDataFinalDespFixa == null ||
                               template.MovimentacaoDataFinalDespFixa.Value.Date >= today;

                if (!isActive) continue;

                // The day of month of the template's start date is the recurring due day.
                var predictedAccountDay  = template.MovimentacaoData.Day;
                DateTime nextReferenceDate;

                // A start date later than today means nothing is due yet, so the start date itself
                // is the next due date and no payment is reported pending.
                if (template.MovimentacaoData.Date > today)
                {
                    nextReferenceDate = template.MovimentacaoData.Date;
                    var endDate = template.MovimentacaoDataFinalDespFixa;
                    // True when there is no end date, or the end date reaches at least one month
                    // past the next due date.
                    var isActiveForNextMonth = endDate == null || endDate.Value >= nextReferenceDate.AddMonths(1);

                    // Counts this owner's occurrences generated from this template on or after its
                    // start date; the owner check is needed because template ids are only unique
                    // per user.
                    var transferencesCount = movimentacoes.Count(m =>
                        m.UsuarioId == template.UsuarioId &&
                        m.MovimentacaoOrigemTemplateId == template.MovimentacaoId &&
                        m.MovimentacaoData >= template.MovimentacaoData);

                    result.Add(new FixedExpenseTemplateDTO
                    {
                        MovimentacaoId              = template.MovimentacaoId,
                        UsuarioId                   = template.UsuarioId,
                        MovimentacaoData            = template.MovimentacaoData,
                        MovimentacaoDesc            = template.MovimentacaoDesc ?? string.Empty,
                        MovimentacaoValor           = Math.Abs(template.MovimentacaoValor),
                        MovimentacaoDataFinalDespFixa = template.MovimentacaoDataFinalDespFixa,
                        ContaId                     = template.ContaId,
                        MovimentacaoConta           = template.Conta?.ContaDes ?? template.MovimentacaoConta,
                        MovimentacaoObs             = template.MovimentacaoObs,
                        ProximoVencimento           = nextReferenceDate,
                        AtivaProximoMes             = isActiveForNextMonth,
                        OcorrenciasGeradas          = transferencesCount,
                        TemPagamentoPendente        = false,
                        IsTransferencia             = true,
                        ContaDestinoId              = template.MovimentacaoTrfContaOrigemId > 0
                                                        ? (short?)template.MovimentacaoTrfContaOrigemId
                                                        : null,
                        MovimentacaoContaDestino    = (template.MovimentacaoTrfContaOrigemId > 0 &&
                                                       destAccounts.TryGetValue(
                                                           (short)template.MovimentacaoTrfContaOrigemId,
                                                           out var destName))
                                                        ? destName
                                                        : null,
                        MovimentacaoTag             = "TRANSFERENCIA"
                    });
                }
                else
                {
                    // Clamps the due day into the current month so the DateTime constructor gets a
                    // valid day; day 31 in a 30-day month becomes 30.
                    var safeDay = Math.Min(predictedAccountDay, DateTime.DaysInMonth(today.Year, today.Month));
                    var candidateDateCurrent = new DateTime(today.Year, today.Month, safeDay);

                    // Matching uses the clamped day, so in a month shorter than the template's
                    // day the occurrence generated on the clamped date is still found.
                    var pagamentoPendente = movimentacoes
                        .Where(m => m.UsuarioId == template.UsuarioId &&
                                    m.MovimentacaoOrigemTemplateId == template.MovimentacaoId &&
                                    m.MovimentacaoData.Day == safeDay &&
                                    m.MovimentacaoData.Month == today.Month &&
                                    m.MovimentacaoData.Year == today.Year)
                        .FirstOrDefault();

                    var isPendente = false;
                    if (pagamentoPendente != null)
                    {
                        // A position of C, after trimming and ignoring case, means this month's
                        // occurrence is treated as done. The due date moves to next month with the
                        // day clamped again, so day 31 followed by a 30-day month gives 30.
                        if (pagamentoPendente.MovimentacaoPosicao?.Trim().ToUpper() == "C")
                        {
                            var nextMonth = today.AddMonths(1);
                            nextReferenceDate = new DateTime(nextMonth.Year, nextMonth.Month,
                                                             Math.Min(predictedAccountDay,
                                                                      DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month)));
                        }
                        else
                        {
                            // Any other position, including null, leaves this month's occurrence
                            // open. Its own date becomes the next due date and it is flagged
                            // pending.
                            nextReferenceDate = pagamentoPendente.MovimentacaoData;
                            isPendente = true;
                        }
                    }
                    else
                    {
                        // No occurrence exists yet for this month, so the clamped date is next. It
                        // is pending once that day is today or past: a day 10 template seen on day
                        // 15 is pending, while on day 5 it is not.
                        nextReferenceDate = candidateDateCurrent;
                        isPendente = candidateDateCurrent.Date <= today;
                    }

                    var endDate = template.MovimentacaoDataFinalDespFixa;
                    var isActiveForNextMonth = endDate == null || endDate.Value >= nextReferenceDate.AddMonths(1);

                    var transferencesCount = movimentacoes.Count(m =>
                        m.UsuarioId == template.UsuarioId &&
                        m.MovimentacaoOrigemTemplateId == template.MovimentacaoId &&
                        m.MovimentacaoData >= template.MovimentacaoData);

                    result.Add(new FixedExpenseTemplateDTO
                    {
                        MovimentacaoId              = template.MovimentacaoId,
                        UsuarioId                   = template.UsuarioId,
                        MovimentacaoData            = template.MovimentacaoData,
                        MovimentacaoDesc            = template.MovimentacaoDesc ?? string.Empty,
                        MovimentacaoValor           = Math.Abs(template.MovimentacaoValor),
                        MovimentacaoDataFinalDespFixa = template.MovimentacaoDataFinalDespFixa,
                        ContaId                     = template.ContaId,
                        MovimentacaoConta           = template.Conta?.ContaDes ?? template.MovimentacaoConta,
                        MovimentacaoObs             = template.MovimentacaoObs,
                        ProximoVencimento           = nextReferenceDate,
                        AtivaProximoMes             = isActiveForNextMonth,
                        OcorrenciasGeradas          = transferencesCount,
                        TemPagamentoPendente        = isPendente,
                        IsTransferencia             = true,
                        ContaDestinoId              = template.MovimentacaoTrfContaOrigemId > 0
                                                        ? (short?)template.MovimentacaoTrfContaOrigemId
                                                        : null,
                        MovimentacaoContaDestino    = (template.MovimentacaoTrfContaOrigemId > 0 &&
                                                       destAccounts.TryGetValue(
                                                           (short)template.MovimentacaoTrfContaOrigemId,
                                                           out var destName))
                                                        ? destName
                                                        : null,
                        MovimentacaoTag             = "TRANSFERENCIA"
                    });
                }
            }

            // Sorting happens before the shared pass below, which changes no due date.
            result = result.OrderBy(r => r.ProximoVencimento).ToList();

            // Mark templates owned by other users as shared and set the owner name.
            foreach (var dto in result)
            {
                // Shared status comes only from the template's owner, so a template the caller
                // owns is never marked shared.
                dto.IsShared = dto.UsuarioId != usuarioId;
                if (dto.IsShared)
                {
                    if (sharedOwnersDict.TryGetValue(dto.UsuarioId, out var ownerNome))
                        dto.OwnerNome = ownerNome;
                    // The destination name was looked up in the caller's own accounts. For a
                    // shared template, it is replaced by a fixed label unless the owner's
                    // destination account is itself shared with the caller, checked with the same
                    // packed key.
                    if (dto.ContaDestinoId.HasValue)
                    {
                        var destFullKey = (long)dto.UsuarioId * 100000L + dto.ContaDestinoId.Value;
                        if (!sharedKeysFx.Contains(destFullKey))
                            dto.MovimentacaoContaDestino = "(conta do proprietário)";
                    }
                }
            }

            // Only the count is logged, so no template content reaches the log.
            _logger.LogInformation("[API] Returning {Count} fixed transfer templates", result.Count);
            return Ok(result);
        }
    }
}
