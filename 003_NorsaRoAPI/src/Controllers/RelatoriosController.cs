/*
 * Builds read-only financial reports in memory from the caller's movements, plans, cards, goals
 * and deposits, and has three endpoints that hand monthly reports to IMonthlyReportService. Most
 * endpoints check ano/mes through InicioDoMes and load one or more month windows through
 * FluxoAsync. They then fold the projected Mov list with the shared helpers Entradas, Saidas, Pct,
 * Variacao and PorCategoria. Card figures come from CartoesAsync, which rebuilds each card's
 * invoice history with FaturaRules and reads payment status from ContaCreditos. SaudeFinanceira
 * reuses PlanejadoRealizadoAsync and CartoesAsync, and only Dashboard, GastosPorCategoria,
 * EvolucaoMensal and FluxoCaixa take the incluirCompartilhadas flag.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;
using NorsaRo.API.Services.SharedAccount;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Relatórios da Análise Financeira (api/Relatorios/*) e o relatório mensal (api/Relatorios/ai).
/// Receitas e despesas contam só movimentos reais: sem templates de despesa fixa (só as
/// instâncias), cabeçalhos de fatura, transferências entre contas, pagamentos de fatura e ajustes
/// de saldo. Compras no cartão contam como despesa na data da compra.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
[RequirePremiumFeature("A análise financeira")]
public class RelatoriosController : ControllerBase
{
    /// <summary>
    /// Gives the pt-BR month names in NomeMes and the currency text in SaudeFinanceira and
    /// InsightsGastos.
    /// </summary>
    private static readonly CultureInfo Pt = new("pt-BR");

    private readonly AlvaVanContext _context;
    private readonly ISharedAccountResolver _shared;
    private readonly IMonthlyReportService _monthly;

    public RelatoriosController(AlvaVanContext context, ISharedAccountResolver shared, IMonthlyReportService monthly)
    {
        _context = context;
        _shared = shared;
        _monthly = monthly;
    }

    /// <summary>Movimento já projetado para os cálculos em memória.</summary>
    private sealed record Mov(decimal Id, DateTime Data, decimal Valor, short? CategoriaId, string? Categoria,
        short? SubcategoriaId, string? Subcategoria, short? ContaId, string? Conta, string? ContaTipo, string? Posicao, string? Desc)
    {
        /// <summary>
        /// A blank or whitespace category name falls back to "Sem categoria", which also becomes
        /// the group name in PorCategoria.
        /// </summary>
        public string NomeCategoria => string.IsNullOrWhiteSpace(Categoria) ? "Sem categoria" : Categoria.Trim();
        /// <summary>
        /// Only a trimmed position of C or M counts as confirmed. A null or any other position is
        /// pending, which splits FluxoCaixa's totals and chooses the items of ContasPagarReceber.
        /// </summary>
        public bool Pendente => Posicao?.Trim() is not ("C" or "M");
    }

    /// <summary>
    /// A missing or non-numeric UsuarioId claim yields 0, and the queries below then use 0 as the
    /// user id.
    /// </summary>
    private short GetUsuarioId() =>
        short.TryParse(User.FindFirst("UsuarioId")?.Value, out var id) ? id : (short)0;

    private static DateTime Hoje => DateTimeHelper.Today;

    /// <summary>Primeiro dia do mês pedido; sem ano/mês, o mês corrente. Null se inválido.</summary>
    private static DateTime? InicioDoMes(int? ano, int? mes)
    {
        // Each missing part falls back to the current one on its own, so mes=3 alone means March
        // of the current year. A year outside 1900–2200 or a month outside 1–12 gives null, and
        // the callers answer 400 through MesInvalido.
        int a = ano ?? Hoje.Year, m = mes ?? Hoje.Month;
        return a is >= 1900 and <= 2200 && m is >= 1 and <= 12 ? new DateTime(a, m, 1) : null;
    }

    private BadRequestObjectResult MesInvalido() => BadRequest(new { message = "Ano/mês inválido." });

    /// <summary>Receitas e despesas do usuário (e, se pedido, das contas compartilhadas com ele) em [ini, fim).</summary>
    private async Task<List<Mov>> FluxoAsync(short usuarioId, DateTime ini, DateTime fim, bool incluirCompartilhadas = false)
    {
        // Shared keys are fetched only on request. With the flag off or no keys, comCompartilhadas
        // is false and only the user's own rows match.
        var chaves = incluirCompartilhadas ? (await _shared.GetSharedKeysAsync(usuarioId)).ToList() : new List<long>();
        var comCompartilhadas = chaves.Count > 0;
        // A row is kept when the user owns it or when a shared key equals the value built from the
        // row's user id and account id. The filter drops deleted rows, rows flagged Despfixa or
        // Controle, rows with a transfer origin account, card payments, the three adjustment tags
        // and the balance-adjustment category. The date range is half-open, so callers pass the
        // first day of the next month as fim. Names come from the linked category, subcategory and
        // account, or else from the row's own text columns.
        return await _context.Movimentacaos.AsNoTracking()
            .Where(m => (m.UsuarioId == usuarioId
                         || (comCompartilhadas && m.ContaId != null && chaves.Contains(m.UsuarioId * 100000L + m.ContaId.Value)))
                     && !m.IsDeleted && !m.MovimentacaoDespfixa && !m.MovimentacaoControle
                     && m.MovimentacaoTrfContaOrigemId == 0 && m.MovimentacaoPagtoCart != 1
                     && m.MovimentacaoTag != "TRANSFERENCIA" && m.MovimentacaoTag != "AJUSTE" && m.MovimentacaoTag != "AJUSTE_FATURA"
                     && m.MovimentacaoCategoria != "Ajuste de Saldo"
                     && m.MovimentacaoData >= ini && m.MovimentacaoData < fim)
            .Select(m => new Mov(m.MovimentacaoId, m.MovimentacaoData, m.MovimentacaoValor,
                m.CategoriaId, m.Categoria != null ? m.Categoria.CategoriaDes : m.MovimentacaoCategoria,
                m.SubcategoriaId, m.SubCategoria != null ? m.SubCategoria.SubcategoriaDes : m.MovimentacaoSubcategoria,
                m.ContaId, m.Conta != null ? m.Conta.ContaDes : m.MovimentacaoConta, m.Conta != null ? m.Conta.ContaTipo : null,
                m.MovimentacaoPosicao, m.MovimentacaoDesc))
            .ToListAsync();
    }

    /// <summary>
    /// Saidas returns a positive total. Values +100, -30 and -20 give Entradas 100 and Saidas 50,
    /// and zero values count in neither.
    /// </summary>
    private static decimal Entradas(IEnumerable<Mov> l) => l.Where(m => m.Valor > 0).Sum(m => m.Valor);
    private static decimal Saidas(IEnumerable<Mov> l) => -l.Where(m => m.Valor < 0).Sum(m => m.Valor);
    /// <summary>
    /// Both results are rounded to one decimal, and a zero base gives 0 instead of a division. For
    /// example, Pct(50, 200) = 25 and Variacao(120, 100) = 20.
    /// </summary>
    private static decimal Pct(decimal parte, decimal total) => total == 0 ? 0 : Math.Round(parte / total * 100, 1);
    private static decimal Variacao(decimal atual, decimal anterior) => anterior == 0 ? 0 : Math.Round((atual - anterior) / anterior * 100, 1);
    /// <summary>
    /// Only changes beyond ten points leave "estavel": 10 stays stable, 10.1 is "alta" and -10.1 is
    /// "baixa".
    /// </summary>
    private static string Tendencia(decimal variacao) => variacao > 10 ? "alta" : variacao < -10 ? "baixa" : "estavel";
    private static string NomeMes(DateTime d) => Pt.TextInfo.ToTitleCase(d.ToString("MMMM/yyyy", Pt));
    private static int MesAno(DateTime d) => d.Year * 100 + d.Month;

    /// <summary>Despesas agrupadas por categoria, maior primeiro.</summary>
    private static List<(short CategoriaId, string Nome, decimal Total, List<Mov> Itens)> PorCategoria(IEnumerable<Mov> l) =>
        l.Where(m => m.Valor < 0)
            .GroupBy(m => (m.CategoriaId ?? (short)0, m.NomeCategoria))
            .Select(g => (g.Key.Item1, g.Key.NomeCategoria, -g.Sum(m => m.Valor), g.ToList()))
            .OrderByDescending(g => g.Item3).ToList();

    /// <summary>
    /// Matches by id alone, with a null category counted as 0, while PorCategoria groups by id and
    /// name together. The result is a positive amount.
    /// </summary>
    private static decimal GastoDaCategoria(IEnumerable<Mov> l, short categoriaId) =>
        -l.Where(m => m.Valor < 0 && (m.CategoriaId ?? 0) == categoriaId).Sum(m => m.Valor);

    /// <summary>
    /// Resultado is incoming minus outgoing, and QuantidadeMovimentacoes counts every row of either
    /// sign.
    /// </summary>
    private static ResumoMesDTO ResumoMes(DateTime ini, List<Mov> l) => new()
    {
        Ano = ini.Year,
        Mes = ini.Month,
        MesNome = NomeMes(ini),
        Entradas = Entradas(l),
        Saidas = Saidas(l),
        Resultado = Entradas(l) - Saidas(l),
        QuantidadeMovimentacoes = l.Count,
    };

    /// <summary>Saldo de hoje das contas que não são cartão (saldo inicial + movimentos até hoje).</summary>
    private async Task<decimal> SaldoContasAsync(short usuarioId) =>
        (await FinancasDoUsuario.ContasAsync(_context, usuarioId)).Where(c => !FaturaRules.EhCartaoCredito(c.Tipo)).Sum(c => c.Saldo);

    // GET api/Relatorios/Dashboard?ano=&mes=&incluirCompartilhadas=
    [HttpGet("Dashboard")]
    public async Task<ActionResult<DashboardRelatorioDTO>> Dashboard(int? ano, int? mes, bool incluirCompartilhadas = false)
    {
        if (InicioDoMes(ano, mes) is not { } ini) return MesInvalido();
        var usuarioId = GetUsuarioId();
        // The shared flag changes these movements but not SaldoTotalAtual. SaldoContasAsync gets
        // only the user id and does not depend on the month asked.
        var movs = await FluxoAsync(usuarioId, ini, ini.AddMonths(1), incluirCompartilhadas);
        // Top-five percentages use the month's whole outflow as their base, so they add up to 100
        // only when there are at most five categories.
        var saidas = Saidas(movs);
        return new DashboardRelatorioDTO
        {
            Ano = ini.Year,
            Mes = ini.Month,
            SaldoTotalAtual = await SaldoContasAsync(usuarioId),
            EntradasMes = Entradas(movs),
            SaidasMes = saidas,
            ResultadoMes = Entradas(movs) - saidas,
            Top5Categorias = PorCategoria(movs).Take(5)
                .Select(c => new CategoriaGastoDTO { CategoriaId = c.CategoriaId, CategoriaNome = c.Nome, Total = c.Total, Percentual = Pct(c.Total, saidas) })
                .ToList(),
        };
    }

    // GET api/Relatorios/GastosPorCategoria?dataInicio=&dataFim=&categoriaId=&incluirCompartilhadas=
    [HttpGet("GastosPorCategoria")]
    public async Task<ActionResult<GastosPorCategoriaDTO>> GastosPorCategoria(DateTime? dataInicio, DateTime? dataFim, short? categoriaId, bool incluirCompartilhadas = false)
    {
        // Without dates the range is the current month. fim is inclusive, so the query gets fim
        // plus one day as its exclusive end.
        var inicioMes = new DateTime(Hoje.Year, Hoje.Month, 1);
        var ini = (dataInicio ?? inicioMes).Date;
        var fim = (dataFim ?? inicioMes.AddMonths(1).AddDays(-1)).Date;
        var movs = await FluxoAsync(GetUsuarioId(), ini, fim.AddDays(1), incluirCompartilhadas);
        // This filter turns a null category into 0, so categoriaId=0 selects uncategorized
        // spending. TotalGeral is the outflow after the filter.
        if (categoriaId.HasValue) movs = movs.Where(m => (m.CategoriaId ?? 0) == categoriaId.Value).ToList();
        // Category percentages are against TotalGeral. Each subcategory's percentage is against
        // its own category's total, with blank names grouped as "Sem subcategoria".
        var total = Saidas(movs);
        return new GastosPorCategoriaDTO
        {
            DataInicio = ini,
            DataFim = fim,
            TotalGeral = total,
            Categorias = PorCategoria(movs).Select(c => new CategoriaDetalhadaDTO
            {
                CategoriaId = c.CategoriaId,
                CategoriaNome = c.Nome,
                Total = c.Total,
                Percentual = Pct(c.Total, total),
                Quantidade = c.Itens.Count,
                Subcategorias = c.Itens.GroupBy(m => (m.SubcategoriaId ?? (short)0, string.IsNullOrWhiteSpace(m.Subcategoria) ? "Sem subcategoria" : m.Subcategoria.Trim()))
                    .Select(s => new SubcategoriaDetalhadaDTO
                    {
                        SubcategoriaId = s.Key.Item1,
                        SubcategoriaNome = s.Key.Item2,
                        Total = -s.Sum(m => m.Valor),
                        Percentual = Pct(-s.Sum(m => m.Valor), c.Total),
                    })
                    .OrderByDescending(s => s.Total).ToList(),
            }).ToList(),
        };
    }

    // GET api/Relatorios/EvolucaoMensal?meses=6&categoriaId=&subcategoriaId=&incluirCompartilhadas=
    [HttpGet("EvolucaoMensal")]
    public async Task<ActionResult<EvolucaoMensalDTO>> EvolucaoMensal(int meses = 6, short? categoriaId = null, short? subcategoriaId = null, bool incluirCompartilhadas = false)
    {
        // meses is forced into 1–60. With 6, ini is five months before the current one and the
        // range runs through the end of the current month.
        meses = Math.Clamp(meses, 1, 60);
        var atual = new DateTime(Hoje.Year, Hoje.Month, 1);
        var ini = atual.AddMonths(1 - meses);
        var movs = await FluxoAsync(GetUsuarioId(), ini, atual.AddMonths(1), incluirCompartilhadas);
        // These filters compare the nullable ids directly, so uncategorized rows never match a
        // category filter here.
        if (categoriaId.HasValue) movs = movs.Where(m => m.CategoriaId == categoriaId.Value).ToList();
        if (subcategoriaId.HasValue) movs = movs.Where(m => m.SubcategoriaId == subcategoriaId.Value).ToList();
        return new EvolucaoMensalDTO
        {
            Meses = Enumerable.Range(0, meses).Select(i => ini.AddMonths(i)).Select(d =>
            {
                // Each bucket is rebuilt from the loaded list by year and month, so months without
                // rows still appear with zeros.
                var doMes = movs.Where(m => m.Data.Year == d.Year && m.Data.Month == d.Month).ToList();
                return new MesEvolucaoDTO { Ano = d.Year, Mes = d.Month, MesNome = NomeMes(d), Entradas = Entradas(doMes), Saidas = Saidas(doMes), Resultado = Entradas(doMes) - Saidas(doMes) };
            }).ToList(),
        };
    }

    // GET api/Relatorios/PlanejadoRealizado?ano=&mes=
    [HttpGet("PlanejadoRealizado")]
    public async Task<ActionResult<PlanejadoRealizadoDTO>> PlanejadoRealizado(int? ano, int? mes)
    {
        if (InicioDoMes(ano, mes) is not { } ini) return MesInvalido();
        var usuarioId = GetUsuarioId();
        // Plans are compared only with the user's own movements, because this endpoint takes no
        // shared-account flag.
        return await PlanejadoRealizadoAsync(usuarioId, ini, await FluxoAsync(usuarioId, ini, ini.AddMonths(1)));
    }

    /// <summary>Valores dos planejamentos vigentes no mês (por categoria e meta de subcategoria) contra as despesas do mês.</summary>
    private async Task<PlanejadoRealizadoDTO> PlanejadoRealizadoAsync(short usuarioId, DateTime ini, List<Mov> movs)
    {
        var fim = ini.AddMonths(1);
        // A plan applies when its range overlaps the month: it starts before the next month and
        // ends on or after the first day. The filtered Include leaves out deleted subcategory
        // goals.
        var categorias = await _context.PlanejamentoCategoria.AsNoTracking()
            .Include(c => c.Categoria)
            .Include(c => c.PlanejamentoSubCategoria.Where(s => !s.IsDeleted)).ThenInclude(s => s.SubCategoria)
            .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted && !c.Planejamento.IsDeleted
                        && c.Planejamento.PlanejamentoDataini < fim && c.Planejamento.PlanejamentoDataFim >= ini)
            .ToListAsync();
        var dto = new PlanejadoRealizadoDTO { Ano = ini.Year, Mes = ini.Month };
        // Plan rows for the same category in overlapping plans are merged by category id, and
        // their values are summed.
        foreach (var c in categorias.GroupBy(c => c.CategoriaId))
        {
            var planejado = c.Sum(x => x.PlanejamentoCategoriaValor ?? 0);
            var nome = c.First().Categoria?.CategoriaDes?.Trim() ?? "";
            // Each category row sets the plan against all outflow of that category id in the
            // month, subcategories included.
            dto.Comparativos.Add(Comparativo(c.Key, nome, null, null, planejado, GastoDaCategoria(movs, c.Key)));
            // Subcategory rows appear only for goals with a MetaGa value, summed per subcategory,
            // and their spend must match both ids.
            foreach (var s in c.SelectMany(x => x.PlanejamentoSubCategoria).Where(s => s.PlanejamentoSubCategoriaMetaGa.HasValue).GroupBy(s => s.SubcategoriaId))
            {
                var realizado = -movs.Where(m => m.Valor < 0 && m.CategoriaId == c.Key && m.SubcategoriaId == s.Key).Sum(m => m.Valor);
                dto.Comparativos.Add(Comparativo(c.Key, nome, s.Key, s.First().SubCategoria?.SubcategoriaDes?.Trim() ?? "", s.Sum(x => x.PlanejamentoSubCategoriaMetaGa ?? 0), realizado));
            }
        }
        // Totals use only category-level rows. Subcategory goals already sit inside their
        // category's spend, so they are not counted twice.
        var porCategoria = dto.Comparativos.Where(x => x.SubcategoriaId == null).ToList();
        dto.TotalPlanejado = porCategoria.Sum(x => x.ValorPlanejado);
        dto.TotalRealizado = porCategoria.Sum(x => x.ValorRealizado);
        dto.DiferencaTotal = dto.TotalPlanejado - dto.TotalRealizado;
        return dto;
    }

    /// <summary>
    /// Diferenca is planned minus spent, and PercentualUsado is spent over planned. For example,
    /// 500 planned and 600 spent give -100 and 120, and a zero plan gives 0%.
    /// </summary>
    private static ComparativoPlanejamentoDTO Comparativo(short categoriaId, string nome, short? subId, string? subNome, decimal planejado, decimal realizado) => new()
    {
        CategoriaId = categoriaId,
        CategoriaNome = nome,
        SubcategoriaId = subId,
        SubcategoriaNome = subNome,
        ValorPlanejado = planejado,
        ValorRealizado = realizado,
        Diferenca = planejado - realizado,
        PercentualUsado = Pct(realizado, planejado),
    };

    // GET api/Relatorios/Cartoes?ano=&mes=
    [HttpGet("Cartoes")]
    public async Task<ActionResult<RelatorioCartoesDTO>> Cartoes(int? ano, int? mes)
    {
        if (InicioDoMes(ano, mes) is not { } ini) return MesInvalido();
        // [^1] is the requested month and [^2] the month before. Both exist because CartoesAsync
        // builds at least two months of history.
        var cartoes = await CartoesAsync(GetUsuarioId(), ini, 6);
        var atual = cartoes.Sum(c => c.Historico6Meses[^1].TotalFatura);
        var anterior = cartoes.Sum(c => c.Historico6Meses[^2].TotalFatura);
        // The overall trend compares the summed invoice totals of those two months, and
        // MediaMensal6Meses adds up each card's own average.
        var variacao = Variacao(atual, anterior);
        return new RelatorioCartoesDTO
        {
            Ano = ini.Year,
            Mes = ini.Month,
            TotalGeralGastos = cartoes.Sum(c => c.TotalMes),
            TotalFaturasEmAberto = cartoes.Sum(c => c.FaturaEmAberto),
            MediaMensal6Meses = cartoes.Sum(c => c.MediaMensal),
            VariacaoGeralPercent = variacao,
            TendenciaGeral = Tendencia(variacao),
            Cartoes = cartoes,
        };
    }

    /// <summary>
    /// Fatura do mês (AAAAMM) de cada cartão, com os meses anteriores: lançamentos da fatura pelas
    /// regras de <see cref="FaturaRules"/>, pagamento pela ContaCredito do mês.
    /// </summary>
    private async Task<List<ResumoCartaoDTO>> CartoesAsync(short usuarioId, DateTime ini, int meses)
    {
        // All of the user's live accounts are loaded, not just cards, because the payment
        // account's name is looked up among them later.
        var contas = await _context.Conta.AsNoTracking().Where(c => c.UsuarioId == usuarioId && !c.IsDeleted).ToListAsync();
        var cartoes = contas.Where(c => FaturaRules.EhCartaoCredito(c)).ToList();
        if (cartoes.Count == 0) return new();
        var ids = cartoes.Select(c => (short?)c.ContaId).ToList();
        // With meses=6, primeiro is the AAAAMM five months before ini and ultimo is ini's own. A
        // meses value below 2 still covers two months.
        int primeiro = MesAno(ini.AddMonths(1 - Math.Max(meses, 2))), ultimo = MesAno(ini);
        // Rows with no invoice month are loaded by date, from a month before the first invoice to
        // a day past the requested month. PertenceAFatura then decides, month by month, which of
        // them belong.
        var de = new DateTime(primeiro / 100, primeiro % 100, 1).AddMonths(-1);
        var ate = ini.AddMonths(1).AddDays(1);
        var movs = await _context.Movimentacaos.AsNoTracking().Include(m => m.Categoria)
            .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && !m.MovimentacaoDespfixa && !m.MovimentacaoControle && ids.Contains(m.ContaId)
                        && ((m.MovimentacaoFaturaMesano >= primeiro && m.MovimentacaoFaturaMesano <= ultimo)
                            || (m.MovimentacaoFaturaMesano == null && m.MovimentacaoData >= de && m.MovimentacaoData < ate)))
            .ToListAsync();
        // Payment records are read only for the last month, so paid status exists only for the
        // requested invoice.
        var creditos = await _context.ContaCreditos.AsNoTracking()
            .Where(x => x.CcusuarioId == usuarioId && !x.IsDeleted && x.Ccmesano == ultimo)
            .ToListAsync();
        // ComporFatura is compiled once for every card and month. PertenceAFatura depends on the
        // month and its period, so it is compiled inside the loop.
        var compor = FaturaRules.ComporFatura.Compile();

        return cartoes.Select(c =>
        {
            // The history runs oldest month first and ends at ini, and each month's period comes
            // from the card's closing day.
            var historico = Enumerable.Range(0, Math.Max(meses, 2)).Select(i => ini.AddMonths(i + 1 - Math.Max(meses, 2))).Select(d =>
            {
                var (pi, pf) = FaturaRules.GetPeriodoFaturaDaConta(MesAno(d), c.ContaFechamentofatura);
                var pertence = FaturaRules.PertenceAFatura(MesAno(d), pi, pf).Compile();
                // A row is kept when it is on this card, belongs to this invoice month and passes
                // ComporFatura. TotalGastos sums only purchases, while TotalFatura nets credits
                // against them, so refunds lower the invoice and can make it negative.
                var daFatura = movs.Where(m => m.ContaId == c.ContaId && pertence(m) && compor(m)).ToList();
                return new HistoricoMesCartaoDTO
                {
                    Ano = d.Year, Mes = d.Month, MesNome = NomeMes(d),
                    TotalGastos = -daFatura.Where(m => m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor),
                    TotalFatura = -daFatura.Sum(m => m.MovimentacaoValor),
                };
            }).ToList();
            var mesAtual = historico[^1];
            var credito = creditos.FirstOrDefault(x => x.CccontaId == c.ContaId);
            // A paid record with a nonzero amount counts that amount. A paid record with zero
            // counts the whole invoice as paid, and no record or an unpaid one counts 0.
            var paga = credito?.Ccstatus == true ? (credito.CcValorPagamento != 0 ? Math.Abs(credito.CcValorPagamento) : mesAtual.TotalFatura) : 0;
            // The open amount never goes below zero. A 1000 invoice with 400 paid leaves 600, and
            // with a 2000 limit that means 1400 available and 30% used.
            var emAberto = Math.Max(0, mesAtual.TotalFatura - paga);
            var vencimento = FaturaRules.CalcularPrevisaoVencimento(ultimo, FaturaRules.NormalizarVencimento(c.ContaVencimentoFatura), FaturaRules.NormalizarFechamento(c.ContaFechamentofatura));
            // The closing date is the end of the requested month's invoice period, and it decides
            // the Fechada status.
            var fechamento = FaturaRules.GetPeriodoFaturaDaConta(ultimo, c.ContaFechamentofatura).Fim.Date;
            var limite = c.ContaLimite ?? 0;
            // The status order is: Paga when the record is marked paid, then Vencida when the due
            // date is before today and money is still open, then Fechada after closing, else
            // Aberta. MediaMensal averages the whole history, including the extra month added when
            // meses is 1, while Historico6Meses keeps only the last meses entries.
            var variacao = Variacao(mesAtual.TotalFatura, historico[^2].TotalFatura);
            return new ResumoCartaoDTO
            {
                CartaoId = c.ContaId,
                CartaoNome = c.ContaDes?.Trim() ?? "",
                Limite = limite,
                TotalMes = mesAtual.TotalGastos,
                LimiteDisponivel = limite - emAberto,
                PercentualUtilizado = Pct(emAberto, limite),
                FaturaTotal = mesAtual.TotalFatura,
                FaturaPaga = paga,
                FaturaEmAberto = emAberto,
                StatusFatura = credito?.Ccstatus == true ? "Paga" : vencimento < Hoje && emAberto > 0 ? "Vencida" : fechamento < Hoje ? "Fechada" : "Aberta",
                DataVencimento = vencimento,
                ContaPagamentoNome = contas.FirstOrDefault(x => credito != null && x.ContaId == credito.CccontaIdpagamento)?.ContaDes?.Trim() ?? "",
                MediaMensal = Math.Round(historico.Average(h => h.TotalFatura), 2),
                VariacaoPercent = variacao,
                Tendencia = Tendencia(variacao),
                Historico6Meses = historico.TakeLast(meses).ToList(),
            };
        }).ToList();
    }

    // GET api/Relatorios/FluxoCaixa?ano=&mes=&incluirCompartilhadas=
    [HttpGet("FluxoCaixa")]
    public async Task<ActionResult<FluxoCaixaDTO>> FluxoCaixa(int? ano, int? mes, bool incluirCompartilhadas = false)
    {
        if (InicioDoMes(ano, mes) is not { } ini) return MesInvalido();
        var usuarioId = GetUsuarioId();
        var fim = ini.AddMonths(1);
        var movs = await FluxoAsync(usuarioId, ini, fim, incluirCompartilhadas);
        var saldoAtual = await SaldoContasAsync(usuarioId);
        // SaldoProjetado adds the month's pending entries to today's balance and subtracts its
        // pending outflows, whatever their day. DiasRestantes is 0 for a past month, the whole
        // month for a future one, and otherwise the days from today to the first of next month.
        var confirmados = movs.Where(m => !m.Pendente).ToList();
        var pendentes = movs.Where(m => m.Pendente).ToList();
        var dto = new FluxoCaixaDTO
        {
            SaldoAtual = saldoAtual,
            EntradasConfirmadas = Entradas(confirmados),
            EntradasPendentes = Entradas(pendentes),
            SaidasConfirmadas = Saidas(confirmados),
            SaidasPendentes = Saidas(pendentes),
            SaldoProjetado = saldoAtual + Entradas(pendentes) - Saidas(pendentes),
            DiasRestantes = Hoje >= fim ? 0 : (fim - (Hoje > ini ? Hoje : ini)).Days,
        };
        // Saldo acumulado dia a dia a partir do saldo das contas no início do mês, com os movimentos
        // dessas contas (as compras no cartão saem delas só no pagamento da fatura).
        var dasContas = await _context.Movimentacaos.AsNoTracking()
            .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && !m.MovimentacaoDespfixa && m.ContaId != null
                        && m.MovimentacaoData >= ini && m.MovimentacaoData < fim && m.Conta.ContaTipo != "R")
            .Select(m => new { m.MovimentacaoData, m.MovimentacaoValor }).ToListAsync();
        // Starts from today's balance with the month's rows dated up to now taken back out, using
        // rows on accounts whose type is not R. For example, a 1000 balance after -200 of such
        // rows starts the month at 1200. Each day then adds its own rows, so rows later in the
        // month land on their day. This list skips FluxoAsync's filters, so transfers and invoice
        // payments move the running balance, unlike the day's Entradas and Saidas.
        var saldo = saldoAtual - dasContas.Where(m => m.MovimentacaoData <= DateTimeHelper.Now).Sum(m => m.MovimentacaoValor);
        for (var d = ini; d < fim; d = d.AddDays(1))
        {
            // d stays at midnight because ini does, so comparing it with each row's Date picks
            // that day's rows.
            var doDia = movs.Where(m => m.Data.Date == d).ToList();
            saldo += dasContas.Where(m => m.MovimentacaoData.Date == d).Sum(m => m.MovimentacaoValor);
            dto.DetalheDiario.Add(new FluxoDiarioDTO { Data = d.ToString("yyyy-MM-dd"), Entradas = Entradas(doDia), Saidas = Saidas(doDia), SaldoAcumulado = saldo });
        }
        return dto;
    }

    // GET api/Relatorios/SaudeFinanceira?ano=&mes=
    [HttpGet("SaudeFinanceira")]
    public async Task<ActionResult<SaudeFinanceiraDTO>> SaudeFinanceira(int? ano, int? mes)
    {
        if (InicioDoMes(ano, mes) is not { } ini) return MesInvalido();
        var usuarioId = GetUsuarioId();
        // Loads the requested month and the five before it. doMes keeps the requested month, and
        // meses splits the window into six lists, empty months included, so the averages divide by
        // 6.
        var movs = await FluxoAsync(usuarioId, ini.AddMonths(-5), ini.AddMonths(1));
        var doMes = movs.Where(m => m.Data >= ini).ToList();
        var meses = Enumerable.Range(0, 6).Select(i => ini.AddMonths(i - 5))
            .Select(d => movs.Where(m => m.Data.Year == d.Year && m.Data.Month == d.Month).ToList()).ToList();
        var despesaMedia = meses.Average(l => Saidas(l));
        var receitaMedia = meses.Average(l => Entradas(l));

        var plano = await PlanejadoRealizadoAsync(usuarioId, ini, doMes);
        var usado = Pct(plano.TotalRealizado, plano.TotalPlanejado);
        // No plan scores 50, and up to 100% used scores 100. Beyond that the score drops one point
        // per point used: 150% gives 50, and 200% or more gives 0.
        var scoreBudget = plano.TotalPlanejado == 0 ? 50 : usado <= 100 ? 100 : Math.Max(0, 200 - usado);

        // Reserve months are today's balance, with a negative balance counted as 0, divided by the
        // average monthly outflow. With no outflow the reserve is 6 months. Three months score 50,
        // and six or more score 100.
        var reservaMeses = despesaMedia == 0 ? 6 : Math.Max(0, await SaldoContasAsync(usuarioId)) / despesaMedia;
        var scoreEmergencia = Math.Min(100, Math.Round(reservaMeses / 6 * 100, 1));

        // Debt is the open amount on each card's requested-month invoice. For example, 500 open on
        // 2000 of average income gives 75, and any debt with no income gives 0.
        var divida = (await CartoesAsync(usuarioId, ini, 2)).Sum(c => c.FaturaEmAberto);
        var scoreDivida = divida == 0 ? 100 : receitaMedia == 0 ? 0 : Math.Max(0, Math.Round(100 - divida / receitaMedia * 100, 1));

        // A month counts when it has rows and its income covers its outflow, so 4 of 6 months give
        // 66.7.
        var scoreConsistencia = Math.Round(meses.Count(l => l.Count > 0 && Entradas(l) >= Saidas(l)) * 100m / 6, 1);

        var categorias = PorCategoria(doMes);
        // The score is 100 minus the largest category's share of outflow, so 40% gives 60. A month
        // with no spending scores 50.
        var scoreDiversificacao = categorias.Count == 0 ? 50 : Math.Round(100 - Pct(categorias[0].Total, Saidas(doMes)), 1);

        var metas = await _context.Metas.AsNoTracking().Where(x => x.UsuarioId == usuarioId && !x.IsDeleted && x.MetaValorAlvo > 0).ToListAsync();
        // Each goal with a positive target is capped at 100 before averaging, so an overfunded
        // goal cannot lift the others. With no such goals the score is 50.
        var scoreMetas = metas.Count == 0 ? 50 : Math.Round(metas.Average(x => Math.Min(100, x.MetaValorAtual / x.MetaValorAlvo * 100)), 1);

        var indicadores = new List<IndicadorSaudeDTO>
        {
            Indicador("Orçamento", scoreBudget, plano.TotalPlanejado == 0 ? "Nenhum planejamento vigente no mês." : $"{usado:0.#}% do planejado foi usado."),
            Indicador("Reserva de emergência", scoreEmergencia, $"O saldo cobre {reservaMeses:0.#} meses de despesas."),
            Indicador("Dívida no cartão", scoreDivida, $"Faturas em aberto: {divida.ToString("C", Pt)}."),
            Indicador("Consistência", scoreConsistencia, "Meses dos últimos 6 em que as receitas cobriram as despesas."),
            Indicador("Diversificação", scoreDiversificacao, categorias.Count == 0 ? "Sem despesas no mês." : $"A maior categoria ({categorias[0].Nome}) concentra {Pct(categorias[0].Total, Saidas(doMes)):0.#}% dos gastos."),
            Indicador("Metas", scoreMetas, metas.Count == 0 ? "Nenhuma meta cadastrada." : $"Progresso médio das {metas.Count} metas."),
        };
        // The overall score is the plain mean of the six. The weakest one picks the tip, and on a
        // tie the one listed first wins because OrderBy is stable.
        var geral = Math.Round(indicadores.Average(i => i.Valor), 1);
        var pior = indicadores.OrderBy(i => i.Valor).First();
        return new SaudeFinanceiraDTO
        {
            ScoreGeral = geral,
            ScoreBudget = scoreBudget,
            ScoreEmergencia = scoreEmergencia,
            ScoreDivida = scoreDivida,
            ScoreConsistencia = scoreConsistencia,
            ScoreDiversificacao = scoreDiversificacao,
            ScoreMetas = scoreMetas,
            Classificacao = geral >= 80 ? "Excelente" : geral >= 60 ? "Boa" : geral >= 40 ? "Regular" : "Atenção",
            DicaPrincipal = pior.Nome switch
            {
                "Orçamento" => "Crie ou ajuste um planejamento para o mês e acompanhe as categorias que passaram do limite.",
                "Reserva de emergência" => "Guarde todo mês uma parte da renda até juntar seis meses de despesas.",
                "Dívida no cartão" => "Priorize quitar as faturas em aberto antes de novas compras no cartão.",
                "Consistência" => "Reveja as despesas dos meses em que gastou mais do que recebeu.",
                "Diversificação" => "Uma categoria concentra boa parte dos gastos: vale rever os lançamentos dela.",
                _ => "Defina metas e faça depósitos regulares nelas.",
            },
            Indicadores = indicadores,
        };
    }

    /// <summary>
    /// Scores of 70 and up are bom, 40 to under 70 are atencao, and below 40 are critico.
    /// </summary>
    private static IndicadorSaudeDTO Indicador(string nome, decimal valor, string descricao) =>
        new() { Nome = nome, Valor = valor, Status = valor >= 70 ? "bom" : valor >= 40 ? "atencao" : "critico", Descricao = descricao };

    // GET api/Relatorios/InsightsGastos?ano=&mes=
    [HttpGet("InsightsGastos")]
    public async Task<ActionResult<InsightsGastosDTO>> InsightsGastos(int? ano, int? mes)
    {
        if (InicioDoMes(ano, mes) is not { } ini) return MesInvalido();
        // Loads ini's month and the three months before it. atual is the requested month, anterior
        // the one before, and tres the three earlier months.
        var movs = await FluxoAsync(GetUsuarioId(), ini.AddMonths(-3), ini.AddMonths(1));
        var atual = movs.Where(m => m.Data >= ini).ToList();
        var anterior = movs.Where(m => m.Data >= ini.AddMonths(-1) && m.Data < ini).ToList();
        var tres = movs.Where(m => m.Data < ini).ToList();
        // Categories come from all four months, so a category spent on only earlier still appears
        // with a zero current value. MediaUltimos3Meses always divides by 3. Status is novo when
        // nothing was spent last month but something is spent now.
        var categorias = PorCategoria(movs).Select(c =>
        {
            decimal valorAtual = GastoDaCategoria(atual, c.CategoriaId), valorAnterior = GastoDaCategoria(anterior, c.CategoriaId);
            var variacao = Variacao(valorAtual, valorAnterior);
            return new InsightCategoriaDTO
            {
                CategoriaId = c.CategoriaId,
                CategoriaNome = c.Nome,
                ValorAtual = valorAtual,
                ValorAnterior = valorAnterior,
                MediaUltimos3Meses = Math.Round(GastoDaCategoria(tres, c.CategoriaId) / 3, 2),
                VariacaoPercent = variacao,
                Status = valorAnterior == 0 && valorAtual > 0 ? "novo" : Tendencia(variacao),
            };
        }).ToList();
        // The rankings use absolute amounts, not percentages: the largest current spend, the
        // largest increase and the largest decrease, five of each.
        var dto = new InsightsGastosDTO
        {
            MesAtualTotal = Saidas(atual),
            MesAnteriorTotal = Saidas(anterior),
            VariacaoPercent = Variacao(Saidas(atual), Saidas(anterior)),
            CategoriasMaisGastaram = categorias.Where(c => c.ValorAtual > 0).OrderByDescending(c => c.ValorAtual).Take(5).ToList(),
            CategoriasMaisCresceram = categorias.Where(c => c.ValorAtual > c.ValorAnterior).OrderByDescending(c => c.ValorAtual - c.ValorAnterior).Take(5).ToList(),
            CategoriasMaisReduciram = categorias.Where(c => c.ValorAtual < c.ValorAnterior).OrderBy(c => c.ValorAtual - c.ValorAnterior).Take(5).ToList(),
        };
        // Checked in order: no spending this month, then no spending last month, then a rise led
        // by the category that grew most, and otherwise a plain variation message.
        dto.InsightPrincipal = dto.MesAtualTotal == 0 ? "Nenhuma despesa registrada no mês."
            : dto.MesAnteriorTotal == 0 ? $"Você gastou {dto.MesAtualTotal.ToString("C", Pt)} no mês."
            : dto.CategoriasMaisCresceram.FirstOrDefault() is { } subiu && dto.VariacaoPercent > 0
                ? $"Seus gastos subiram {dto.VariacaoPercent:0.#}% em relação ao mês anterior; o maior aumento foi em {subiu.CategoriaNome}."
                : $"Seus gastos variaram {dto.VariacaoPercent:0.#}% em relação ao mês anterior.";
        return dto;
    }

    // GET api/Relatorios/ContasPagarReceber?ano=&mes=
    [HttpGet("ContasPagarReceber")]
    public async Task<ActionResult<ContasPagarReceberDTO>> ContasPagarReceber(int? ano, int? mes)
    {
        if (InicioDoMes(ano, mes) is not { } ini) return MesInvalido();
        // Pending non-card rows with a nonzero value become items. A negative value is PAGAR and a
        // positive one RECEBER, and the amount is stored as positive.
        var usuarioId = GetUsuarioId();
        // Lançamentos em aberto das contas (as compras no cartão entram pela fatura).
        var itens = (await FluxoAsync(usuarioId, ini, ini.AddMonths(1)))
            .Where(m => m.Pendente && !FaturaRules.EhCartaoCredito(m.ContaTipo) && m.Valor != 0)
            .Select(m => new ItemPendenciaDTO
            {
                MovimentacaoId = m.Id,
                Descricao = m.Desc?.Trim() ?? "",
                Valor = Math.Abs(m.Valor),
                Data = m.Data,
                Tipo = m.Valor < 0 ? "PAGAR" : "RECEBER",
                ContaNome = m.Conta?.Trim() ?? "",
                CategoriaNome = m.NomeCategoria,
            }).ToList();
        // Faturas em aberto que vencem no mês (a do mês anterior ou a do próprio mês).
        foreach (var d in new[] { ini.AddMonths(-1), ini })
            itens.AddRange((await CartoesAsync(usuarioId, d, 2))
                .Where(c => c.FaturaEmAberto > 0 && c.DataVencimento >= ini && c.DataVencimento < ini.AddMonths(1))
                .Select(c => new ItemPendenciaDTO { Descricao = $"Fatura {c.CartaoNome}", Valor = c.FaturaEmAberto, Data = c.DataVencimento!.Value, Tipo = "PAGAR", ContaNome = c.CartaoNome, CategoriaNome = "Fatura de cartão" }));
        // The list now also holds card invoices. CartoesAsync runs for the previous and the
        // requested month, and an invoice is added when money is still open and its due date falls
        // in the requested month. Items are then split by date against today, and today's items
        // keep the order they were added in.
        var dto = new ContasPagarReceberDTO
        {
            TotalPagar = itens.Where(i => i.Tipo == "PAGAR").Sum(i => i.Valor),
            TotalReceber = itens.Where(i => i.Tipo == "RECEBER").Sum(i => i.Valor),
            ItensAtrasados = itens.Where(i => i.Data.Date < Hoje).OrderBy(i => i.Data).ToList(),
            ItensHoje = itens.Where(i => i.Data.Date == Hoje).ToList(),
            ItensFuturos = itens.Where(i => i.Data.Date > Hoje).OrderBy(i => i.Data).ToList(),
        };
        dto.SaldoPendente = dto.TotalReceber - dto.TotalPagar;
        return dto;
    }

    // GET api/Relatorios/ComparativoMensal?anoA=&mesA=&anoB=&mesB=
    [HttpGet("ComparativoMensal")]
    public async Task<ActionResult<ComparativoMensalDTO>> ComparativoMensal(int anoA, int mesA, int anoB, int mesB)
    {
        if (InicioDoMes(anoA, mesA) is not { } a || InicioDoMes(anoB, mesB) is not { } b) return MesInvalido();
        var usuarioId = GetUsuarioId();
        var movsA = await FluxoAsync(usuarioId, a, a.AddMonths(1));
        var movsB = await FluxoAsync(usuarioId, b, b.AddMonths(1));
        // Categories come from both months together. Variacao is B minus A, so a positive value
        // means B spent more, and VariacaoPercent is relative to A.
        var variacoes = PorCategoria(movsA.Concat(movsB)).Select(c =>
        {
            decimal va = GastoDaCategoria(movsA, c.CategoriaId), vb = GastoDaCategoria(movsB, c.CategoriaId);
            return new VariacaoCategoriaDTO { CategoriaId = c.CategoriaId, CategoriaNome = c.Nome, ValorMesA = va, ValorMesB = vb, Variacao = vb - va, VariacaoPercent = Variacao(vb, va) };
        }).ToList();
        var dto = new ComparativoMensalDTO
        {
            MesA = ResumoMes(a, movsA),
            MesB = ResumoMes(b, movsB),
            CategoriasQueMaisSubiram = variacoes.Where(v => v.Variacao > 0).OrderByDescending(v => v.Variacao).Take(5).ToList(),
            CategoriasQueMaisDesceram = variacoes.Where(v => v.Variacao < 0).OrderBy(v => v.Variacao).Take(5).ToList(),
        };
        dto.DiferencaEntradas = dto.MesB.Entradas - dto.MesA.Entradas;
        dto.DiferencaSaidas = dto.MesB.Saidas - dto.MesA.Saidas;
        dto.DiferencaResultado = dto.MesB.Resultado - dto.MesA.Resultado;
        return dto;
    }

    // GET api/Relatorios/ProgressoMetas
    [HttpGet("ProgressoMetas")]
    public async Task<ActionResult<ProgressoMetasDTO>> ProgressoMetas()
    {
        var usuarioId = GetUsuarioId();
        var inicioMes = new DateTime(Hoje.Year, Hoje.Month, 1);
        var metas = await _context.Metas.AsNoTracking().Where(m => m.UsuarioId == usuarioId && !m.IsDeleted).OrderBy(m => m.MetaId).ToListAsync();
        // Deposits count from the first day of the month five months back, so the window covers
        // six months including the current one.
        var depositos = await _context.MetaDepositos.AsNoTracking()
            .Where(d => d.UsuarioId == usuarioId && !d.IsDeleted && d.DepositoData >= inicioMes.AddMonths(-5))
            .ToListAsync();
        var lista = metas.Select(m =>
        {
            var doMeta = depositos.Where(d => d.MetaId == m.MetaId).ToList();
            // The average always divides by 6: 1800 deposited gives 300 a month, and 1200 still
            // missing then means 4 months, added to today for DataPrevistaConclusao. When nothing
            // is missing or there are no deposits, the forecast is null.
            var media = Math.Round(doMeta.Sum(d => d.DepositoValor) / 6, 2);
            var falta = m.MetaValorAlvo - m.MetaValorAtual;
            int? mesesFaltam = falta > 0 && media > 0 ? (int)Math.Ceiling(falta / media) : null;
            return new MetaProgressoDTO
            {
                MetaId = m.MetaId,
                Nome = m.MetaNome?.Trim() ?? "",
                Icone = m.MetaIcone,
                Cor = m.MetaCor,
                ValorAlvo = m.MetaValorAlvo,
                ValorAtual = m.MetaValorAtual,
                Progresso = Math.Min(100, Pct(m.MetaValorAtual, m.MetaValorAlvo)),
                DepositosMesAtual = doMeta.Where(d => d.DepositoData >= inicioMes).Sum(d => d.DepositoValor),
                MediaDepositos = media,
                MesesParaConclusao = mesesFaltam,
                DataPrevistaConclusao = mesesFaltam.HasValue ? Hoje.AddMonths(mesesFaltam.Value).ToString("MM/yyyy") : null,
            };
        }).ToList();
        // A goal counts as done by its flag or by reaching a positive target, and MetasAtivas also
        // requires MetaStatus.
        bool Concluida(Meta m) => m.MetaConcluida || (m.MetaValorAlvo > 0 && m.MetaValorAtual >= m.MetaValorAlvo);
        // Totals cover every goal, finished ones included. Progress is capped at 100, and a zero
        // target gives 0%.
        var totalAlvo = metas.Sum(m => m.MetaValorAlvo);
        var totalAtual = metas.Sum(m => m.MetaValorAtual);
        return new ProgressoMetasDTO
        {
            TotalMetas = metas.Count,
            MetasConcluidas = metas.Count(Concluida),
            MetasAtivas = metas.Count(m => m.MetaStatus && !Concluida(m)),
            TotalAlvo = totalAlvo,
            TotalAtual = totalAtual,
            ProgressoGeral = Math.Min(100, Pct(totalAtual, totalAlvo)),
            Metas = lista,
        };
    }

    // GET api/Relatorios/FluxoEntreContas?ano=&mes=
    [HttpGet("FluxoEntreContas")]
    public async Task<ActionResult<FluxoEntreContasDTO>> FluxoEntreContas(int? ano, int? mes)
    {
        if (InicioDoMes(ano, mes) is not { } ini) return MesInvalido();
        var usuarioId = GetUsuarioId();
        var fim = ini.AddMonths(1);
        // Transfers stay in here, unlike in FluxoAsync. A row is a transfer when it has an origin
        // account id or the TRANSFERENCIA tag, and card payments and adjustments are not filtered
        // out.
        var movs = await _context.Movimentacaos.AsNoTracking()
            .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && !m.MovimentacaoDespfixa && !m.MovimentacaoControle && m.ContaId != null
                        && m.MovimentacaoData >= ini && m.MovimentacaoData < fim)
            .Select(m => new { m.ContaId, m.MovimentacaoValor, Transferencia = m.MovimentacaoTrfContaOrigemId != 0 || m.MovimentacaoTag == "TRANSFERENCIA" })
            .ToListAsync();
        var contas = await FinancasDoUsuario.ContasAsync(_context, usuarioId);
        // The totals count only the sending legs, which are the negative transfer rows.
        var enviadas = movs.Where(m => m.Transferencia && m.MovimentacaoValor < 0).ToList();
        return new FluxoEntreContasDTO
        {
            TotalTransferencias = -enviadas.Sum(m => m.MovimentacaoValor),
            QuantidadeTransferencias = enviadas.Count,
            Contas = contas.Select(c =>
            {
                // For each account, entries and outflows leave transfers out, while FluxoLiquido
                // nets every row, transfers included. Accounts with no rows get zeros.
                var daConta = movs.Where(m => m.ContaId == c.ContaId).ToList();
                return new ResumoContaFluxoDTO
                {
                    ContaId = c.ContaId,
                    ContaNome = c.Nome,
                    ContaTipo = c.Tipo,
                    SaldoAtual = c.Saldo,
                    TotalEntradas = daConta.Where(m => !m.Transferencia && m.MovimentacaoValor > 0).Sum(m => m.MovimentacaoValor),
                    TotalSaidas = -daConta.Where(m => !m.Transferencia && m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor),
                    FluxoLiquido = daConta.Sum(m => m.MovimentacaoValor),
                    TransferenciasEnviadas = -daConta.Where(m => m.Transferencia && m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor),
                    TransferenciasRecebidas = daConta.Where(m => m.Transferencia && m.MovimentacaoValor > 0).Sum(m => m.MovimentacaoValor),
                };
            }).ToList(),
        };
    }

    // GET api/Relatorios/ai — relatórios mensais já gerados.
    [HttpGet("ai")]
    public async Task<ActionResult<List<RelatorioResumoDTO>>> ListarRelatoriosMensais() =>
        await _monthly.ListReportsAsync(GetUsuarioId());

    // GET api/Relatorios/ai/{ano}/{mes}
    [HttpGet("ai/{ano:int}/{mes:int}")]
    public async Task<ActionResult<RelatorioDetalheDTO>> ObterRelatorioMensal(int ano, int mes)
    {
        // The month is checked the same way as elsewhere before the service is called, and a null
        // report becomes 404.
        if (InicioDoMes(ano, mes) == null) return MesInvalido();
        var relatorio = await _monthly.GetReportAsync(GetUsuarioId(), ano, mes);
        if (relatorio == null) return NotFound(new { message = "Relatório não encontrado." });
        return relatorio;
    }

    // POST api/Relatorios/ai/{ano}/{mes}/generate — gera (ou refaz) o relatório do mês.
    [HttpPost("ai/{ano:int}/{mes:int}/generate")]
    public async Task<ActionResult<RelatorioDetalheDTO>> GerarRelatorioMensal(int ano, int mes)
    {
        if (InicioDoMes(ano, mes) == null) return MesInvalido();
        return await _monthly.GenerateReportAsync(GetUsuarioId(), ano, mes);
    }
}
