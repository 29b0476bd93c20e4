/*
 * Serves the investment endpoints for the signed-in user. It reads the user's investment accounts
 * (ContaTipo "I") and their movements, turns each account into dated deposits that withdrawals
 * reduce oldest first, and asks IInvestmentYieldCalculator for the gross yield, IR, IOF and net
 * value of each deposit. GetSummary, GetAssetDetail and GetIRPFReport price accounts this way at
 * today or at year ends; GetSummary and GetIRPFReport use AportesRestantes, and GetAssetDetail
 * uses its own slot loop that leaves the same remaining balances. Simular and Comparar project
 * amounts forward from today without reading or saving account data, and the remaining actions
 * return reference tables as stored. Each action loads what it needs, and the controller keeps no
 * state between requests.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;

using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// Authorize and RequirePremiumFeature apply to every action below, including the rate and
    /// table lookups that read no user data.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    [RequirePremiumFeature("O módulo de investimentos")]
    public class InvestimentosController : ControllerBase
    {
        /// <summary>
        /// Database context behind the account, movement and reference-table queries; every action
        /// reads it and none writes to it.
        /// </summary>
        private readonly AlvaVanContext _context;
        /// <summary>
        /// Source of every yield, IR, IOF, day count and net figure in this controller; the actions
        /// only choose the start and end dates, the amount and the product parameters passed in.
        /// </summary>
        private readonly IInvestmentYieldCalculator _yieldCalculator;
        private readonly ILogger<InvestimentosController> _logger;

        public InvestimentosController(
            AlvaVanContext context, 
            IInvestmentYieldCalculator yieldCalculator,
            ILogger<InvestimentosController> logger)
        {
            _context = context;
            _yieldCalculator = yieldCalculator;
            _logger = logger;
        }

        /// <summary>
        /// Prefers the "UsuarioId" claim and falls back to NameIdentifier. A missing claim, or one
        /// that does not parse as a short (for example "40000", above 32767), gives 0, which
        /// GetSummary treats as unauthorized.
        /// </summary>
        private short GetUsuarioId()
        {
            var claim = User.FindFirst("UsuarioId")?.Value 
                     ?? User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            return short.TryParse(claim, out var id) ? id : (short)0;
        }

        /// <summary>
        /// Os aportes, do mais antigo ao mais novo, com o que resta de cada um depois que as saídas
        /// (valor positivo) consomem os mais antigos primeiro.
        /// </summary>
        private static IEnumerable<(DateTime Data, decimal Valor)> AportesRestantes(IEnumerable<(DateTime Data, decimal Valor)> aportes, decimal saidas)
        {
            // saidas is the method's own copy, so the caller's value is untouched, and enumerating
            // the result again starts over from the full amount. Example: deposits of 1000 in
            // January and 500 in February with saidas 1200 yield (January, 0) and then (February,
            // 300); once saidas reaches 0, every later deposit comes out whole.
            foreach (var aporte in aportes.OrderBy(a => a.Data))
            {
                // Math.Min caps what is taken at the deposit's own value, so the excess carries on
                // to the next deposit; any withdrawal left after the last deposit is simply not
                // used.
                var resgatado = Math.Min(aporte.Valor, saidas);
                saidas -= resgatado;
                yield return (aporte.Data, aporte.Valor - resgatado);
            }
        }

        /// <summary>
        /// Gets a summary of all investments (Patrimônio Bruto and Líquido)
        /// </summary>
        [HttpGet("Summary")]
        public async Task<IActionResult> GetSummary()
        {
            // A 0 id means no usable claim, so the request is rejected before any query runs.
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            try
            {
                // Only the caller's accounts with ContaTipo "I" that are not soft-deleted are
                // priced; an empty list gives a summary of zeros and empty allocations.
                var contas = await _context.Conta
                    .Where(c => c.UsuarioId == usuarioId && 
                                c.ContaTipo == "I" && 
                                !c.IsDeleted)
                    .ToListAsync();

                var summary = new InvestmentSummaryDTO();
                var items = new List<InvestmentItemDTO>();

                // The ids feed the Contains filter below, so the movements of every account are
                // loaded in one query instead of one query per account.
                var contaIds = contas.Select(c => c.ContaId).ToList();

                var today = DateTimeHelper.Today;
                // Only movements dated up to today with posição "C" or "M" count;
                // MovimentacaoDespfixa != true keeps rows where that flag is null as well as
                // false.
                var movs = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && 
                                m.ContaId.HasValue && contaIds.Contains(m.ContaId.Value) && 
                                m.MovimentacaoDespfixa != true &&
                                m.MovimentacaoData <= today &&
                                (m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M"))
                    .OrderBy(m => m.MovimentacaoData)
                    .ToListAsync();

                // Dicionário de movs por conta para evitar queries no loop
                var movsByAccount = movs
                    .GroupBy(m => m.ContaId!.Value)
                    .ToDictionary(g => g.Key, g => g.ToList());

                foreach (var conta in contas)
                {
                    // Missing product, indexer or rate fall back to CDB, CDI and 100% for the
                    // calculation; ratePre stays null when it is unset.
                    var productCode = conta.InvestimentoProduto ?? "CDB";
                    var indexer     = conta.InvestimentoIndexador ?? "CDI";
                    var ratePct     = conta.InvestimentoTaxaPct ?? 100m;
                    var ratePre     = conta.InvestimentoTaxaPre;

                    // Monta lista unificada de aportes: saldo inicial + movimentações de depósito
                    var aportes = new List<(DateTime Data, decimal Valor)>();
                    // The opening balance counts as a deposit dated InvestimentoDataInicio, or
                    // today when no start date is set, in which case its period starts and ends
                    // today.
                    if (conta.ContaSaldoInicial > 0)
                        aportes.Add((conta.InvestimentoDataInicio ?? today, conta.ContaSaldoInicial));
                    // Only positive, non-control movements are deposits; negative ones are
                    // totalled as withdrawals below, and zero-valued ones are ignored.
                    if (movsByAccount.TryGetValue(conta.ContaId, out var movList))
                        foreach (var m in movList)
                            if (!m.MovimentacaoControle && m.MovimentacaoValor > 0)
                                aportes.Add((m.MovimentacaoData, m.MovimentacaoValor));

                    // Saídas reais (saque/resgate/transferência): consomem os aportes mais antigos primeiro,
                    // como no detalhe do ativo; só o que resta de cada aporte rende.
                    // Controle = lançamento que espelha a contraparte → não conta.
                    decimal totalSaidas = 0;
                    // totalSaidas is a sum of negative values, so it is zero or negative; it is
                    // negated when passed to AportesRestantes, which expects a positive amount.
                    if (movsByAccount.TryGetValue(conta.ContaId, out var movList2))
                        totalSaidas = movList2
                            .Where(m => m.MovimentacaoValor < 0 && !m.MovimentacaoControle)
                            .Sum(m => m.MovimentacaoValor);

                    decimal totalPrincipal = 0;
                    decimal totalGrossYield = 0;
                    decimal totalIR = 0;
                    decimal totalIOF = 0;
                    decimal totalNetYield = 0;
                    // maxDays ends as the largest Days value the calculator reports among the
                    // deposits still held.
                    int maxDays = 0;
                    var aporteDetails = new List<AporteDetalheDTO>();

                    // Each remaining deposit is priced on its own, from its date to today, so each
                    // gets its own holding period and the account totals are plain sums of the
                    // per-deposit results.
                    foreach (var (aporteDate, aporteAmount) in AportesRestantes(aportes, -totalSaidas))
                    {
                        if (aporteDate > today || aporteAmount <= 0) continue; // aportes futuros ou já resgatados não entram no saldo atual

                        // Calls are awaited one after another, so an account with n remaining
                        // deposits makes n sequential calculator calls.
                        var yieldResult = await _yieldCalculator.CalculateYieldAsync(
                            aporteDate, today, aporteAmount,
                            productCode, indexer, ratePct, ratePre);

                        totalPrincipal  += aporteAmount;
                        totalGrossYield += yieldResult.GrossYield;
                        totalIR         += yieldResult.IRValue;
                        totalIOF        += yieldResult.IOFValue;
                        totalNetYield   += yieldResult.NetYield;
                        if ((int)yieldResult.Days > maxDays) 
                            maxDays = (int)yieldResult.Days;

                        aporteDetails.Add(new AporteDetalheDTO
                        {
                            Data = aporteDate,
                            Valor = aporteAmount,
                            Dias = (int)yieldResult.Days,
                            RendimentoBruto = yieldResult.GrossYield,
                            IR = yieldResult.IRValue,
                            IOF = yieldResult.IOFValue,
                            RendimentoLiquido = yieldResult.NetYield,
                            SaldoLiquido = yieldResult.NetAmount
                        });
                    }

                    // TaxaPct shows the stored rate or 0, while the calculation above used 100
                    // when it is missing; Produto and Indexador are the stored values and may be
                    // null.
                    items.Add(new InvestmentItemDTO
                    {
                        ContaId        = conta.ContaId,
                        Nome           = conta.ContaDes,
                        Produto        = conta.InvestimentoProduto,
                        Indexador      = conta.InvestimentoIndexador,
                        TaxaPct        = conta.InvestimentoTaxaPct ?? 0,
                        SaldoPrincipal = totalPrincipal,
                        RendimentoBruto = totalGrossYield,
                        IR             = totalIR,
                        IOF            = totalIOF,

                        RendimentoLiquido = totalNetYield,

                        SaldoLiquido   = totalPrincipal + totalNetYield,
                        Vencimento     = conta.InvestimentoVencimento,
                        DataInicio     = conta.InvestimentoDataInicio,
                        Dias           = maxDays,
                        Aportes        = aporteDetails
                    });
                }

                // PatrimonioBruto adds principal and gross yield before IR and IOF;
                // PatrimonioLiquido adds each item's SaldoLiquido, which is principal plus net
                // yield.
                summary.PatrimonioBruto = items.Sum(i => i.SaldoPrincipal + i.RendimentoBruto);
                summary.PatrimonioLiquido = items.Sum(i => i.SaldoLiquido);
                summary.TotalRendimentoBruto = items.Sum(i => i.RendimentoBruto);
                summary.TotalRendimentoLiquido = items.Sum(i => i.RendimentoLiquido);
                // Both allocation lists below share one rule: a group's Percentage is its
                // SaldoLiquido over PatrimonioLiquido times 100, or 0 when the portfolio total is
                // zero or negative, so 3000 in CDB and 1000 in LCA give 75 and 25. A null product
                // is grouped as "Outros", a null indexer as "PRE", and each list is sorted by
                // value, largest first.
                summary.Items = items;

                // Alocação por produto (Líquido)
                summary.AlocacaoProduto = items
                    .GroupBy(i => i.Produto ?? "Outros")
                    .Select(g => new InvestmentAllocationDTO
                    {
                        Label = g.Key,
                        Value = g.Sum(x => x.SaldoLiquido),
                        Percentage = summary.PatrimonioLiquido > 0 ? (g.Sum(x => x.SaldoLiquido) / summary.PatrimonioLiquido) * 100 : 0
                    })
                    .OrderByDescending(x => x.Value)
                    .ToList();

                // Alocação por indexador (Líquido)
                summary.AlocacaoIndexador = items
                    .GroupBy(i => i.Indexador ?? "PRE")
                    .Select(g => new InvestmentAllocationDTO
                    {
                        Label = g.Key,
                        Value = g.Sum(x => x.SaldoLiquido),
                        Percentage = summary.PatrimonioLiquido > 0 ? (g.Sum(x => x.SaldoLiquido) / summary.PatrimonioLiquido) * 100 : 0
                    })
                    .OrderByDescending(x => x.Value)
                    .ToList();

                return Ok(summary);
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by the calculator, is logged with the user id
                // and answered with a 500 and a generic message.
                _logger.LogError(ex, "[INVESTIMENTOS] Error generating summary for user {UserId}", usuarioId);
                return StatusCode(500, "Erro ao gerar resumo de investimentos");
            }
        }

        /// <summary>
        /// Gets available investment product rules
        /// </summary>
        [HttpGet("ProdutoRegras")]
        public async Task<IActionResult> GetProdutoRegras()
        {
            // Returns only active, non-deleted rules, ordered by Ordem; the list is the same for
            // every user.
            var regras = await _context.InvestimentoProdutoRegras
                .Where(r => r.Ativo && !r.IsDeleted)
                .OrderBy(r => r.Ordem)
                .ToListAsync();

            return Ok(regras);
        }

        /// <summary>
        /// Gets current reference rates (CDI, SELIC, TR, IPCA)
        /// </summary>
        [HttpGet("TaxasReferencia")]
        public async Task<IActionResult> GetTaxasReferencia()
        {
            // Get latest rates for each indexer
            var taxas = await _context.InvestimentoTaxasReferencia
                .Where(t => !t.IsDeleted)
                .GroupBy(t => t.TaxaIndexador)
                .Select(g => g.OrderByDescending(t => t.TaxaMesAno).First())
                .ToListAsync();

            // taxas holds, for each TaxaIndexador, the non-deleted row with the latest TaxaMesAno;
            // when two rows share that month, the ordering does not fix which one is returned.
            return Ok(taxas);
        }

        /// <summary>
        /// Simulate investment return (tool only, doesn't save)
        /// </summary>
        [HttpGet("Simular")]
        public async Task<IActionResult> Simular(
            decimal inicial, 
            decimal mensal, 
            int meses,
            string produto,
            string indexador,
            decimal taxa,
            decimal? taxaPre = null)
        {
            // Zero or negative meses is rejected; with no months, the Last call after the loop
            // would have nothing to read.
            if (meses <= 0) return BadRequest("O prazo deve ser maior que zero.");

            try
            {
                var result = new SimulationResultDTO { Meses = new List<SimulationMonthDTO>() };
                
                // saldoAtual is the gross running balance: it carries yield and deposits forward
                // but never subtracts IR or IOF, which are only charged on redemption.
                decimal saldoAtual = inicial;
                // The simulated calendar starts at DateTime.Today, the server's local date.
                DateTime dataReferencia = DateTime.Today;
                // IR e IOF só saem no resgate, e cada aporte paga pelo prazo em que ficou aplicado (o
                // inicial desde o início, cada mensal desde o fim do seu mês). fatores[j] é o
                // crescimento bruto do início ao fim do mês j; impostos[j], a fração do rendimento que
                // um resgate após j meses paga de IR e de IOF.
                var fatores = new List<decimal> { 1m };
                // Index 0 stands for zero months held, with growth factor 1 and no tax, so
                // fatores[mes] / fatores[0] is the growth over the whole span.
                var impostos = new List<(decimal IR, decimal IOF)> { (0m, 0m) };
                
                // The calculator runs once per month and the inner loop visits every earlier
                // deposit, so the work grows with the square of meses.
                for (int mes = 1; mes <= meses; mes++)
                {
                    // Rendimento de 1 real aplicado no início e resgatado no fim do mês (meses de
                    // calendário, como em Comparar)
                    var yieldResult = await _yieldCalculator.CalculateYieldAsync(
                        dataReferencia, 
                        dataReferencia.AddMonths(mes), 
                        1m, 
                        produto, 
                        indexador, 
                        taxa, 
                        taxaPre);
                    // Each call covers the span from the start date, so fatores[mes] is cumulative
                    // growth, and a single month's growth is the ratio of consecutive factors.
                    fatores.Add(1m + yieldResult.GrossYield);
                    // Keeping IR and IOF as fractions of the gross yield lets them scale to any
                    // amount held for that many months; with no gross yield, both fractions are
                    // set to 0 to avoid dividing by zero.
                    impostos.Add(yieldResult.GrossYield != 0m ? (yieldResult.IRValue / yieldResult.GrossYield, yieldResult.IOFValue / yieldResult.GrossYield) : (0m, 0m));

                    // IR e IOF de um resgate no fim deste mês, aporte a aporte
                    decimal ir = 0m, iof = 0m;
                    // k = 0 is the initial amount, held all mes months; k >= 1 is the monthly
                    // deposit made at the end of month k, held mes - k months, which grows by
                    // fatores[mes] / fatores[k] and is taxed at the fractions for mes - k months.
                    // The deposit made at the end of month mes has earned nothing yet and is left
                    // out.
                    for (int k = 0; k < mes; k++)
                    {
                        // Example: inicial 1000, mensal 100, fatores[1] = 1.01 and fatores[2] =
                        // 1.0201; at mes = 2, the initial amount earns 20.10 and the first monthly
                        // deposit earns 1.00, taxed with impostos[2] and impostos[1] respectively.
                        decimal rendimento = (k == 0 ? inicial : mensal) * (fatores[mes] / fatores[k] - 1m);
                        ir += rendimento * impostos[mes - k].IR;
                        iof += rendimento * impostos[mes - k].IOF;
                    }
                    // This month's gross yield is on the running balance only; this month's
                    // deposit is added afterwards, so it starts earning next month, which matches
                    // the k loop above.
                    decimal rendimentoBruto = saldoAtual * (fatores[mes] / fatores[mes - 1] - 1m);
                        
                    // SaldoLiquido subtracts the taxes of a full redemption at the end of this
                    // month, not taxes summed over earlier months.
                    var monthData = new SimulationMonthDTO
                    {
                        Mes = mes,
                        SaldoInicial = saldoAtual,
                        Aporte = mensal,
                        RendimentoBruto = rendimentoBruto,
                        SaldoBruto = saldoAtual + rendimentoBruto + mensal,
                        IR = ir,
                        IOF = iof,
                        SaldoLiquido = saldoAtual + rendimentoBruto + mensal - ir - iof
                    };
                    
                    result.Meses.Add(monthData);
                    
                    // Preparar saldo para o próximo mês (bruto + aporte)
                    saldoAtual = monthData.SaldoBruto;
                }
                
                // meses >= 1 was checked, so at least one month is present here.
                var last = result.Meses.Last();
                result.ValorFinalBruto = last.SaldoBruto;
                result.ValorFinalLiquido = last.SaldoLiquido;
                // TotalInvestido counts the initial amount and every monthly deposit, including
                // the last month's, which has not earned yet; TotalRendimentoLiquido is therefore
                // the final net balance minus everything paid in.
                result.TotalInvestido = inicial + (mensal * meses);
                // The sum of the monthly gross yields equals ValorFinalBruto minus TotalInvestido,
                // since each month's SaldoBruto adds exactly its yield and its deposit.
                result.TotalRendimentoBruto = result.Meses.Sum(m => m.RendimentoBruto);
                // O IR e o IOF de cada mês já são os de um resgate nele
                result.TotalIR = last.IR;
                result.TotalIOF = last.IOF;
                result.TotalRendimentoLiquido = result.ValorFinalLiquido - result.TotalInvestido;
                
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Calculator failures are logged and answered with a 500 and a generic message; no
                // partial result is returned.
                _logger.LogError(ex, "[INVESTIMENTOS] Error simulating investment");
                return StatusCode(500, "Erro ao processar simulação");
            }
        }
        /// <summary>
        /// Gets detailed information and aportes for a specific investment asset
        /// </summary>
        [HttpGet("Asset/{id}")]
        public async Task<IActionResult> GetAssetDetail(int id)
        {
            // The id from the claims scopes the account lookup, so an account that belongs to
            // another user gives 404, the same as one that does not exist.
            var usuarioId = GetUsuarioId();

            // ContaId is a short, so ids outside its range cannot match; they return 404 before
            // the cast, which would otherwise wrap around.
            if (id < short.MinValue || id > short.MaxValue) return NotFound();
            var shortId = (short)id;

            // Banco is included for BancoNome and LogoUrl in the result; this lookup does not
            // filter on ContaTipo.
            var conta = await _context.Conta
                .Include(c => c.Banco)
                .FirstOrDefaultAsync(c => c.ContaId == shortId && c.UsuarioId == usuarioId && !c.IsDeleted);

            if (conta == null) return NotFound();

            var today = DateTimeHelper.Today;

            // Same fallbacks as GetSummary, so both endpoints price an account with the same
            // parameters.
            var productCode = conta.InvestimentoProduto ?? "CDB";
            var indexer     = conta.InvestimentoIndexador ?? "CDI";
            var ratePct     = conta.InvestimentoTaxaPct ?? 100m;
            var ratePre     = conta.InvestimentoTaxaPre;

            var aportes = new List<(DateTime Data, decimal Valor)>();

            // Aporte inicial (saldo de abertura da conta)
            if (conta.ContaSaldoInicial > 0)
                aportes.Add((conta.InvestimentoDataInicio ?? today, conta.ContaSaldoInicial));

            // Same movement filters as GetSummary, limited to this account.
            var movs = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.ContaId == shortId &&
                            m.MovimentacaoDespfixa != true &&
                            m.MovimentacaoData <= today &&
                            (m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M"))
                .OrderBy(m => m.MovimentacaoData)
                .ToListAsync();

            // Sepração entre aportes (depósitos > 0) e retiradas (valores < 0)
            var receitasBanco = new List<(DateTime Data, decimal Valor)>();
            foreach (var m in movs)
            {
                // Ignora lançamentos de controle (espelho de transferência)
                // Esses representam transferências entre contas e não devem aparecer
                // como movimentações diretas da conta de investimento
                if (m.MovimentacaoControle) continue;

                // Withdrawals are stored as positive amounts for the slot loop; zero-valued
                // movements go into neither list.
                if (m.MovimentacaoValor > 0)
                    aportes.Add((m.MovimentacaoData, m.MovimentacaoValor));
                else if (m.MovimentacaoValor < 0)
                    receitasBanco.Add((m.MovimentacaoData, Math.Abs(m.MovimentacaoValor)));
            }

            // 1) Cria "slots" de capital ordenados por data (com saldo disponível e valor original)
            var slots = aportes
                .OrderBy(a => a.Data)
                .Select(a => (Data: a.Data, SaldoOriginal: a.Valor, SaldoDisponivel: a.Valor, DataArquivamento: (DateTime?)null))
                .ToList();

            // 2) Consome slots disponíveis FIFO proporcionalmente à retirada
            //    e registra a data de arquivamento sempre que o slot zera.
            foreach (var retirada in receitasBanco.OrderBy(r => r.Data))
            {
                // Withdrawals are applied in date order, each taking from the oldest slot that
                // still has balance; the slot's date is not compared with the withdrawal's date,
                // and any amount left once every slot is empty is dropped.
                var restante = retirada.Valor;
                for (int i = 0; i < slots.Count && restante > 0; i++)
                {
                    // Slots are value tuples, so each changed copy has to be written back to
                    // slots[i]; changing slot alone would leave the list as it was.
                    var slot = slots[i];
                    if (slot.SaldoDisponivel <= 0) continue;

                    if (slot.SaldoDisponivel <= restante)
                    {
                        restante -= slot.SaldoDisponivel;
                        // A fully consumed slot keeps the withdrawal date, which later ends its
                        // yield period.
                        slots[i] = (slot.Data, slot.SaldoOriginal, 0m, retirada.Data); // arquivado total
                    }
                    else
                    {
                        // A partial withdrawal leaves the slot open, with a smaller balance and no
                        // archive date.
                        slots[i] = (slot.Data, slot.SaldoOriginal, slot.SaldoDisponivel - restante, slot.DataArquivamento);
                        restante = 0;
                    }
                }
            }

            // Because every withdrawal takes from the oldest slots first, the balances left here
            // match what AportesRestantes gives for the total withdrawn, so the totals agree with
            // GetSummary.
            decimal totalPrincipal = 0;
            decimal totalGrossYield = 0;
            decimal totalIR = 0;
            decimal totalIOF = 0;
            decimal totalNetYield = 0;
            int maxDays = 0;
            var aporteDetails = new List<AporteDetalheDTO>();

            foreach (var slot in slots)
            {
                // Ignora aportes futuros
                if (slot.Data > today) continue;

                // Ignora slots sem saldo que nunca foram arquivados
                if (slot.SaldoDisponivel <= 0 && slot.DataArquivamento == null) continue;

                // Archived slots are priced on their original amount from their date to the day
                // they were emptied; open slots are priced on what remains, from their date to
                // today. Example: 1000 deposited on 1 January and fully withdrawn on 1 March is
                // priced over those two months on 1000.
                var dataFimCalculo = slot.DataArquivamento ?? today;
                var saldoBaseCalculo = slot.DataArquivamento != null ? slot.SaldoOriginal : slot.SaldoDisponivel;

                if (saldoBaseCalculo <= 0 && slot.DataArquivamento == null) continue;

                var yieldResult = await _yieldCalculator.CalculateYieldAsync(
                    slot.Data, dataFimCalculo, saldoBaseCalculo > 0 ? saldoBaseCalculo : slot.SaldoOriginal, 
                    productCode, indexer, ratePct, ratePre);

                // Only slots still holding money feed the totals; archived slots appear in the
                // list as history, with their original value and holding days but zeroed yields.
                if (slot.SaldoDisponivel > 0)
                {
                    totalPrincipal  += slot.SaldoDisponivel;
                    totalGrossYield += yieldResult.GrossYield;
                    totalIR         += yieldResult.IRValue;
                    totalIOF        += yieldResult.IOFValue;
                    totalNetYield   += yieldResult.NetYield;
                    if ((int)yieldResult.Days > maxDays) 
                        maxDays = (int)yieldResult.Days;
                }

                aporteDetails.Add(new AporteDetalheDTO
                {
                    Data = slot.Data,
                    Valor = slot.SaldoDisponivel > 0 ? slot.SaldoDisponivel : slot.SaldoOriginal, // O valor original consumido no momento, exibido como histórico de lastro
                    Dias = (int)yieldResult.Days,
                    RendimentoBruto = slot.SaldoDisponivel > 0 ? yieldResult.GrossYield : 0m,
                    IR = slot.SaldoDisponivel > 0 ? yieldResult.IRValue : 0m,
                    IOF = slot.SaldoDisponivel > 0 ? yieldResult.IOFValue : 0m,
                    RendimentoLiquido = slot.SaldoDisponivel > 0 ? yieldResult.NetYield : 0m,
                    SaldoLiquido = slot.SaldoDisponivel > 0 ? yieldResult.NetAmount : 0m
                });
            }

            // Unlike GetSummary items, this result also carries BancoNome and LogoUrl, which are
            // null when the account has no Banco.
            var result = new InvestmentItemDTO
            {
                ContaId         = conta.ContaId,
                Nome            = conta.ContaDes,
                Produto         = conta.InvestimentoProduto,
                Indexador       = conta.InvestimentoIndexador,
                TaxaPct         = conta.InvestimentoTaxaPct ?? 0,
                SaldoPrincipal  = totalPrincipal,
                RendimentoBruto = totalGrossYield,
                IR              = totalIR,
                IOF             = totalIOF,

                RendimentoLiquido = totalNetYield,

                SaldoLiquido    = totalPrincipal + totalNetYield,
                DataInicio      = conta.InvestimentoDataInicio,
                Vencimento      = conta.InvestimentoVencimento,
                BancoNome       = conta.Banco?.BancoNome,
                LogoUrl         = conta.Banco?.LogoUrl,
                Dias            = maxDays,
                Aportes         = aporteDetails
            };

            return Ok(result);
        }

        /// <summary>
        /// Gets IRPF annual report data (end of year balances and discriminação)
        /// </summary>
        [HttpGet("IRPFReport")]
        public async Task<IActionResult> GetIRPFReport(int ano)
        {
            // The id from the claims scopes the account query; ano comes straight from the query
            // string.
            var usuarioId = GetUsuarioId();

            try
            {
                var report = new InvestmentIRPFReportDTO { AnoCalendario = ano };
                // Building these dates throws for years with no valid 31 December in the year or
                // the year before (for example ano = 1, whose previous year is 0); the exception
                // lands in the catch and gives a 500.
                var dataFim = new DateTime(ano, 12, 31);
                
                // Data do fim do ano anterior
                var dataFimAnterior = new DateTime(ano - 1, 12, 31);

                var contas = await _context.Conta
                    .Include(c => c.Banco)
                    .Where(c => c.UsuarioId == usuarioId && c.ContaTipo == "I" && !c.IsDeleted)
                    .OrderBy(c => c.ContaId)
                    .ToListAsync();

                var contaIds = contas.Select(c => c.ContaId).ToList();

                // Unlike GetSummary, there is no cut-off at today: both year-end passes below
                // filter by date themselves, so later movements are loaded but only counted where
                // their dates allow.
                var movs = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && 
                                m.ContaId.HasValue && contaIds.Contains(m.ContaId.Value) && 
                                m.MovimentacaoDespfixa != true &&
                                (m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M"))
                    .OrderBy(m => m.MovimentacaoData)
                    .ToListAsync();

                var movsByAccount = movs
                    .GroupBy(m => m.ContaId!.Value)
                    .ToDictionary(g => g.Key, g => g.ToList());

                foreach (var conta in contas)
                {
                    var productCode = conta.InvestimentoProduto ?? "CDB";
                    var indexer     = conta.InvestimentoIndexador ?? "CDI";
                    var ratePct     = conta.InvestimentoTaxaPct ?? 100m;
                    var ratePre     = conta.InvestimentoTaxaPre;

                    var aportes = new List<(DateTime Data, decimal Valor)>();
                    // Without a start date, the opening balance is dated this year's 31 December,
                    // so it counts at that date with no yield and is skipped at the previous year
                    // end.
                    if (conta.ContaSaldoInicial > 0)
                        aportes.Add((conta.InvestimentoDataInicio ?? dataFim, conta.ContaSaldoInicial));
                    // movList stays in scope for ResgatesAte; when the account has no movements,
                    // TryGetValue leaves it null, and ResgatesAte then returns 0.
                    if (movsByAccount.TryGetValue(conta.ContaId, out var movList))
                        foreach (var m in movList)
                            if (!m.MovimentacaoControle && m.MovimentacaoValor > 0)
                                aportes.Add((m.MovimentacaoData, m.MovimentacaoValor));
                    // Saídas (resgates) até a data consomem os aportes mais antigos primeiro, como no resumo da carteira.
                    decimal ResgatesAte(DateTime data) =>
                        movList?.Where(m => m.MovimentacaoValor < 0 && !m.MovimentacaoControle && m.MovimentacaoData <= data).Sum(m => m.MovimentacaoValor) ?? 0;

                    // 1. Cálculo em 31/12 (Ano Calendário)
                    decimal saldo3112 = 0;
                    // InvestimentoDataInicio > dataFim is false when the date is null, so the
                    // block runs both when the start is on or before 31 December and when it is
                    // missing; a start after that date leaves the balance at 0.
                    if (!(conta.InvestimentoDataInicio > dataFim)) // sem data de início: o saldo inicial conta em 31/12 (acima)
                    {
                        // Withdrawals up to the cut-off, negated to a positive amount, reduce the
                        // oldest deposits first; each remaining deposit is then priced to 31
                        // December, and its NetAmount, after IR and IOF, is added.
                        foreach (var aporte in AportesRestantes(aportes, -ResgatesAte(dataFim)))
                        {
                            var aporteData = aporte.Data;
                            var aporteValor = aporte.Valor;
                            // Deposits made after the cut-off and deposits fully consumed by
                            // earlier withdrawals are skipped.
                            if (aporteData > dataFim || aporteValor <= 0) continue;
                            
                            var yieldResult = await _yieldCalculator.CalculateYieldAsync(aporteData, dataFim, aporteValor, productCode, indexer, ratePct, ratePre);
                            saldo3112 += yieldResult.NetAmount;
                        }
                    }

                    // 2. Cálculo em 31/12 do Ano Anterior
                    decimal saldo3112Ant = 0;
                    // The same steps at the previous 31 December. Withdrawals are cut at that
                    // date, so 1000 deposited in the previous year and 400 withdrawn during ano
                    // price 1000 for SaldoAnoAnterior and 600 for SaldoAnoCalendario.
                    if (!(conta.InvestimentoDataInicio > dataFimAnterior))
                    {
                        foreach (var aporte in AportesRestantes(aportes, -ResgatesAte(dataFimAnterior)))
                        {
                            var aporteData = aporte.Data;
                            var aporteValor = aporte.Valor;
                            if (aporteData > dataFimAnterior || aporteValor <= 0) continue;
                            
                            var yieldResult = await _yieldCalculator.CalculateYieldAsync(aporteData, dataFimAnterior, aporteValor, productCode, indexer, ratePct, ratePre);
                            saldo3112Ant += yieldResult.NetAmount;
                        }
                    }

                    // Adiciona o ativo ao relatório IRPF (Bem e Direito - Cód 06)
                    report.BensEDireitos.Add(new IRPFAssetDTO
                    {
                        Codigo = "06", // Aplicações e Investimentos
                        Instituicao = conta.Banco?.BancoNome ?? "Financeira",
                        Descriminacao = $"{conta.InvestimentoProduto} {conta.InvestimentoIndexador} {conta.InvestimentoTaxaPct?.ToString("F2")}% - {conta.ContaDes}",
                        SaldoAnoAnterior = saldo3112Ant,
                        SaldoAnoCalendario = saldo3112
                    });
                }

                // The report holds one BensEDireitos entry per investment account, in ContaId
                // order; a null product, indexer or rate leaves a blank gap in Descriminacao, and
                // the rate is shown with two decimals in the current culture.
                return Ok(report);
            }
            catch (Exception ex)
            {
                // Errors are logged with the requested year and answered with a 500 and a generic
                // message.
                _logger.LogError(ex, "[IRPF] Error generating IRPF Report for {Year}", ano);
                return StatusCode(500, "Erro ao gerar relatório IRPF");
            }
        }
        /// <summary>
        /// Retorna a tabela progressiva do IR (ano mais recente disponível)
        /// </summary>
        [HttpGet("TabelaIRProgressiva")]
        public async Task<IActionResult> GetTabelaIRProgressiva()
        {
            // Returns every non-deleted row of every AnoVigencia, newest year first and by
            // FaixaOrdem within a year; no year filter is applied.
            var tabela = await _context.IRPFTabelaProgressiva
                .Where(t => !t.IsDeleted)
                .OrderByDescending(t => t.AnoVigencia)
                .ThenBy(t => t.FaixaOrdem)
                .ToListAsync();

            return Ok(tabela);
        }

        /// <summary>
        /// Retorna a tabela do Redutor Mensal do IR (ano mais recente disponível)
        /// </summary>
        [HttpGet("RedutorIR")]
        public async Task<IActionResult> GetRedutorIR()
        {
            // Like the progressive table, this returns all non-deleted years, newest first and by
            // FaixaOrdem within a year, with no filter on AnoVigencia.
            var redutor = await _context.IRPFRedutorMensal
                .Where(r => !r.IsDeleted)
                .OrderByDescending(r => r.AnoVigencia)
                .ThenBy(r => r.FaixaOrdem)
                .ToListAsync();

            return Ok(redutor);
        }

        /// <summary>
        /// Compara múltiplos produtos usando o mesmo cenário
        /// </summary>
        [HttpGet("Comparar")]
        public async Task<IActionResult> Comparar(
            [FromQuery] decimal inicial,
            [FromQuery] int meses,
            [FromQuery] string props) // Formato: "CDB:CDI:110|LCA:CDI:90|TD:IPCA:0"
        {
            // Each '|' entry is read as product:indexer:rate; extra parts are ignored and entries
            // with fewer than three parts are skipped, so props made only of malformed entries
            // returns an empty Resultados.
            if (string.IsNullOrEmpty(props)) return BadRequest("Informe os produtos para comparação.");

            var result = new InvestmentComparisonDTO { ValorInicial = inicial, Meses = meses };
            var productsRaw = props.Split('|');

            foreach (var pRaw in productsRaw)
            {
                var parts = pRaw.Split(':');
                if (parts.Length < 3) continue;

                var produto = parts[0];
                var indexador = parts[1];
                // The rate is parsed with the invariant culture, so a decimal point is expected; a
                // value that does not parse leaves taxa at 0, and the product is still compared.
                decimal.TryParse(parts[2], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal taxa);

                // All products share the same start, end and inicial, span calendar months from
                // today as Simular does, and get no pre-fixed rate, so the entries differ only in
                // product, indexer and rate.
                var calc = await _yieldCalculator.CalculateYieldAsync(
                    DateTime.Today, 
                    DateTime.Today.AddMonths(meses), 
                    inicial, 
                    produto, 
                    indexador, 
                    taxa);

                // AliquotaMedia is IR as a percentage of gross yield over the whole period, and 0
                // unless gross yield is positive; TaxaEquivalenteIsenta is net yield as a
                // percentage of inicial over the whole period, not annualized, and 0 when inicial
                // is 0.
                result.Resultados.Add(new ComparisonItemDTO
                {
                    Nome = $"{produto} {taxa}% {indexador}",
                    Produto = produto,
                    TaxaPct = taxa,
                    Indexador = indexador,
                    ValorFinalBruto = calc.InitialAmount + calc.GrossYield,
                    ValorFinalLiquido = calc.NetAmount,
                    RendimentoLiquidoTotal = calc.NetYield,
                    // Alíquota média pode ser calculada se tivéssemos o detalhamento de todos os dias, 
                    // mas aqui vamos usar a alíquota final da tabela regressiva como referência
                    AliquotaMedia = calc.GrossYield > 0 ? (calc.IRValue / calc.GrossYield) * 100 : 0,
                    // Taxa equivalente LCI isenta = Rendimento Líquido / Valor Inicial
                    TaxaEquivalenteIsenta = inicial != 0 ? (calc.NetYield / inicial) * 100 : 0
                });
            }

            // Determina o vencedor (maior valor líquido final)
            if (result.Resultados.Any())
            {
                // OrderByDescending keeps input order among equal values, so on a tie the product
                // listed first in props wins, and only one item is ever marked.
                var winner = result.Resultados.OrderByDescending(r => r.ValorFinalLiquido).First();
                winner.IsVencedor = true;
            }

            return Ok(result);
        }
    }
}
