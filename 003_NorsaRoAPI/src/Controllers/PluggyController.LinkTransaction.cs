/*
 * Links a pending Pluggy bank transaction belonging to the signed-in user to one of that user's
 * movimentações and marks the transaction LINKED. A plain entry is at most moved from position "A"
 * to "C" and flagged as reconciled. A fixed-expense template is never changed itself. Instead, an
 * entry already derived from it in the transaction's calendar month is updated, or a new concrete
 * entry is copied from the template. All tracked changes made here are written by one
 * SaveChangesAsync call near the end.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Services;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        /// <summary>
        /// Both routes reach this action. It returns 401 for a zero user id, 404 when either record
        /// is missing, 500 on any exception, and otherwise 200 with the id of the entry the
        /// transaction now points to.
        /// </summary>
        [HttpPost("link-transaction")]
        [HttpPost("link")]
        public async Task<IActionResult> LinkTransaction([FromBody] LinkPluggyTransactionDTO request)
        {
            try
            {
                var usuarioId = GetUsuarioId();
                if (usuarioId == 0)
                    return Unauthorized();

                // Only a transaction that is still PENDING and owned by the user matches, so
                // linking the same transaction a second time returns 404.
                var transaction = await _context.PluggyTransactions
                    .FirstOrDefaultAsync(t => 
                        t.PluggyTransactionId == request.PluggyTransactionId && 
                        t.UsuarioId == usuarioId &&
                        t.Status == "PENDING");

                if (transaction == null)
                    return NotFound();

                // Buscar movimentação existente
                var movimentacao = await _context.Movimentacaos
                    .FirstOrDefaultAsync(m => 
                        m.MovimentacaoId == request.MovimentacaoId && 
                        m.UsuarioId == usuarioId);

                if (movimentacao == null)
                    return NotFound("Movimentação não encontrada");

                // Se é template de gasto fixo, evita duplicar o mês
                decimal resultingMovimentacaoId;
                // Templates take the materialization path; every other entry is linked directly in
                // the else branch.
                if (movimentacao.MovimentacaoDespfixa)
                {
                    // Search for any concrete (non-template) entry of this template in the same
                    // calendar month. If found, update it instead of creating a duplicate.
                    _logger.LogInformation(
                        "[PLUGGY LINK] Detected fixed expense template {TemplateId}. Checking existing materialization (OFX Reconcile parity).",
                        movimentacao.MovimentacaoId);

                    // The window runs from the first day of the transaction's month at midnight to
                    // one tick before the first day of the next month. The last day is therefore
                    // fully included whatever its time of day.
                    var txMonth = new DateTime(transaction.TransactionDate.Year, transaction.TransactionDate.Month, 1);
                    var txMonthEnd = txMonth.AddMonths(1).AddTicks(-1);

                    // The query matches non-deleted, non-template entries tied to this template,
                    // either through MovimentacaoOrigemTemplateId or, when that is null, through
                    // MovimentacaoOrigemId. No ordering is applied, so with several matches in the
                    // month only the first one returned is updated.
                    var existingOverlay = await _context.Movimentacaos
                        .FirstOrDefaultAsync(m =>
                            m.UsuarioId == usuarioId &&
                            !m.IsDeleted &&
                            m.MovimentacaoDespfixa != true && // not template
                            (m.MovimentacaoOrigemTemplateId == movimentacao.MovimentacaoId ||
                             (m.MovimentacaoOrigemTemplateId == null && m.MovimentacaoOrigemId == movimentacao.MovimentacaoId)) &&
                            m.MovimentacaoData >= txMonth &&
                            m.MovimentacaoData <= txMonthEnd);

                    if (existingOverlay != null)
                    {
                        _logger.LogInformation(
                            "[PLUGGY LINK] Found existing materialization {ExistingId} for template {TemplateId} in {Month}. Updating instead of duplicating.",
                            existingOverlay.MovimentacaoId, movimentacao.MovimentacaoId, txMonth.ToString("yyyy-MM"));
                        // Only the position, reconciliation, date, note, original-description,
                        // import-id, hash and timestamp fields are overwritten. Value, account and
                        // categories keep what the entry already had.
                        existingOverlay.MovimentacaoPosicao = "C";
                        existingOverlay.MovimentacaoConciliada = true;
                        existingOverlay.MovimentacaoData = transaction.TransactionDate;
                        existingOverlay.MovimentacaoDataGasto = transaction.TransactionDate;
                        existingOverlay.MovimentacaoDataPagto = transaction.TransactionDate;
                        existingOverlay.MovimentacaoObs = $"Materializado via Open Finance (Pluggy) — template {movimentacao.MovimentacaoId}";
                        existingOverlay.MovimentacaoDescOriginal = transaction.DescriptionRaw?.Trim() ?? transaction.Description ?? string.Empty;
                        existingOverlay.MovimentacaoImpId = "PLUGGY_LINK";
                        var pdescE = (!string.IsNullOrWhiteSpace(transaction.Description) ? transaction.Description : transaction.DescriptionRaw) ?? string.Empty;
                        // The hash uses the absolute bank amount and prefers Description over
                        // DescriptionRaw when Description is not blank. It uses account id 0 when
                        // the template has no ContaId, the same formula as the new-entry branch.
                        existingOverlay.TransactionHash = GenerateTransactionHash(transaction.TransactionDate, Math.Abs(transaction.Amount), pdescE, movimentacao.ContaId ?? 0);
                        existingOverlay.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        resultingMovimentacaoId = existingOverlay.MovimentacaoId;
                    }
                    else
                    {
                        // The id is the user's highest MovimentacaoId plus one, so a user with no
                        // entries gets 1. Ids are per user, matching the two-part key used with
                        // FindAsync below.
                        var nextId = (await _context.Movimentacaos
                            .Where(m => m.UsuarioId == usuarioId)
                            .MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0) + 1;

                        // Credit cards need a defined closing day and a resolved bill
                        var linkConta = await _context.Conta.FindAsync(movimentacao.ContaId, usuarioId);
                        // A credit-card account without a defined closing day stops the request
                        // with the gate's response. This happens before anything is added or
                        // saved, so the transaction stays PENDING.
                        if (FaturaRules.EhCartaoCredito(linkConta) && !FaturaRules.TemFechamentoDefinido(linkConta!.ContaFechamentofatura))
                        {
                            return CartaoFechamentoGate.Exigir(linkConta);
                        }

                        // Resolves the bill period for the transaction date; the result is stored
                        // in MovimentacaoFaturaMesano.
                        var linkFatura = await _faturaGuard.ResolverParaEscritaAsync(usuarioId, linkConta, transaction.TransactionDate);
                        var descForHash = (!string.IsNullOrWhiteSpace(transaction.Description) ? transaction.Description : transaction.DescriptionRaw) ?? string.Empty;
                        // Value, description, account and categories come from the template rather
                        // than from the bank transaction. MovimentacaoOrigemTemplateId points back
                        // to the template, so the month query above will find this entry on a
                        // later link in the same month.
                        var newMov = new Movimentacao
                        {
                            UsuarioId = usuarioId,
                            MovimentacaoId = nextId,
                            MovimentacaoData = transaction.TransactionDate,
                            MovimentacaoDesc = movimentacao.MovimentacaoDesc,
                            MovimentacaoValor = movimentacao.MovimentacaoValor,
                            MovimentacaoConta = movimentacao.MovimentacaoConta,
                            MovimentacaoCategoria = movimentacao.MovimentacaoCategoria,
                            MovimentacaoSubcategoria = movimentacao.MovimentacaoSubcategoria,
                            MovimentacaoTag = movimentacao.MovimentacaoTag,
                            ContaId = movimentacao.ContaId,
                            CategoriaId = movimentacao.CategoriaId,
                            SubcategoriaId = movimentacao.SubcategoriaId,
                            MovimentacaoValorImport = movimentacao.MovimentacaoValor,
                            MovimentacaoObs = $"Materializado via Open Finance (Pluggy) — template {movimentacao.MovimentacaoId}",
                            MovimentacaoDescOriginal = transaction.DescriptionRaw?.Trim() ?? transaction.Description ?? string.Empty,
                            MovimentacaoPosicao = "C",
                            MovimentacaoTrfContaOrigemId = 0,
                            MovimentacaoDespfixa = false,
                            MovimentacaoDataFinalDespFixa = null,
                            MovimentacaoParcTot = 1,
                            MovimentacaoParcatual = 1,
                            MovimentacaoConciliada = true,
                            MovimentacaoOrigemId = 0,
                            MovimentacaoOrigemTemplateId = movimentacao.MovimentacaoId,
                            MovimentacaoFaturaMesano = linkFatura,
                            MovimentacaoImpId = "PLUGGY_LINK",
                            MovimentacaoPagtoCart = 0,
                            MovimentacaoDataGasto = transaction.TransactionDate,
                            MovimentacaoDataPagto = transaction.TransactionDate,
                            MovimentacaoDataOriginal = transaction.TransactionDate,
                            TransactionHash = GenerateTransactionHash(transaction.TransactionDate, Math.Abs(transaction.Amount), descForHash, movimentacao.ContaId ?? 0),
                            SyncId = Guid.NewGuid(),
                            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                        };

                        // The entry is only tracked here; it is inserted by the SaveChangesAsync
                        // call further down.
                        _context.Set<Movimentacao>().Add(newMov);
                        resultingMovimentacaoId = nextId;
                        _logger.LogInformation("[PLUGGY LINK] Created concrete movimentacao {NewId} from template {TemplateId}", nextId, movimentacao.MovimentacaoId);
                    }
                }
                else
                {
                    // Non-template flow
                    if (movimentacao.MovimentacaoPosicao == "A")
                    {
                        // Only an entry at position "A" is changed. An entry at any other position
                        // keeps its state but is still linked.
                        movimentacao.MovimentacaoPosicao = "C";
                        movimentacao.MovimentacaoConciliada = true;
                        movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    }

                    // In the non-template path the transaction points at the entry the caller
                    // chose.
                    resultingMovimentacaoId = request.MovimentacaoId;
                }

                // Marcar transação pendente como vinculada
                transaction.Status = "LINKED";
                // For templates this is the concrete entry's id, not the template's. Categories
                // are copied from the entry the caller chose in both paths.
                transaction.MovimentacaoId = resultingMovimentacaoId;
                transaction.CategoriaId = movimentacao.CategoriaId;
                transaction.SubcategoriaId = movimentacao.SubcategoriaId;
                transaction.SuggestionSource = "MATCH";
                transaction.ProcessedAt = DateTimeHelper.Now;

                // This single save persists the transaction status together with the updated or
                // newly added entry.
                await _context.SaveChangesAsync();

                // isTemplate tells the client whether resultingId names an entry derived from a
                // template rather than the one requested.
                return Ok(new { success = true, isTemplate = movimentacao.MovimentacaoDespfixa, resultingId = resultingMovimentacaoId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error linking transaction");
                // The audit record is written only when auditing is enabled. request?. keeps this
                // line from throwing when the body failed to bind.
                if (_audit.IsEnabled)
                    await _audit.LogErrorAsync("PLUGGY", "LINK_TRANSACTION", ex, GetUsuarioId(), "PluggyTransaction", request?.PluggyTransactionId);
                return StatusCode(500, "Erro ao vincular transação");
            }
        }
    }
}
