/*
 * Builds the detail of one card statement for a month key. It resolves whose card is being viewed,
 * loads the account and that month's payment record, and queries the owner's non-deleted movements
 * that FaturaRules assigns to the statement period. Unpaid statements also get virtual fixed
 * expenses merged in. The shown total is the positive paid amount when there is one, otherwise the
 * negated sum of the movements that make up the statement.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers
{
    public partial class CartoesController : ControllerBase
    {
        [HttpGet("{contaId}/faturas/{mesAno}")]
        public async Task<ActionResult<FaturaDetalheDTO>> GetDetalheFatura(short contaId, int mesAno, [FromQuery] short? ownerUsuarioId = null)
        {
            short usuarioLogadoId = GetUsuarioId();

            // A null owner means the caller may not see this card, so the request is refused
            // before any data is read. Every later lookup uses the resolved owner id, not the
            // logged-in id.
            var donoId = await ResolveCardOwnerAsync(usuarioLogadoId, ownerUsuarioId, contaId, false);
            if (!donoId.HasValue) return Forbid();
            short usuarioId = donoId.Value;

            // The account is found by the pair (contaId, usuarioId), so a card that belongs to
            // another user gives NotFound.
            var conta = await _context.Conta.FindAsync(contaId, usuarioId);
            if (conta == null) return NotFound();

            var fechamento = FaturaRules.NormalizarFechamento(conta.ContaFechamentofatura);

            var pagamento = await _context.ContaCreditos
                .FirstOrDefaultAsync(cc => cc.CcusuarioId == usuarioId
                                        && cc.CccontaId == contaId
                                        && cc.Ccmesano == mesAno);

            // A payment counts only if its status flag is set and its date is after 1753. A record
            // with status true but a default DateTime leaves the statement open.
            bool foiPaga = pagamento != null && pagamento.Ccstatus
                           && pagamento.CcDataPagamento.Year > 1753;

            // The normalized closing day fixes the start and end dates that PertenceAFatura uses
            // to place movements in this month.
            var (dataInicio, dataFim) = GetPeriodoFatura(mesAno, fechamento);

            var movsQuery = _context.Movimentacaos
                .Include(m => m.Categoria)
                .Include(m => m.Conta)
                .Where(m => m.UsuarioId == usuarioId
                         && !m.IsDeleted
                         && m.ContaId == contaId)
                .Where(FaturaRules.PertenceAFatura(mesAno, dataInicio, dataFim))
                .Where(FaturaRules.ComporFatura)
                .OrderByDescending(m => m.MovimentacaoData)
                .ThenByDescending(m => m.MovimentacaoId);

            var transacoes = await movsQuery
                .Select(m => new MovimentacaoResponseDTO
                {
                    MovimentacaoId = m.MovimentacaoId,
                    MovimentacaoData = m.MovimentacaoData,
                    MovimentacaoDesc = m.MovimentacaoDesc,
                    MovimentacaoValor = m.MovimentacaoValor,
                    MovimentacaoCategoria = m.MovimentacaoCategoria,
                    MovimentacaoSubcategoria = m.MovimentacaoSubcategoria,
                    MovimentacaoConta = m.MovimentacaoConta,
                    MovimentacaoTag = m.MovimentacaoTag,
                    MovimentacaoParcatual = m.MovimentacaoParcatual,
                    MovimentacaoParcTot = m.MovimentacaoParcTot,
                    MovimentacaoTrfContaOrigemId = (short?)m.MovimentacaoTrfContaOrigemId,
                    MovimentacaoPagtoCart = m.MovimentacaoPagtoCart,
                    MovimentacaoControle = m.MovimentacaoControle,
                    MovimentacaoFaturaMesano = m.MovimentacaoFaturaMesano,
                    ContaId = m.ContaId,
                    CategoriaId = m.CategoriaId,
                    Categoria = m.Categoria == null ? null : new CategoriaResponseDTO
                    {
                        CategoriaId = m.Categoria.CategoriaId,
                        CategoriaDes = m.Categoria.CategoriaDes,
                        CategoriaTipo = m.Categoria.CategoriaTipo
                    },
                    Conta = m.Conta == null ? null : new ContaResponseDTO
                    {
                        ContaId = m.Conta.ContaId,
                        ContaDes = m.Conta.ContaDes,
                        ContaTipo = m.Conta.ContaTipo
                    }
                })
                .ToListAsync();

            // Merge virtual despesas fixas ativas (ContaFixa) na fatura deste cartão.
            if (!foiPaga)
            {
                var virtuais = await GetVirtualFixedExpenses(usuarioId, contaId, mesAno, fechamento, dataInicio, dataFim);
                // Sorting again after AddRange restores the database order: newest date first,
                // then higher id first.
                if (virtuais.Any()) { transacoes.AddRange(virtuais); transacoes = transacoes.OrderByDescending(t => t.MovimentacaoData).ThenByDescending(t => t.MovimentacaoId).ToList(); }
            }

            // Charges keep their stored sign and the sum is negated, so -100 and -50 give a total
            // of 150.
            var totalCalculado = transacoes.Where(FaturaRules.ComporFaturaDto).Sum(t => t.MovimentacaoValor) * -1;

            // A paid statement whose payment value is zero or missing falls back to the computed
            // total.
            var valorTotalParaExibir = (foiPaga && pagamento?.CcValorPagamento > 0)
                ? pagamento.CcValorPagamento
                : totalCalculado;

            var resposta = new FaturaDetalheDTO
            {
                ContaId = contaId,
                NomeCartao = conta.ContaDes,
                MesAno = mesAno,
                ValorTotal = valorTotalParaExibir,
                Transacoes = transacoes,
                Status = foiPaga ? "Paga" : "Aberta",
                ValorPago = pagamento?.CcValorPagamento,
                DataPagamento = pagamento != null && pagamento.CcDataPagamento.Year > 1753
                                ? pagamento.CcDataPagamento
                                : null
            };

            // The paying account is looked up under the same owner. If it isn't found, the id is
            // still returned and the name stays null.
            if (pagamento != null && pagamento.CccontaIdpagamento > 0)
            {
                var contaPagamento = await _context.Conta.FindAsync(pagamento.CccontaIdpagamento, usuarioId);
                resposta.ContaPagamentoId = pagamento.CccontaIdpagamento;
                resposta.ContaPagamentoNome = contaPagamento?.ContaDes;
            }

            return resposta;
        }
    }
}
