/*
 * Handles paying a credit card's monthly fatura. It checks MesAno and the card account against the
 * caller's owner scope, then loads the unpaid fatura and a debit account with the same owner.
 * Inside one database transaction it records a payment Movimentacao and marks the cycle's debit
 * movements, the fatura and the account's credit record as paid, then commits. An early return
 * after the transaction starts disposes it uncommitted, so nothing saved before that point is
 * kept.
 */
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Security.Claims;

namespace NorsaRo.API.Controllers;

public partial class CartoesController : ControllerBase
{
    /// <summary>
    /// Paga a fatura de um mes/ano consolidado de um cartao de credito.
    /// Cria movimentacao de pagamento na conta de debito e marca Movimentacao/FaturaCartao como paga.
    /// </summary>
    [HttpPost("{contaId}/faturas/pagar")]
    public async Task<IActionResult> PagarFatura(
        short contaId,
        [FromBody] PagarFaturaMesAnoRequest request)
    {
        // Only the overall numeric range is checked: 122025 (December 2025) passes, and the
        // smallest accepted value, 10100, reads as month 01 of year 0100.
        if (request.MesAno < 10100 || request.MesAno > 123199)
            return BadRequest("Informe um MesAno valido no formato MMyyyy (ex.: 122025).");

        var ownerUsuarioId = await GetOwnerUsuarioIdAsync();
        // A zero owner id is rejected, while a null owner removes the owner filter from the
        // account query below.
        if (ownerUsuarioId == 0)
            return Unauthorized();

        var conta = await _context.Contas
            .AsNoTracking()
            .Where(c => c.id == contaId
                        && (ownerUsuarioId == null || c.endUsuario == ownerUsuarioId.Value)
                        && !c.flgOculto)
            .FirstOrDefaultAsync();

        if (conta == null)
            return NotFound("Conta nao encontrada.");

        if (conta.tipo != (short)TipoConta.Cartao_Credito)
            return BadRequest("A conta informada nao e um cartao de credito.");

        using var transaction = await _context.Database.BeginTransactionAsync();

        // The fatura owner is taken from the account, which also covers a null owner that passed
        // the account lookup.
        var fatura = await _context.FaturasCartao
            .FirstOrDefaultAsync(f =>
                f.endUsuario == conta.endUsuario &&
                f.endConta == contaId &&
                f.MesAno == request.MesAno);

        if (fatura == null)
            return NotFound("Fatura nao encontrada para a conta e mes/ano informados.");

        if (fatura.flgPago)
            return BadRequest("Fatura ja esta paga.");

        // Without ContaDebitoId the card account itself pays. A given id is looked up with no
        // owner or hidden filter and must then have the card account's owner.
        var contaDebito = request.ContaDebitoId.HasValue
            ? await _context.Contas.FirstOrDefaultAsync(c => c.id == request.ContaDebitoId.Value)
            : conta;

        if (contaDebito == null)
            return NotFound("Conta de debito nao encontrada.");

        if (contaDebito.endUsuario != conta.endUsuario)
            throw new UnauthorizedAccessException("Conta de debito não pertence ao mesmo usuário da fatura.");

        // Uses the request amount, else the absolute ValorReal when it is positive, otherwise the
        // absolute ValorNominal; e.g. ValorReal 0 and ValorNominal -350 give 350.
        var valorPago = request.ValorPago ?? Math.Abs(fatura.ValorReal > 0 ? fatura.ValorReal : fatura.ValorNominal);
        if (valorPago <= 0)
            return BadRequest("Nao existe valor em aberto na fatura.");

        if (!request.Credito.HasValue)
            throw new ArgumentException("Pagamento de fatura deve informar a origem do pagamento (Credito=true/false).");

        var agora = DateTime.Now;
        // A past-due fatura paid with a date before its due date is dated on the due date. For
        // example, with the due date on the 10th, today the 15th and a requested 5th, the result
        // is the 10th, while a requested 20th is kept.
        var dataHora = agora > fatura.DataVencimento && request.DataHora < fatura.DataVencimento
            ? fatura.DataVencimento
            : request.DataHora;

        // The default description takes the month and year from MesAno: 122025 / 10000 is 12 and
        // 122025 % 10000 is 2025, giving "Pagamento fatura 12/2025".
        var movPagamento = new Movimentacao
        {
            endConta = contaId,
            endConta_destino = contaDebito.id,
            endMovimentacaoRefNav = null,
            endUsuario = conta.endUsuario,

            valor = valorPago,
            descricao = request.Descricao ?? $"Pagamento fatura {fatura.MesAno / 10000}/{fatura.MesAno % 10000:00}",
            dataHora = dataHora,
            tipo = request.Credito == true ? TipoFluxo.Credito : TipoFluxo.Debito,
            categoriaId = request.CategoriaId ?? (short)CategoriaMovimentacao.Ajuste,
            flgTipoFatura = FaturaTipoMovimentacao.Pagamento,
            ExternalId = request.ExternalId,
            ExternalProvider = request.ExternalProvider
        };

        await _context.Movimentacoes.AddAsync(movPagamento);
        // Saving here, inside the transaction, gives the payment its generated id before the
        // fatura stores it.
        await _context.SaveChangesAsync();

        // Takes visible Debito and DebitoComprometido movements of the card dated within the
        // inclusive DataInicio..DataFim window. The new payment is tagged Pagamento, so it is not
        // among them.
        var movimentacoesDoCiclo = await _context.Movimentacoes
            .Where(m => m.endConta == conta.id
                        && !m.flgOculto
                        && (m.flgTipoFatura == FaturaTipoMovimentacao.Debito || m.flgTipoFatura == FaturaTipoMovimentacao.DebitoComprometido)
                        && m.dataHora >= fatura.DataInicio
                        && m.dataHora <= fatura.DataFim)
            .OrderBy(m => m.dataHora)
            .ToListAsync();

        foreach (var mov in movimentacoesDoCiclo)
        {
            // These entities are tracked, so the SaveChanges call below writes this change.
            mov.flgTipoFatura = FaturaTipoMovimentacao.Pago;
        }

        fatura.flgPago = true;
        fatura.DataPagamento = dataHora;
        fatura.endMovimentacaoPagamento = movPagamento.id;

        _context.Movimentacoes.Update(movPagamento);

        var contaCredito = await _context.ContasCredito
            .FirstOrDefaultAsync(c => c.endConta == conta.id);

        if (contaCredito != null)
        {
            contaCredito.cicloStatus = CicloStatus.Pago;
            _context.ContasCredito.Update(contaCredito);
        }

        await _context.SaveChangesAsync();
        // Detaches every tracked entity before commit; the response reads only values already held
        // in memory.
        _context.ChangeTracker.Clear();
        await transaction.CommitAsync();

        return Ok(new PagarFaturaResponse
        {
            MovimentacaoPagamentoId = movPagamento.id,
            MesAnoPago = fatura.MesAno,
            MovimentacoesVinculadas = movimentacoesDoCiclo.Count
        });
    }
}
