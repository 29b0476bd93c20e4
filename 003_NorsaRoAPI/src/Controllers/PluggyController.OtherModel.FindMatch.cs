/*
 * Matches a bank transaction, given by its date, amount and description, against the current
 * user's recorded contribution entries on one account. The action reads the user id from the "uid"
 * claim and passes everything to SearchTransactionMatches. That method loads candidate entries
 * from the database, then looks for the smallest group of them whose credits add up to the amount
 * within one unit. The resulting list holds at most one match, and the action returns it both as
 * the match and as the alternatives.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using System.Security.Claims;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    [HttpGet("find-match")]
    public async Task<ActionResult<object>> FindMatch([FromQuery] DateTime date, [FromQuery] decimal amount, [FromQuery] string description, [FromQuery] short contaId)
    {
        var usuarioId = Convert.ToInt16(User.FindFirst("uid")?.Value);
        var matches = await SearchTransactionMatches(usuarioId, date, amount, description, contaId);
        // Responds with match set to the first entry of the list, or null when nothing fits, and
        // alternatives holding the whole list.
        return Ok(new
        {
            match = matches.FirstOrDefault(),
            alternatives = matches
        });
    }

    /// <summary>
    /// Returns an empty list when no candidate or no combination fits; otherwise it returns one DTO
    /// that echoes the incoming date, amount and description and lists the grouped entries.
    /// </summary>
    private async Task<List<PluggyMatchDTO>> SearchTransactionMatches(short usuarioId, DateTime date, decimal amount, string description, short contaId)
    {
        var inicio = date.AddDays(-5);
        var fim = date.AddDays(5);

        // Only top-level, active contribution entries on the given account, with an execution date
        // within five days either side of the given date, are loaded; AsNoTracking is used because
        // nothing is saved.
        var candidatos = await _dbContext.Set<Movimentacao>()
            .Where(m =>
                m.UsuarioId == usuarioId &&
                m.ContaOrigemId == contaId &&
                m.TipoMovimentacaoId == (short)TipoMovimentacao.Aporte &&
                m.OperacaoActive &&
                m.Parent == null &&
                m.DataExecucao != null &&
                m.DataExecucao >= inicio &&
                m.DataExecucao <= fim)
            .Include(m => m.TipoMovimentacao)
            .AsNoTracking()
            .ToListAsync();

        if (candidatos.Count == 0)
            return new List<PluggyMatchDTO>();

        var transacoesCompativeis = new List<PluggyMatchDTO>();

        // The search runs on a thread-pool thread; with n candidates there are up to 2^n - 1
        // combinations to try.
        await Task.Run(() =>
        {
            var janelaMin = date.AddDays(-10);
            var janelaMax = date.AddDays(10);

            // 1) Tenta encontrar uma combinação de TAMANHO MÍNIMO que some aproximadamente
            //    o valor alvo, dentro da janela de datas. Prioriza o menor N.
            List<Movimentacao> melhorCombo = null;
            // Sizes are tried from 1 upward, and the first fitting combination ends both loops, so
            // a smaller group always wins. Example: amount 300 with credits 100, 200 and 150: no
            // single entry is within 1, so the pair 100 + 200 = 300 is taken.
            for (int k = 1; k <= candidatos.Count; k++)
            {
                foreach (var combo in GetCombinations(candidatos, k))
                {
                    var dentroDaJanela = combo.All(m =>
                        m.DataExecucao != null &&
                        (m.TipoMovimentacao.Descricao == "Aporte" && Convert.ToDateTime(m.DataExecucao) >= janelaMin &&
                         Convert.ToDateTime(m.DataExecucao) <= janelaMax));

                    if (!dentroDaJanela)
                        continue;

                    var soma = combo.Sum(m => Convert.ToDecimal(m.Totalcredito));
                    // The tolerance is inclusive: a sum of 299 or 301 still fits a target of 300.
                    if (Math.Abs(soma - amount) <= 1)
                    {
                        melhorCombo = combo;
                        break;
                    }
                }

                if (melhorCombo != null)
                    break;
            }

            if (melhorCombo != null)
            {
                // Score is fixed at 0, and the header date is the request date formatted as
                // yyyy-MM-dd rather than a candidate's date.
                transacoesCompativeis.Add(new PluggyMatchDTO
                {
                    MovimentacaoImportacaoId = null,
                    DataExecucao = date.Date.ToString("yyyy-MM-dd"),
                    Totalcredito = amount,
                    Historico = description,
                    Parceiro = "Pluggy",
                    Score = 0,
                    QuantidadeItens = melhorCombo.Count,
                    Combinacao = melhorCombo.Select(m => new PluggyTransacaoCombinacaoDTO
                    {
                        MovimentacaoId = m.MovimentacaoId,
                        DataExecucao = m.DataExecucao.ToString(),
                        Totalcredito = m.Totalcredito,
                        Historico = m.Historico,
                        Parceiro = m.Parceiro,
                    }).ToList()
                });
                return;
            }
        });

        return transacoesCompativeis;
    }
}
