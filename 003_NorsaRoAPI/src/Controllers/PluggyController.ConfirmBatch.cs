/*
 * Confirms a batch of pending bank-import transactions for the signed-in user, turning each into a
 * ledger movement. Every distinct account in the request is first passed to CartaoFechamentoGate,
 * and the first pending result ends the request with the response built by Exigir. Category ids
 * and category/subcategory pairs are then loaded once into hash sets. Each transaction is
 * validated, built through BuildMovimentacaoFromPluggyAsync, marked ACCEPTED, passed to the
 * learning and mapping helpers, and saved on its own. A failing transaction is logged and its
 * tracked changes detached so later ones can still save, and the totals are returned at the end.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        [HttpPost("confirm-batch")]
        public async Task<IActionResult> ConfirmTransactionsBatch([FromBody] ConfirmPluggyBatchDTO request)
        {
            var usuarioId = GetUsuarioId();
            // A zero id is treated as no resolved user, and the request stops before any data is
            // read.
            if (usuarioId == 0) return Unauthorized();

            // A null list is read as empty here, and Distinct makes each account go through the
            // gate once even when many transactions share it.
            foreach (var contaId in (request.Transactions ?? new List<ConfirmPluggyTransactionDTO>()).Select(t => t.ContaId).Distinct())
            {
                var cartaoPendente = await CartaoFechamentoGate.PendenteAsync(_context, usuarioId, contaId);
                if (cartaoPendente != null) return CartaoFechamentoGate.Exigir(cartaoPendente);
            }

            try
            {
                int confirmed = 0;
                int errors = 0;
                int skippedCat = 0;

                // Single query com HashSet de PKs: substitui N queries individuais (1-3 round-trips por tx).
                var maxIdQuery = _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId);

                // New movement ids continue from the user's current maximum, and with no movements
                // the nullable max becomes 0. For example, a max of 41 gives 42 and 43 to the next
                // two transactions. The id is incremented before the build, so a transaction that
                // fails afterwards still uses up its number.
                decimal nextMovId = await maxIdQuery.MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0m;

                var validCategoriaIds = await _context.Categoria
                    .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted)
                    .Select(c => c.CategoriaId)
                    .ToHashSetAsync();

                // Only the two ids are projected, so the query brings back pairs rather than whole
                // subcategory rows.
                var subcatPairs = await _context.Subcategoria
                    .Where(s => s.UsuarioId == usuarioId && !s.IsDeleted)
                    .Select(s => new { s.CategoriaId, s.SubcategoriaId })
                    .ToListAsync();
                // Tuples let the check below confirm that a subcategory belongs to that specific
                // category, not just that it exists for the user.
                var validSubcatPairs = subcatPairs
                    .Select(p => (p.CategoriaId, p.SubcategoriaId))
                    .ToHashSet();

                foreach (var tx in request.Transactions)
                {
                    try
                    {
                        // Pre-flight: rejeita CategoriaId que não existe pro user (defesa em duplicata com RecalcSaldos).
                        if (tx.CategoriaId.HasValue && !validCategoriaIds.Contains(tx.CategoriaId.Value))
                        {
                            _logger.LogWarning("[PLUGGY] Skipping tx {TxId}: CategoriaId {CatId} not found for user {UserId}",
                                tx.PluggyTransactionId, tx.CategoriaId, usuarioId);
                            if (_audit.IsEnabled)
                                await _audit.LogWarnAsync("PLUGGY", "BATCH_TX_INVALID_CATEGORIA",
                                    $"CategoriaId {tx.CategoriaId} not found for user — tx skipped",
                                    usuarioId, $"{{\"PluggyTransactionId\":{tx.PluggyTransactionId},\"CategoriaId\":{tx.CategoriaId}}}");
                            // A skipped category counts in both skippedCat and errors, so errors
                            // in the response already includes these.
                            skippedCat++;
                            errors++;
                            continue;
                        }

                        var pending = await _context.PluggyTransactions
                            .FirstOrDefaultAsync(t => t.PluggyTransactionId == tx.PluggyTransactionId
                                                   && t.UsuarioId == usuarioId
                                                   && t.Status == "PENDING");
                        // Unknown ids, other users' rows and rows that are no longer PENDING are
                        // passed over without being counted as confirmed or as errors.
                        if (pending == null) continue;

                        // SubcategoriaId inválida pra cat ou user: drop preservando Cat e Fonte.
                        short? effectiveSubcatId = tx.SubcategoriaId;
                        // The pair is only checked when a category is also sent. A subcategory
                        // sent without a category is passed on unchecked.
                        if (effectiveSubcatId.HasValue
                            && tx.CategoriaId.HasValue
                            && !validSubcatPairs.Contains((tx.CategoriaId.Value, effectiveSubcatId.Value)))
                        {
                            _logger.LogWarning("[PLUGGY] Tx {TxId}: SubcategoriaId {SubId} inválida pra cat={CatId} user={UserId} — null-out",
                                tx.PluggyTransactionId, effectiveSubcatId, tx.CategoriaId, usuarioId);
                            effectiveSubcatId = null;
                        }

                        nextMovId++;
                        var mov = await BuildMovimentacaoFromPluggyAsync(
                            usuarioId, nextMovId, pending, tx.ContaId, tx.CategoriaId, effectiveSubcatId, tx.Description);

                        _context.Movimentacaos.Add(mov);

                        // Once the status leaves PENDING, the lookup above no longer matches this
                        // row, so sending the same id again is not confirmed a second time.
                        pending.Status = "ACCEPTED";
                        pending.MovimentacaoId = nextMovId;
                        pending.CategoriaId = tx.CategoriaId;
                        pending.SubcategoriaId = effectiveSubcatId;
                        pending.SuggestionSource = tx.SuggestionSource;
                        pending.ProcessedAt = DateTimeHelper.Now;

                        // Learning pelo merchant. Sem effectiveSubcatId, é null (user diz só categoria).
                        if (tx.CategoriaId.HasValue && !string.IsNullOrEmpty(pending.Description))
                            await LearnFromPluggyTransactionAsync(usuarioId, pending.Description!, tx.CategoriaId.Value, effectiveSubcatId);

                        // Account-mapping: uma vez confirmada manualmente pra um external id, mantém.
                        // pending.SubcategoriaId já foi sanitizado em pending.SubcategoriaId = effectiveSubcatId → single source-of-truth.
                        if (!string.IsNullOrEmpty(pending.PluggyCategoryId) && tx.CategoriaId.HasValue)
                            await UpsertPluggyCategoryMappingAsync(
                                usuarioId,
                                pending.PluggyCategoryId,
                                pending.PluggyCategoryDesc ?? "",
                                tx.CategoriaId.Value,
                                effectiveSubcatId);

                        // Each transaction is saved on its own, so confirmations that already
                        // succeeded stay committed when a later one fails.
                        await _context.SaveChangesAsync();
                        confirmed++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[PLUGGY] Error in batch confirm for tx {TxId}", tx.PluggyTransactionId);
                        if (_audit.IsEnabled)
                            await _audit.LogErrorAsync("PLUGGY", "CONFIRM_BATCH_TX", ex,
                                usuarioId, "PluggyTransaction", tx.PluggyTransactionId);
                        // Added and Modified entries are detached so the next SaveChangesAsync
                        // does not retry this transaction's movement or status change.
                        errors++;
                        // Libera pro próximo tx: limpa change tracker contaminado pelo erro.
                        foreach (var e in _context.ChangeTracker.Entries().Where(e => e.State == EntityState.Added || e.State == EntityState.Modified))
                            e.State = EntityState.Detached;
                    }
                }

                // Successful transactions were saved inside the loop, so this call only flushes
                // changes that are still tracked.
                await _context.SaveChangesAsync();
                _logger.LogInformation("[PLUGGY] Batch confirmed {Confirmed} transactions ({Errors} errors, {SkippedCat} skipped invalid cat) for user {UserId}",
                    confirmed, errors, skippedCat, usuarioId);
                return Ok(new { success = true, confirmed, errors, skippedCat });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error in batch confirm");
                if (_audit.IsEnabled)
                    await _audit.LogErrorAsync("PLUGGY", "CONFIRM_BATCH", ex, usuarioId);
                // This is reached when loading the preloaded sets or the final save throws.
                // Per-transaction failures are caught inside the loop instead.
                return StatusCode(500, "Erro ao confirmar em lote");
            }
        }
    }
}
