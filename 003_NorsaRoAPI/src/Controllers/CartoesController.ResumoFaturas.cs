/*
 * Lists one card account's bills, one summary per month, where a month is keyed as year*100+month.
 * It first checks which user owns the card and loads that account. It then takes the months from
 * transactions, from credit records and from a window around the current reference month, and
 * works out each month's total and status. Paid months use the stored calculated value when one
 * exists. Unpaid months use a live sum that also counts fixed expenses not yet posted.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Faturas de cartão.
/// </summary>
public partial class CartoesController : ControllerBase
{
    // ─────────────────────────────────────────────────────────────────────────
    // GET api/Cartoes/faturas?contaId=N[&ownerUsuarioId=X]
    // → [FaturaResumoDTO] — uma fatura por mês/ano do cartão.
    // ─────────────────────────────────────────────────────────────────────────

    [HttpGet("faturas")]
    public async Task<ActionResult<List<FaturaResumoDTO>>> GetFaturasAsync(
        [FromQuery] short contaId,
        [FromQuery] short? ownerUsuarioId = null)
    {
        short userId = GetUsuarioId();
        // A null result from the owner check means the caller may not see this card, so the
        // request ends with Forbid.
        var effectiveUserId = await ResolveCardOwnerAsync(userId, ownerUsuarioId, contaId, false);
        if (effectiveUserId == null)
            return Forbid();

        short resolvedUserId = effectiveUserId.Value;

        // The account must belong to the resolved owner, so a card from another user returns
        // NotFound.
        var conta = await _context.Conta.FirstOrDefaultAsync(c => c.ContaId == contaId && c.UsuarioId == resolvedUserId);
        if (conta == null) return NotFound($"Conta {contaId} não encontrada.");

        var closingDay = FaturaRules.NormalizarFechamento(conta.ContaFechamentofatura);

        // Descobre quais mes/anos existem para este cartão e usuário
        var mesesExistentes = await _context.Movimentacaos
            .Where(m => m.UsuarioId == resolvedUserId && !m.IsDeleted && m.ContaId == contaId
                     && m.MovimentacaoFaturaMesano != null)
            .Select(m => m.MovimentacaoFaturaMesano ?? 0)
            .Distinct().ToListAsync();

        // Adiciona também meses de créditos registrados (caso raro mas possível)
        var mesesCredito = await _context.ContaCreditos
            .Where(cc => cc.CcusuarioId == resolvedUserId && cc.CccontaId == contaId)
            .Select(cc => cc.Ccmesano)
            .ToListAsync();

        DateTime now           = DateTimeHelper.Now;
        // After the closing day, purchases fall on the next bill. With closing day 10, the 15th of
        // March gives April, and April becomes the reference month.
        DateTime dataRefAtual  = now.Day > closingDay ? now.AddMonths(1) : now;
        int      atualRefAtual = dataRefAtual.Year * 100 + dataRefAtual.Month;

        // Faturas de cartão: dos 6 meses anteriores até o mês seguinte ao atual.
        var mesesIds = Enumerable.Range(-6, 8)
            .Select(offset => new DateTime(dataRefAtual.Year, dataRefAtual.Month, 1).AddMonths(offset))
            .Select(d => d.Year * 100 + d.Month)
            .ToList();

        // The keys are year*100+month integers, so sorting them numerically also sorts them by
        // date. Non-positive keys are dropped.
        var mesesMerged = mesesExistentes
            .Union(mesesCredito)
            .Union(mesesIds)
            .Distinct().Where(x => x > 0)
            .OrderBy(x => x).ToList();

        var resultado = new List<FaturaResumoDTO>();

        // Mes/anos de fatura que têm ao menos um pagamento de fatura lançado.
        var anosComPagamento = await _context.Movimentacaos
            .Where(m => m.UsuarioId == resolvedUserId && !m.IsDeleted && m.ContaId == contaId
                     && m.MovimentacaoValor > 0
                     && m.MovimentacaoFaturaMesano != null)
            .Where(FaturaRules.EhPagamentoDeFatura)
            .Select(m => m.MovimentacaoFaturaMesano!.Value)
            .Distinct()
            .ToListAsync();

        foreach (var mesAno in mesesMerged)
        {
            // This runs one query per month, and only the first matching credit record is used.
            var cred = await _context.ContaCreditos
                .FirstOrDefaultAsync(cc => cc.CcusuarioId == resolvedUserId && cc.CccontaId == contaId && cc.Ccmesano == mesAno);

            // Fatura paga = CCSTATUS marcado OU existe pagamento de fatura lançado para o mês/ano.
            bool faturaPaga = (cred != null && cred.Ccstatus)
                           || anosComPagamento.Contains(mesAno);

            decimal total;
            if (faturaPaga)
            {
                // Usa o valor calculado gravado; sem ele, soma ao vivo (sem os fixos ainda não lançados).
                total = cred?.CcvalorFatCalculado
                     ?? await SumFaturaLiveAsync(resolvedUserId, contaId, mesAno, closingDay, includeVirtuals: false);
            }
            else
            {
                // On an unpaid bill the fixed expenses not yet posted are added, so the total shows
                // what is still owed.
                total = await SumFaturaLiveAsync(resolvedUserId, contaId, mesAno, closingDay, includeVirtuals: true);
            }

            // The key is split back apart: diaPag gets the month from the remainder and anoPag
            // gets the year from the quotient.
            int diaPag   = mesAno % 100;
            int anoPag   = mesAno / 100;

            string status;
            // The checks run in order. A paid bill is always "Paga", whatever its month or
            // position.
            if (faturaPaga)                        status = "Paga";
            else if (mesAno < atualRefAtual)
            {
                // The due day defaults to 5 and is clamped to the month's length, so a due day of
                // 31 becomes 30 in a 30-day month.
                int diaVenc = Math.Min(conta.ContaVencimentoFatura ?? 5, DateTime.DaysInMonth(anoPag, diaPag));
                var dataVenc = new DateTime(anoPag, diaPag, diaVenc);
                // A past unpaid bill is overdue only once today is later than its due date. Until
                // then it is "Fechada".
                status = now.Date > dataVenc.Date ? "Atrasada" : "Fechada";
            }
            else if (cred?.Ccposicao == "F")       status = "Fechada";
            else if (mesAno == atualRefAtual)      status = "Aberta";
            else                                   status = "Futura";

            // MesAnoFmt takes the pt-BR abbreviated month name, capitalizes its first letter and
            // adds "/year". A payment date in year 1753 or earlier is reported as null.
            resultado.Add(new FaturaResumoDTO
            {
                MesAno        = mesAno,
                MesAnoFmt     = $"{new System.Globalization.CultureInfo("pt-BR").DateTimeFormat.GetAbbreviatedMonthName(diaPag)[..1].ToUpper()}{new System.Globalization.CultureInfo("pt-BR").DateTimeFormat.GetAbbreviatedMonthName(diaPag)[1..]}/{anoPag}",
                ValorTotal    = total,
                ValorPago     = cred?.CcValorPagamento,
                Status        = status,
                DataPagamento = cred?.CcDataPagamento is { Year: > 1753 } dp ? dp : null,
                IsAtual       = mesAno == atualRefAtual,
            });
        }

        return resultado;
    }
}
