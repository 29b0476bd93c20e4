/*
 * Implements money-movement endpoints on a shared controller: paired account transfers with
 * optional installments, stopping a recurring entry, suggested payments for a fixed-expense
 * template, partial edits and deletion of fixed templates, plus a goal auto-deposit helper.
 * Transferencia resolves whose books to write, possibly another owner's after both accounts pass a
 * collaborator check. It then builds debit/credit rows with per-user ids, saves them, stamps
 * authorship, adds goal deposits and finally stores transaction hashes in a later save. Every
 * endpoint works through the same _context and reads the caller from GetUsuarioId or the
 * "UsuarioId" claim, so each row lookup is filtered by owner id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace NorsaRo.API.Controllers
{
    public partial class MovimentacoesController : ControllerBase
    {
        /// <summary>
        /// Creates NumeroParcelas debit/credit pairs, one pair per month starting at
        /// DataTransferencia; with NumeroParcelas of zero or less the loop creates nothing, yet the
        /// later saves still run and the response reports count 0.
        /// </summary>
        [HttpPost("Transferencia")]
        [Authorize]
        public async Task<IActionResult> Transferencia([FromBody] TransferenciaDTO dto)
        {
            // The actor comes from the "UsuarioId" claim; without it the request gets 401 before
            // any body validation.
            var claimUser = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            if (claimUser == null) return Unauthorized();
            // short.Parse sits outside the try below, so a claim value that is not a valid short
            // throws out of the action instead of reaching the 500 handler.
            short actingUserId = short.Parse(claimUser.Value);
            // usuarioId is the owner whose accounts and rows are read and written; it only changes
            // when a different owner is requested and allowed.
            short usuarioId = actingUserId; // owner padrão = próprio

            // Rejects a self-transfer before any database access.
            if (dto.ContaOrigemId == dto.ContaDestinoId)
            {
                return BadRequest("Conta de origem e destino devem ser diferentes.");
            }

            // Cross-account: ator tem que ser colaborador em AMBAS as contas (do owner).
            if (dto.OwnerUsuarioId.HasValue && dto.OwnerUsuarioId.Value != 0 && dto.OwnerUsuarioId.Value != actingUserId)
            {
                // A null, zero or self OwnerUsuarioId skips this block, so the transfer stays
                // within the actor's own accounts.
                var ownerId = dto.OwnerUsuarioId.Value;
                var roleOrigem = await _sharedResolver.ResolveRoleAsync(actingUserId, ownerId, dto.ContaOrigemId);
                var roleDestino = await _sharedResolver.ResolveRoleAsync(actingUserId, ownerId, dto.ContaDestinoId);
                // Both accounts must resolve to Collaborator; any other role on either side, for
                // example collaborator on origin only, denies the whole transfer.
                if (roleOrigem != AccessRole.Collaborator || roleDestino != AccessRole.Collaborator)
                {
                    // The audit payload is a JSON string built by interpolation, where the doubled
                    // braces produce literal braces around the fields.
                    if (_audit.IsEnabled)
                        await _audit.LogAnomalyAsync("Compartilhamento", "TRANSFER_DENIED",
                            $"{{\"me\":{actingUserId},\"owner\":{ownerId},\"origem\":{dto.ContaOrigemId},\"destino\":{dto.ContaDestinoId}}}",
                            actingUserId, "Movimentacao", null);
                    return Forbid();
                }
                // From here on rows belong to the owner, while actingUserId is kept to decide
                // whether authorship stamping runs after the save.
                usuarioId = ownerId;
            }

            // Everything below, including the three saves, is covered by one catch that turns
            // failures into a 500 carrying the message text.
            try
            {
                // Both lookups filter by the resolved owner, so an account id belonging to someone
                // else is simply not found and yields 400.
                var contaOrigem = await _context.Conta.FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == dto.ContaOrigemId);
                var contaDestino = await _context.Conta.FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == dto.ContaDestinoId);

                if (contaOrigem == null || contaDestino == null)
                    return BadRequest("Conta de origem ou destino não encontrada.");

                // MovimentacaoId is decimal and assigned manually per user
                var lastId = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId)
                    .MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0;
                
                // lastId starts at the owner's highest MovimentacaoId, or 0 when the owner has
                // none, and each leg increments it; with a max of 40 and 3 installments the ids
                // run 41 to 46, odd for debits and even for credits.
                var listToCrate = new List<Movimentacao>();
                // One group id is shared by every leg of every installment in this request, not by
                // a single pair.
                var transferGroupId = Guid.NewGuid().ToString(); // Link the pair

                // Create N pairs (installments)
                for (int i = 0; i < dto.NumeroParcelas; i++)
                {
                    // AddMonths clamps to the month's last day, so an installment from day 31
                    // lands on the 28th, 29th or 30th in shorter months.
                    var dataParcela = dto.DataTransferencia.AddMonths(i);
                    var descFinal = dto.Descricao?.Trim();
                    
                    // Only multi-installment transfers get the suffix, e.g. "Aluguel (Parcela
                    // 2/3)"; a null description interpolates as empty, giving " (Parcela 2/3)".
                    if (dto.NumeroParcelas > 1)
                    {
                        descFinal = $"{descFinal} (Parcela {i + 1}/{dto.NumeroParcelas})";
                    }

                    var contaOrigemDesc = contaOrigem.ContaDes?.Trim();
                    var contaDestinoDesc = contaDestino.ContaDes?.Trim();

                    // Only the first installment counts as executed when no template position
                    // overrides it.
                    var isPaid = (i == 0); // First installment is paid/executed

                    // Calculate Position, Date, and Tag
                    string posicao;
                    bool realizada;
                    string tagOrigem;
                    string tagDestino;

                    // If template specifies Posicao explicitly, use it always
                    if (dto.MovimentacaoOrigemTemplateId.HasValue && !string.IsNullOrEmpty(dto.Posicao))
                    {
                        // After trimming and upper-casing, only "A" stays "A"; any other value
                        // such as "x" becomes "C", and realizada follows that choice.
                        posicao = dto.Posicao.Trim().ToUpper() == "A" ? "A" : "C";
                        realizada = posicao == "C";
                    }
                    else
                    {
                        // Without a template position, 3 installments come out as C, A, A, with
                        // only the first realized.
                        realizada = isPaid;
                        posicao = isPaid ? "C" : "A";
                    }

                    // An account counts as credit only when its trimmed, upper-cased ContaTipo is
                    // "E"; a null type counts as non-credit.
                    bool isOrigemCredito = contaOrigem.ContaTipo?.Trim().ToUpper() == "E";
                    bool isDestinoCredito = contaDestino.ContaTipo?.Trim().ToUpper() == "E";

                    // Both legs start tagged; when both accounts are credit or both are
                    // non-credit, the tags stay as they are.
                    tagOrigem = "TRANSFERENCIA";
                    tagDestino = "TRANSFERENCIA";

                    // If one is Cash (not E) and the other is Credit (E), the cash side gets an empty tag
                    if (isOrigemCredito != isDestinoCredito)
                    {
                        if (!isOrigemCredito) tagOrigem = "";
                        if (!isDestinoCredito) tagDestino = "";
                    }

                    // Debit (Origin)
                    lastId++;
                    // Debit leg on the origin account; Math.Abs makes the sign independent of the
                    // input, so a Valor of 50 or -50 gives -50 here with +50 in
                    // MovimentacaoValorImport. An unrealized leg gets a fixed early payment date
                    // built in code, MovimentacaoOrigemId is 0 only until the credit exists, and
                    // MovimentacaoTrfContaOrigemId holds the destination account.
                    var debit = new Movimentacao
                    {
                        UsuarioId = usuarioId,
                        MovimentacaoId = lastId,
                        MovimentacaoData = dataParcela,
                        MovimentacaoDataGasto = dataParcela,
                        MovimentacaoDataPagto = realizada ? dataParcela : new DateTime(1753, 1, 1),
                        MovimentacaoDataOriginal = dataParcela,
                        MovimentacaoDesc = dto.MovimentacaoOrigemTemplateId.HasValue 
                            ? descFinal ?? "Transferência Fixa"
                            : $"Transferência para {contaDestinoDesc} - {descFinal}",
                        MovimentacaoDescOriginal = descFinal ?? "",
                        MovimentacaoValor = -Math.Abs(dto.Valor),
                        MovimentacaoValorImport = Math.Abs(dto.Valor),
                        ContaId = dto.ContaOrigemId,
                        MovimentacaoConta = contaOrigemDesc ?? "",
                        CategoriaId = null,
                        MovimentacaoCategoria = "Transferência",
                        MovimentacaoSubcategoria = "",
                        MovimentacaoObs = dto.Observacao ?? "",
                        MovimentacaoPosicao = posicao,
                        MovimentacaoTag = tagOrigem, // Dynamic Tag
                        MovimentacaoParcTot = dto.NumeroParcelas,
                        MovimentacaoParcatual = (short)(i + 1),
                        MovimentacaoOrigemId = 0,
                        MovimentacaoOrigemTemplateId = dto.MovimentacaoOrigemTemplateId,
                        MovimentacaoTrfContaOrigemId = dto.ContaDestinoId, // Link to the other side
                        MovimentacaoImpId = transferGroupId, // Group ID
                        MovimentacaoPagtoCart = 0,
                        OfxTransactionId = dto.OfxTransactionId,
                        MovimentacaoConciliada = dto.OfxTransactionId != null ? true : null,
                        MovimentacaoFaturaMesano = dto.FaturaMesAnoOrigem
                            ?? FaturaRules.CalcularFaturaMesAno(contaOrigem, dataParcela),
                        SyncId = Guid.NewGuid(),
                        UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    // Debit is added before its credit, so listToCrate alternates debit, credit
                    // for each installment.
                    listToCrate.Add(debit);

                    // Credit (Destination)
                    lastId++;
                    // Credit leg on the destination account, mirroring the debit's signs, dates,
                    // position and group id; its MovimentacaoOrigemId points at the debit, and
                    // MovimentacaoTrfContaOrigemId holds the origin account. The fatura month
                    // comes from the DTO or is computed from the destination account and
                    // installment date.
                    var credit = new Movimentacao
                    {
                        UsuarioId = usuarioId,
                        MovimentacaoId = lastId,
                        MovimentacaoData = dataParcela,
                        MovimentacaoDataGasto = dataParcela,
                        MovimentacaoDataPagto = realizada ? dataParcela : new DateTime(1753, 1, 1),
                        MovimentacaoDataOriginal = dataParcela,
                        MovimentacaoDesc = dto.MovimentacaoOrigemTemplateId.HasValue 
                            ? descFinal ?? "Transferência Fixa"
                            : $"Transferência de {contaOrigemDesc} - {descFinal}",
                        MovimentacaoDescOriginal = descFinal ?? "",
                        MovimentacaoValor = Math.Abs(dto.Valor),
                        MovimentacaoValorImport = -Math.Abs(dto.Valor),
                        ContaId = dto.ContaDestinoId,
                        MovimentacaoConta = contaDestinoDesc ?? "",
                        CategoriaId = null,
                        MovimentacaoCategoria = "Transferência",
                        MovimentacaoSubcategoria = "",
                        MovimentacaoFaturaMesano = dto.FaturaMesAnoDestino
                            ?? FaturaRules.CalcularFaturaMesAno(contaDestino, dataParcela),
                        MovimentacaoObs = dto.Observacao ?? "",
                        MovimentacaoParcTot = dto.NumeroParcelas,
                        MovimentacaoParcatual = (short)(i + 1),
                        MovimentacaoOrigemId = debit.MovimentacaoId, // Link to the debit
                        MovimentacaoOrigemTemplateId = dto.MovimentacaoOrigemTemplateId,
                        MovimentacaoTrfContaOrigemId = (decimal)dto.ContaOrigemId,
                        MovimentacaoImpId = transferGroupId, // Group ID
                        MovimentacaoPosicao = posicao,
                        MovimentacaoTag = tagDestino, // Dynamic Tag
                        MovimentacaoPagtoCart = 0,
                        MovimentacaoConciliada = dto.OfxTransactionId != null ? true : null,
                        OfxTransactionId = dto.OfxTransactionId,
                        SyncId = Guid.NewGuid(),
                        UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    listToCrate.Add(credit);

                    // Link debit to credit
                    debit.MovimentacaoOrigemId = credit.MovimentacaoId;
                }

                // All legs are inserted by a single SaveChanges, so either every leg is stored or
                // none is.
                _context.Movimentacaos.AddRange(listToCrate);

                await _context.SaveChangesAsync();

                // Authorship is stamped only when acting on another owner's books, once per leg; a
                // failure is logged and ignored because the transfer is already saved.
                if (actingUserId != usuarioId)
                {
                    try
                    {
                        foreach (var pair in listToCrate)
                            await StampAutoriaAsync(usuarioId, pair.MovimentacaoId, actingUserId, false);
                    }
                    catch (Exception ex) { _logger.LogWarning(ex, "StampAutoria (transfer) falhou (não-fatal)."); }
                }
                
                // Update Linked Metas
                try
                {
                    // Selects the owner's active, non-deleted goals whose target account is the
                    // transfer's destination, loading only their non-deleted deposits.
                    var linkedMetas = await _context.Metas
                        .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.MetaStatus && m.MetaContaDestinoId == dto.ContaDestinoId)
                        .Include(m => m.MetaDepositos.Where(d => !d.IsDeleted))
                        .ToListAsync();

                    if (linkedMetas.Any())
                    {
                        foreach (var meta in linkedMetas)
                        {
                            // Each matching goal gets one deposit for the full value dated at
                            // DataTransferencia, regardless of installments; 3 installments of 100
                            // still add a single deposit of 100.
                            var deposito = new MetaDeposito
                            {
                                MetaId = meta.MetaId,
                                UsuarioId = usuarioId,
                                DepositoValor = Math.Abs(dto.Valor),
                                DepositoData = dto.DataTransferencia,
                                DepositoObs = $"Auto: Transferência para {contaDestino.ContaDes} - {dto.Descricao}",
                                SyncId = Guid.NewGuid()
                            };
                            _context.MetaDepositos.Add(deposito);

                            // The goal's current value is recomputed as the sum of its loaded
                            // non-deleted deposits plus the transfer value.
                            meta.MetaValorAtual = meta.MetaDepositos.Where(d=>!d.IsDeleted).Sum(d => d.DepositoValor) + Math.Abs(dto.Valor);

                             // Check Conclusion Logic in Goal
                            if (meta.MetaValorAtual >= meta.MetaValorAlvo && !meta.MetaConcluida) {
                                meta.MetaConcluida = true;
                                _logger.LogInformation($"Goal {meta.MetaId} completed via Automation.");
                            }
                            
                            _logger.LogInformation($"Auto-deposit of {Math.Abs(dto.Valor)} added to Goal {meta.MetaId}");
                        }
                        // One save for all goal changes, skipped entirely when no goal matched.
                        await _context.SaveChangesAsync();
                    }
                }
                catch(Exception ex)
                {
                     // Goal failures are logged as a warning only; the transfer stays committed
                     // and the call still reports success.
                     _logger.LogWarning($"Failed to update linked goals: {ex.Message}");
                }

                _logger.LogInformation("[TRANSFER] Created {Count} items. GroupID: {GroupId}", listToCrate.Count, transferGroupId);
                
                // --- VINCULAÇÃO AUTOMÁTICA DE FIXA ---
                // Buscar fingerprint da TransactionRow original se fornecida
                OfxTransaction? originalRow = null;
                // With an OFX link, the imported bank row is loaded with its import so the
                // import's account can be compared with each leg.
                if (dto.OfxTransactionId.HasValue)
                {
                    originalRow = await _context.Set<OfxTransaction>()
                        .Include(t => t.OfxImport)
                        .FirstOrDefaultAsync(t => t.OfxTransactionId == dto.OfxTransactionId.Value);
                }

                foreach (var row in listToCrate)
                {
                    try 
                    {
                        // Only legs on the account the bank row was imported into are hashed from
                        // the bank data (date, absolute amount, description or else memo); other
                        // legs hash their own date, signed value and description. The empty catch
                        // leaves a failing leg without a hash and lets the others continue.
                        if (originalRow != null && row.ContaId == originalRow.OfxImport.ContaId)
                        {
                            var descFinal = !string.IsNullOrWhiteSpace(originalRow.Descricao) ? originalRow.Descricao : originalRow.Memo;
                            row.TransactionHash = GenerateTransactionHash(originalRow.Data, Math.Abs(originalRow.Valor), descFinal ?? "", row.ContaId ?? 0);
                        }
                        else
                        {
                            row.TransactionHash = GenerateTransactionHash(row.MovimentacaoData, row.MovimentacaoValor, row.MovimentacaoDesc, row.ContaId ?? 0);
                        }
                    }
                    catch { }
                }
                // Persists the hashes; an exception here reaches the outer catch and returns 500
                // even though the legs were saved earlier.
                await _context.SaveChangesAsync();
                
                // count is the number of legs, twice NumeroParcelas, e.g. 6 for three
                // installments.
                return Ok(new { success = true, count = listToCrate.Count });
            }
            catch (Exception ex)
            {
                 // The exception itself is not logged here; the caller receives the inner
                 // exception's message when there is one.
                 _logger.LogError("Erro ao criar transferência.");
                 var msg = ex.InnerException?.Message ?? ex.Message;
                 return StatusCode(500, msg);
            }
        }

        /// <summary>
        /// Clears the recurring flag on a row and on its paired leg, finding the partner by group
        /// id first, then by the row's own link, then by a row linking back to it.
        /// </summary>
        [HttpPatch("StopRecurrence/{id}")]
        public async Task<IActionResult> StopRecurrence(decimal id)
        {
            var usuarioId = GetUsuarioId();

            // Find the record (debit or credit leg)
            var record = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.MovimentacaoId == id && m.UsuarioId == usuarioId);
            // Ids not owned by the caller are reported as not found.
            if (record == null) return NotFound();

            // Resolve the partner for "Fatura Cartão C/C" (dual-leg CC payments)
            Movimentacao? partner = null;
            // Any other row sharing the group id is accepted; when several legs share it,
            // FirstOrDefault takes whichever the query returns first.
            if (!string.IsNullOrEmpty(record.MovimentacaoImpId))
            {
                partner = await _context.Movimentacaos.FirstOrDefaultAsync(m =>
                    m.MovimentacaoImpId == record.MovimentacaoImpId && m.MovimentacaoId != record.MovimentacaoId && m.UsuarioId == usuarioId);
            }
            else if (record.MovimentacaoOrigemId != 0)
            {
                // A nonzero MovimentacaoOrigemId points at the opposite leg, since debits and
                // credits link to each other.
                partner = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.MovimentacaoId == record.MovimentacaoOrigemId && m.UsuarioId == usuarioId);
            }
            else
            {
                // Last fallback: a row whose MovimentacaoOrigemId points back at this one.
                partner = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.MovimentacaoOrigemId == id && m.UsuarioId == usuarioId);
            }

            // Stop recurring (always)
            record.MovimentacaoDespfixa = false;
            // The end date is reset to the same fixed early date used elsewhere for unset dates,
            // and the template link is removed.
            record.MovimentacaoDataFinalDespFixa = new DateTime(1753, 1, 1);
            record.MovimentacaoOrigemTemplateId = null;

            // The partner receives exactly the same three changes, so both legs stop recurring
            // together.
            if (partner != null)
            {
                partner.MovimentacaoDespfixa = false;
                partner.MovimentacaoDataFinalDespFixa = new DateTime(1753, 1, 1);
                partner.MovimentacaoOrigemTemplateId = null;
            }

            var records = new List<Movimentacao> { record };
            if (partner != null) records.Add(partner);

            // Both tracked rows pass through UpdateLastModified before the single save.
            UpdateLastModified(records.Cast<object>().ToList());
            await _context.SaveChangesAsync();
            return Ok(new { success = true });
        }

        [HttpGet("FixedExpenseTemplates/{templateId}/SuggestedPayments")]
        [Authorize]
        public ActionResult<IEnumerable<MovimentacaoMatchDTO>> GetSuggestedPayments(decimal templateId, [FromQuery] int? year = null, [FromQuery] int? month = null)
        {
            var usuarioId = GetUsuarioId();
            // GetUsuarioId yields 0 when no user can be identified, which becomes 401.
            if (usuarioId == 0) return Unauthorized();

            // Matching is delegated entirely to the matching service; year and month pass through
            // unchanged and may be null.
            var suggested = _matchingService.FindReverseMatches(templateId, usuarioId, year, month);
            return Ok(suggested);
        }

        // Helper method to auto-deposit into linked savings goals
        private async Task AutoDepositOnLinkedMetas(Movimentacao template, DateTime targetDate, short usuarioId)
        {
            // Errors are logged and swallowed, so a failure here never propagates to the caller.
            try
            {
                var linkedMetas = await _context.Metas
                    .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.MetaStatus && m.MetaContaDestinoId == template.ContaId)
                    .Include(m => m.MetaDepositos.Where(d => !d.IsDeleted))
                    .ToListAsync();

                if (linkedMetas.Any())
                {
                    // The deposit uses the absolute template value, so a template of -200 deposits
                    // 200.
                    decimal efetivo = Math.Abs(template.MovimentacaoValor); // Valor já materializado

                    foreach (var meta in linkedMetas)
                    {
                        // Check idempotency - don't create duplicate deposits for same month
                        var monthKey = $"Auto: Despesa Fixa (Mês {targetDate.Month})";
                        // A deposit already counts as present when its note carries the target
                        // month number and its date matches both month and year, so a repeat call
                        // for the same month adds nothing; the month number alone would not tell
                        // years apart.
                        bool exists = meta.MetaDepositos.Any(d => 
                            d.DepositoObs == monthKey && 
                            d.DepositoData.Month == targetDate.Month && 
                            d.DepositoData.Year == targetDate.Year);

                        if (!exists)
                        {
                            var deposito = new MetaDeposito
                            {
                                MetaId = meta.MetaId,
                                UsuarioId = usuarioId,
                                DepositoValor = efetivo,
                                DepositoData = targetDate,
                                DepositoObs = monthKey,
                                SyncId = Guid.NewGuid()
                            };
                            _context.MetaDepositos.Add(deposito);

                            // Same recomputation as in the transfer: the loaded non-deleted
                            // deposits plus the new amount.
                            meta.MetaValorAtual = meta.MetaDepositos.Where(d=>!d.IsDeleted).Sum(d => d.DepositoValor) + efetivo;

                            // Check conclusion
                            if (meta.MetaValorAtual >= meta.MetaValorAlvo && !meta.MetaConcluida)
                            {
                                meta.MetaConcluida = true;
                                _logger.LogInformation($"Goal {meta.MetaId} completed via Automation.");
                            }

                            _logger.LogInformation($"Auto-deposit of {efetivo} added to Goal {meta.MetaId}");
                        }
                    }
                    // Runs whenever a goal matched, even when every goal was skipped as already
                    // deposited.
                    await _context.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Failed to update linked goals: {ex.Message}");
            }
        }

        [HttpPatch("FixedExpenseTemplate/{movimentacaoId}")]
        [Authorize]
        [Microsoft.AspNetCore.Mvc.IgnoreAntiforgeryToken]
        public async Task<IActionResult> PatchFixedExpenseTemplate(decimal movimentacaoId, [FromBody] PatchFixedTemplateDTO dto)
        {
            // A caller resolved as 0 is rejected before any ownership check.
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // The write owner is resolved from the requested owner and the DTO's ContaId; null
            // means no write permission and yields 403 with a message body.
            var escopo = await ResolveWriteOwnerAsync(usuarioId, dto.OwnerUsuarioId, dto.ContaId);
            if (escopo == null)
                return StatusCode(403, new { erro = "Sem permissão de escrita nesta conta compartilhada." });
            var ownerId = escopo.Value;

            // FindAsync takes the key values in order, owner id then MovimentacaoId, so this order
            // has to match the entity's composite key.
            var template = await _context.Movimentacaos.FindAsync(new object[] { ownerId, movimentacaoId });
            if (template == null) return NotFound();
            // Only rows flagged as fixed templates can be patched; ordinary entries get 400.
            if (!template.MovimentacaoDespfixa)
                return BadRequest(new { erro = "Registro não é um template de despesa/transferência fixa." });

            // Apply only the fields provided
            if (!string.IsNullOrWhiteSpace(dto.MovimentacaoDesc))
                template.MovimentacaoDesc = dto.MovimentacaoDesc.Trim();

            // The stored value is forced negative, so 150 or -150 both become -150.
            if (dto.MovimentacaoValor.HasValue)
                template.MovimentacaoValor = -Math.Abs(dto.MovimentacaoValor.Value); // Always negative for expense template

            // ContaId and the other nullable fields below are copied only when supplied, leaving
            // the rest unchanged.
            if (dto.ContaId.HasValue)
                template.ContaId = dto.ContaId.Value;

            if (dto.MovimentacaoTrfContaOrigemId.HasValue)
                template.MovimentacaoTrfContaOrigemId = dto.MovimentacaoTrfContaOrigemId.Value;

            if (dto.MovimentacaoData.HasValue)
                template.MovimentacaoData = dto.MovimentacaoData.Value;

            if (dto.MovimentacaoDataFinalDespFixa.HasValue)
                template.MovimentacaoDataFinalDespFixa = dto.MovimentacaoDataFinalDespFixa.Value;

            // A null note leaves it unchanged, while an empty string clears it.
            if (dto.MovimentacaoObs != null)
                template.MovimentacaoObs = dto.MovimentacaoObs;

            // UpdatedAt is the current UTC time in Unix milliseconds.
            template.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            try
            {
                await _context.SaveChangesAsync();
                _logger.LogInformation("[API] FixedExpenseTemplate {Id} updated by user {User}", movimentacaoId, usuarioId);
                return Ok(new { success = true, id = movimentacaoId });
            }
            catch (Exception ex)
            {
                // The exception is logged with the id, and the client receives only a generic
                // error body.
                _logger.LogError(ex, "[API] PatchFixedExpenseTemplate error for {Id}", movimentacaoId);
                return StatusCode(500, new { erro = "Erro ao salvar o template." });
            }
        }
        // DEDICATED ENDPOINT: Delete a Fixed Expense Template (or its specific Instance)
        [HttpDelete("FixedExpenseTemplate/{movimentacaoId}")]
        [Authorize]
        public async Task<IActionResult> DeleteFixedExpenseTemplate(decimal movimentacaoId)
        {
            // Delegates wholly to DeleteMovimentacao with the same id, so its checks and status
            // codes are the ones returned here.
            return await DeleteMovimentacao(movimentacaoId);
        }
    }
}
