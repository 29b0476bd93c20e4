/*
 * Turns one pending imported bank transaction into a linked pair of ledger entries that move money
 * between two of the user's own accounts. The endpoint checks the caller, the pending import and
 * both accounts, then builds an outgoing and an incoming Movimentacao with consecutive ids that
 * point at each other. It marks the import as accepted and discards one pending import of opposite
 * amount near the same date, if there is one. All changes are tracked in memory and written by a
 * single SaveChangesAsync call at the end.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// Responds 401 with no user, 404 for an unknown or non-pending import, 400 for bad accounts,
    /// 500 on any exception, and otherwise 200 with both new ids and whether a counterpart was
    /// discarded.
    /// </summary>
    [HttpPost("reconcile-transfer")]
    public async Task<IActionResult> ReconcileTransfer([FromBody] PluggyReconcileTransferDTO request)
    {
        // A result of 0 is treated as no authenticated user.
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        try
        {
            // Only the caller's imports still in PENDING match, so an already accepted or
            // discarded import gets 404 and cannot be reconciled twice.
            var pluggyTrans = await _context.PluggyTransactions
                .FirstOrDefaultAsync(t => t.PluggyTransactionId == request.PluggyTransactionId &&
                                          t.UsuarioId == usuarioId &&
                                          t.Status == "PENDING");

            if (pluggyTrans == null)
                return NotFound("Transação não encontrada");

            // The same-account check runs before any account is loaded.
            if (request.SourceContaId == request.DestContaId)
                return BadRequest("Contas de origem e destino não podem ser iguais");

            // Takes the first of the user's categories whose name holds either spelling; with
            // none, CategoriaId stays null and the entries still carry the label "Transferência".
            var categoria = await _context.Set<Categoria>()
                .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && (c.CategoriaDes.Contains("Transferência") || c.CategoriaDes.Contains("Transferencia")));
            var categoriaId = categoria?.CategoriaId;
            var categoriaNome = categoria?.CategoriaDes ?? "Transferência";

            // Both lookups filter by user, so an account owned by someone else counts as not
            // found.
            var origemConta = await _context.Conta
                .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == request.SourceContaId);
            var destConta = await _context.Conta
                .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == request.DestContaId);

            if (origemConta == null || destConta == null)
                return BadRequest("Conta não encontrada");

            // The request's text wins, then the import's text, then a fixed label.
            var description = request.Description ?? pluggyTrans.Description ?? "Transferência Open Finance";
            var now = DateTimeHelper.Now;
            // The import's sign is dropped and direction comes from the chosen accounts: an amount
            // of -150.00 or 150.00 both give -150.00 on the source and +150.00 on the destination.
            var absAmount = Math.Abs(pluggyTrans.Amount);
            var transferGroupId = Guid.NewGuid().ToString();
            // Ids are taken per user as highest plus one and plus two: a highest id of 41 gives 42
            // and 43, and a user with no entries gets 1 and 2.
            var maxId = await _context.Set<Movimentacao>()
                .Where(m => m.UsuarioId == usuarioId)
                .MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0;

            // Outgoing side on the source account, with a negative value and a positive imported
            // value; TrfContaOrigemId holds the other account, and ImpId is shared with the
            // incoming side.
            var saida = new Movimentacao
            {
                MovimentacaoId = maxId + 1,
                UsuarioId = usuarioId,
                ContaId = request.SourceContaId,
                CategoriaId = categoriaId,
                MovimentacaoDesc = description,
                MovimentacaoDescOriginal = pluggyTrans.Description ?? "",
                MovimentacaoData = pluggyTrans.TransactionDate,
                MovimentacaoDataGasto = pluggyTrans.TransactionDate,
                MovimentacaoDataPagto = now,
                MovimentacaoDataOriginal = pluggyTrans.TransactionDate,
                MovimentacaoValor = -absAmount,
                MovimentacaoValorImport = absAmount,
                MovimentacaoPosicao = "C",
                MovimentacaoConciliada = true,
                MovimentacaoCategoria = categoriaNome,
                MovimentacaoSubcategoria = "",
                MovimentacaoConta = origemConta.ContaDes ?? "",
                MovimentacaoObs = "Transferência via Open Finance (Pluggy)",
                MovimentacaoImpId = transferGroupId,
                MovimentacaoTag = "TRANSFERENCIA",
                MovimentacaoTrfContaOrigemId = request.DestContaId,
                MovimentacaoParcTot = 1,
                MovimentacaoParcatual = 1,
                MovimentacaoOrigemId = 0,
                MovimentacaoPagtoCart = 0,
                MovimentacaoDespfixa = false,
                TransactionHash = GenerateTransactionHash(pluggyTrans.TransactionDate, -absAmount, description, request.SourceContaId),
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                SyncId = Guid.NewGuid()
            };

            // Mirror of the outgoing entry with the signs reversed; its TrfContaOrigemId holds the
            // source account.
            var entrada = new Movimentacao
            {
                MovimentacaoId = maxId + 2,
                UsuarioId = usuarioId,
                ContaId = request.DestContaId,
                CategoriaId = categoriaId,
                MovimentacaoDesc = description,
                MovimentacaoDescOriginal = pluggyTrans.Description ?? "",
                MovimentacaoData = pluggyTrans.TransactionDate,
                MovimentacaoDataGasto = pluggyTrans.TransactionDate,
                MovimentacaoDataPagto = now,
                MovimentacaoDataOriginal = pluggyTrans.TransactionDate,
                MovimentacaoValor = absAmount,
                MovimentacaoValorImport = -absAmount,
                MovimentacaoPosicao = "C",
                MovimentacaoConciliada = true,
                MovimentacaoCategoria = categoriaNome,
                MovimentacaoSubcategoria = "",
                MovimentacaoConta = destConta.ContaDes ?? "",
                MovimentacaoObs = "Transferência via Open Finance (Pluggy)",
                MovimentacaoImpId = transferGroupId,
                MovimentacaoTag = "TRANSFERENCIA",
                MovimentacaoTrfContaOrigemId = request.SourceContaId,
                MovimentacaoParcTot = 1,
                MovimentacaoParcatual = 1,
                MovimentacaoOrigemId = 0,
                MovimentacaoPagtoCart = 0,
                MovimentacaoDespfixa = false,
                TransactionHash = GenerateTransactionHash(pluggyTrans.TransactionDate, absAmount, description, request.DestContaId),
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                SyncId = Guid.NewGuid()
            };

            // Cross-links are set only after both entries exist, because each needs the other's
            // id.
            saida.MovimentacaoOrigemId = entrada.MovimentacaoId;
            entrada.MovimentacaoOrigemId = saida.MovimentacaoId;

            _context.Set<Movimentacao>().Add(saida);
            _context.Set<Movimentacao>().Add(entrada);

            // The import is tied to the outgoing entry.
            pluggyTrans.Status = "ACCEPTED";
            pluggyTrans.MovimentacaoId = saida.MovimentacaoId;
            pluggyTrans.SuggestionSource = "TRANSFER";
            pluggyTrans.ProcessedAt = now;

            // Auto-DISCARD counterpart PENDING transaction (±1 dia, valor oposto)
            var counterpartDate = pluggyTrans.TransactionDate;
            // The counterpart is sought with the opposite of the raw signed amount: an import of
            // -150.00 looks for +150.00, within one cent and one day either side.
            var counterpartAmount = -pluggyTrans.Amount;
            // The database still holds the accepted import as PENDING until the save, so it is
            // excluded by id; only the first match is discarded.
            var counterpart = await _context.PluggyTransactions
                .FirstOrDefaultAsync(t => t.UsuarioId == usuarioId &&
                                          t.Status == "PENDING" &&
                                          t.PluggyTransactionId != pluggyTrans.PluggyTransactionId &&
                                          Math.Abs(t.Amount - counterpartAmount) < 0.01m &&
                                          t.TransactionDate >= counterpartDate.AddDays(-1) &&
                                          t.TransactionDate <= counterpartDate.AddDays(1));
            if (counterpart != null)
            {
                counterpart.Status = "DISCARDED";
                counterpart.DiscardReason = $"Auto-descartada: contraparte de transferência reconciliada (TxId #{pluggyTrans.PluggyTransactionId})";
                // The discarded counterpart is tied to the incoming entry.
                counterpart.MovimentacaoId = entrada.MovimentacaoId;
                counterpart.ProcessedAt = now;
                _logger.LogInformation(
                    "[PLUGGY TRANSFER AUTO-DISCARD] Counterpart TxId={CounterpartId} auto-discarded for transfer TxId={TxId}",
                    counterpart.PluggyTransactionId, pluggyTrans.PluggyTransactionId);
            }

            // Both new entries and both import updates are written together here.
            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "[PLUGGY TRANSFER] TxId={TxId} → Saída #{SaidaId}, Entrada #{EntradaId}",
                pluggyTrans.PluggyTransactionId, saida.MovimentacaoId, entrada.MovimentacaoId);

            return Ok(new { success = true, saidaId = saida.MovimentacaoId, entradaId = entrada.MovimentacaoId, counterpartAutoDiscarded = counterpart != null });
        }
        catch (Exception ex)
        {
            // Failures at any step, including the save, are logged and reported as 500.
            _logger.LogError(ex, "[PLUGGY] Error reconciling transfer");
            return StatusCode(500, "Erro ao reconciliar transferência");
        }
    }
}
