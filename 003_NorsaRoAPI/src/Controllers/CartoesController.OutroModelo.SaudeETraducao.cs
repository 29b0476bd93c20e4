/*
 * Serves two read-only credit card endpoints: a health summary for one month and a per-card
 * summary listing. Both endpoints resolve the caller and default the month and year to the current
 * clock. They then fetch the account ids the caller may read and go through
 * _cartoesCache.GetOrCreateAsync with a key built from the user, the period and those ids.
 * GetSaude delegates to BuildSaudeResultAsync and maps InvalidOperationException to 404.
 * GetTraducao builds its list inline from Contas, CartaoUsuarios, Faturas and Lancamentos.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Data;
using NorsaRo.API.Models.DTOs;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using NorsaRo.API.Models.Enums;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Plan;
using NorsaRo.API.Services.SharedAccount;

namespace NorsaRo.API.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public partial class CartoesController : ControllerBase
    {
        [HttpGet("saude")]
        [ProducesResponseType(typeof(CartaoInsightDTO), StatusCodes.Status200OK)]
        public async Task<ActionResult<CartaoInsightDTO>> GetSaude([FromQuery] int? mes, [FromQuery] int? ano, [FromQuery] int? cartaoId)
        {
            var userId = GetCurrentUserId();
            if (userId == null) return Unauthorized();
            // This throw happens before the try block, so a model-state failure is not turned into
            // the 404 below.
            if (!ModelState.IsValid)
                throw new InvalidOperationException(string.Join("; ", ModelState.Values.SelectMany(v => v.Errors).Select(error => error.ErrorMessage)));

            // The query values are not range-checked here, so a missing month or year falls back
            // to now, while an out-of-range mes is handed on unchanged to the cache key and the
            // builder.
            var agora = DateTime.Now;
            var m = mes ?? agora.Month;
            var a = ano ?? agora.Year;
            try
            {
                var accessibleContaIds = await GetReadableContaIdsAsync(userId.Value);
                // The key gets the readable account ids as an argument as well as user and period.
                var cacheKey = _cartoesCache.BuildSaudeKey(userId.Value, m, a, cartaoId, accessibleContaIds);

                // The builder is passed as a factory and runs only when the cache invokes it,
                // receiving the same agora captured above.
                var result = await _cartoesCache.GetOrCreateAsync(cacheKey, async () =>
                    await BuildSaudeResultAsync(userId.Value, m, a, cartaoId, agora, accessibleContaIds),
                    allowBackgroundRefresh: true);

                return Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                // Any InvalidOperationException from access lookup or the builder is logged as
                // WARN with the card id and returned as 404 carrying its message.
                Log(new LogEntry(LogLevel.WARN, "CartoesController.GetSaude",
                    $"Cartão inválido ou fora do acesso do usuário. userId={userId.Value}, cartaoId={cartaoId}",
                    ex.Message, userId));
                return NotFound(new { message = ex.Message });
            }
        }

        [HttpGet("traducao")]
        [ProducesResponseType(typeof(List<CartaoResumoDTO>), StatusCodes.Status200OK)]
        public async Task<ActionResult<List<CartaoResumoDTO>>> GetTraducao([FromQuery] int? mes, [FromQuery] int? ano)
        {
            var userId = GetCurrentUserId();
            if (userId == null) return Unauthorized();

            var agora = DateTime.Now;
            var m = mes ?? agora.Month;
            var a = ano ?? agora.Year;
            var accessibleContaIds = await GetReadableContaIdsAsync(userId.Value);
            var cacheKey = _cartoesCache.BuildTraducaoKey(userId.Value, m, a, accessibleContaIds);

            var result = await _cartoesCache.GetOrCreateAsync(cacheKey, async () =>
            {
                // Keeps only readable credit-card accounts with a limit set; this filter is what
                // makes the LimiteCredito! read further down hold.
                var cartoes = await _context.Contas
                    .AsNoTracking()
                    .Where(c => accessibleContaIds.Contains(c.Id)
                             && c.Tipo == (int)TipoConta.CartaoDeCredito
                             && c.LimiteCredito != null)
                    .ToListAsync();

                // Closing and due labels come from today's date inside the factory, not from the
                // requested m/a. Example: on day 20 with closing day 10, 20 > 10 gives closing
                // next month and due two months ahead. On day 5 they are this month and next. A
                // missing closing day counts as 1.
                var agoraCalc = DateTime.Now;
                var infos = cartoes
                    .Select(c => (
                        Conta: c,
                        DiaFechamento: (short)(c.DiaFechamento ?? 1),
                        IsProprietario: c.UsuarioId == userId.Value))
                    .Select(t => (
                        t.Conta,
                        t.DiaFechamento,
                        t.IsProprietario,
                        DateStr:
                            $"{(agoraCalc.Day > t.DiaFechamento ? agoraCalc.AddMonths(1).Month : agoraCalc.Month):D2}/{(agoraCalc.Day > t.DiaFechamento ? agoraCalc.AddMonths(1).Year : agoraCalc.Year)}",
                        VencimentoStr:
                            $"{(agoraCalc.Day > t.DiaFechamento ? agoraCalc.AddMonths(2).Month : agoraCalc.AddMonths(1).Month):D2}/{(agoraCalc.Day > t.DiaFechamento ? agoraCalc.AddMonths(2).Year : agoraCalc.AddMonths(1).Year)}"))
                        .ToList();

                // Accepted links with shadow mode on, for any readable account, including the
                // caller's own links.
                var vinculosVisiveis = await _context.CartaoUsuarios
                    .AsNoTracking()
                    .Where(cu => accessibleContaIds.Contains(cu.ContaId)
                                 && cu.Aceito
                                 && cu.ModoSombraAtivo)
                    .Select(cu => new { cu.UsuarioId, cu.ContaId })
                    .ToListAsync();

                // Cards that some other user is linked to; used only for IsCompartilhado.
                var idsMembro = vinculosVisiveis
                    .Where(cu => cu.UsuarioId != userId.Value)
                    .Select(cu => cu.ContaId)
                    .ToHashSet();

                var cartoesResult = new List<CartaoResumoDTO>();

                foreach (var info in infos)
                {
                    var cartao = info.Conta;
                    // Without a due day the closing day is reused.
                    var diaVencimento = (short)(cartao.DiaVencimento ?? info.DiaFechamento);
                    // Always holds this card's id, whether or not it has an accepted shadow-mode
                    // link, so the invoice and balance queries below cover the card itself.
                    var contaIdsCartao = vinculosVisiveis
                        .Where(cu => cu.ContaId == cartao.Id)
                        .Select(cu => cu.ContaId)
                        .Append(cartao.Id)
                        .Distinct()
                        .OrderBy(id => id == cartao.Id ? 0 : 1)
                        .ToList();

                    // Unpaid invoices only, newest reference period first.
                    var faturaIds = await _context.Faturas
                        .AsNoTracking()
                        .Where(f => contaIdsCartao.Contains(f.ContaId)
                                    && f.Status != (int)FaturaStatus.Paga)
                        .OrderByDescending(f => f.AnoReferencia)
                        .ThenByDescending(f => f.MesReferencia)
                        .Select(f => f.Id)
                        .ToListAsync();

                    decimal limite = cartao.LimiteCredito!.Value;
                    // Sums every movement that counts toward operating balance; with no rows the
                    // nullable sum is null and becomes 0.
                    decimal saldo = await _context.Lancamentos.AsNoTracking()
                        .Where(l => contaIdsCartao.Contains(l.ContaId) && !l.IgnorarSaldoOperacional)
                        .SumAsync(l => (decimal?)l.Valor) ?? 0m;

                    // Only a negative balance consumes limit. Example: limit 5000 with balance
                    // -1200 gives 3800 available. A positive balance of 300 leaves 5000 and never
                    // raises it.
                    decimal limiteDisponivel = limite - (saldo < 0 ? -saldo : 0);

                    var faturasResumo = new List<FaturaResumoDTO>();
                    decimal faturaAtual = 0;

                    foreach (var faturaId in faturaIds)
                    {
                        // Each invoice is loaded one by one with its transactions; a null
                        // projection is skipped.
                        var fatura = await CartaoFaturaProjectionService.ObterFaturaComTransacoesAsync(
                            _context,
                            contaIdsCartao,
                            faturaId);

                        if (fatura == null) continue;

                        // Day 1 of the reference month, used only for the pt-BR month-name label.
                        var meRef = new DateTime(fatura.AnoReferencia, fatura.MesReferencia, 1);

                        // When the invoice has no stored due date, the card's due day is clamped
                        // to the month length. Example: due day 31 in a 28-day February gives day
                        // 28.
                        faturasResumo.Add(new FaturaResumoDTO
                        {
                            Id = fatura.Id,
                            Mes = fatura.MesReferencia,
                            Ano = fatura.AnoReferencia,
                            MesNome = meRef.ToString("MMMM/yyyy",
                                new System.Globalization.CultureInfo("pt-BR")),
                            Valor = fatura.ValorTotal,
                            Status = fatura.Status,
                            Vencimento = fatura.DataVencimento ?? new DateTime(
                                fatura.AnoReferencia,
                                fatura.MesReferencia,
                                Math.Min(diaVencimento, DateTime.DaysInMonth(
                                    fatura.AnoReferencia,
                                    fatura.MesReferencia)))
                        });

                        // FaturaAtual stays 0 unless an unpaid invoice matches the requested month
                        // and year, since paid ones were filtered out above.
                        if (fatura.MesReferencia == m && fatura.AnoReferencia == a)
                            faturaAtual = fatura.ValorTotal;
                    }

                    // Final shows the last four characters of NumeroConta, or "0000" when it is
                    // absent or shorter. Usado equals the consumed part of the limit, i.e. the
                    // magnitude of a negative balance.
                    cartoesResult.Add(new CartaoResumoDTO
                    {
                        Id = info.Conta.Id,
                        Nome = info.Conta.Nome,
                        BancoNome = info.Conta.BancoNome,
                        CorHex = info.Conta.CorHex ?? "#7C3AED",
                        Final = info.Conta.NumeroConta != null && info.Conta.NumeroConta.Length >= 4
                            ? info.Conta.NumeroConta.Substring(info.Conta.NumeroConta.Length - 4)
                            : "0000",
                        Limite = limite,
                        LimiteDisponivel = limiteDisponivel,
                        DiaFechamento = info.DiaFechamento,
                        DiaVencimento = diaVencimento,
                        Faturas = faturasResumo,
                        MesReferencia = m,
                        AnoReferencia = a,
                        FaturaAtual = faturaAtual,
                        ValorFatura = faturaAtual,
                        LimiteTotal = limite,
                        Usado = limite - limiteDisponivel,
                        Disponivel = limiteDisponivel,
                        DataFechamento = info.DateStr,
                        DataVencimento = info.VencimentoStr,
                        IsCompartilhado = contaIdsCartao.Count > 1
                            || info.Conta.UsuarioId != userId.Value
                            || idsMembro.Contains(info.Conta.Id)
                    });
                }

                // The list is returned as the cached value, so later hits reuse these labels built
                // from the clock at build time.
                return cartoesResult;
            }, allowBackgroundRefresh: true);

            // Whatever the cache hands back is returned as 200, including an empty list when the
            // caller has no eligible cards.
            return Ok(result);
        }
    }
}
