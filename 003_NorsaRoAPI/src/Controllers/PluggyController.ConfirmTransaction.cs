/*
 * Turns a pending bank-feed transaction owned by the authenticated user into a Movimentacao
 * record, and optionally into a series of monthly installment records, then marks the source
 * transaction ACCEPTED. The request passes through a user check, the card-closing gate and a
 * lookup of the pending transaction, then subcategoria validation and id assignment.
 * BuildMovimentacaoFromPluggyAsync builds the first record, and the loop adds the later
 * installments. The user's choice also updates the description history, the Pluggy category
 * mapping and any merchant profile that has no default yet. All of these changes are only tracked
 * until the single SaveChangesAsync at the end, and any exception is logged, audited and returned
 * as a 500.
 */
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// Confirms a pending Pluggy transaction, creating a Movimentacao with all user-selected fields.
    /// </summary>
    [HttpPost("confirm-transaction")]
    [HttpPost("confirm")]
    public async Task<IActionResult> ConfirmTransaction([FromBody] ConfirmPluggyTransactionDTO request)
    {
        var usuarioId = GetUsuarioId();

        // A user id of 0 means no user could be identified, so the request is rejected before any
        // database access.
        if (usuarioId == 0) return Unauthorized();

        // Block confirmation while the card bill closing is pending for this account
        var contaPendente = await CartaoFechamentoGate.PendenteAsync(_context, usuarioId, request.ContaId);
        // When the gate reports a pending closing, its response is returned unchanged and nothing
        // is written.
        if (contaPendente != null) return CartaoFechamentoGate.Exigir(contaPendente);

        try
        {
            // The lookup also filters by user, so a transaction id belonging to someone else
            // produces 404 just like an unknown id.
            var pluggyTrans = await _context.PluggyTransactions
                .FirstOrDefaultAsync(t => t.PluggyTransactionId == request.PluggyTransactionId && t.UsuarioId == usuarioId);

            if (pluggyTrans == null) return NotFound("Transação não encontrada");
            // Only PENDING transactions can be confirmed, so repeating a call after a successful
            // confirmation gets 400 instead of a second set of records.
            if (pluggyTrans.Status != "PENDING") return BadRequest("Transação já processada");

            // Validate SubcategoriaId belongs to the selected categoria; null it out if not.
            // This prevents a bad subcategoria from propagating through parcelamento generation.
            if (request.SubcategoriaId.HasValue && request.CategoriaId.HasValue)
            {
                // The check only runs when both ids are supplied, so a subcategoria sent without a
                // categoria passes through unchanged.
                var subValida = await _context.Subcategoria
                    .AnyAsync(s => s.UsuarioId == usuarioId
                                && s.CategoriaId == request.CategoriaId.Value
                                && s.SubcategoriaId == request.SubcategoriaId.Value);
                if (!subValida)
                {
                    _logger.LogWarning(
                        "[PLUGGY] SubcategoriaId {SubId} inválida para user={UserId} cat={CatId} — null-out",
                        request.SubcategoriaId, usuarioId, request.CategoriaId);
                    // Nulling the field on the request means every later use sees null: the first
                    // record, the installments, the learning steps and the stored transaction.
                    request.SubcategoriaId = null;
                }
            }

            // GERENCIAR PARCELAMENTO
            decimal nextMovId = (await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId)
                .MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0) + 1;
            
            // Primeira parcela ou unica
            short parcelas = request.Parcelas ?? 1;
            // A missing Parcelas value counts as 1, and 0 or a negative value also means no
            // installments. Ids are the user's highest MovimentacaoId plus one, or 1 when the user
            // has none.
            bool isParcelado = parcelas > 1;
            

            // The first record takes nextMovId and also serves as installment 1 when the
            // transaction is split.
            var movimentacao = await BuildMovimentacaoFromPluggyAsync(
                usuarioId,
                nextMovId,
                pluggyTrans,
                request.ContaId,
                request.CategoriaId,
                request.SubcategoriaId,
                request.Description
            );

            if (isParcelado)
            {
                 movimentacao.MovimentacaoParcTot = parcelas;
                 movimentacao.MovimentacaoParcatual = 1;
                 // Descrição mostra "(1/N)" desde a primeira parcela.
                 var baseDesc = movimentacao.MovimentacaoDesc ?? "";
                 // A null description becomes empty first. For example, "Mercado" with 3
                 // installments becomes "Mercado (1/3)".
                 movimentacao.MovimentacaoDesc = $"{baseDesc} (1/{parcelas})";
            }

            // Add only starts tracking the record, so the first record, the installments and the
            // status change are all written by one save.
            _context.Movimentacaos.Add(movimentacao);

            // GERAR PARCELAS FUTURAS
            if (isParcelado)
            {
                // Every later installment points back to the first record through
                // MovimentacaoOrigemId.
                decimal originalId = nextMovId;
                
                // We use the request description as base, falling back to the pluggyTrans description
                string? baseDesc = request.Description?.Trim();
                // The installment description is rebuilt from the request text or the imported
                // text, not from the first record's description, so the "(1/N)" suffix is not
                // repeated.
                if (string.IsNullOrWhiteSpace(baseDesc)) 
                    baseDesc = (pluggyTrans.Description ?? "Open Finance Import").Trim();

                 // Load Conta once — used inside the parcel loop for ResolverParaEscritaAsync
                 var contaParaFatura = await _context.Conta
                         .FirstOrDefaultAsync(c => c.ContaId == request.ContaId && c.UsuarioId == usuarioId);

                // The loop starts at 2 because the first record already represents installment 1.
                for (int i = 2; i <= parcelas; i++)
                {
                    // The ids are consecutive after the first record. For example, with nextMovId
                    // 42 and 3 installments, i=2 gives 43 and i=3 gives 44.
                    decimal currentMovId = nextMovId + (i - 1); // Next sequential ID
                    
                    // Each date is offset from the original date rather than from the previous
                    // installment. DateTime.AddMonths clamps to the month's end, so Jan 31 gives
                    // the end of February and then Mar 31.
                    var dataVenc = pluggyTrans.TransactionDate.AddMonths(i - 1);
                    // Each installment copies the first record's value and snapshot fields. Its
                    // invoice month is resolved per installment, because installments can fall on
                    // different invoices.
                    var parcela = new Movimentacao
                    {
                        UsuarioId = usuarioId,
                        MovimentacaoId = currentMovId,
                        MovimentacaoData = dataVenc, // Vencimento da parcela
                        MovimentacaoValor = movimentacao.MovimentacaoValor,
                        MovimentacaoDesc = $"{baseDesc} ({i}/{parcelas})",
                        MovimentacaoObs = "Importado via Open Finance (Pluggy) - Parcela",
                        MovimentacaoTag = "",
                        
                        CategoriaId = request.CategoriaId,
                        SubcategoriaId = request.SubcategoriaId,
                        ContaId = request.ContaId,

                        MovimentacaoCategoria = movimentacao.MovimentacaoCategoria, // Snapshot
                        MovimentacaoSubcategoria = movimentacao.MovimentacaoSubcategoria, // Snapshot
                        MovimentacaoConta = movimentacao.MovimentacaoConta, // Snapshot

                        MovimentacaoPosicao = "A",
                        MovimentacaoConciliada = false,

                        OfxTransactionId = null,
                        
                        MovimentacaoParcTot = parcelas,
                        MovimentacaoParcatual = (short)i,
                        MovimentacaoOrigemId = originalId,
                        
                        MovimentacaoDataGasto = dataVenc,
                        MovimentacaoDataPagto = new DateTime(1753, 1, 1), // Placeholder
                        MovimentacaoDataOriginal = pluggyTrans.TransactionDate,
                        MovimentacaoDescOriginal = pluggyTrans.DescriptionRaw?.Trim() ?? pluggyTrans.Description ?? "",
                        MovimentacaoValorImport = movimentacao.MovimentacaoValorImport,
                        MovimentacaoTrfContaOrigemId = 0,
                        MovimentacaoPagtoCart = 0,
                        // Cada parcela pode cair em fatura diferente (parcela i cai no mês de
                        // dataVenc; vencimento do cartão pode ser antes/depois do fechamento).
                        MovimentacaoFaturaMesano = await _faturaGuard.ResolverParaEscritaAsync(
                            usuarioId, contaParaFatura, dataVenc),
                        MovimentacaoDespfixa = false,
                        MovimentacaoImpId = "PLUGGY_PARC",
                        SyncId = Guid.NewGuid(),
                        UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                    
                    _context.Movimentacaos.Add(parcela);
                }
                
                // The logged count is the total number of installments, including the first
                // record.
                _logger.LogInformation("[PLUGGY] Created {Parcelas} installments for TxId={TxId}, user={UserId}", 
                    parcelas, request.PluggyTransactionId, usuarioId);
            }

            // Aprendizado do histórico
            if (request.CategoriaId.HasValue && !string.IsNullOrEmpty(pluggyTrans.Description))
            {
                // History learning requires a chosen categoria and a non-empty imported
                // description.
                await LearnFromPluggyTransactionAsync(usuarioId, pluggyTrans.Description, request.CategoriaId.Value, request.SubcategoriaId);
            }

            // Save Pluggy category mapping for future suggestions
            if (!string.IsNullOrEmpty(pluggyTrans.PluggyCategoryId) && request.CategoriaId.HasValue)
            {
                // The mapping ties Pluggy's own category id to the user's categoria, and a missing
                // Pluggy description is stored as an empty string.
                await UpsertPluggyCategoryMappingAsync(usuarioId, pluggyTrans.PluggyCategoryId, 
                    pluggyTrans.PluggyCategoryDesc ?? "", request.CategoriaId.Value, request.SubcategoriaId);
            }

            // Learn MerchantProfile from this confirmation
            if (!string.IsNullOrEmpty(pluggyTrans.MerchantCnpj) && request.CategoriaId.HasValue)
            {
                // The profile is looked up by CNPJ alone, without the user id, so it is shared
                // across users.
                var profile = await _context.MerchantProfiles
                    .FirstOrDefaultAsync(mp => mp.Cnpj == pluggyTrans.MerchantCnpj);
                // Only learn if the profile has no default category yet
                if (profile != null && !profile.DefaultCategoriaId.HasValue)
                {
                    // Only the first confirmation for a merchant sets its defaults, and later
                    // confirmations with a different categoria leave them unchanged.
                    profile.DefaultCategoriaId = request.CategoriaId;
                    profile.DefaultSubcategoriaId = request.SubcategoriaId;
                    profile.UpdatedAt = DateTimeHelper.Now;
                    _logger.LogInformation("[PLUGGY] 🏪 MerchantProfile learned: {Name} ({Cnpj}) → Cat {CatId}", profile.Name, profile.Cnpj, request.CategoriaId);
                }
            }

            // Update transaction - CRITICAL: Do this BEFORE SaveChanges
            pluggyTrans.Status = "ACCEPTED";
            // The transaction links to the first record's id, so it links to installment 1 when
            // the purchase is split.
            pluggyTrans.MovimentacaoId = movimentacao.MovimentacaoId;
            pluggyTrans.CategoriaId = request.CategoriaId;
            pluggyTrans.SubcategoriaId = request.SubcategoriaId;
            pluggyTrans.SuggestionSource = request.SuggestionSource;
            pluggyTrans.ProcessedAt = DateTimeHelper.Now;
            
            // EF Core writes all tracked inserts and updates in one SaveChanges, so a failure here
            // leaves the transaction PENDING and it can be confirmed again.
            await _context.SaveChangesAsync();

            _logger.LogInformation(
                "[PLUGGY] Confirmed transaction {TxId} -> Movimentacao {MovId} for user {UserId}",
                request.PluggyTransactionId, movimentacao.MovimentacaoId, usuarioId);

            // Only the first record's id is returned, even when installments were created.
            return Ok(new { success = true, movimentacaoId = movimentacao.MovimentacaoId });
        }
        catch (Exception ex)
        {
            // The inner exception message is logged separately because database errors usually
            // arrive wrapped, with the useful detail inside.
            _logger.LogError(ex, "[PLUGGY] Error confirming transaction {TxId}. Inner: {Inner}", request.PluggyTransactionId, ex.InnerException?.Message ?? "none");

            // Auditing is skipped when the audit service is disabled, and the user id is read
            // again for the audit entry.
            if (_audit.IsEnabled) await _audit.LogErrorAsync("PLUGGY", "CONFIRM_TRANSACTION", ex, GetUsuarioId(), "PluggyTransaction", request?.PluggyTransactionId);

            // The exception message is returned to the caller in the response body.
            return StatusCode(500, "Erro ao confirmar transação: " + ex.Message);
        }
    }
}
