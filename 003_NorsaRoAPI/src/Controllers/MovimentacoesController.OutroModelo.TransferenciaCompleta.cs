/*
 * Edits a transfer that is stored as a linked outgoing and incoming movement, along with any
 * further installment pairs that share its link code, so that all of them move to new accounts
 * with a new amount, description, date and category. It validates the request, loads both old and
 * new accounts, and requires ownership or an Editor/Owner shared role on each of them. Inside one
 * database transaction it undoes each old pair's effect on account balances, checks that the new
 * origin can cover the amount, and applies the new debit and credit. It then rewrites the movement
 * fields and recomputes derived balances before committing.
 */
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.Auth;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;
using NorsaRo.Models.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Controllers;

public partial class MovimentacoesController : ControllerBase
{
    // PUT /api/movimentacoes/{id}/transferencia-completa — edição CASCADE (origem + espelho + delta em saldo)
    [HttpPut("{id}/transferencia-completa")]
    public async Task<IActionResult> PutTransferenciaCompleta(decimal id, [FromBody] UpdateTransferenciaDTO dto)
    {
        // The route id must match the body, the amount must be positive and the two new accounts
        // must differ. Each failure returns 400 before anything is loaded.
        if (dto.Id != id)
            return BadRequest(new { mensagem = "Id da rota difere do body" });

        if (dto.Valor <= 0)
            return BadRequest(new { mensagem = "Valor deve ser maior que zero" });

        if (dto.ContaOrigemId == dto.ContaDestinoId)
            return BadRequest(new { mensagem = "Conta de origem e destino devem ser diferentes" });

        var contaOrigem = await _context.Contas.FirstOrDefaultAsync(cc => cc.id == dto.ContaOrigemId);
        if (contaOrigem == null)
            return BadRequest(new { mensagem = "Conta de origem não encontrada" });

        var contaDestino = await _context.Contas.FirstOrDefaultAsync(cc => cc.id == dto.ContaDestinoId);
        if (contaDestino == null)
            return BadRequest(new { mensagem = "Conta de destino não encontrada" });

        var movSaida = await _context.Movimentacoes.FirstOrDefaultAsync(mm => mm.id == id);
        if (movSaida == null)
            return NotFound(new { mensagem = "Movimentação de saída não encontrada" });

        // A movement with no link code is a plain entry, not one side of a transfer, so there is
        // no matching side to edit.
        if (movSaida.codigoVinculo == null)
            return BadRequest(new { mensagem = "Esta movimentação não faz parte de uma transferência" });

        var movsVinculadas = await _context.Movimentacoes
            .Where(mm => mm.codigoVinculo == movSaida.codigoVinculo)
            .ToListAsync();

        // The incoming side is the income movement in the same link group with the same
        // installment number as the outgoing one, so each installment keeps its own pair.
        var movEntrada = movsVinculadas.FirstOrDefault(mm => mm.tipo == TipoTransacao.receita && mm.parcelaNumero == movSaida.parcelaNumero);
        if (movEntrada == null)
            return BadRequest(new { mensagem = "Movimentação de entrada não encontrada" });

        // Autorização: ambas sides precisam ser do user OU shared account com role Editor+
        var usuarioId = User.FindFirst("usuarioId")!.Value!;

        // Varrer roles das contas atuais e das novas contas para o user
        var roleOrigemAtual = await GetSharedRoleAsync(usuarioId, movSaida.contaId);
        // Shared roles are looked up for both the accounts the transfer uses now and the accounts
        // it will use, because editing moves money out of the first pair and into the second.
        var roleDestinoAtual = await GetSharedRoleAsync(usuarioId, movEntrada.contaId);
        var roleOrigem = await GetSharedRoleAsync(usuarioId, dto.ContaOrigemId);
        var roleDestino = await GetSharedRoleAsync(usuarioId, dto.ContaDestinoId);

        var contaOrigemAtual = await _context.Contas.FirstOrDefaultAsync(cc => cc.id == movSaida.contaId);
        var contaDestinoAtual = await _context.Contas.FirstOrDefaultAsync(cc => cc.id == movEntrada.contaId);

        // A missing current account counts as not owned, so access to it then depends only on the
        // shared role.
        var ownOrigemAtual = contaOrigemAtual != null && contaOrigemAtual.usuarioId == usuarioId;
        var ownDestinoAtual = contaDestinoAtual != null && contaDestinoAtual.usuarioId == usuarioId;
        var ownOrigem = contaOrigem.usuarioId == usuarioId;
        var ownDestino = contaDestino.usuarioId == usuarioId;

        // Contas ATUAIS da mov e novas contas têm que ter dono OU shared >= Editor para ele autorizar qualquer mudança
        if (!ownOrigemAtual && (roleOrigemAtual != AccessRole.Editor && roleOrigemAtual != AccessRole.Owner))
            return Forbid();
        if (!ownDestinoAtual && (roleDestinoAtual != AccessRole.Editor && roleDestinoAtual != AccessRole.Owner))
            return Forbid();
        if (!ownOrigem && (roleOrigem != AccessRole.Editor && roleOrigem != AccessRole.Owner))
            return Forbid();
        if (!ownDestino && (roleDestino != AccessRole.Editor && roleDestino != AccessRole.Owner))
            return Forbid();

        // Every early return below rolls back explicitly, and any exception is caught at the end,
        // so balances and movements are either all updated or all left as they were.
        using var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            // === Reverter saldos ANTIGOS ===
            contaOrigemAtual!.saldoAtual += movSaida.valor;    // reverte saída: volta a ter o valor
            // The reverted balance is saved before the service recomputes the derived balance for
            // that account, and the same order is used for the destination.
            await _context.SaveChangesAsync();

            await _contaService.RecalcSaldoDerivadoAsync(movSaida.contaId);

            contaDestinoAtual!.saldoAtual -= movEntrada.valor; // reverte entrada
            await _context.SaveChangesAsync();

            await _contaService.RecalcSaldoDerivadoAsync(movEntrada.contaId);

            // === Gravar NOVOS saldos ===
            contaOrigem = await _context.Contas.FirstAsync(cc => cc.id == dto.ContaOrigemId);
            contaDestino = await _context.Contas.FirstAsync(cc => cc.id == dto.ContaDestinoId);

            if (contaOrigem.saldoAtual < dto.Valor)
            {
                await transaction.RollbackAsync();
                return BadRequest(new { mensagem = "Saldo insuficiente na nova conta de origem" });
            }

            // Continuing the example, 130 minus 120 leaves 80 on the origin, and the destination
            // gains 120.
            contaOrigem.saldoAtual -= dto.Valor;
            contaDestino.saldoAtual += dto.Valor;

            // For fixed accounts the derived balance simply mirrors the current balance. Other
            // accounts get it from the recalculation calls after the loop.
            if (contaOrigem.isFixed)
                contaOrigem.saldoDerivado = contaOrigem.saldoAtual;
            if (contaDestino.isFixed)
                contaDestino.saldoDerivado = contaDestino.saldoAtual;

            // === Atualizar Saída (é a "âncora" de Origem) ===
            movSaida.valor = dto.Valor;
            movSaida.descricao = dto.Descricao;
            movSaida.data = dto.Data;
            movSaida.categoriaId = dto.CategoriaId;
            // The outgoing side points at the new destination, and its own account becomes the new
            // origin.
            movSaida.origemDestinoContaId = dto.ContaDestinoId;   // atualiza refazimento
            // contaId passa a ser a nova conta de origem
            movSaida.contaId = dto.ContaOrigemId;

            // === Atualizar Entrada (é a "âncora" de Destino) ===
            movEntrada.valor = dto.Valor;
            movEntrada.descricao = dto.Descricao;
            movEntrada.data = dto.Data;
            movEntrada.categoriaId = dto.CategoriaId;
            movEntrada.contaId = dto.ContaDestinoId;             // conta da entrada muda
            movEntrada.origemDestinoContaId = dto.ContaOrigemId;  // atualiza origem da entrada

            // === Pairs extras (parcelas subsequentes) ===
            // Cada par representa um parcela. Mantém mesmo parcelaNumero/totalParcelas,
            // apenas com novo valor/descrição/data. Saldos recalculados para cada par.
            movsVinculadas.Remove(movSaida);
            // The edited pair is removed from the list so that it is not processed again as an
            // extra installment.
            movsVinculadas.Remove(movEntrada);

            // Only reserve and income movements are kept, ordered by installment number, with a
            // missing number treated as 0.
            var parcelas = movsVinculadas
                .Where(mm => mm.tipo is TipoTransacao.reserva or TipoTransacao.receita)
                .OrderBy(mm => mm.parcelaNumero ?? 0)
                .ToList();

            // Agrupa por parcelaNumero para reconstruir pairs (out, in) por parcela
            var pairs = parcelas
                .GroupBy(mm => mm.parcelaNumero ?? 0)
                .Where(gg => gg.Key > 0)
                .Select(gg => (
                    Out: gg.FirstOrDefault(mm => mm.tipo == TipoTransacao.reserva),
                    In: gg.FirstOrDefault(mm => mm.tipo == TipoTransacao.receita)))
                .ToList();

            foreach (var (outPair, inPair) in pairs)
            {
                // A group that lacks either side is skipped, and its balances and fields are left
                // unchanged.
                if (outPair is null || inPair is null) continue;

                var contaOrigemAntiga = outPair.contaId;
                var contaDestinoAntiga = inPair.contaId;

                // === Reverter saldos antigos do par inteiro ===
                var contaOrigemPar = await _context.Contas.FirstAsync(cc => cc.id == contaOrigemAntiga);
                var contaDestinoPar = await _context.Contas.FirstAsync(cc => cc.id == contaDestinoAntiga);
                // The whole old pair is reversed at once, adding the outgoing amount back to its
                // origin and removing the incoming amount from its destination.
                contaOrigemPar.saldoAtual += outPair.valor;
                contaDestinoPar.saldoAtual -= inPair.valor;
                await _context.SaveChangesAsync();

                await _contaService.RecalcSaldoDerivadoAsync(contaOrigemAntiga);

                contaDestinoPar = await _context.Contas.FirstAsync(cc => cc.id == inPair.contaId);
                await _context.SaveChangesAsync();
                await _contaService.RecalcSaldoDerivadoAsync(contaDestinoAntiga);

                // === Recarregar contas frescas e aplicar novo par ===
                contaOrigem = await _context.Contas.FirstAsync(cc => cc.id == dto.ContaOrigemId);
                contaDestino = await _context.Contas.FirstAsync(cc => cc.id == dto.ContaDestinoId);

                // Every installment debits the full new amount again. For three extra pairs moved
                // to 50, the new origin must cover 50 at each step, after that pair's old amount
                // has been returned.
                if (contaOrigem.saldoAtual < dto.Valor)
                {
                    await transaction.RollbackAsync();
                    return BadRequest(new { mensagem = "Saldo insuficiente na nova conta de origem para reaplicar parcelas" });
                }

                contaOrigem.saldoAtual -= dto.Valor;
                contaDestino.saldoAtual += dto.Valor;

                if (contaOrigem.isFixed)
                    contaOrigem.saldoDerivado = contaOrigem.saldoAtual;
                if (contaDestino.isFixed)
                    contaDestino.saldoDerivado = contaDestino.saldoAtual;

                // === Atualizar par parcela ===
                outPair.valor = dto.Valor;
                outPair.descricao = dto.Descricao;
                outPair.data = dto.Data;
                outPair.categoriaId = dto.CategoriaId;
                outPair.origemDestinoContaId = dto.ContaDestinoId;  // refazimento
                outPair.contaId = dto.ContaOrigemId;

                inPair.valor = dto.Valor;
                inPair.descricao = dto.Descricao;
                inPair.data = dto.Data;
                inPair.categoriaId = dto.CategoriaId;
                inPair.contaId = dto.ContaDestinoId;
                inPair.origemDestinoContaId = dto.ContaOrigemId;
            }

            // This single save persists all movement edits and the last balance changes, and the
            // derived balances of the two new accounts are recomputed before commit.
            await _context.SaveChangesAsync();
            await _contaService.RecalcSaldoDerivadoAsync(dto.ContaOrigemId);
            await _contaService.RecalcSaldoDerivadoAsync(dto.ContaDestinoId);

            await transaction.CommitAsync();

            // The response carries both anchor movements and, when any installment groups were
            // found, every pair including incomplete ones. Otherwise the installments field is
            // null.
            return Ok(new
            {
                origem = movSaida,
                destino = movEntrada,
                parcelas = pairs.Count > 0 ? pairs.Select(p => new { p.Out, p.In }).ToList() : null,
            });
        }
        catch (Exception ex)
        {
            // On an exception, everything done inside the transaction is undone, and a 500
            // response carries the exception message.
            await transaction.RollbackAsync();
            return StatusCode(500, new { mensagem = "Erro ao atualizar transferência", detalhe = ex.Message });
        }
    }
}
