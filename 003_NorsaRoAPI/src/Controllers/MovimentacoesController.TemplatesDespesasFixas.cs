/*
 * Lists the caller's recurring expense templates, plus those on accounts other users share with
 * them, each with its next due date, pending-payment flag, next-month status and
 * generated-occurrence count. Two queries load the templates and every generated occurrence of the
 * caller and the sharing owners. The occurrences are then matched to each template in memory. The
 * rows are sorted by due date and marked as shared, with the owner's name, after the loop.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Controllers;

public partial class MovimentacoesController : ControllerBase
{
    [Route("GetFixedExpenseTemplates")]
    [HttpGet]
    [HttpGet("FixedExpenseTemplates")]
    public async Task<ActionResult<IEnumerable<FixedExpenseTemplateDTO>>> GetFixedExpenseTemplates()
    {
        var usuarioId = GetUsuarioId();
        // A user id of 0 means no user could be resolved, so the request is refused before any
        // query runs.
        if (usuarioId == 0) return Unauthorized();

        var today = DateTimeHelper.Today;

        var shared = await _sharedResolver.GetSharedWithMeAsync(usuarioId);
        // Each shared account becomes one long key, owner id times 100000 plus account id, so
        // owner 7 with account 42 gives 700042. The template query builds the same key per row so
        // a single Contains can be translated to SQL. Keys stay distinct only while account ids
        // are below 100000.
        var sharedKeysFx = shared.Select(s => (long)s.OwnerUsuarioId * 100000L + (long)s.ContaId).ToList();
        var sharedOwnerIdsFx = shared.Select(s => s.OwnerUsuarioId).Distinct().ToList();
        // Taking the first name per owner keeps ToDictionary from throwing when an owner shares
        // several accounts.
        var ownerNames = shared
            .GroupBy(s => s.OwnerUsuarioId)
            .ToDictionary(g => g.Key, g => g.First().OwnerNome);
        // When nothing is shared, this flag lets both queries skip the shared-account branch.
        var hasSharedFx = sharedKeysFx.Count > 0;

        // Category, account and subcategory are loaded so the DTO can prefer their current names
        // over the names stored on the row.
        var templates = await _context.Movimentacaos
            .Include(m => m.Categoria)
            .Include(m => m.Conta)
            .Include(m => m.SubCategoria)
            .Where(m => !m.IsDeleted
                && m.MovimentacaoDespfixa == true
                && m.MovimentacaoTag != "TRANSFERENCIA"
                && (m.UsuarioId == usuarioId
                    || (hasSharedFx && m.ContaId != null && sharedKeysFx.Contains((long)m.UsuarioId * 100000L + (long)m.ContaId.Value))))
            .ToListAsync();

        // Ocorrências já geradas (com origem apontando para a despesa)
        var generatedOccurrences = await _context.Movimentacaos
            .Where(m => (m.UsuarioId == usuarioId
                    || (hasSharedFx && sharedOwnerIdsFx.Contains(m.UsuarioId)))
                && !m.IsDeleted
                && (m.MovimentacaoOrigemId != 0 || m.MovimentacaoOrigemTemplateId != null))
            .Select(m => new { m.UsuarioId, OriginId = m.MovimentacaoOrigemId, OriginTemplateId = m.MovimentacaoOrigemTemplateId, m.MovimentacaoData, m.MovimentacaoPosicao })
            .ToListAsync();

        var result = new List<FixedExpenseTemplateDTO>();

        foreach (var template in templates)
        {
            // An end date before today drops the template, but an end date of today still lists
            // it.
            if (template.MovimentacaoDataFinalDespFixa.HasValue && template.MovimentacaoDataFinalDespFixa.Value.Date < today)
                continue;

            var diaVencimento = template.MovimentacaoData.Day;

            DateTime proximoVencimento;
            bool tempPagamentoPendente;

            // A template that starts in the future is due on its start date, with nothing pending
            // yet.
            if (template.MovimentacaoData.Date > today)
            {
                proximoVencimento = template.MovimentacaoData.Date;
                tempPagamentoPendente = false;
            }
            else
            {
                var daysThisMonth = DateTime.DaysInMonth(today.Year, today.Month);
                // The due day is clamped to the month's length, so a template dated the 31st falls
                // on the 28th in a 28-day February.
                var thisMonthDay = Math.Min(diaVencimento, daysThisMonth);
                var thisMonthDate = new DateTime(today.Year, today.Month, thisMonthDay);

                // Ids are per user, so an occurrence belongs to the template only under its owner.
                var existingOccurrence = generatedOccurrences.FirstOrDefault(o => o.UsuarioId == template.UsuarioId
                    && o.OriginTemplateId == template.MovimentacaoId && o.MovimentacaoData.Year == today.Year && o.MovimentacaoData.Month == today.Month);

                if (existingOccurrence != null)
                {
                    // An occurrence this month with position "C", compared after trimming and
                    // upper-casing, counts as settled. The due date then moves to the same clamped
                    // day next month. Any other position leaves that occurrence's own date due,
                    // with a payment pending.
                    if (existingOccurrence.MovimentacaoPosicao?.Trim().ToUpper() == "C")
                    {
                        var nextMonth = today.AddMonths(1);
                        var daysNext = DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month);
                        var nextDay = Math.Min(diaVencimento, daysNext);
                        proximoVencimento = new DateTime(nextMonth.Year, nextMonth.Month, nextDay);
                        tempPagamentoPendente = false;
                    }
                    else
                    {
                        proximoVencimento = existingOccurrence.MovimentacaoData;
                        tempPagamentoPendente = true;
                    }
                }
                else
                {
                    // Without a generated occurrence, a template itself marked "C" and dated in
                    // the current month is treated as settled for this month, so it also moves to
                    // next month.
                    var isLegacyReceita = template.MovimentacaoPosicao?.Trim().ToUpper() == "C"
                        && template.MovimentacaoData.Year == today.Year
                        && template.MovimentacaoData.Month == today.Month;

                    if (isLegacyReceita)
                    {
                        var nextMonth = today.AddMonths(1);
                        var daysNext = DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month);
                        var nextDay = Math.Min(diaVencimento, daysNext);
                        proximoVencimento = new DateTime(nextMonth.Year, nextMonth.Month, nextDay);
                        tempPagamentoPendente = false;
                    }
                    else
                    {
                        proximoVencimento = thisMonthDate;
                        // Pending turns true once the due day arrives: due on the 10th, today the
                        // 9th gives false and the 10th gives true.
                        tempPagamentoPendente = thisMonthDate.Date <= today;
                    }
                }
            }

            var ativaProximoMes = true;
            if (template.MovimentacaoDataFinalDespFixa.HasValue)
            {
                // The template stays active next month only if its end date reaches one month past
                // the due date. Due 15 March with an end of 10 April gives false.
                var dataProxima = proximoVencimento.AddMonths(1);
                ativaProximoMes = template.MovimentacaoDataFinalDespFixa.Value >= dataProxima;
            }

            // Occurrences are counted by the template origin id, or, on older rows without one, by
            // the decimal origin id, so template 15 counts those whose origin id is within 0.01 of 15.
            var ocorrenciasGeradas = generatedOccurrences.Count(o => o.UsuarioId == template.UsuarioId && (o.OriginTemplateId == template.MovimentacaoId
                || (o.OriginTemplateId == null && Math.Abs(o.OriginId - template.MovimentacaoId) < 0.01m)));

            result.Add(new FixedExpenseTemplateDTO
            {
                MovimentacaoId = template.MovimentacaoId,
                UsuarioId = template.UsuarioId,
                MovimentacaoData = template.MovimentacaoData,
                MovimentacaoDesc = template.MovimentacaoDesc ?? string.Empty,
                MovimentacaoValor = template.MovimentacaoValor,
                MovimentacaoDataFinalDespFixa = template.MovimentacaoDataFinalDespFixa,
                ContaId = template.ContaId,
                MovimentacaoConta = template.Conta?.ContaDes ?? template.MovimentacaoConta,
                CategoriaId = template.CategoriaId,
                MovimentacaoCategoria = template.Categoria?.CategoriaDes ?? template.MovimentacaoCategoria,
                SubcategoriaId = template.SubcategoriaId,
                MovimentacaoSubcategoria = template.SubCategoria?.SubcategoriaDes ?? template.MovimentacaoSubcategoria,
                MovimentacaoObs = template.MovimentacaoObs,
                ProximoVencimento = proximoVencimento,
                AtivaProximoMes = ativaProximoMes,
                OcorrenciasGeradas = ocorrenciasGeradas,
                TemPagamentoPendente = tempPagamentoPendente,
                IsTransferencia = false,
                MovimentacaoTag = template.MovimentacaoTag,
            });
        }

        // OrderBy is stable, so templates with the same due date keep their query order.
        result = result
            .OrderBy(r => r.ProximoVencimento)
            .ToList();

        foreach (var row in result)
        {
            // A row owned by someone else is shared; the owner name is filled only when that owner
            // appears in the shared list.
            row.IsShared = row.UsuarioId != usuarioId;
            if (row.IsShared && ownerNames.TryGetValue(row.UsuarioId, out var on))
                row.OwnerNome = on;
        }

        _logger.LogInformation("[API] Returning {Count} fixed expense templates", result.Count);
        return Ok(result);
    }
}
