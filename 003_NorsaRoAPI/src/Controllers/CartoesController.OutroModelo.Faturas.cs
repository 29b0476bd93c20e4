/*
 * Serves a credit card's invoices through two read-only endpoints: a newest-first list of closed
 * invoices, and a detail view of one invoice. Both first ask _acesso for an owner user id; when it
 * is non-null, every movement query is narrowed to that user, and when it is null no user filter
 * applies. Which invoices are reachable is decided by the card's movements, not by a column on the
 * invoice itself. Both endpoints map the month number to a Portuguese month name through an array
 * indexed from 1.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Controllers;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public partial class CartoesController : ControllerBase
{
    // GET /api/cartoes/{contaId}/faturas
    [HttpGet("{contaId:int}/faturas")]
    public async Task<ActionResult<List<FaturaResumoDTO>>> GetFaturas(short contaId)
    {
        // Admin-lite: titular da conta vê faturas de todos os membros;
        // dependente vê apenas as suas
        var ownerUsuarioId = await _acesso.ObterOwnerUsuarioIdAsync(UsuarioId, contaId);

        var conta = await _context.Contas.FirstOrDefaultAsync(c => c.Id == contaId);
        // && binds tighter than ||, so only a missing account or a non-null TipoConta lacking both
        // spellings of "credito" is rejected; a null TipoConta passes this check.
        if (conta == null || conta.TipoConta != null && !conta.TipoConta.ToLower().Contains("credito") && !conta.TipoConta.ToLower().Contains("crédito"))
            return BadRequest(new { message = "Conta não é um cartão de crédito" });

        // The card row must exist even though the list endpoint reads nothing from it, so an
        // account without credit data returns 404 here.
        var contaCredito = await _context.ContasCredito.FirstOrDefaultAsync(cc => cc.ContaId == contaId);
        if (contaCredito == null)
            return NotFound(new { message = "Dados do cartão não encontrados" });

        // Invoice ids come from the movements on this card (deduplicated), so an invoice with no
        // movements for this card, or none for the restricted user, never appears.
        var transacoesIds = await _context.MovimentacoesCartoesCredito
            .Where(m => m.ContaCreditoId == contaId
                     && (ownerUsuarioId == null || m.UsuarioId == ownerUsuarioId)
                     && m.FaturaId != null)
            .Select(m => m.FaturaId!.Value)
            .Distinct()
            .ToListAsync();

        // Year and month are taken in UTC, so near a month boundary they can differ from the
        // user's local month.
        var hoje = DateTime.UtcNow;
        var mesAtual = hoje.Month;
        var anoAtual = hoje.Year;

        // Keeps invoices up to and including the current month. For example, in month 3 of year Y,
        // month 12 of Y-1 and month 3 of Y are kept, while month 4 of Y is dropped even if it
        // already has movements.
        var faturas = await _context.Faturas
            .Where(f => transacoesIds.Contains(f.Id))
            .Where(f =>
                f.AnoFatura < anoAtual ||
                (f.AnoFatura == anoAtual && f.MesFatura <= mesAtual) ||
                (f.AnoFatura == anoAtual && f.MesFatura == mesAtual && f.DatFechamento <= hoje)
            )
            .OrderByDescending(f => f.AnoFatura)
            .ThenByDescending(f => f.MesFatura)
            .ToListAsync();

        // Index 0 is an empty placeholder so MesFatura 1–12 indexes the matching name directly.
        var nomesMeses = new[] { "", "Janeiro", "Fevereiro", "Março", "Abril", "Maio", "Junho",
            "Julho", "Agosto", "Setembro", "Outubro", "Novembro", "Dezembro" };

        var resultado = new List<FaturaResumoDTO>();

        foreach (var fatura in faturas)
        {
            // Runs one query per invoice, collecting only rows whose TipoTransacao is exactly
            // "Débito", under the same card and user narrowing as above.
            var debitosIds = await _context.MovimentacoesCartoesCredito
                .Where(m => m.FaturaId == fatura.Id
                         && m.ContaCreditoId == contaId
                         && m.TipoTransacao == "Débito"
                         && (ownerUsuarioId == null || m.UsuarioId == ownerUsuarioId))
                .Select(m => m.Id)
                .ToListAsync();

            resultado.Add(new FaturaResumoDTO
            {
                Id = fatura.Id,
                MesFatura = fatura.MesFatura,
                AnoFatura = fatura.AnoFatura,
                NomeMes = nomesMeses[fatura.MesFatura],
                DatFechamento = fatura.DatFechamento,
                DatVencimento = fatura.DatVencimento,
                MesPagamento = fatura.MesPagamento,
                AnoPagamento = fatura.AnoPagamento,
                Pago = fatura.Pago,
                Desconsiderada = fatura.Desconsiderada,
                Aprovada = fatura.Aprovada,
                MovimentacoesDebitoIds = debitosIds
            });
        }

        // An account with no qualifying invoices yields 200 with an empty list, not 404.
        return Ok(resultado);
    }

    // GET /api/cartoes/{contaId}/faturas/{faturaId}
    [HttpGet("{contaId:int}/faturas/{faturaId:int}")]
    public async Task<ActionResult<FaturaDetalheDTO>> GetFatura(short contaId, int faturaId)
    {
        // Access is proven through movements: the invoice is found only if at least one movement
        // links it to this card (and to the owner user when one is returned).
        var ownerUsuarioId = await _acesso.ObterOwnerUsuarioIdAsync(UsuarioId, contaId);
        var faturaDaConta = await _context.MovimentacoesCartoesCredito
            .AnyAsync(m => m.FaturaId == faturaId
                        && m.ContaCreditoId == contaId
                        && (ownerUsuarioId == null || m.UsuarioId == ownerUsuarioId));
        if (!faturaDaConta)
            return NotFound(new { message = "Fatura não encontrada" });

        // This 404 uses the same message as the access check, so a foreign invoice and a missing
        // invoice look identical to the caller.
        var fatura = await _context.Faturas.FirstOrDefaultAsync(f => f.Id == faturaId);
        if (fatura == null)
            return NotFound(new { message = "Fatura não encontrada" });

        // Needed here for Limite, which the detail DTO carries.
        var contaCredito = await _context.ContasCredito.FirstOrDefaultAsync(cc => cc.ContaId == contaId);
        if (contaCredito == null)
            return NotFound(new { message = "Dados do cartão não encontrados" });

        var debitosIds = await _context.MovimentacoesCartoesCredito
            .Where(m => m.FaturaId == faturaId && m.ContaCreditoId == contaId && m.TipoTransacao == "Débito"
                     && (ownerUsuarioId == null || m.UsuarioId == ownerUsuarioId))
            .Select(m => m.Id).ToListAsync();

        // Rows whose TipoTransacao is neither "Débito" nor "Crédito" end up in neither id list.
        var creditosIds = await _context.MovimentacoesCartoesCredito
            .Where(m => m.FaturaId == faturaId && m.ContaCreditoId == contaId && m.TipoTransacao == "Crédito"
                     && (ownerUsuarioId == null || m.UsuarioId == ownerUsuarioId))
            .Select(m => m.Id).ToListAsync();

        var nomesMeses = new[] { "", "Janeiro", "Fevereiro", "Março", "Abril", "Maio", "Junho",
            "Julho", "Agosto", "Setembro", "Outubro", "Novembro", "Dezembro" };

        // Totals, interest, IOF and balances are copied from the stored invoice rather than summed
        // from the id lists, so they cover the whole invoice even when the lists are narrowed to
        // one user.
        return Ok(new FaturaDetalheDTO
        {
            Id = fatura.Id,
            MesFatura = fatura.MesFatura,
            AnoFatura = fatura.AnoFatura,
            NomeMes = nomesMeses[fatura.MesFatura],
            DatFechamento = fatura.DatFechamento,
            DatVencimento = fatura.DatVencimento,
            MesPagamento = fatura.MesPagamento,
            AnoPagamento = fatura.AnoPagamento,
            Pago = fatura.Pago,
            Desconsiderada = fatura.Desconsiderada,
            Aprovada = fatura.Aprovada,
            LimiteCartao = contaCredito.Limite,
            TotalDebitos = fatura.TotalDebitos,
            TotalCreditos = fatura.TotalCreditos,
            JurosRotativo = fatura.JurosRotativo,
            IOF = fatura.IOF,
            MultaAtraso = fatura.MultaAtraso,
            SaldoRotativoAnterior = fatura.SaldoRotativoAnterior,
            SaldoRotativoAtual = fatura.SaldoRotativoAtual,
            TaxaJurosMensal = fatura.TaxaJurosMensal,
            PercentualMinimo = fatura.PercentualMinimo,
            Observacao = fatura.Observacao,
            MovimentacoesDebitoIds = debitosIds,
            MovimentacoesCreditoIds = creditosIds
        });
    }
}
