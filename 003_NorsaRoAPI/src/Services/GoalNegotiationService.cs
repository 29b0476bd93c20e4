/*
 * Builds a savings plan for a goal and stores it once it is accepted. NegotiateAsync turns the
 * target and date into a monthly contribution and compares it with the average surplus from
 * FinancasDoUsuario. It covers any shortfall with cuts from the largest spending categories and
 * suggests accounts. ApplyAsync checks the accounts, saves the goal, links a monthly transfer
 * template and lowers the current budget for each accepted cut.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services;

/// <summary>
/// Negocia uma meta: quanto guardar por mês até a data, quanto sobra hoje (resultado mensal
/// médio) e, se faltar, quais categorias cortar (até <see cref="CorteMaximo"/> do gasto médio de
/// cada uma, das maiores para as menores). Aplicar cria a meta com o aporte mensal e o template
/// de transferência ligado a ela.
/// </summary>
public class GoalNegotiationService : IGoalNegotiationService
{
    private const decimal CorteMaximo = 0.20m;
    private const int PrazoPadraoMeses = 12;

    private readonly AlvaVanContext _context;

    public GoalNegotiationService(AlvaVanContext context)
    {
        _context = context;
    }

    public async Task<GoalNegotiationResultDTO> NegotiateAsync(short usuarioId, GoalParseDTO meta)
    {
        var hoje = DateTimeHelper.Now.Date;
        // A missing date, or one that is not in the future, falls back to 12 months from today.
        var dataMeta = meta.DataMeta is { } d && d > hoje ? d.Date : hoje.AddMonths(PrazoPadraoMeses);
        // Months are counted by calendar month, ignoring days, with a minimum of 1. From 20 Jan to
        // 5 Mar is 2 months, and a date later this month gives 1.
        var meses = Math.Max(1, (dataMeta.Year - hoje.Year) * 12 + dataMeta.Month - hoje.Month);
        // A missing target becomes 0, and a negative one is made positive.
        var alvo = Math.Abs(meta.ValorAlvo ?? 0);

        var aporte = Math.Round(alvo / meses, 2);
        // A negative average result counts as no surplus.
        var sobra = Math.Round(Math.Max(0, await FinancasDoUsuario.ResultadoMensalMedioAsync(_context, usuarioId)), 2);
        // A target of 1200 over 6 months needs 200 a month; with 150 of surplus, the gap is 50.
        var gap = Math.Max(0, aporte - sobra);

        var resultado = new GoalNegotiationResultDTO
        {
            IsGoalQuestion = true,
            Nome = string.IsNullOrWhiteSpace(meta.Nome) ? "Minha meta" : meta.Nome.Trim(),
            ValorAlvo = alvo,
            ValorAtual = 0,
            DataMeta = dataMeta,
            MesesRestantes = meses,
            AporteMensalNecessario = aporte,
            SobraMensalDisponivel = sobra,
            Gap = gap,
            MetaViavelSemCortes = gap == 0,
        };

        var falta = gap;
        foreach (var (categoriaId, nome, media) in await FinancasDoUsuario.GastoPorCategoriaAsync(_context, usuarioId))
        {
            if (falta <= 0) break;
            // Each cut is 20% of the category average, capped at what is still missing. With a gap
            // of 50 and averages of 300 and 100, the first cut is 50 and the loop then stops.
            var corte = Math.Min(Math.Round(media * CorteMaximo, 2), falta);
            if (corte <= 0) continue;
            resultado.Cortes.Add(new CutSuggestionDTO { CategoriaId = categoriaId, CategoriaNome = nome, GastoMedioMensal = media, CorteSugerido = corte, Aceito = true });
            falta -= corte;
        }
        resultado.TotalCortesSugeridos = resultado.Cortes.Sum(c => c.CorteSugerido);

        var contas = await FinancasDoUsuario.ContasAsync(_context, usuarioId);
        resultado.ContasOrigem = contas.Where(c => c.Tipo is not "R" and not "I")
            .OrderByDescending(c => c.Saldo).Select(c => new ContaOpcaoDTO { ContaId = c.ContaId, Nome = c.Nome, Saldo = c.Saldo }).ToList();
        resultado.ContasDestino = contas.Where(c => c.Tipo == "I")
            .OrderByDescending(c => c.Saldo).Select(c => new ContaOpcaoDTO { ContaId = c.ContaId, Nome = c.Nome, Saldo = c.Saldo }).ToList();
        resultado.ContaOrigemSugerida = resultado.ContasOrigem.FirstOrDefault()?.ContaId;
        resultado.ContaDestinoSugerida = resultado.ContasDestino.FirstOrDefault()?.ContaId;
        resultado.PrecisaContaInvestimento = resultado.ContasDestino.Count == 0;
        return resultado;
    }

    public async Task<NegotiateGoalApplyResultDTO> ApplyAsync(short usuarioId, NegotiateGoalApplyDTO apply)
    {
        // Both ids must be non-deleted accounts of this user. The check looks at each id
        // separately.
        var contas = await _context.Conta.AsNoTracking()
            .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted && (c.ContaId == apply.ContaOrigemId || c.ContaId == apply.ContaDestinoId))
            .Select(c => c.ContaId).ToListAsync();
        if (!contas.Contains(apply.ContaOrigemId) || !contas.Contains(apply.ContaDestinoId))
            throw new InvalidOperationException("Conta de origem ou de destino não encontrada.");

        var hoje = DateTimeHelper.Now;
        var meta = new Meta
        {
            UsuarioId = usuarioId,
            MetaNome = string.IsNullOrWhiteSpace(apply.Nome) ? "Minha meta" : apply.Nome.Trim(),
            MetaValorAlvo = apply.ValorAlvo,
            MetaValorAtual = 0,
            MetaDataInicio = hoje,
            MetaDataMeta = apply.DataMeta,
            MetaStatus = true,
            MetaContaOrigemId = apply.ContaOrigemId,
            MetaContaDestinoId = apply.ContaDestinoId,
            MetaValorMensal = apply.AporteMensal,
            SyncId = Guid.NewGuid(),
            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        _context.Metas.Add(meta);
        await _context.SaveChangesAsync();

        var templateCriado = false;
        // No template is created when there is no monthly amount or when source and destination
        // are the same account.
        if (apply.AporteMensal > 0 && apply.ContaOrigemId != apply.ContaDestinoId)
        {
            await MetaTransferTemplateHelper.CreateOrUpdateLinkedTransferTemplate(_context, usuarioId, meta.MetaId, meta.MetaNome,
                apply.ContaOrigemId, apply.ContaDestinoId, apply.AporteMensal, hoje, apply.DataMeta);
            templateCriado = true;
        }

        // Cortes aceitos baixam o valor da categoria no planejamento em vigor.
        var ajustados = 0;
        foreach (var corte in apply.Cortes.Where(c => c.Aceito && c.CorteSugerido > 0))
        {
            // Matches rows of this category that already have a value, in any non-deleted plan
            // whose date range contains the current moment.
            var envelopes = await _context.PlanejamentoCategoria
                .Where(pc => pc.UsuarioId == usuarioId && pc.CategoriaId == corte.CategoriaId && !pc.IsDeleted
                          && pc.PlanejamentoCategoriaValor != null && !pc.Planejamento.IsDeleted
                          && pc.Planejamento.PlanejamentoDataini <= hoje && pc.Planejamento.PlanejamentoDataFim >= hoje)
                .ToListAsync();
            foreach (var e in envelopes)
            {
                // The value is lowered by the cut and floored at 0, so 80 with a cut of 100
                // becomes 0. Every matching row counts toward EnvelopesAjustados.
                e.PlanejamentoCategoriaValor = Math.Max(0, e.PlanejamentoCategoriaValor!.Value - corte.CorteSugerido);
                e.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                ajustados++;
            }
        }
        // Budget changes go in a second save, after the goal and template step have already run.
        await _context.SaveChangesAsync();

        return new NegotiateGoalApplyResultDTO
        {
            MetaId = meta.MetaId,
            TemplateCriado = templateCriado,
            EnvelopesAjustados = ajustados,
            Mensagem = $"Meta \"{meta.MetaNome}\" criada com aporte de {apply.AporteMensal:C} por mês.",
        };
    }
}
