/*
 * Serves the home dashboard. GetSummary builds one summary for the chosen month from accounts,
 * entries, fixed-expense projections, goals, plans, shared accounts and card bills, and attaches
 * the onboarding state last. OnboardingAsync works out the getting-started checklist from whether
 * accounts, entries, imports and checked balances exist. The dismiss and restore endpoints set or
 * clear the dismissal date that the checklist reads. The Preferences endpoints store and return
 * the widget layout as raw JSON text on the user row. Only positions C and M count as realized,
 * and fixed-expense templates stay out of every real total.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Painel inicial: resumo do mês (saldos, receitas/despesas realizadas e previstas, faturas,
/// metas, planejamentos, investimentos), o guia de primeiros passos e o layout dos widgets.
/// </summary>
[Route("api/[controller]")]
[ApiController]
[Authorize]
public class DashboardController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly ISharedAccountResolver _sharedResolver;
    private readonly IInvestmentYieldCalculator _yieldCalculator;

    public DashboardController(AlvaVanContext context, ISharedAccountResolver sharedResolver, IInvestmentYieldCalculator yieldCalculator)
    {
        _context = context;
        _sharedResolver = sharedResolver;
        _yieldCalculator = yieldCalculator;
    }

    /// <summary>
    /// Returns 0 when the claim is missing or is not a short. GetSummary turns 0 into a 401, while
    /// the onboarding and preferences actions run their queries with 0 as it stands.
    /// </summary>
    private short GetUsuarioId()
    {
        var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        return short.TryParse(claim?.Value, out short userId) ? userId : (short)0;
    }

    /// <summary>
    /// Any other position, null included, counts as pending.
    /// </summary>
    private static bool Realizada(Movimentacao m) => m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M";

    /// <summary>Transferências, pagamentos de fatura e lançamentos de controle não são receita nem despesa.</summary>
    private static bool EhTransferencia(Movimentacao m) =>
        m.MovimentacaoTrfContaOrigemId != 0 || m.MovimentacaoTag == "TRANSFERENCIA" || m.MovimentacaoPagtoCart == 1 || m.MovimentacaoControle;

    /// <summary>Contas que compõem o saldo disponível: fora cartão (R), investimento (I) e empréstimo (E).</summary>
    private static bool EhContaDeSaldo(string? tipo) => tipo?.Trim() is not ("R" or "I" or "E");

    /// <summary>Saldo calculado da conta até a data: inicial + lançamentos realizados (sem templates de despesa fixa).</summary>
    private async Task<decimal> SaldoAteAsync(short owner, Conta c, DateTime ate) =>
        c.ContaSaldoInicial + (await _context.Movimentacaos
            .Where(m => m.UsuarioId == owner && m.ContaId == c.ContaId && !m.IsDeleted && !m.MovimentacaoDespfixa
                && m.MovimentacaoData <= ate && (m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M"))
            .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0m);

    /// <summary>Saldo atual como em api/Contas: o do banco quando sincronizado, senão o calculado até hoje.</summary>
    private async Task<decimal> SaldoAtualAsync(short owner, Conta c) =>
        c.ContaPluggySts >= 1 && c.ContaSaldoAtual.HasValue ? c.ContaSaldoAtual.Value : await SaldoAteAsync(owner, c, DateTimeHelper.Today);

    /// <summary>
    /// Account and category names prefer the loaded navigation over the stored text columns, so
    /// callers need Include on Conta and Categoria to show current names. A null position becomes
    /// "A", and MovimentacaoStatus mirrors Realizada.
    /// </summary>
    private static MovimentacaoResponseDTO ParaDto(Movimentacao m) => new()
    {
        MovimentacaoId = m.MovimentacaoId,
        UsuarioId = m.UsuarioId,
        MovimentacaoData = m.MovimentacaoData,
        MovimentacaoDesc = m.MovimentacaoDesc?.Trim() ?? "",
        MovimentacaoValor = m.MovimentacaoValor,
        MovimentacaoObs = m.MovimentacaoObs,
        MovimentacaoPosicao = m.MovimentacaoPosicao ?? "A",
        MovimentacaoStatus = Realizada(m),
        MovimentacaoTag = m.MovimentacaoTag,
        MovimentacaoDespfixa = m.MovimentacaoDespfixa,
        MovimentacaoParcTot = m.MovimentacaoParcTot,
        MovimentacaoParcatual = m.MovimentacaoParcatual,
        MovimentacaoOrigemId = m.MovimentacaoOrigemId,
        IsFixedExpenseInstance = m.MovimentacaoOrigemTemplateId != null,
        FixedExpenseTemplateId = m.MovimentacaoOrigemTemplateId,
        MovimentacaoFaturaMesano = m.MovimentacaoFaturaMesano,
        MovimentacaoConta = m.Conta?.ContaDes?.Trim() ?? m.MovimentacaoConta,
        MovimentacaoCategoria = m.Categoria?.CategoriaDes?.Trim() ?? m.MovimentacaoCategoria,
        MovimentacaoSubcategoria = m.MovimentacaoSubcategoria,
        ContaId = m.ContaId,
        Conta = m.Conta == null ? null : new ContaResponseDTO { ContaId = m.Conta.ContaId, ContaDes = m.Conta.ContaDes?.Trim(), ContaTipo = m.Conta.ContaTipo?.Trim() },
        CategoriaId = m.CategoriaId,
        Categoria = m.Categoria == null ? null : new CategoriaResponseDTO { CategoriaId = m.Categoria.CategoriaId, CategoriaDes = m.Categoria.CategoriaDes?.Trim(), CategoriaTipo = m.Categoria.CategoriaTipo },
    };

    // GET: api/Dashboard/Summary?ano=&mes=
    [HttpGet("Summary")]
    public async Task<ActionResult<DashboardSummaryDTO>> GetSummary([FromQuery] int? ano, [FromQuery] int? mes)
    {
        var me = GetUsuarioId();
        // The claim is checked first, and then the user row must exist as well; either failure
        // gives 401.
        if (me == 0) return Unauthorized();
        var usuario = await _context.Usuarios.AsNoTracking().FirstOrDefaultAsync(u => u.UsuarioId == me);
        if (usuario == null) return Unauthorized();

        var hoje = DateTimeHelper.Today;
        // The requested month is used only when ano is given and mes is in 1..12. Anything else,
        // such as mes=13 or a missing ano, falls back to the current month.
        var ini = ano.HasValue && mes is >= 1 and <= 12 ? new DateTime(ano.Value, mes.Value, 1) : new DateTime(hoje.Year, hoje.Month, 1);
        // fim is the last tick of the month, so the <= fim filters take in every time of day on
        // the month's last day.
        var fim = ini.AddMonths(1).AddTicks(-1);
        var inicioMesAtual = new DateTime(hoje.Year, hoje.Month, 1);
        var dto = new DashboardSummaryDTO
        {
            Ano = ini.Year,
            Mes = ini.Month,
            IsCurrentMonth = ini == inicioMesAtual,
            IsFutureMonth = ini > inicioMesAtual,
            IsFirstAccess = usuario.UsuarioPrimeiroAcesso ?? false,
        };

        var contas = await _context.Conta.AsNoTracking().Where(c => c.UsuarioId == me && !c.IsDeleted).ToListAsync();
        var contasSaldo = contas.Where(c => EhContaDeSaldo(c.ContaTipo)).ToList();
        var investimentos = contas.Where(c => c.ContaTipo?.Trim() == "I").ToList();

        // ── Saldos ──
        foreach (var c in contasSaldo) dto.SaldoAtual += await SaldoAtualAsync(me, c);
        // Investment balances are always calculated up to today, never taken from a bank sync.
        // Yield runs up to the earlier of month end and today. A future month therefore gets no
        // yield, because today is not after its start. Missing product fields default to CDB, CDI
        // and 100%.
        foreach (var c in investimentos)
        {
            var saldo = await SaldoAteAsync(me, c, hoje);
            dto.PatrimonioInvestido += saldo;
            var ateRend = fim < hoje ? fim : hoje;
            if (saldo > 0 && ateRend > ini)
                dto.RendimentoMes += (await _yieldCalculator.CalculateYieldAsync(ini, ateRend, saldo,
                    c.InvestimentoProduto ?? "CDB", c.InvestimentoIndexador ?? "CDI", c.InvestimentoTaxaPct ?? 100m, c.InvestimentoTaxaPre)).NetYield;
        }

        // ── Lançamentos de seis meses até o mês visto (os do mês entram nos totais) ──
        var ini6 = ini.AddMonths(-5);
        // One query covers the viewed month and the five months before it (ini6). It feeds both
        // the month totals and the six-month chart. The includes are there for ParaDto and the
        // card check.
        var movs = await _context.Movimentacaos.AsNoTracking().Include(m => m.Conta).Include(m => m.Categoria)
            .Where(m => m.UsuarioId == me && !m.IsDeleted && !m.MovimentacaoDespfixa && m.MovimentacaoData >= ini6 && m.MovimentacaoData <= fim)
            .ToListAsync();
        // Transfers, bill payments and control entries are dropped here, so none of the month
        // figures built from doMes count them.
        var doMes = movs.Where(m => m.MovimentacaoData >= ini && !EhTransferencia(m)).ToList();
        bool EhCartao(Movimentacao m) => FaturaRules.EhCartaoCredito(m.Conta);

        // Compras no cartão contam como gasto realizado; a fatura aparece em FaturasAbertas.
        var realizados = doMes.Where(m => Realizada(m) || EhCartao(m)).ToList();
        // Card purchases go to realized whatever their position. Only non-card entries that are
        // not yet realized are pending.
        var pendentes = doMes.Where(m => !Realizada(m) && !EhCartao(m)).Select(ParaDto).ToList();

        // Despesas fixas do mês ainda não lançadas (templates das contas de saldo).
        var projecao = new FixedExpenseProjectionService(_context);
        // Only balance accounts are projected here; card templates enter through the bill amount
        // further down. Each projection becomes a virtual pending entry with DespFixa cleared and
        // the template id set, and the account name is taken from the loaded account. Positive
        // templates land in the expected income, while only negative ones add to
        // DespesasFixasProjetadas.
        foreach (var c in contasSaldo)
            foreach (var p in await projecao.GetTemplatesForFaturaPeriodAsync(me, c.ContaId, ini, fim))
            {
                var v = ParaDto(p.Template);
                v.MovimentacaoData = p.Data;
                v.MovimentacaoDespfixa = false;
                v.IsVirtual = true;
                v.IsFixedExpenseInstance = true;
                v.FixedExpenseTemplateId = p.Template.MovimentacaoId;
                v.MovimentacaoConta = c.ContaDes?.Trim();
                pendentes.Add(v);
                if (p.ValorDefault < 0) dto.DespesasFixasProjetadas += -p.ValorDefault;
            }

        // Totals are split by sign, and expenses are stored as positive amounts. For example,
        // realized entries of +500, -120 and -30 give 500 in income and 150 in expenses.
        dto.ReceitasRealizadas = realizados.Where(m => m.MovimentacaoValor > 0).Sum(m => m.MovimentacaoValor);
        dto.DespesasRealizadas = -realizados.Where(m => m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor);
        dto.ReceitasPrevistas = pendentes.Where(m => m.MovimentacaoValor > 0).Sum(m => m.MovimentacaoValor);
        dto.DespesasPrevistas = -pendentes.Where(m => m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor);
        dto.ReceitasMes = dto.ReceitasRealizadas + dto.ReceitasPrevistas;
        dto.DespesasMes = dto.DespesasRealizadas + dto.DespesasPrevistas;
        // Upcoming bills mix real pending entries with virtual fixed expenses, ordered by date.
        dto.ProximasContas = pendentes.OrderBy(m => m.MovimentacaoData).ToList();

        // Aportes: entradas nas contas de investimento no mês (vindas de transferência ou não).
        dto.InvestidoMes = movs.Where(m => m.MovimentacaoData >= ini && m.Conta?.ContaTipo?.Trim() == "I" && m.MovimentacaoValor > 0 && !m.MovimentacaoControle)
            .Sum(m => m.MovimentacaoValor);
        // Investment contributions are taken out of what is left over. For example, 5000 income,
        // 3200 expenses and 800 invested leave 1000.
        dto.DisponivelReal = dto.ReceitasMes - dto.DespesasMes - dto.InvestidoMes;

        var ptBr = new CultureInfo("pt-BR");
        // The loop runs six times, from ini6 through ini inclusive, with pt-BR "MMM/yy" labels.
        // Value is income and Value2 is expenses as a positive amount, and both include pending
        // entries.
        for (var mesFluxo = ini6; mesFluxo <= ini; mesFluxo = mesFluxo.AddMonths(1))
        {
            var doMesFluxo = movs.Where(m => m.MovimentacaoData.Year == mesFluxo.Year && m.MovimentacaoData.Month == mesFluxo.Month && !EhTransferencia(m)).ToList();
            dto.FluxoCaixaSixMonths.Add(new ChartDataPoint
            {
                Label = mesFluxo.ToString("MMM/yy", ptBr),
                Value = doMesFluxo.Where(m => m.MovimentacaoValor > 0).Sum(m => m.MovimentacaoValor),
                Value2 = -doMesFluxo.Where(m => m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor),
            });
        }
        // Uses the month's entries, both pending and card. Names are trimmed, so variants that
        // differ only by whitespace merge, and an entry with no name falls under "Sem categoria".
        dto.DespesasPorCategoriaTop5 = doMes.Where(m => m.MovimentacaoValor < 0)
            .GroupBy(m => m.Categoria?.CategoriaDes?.Trim() ?? m.MovimentacaoCategoria?.Trim() ?? "Sem categoria")
            .Select(g => new ChartDataPoint { Label = g.Key, Value = -g.Sum(m => m.MovimentacaoValor) })
            .OrderByDescending(p => p.Value).Take(5).ToList();

        // This is a separate query that is not limited to the viewed month. It takes the five
        // newest real entries up to today, with ties broken by the higher id.
        dto.UltimasTransacoes = (await _context.Movimentacaos.AsNoTracking().Include(m => m.Conta).Include(m => m.Categoria)
                .Where(m => m.UsuarioId == me && !m.IsDeleted && !m.MovimentacaoDespfixa && m.MovimentacaoData <= hoje)
                .OrderByDescending(m => m.MovimentacaoData).ThenByDescending(m => m.MovimentacaoId).Take(5).ToListAsync())
            .Select(ParaDto).ToList();

        // ── Pendências de meses anteriores ao visto ──
        var arrastados = await _context.Movimentacaos.AsNoTracking().Include(m => m.Conta).Include(m => m.Categoria)
            .Where(m => m.UsuarioId == me && !m.IsDeleted && !m.MovimentacaoDespfixa && m.MovimentacaoData < ini
                && m.MovimentacaoPosicao != "C" && m.MovimentacaoPosicao != "M" && m.MovimentacaoTrfContaOrigemId == 0
                && m.MovimentacaoPagtoCart != 1 && !m.MovimentacaoControle && (m.Conta == null || m.Conta.ContaTipo != "R"))
            .OrderBy(m => m.MovimentacaoData).ToListAsync();
        // The query already left out card accounts (type R) and the other transfer markers. This
        // in-memory pass also drops entries tagged TRANSFERENCIA.
        arrastados = arrastados.Where(m => !EhTransferencia(m)).ToList();
        // The count and the totals cover every carried-over entry, but only the ten oldest are
        // listed.
        dto.ArrastadoQtd = arrastados.Count;
        dto.ArrastadoDespesas = -arrastados.Where(m => m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor);
        dto.ArrastadoReceitas = arrastados.Where(m => m.MovimentacaoValor > 0).Sum(m => m.MovimentacaoValor);
        dto.ArrastadoItens = arrastados.Take(10).Select(ParaDto).ToList();

        // ── Saldo de referência fora do mês corrente: realizado até o fim do mês passado visto,
        // ou o atual mais o que está previsto até o início do mês futuro visto ──
        if (!dto.IsCurrentMonth)
        {
            // A past month uses the calculated balances at its month end. A future month uses
            // today's calculated balances. Synced bank balances are not used here.
            foreach (var c in contasSaldo) dto.SaldoInicioPeriodo += await SaldoAteAsync(me, c, fim < hoje ? fim : hoje);
            if (dto.IsFutureMonth)
            {
                // For a future month, pending entries dated before that month on balance-type
                // accounts, overdue ones included, are added as if they will be settled.
                dto.SaldoInicioPeriodo += await _context.Movimentacaos
                    .Where(m => m.UsuarioId == me && !m.IsDeleted && !m.MovimentacaoDespfixa && m.MovimentacaoData < ini
                        && m.MovimentacaoPosicao != "C" && m.MovimentacaoPosicao != "M"
                        && m.ContaId != null && m.Conta.ContaTipo != "R" && m.Conta.ContaTipo != "I" && m.Conta.ContaTipo != "E")
                    .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0m;
                // Templates are projected from the start of the current month up to the tick
                // before the viewed month. Viewing two months ahead, for example, adds this
                // month's and next month's fixed expenses.
                foreach (var c in contasSaldo)
                    dto.SaldoInicioPeriodo += (await projecao.GetTemplatesForFaturaPeriodAsync(me, c.ContaId, inicioMesAtual, ini.AddTicks(-1))).Sum(p => p.ValorDefault);
            }
        }

        // Navegação até o último mês com lançamento; com despesa fixa ativa, até 12 meses à frente.
        var ultimaData = await _context.Movimentacaos.Where(m => m.UsuarioId == me && !m.IsDeleted && !m.MovimentacaoDespfixa)
            .MaxAsync(m => (DateTime?)m.MovimentacaoData);
        // The limit is the latest real entry date when it lies in the future, otherwise today.
        // When there are no entries, MaxAsync over the nullable returns null and the limit is
        // today.
        var horizonte = ultimaData.HasValue && ultimaData.Value > hoje ? ultimaData.Value : hoje;
        // Any active fixed-expense template stretches navigation to at least twelve months ahead.
        if (await _context.Movimentacaos.AnyAsync(m => m.UsuarioId == me && !m.IsDeleted && m.MovimentacaoDespfixa) && horizonte < hoje.AddMonths(12))
            horizonte = hoje.AddMonths(12);
        // Encoded as a six-digit year-month value: month 7 of year Y becomes Y*100+7.
        dto.HorizonteMaxMesAno = horizonte.Year * 100 + horizonte.Month;

        // ── Metas ──
        var metas = await _context.Metas.AsNoTracking()
            .Where(m => m.UsuarioId == me && !m.IsDeleted && m.MetaStatus && !m.MetaConcluida)
            .OrderBy(m => m.MetaDataMeta).ToListAsync();
        // Goals come ordered by target date. Their totals add up the stored current values, not
        // entries.
        dto.TotalMetasAtivas = metas.Count;
        dto.MetasValorAlvo = metas.Sum(m => m.MetaValorAlvo);
        dto.MetasValorAtual = metas.Sum(m => m.MetaValorAtual);
        // The percentage is rounded to one decimal: 250 of 1000 gives 25.0. A target of 0 or less
        // gives 0.
        dto.Metas = metas.Select(m => new DashboardMetaItemDTO
        {
            MetaId = m.MetaId,
            Nome = m.MetaNome?.Trim() ?? "",
            ValorAlvo = m.MetaValorAlvo,
            ValorAtual = m.MetaValorAtual,
            Percentual = m.MetaValorAlvo > 0 ? Math.Round(m.MetaValorAtual / m.MetaValorAlvo * 100, 1) : 0,
        }).ToList();

        // ── Planejamentos vigentes no mês: orçamento das categorias e despesas delas no mês ──
        var planos = await _context.Planejamentos.AsNoTracking()
            .Include(p => p.PlanejamentoCategoria.Where(c => !c.IsDeleted))
            .Where(p => p.UsuarioId == me && !p.IsDeleted && p.PlanejamentoDataini <= fim && p.PlanejamentoDataFim >= ini)
            .ToListAsync();
        // The plans loaded are those that overlap the month: start <= fim and end >= ini.
        foreach (var p in planos)
        {
            var catIds = p.PlanejamentoCategoria.Select(c => (short?)c.CategoriaId).ToHashSet();
            var orcamento = p.PlanejamentoCategoria.Sum(c => c.PlanejamentoCategoriaValor ?? 0);
            // Spending is measured over the viewed month's entries, card and pending included, and
            // not over the plan's own date range. For example, a budget of 600 with 450 spent
            // gives 75.0.
            var gasto = -doMes.Where(m => m.MovimentacaoValor < 0 && catIds.Contains(m.CategoriaId)).Sum(m => m.MovimentacaoValor);
            dto.PlanningItems.Add(new DashboardPlanItemDTO
            {
                PlanejamentoId = p.PlanejamentoId,
                Descricao = p.PlanejamentoDesc?.Trim() ?? "",
                Periodo = $"{p.PlanejamentoDataini:dd/MM/yyyy} - {p.PlanejamentoDataFim:dd/MM/yyyy}",
                Orcamento = orcamento,
                Gasto = gasto,
                Percentual = orcamento > 0 ? Math.Round(gasto / orcamento * 100, 1) : 0,
            });
        }
        // Totals are taken from the items just built, so every loaded plan is counted.
        dto.PlanningBudget = dto.PlanningItems.Sum(p => p.Orcamento);
        dto.PlanningSpent = dto.PlanningItems.Sum(p => p.Gasto);

        // ── Contas compartilhadas comigo (com os números do dono) ──
        var cartoes = contas.Where(c => FaturaRules.EhCartaoCredito(c)).Select(c => (Conta: c, Owner: me, Partilha: (AccessibleAccount?)null)).ToList();
        // Each shared account is loaded under its owner's id. One that is missing or deleted is
        // skipped. Shared cards only join the bill list, together with their owner.
        foreach (var sa in await _sharedResolver.GetSharedWithMeAsync(me))
        {
            var c = await _context.Conta.AsNoTracking().FirstOrDefaultAsync(x => x.ContaId == sa.ContaId && x.UsuarioId == sa.OwnerUsuarioId && !x.IsDeleted);
            if (c == null) continue;
            if (FaturaRules.EhCartaoCredito(c)) { cartoes.Add((c, sa.OwnerUsuarioId, sa)); continue; }
            var movsConta = await _context.Movimentacaos.AsNoTracking()
                .Where(m => m.UsuarioId == sa.OwnerUsuarioId && m.ContaId == c.ContaId && !m.IsDeleted && !m.MovimentacaoDespfixa
                    && m.MovimentacaoData >= ini && m.MovimentacaoData <= fim)
                .ToListAsync();
            // Figures use the owner's entries for the month, in any position, with transfers
            // removed.
            movsConta = movsConta.Where(m => !EhTransferencia(m)).ToList();
            var resumo = new ContaCompartilhadaResumoDTO
            {
                ContaId = c.ContaId,
                OwnerUsuarioId = sa.OwnerUsuarioId,
                OwnerNome = sa.OwnerNome,
                ContaDes = c.ContaDes?.Trim() ?? "",
                Role = sa.Role.ToString(),
                SaldoAtual = await SaldoAtualAsync(sa.OwnerUsuarioId, c),
                ReceitasMes = movsConta.Where(m => m.MovimentacaoValor > 0).Sum(m => m.MovimentacaoValor),
                DespesasMes = -movsConta.Where(m => m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor),
                IncluirNosTotais = sa.IncluirNosTotais,
            };
            // Every shared non-card account is listed, whether or not it feeds the totals.
            dto.ContasCompartilhadas.Add(resumo);
            // The owner's numbers are added to the user's totals only when the share asks for it
            // and the account is a balance type.
            if (resumo.IncluirNosTotais && EhContaDeSaldo(c.ContaTipo))
            {
                dto.SaldoAtual += resumo.SaldoAtual;
                dto.ReceitasMes += resumo.ReceitasMes;
                dto.DespesasMes += resumo.DespesasMes;
            }
        }

        // ── Faturas do mês visto ainda não pagas ──
        var mesAno = ini.Year * 100 + ini.Month;
        // Own and shared cards are handled alike, with every query keyed on the card owner's id.
        foreach (var (c, owner, partilha) in cartoes)
        {
            // A bill counts as paid when its credit record for that month has status set, or when
            // a positive entry for that bill month matches the bill-payment rule.
            var paga = await _context.ContaCreditos.AnyAsync(x => x.CcusuarioId == owner && x.CccontaId == c.ContaId && x.Ccmesano == mesAno && x.Ccstatus)
                || await _context.Movimentacaos.Where(m => m.UsuarioId == owner && !m.IsDeleted && m.ContaId == c.ContaId
                        && m.MovimentacaoValor > 0 && m.MovimentacaoFaturaMesano == mesAno).AnyAsync(FaturaRules.EhPagamentoDeFatura);
            if (paga) continue;
            var fechamento = FaturaRules.NormalizarFechamento(c.ContaFechamentofatura);
            var (dIni, dFim) = FaturaRules.GetPeriodo(mesAno, fechamento);
            // Expenses are negative, so both terms come out positive. Entries summing to -800 plus
            // templates summing to -150 give 800 + 150 = 950.
            var valor = -(await _context.Movimentacaos
                .Where(m => m.UsuarioId == owner && !m.IsDeleted && m.ContaId == c.ContaId)
                .Where(FaturaRules.PertenceAFatura(mesAno, dIni, dFim))
                .Where(FaturaRules.ComporFatura)
                .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0m)
                - (await projecao.GetTemplatesForFaturaPeriodAsync(owner, c.ContaId, dIni, dFim)).Sum(p => p.ValorDefault);
            // A bill that comes out zero, or in credit after refunds, is not listed.
            if (valor <= 0) continue;
            dto.FaturasAbertas.Add(new FaturaCartaoDTO
            {
                CartaoNome = c.ContaDes?.Trim() ?? "",
                MesAno = mesAno.ToString(),
                Valor = valor,
                Vencimento = FaturaRules.CalcularPrevisaoVencimento(mesAno, FaturaRules.NormalizarVencimento(c.ContaVencimentoFatura), fechamento),
                ContaId = c.ContaId,
                IsShared = partilha != null,
                OwnerUsuarioId = owner,
                OwnerNome = partilha?.OwnerNome,
            });
        }

        // Onboarding is attached after the summary, so the guide reflects the data as it stands on
        // this request.
        dto.Onboarding = await OnboardingAsync(usuario);
        return dto;
    }

    /// <summary>
    /// Each flag is one existence query. An import counts when it comes from any of three sources:
    /// OFX, migration or a bank connection.
    /// </summary>
    private async Task<OnboardingStateDTO> OnboardingAsync(Usuario usuario)
    {
        var me = usuario.UsuarioId;
        var estado = new OnboardingStateDTO
        {
            TemConta = await _context.Conta.AnyAsync(c => c.UsuarioId == me && !c.IsDeleted),
            TemLancamento = await _context.Movimentacaos.AnyAsync(m => m.UsuarioId == me && !m.IsDeleted),
            TemImportacao = await _context.OfxImports.AnyAsync(i => i.UsuarioId == me)
                || await _context.MigracaoImportacoes.AnyAsync(i => i.UsuarioId == me)
                || await _context.PluggyConnections.AnyAsync(p => p.UsuarioId == me),
            TemSaldoConferido = await _context.Conta.AnyAsync(c => c.UsuarioId == me && !c.IsDeleted && c.ContaSaldoAlvoData != null),
        };
        // The guide shows while it has not been dismissed and fewer than three steps are complete,
        // as the DTO counts them.
        estado.Visivel = usuario.UsuarioOnboardingDispensadoEm == null && estado.PassosConcluidos < 3;
        return estado;
    }

    // POST: api/Dashboard/onboarding/dismiss
    [HttpPost("onboarding/dismiss")]
    public async Task<IActionResult> DismissOnboarding()
    {
        var usuario = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioId == GetUsuarioId());
        if (usuario == null) return Unauthorized();
        // Dismissing again overwrites the stored date with the current time.
        usuario.UsuarioOnboardingDispensadoEm = DateTimeHelper.Now;
        await _context.SaveChangesAsync();
        return Ok(new { dismissed = true });
    }

    // POST: api/Dashboard/onboarding/restore
    [HttpPost("onboarding/restore")]
    public async Task<IActionResult> RestoreOnboarding()
    {
        var usuario = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioId == GetUsuarioId());
        if (usuario == null) return Unauthorized();
        usuario.UsuarioOnboardingDispensadoEm = null;
        await _context.SaveChangesAsync();
        // Clearing the date does not force the guide to show. It stays hidden once three steps are
        // complete, so the new state is sent back.
        var estado = await OnboardingAsync(usuario);
        return Ok(new { restored = true, visivel = estado.Visivel, passos = estado.PassosConcluidos });
    }

    // GET: api/Dashboard/Preferences — o layout dos widgets como o painel o gravou (JSON), ou null.
    [HttpGet("Preferences")]
    public async Task<IActionResult> GetPreferences()
    {
        var me = GetUsuarioId();
        // Only the column is selected. An unknown user and an empty value both fall into the
        // "null" branch.
        var prefs = await _context.Usuarios.Where(u => u.UsuarioId == me).Select(u => u.DashboardPreferences).FirstOrDefaultAsync();
        // The stored text is returned as-is, without parsing, as application/json; blank or
        // missing text becomes the JSON literal null.
        return Content(string.IsNullOrWhiteSpace(prefs) ? "null" : prefs, "application/json");
    }

    // PUT: api/Dashboard/Preferences
    [HttpPut("Preferences")]
    public async Task<IActionResult> SavePreferences([FromBody] JsonElement preferences)
    {
        var usuario = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioId == GetUsuarioId());
        if (usuario == null) return Unauthorized();
        // The body is kept verbatim as raw JSON text, whatever its shape, and GET returns exactly
        // this text.
        usuario.DashboardPreferences = preferences.GetRawText();
        await _context.SaveChangesAsync();
        return Ok(new { success = true });
    }
}
