using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Controllers;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public partial class CartoesController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly ILogger<CartoesController> _logger;
    private readonly IInvoicePaymentTransferHelper _invoicePaymentHelper;
    private readonly Services.SharedAccount.ISharedAccountResolver _sharedResolver;
    private readonly Services.Conversao.IEntitlementService _entitlements;

    public CartoesController(AlvaVanContext context, ILogger<CartoesController> logger, IInvoicePaymentTransferHelper invoicePaymentHelper, Services.SharedAccount.ISharedAccountResolver sharedResolver, Services.Conversao.IEntitlementService entitlements)
    {
        _context = context;
        _logger = logger;
        _invoicePaymentHelper = invoicePaymentHelper;
        _sharedResolver = sharedResolver;
        _entitlements = entitlements;
    }

    private short GetUsuarioId()
    {
        var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        return short.TryParse(claim?.Value, out short id) ? id : (short)0;
    }

    /// <summary>
    /// SHARED ACCOUNT — resolve o owner da conta/cartão a acessar.
    /// Se o caller passou owner diferente do uid, exige papel que
    /// autorize o modo.
    ///
    ///   forWrite=true → somente Collaborator. Deny (null).
    ///   forWrite=false → Collaborator (write) ou Viewer (read-only).
    /// </summary>
    private async Task<short?> ResolveCardOwnerAsync(short me, short? ownerParam, short contaId, bool forWrite)
    {
        // A null or zero owner means the caller's own data, and the caller always has full access
        // to that without any role lookup.
        var owner = ownerParam.HasValue && ownerParam.Value != 0 ? ownerParam.Value : me;
        if (owner == me) return me;

        var role = await _sharedResolver.ResolveRoleAsync(me, owner, contaId);
        // Write access requires Collaborator; Viewer or any other role returns null, which callers
        // turn into Forbid.
        if (forWrite)
            return role == Services.SharedAccount.AccessRole.Collaborator ? owner : null;
        if (role == Services.SharedAccount.AccessRole.Collaborator
            || role == Services.SharedAccount.AccessRole.Viewer)
            return owner;
        return null;
    }

    /// <summary>
    /// Reconcilia o valor calculado da fatura cacheado na conta_credito com a soma real das movimentações.
    /// </summary>
    private async Task AtualizarValorFaturaCalculado(short usuarioId, short contaId, int mesAno)
    {
        var conta = await _context.Conta.FindAsync(contaId, usuarioId);
        // Only accounts whose trimmed type is "R" keep a cached bill value; any other type, or a
        // missing account, leaves ContaCreditos untouched.
        if (conta == null || conta.ContaTipo?.Trim() != "R") return;

        var diaFechamento = Services.FaturaRules.NormalizarFechamento(conta.ContaFechamentofatura);
        var (dataIni, dataFim) = GetPeriodoFatura(mesAno, diaFechamento);

        var valorCalculado = -(await _context.Movimentacaos
            .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.ContaId == contaId)
            .Where(Services.FaturaRules.PertenceAFatura(mesAno, dataIni, dataFim))
            .Where(Services.FaturaRules.ComporFatura)
            .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0m);

        var creditoLocal = await _context.ContaCreditos.FirstOrDefaultAsync(x =>
            x.CcusuarioId == usuarioId && x.CccontaId == contaId && x.Ccmesano == mesAno);

        if (creditoLocal == null)
        {
            // A missing month row is created as open (status false, position "A"), with 1753-01-01
            // standing for "no payment date", the same placeholder a reversal writes back.
            creditoLocal = new Models.ContaCredito
            {
                CcusuarioId = usuarioId,
                CccontaId = contaId,
                Ccmesano = mesAno,
                CcvalorFatCalculado = valorCalculado,
                Ccposicao = "A",
                Ccstatus = false,
                CcDataPagamento = new DateTime(1753, 1, 1)
            };
            _context.ContaCreditos.Add(creditoLocal);
        }
        else
        {
            creditoLocal.CcvalorFatCalculado = valorCalculado;
            _context.Entry(creditoLocal).State = EntityState.Modified;
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Calculates the billing period (Fatura) based on the closing day.
    /// </summary>
    private (DateTime dataIni, DateTime dataFim) GetPeriodoFatura(int mesAno, int diaFechamento)
        => Services.FaturaRules.GetPeriodoFatura(mesAno, diaFechamento);

    /// <summary>Soma ao vivo da fatura. sum * -1 = valor positivo a pagar.</summary>
    private async Task<decimal> SumFaturaLiveAsync(short owner, short contaId, int mesAno, int fechamento, bool includeVirtuals)
    {
        var (dIni, dFim) = GetPeriodoFatura(mesAno, fechamento);
        var rawSum = await _context.Movimentacaos
            .Where(m => m.UsuarioId == owner && !m.IsDeleted && m.ContaId == contaId)
            .Where(Services.FaturaRules.PertenceAFatura(mesAno, dIni, dFim))
            .Where(Services.FaturaRules.ComporFatura)
            .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0m;
        if (includeVirtuals)
        {
            var virtuals = await GetVirtualFixedExpenses(owner, contaId, mesAno, fechamento, dIni, dFim);
            rawSum += virtuals.Sum(v => v.MovimentacaoValor);
        }
        // Movements are negative and virtual shared expenses are negated totals, so flipping the
        // sign yields the positive amount due; for example, purchases of -100 and -50 plus a
        // virtual -30 give 180.
        return rawSum * -1;
    }

    /// <summary>Dívida total = soma das faturas em aberto (vivo se sem ContaCredito).</summary>
    private async Task<decimal> SumDividaTotalRealAsync(short owner, short contaId, int fechamento, int mesAnoBio)
    {
        var mesesExistentes = await _context.Movimentacaos
            .Where(m => m.UsuarioId == owner && !m.IsDeleted && m.ContaId == contaId
                && m.MovimentacaoFaturaMesano != null && m.MovimentacaoFaturaMesano > 0)
            .Select(m => m.MovimentacaoFaturaMesano!.Value)
            .Distinct()
            .ToListAsync();
        // The reference month is added even when it has no movements, and Union removes
        // duplicates, so every month is counted once.
        var mesesParaProcessar = mesesExistentes.Union(new[] { mesAnoBio }).Distinct().OrderBy(m => m).ToList();
        var total = 0m;
        foreach (var mAno in mesesParaProcessar)
        {
            var mesStatus = await _context.ContaCreditos.FirstOrDefaultAsync(x =>
                x.CcusuarioId == owner && x.CccontaId == contaId && x.Ccmesano == mAno);
            // Months with no ContaCredito row, or with an unpaid one, add their live total; paid
            // months add nothing to the debt.
            if (mesStatus == null || !mesStatus.Ccstatus)
                total += await SumFaturaLiveAsync(owner, contaId, mAno, fechamento, false);
        }
        return total;
    }

#if OUTRO_MODELO // escrito para outro modelo (GetAccessibleOwnersAsync, Conta.ContaFatAtual/IsSharedWith, CallerScope); a cópia do modelo atual é GetDashboard (CartoesController.Resumo.cs), que também atende Resumo
    [HttpGet("Resumo")]
    public async Task<ActionResult<List<CartaoResumoDTO>>> GetResumo()
    {
        var me = GetUsuarioId();
        if (me == 0) return Unauthorized();

        var ownerIds = await _sharedResolver.GetAccessibleOwnersAsync(me);

        var cartoes = await _context.Conta
            .Where(c => ownerIds.Contains(c.UsuarioId) && c.ContaTipo == "Cartão de Crédito")
            .OrderByDescending(c => c.ContaUltimamovimentacao)
            .ToListAsync();

        var resultado = new List<CartaoResumoDTO>();
        foreach(var cartao in cartoes)
        {
            // Cards of other owners are skipped unless shared with the caller or visible to them
            // through the owner's user settings.
            if (cartao.UsuarioId != me
                && !cartao.IsSharedWith
                && !cartao.User.CanSeeSharedAccountsFrom(me))
                continue;

            // SHARED ACCOUNT — valida que a role autoriza leitura do owner-alvo.
            if (cartao.UsuarioId != me
                && _sharedResolver.Enabled
                && await _sharedResolver.ResolveRoleAsync(me, cartao.UsuarioId, cartao.ContaId)
                    != Services.SharedAccount.AccessRole.Collaborator
                && await _sharedResolver.ResolveRoleAsync(me, cartao.UsuarioId, cartao.ContaId)
                    != Services.SharedAccount.AccessRole.Viewer)
                continue;

            using (AlvaVan.Infrastructure.CallerScope.WithOwner(cartao.UsuarioId))
            {
                var dia = Services.FaturaRules.NormalizarFechamento(cartao.ContaFechamentofatura);
                var now = DateTime.Today;
                // Months are encoded as year*100+month, for example March 2025 gives 202503.
                var mesAtual = now.Year * 100 + now.Month;

                var fatAtual = await SumFaturaLiveAsync(cartao.UsuarioId, cartao.ContaId, mesAtual, dia, false);

                var dataVencimento = Services.FaturaRules.CalcularPrevisaoVencimento(
                    mesAtual, Services.FaturaRules.NormalizarVencimento(cartao.ContaDiavencto));
                // Once today reaches the due date, the current bill is taken from the cached
                // calculated value instead of the live sum; with no cached row it shows 0.
                var faturaFechada = now.Date >= dataVencimento.Date;

                if (faturaFechada)
                {
                    cartao.ContaFatAtual = (await _context.ContaCreditos.FirstOrDefaultAsync(x =>
                        x.CcusuarioId == cartao.UsuarioId && x.CccontaId == cartao.ContaId && x.Ccmesano == mesAtual))
                        ?.CcvalorFatCalculado ?? 0m;
                }
                else
                {
                    cartao.ContaFatAtual = fatAtual;
                }

                // The next bill includes virtual shared expenses, while the current bill and total
                // debt use only stored movements.
                cartao.ContaFatProx = await SumFaturaLiveAsync(
                    cartao.UsuarioId, cartao.ContaId, Services.FaturaRules.ProximoMesAno(mesAtual), dia, true);

                cartao.DataFechamento = Services.FaturaRules.CalcularPrevisaoFechamento(mesAtual, dia).ToString("yyyy-MM-dd");
                cartao.DataVencimento = Services.FaturaRules.CalcularPrevisaoVencimento(
                    mesAtual, Services.FaturaRules.NormalizarVencimento(cartao.ContaDiavencto)).ToString("yyyy-MM-dd");

                cartao.ContaDividaTotal = await SumDividaTotalRealAsync(
                    cartao.UsuarioId, cartao.ContaId, dia, mesAtual);

                // SHARED ACCOUNT — anota role autorizadora e ownerName quando o cartão
                // é de outro usuário (cartao.UsuarioId != me).
                if (cartao.UsuarioId != me)
                {
                    var givenBy = await _sharedResolver.FindGivenByForRoleGateAsync(me, cartao.UsuarioId, cartao.ContaId);
                    // This gate can still drop a card that passed the earlier role check; the
                    // continue skips resultado.Add, so the card is left out of the response.
                    if (givenBy != Services.SharedAccount.AccessRole.Collaborator
                        && givenBy != Services.SharedAccount.AccessRole.Viewer)
                        continue;
                    cartao.HouseholdAccessRole = givenBy;
                    var owner = await _context.Usuarios.FindAsync(cartao.UsuarioId);
                    cartao.HouseholdOwnerName = owner?.UsuarioNome;
                }
            }

            resultado.Add(cartao);
        }

        return resultado;
    }
#endif

    [HttpGet("{contaId}/Faturas")]
    public async Task<ActionResult<List<FaturaResumoDTO>>> GetFaturas(short contaId, [FromQuery] short? ownerUsuarioId = null)
    {
        var me = GetUsuarioId();
        if (me == 0) return Unauthorized();

        var ownerParam = await ResolveCardOwnerAsync(me, ownerUsuarioId, contaId, forWrite: false);
        if (ownerParam == null) return Forbid();
        var usuarioId = ownerParam.Value;

        var conta = await _context.Conta.FindAsync(contaId, usuarioId);
        if (conta == null) return NotFound();

        var diaFechamento = Services.FaturaRules.NormalizarFechamento(conta.ContaFechamentofatura);

        var mesesExistentes = await _context.Movimentacaos
            .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.ContaId == contaId && m.MovimentacaoFaturaMesano > 0)
            .Select(m => m.MovimentacaoFaturaMesano!.Value)
            .Distinct()
            .ToListAsync();

        var mesesParaProcessar = new HashSet<int>(mesesExistentes);
        var now = DateTime.Today;
        // The current month is always processed so it can be listed even before any movement is
        // tagged with it.
        mesesParaProcessar.Add(now.Year * 100 + now.Month);

        var resultado = new List<FaturaResumoDTO>();

        foreach (var mesAno in mesesParaProcessar)
        {
            var mesStatus = await _context.ContaCreditos.FirstOrDefaultAsync(x =>
                x.CcusuarioId == usuarioId && x.CccontaId == contaId && x.Ccmesano == mesAno);

            var (dataInicio, dataFim) = GetPeriodoFatura(mesAno, diaFechamento);

            var query = _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.ContaId == contaId)
                .Where(Services.FaturaRules.PertenceAFatura(mesAno, dataInicio, dataFim))
                .Where(Services.FaturaRules.ComporFatura);

            var totalRaw = await query.SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0m;
            // Charges are stored negative, so the sum is negated to a positive amount; only an
            // unpaid month adds the virtual shared expenses.
            decimal valorFatura = totalRaw * -1;

            if (mesStatus?.Ccstatus != true)
            {
                var virtuals = await GetVirtualFixedExpenses(usuarioId, contaId, mesAno, diaFechamento, dataInicio, dataFim);
                valorFatura -= virtuals.Sum(v => v.MovimentacaoValor);
            }

            // Unpaid months totalling zero or less are left out; paid months are always listed.
            if (valorFatura > 0 || mesStatus?.Ccstatus == true)
            {
                resultado.Add(new FaturaResumoDTO
                {
                    ContaCartaoId = contaId,
                    MesAno = mesAno,
                    ValorTotal = valorFatura,
                    VencimentoPrevisto = Services.FaturaRules.CalcularPrevisaoVencimento(
                        mesAno, Services.FaturaRules.NormalizarVencimento(conta.ContaVencimentoFatura), diaFechamento),
                    Paga = mesStatus?.Ccstatus == true || totalRaw > 0,
                    Status = mesStatus?.Ccstatus == true ? "Paga" : "Aberta",
                    IsAtual = mesAno == Services.FaturaRules.CalcularFaturaMesAno(conta, Helpers.DateTimeHelper.Today)
                });
            }
        }

        // The HashSet order is not fixed, so the results are sorted with the newest month first.
        return resultado.OrderByDescending(f => f.MesAno).ToList();
    }

    [HttpPost("{contaId}/Faturas/{mesAno}/Reconcile")]
    public async Task<ActionResult<FaturaReconciliacaoDTO>> ReconcileFatura(
        short contaId,
        int mesAno,
        [FromBody] ReconciliacaoRequest request,
        [FromServices] FaturaReconciliacaoService reconService,
        [FromServices] IAiAssistantService aiService,
        [FromServices] IConfiguration config,
        [FromServices] NorsaRo.API.Services.Conversao.IPaywallResponses paywall,
        [FromQuery] short? ownerUsuarioId = null)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        // The detail call performs the owner and read-role checks itself, so Forbid and other
        // non-NotFound results fall through with a null Value and are answered as NotFound.
        var detalheResult = await GetDetalheFatura(contaId, mesAno, ownerUsuarioId);
        if (detalheResult.Result is NotFoundResult) return NotFound();

        var detalhe = detalheResult.Value;
        if (detalhe == null) return NotFound();

        var analysis = reconService.Analyze(request.ValorInformado, detalhe.ValorTotal, detalhe.Transacoes);

        // O gatilho da IA passa pelo paywall; sem IncludeAi o paywall não é consultado.
        var iaDecisao = request.IncludeAi ? await paywall.CheckAiAsync(usuarioId) : null;
        if (iaDecisao is { Allowed: false })
        {
            analysis.IaRequerPremium = true;
            analysis.IaUpgradeUrl = NorsaRo.API.Services.Conversao.PaywallUrls.Para(iaDecisao.Ent);
        }

        if (request.IncludeAi && iaDecisao is { Allowed: true })
        {
            var apiKey = config["Gemini:ApiKey"];
            if (string.IsNullOrEmpty(apiKey))
            {
                analysis.IaErro = "Integração com IA não configurada no servidor.";
            }
            else
            {
                try
                {
                    analysis.AnaliseIa = await aiService.AnalyzeFaturaDiscrepancyAsync(
                        usuarioId,
                        request.ValorInformado, 
                        detalhe.ValorTotal, 
                        detalhe.Transacoes, 
                        analysis);
                }
                catch (Exception ex) when (ex.Message == "QUOTA_EXCEEDED")
                {
                    analysis.IaQuotaExceeded = true;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[RECONCILE] AI analysis failed for user {UserId}", usuarioId);
                    analysis.IaErro = "Falha ao gerar análise com IA. Tente novamente mais tarde.";
                }
            }
        }

        return analysis;
    }

    [HttpPost("{contaId}/Faturas/{mesAno}/Pagar")]
    public async Task<IActionResult> PagarFatura(short contaId, int mesAno, [FromBody] PagarFaturaRequest request)
    {
        var me = GetUsuarioId();
        // SHARED ACCOUNT — resolve o owner do cartão; pagamento exige papel Collaborator.
        if (request.ContaCartaoId != contaId || request.MesAno != mesAno) return BadRequest("Dados inconsistentes");
        var ownerParam = await ResolveCardOwnerAsync(me, request.OwnerUsuarioId, contaId, forWrite: true);
        if (ownerParam == null)
        {
            if (_sharedResolver.Enabled) _logger.LogWarning("[PAGAR] Acesso negado: me={Me} cartao={ContaId} owner={Owner}", me, contaId, request.OwnerUsuarioId);
            return Forbid();
        }
        var usuarioId = ownerParam.Value;

        using var transaction = await _context.Database.BeginTransactionAsync();
        try 
        {
            var contaOrigem = await _context.Conta.FindAsync(request.ContaOrigemId, usuarioId);
            var contaCartao = await _context.Conta.FindAsync(contaId, usuarioId);

            if (contaOrigem == null || contaCartao == null) 
            {
                _logger.LogWarning($"[PAGAR] Conta não encontrada - Origem null: {contaOrigem == null}, Cartao null: {contaCartao == null}");
                return NotFound("Conta não encontrada");
            }

            // Calcular Valor Real da Fatura para comparação e atualização
            var diaFechamentoReal = Services.FaturaRules.NormalizarFechamento(contaCartao.ContaFechamentofatura);
            var (dataIni, dataFim) = GetPeriodoFatura(mesAno, diaFechamentoReal);
            
            // The bill total is read before the payment helper runs, so the difference reflects
            // the amount owed before this payment.
            var valorTotalFatura = (await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.ContaId == contaId)
                .Where(Services.FaturaRules.PertenceAFatura(mesAno, dataIni, dataFim))
                .Where(Services.FaturaRules.ComporFatura)
                .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0m) * -1;

            _logger.LogInformation($"[PAGAR] Valor Total Fatura: {valorTotalFatura}, Valor Pagamento: {request.ValorPagamento}");
            
            var diferenca = valorTotalFatura - request.ValorPagamento;
            _logger.LogInformation($"[PAGAR] Diferença: {diferenca}");

            var result = await _invoicePaymentHelper.CreateAsync(new InvoicePaymentInput
            {
                UsuarioId = usuarioId,
                ContaPagadora = contaOrigem,
                ContaCartao = contaCartao,
                MesAno = mesAno,
                ValorPagamento = request.ValorPagamento,
                DataPagamento = request.DataPagamento,
                ImpId = "MANUAL",
                Obs = request.Obs,
                ValorFaturaCalculado = valorTotalFatura
            });

            // SHARED ACCOUNT — se o pagamento foi registrado por outro usuário (conta
            // compartilhada), grava a autoria em MovimentacaoAutoria.
            if (me != usuarioId)
            {
                var auditAt = DateTime.UtcNow;
                foreach (var movId in new[] { result.MovDebitoId, result.MovCreditoId })
                {
                    _context.MovimentacaoAutorias.Add(new MovimentacaoAutoria
                    {
                        OwnerUsuarioId = usuarioId,
                        MovimentacaoId = movId,
                        CriadoPorUsuarioId = me,
                        DataCriacao = auditAt
                    });
                }
            }

            // Set Status = 'C' and MovimentacaoDataPagto = Data Pagamento
            var movimentacoesFatura = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.ContaId == contaId && 
                            (m.MovimentacaoFaturaMesano == mesAno || 
                             (m.MovimentacaoFaturaMesano == null && m.MovimentacaoData >= dataIni && m.MovimentacaoData <= dataFim)))
                .ToListAsync();
            
            foreach (var mov in movimentacoesFatura)
            {
                mov.MovimentacaoPosicao = "C";
                mov.MovimentacaoDataPagto = request.DataPagamento;
            }

            // Save and commit run before AtualizarValorFaturaCalculado, because that method saves
            // on its own outside the transaction.
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();

            // Atualiza o valor calculado para o mês pago
            await AtualizarValorFaturaCalculado(usuarioId, contaId, mesAno);

            // Se houve diferença significativa (sobra ou falta), atualizar o próximo mês
            // Usamos 0.01 para tolerar arredondamentos
            if (Math.Abs(diferenca) > 0.01m)
            {
                // Calcula mês seguinte (mesAno + 1, tratando virada de ano)
                int proximoMesAno = CalcularProximoMesAno(mesAno);
                await AtualizarValorFaturaCalculado(usuarioId, contaId, proximoMesAno);
            }

            return Ok(new { Message = "Pagamento registrado com sucesso" });
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            return StatusCode(500, "Erro ao processar pagamento: " + ex.Message);
        }
    }

    private int CalcularProximoMesAno(int mesAno)
    {
        // For example, 202412 becomes 202501 and 202403 becomes 202404.
        int ano = mesAno / 100;
        int mes = mesAno % 100;
        
        if (mes == 12)
        {
            return (ano + 1) * 100 + 1;
        }
        else
        {
            return ano * 100 + (mes + 1);
        }
    }

#if OUTRO_MODELO // escrito para outro modelo (MovimentacaoReferencia); a cópia do modelo atual é RevertPagamento (POST revertpagamento, CartoesController.ReverterPagamento.cs)
    [HttpPost("{contaId}/Faturas/{mesAno}/Reverter")]
    public async Task<IActionResult> ReverterFatura(short contaId, int mesAno, [FromQuery] short? ownerUsuarioId = null)
    {
        var me = GetUsuarioId();
        if (me == 0) return Unauthorized();
        var ownerParam = await ResolveCardOwnerAsync(me, ownerUsuarioId, contaId, forWrite: true);
        if (ownerParam == null) return Forbid();
        var usuarioId = ownerParam.Value;

        using var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            var status = await _context.ContaCreditos.FirstOrDefaultAsync(x => 
                x.CcusuarioId == usuarioId && x.CccontaId == contaId && x.Ccmesano == mesAno);
            // Without a status row for the month there is nothing to reverse, so no movements are
            // touched.
            if (status == null) return NotFound("Fatura não encontrada ou não paga.");

            var conta = await _context.Conta.FindAsync(contaId, usuarioId);
            var diaFechamento = Services.FaturaRules.NormalizarFechamento(conta?.ContaFechamentofatura);
            var (dataIni, dataFim) = GetPeriodoFatura(mesAno, diaFechamento);

            // 1. Find the payment movements (linked to the invoice)
            var assentosPagamento = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId && 
                       (m.MovimentacaoReferencia == $"INV_{contaId}_{mesAno}" || 
                        m.MovimentacaoReferencia == $"PAG_FAT_{contaId}_{mesAno:D6}"))
                .ToListAsync();

            if (assentosPagamento.Any())
            {
                // These payment movements are hard deleted rather than marked IsDeleted.
                _context.Movimentacaos.RemoveRange(assentosPagamento);
            }

            // 2. Revert purchase movements (set status = 'P' and clear payment date)
            var movimentacoesFatura = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.ContaId == contaId && 
                            (m.MovimentacaoFaturaMesano == mesAno || 
                             (m.MovimentacaoFaturaMesano == null && m.MovimentacaoData >= dataIni && m.MovimentacaoData <= dataFim)))
                .ToListAsync();
            
            foreach (var mov in movimentacoesFatura)
            {
                mov.MovimentacaoPosicao = "P";
                mov.MovimentacaoDataPagto = new DateTime(1753, 1, 1);
            }

            // 3. Remove the invoice status (ContaCredito)
            _context.ContaCreditos.Remove(status);

            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
            return Ok(new { Message = "Pagamento revertido. Lançamentos retornaram ao status 'P'." });
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            return StatusCode(500, "Erro ao reverter: " + ex.Message);
        }
    }
#endif

#if OUTRO_MODELO // escrito para outro modelo (TenuraContas, ExpenseBillItems, MovimentacaoReferencia); a versão do modelo atual está em CartoesController.Virtuais.cs
    private async Task<List<MovimentacaoResponseDTO>> GetVirtualFixedExpenses(
        short usuarioId, short contaId, int mesAno, int fechamento, DateTime dataIni, DateTime dataFim)
    {
        var virtuals = new List<MovimentacaoResponseDTO>();
        
        // Considera as compras dos 12 meses anteriores ao início do período (dataIni).
        var inicioDoPeriodoRoot = dataIni.AddMonths(-12); 

        var sharedRootsQuery = _context.TenuraContas
            .Where(tc => tc.OwnerUsuarioId == usuarioId && tc.ContaId == contaId && tc.Take == 1)
            .Select(tc => tc.SharedMasterGlobalBillId);

        var sharedRoots = await sharedRootsQuery.ToListAsync();
        if (!sharedRoots.Any()) 
        {
            _logger.LogInformation($"[CARTAO_VIRTUAL] Nenhuma task (Take=1) configurada para a conta {contaId}.");
            return new List<MovimentacaoResponseDTO>();
        }

        _logger.LogInformation($"[CARTAO_VIRTUAL] Consultando compras para a fatura {mesAno} (Usuario: {usuarioId}, Conta: {contaId}). Período: {inicioDoPeriodoRoot:yyyy-MM-dd} a {dataFim:yyyy-MM-dd}. Tasks detectadas: {string.Join(',', sharedRoots)}");
        
        var compras = await _context.ExpenseBillItems
            .Where(ei => sharedRoots.Contains(ei.SharedMasterGlobalBillId) && !ei.IsDeleted)
            .Where(ei => ei.ExpenseBillItemDueAt >= inicioDoPeriodoRoot && ei.ExpenseBillItemDueAt <= dataFim)
            .Where(ei => !_context.Movimentacaos.Any(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.MovimentacaoReferencia == $"SHARED_{ei.ExpenseBillItemId}"))
            .ToListAsync();
            
        _logger.LogInformation($"[CARTAO_VIRTUAL] Resultados do banco: {compras.Count} itens brutos encontrados fora de movimentacao oficial.");

        // Items are grouped by bill name, falling back to the item name and then to a fixed label;
        // each group becomes one negative pseudo movement with id 0, dated at the period end.
        foreach (var g in compras.GroupBy(c => c.GlobalBill?.GlobalBillName ?? c.ExpenseBillItemName ?? "Conta Compartilhada"))
        {
            var billName = g.Key;
            decimal total = g.Sum(x => x.ExpenseBillItemAmount);

            virtuals.Add(new MovimentacaoResponseDTO
            {
                MovimentacaoId = 0, 
                MovimentacaoValor = total * -1, 
                MovimentacaoData = dataFim, 
                MovimentacaoDescricao = $"Conta Compartilhada: {billName}",
                ContaId = contaId
            });
        }
        return virtuals;
    }
#endif
}
