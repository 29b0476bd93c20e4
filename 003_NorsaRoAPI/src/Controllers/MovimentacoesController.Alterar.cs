using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using ExcelDataReader;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using System.IO.Compression;

namespace NorsaRo.API.Controllers
{
    public partial class MovimentacoesController : ControllerBase
    {
        /// <summary>
        /// Atualiza uma movimentação existente.
        /// </summary>
        [HttpPut("{movimentacaoId}")]
        public async Task<IActionResult> PutMovimentacao(
            decimal movimentacaoId,
            [FromBody] UpdateMovimentacaoDTO updateDto,
            [FromQuery] bool allowTemplateEdit = false)
        {
            var callerUsuarioId = GetUsuarioId();
            if (callerUsuarioId == 0) return Unauthorized();

            // Resolve o usuário escritor (OWNER).
            var writerResult = await ResolveWriteOwnerAsync(callerUsuarioId, updateDto.OwnerUsuarioId, updateDto.ContaId);
            // A null result means the caller may not write for the requested owner. All lookups
            // below use this resolved owner id, not the caller's id.
            if (writerResult == null) return Forbid();
            var usuarioId = writerResult.Value;

            // Lookup is scoped to the owner and excludes soft-deleted rows. An id belonging to
            // someone else returns 404, not 403.
            var movimentacao = await _context.Movimentacaos
                .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.MovimentacaoId == movimentacaoId);

            if (movimentacao == null)
                return NotFound();

            // Block editing via the regular endpoint if the record is a fixed-expense
            // template (master), unless allowTemplateEdit is set.
            if (movimentacao.MovimentacaoDespfixa && !allowTemplateEdit)
            {
                _logger.LogWarning("[API] Blocked attempt to edit fixed expense template {TemplateId} via general PUT endpoint", movimentacaoId);
                return BadRequest(new { error = "Despesas fixas (templates) só podem ser editadas na tela de Despesas Fixas.", code = "TEMPLATE_EDIT_FORBIDDEN", templateId = movimentacaoId });
            }

            movimentacao.MovimentacaoData = updateDto.MovimentacaoData;
            movimentacao.MovimentacaoDesc = updateDto.MovimentacaoDesc;
            movimentacao.MovimentacaoValor = updateDto.MovimentacaoValor;
            movimentacao.ContaId = updateDto.ContaId;
            movimentacao.MovimentacaoConta = updateDto.MovimentacaoConta ?? "";

            // CRITICAL: When the mobile app auto-categorizes a transaction
            // (e.g. on SMS/notification import) it batch-updates all similar
            // transactions — including CSV/manual ones that have no CategoriaId.
            // Those rows would end up with MovimentacaoCategoria == "" and the
            // category name would be silently lost on the next sync pull.
            //
            // The categorisation is applied when the DTO supplies a non-zero
            // CategoriaId, when the row already has a non-zero CategoriaId, or
            // when the row has no category text.
            // Categorização só é aplicada quando quem edita é o próprio dono dos dados.
            bool applyCategorization = usuarioId == callerUsuarioId;
            // Category and subcategory are left untouched when the caller writes on behalf of
            // another owner. Only an edit by the data owner changes them.
            if (applyCategorization)
            {
            // A row that holds only category text, with no category id, keeps that text when the
            // DTO also sends no id. This stops batch auto-categorization from blanking it.
            if ((updateDto.CategoriaId.HasValue && updateDto.CategoriaId != 0)
                || (movimentacao.CategoriaId.HasValue && movimentacao.CategoriaId != 0)
                || string.IsNullOrWhiteSpace(movimentacao.MovimentacaoCategoria))
            {
                // If this condition passes and the DTO has no CategoriaId, the row's id becomes
                // null and its name falls through to the DTO text or "".
                movimentacao.CategoriaId = updateDto.CategoriaId;

                // Se o mobile não enviou o nome da categoria (ou está vazio), busca no banco
                if (string.IsNullOrEmpty(updateDto.MovimentacaoCategoria) && updateDto.CategoriaId.HasValue)
                {
                    // FindAsync uses the raw (non-global-filtered) DbSet so the key includes the
                    // usuarioId — otherwise another user's category id would resolve to that
                    // user's category NAME, leaking it into this row.
                    var categoria = await _context.Categoria.FindAsync(usuarioId, updateDto.CategoriaId.Value);
                    // An unknown category id for this owner yields an empty category name, not an
                    // error.
                    movimentacao.MovimentacaoCategoria = categoria?.CategoriaDes ?? "";
                }
                else
                {
                    movimentacao.MovimentacaoCategoria = updateDto.MovimentacaoCategoria ?? "";
                }

                // Valida se a Subcategoria pertence à Categoria informada
                // The USUARIO_ID predicate keeps a tampered UpdateMovimentacaoDTO.SubcategoriaId
                // from referencing another user's subcategory.
                if (updateDto.SubcategoriaId.HasValue && updateDto.SubcategoriaId.Value > 0 && updateDto.CategoriaId.HasValue)
                {
                    // The subcategory is kept only if it belongs to both this owner and the given
                    // category. Otherwise it is cleared, so a row never holds a subcategory from a
                    // different category.
                    var subCategoriaValida = await _context.Subcategoria.AnyAsync(s =>
                        s.UsuarioId == usuarioId &&
                        s.CategoriaId == updateDto.CategoriaId.Value &&
                        s.SubcategoriaId == updateDto.SubcategoriaId.Value);

                    if (subCategoriaValida)
                    {
                        movimentacao.SubcategoriaId = updateDto.SubcategoriaId;

                        if (string.IsNullOrEmpty(updateDto.MovimentacaoSubcategoria))
                        {
                            var subCategoria = await _context.Subcategoria.FindAsync(
                                usuarioId,
                                updateDto.CategoriaId.Value,
                                updateDto.SubcategoriaId.Value);

                            movimentacao.MovimentacaoSubcategoria = subCategoria?.SubcategoriaDes ?? "";
                        }
                        else
                        {
                            movimentacao.MovimentacaoSubcategoria = updateDto.MovimentacaoSubcategoria ?? "";
                        }
                    }
                    else
                    {
                        _logger.LogWarning("[UPDATE WARNING] SubcategoriaId {SubId} does not belong to CategoriaId {CatId}. Clearing subcategoria.",
                            updateDto.SubcategoriaId, updateDto.CategoriaId);
                        movimentacao.SubcategoriaId = null;
                        movimentacao.MovimentacaoSubcategoria = "";
                    }
                }
                else
                {
                    // A missing, zero or negative SubcategoriaId, or a missing CategoriaId, clears
                    // the subcategory.
                    movimentacao.SubcategoriaId = null;
                    movimentacao.MovimentacaoSubcategoria = "";
                }
            }
            } // end if (applyCategorization)

            movimentacao.MovimentacaoObs = updateDto.MovimentacaoObs ?? "";

            // Resolve o mês/ano da fatura a partir da conta
            var conta = await _context.Conta.FindAsync(movimentacao.ContaId, movimentacao.UsuarioId);
            // The bill month is resolved after ContaId and MovimentacaoData are assigned, so it
            // uses the new account and date. The DTO's value is passed along with them.
            movimentacao.MovimentacaoFaturaMesano = await _faturaGuard.ResolverParaEscritaAsync(movimentacao.UsuarioId,
                conta,
                movimentacao.MovimentacaoData,
                updateDto.MovimentacaoFaturaMesano);

            // IMPORTANTE: Apenas atualiza se vier no DTO (mobile pode não estar enviando)
            if (updateDto.MovimentacaoPosicao != null)
            {
                movimentacao.MovimentacaoPosicao = updateDto.MovimentacaoPosicao;
            }
            // Se o mobile não mandar, mantém o que está no banco (ou null).

            if (updateDto.MovimentacaoDataPagto.HasValue)
            {
                movimentacao.MovimentacaoDataPagto = updateDto.MovimentacaoDataPagto.Value;
            }

            // The DTO can set or clear the template flag here. This happens even when the row was
            // not a template, because the block above only tests the stored value.
            movimentacao.MovimentacaoDespfixa = updateDto.MovimentacaoDespfixa;
            movimentacao.MovimentacaoDataFinalDespFixa = updateDto.MovimentacaoDataFinalDespFixa;
            movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Debug Log
            try {
                 var debugMsg = $"[UPDATE DEBUG {DateTimeHelper.Now}] ID={movimentacaoId} User={usuarioId} \n" +
                              $"DTO: Desc={updateDto.MovimentacaoDesc} Val={updateDto.MovimentacaoValor} CatId={updateDto.CategoriaId} SubId={updateDto.SubcategoriaId} ContaId={updateDto.ContaId} \n" +
                              $"DTO Strings: Cat='{updateDto.MovimentacaoCategoria}' Sub='{updateDto.MovimentacaoSubcategoria}' Conta='{updateDto.MovimentacaoConta}'\n";
                 _logger.LogDebug("{DebugMsg}", debugMsg);
            } catch (Exception ex) { _logger.LogWarning(ex, "[UPDATE DEBUG] Debug log failed."); }

            _logger.LogInformation("[UPDATE] Movimentacao {Id}: Categoria='{Cat}', Subcategoria='{Sub}', Conta='{Conta}'",
                movimentacaoId, movimentacao.MovimentacaoCategoria, movimentacao.MovimentacaoSubcategoria, movimentacao.MovimentacaoConta);

            // The transfer cascade and the save share one try block, so counterpart edits are
            // persisted in the same SaveChangesAsync call as the edited row. If the save fails,
            // neither row is written.
            try
            {
                // --- LÓGICA DE SINCRONIZAÇÃO DE TRANSFERÊNCIAS (Cascata) ---
                if (movimentacao.MovimentacaoTrfContaOrigemId != 0)
                {
                    Movimentacao? counterpart = null;

                    // NOTA: o par é sempre não-template. A busca reversa exclui templates e,
                    // na busca direta pelo OID, um template encontrado é ignorado.

                    // Estratégia 1: Tenta achar pelo ImpId (Mais preciso)
                    if (!string.IsNullOrEmpty(movimentacao.MovimentacaoImpId))
                    {
                        // Matching by import id also requires the same installment number and a
                        // different id. Rows that share an import across installments therefore
                        // pair only with their own installment.
                        counterpart = await _context.Movimentacaos
                            .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId
                                && m.MovimentacaoId != movimentacaoId
                                && m.MovimentacaoImpId == movimentacao.MovimentacaoImpId
                                && m.MovimentacaoParcatual == movimentacao.MovimentacaoParcatual
                                && !m.IsDeleted);
                    }

                    // Estratégia 2: Se não achou pelo ImpId (comum em transferências manuais),
                    // usa o vínculo de origem (OID)
                    if (counterpart == null)
                    {
                        // With no origin id, the counterpart is the row whose origin id points
                        // back at this one. With an origin id, the counterpart is that origin row
                        // itself, unless it is a fixed-expense template.
                        if (movimentacao.MovimentacaoOrigemId == 0)
                        {
                            // Sem OID: busca pelo vínculo reverso (B aponta para A)
                            counterpart = await _context.Movimentacaos
                                .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId
                                    && m.MovimentacaoId != movimentacaoId
                                    && m.MovimentacaoOrigemId == (decimal)movimentacao.MovimentacaoId
                                    && !m.MovimentacaoDespfixa // defesa em profundidade — pareado é sempre não-template
                                    && !m.IsDeleted);
                        }
                        else
                        {
                            // Com OID: a contraparte é o próprio registro de origem
                            var origem = await _context.Movimentacaos
                                .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId
                                    && m.MovimentacaoId == (decimal)movimentacao.MovimentacaoOrigemId);

                            // A template found through the origin id is never used as the
                            // counterpart. In that case counterpart stays null and no mirroring
                            // happens.
                            if (origem != null && origem.MovimentacaoDespfixa)
                            {
                                _logger.LogInformation("[CASCADE] Strategy 2 skipped — OID {Oid} is a template, relying on ImpId strategy", movimentacao.MovimentacaoOrigemId);
                            }
                            else if (origem != null)
                            {
                                counterpart = origem;
                            }
                        }
                    }

                    if (counterpart != null)
                    {
                        // Define o sinal baseado na natureza da perna que está sendo editada
                        var isNegative = counterpart.MovimentacaoValor < 0; // Estado atual da contraparte
                        // The counterpart's sign starts from its current value and is then
                        // overridden by the edited leg's sign. A positive edited amount makes the
                        // counterpart negative, and a negative one makes it positive. A zero
                        // amount keeps the counterpart's existing sign.
                        if (movimentacao.MovimentacaoValor > 0) isNegative = true; // Edita do mobile forçando negativo? 
                        else if (movimentacao.MovimentacaoValor < 0) isNegative = false; // Edita para forçando positivo?
                        
                        // NOTA: O jeito mais seguro é manter o sinal da A e inverter na B
                        // MA, se no frontend/mobile forçaram o positivo da A, devemos respeitar e inverter o B.

                        counterpart.MovimentacaoValor = Math.Abs(movimentacao.MovimentacaoValor) * (isNegative ? -1 : 1);
                        // Each leg's import value is the negation of its own amount. For example,
                        // if the edited leg is -150 and the counterpart is forced to +150, the
                        // import values become +150 and -150.
                        counterpart.MovimentacaoValorImport = -counterpart.MovimentacaoValor;
                        movimentacao.MovimentacaoValorImport = -movimentacao.MovimentacaoValor;
                        counterpart.MovimentacaoData = movimentacao.MovimentacaoData;
                        counterpart.MovimentacaoObs = movimentacao.MovimentacaoObs;

                        // Sincroniza Origem/Destino (se vierem no DTO ou da entidade)
                        if (movimentacao.ContaId.HasValue)
                        {
                            // The counterpart's transfer account is pointed back at this leg's
                            // account, so each leg names the other's account.
                            counterpart.MovimentacaoTrfContaOrigemId = movimentacao.ContaId.Value;
                        }
                        if (updateDto.MovimentacaoTrfContaOrigemId != null && updateDto.MovimentacaoTrfContaOrigemId > 0)
                        {
                            movimentacao.MovimentacaoTrfContaOrigemId = updateDto.MovimentacaoTrfContaOrigemId.Value;
                            // The counterpart's account becomes the transfer account sent in the
                            // DTO, narrowed to short. Its account name is refreshed only when that
                            // account exists for this owner.
                            counterpart.ContaId = (short)updateDto.MovimentacaoTrfContaOrigemId.Value;

                            // Recalcula descrição da contraparte
                            var countAcc = await _context.Conta.FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == counterpart.ContaId);
                            if (countAcc != null)
                            {
                                counterpart.MovimentacaoConta = countAcc.ContaDes;
                            }
                        }
                        
                        // Recalcula o Hash de Transação da contraparte para que a deduplicação continue funcional
                        counterpart.TransactionHash = GenerateTransactionHash(
                            counterpart.MovimentacaoData,
                            counterpart.MovimentacaoValor,
                            counterpart.MovimentacaoDesc,
                            counterpart.ContaId ?? 0
                        );
                    }
                }
                else
                {
                    // Se não é mais transferência, garante que o espelho também não é
                    if (movimentacao.MovimentacaoTag?.Contains("TRANSFERENCIA") == true) 
                    {
                         // A row that is no longer a transfer but is still tagged as one only gets
                         // its import value re-negated. No counterpart is looked up or changed.
                         movimentacao.MovimentacaoValorImport = -movimentacao.MovimentacaoValor;
                         // Idealmente removeríamos a transferência (Delete), mas aqui assumimos consistência manual
                    }
                }

                // The timestamp is set again right before saving so the sync timestamp reflects
                // the moment of persistence.
                movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); // update sync timestamp
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // On a concurrency conflict, a row that has since disappeared returns 404. Any
                // other conflict is rethrown.
                if (!MovimentacaoExists(usuarioId, movimentacaoId))
                    return NotFound();
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PUT] Error updating movimentacao {Id}", movimentacaoId);
                throw;
            }

            // Autoria + atualização (audit trail PF/PJ).
            try { await StampAutoriaAsync(usuarioId, movimentacaoId, callerUsuarioId, isUpdate: true); }
            catch (Exception ex) { _logger.LogWarning(ex, "StampAutoria (update) falhou (não-fatal)."); }

            return NoContent();
        }
    }
}
