/*
 * Soft-deletes a user's movimentação through an HTTP DELETE endpoint, and for transfers it also
 * soft-deletes the paired leg. A caller may act on another owner's data only when the
 * shared-account resolver grants the Collaborator role. Fixed-expense templates are refused before
 * anything changes. Reconciled Pluggy transactions linked to the deleted row, and to the
 * transfer's other leg, are reset to PENDING. All edits are tracked on the same context and
 * written by one SaveChangesAsync at the end, so any early return leaves the database untouched.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Telemetry.Attributes;
using NorsaRo.API.Services.SharedAccount;

namespace NorsaRo.API.Controllers;

public partial class MovimentacoesController : ControllerBase
{


    /// <summary>Deleta uma movimentação (soft delete); se transferência, deleta as duas, independente da data/mês de origem e destino</summary>
    [TelemetryTransaction("DELETE Movimentacao")]
    [HttpDelete("{movimentacaoId}")]
    public async Task<IActionResult> DeleteMovimentacao(decimal movimentacaoId, [FromQuery] short? ownerUsuarioId = null)
    {
        // A value of 0 is treated as no authenticated user.
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();
        var ownerId = usuarioId;

        // v10.4: autorização Collaborator (403 se viewer readonly)
        if (ownerUsuarioId.HasValue && ownerUsuarioId.Value != 0 && ownerUsuarioId.Value != ownerId)
        {
            // The key values go in the order (owner, movimentação id). The row is loaded only to
            // get its ContaId for the role check, so a row that doesn't exist under that owner
            // gives a null role and ends in 403, not 404.
            var existing = await _context.Movimentacaos.FindAsync(ownerUsuarioId.Value, movimentacaoId);
            var role = existing != null
                ? await _sharedResolver.ResolveRoleAsync(usuarioId, ownerUsuarioId.Value, existing.ContaId ?? 0)
                : null;
            // A null role or any role other than Collaborator is denied.
            if (role.GetValueOrDefault() != AccessRole.Collaborator)
            {
                if (_audit.IsEnabled)
                    await _audit.LogAnomalyAsync("Compartilhamento", "DELETE_DENIED",
                        $"{{\"me\":{usuarioId},\"owner\":{ownerUsuarioId.Value},\"movId\":{movimentacaoId}}}",
                        usuarioId, "Movimentacao");
                return Forbid();
            }
            // From here on, every lookup and filter uses the owner's id instead of the caller's.
            ownerId = ownerUsuarioId.Value;
        }

        var movimentacao = await _context.Movimentacaos.FindAsync(ownerId, movimentacaoId);
        if (movimentacao == null)
        {
            return NotFound();
        }
        // Templates are rejected before any field is changed.
        if (movimentacao.MovimentacaoDespfixa)
        {
            _logger.LogInformation(
                "TEMPLATE MOVIMENTACAO EXCLUSÃO BLOQUEADA");
            return BadRequest(new
            {
                message = "Despesas fixas (templates) só podem ser excluídas na tela de Despesas Fixas. Excluir um template afetará todas as previsões futuras.",
                error = "TEMPLATE_DELETE_FORBIDDEN",
                movimentacaoId = movimentacaoId
            });
        }
        movimentacao.IsDeleted = true;
        // UpdatedAt is stored as Unix epoch milliseconds.
        movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _logger.LogInformation(".");

        // The tag match ignores case and surrounding spaces. A row also counts as a transfer when
        // it has any nonzero origin-account id.
        var isTransfer = movimentacao.MovimentacaoTag?.Trim().ToUpper() == "TRANSFERENCIA" ||
                        movimentacao.MovimentacaoTrfContaOrigemId != 0;

        Movimentacao? otherMovimentacao = null;

        if (isTransfer)
        {
            _logger.LogInformation(
                ".");


            var movImpIdTrim = movimentacao.MovimentacaoImpId?.Trim() ?? "";
            // Both legs of an imported transfer share one MovimentacaoImpId. The OFX markers are
            // excluded because they don't identify a single pair. The query below compares the
            // untrimmed stored value.
            if (!string.IsNullOrEmpty(movImpIdTrim) && movImpIdTrim != "OFX" && movImpIdTrim != "OFX_PARC")
            {
                otherMovimentacao = await _context.Movimentacaos.FirstOrDefaultAsync(m =>
                    m.UsuarioId == ownerId &&
                    !m.IsDeleted &&
                    m.MovimentacaoId != movimentacaoId &&
                    m.MovimentacaoImpId == movimentacao.MovimentacaoImpId);
            }

            // If the import id found nothing, the stored origin pointer is used next. Only when
            // there is no such pointer does the code search for a row pointing back to this one.
            if (otherMovimentacao == null && movimentacao.MovimentacaoOrigemId > 0)
            {
                otherMovimentacao = await _context.Movimentacaos.FindAsync(ownerId, movimentacao.MovimentacaoOrigemId);
            }
            else if (otherMovimentacao == null)
            {
                // Busca a outra parte da transfer que foi criada como origem desta
                otherMovimentacao = await _context.Movimentacaos.FirstOrDefaultAsync(m =>
                    m.UsuarioId == ownerId &&
                    !m.IsDeleted &&
                    m.MovimentacaoOrigemId == movimentacaoId);
            }

            // As a last resort, the other leg is matched by same calendar day, same absolute value
            // and the origin account. For example, a value of -150 matches rows of 150 or -150.
            if (otherMovimentacao == null && movimentacao.MovimentacaoTrfContaOrigemId > 0)
            {
                var valorAbs = Math.Abs(movimentacao.MovimentacaoValor);
                otherMovimentacao = await _context.Movimentacaos.FirstOrDefaultAsync(m =>
                    m.UsuarioId == ownerId &&
                    !m.IsDeleted &&
                    m.MovimentacaoId != movimentacaoId &&
                    m.MovimentacaoData.Date == movimentacao.MovimentacaoData.Date &&
                    (m.MovimentacaoValor == valorAbs || m.MovimentacaoValor == -valorAbs) &&
                    m.ContaId == (short)movimentacao.MovimentacaoTrfContaOrigemId);
            }

            if (otherMovimentacao != null)
            {
                _logger.LogInformation(
                    ".");

                // The paired leg gets the same soft-delete and timestamp, and is saved together
                // with the main row.
                otherMovimentacao.IsDeleted = true;
                otherMovimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            else
            {
                _logger.LogInformation(
                    ".");
            }
        }

        // Reset any reconciled PluggyTransactions that pointed to the now-deleted movimentacao
        var reconciledTxs = await _context.PluggyTransactions
            .Where(pt => pt.UsuarioId == ownerId && pt.MovimentacaoId == movimentacaoId
                         && (pt.Status == "ACCEPTED" || pt.Status == "LINKED"))
            .ToListAsync();
        // Each link is cleared so the bank transaction can be reconciled again.
        foreach (var tx in reconciledTxs)
        {
            tx.Status = "PENDING";
            tx.MovimentacaoId = null;
            tx.ProcessedAt = null;
            tx.DiscardReason = null;
            _logger.LogInformation(
                "[DELETE] Reset PluggyTransaction {TxId} to PENDING after movimentacao {MovId} was deleted",
                tx.PluggyTransactionId, movimentacaoId);
        }

        // Matched Pluggy transactions are reset on the transfer's other side too. That side is
        // otherMovimentacao when one was found; otherwise it is taken from MovimentacaoOrigemId
        // or from a row whose MovimentacaoOrigemId points here.
        if (isTransfer)
        {
            // When no counterpart exists, FirstOrDefaultAsync on a decimal id yields 0. That skips
            // the reset below.
            var counterpartId = otherMovimentacao != null
                ? otherMovimentacao.MovimentacaoId
                : (movimentacao.MovimentacaoOrigemId > 0
                ? movimentacao.MovimentacaoOrigemId
                : await _context.Movimentacaos
                    .Where(m => m.UsuarioId == ownerId
                        && !m.IsDeleted
                        && m.MovimentacaoOrigemId == movimentacaoId)
                    .Select(m => m.MovimentacaoId)
                    .FirstOrDefaultAsync());
            if (counterpartId > 0)
            {
                var counterpartTxs = await _context.PluggyTransactions
                    .Where(pt => pt.UsuarioId == ownerId
                        && pt.MovimentacaoId == counterpartId
                        && (pt.Status == "ACCEPTED" || pt.Status == "LINKED"))
                    .ToListAsync();
                // These are reset the same way as the main row's transactions.
                foreach (var tx in counterpartTxs)
                {
                    tx.Status = "PENDING";
                    tx.MovimentacaoId = null;
                    tx.ProcessedAt = null;
                    tx.DiscardReason = null;
                    _logger.LogInformation(
                        "[DELETE] Reset PluggyTransaction {TxId} to PENDING after counterpart movimentacao {MovId} was deleted",
                        tx.PluggyTransactionId, counterpartId);
                }
            }
        }

        // The soft deletes and Pluggy resets are persisted together here.
        await _context.SaveChangesAsync();
        // Success returns 204 with no body.
        return NoContent();
    }
}
