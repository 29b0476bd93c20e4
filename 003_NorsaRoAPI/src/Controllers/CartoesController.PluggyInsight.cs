using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Dashboard de Cartões — expõe o snapshot do Pluggy oficial (saldo do provedor vs. dívida
/// real do app = soma de movimentações da fatura corrente) com cálculo da diferença.
/// </summary>
/// <remarks>
/// <para><b>Entitlement:</b> os campos Pluggy/diferença só saem para o plano Premium.
/// Free retorna <c>IsPremium=false</c> e itens de cartão vazios — o app renderiza paywall.</para>
/// <para><b>Política de perímetro:</b> o cálculo de "Valor dívida App" replica os critérios
/// de exibição da fatura (tag AJUSTE/AJUSTE_FATURA, categoria "Ajuste de Saldo" excluídas;
/// valores positivos de transferência — tag TRANSFERENCIA, categoria com "Transfer" ou
/// Categoria com CategoriaTipo=T — excluídos).
/// </para>
/// </remarks>
public partial class CartoesController : ControllerBase
{
    /// <summary>Resumo Pluggy + diferença entre saldo do provedor e dívida do app.</summary>
    /// <param name="contaId">Id da conta de cartão (tipo R) do DROP DOWN do app.</param>
    /// <param name="ownerUsuarioId">Opcional: conta-pai para ver cartão da linha (admin).</param>
    /// <response code="200">Insight do cartão (campos Pluggy nulos se não vinculado).</response>
    /// <response code="404">Conta não encontrada.</response>
    /// <response code="400">Conta não é cartão de crédito.</response>
    [HttpGet("{contaId}/pluggy-insight")]
    [EnableRateLimiting("general")]
    public async Task<ActionResult<CartaoInsightDTO>> GetPluggyInsight(
        short contaId, [FromQuery] short? ownerUsuarioId = null)
    {
        // The caller's id comes from the token; ownerUsuarioId is only a request, and
        // ResolveCardOwnerAsync decides whose card may be read, answering 403 when it yields null.
        var usrTok = GetUsuarioId();
        var owner = await ResolveCardOwnerAsync(usrTok, ownerUsuarioId, contaId, false);
        if (owner == null)
            return Forbid();
        var usuarioIdEf = owner.Value;

        // Filtering by the resolved owner as well as contaId means a card id belonging to another
        // user returns 404 instead of leaking its data.
        var conta = await _context.Conta.FirstOrDefaultAsync(c =>
            c.ContaId == contaId && c.UsuarioId == usuarioIdEf && !c.IsDeleted);
        if (conta == null)
            return NotFound($"Conta {contaId} não encontrada");
        // ContaTipo is trimmed before comparing because the stored code may carry padding; any
        // type other than R is rejected.
        if (conta.ContaTipo?.Trim() != "R")
            return BadRequest("Endpoint é exclusivo para cartão de crédito");

        // The entitlement check runs only after ownership and type, so free users still get 404 or
        // 400 for bad ids rather than a paywall.
        var entitlements = await _entitlements.GetAsync(usuarioIdEf);
        if (!entitlements.PremiumFeatures)
        {
            // Free: retorno enxuto, sem payload Pluggy.
            return Ok(new CartaoInsightDTO
            {
                ContaId = contaId,
                HasPluggy = false,
                IsPremium = false
            });
        }

        // Fechamento is the closing day of the month used for both the rollover and the invoice
        // period below.
        var fechamento = FaturaRules.NormalizarFechamento(conta.ContaFechamentofatura);

        var hoje = DateTimeHelper.Now;

        // Consistência com dashboard/MovimentacoesController: rolagem automática após o
        // dia de fechamento puxa o cartão para o mês calendário seguinte.
        var referencia = hoje.Day > fechamento ? hoje.AddMonths(1) : hoje;
        // Encoded as YYYYMM, e.g. 15 March with closing day 10 rolls to April and gives 202504.
        var mesAnoBio = referencia.Year * 100 + referencia.Month;
        var (dataIni, dataFim) = GetPeriodoFatura(mesAnoBio, fechamento);

        // Valor dívida App: janela MovimentacaoFaturaMesano OU data contida no período,
        // com filtros tag/categoria de exibição — somado aos fixos virtuais.
        var somaReais = await _context.Movimentacaos
            .Where(m =>
                m.UsuarioId == usuarioIdEf
                && !m.IsDeleted
                && m.ContaId == contaId
                && (
                    m.MovimentacaoFaturaMesano == mesAnoBio
                    || (
                        m.MovimentacaoFaturaMesano == null
                        && m.MovimentacaoData >= dataIni
                        && m.MovimentacaoData <= dataFim
                    )
                )
                && m.MovimentacaoTag != "AJUSTE"
                && m.MovimentacaoTag != "AJUSTE_FATURA"
                && m.MovimentacaoCategoria != "Ajuste de Saldo"
                && !(
                    (
                        m.MovimentacaoTag == "TRANSFERENCIA"
                        || (m.MovimentacaoCategoria != null && m.MovimentacaoCategoria.Contains("Transfer"))
                        || (m.Categoria != null && m.Categoria.CategoriaTipo == "T")
                    )
                    && m.MovimentacaoValor > 0
                )
            )
            .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0m;

        // Fixed expenses not yet posted as rows are projected for the same period so the app debt
        // matches what the invoice screen shows.
        var fixosVirtuais = await GetVirtualFixedExpenses(
            usuarioIdEf, contaId, mesAnoBio, fechamento, dataIni, dataFim);
        somaReais += fixosVirtuais.Sum(v => v.MovimentacaoValor);

        // Card spending is stored as negative values, so the sign is flipped to report the invoice
        // as a positive debt.
        var appFaturaCorrente = somaReais * -1;

        // Several aggregator accounts may map to one card; balances and limits are summed, the
        // latest update time is kept and the earliest close and due dates win.
        var snapshot = await _context.PluggyAccountMappings
            .Where(p => p.UsuarioId == usuarioIdEf
                        && p.PluggyAccountType == "CREDIT"
                        && p.ContaId == contaId)
            .GroupBy(p => p.ContaId)
            .Select(g => new
            {
                PluggyBalance = g.Sum(x => x.PluggyBalance),
                PluggyBalanceUpdatedAt = g.Max(x => x.PluggyBalanceUpdatedAt),
                PluggyCreditLimit = g.Sum(x => x.PluggyCreditLimit),
                PluggyAvailableLimit = g.Sum(x => x.PluggyAvailableLimit),
                PluggyMinimumPayment = g.Sum(x => x.PluggyMinimumPayment),
                PluggyBalanceCloseDate = g.Min(x => x.PluggyBalanceCloseDate),
                PluggyBalanceDueDate = g.Min(x => x.PluggyBalanceDueDate)
            })
            .FirstOrDefaultAsync();

        // Total debt, not just the current invoice, is what the provider balance is compared
        // against.
        var valorAppDividaTotal = await SumDividaTotalRealAsync(usuarioIdEf, contaId, fechamento, mesAnoBio);

        // Sem snapshot: não compara com 0.00 (saldo desconhecido ≠ provedor zerado).
        // Saldo do provedor zerado com dívida no app: marca indisponível.
        var hasSnapshot = snapshot != null && snapshot.PluggyBalance.HasValue;
        decimal? dif = null;
        var snapshotIndisponivel = false;
        if (hasSnapshot)
        {
            // A zero provider balance while the app records debt is treated as a missing reading,
            // so no difference is reported rather than a misleading full-debt gap.
            snapshotIndisponivel = snapshot!.PluggyBalance == 0m && valorAppDividaTotal > 0;
            if (!snapshotIndisponivel)
                dif = snapshot.PluggyBalance - valorAppDividaTotal;
        }

        decimal? usedLimit = null;
        // Used limit needs both values; if either is null it stays null instead of assuming zero.
        if (hasSnapshot && snapshot!.PluggyCreditLimit != null && snapshot.PluggyAvailableLimit != null)
            usedLimit = snapshot.PluggyCreditLimit.Value - snapshot.PluggyAvailableLimit.Value;

        var updatedAt = snapshot?.PluggyBalanceUpdatedAt;
        // Staleness compares against UtcNow, so PluggyBalanceUpdatedAt is expected in UTC; a
        // snapshot with no update time is never marked stale.
        var isStale = hasSnapshot
                      && updatedAt != null
                      && (DateTime.UtcNow - updatedAt.Value).TotalHours > 24;

        var closeDateFromDb = hasSnapshot ? snapshot!.PluggyBalanceCloseDate : null;
        var dueDateFromDb = hasSnapshot ? snapshot!.PluggyBalanceDueDate : null;
        // DateOnly values become midnight DateTime with unspecified kind, carrying no time zone.
        DateTime? closeDate = closeDateFromDb.HasValue
            ? closeDateFromDb.Value.ToDateTime(TimeOnly.MinValue)
            : null;
        DateTime? dueDate = dueDateFromDb.HasValue
            ? dueDateFromDb.Value.ToDateTime(TimeOnly.MinValue)
            : null;

        // A closing or due day of null, zero or negative is flagged so the app can ask the user to
        // fill it in.
        var result = new CartaoInsightDTO
        {
            ContaId = contaId,
            MesAnoFaturaCorrente = mesAnoBio,
            ValorAppFaturaCorrente = appFaturaCorrente,
            ValorAppDividaTotal = valorAppDividaTotal,
            PluggyBalance = snapshot?.PluggyBalance,
            PluggyBalanceUpdatedAt = snapshot?.PluggyBalanceUpdatedAt,
            Diferenca = dif,
            SnapshotIndisponivel = snapshotIndisponivel,
            CreditLimit = snapshot?.PluggyCreditLimit,
            AvailableLimit = snapshot?.PluggyAvailableLimit,
            UsedLimit = usedLimit,
            MinimumPayment = snapshot?.PluggyMinimumPayment,
            CloseDate = closeDate,
            DueDate = dueDate,
            HasPluggy = hasSnapshot,
            IsStale = isStale,
            MissingFechamento = conta.ContaFechamentofatura == null || conta.ContaFechamentofatura <= 0,
            MissingVencimento = conta.ContaVencimentoFatura == null || conta.ContaVencimentoFatura <= 0,
            IsPremium = true
        };
        return Ok(result);
    }
}
