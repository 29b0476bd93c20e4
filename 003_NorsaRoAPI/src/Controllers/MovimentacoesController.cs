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
        [HttpPost("Transferencia")]
        [Authorize]
        public async Task<IActionResult> Transferencia([FromBody] TransferenciaDTO dto)
        {
            var claimUser = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            if (claimUser == null) return Unauthorized();
            short actingUserId = short.Parse(claimUser.Value);
            short usuarioId = actingUserId; // owner padrão = próprio

            if (dto.ContaOrigemId == dto.ContaDestinoId)
            {
                return BadRequest("Conta de origem e destino devem ser diferentes.");
            }

            // Cross-account: ator tem que ser colaborador em AMBAS as contas (do owner).
            if (dto.OwnerUsuarioId.HasValue && dto.OwnerUsuarioId.Value != 0 && dto.OwnerUsuarioId.Value != actingUserId)
            {
                var ownerId = dto.OwnerUsuarioId.Value;
                var roleOrigem = await _sharedResolver.ResolveRoleAsync(actingUserId, ownerId, dto.ContaOrigemId);
                var roleDestino = await _sharedResolver.ResolveRoleAsync(actingUserId, ownerId, dto.ContaDestinoId);
                if (roleOrigem != AccessRole.Collaborator || roleDestino != AccessRole.Collaborator)
                {
                    if (_audit.IsEnabled)
                        await _audit.LogAnomalyAsync("Compartilhamento", "TRANSFER_DENIED",
                            $"{{\"me\":{actingUserId},\"owner\":{ownerId},\"origem\":{dto.ContaOrigemId},\"destino\":{dto.ContaDestinoId}}}",
                            actingUserId, "Movimentacao", null);
                    return Forbid();
                }
                usuarioId = ownerId;
            }

            try
            {
                var contaOrigem = await _context.Conta.FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == dto.ContaOrigemId);
                var contaDestino = await _context.Conta.FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == dto.ContaDestinoId);

                if (contaOrigem == null || contaDestino == null)
                    return BadRequest("Conta de origem ou destino não encontrada.");

                // MovimentacaoId is decimal and assigned manually per user
                var lastId = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId)
                    .MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0;
                
                var listToCrate = new List<Movimentacao>();
                var transferGroupId = Guid.NewGuid().ToString(); // Link the pair

                // Create N pairs (installments)
                for (int i = 0; i < dto.NumeroParcelas; i++)
                {
                    var dataParcela = dto.DataTransferencia.AddMonths(i);
                    var descFinal = dto.Descricao?.Trim();
                    
                    if (dto.NumeroParcelas > 1)
                    {
                        descFinal = $"{descFinal} ({i + 1}/{dto.NumeroParcelas})";
                    }

                    var contaOrigemDesc = contaOrigem.ContaDes?.Trim();
                    var contaDestinoDesc = contaDestino.ContaDes?.Trim();

                    var isPaid = (i == 0); // First installment is paid/executed

                    // Calculate Position, Date, and Tag
                    string posicao;
                    bool realizada;
                    string tagOrigem;
                    string tagDestino;

                    // If template specifies Posicao explicitly, use it always
                    if (dto.MovimentacaoOrigemTemplateId.HasValue && !string.IsNullOrEmpty(dto.Posicao))
                    {
                        posicao = dto.Posicao.Trim().ToUpper() == "A" ? "A" : "C";
                        realizada = posicao == "C";
                    }
                    else
                    {
                        realizada = isPaid;
                        posicao = isPaid ? "C" : "A";
                    }

                    bool isOrigemCredito = contaOrigem.ContaTipo?.Trim().ToUpper() == "E";
                    bool isDestinoCredito = contaDestino.ContaTipo?.Trim().ToUpper() == "E";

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
                    listToCrate.Add(debit);

                    // Credit (Destination)
                    lastId++;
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

                _context.Movimentacaos.AddRange(listToCrate);

                await _context.SaveChangesAsync();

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
                    var linkedMetas = await _context.Metas
                        .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.MetaStatus && m.MetaContaDestinoId == dto.ContaDestinoId)
                        .Include(m => m.MetaDepositos.Where(d => !d.IsDeleted))
                        .ToListAsync();

                    if (linkedMetas.Any())
                    {
                        foreach (var meta in linkedMetas)
                        {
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

                            meta.MetaValorAtual = meta.MetaDepositos.Where(d=>!d.IsDeleted).Sum(d => d.DepositoValor) + Math.Abs(dto.Valor);

                             // Check Conclusion Logic in Goal
                            if (meta.MetaValorAtual >= meta.MetaValorAlvo && !meta.MetaConcluida) {
                                meta.MetaConcluida = true;
                                _logger.LogInformation($"Goal {meta.MetaId} completed via Automation.");
                            }
                            
                            _logger.LogInformation($"Auto-deposit of {Math.Abs(dto.Valor)} added to Goal {meta.MetaId}");
                        }
                        await _context.SaveChangesAsync();
                    }
                }
                catch(Exception ex)
                {
                     _logger.LogWarning($"Failed to update linked goals: {ex.Message}");
                }

                _logger.LogInformation("[TRANSFER] Created {Count} items. GroupID: {GroupId}", listToCrate.Count, transferGroupId);
                
                // --- VINCULAÇÃO AUTOMÁTICA DE FIXA ---
                // Buscar fingerprint da TransactionRow original se fornecida
                OfxTransaction? originalRow = null;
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
                await _context.SaveChangesAsync();
                
                return Ok(new { success = true, count = listToCrate.Count });
            }
            catch (Exception ex)
            {
                 _logger.LogError("Erro ao criar transferência.");
                 var msg = ex.InnerException?.Message ?? ex.Message;
                 return StatusCode(500, msg);
            }
        }

        [HttpPut("Transferencia/{id}")]
        [Authorize]
        public async Task<IActionResult> PutTransferencia(decimal id, [FromBody] UpdateTransferenciaDTO dto)
        {
            var claimUser = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            if (claimUser == null) return Unauthorized();
            short usuarioId = short.Parse(claimUser.Value);

            // Allow editing either the Debit or Credit side.
            // 1. Find the record with this ID
            var recordA = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.MovimentacaoId == id && m.UsuarioId == usuarioId);
            if (recordA == null) return NotFound("Registro não encontrado.");

            // 2. Identify the Partner Record
            // Prioritize MovimentacaoImpId (Group ID)
            Movimentacao recordB = null;
            
            if (!string.IsNullOrEmpty(recordA.MovimentacaoImpId))
            {
                recordB = await _context.Movimentacaos.FirstOrDefaultAsync(m => 
                    m.MovimentacaoImpId == recordA.MovimentacaoImpId && 
                    m.MovimentacaoId != recordA.MovimentacaoId &&
                    m.UsuarioId == usuarioId);
            }

            // Fallback: Check MovimentacaoOrigemId (Direct link)
            if (recordB == null)
            {
                if (recordA.MovimentacaoOrigemId > 0)
                {
                     recordB = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.MovimentacaoId == recordA.MovimentacaoOrigemId && m.UsuarioId == usuarioId);
                }
                else 
                {
                    // Reverse lookup (Find Child pointing to A)
                    recordB = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.MovimentacaoOrigemId == id && m.UsuarioId == usuarioId);
                }
            }

            if (recordB == null)
            {
                 return BadRequest("Este registro não parece ser uma transferência válida (Par não encontrado).");
            }

            // 3. Determine Identity (Is A Debit or Credit?)
            // Check CONTA TYPE instead of Value signs, which might be flipped for CC payments.
            var allAccounts = await _context.Conta.Where(c => c.UsuarioId == usuarioId).ToListAsync();
            
            var contaParentA = allAccounts.FirstOrDefault(c => c.ContaId == recordA.ContaId);
            var contaParentB = allAccounts.FirstOrDefault(c => c.ContaId == recordB.ContaId);
            
            Movimentacao debitRecord;
            Movimentacao creditRecord;

            // 1. Determine Credit Card Identity
            bool aIsCC = contaParentA?.ContaTipo == "E";
            bool bIsCC = contaParentB?.ContaTipo == "E";

            if (aIsCC && !bIsCC)
            {
                // A is CC (Credit). B is Asset (Cash).
                debitRecord = recordB;
                creditRecord = recordA;
            }
            else if (bIsCC && !aIsCC)
            {
                // B is CC (Credit). A is Asset (Cash).
                debitRecord = recordA;
                creditRecord = recordB;
            }
            else
            {
                // 2. Fallback: Standard Value Sign based (For Savings/Debit to Savings/Debit)
                if (recordA.MovimentacaoValor < 0)
                {
                    // A is Debit
                    debitRecord = recordA;
                    creditRecord = recordB;
                }
                else
                {
                    // A is Credit
                    debitRecord = recordB;
                    creditRecord = recordA;
                }
            }

            // 3. Account Change Detection & Validation
            bool isOriginChanging = dto.ContaOrigemId.HasValue && dto.ContaOrigemId.Value != debitRecord.ContaId;
            bool isDestChanging = dto.ContaDestinoId.HasValue && dto.ContaDestinoId.Value != creditRecord.ContaId;

            if (isOriginChanging || isDestChanging)
            {
                // Safety Check: Target accounts must be different from EXISTING partner accounts
                if (isOriginChanging && dto.ContaOrigemId == creditRecord.ContaId) return BadRequest("A nova conta de origem não pode ser a mesma de destino.");
                if (isDestChanging && dto.ContaDestinoId == debitRecord.ContaId) return BadRequest("A nova conta de destino não pode ser a mesma de origem.");

                if (isOriginChanging)
                {
                    debitRecord.ContaId = dto.ContaOrigemId.Value;
                    // Get Desc
                    var c = await _context.Conta.FirstOrDefaultAsync(x => x.UsuarioId == usuarioId && x.ContaId == dto.ContaOrigemId.Value);
                    debitRecord.MovimentacaoConta = c?.ContaDes ?? "";
                    
                    // Force Recalculate Invoice for new account
                    debitRecord.MovimentacaoFaturaMesano = FaturaRules.CalcularFaturaMesAno(c, debitRecord.MovimentacaoData);
                    
                     // Update Template Link if changed
                     debitRecord.MovimentacaoTrfContaOrigemId = dto.ContaDestinoId ?? creditRecord.ContaId ?? 0; 
                     creditRecord.MovimentacaoTrfContaOrigemId = dto.ContaOrigemId.Value; 
                }
            }

            if (isDestChanging)
            {
                creditRecord.ContaId = dto.ContaDestinoId.Value;
                var c = await _context.Conta.FirstOrDefaultAsync(x => x.UsuarioId == usuarioId && x.ContaId == dto.ContaDestinoId.Value);
                creditRecord.MovimentacaoConta = c?.ContaDes ?? "";
                creditRecord.MovimentacaoFaturaMesano = FaturaRules.CalcularFaturaMesAno(c, creditRecord.MovimentacaoData);

                 // Update Template Link if changed
                 creditRecord.MovimentacaoTrfContaOrigemId = dto.ContaOrigemId ?? debitRecord.ContaId ?? 0; 
                 debitRecord.MovimentacaoTrfContaOrigemId = dto.ContaDestinoId.Value; 
            }
            
            // 4. Updates

            // Description Update
            if (!string.IsNullOrWhiteSpace(dto.Descricao))
            {
                // Force update to ensure consistency
                debitRecord.MovimentacaoDesc = $"Transferência para {creditRecord.MovimentacaoConta}"; 
                creditRecord.MovimentacaoDesc = $"Transferência de {debitRecord.MovimentacaoConta}";
            }


            // FORCE Category and Subcategory to "Transferência" (Locked)
            debitRecord.CategoriaId = null;
            debitRecord.MovimentacaoCategoria = "Transferência";
            debitRecord.MovimentacaoSubcategoria = "";

            creditRecord.CategoriaId = null;
            creditRecord.MovimentacaoCategoria = "Transferência";
            creditRecord.MovimentacaoSubcategoria = "";

            // Observação
            if (dto.Observacao != null)
            {
                debitRecord.MovimentacaoObs = dto.Observacao;
                creditRecord.MovimentacaoObs = dto.Observacao;
            }

            // MANDATORY UNLINK (Vincular Fixa)
            // Populate TransactionHash for Unlinking (Must match Frontend Logic)
            if (!string.IsNullOrEmpty(dto.OfxFingerprint))
            {
                debitRecord.TransactionHash = dto.OfxFingerprint;
            }
            else
            {
                // Fallback: Calculate Hash matches Frontend Logic
                debitRecord.TransactionHash = GenerateTransactionHash(debitRecord.MovimentacaoData, debitRecord.MovimentacaoValor, debitRecord.MovimentacaoDesc, debitRecord.ContaId ?? 0);
            }
            
            debitRecord.MovimentacaoOrigemTemplateId = null; // Confirm "Delete FixExpenses Link"
            // DELETE Asset/Mapping Links explicitly
            debitRecord.AtivoId = null; 
            // Clean both sides of the transfer
            creditRecord.TransactionHash = debitRecord.TransactionHash; // Both sides need hash
            creditRecord.MovimentacaoOrigemTemplateId = null;
            creditRecord.AtivoId = null; 

            // 4.5 Unconcilie or Link from OFX
            if (!string.IsNullOrEmpty(dto.OfxFingerprint))
            {
                debitRecord.MovimentacaoConciliada = true;
                debitRecord.OfxTransactionId = dto.OfxTransactionId;
                creditRecord.MovimentacaoConciliada = true;
                creditRecord.OfxTransactionId = dto.OfxTransactionId;
            }
            else
            {
                debitRecord.MovimentacaoConciliada = false;
                debitRecord.OfxTransactionId = null;
                creditRecord.MovimentacaoConciliada = false;
                creditRecord.OfxTransactionId = null;
            }

            // Amount Normalization: Debit -> FORCE NEGATIVE
            // CRITICAL: Debit leg must ALWAYS be negative (outflow), regardless of project master account type.
            debitRecord.MovimentacaoValor = -Math.Abs(dto.Valor);

            // CRITICAL: Credit leg MUST ALWAYS be the inverse of Debit leg.
            // If master account is CC (Credit card), the Credit leg CORRECTLY becomes POSITIVE because we are paying the invoice!
            creditRecord.MovimentacaoValor = Math.Abs(dto.Valor);

            // Safety: Update UpdatedAt for Sync
            debitRecord.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            creditRecord.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            _context.Movimentacaos.Update(debitRecord);
            _context.Movimentacaos.Update(creditRecord);
            await _context.SaveChangesAsync();

            return Ok(new { success = true });
        }

        [HttpPatch("StopRecurrence/{id}")]
        public async Task<IActionResult> StopRecurrence(decimal id)
        {
            var usuarioId = GetUsuarioId();

            // Find the record (debit or credit leg)
            var record = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.MovimentacaoId == id && m.UsuarioId == usuarioId);
            if (record == null) return NotFound();

            // Resolve the partner for "Fatura Cartão C/C" (dual-leg CC payments)
            Movimentacao? partner = null;
            if (!string.IsNullOrEmpty(record.MovimentacaoImpId))
            {
                partner = await _context.Movimentacaos.FirstOrDefaultAsync(m =>
                    m.MovimentacaoImpId == record.MovimentacaoImpId && m.MovimentacaoId != record.MovimentacaoId && m.UsuarioId == usuarioId);
            }
            else if (record.MovimentacaoOrigemId != 0)
            {
                partner = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.MovimentacaoId == record.MovimentacaoOrigemId && m.UsuarioId == usuarioId);
            }
            else
            {
                partner = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.MovimentacaoOrigemId == id && m.UsuarioId == usuarioId);
            }

            // Stop recurring (always)
            record.MovimentacaoDespfixa = false;
            record.MovimentacaoDataFinalDespFixa = new DateTime(1753, 1, 1);
            record.MovimentacaoOrigemTemplateId = null;

            if (partner != null)
            {
                partner.MovimentacaoDespfixa = false;
                partner.MovimentacaoDataFinalDespFixa = new DateTime(1753, 1, 1);
                partner.MovimentacaoOrigemTemplateId = null;
            }

            var records = new List<Movimentacao> { record };
            if (partner != null) records.Add(partner);

            UpdateLastModified(records.Cast<object>().ToList());
            await _context.SaveChangesAsync();
            return Ok(new { success = true });
        }

        [HttpGet("FixedExpenseTemplates/{templateId}/SuggestedPayments")]
        [Authorize]
        public ActionResult<IEnumerable<MovimentacaoMatchDTO>> GetSuggestedPayments(decimal templateId, [FromQuery] int? year = null, [FromQuery] int? month = null)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            var suggested = _matchingService.FindReverseMatches(templateId, usuarioId, year, month);
            return Ok(suggested);
        }

        [HttpPost("ConvertToMaterialization")]
        [Authorize]
        public async Task<ActionResult<Movimentacao>> ConvertToMaterialization([FromBody] ConvertToMaterializationDTO dto)
        {
            try
            {
                var usuarioId = GetUsuarioId();
                if (usuarioId == 0) return Unauthorized();

                var template = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.MovimentacaoId == dto.TemplateId && m.UsuarioId == usuarioId);
                if (template == null) return NotFound("Template não encontrado");

                // Update the existing record
                template.MovimentacaoId = dto.MovimentacaoId;
                template.MovimentacaoData = dto.MovimentacaoData;
                template.MovimentacaoDesc = dto.MovimentacaoDesc ?? template.MovimentacaoDesc ?? "";
                template.MovimentacaoValor = -Math.Abs(dto.MovimentacaoValor);
                template.ContaId = dto.ContaId;
                template.CategoriaId = dto.CategoriaId;
                template.SubcategoriaId = dto.SubcategoriaId;
                template.MovimentacaoObs = dto.MovimentacaoObs ?? template.MovimentacaoObs ?? "";
                template.MovimentacaoDataPagto = dto.MovimentacaoDataPagto;
                
                // Link to Origin Template
                template.MovimentacaoOrigemTemplateId = dto.TemplateId;

                // Promote Transfer Template to Independent Expense
                if (!string.IsNullOrEmpty(template.MovimentacaoImpId) || template.MovimentacaoTrfContaOrigemId > 0)
                {
                    _logger.LogInformation($"[RE-PROMOTION] Detected transfer. Reversing promotion for Template {template.MovimentacaoHash}");
                    
                    var oposite = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && (
                        (!string.IsNullOrEmpty(template.MovimentacaoImpId) && m.MovimentacaoImpId == template.MovimentacaoImpId && m.MovimentacaoHash != template.MovimentacaoHash) ||
                        (m.MovimentacaoTrfContaOrigemId == template.ContaId && m.ContaId == template.MovimentacaoTrfContaOrigemId)));

                    if (oposite != null)
                    {
                        _context.Movimentacaos.Remove(oposite);
                    }
                    
                    template.MovimentacaoTrfContaOrigemId = 0;
                    template.MovimentacaoImpId = null;
                }

                // Mirror the effective value in template
                template.MovimentacaoValor = -Math.Abs(dto.MovimentacaoValor);

                if (!string.IsNullOrEmpty(dto.MovimentacaoTag))
                {
                    template.MovimentacaoTag = dto.MovimentacaoTag;
                }

                // Update UpdatedAt for Sync
                template.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                
                _context.Movimentacaos.Update(template);
                await _context.SaveChangesAsync();

                _logger.LogInformation($"[CONVERT] Template {dto.TemplateId} converted to materialized Expense {dto.MovimentacaoId}");

                // Auto-deposit logic specific to this path
                await AutoDepositOnLinkedMetas(template, dto.MovimentacaoData, usuarioId);

                return Ok(template);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao converter template para materializada.");
                return StatusCode(500, ex.Message);
            }
        }

        [HttpPost("MaterializeFixedExpense")]
        [Authorize]
        public async Task<ActionResult<Movimentacao>> MaterializeFixedExpense(MaterializeFixedExpenseDTO dto)
        {
            try
            {
                var usuarioId = GetUsuarioId();
                if (usuarioId == 0) return Unauthorized();

                // 1. Fetch Template & Check Duplicates (Idempotency)
                var template = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.MovimentacaoId == dto.TemplateId && m.UsuarioId == usuarioId);
                if (template == null) return NotFound("Template não encontrado");

                var exists = await _context.Movimentacaos.AnyAsync(m => 
                     m.MovimentacaoId == dto.MovimentacaoId || 
                     (m.MovimentacaoOrigemTemplateId == dto.TemplateId && m.MovimentacaoData.Year == dto.MovimentacaoData.Year && m.MovimentacaoData.Month == dto.MovimentacaoData.Month && m.UsuarioId == usuarioId)
                );

                if (exists) return Conflict("Despesa já materializada para este mês.");

                // 2. Create Expense
                var novaMov = new Movimentacao
                {
                    MovimentacaoId = dto.MovimentacaoId,
                    UsuarioId = usuarioId,
                    MovimentacaoData = dto.MovimentacaoData,
                    MovimentacaoDesc = dto.MovimentacaoDesc ?? template.MovimentacaoDesc,
                    MovimentacaoValor = -Math.Abs(dto.MovimentacaoValor),
                    ContaId = dto.ContaId,
                    CategoriaId = dto.CategoriaId,
                    SubcategoriaId = dto.SubcategoriaId,
                    MovimentacaoObs = dto.MovimentacaoObs,
                    MovimentacaoDataPagto = dto.MovimentacaoDataPagto,
                    // Copy Template "Payment/Identity" Data
                    ComercianteId = template.ComercianteId,
                    ComercianteImportado = template.ComercianteImportado,
                    MovimentacaoUsuario = template.MovimentacaoUsuario,
                    MovimentacaoPessoa = template.MovimentacaoPessoa,
                    MovimentacaoImportado = true,
                    
                    // Link to Template
                    MovimentacaoOrigemTemplateId = dto.TemplateId,
                    
                    // Virtual Provenance Tag (Mirrors original Hash 'E' Prefixed)
                    MovimentacaoTag = dto.MovimentacaoTag ?? $"E{template.MovimentacaoHash}",
                    
                    // Ensure it's NOT marked as recurring template
                    MovimentacaoDespfixa = false,
                    
                    SyncId = Guid.NewGuid(),
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };

                _context.Movimentacaos.Add(novaMov);

                // Promote Transfer Template to Independent Expense
                if (!string.IsNullOrEmpty(template.MovimentacaoImpId) || template.MovimentacaoTrfContaOrigemId > 0)
                {
                    _logger.LogInformation($"[RE-PROMOTION] Detected transfer template {dto.TemplateId}. Breaking transfer linkage.");
                    
                    // 1. Remove the 'reverse' side from template permanently
                    var oposite = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && (
                        (!string.IsNullOrEmpty(template.MovimentacaoImpId) && m.MovimentacaoImpId == template.MovimentacaoImpId && m.MovimentacaoHash != template.MovimentacaoHash) ||
                        (m.MovimentacaoTrfContaOrigemId == template.ContaId && m.ContaId == template.MovimentacaoTrfContaOrigemId)));

                    if (oposite != null)
                    {
                        _context.Movimentacaos.Remove(oposite);
                    }

                    // 2. Clear traces on the main template so it doesn't look like a transfer anymore
                    template.MovimentacaoTrfContaOrigemId = 0;
                    template.MovimentacaoImpId = null;
                }

                await _context.SaveChangesAsync();
                return Ok(novaMov);
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Erro ao materializar despesa.");
                return StatusCode(500, ex.Message); 
            }
        }

        // Helper method to auto-deposit into linked savings goals
        private async Task AutoDepositOnLinkedMetas(Movimentacao template, DateTime targetDate, short usuarioId)
        {
            try
            {
                var linkedMetas = await _context.Metas
                    .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && m.MetaStatus && m.MetaContaDestinoId == template.ContaId)
                    .Include(m => m.MetaDepositos.Where(d => !d.IsDeleted))
                    .ToListAsync();

                if (linkedMetas.Any())
                {
                    decimal efetivo = Math.Abs(template.MovimentacaoValor); // Valor já materializado

                    foreach (var meta in linkedMetas)
                    {
                        // Check idempotency - don't create duplicate deposits for same month
                        var monthKey = $"Auto: Despesa Fixa (Mês {targetDate.Month})";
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
                    await _context.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Failed to update linked goals: {ex.Message}");
            }
        }

        [HttpDelete("{movimentacaoId}")]
        public async Task<IActionResult> DeleteMovimentacao(decimal movimentacaoId, [FromQuery] short? ownerUsuarioId = null)
        {
            try
            {
                var actingUserIdClaim = GetUsuarioId();

                // Resolve o escopo autorizado (próprio ou de uma conta compartilhada).
                short? acting = actingUserIdClaim != 0 ? actingUserIdClaim : null;
                var escopo = await _sharedResolver.ResolveWriteOwnerAsync(acting, ownerUsuarioId);
                if (!escopo.HasValue)
                    return StatusCode(403, new { erro = "Sem permissão de escrita nesta conta compartilhada." });

                short filterUsuarioId = escopo.Value;

                var movimentacao = await _context.Movimentacaos.FindAsync(new object[] { filterUsuarioId, movimentacaoId });

                if (movimentacao == null)
                {
                    _logger.LogWarning($"Tentativa de excluir movimentação inexistente: UserId={filterUsuarioId}, ID={movimentacaoId}");
                    return NotFound($"Movimentação com ID {movimentacaoId} não encontrada para o usuário atual.");
                }
                
                _logger.LogInformation($"Iniciando exclusão de Movimentação ID={movimentacaoId} (UserId={filterUsuarioId})");

                // Verificar se é um Template de despesa/transferência fixa
                if (movimentacao.MovimentacaoDespfixa)
                {
                    // Soft Delete para template: salva a data final em UTC para que o Front a receba como o dia atual local.
                    movimentacao.MovimentacaoDataFinalDespFixa = DateTime.UtcNow;
                    _logger.LogInformation($"Template {movimentacaoId} marcada como inativa (soft delete): {movimentacao.MovimentacaoDataFinalDespFixa}");
                }
                else
                {
                    // Soft Expense/Transfer/Income: If this expense is a materialization of a fixed template.
                    if (movimentacao.MovimentacaoOrigemTemplateId != null && movimentacao.MovimentacaoOrigemTemplateId != 0)
                    {
                        movimentacao.IsDeleted = true;
                        movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        _logger.LogInformation($"Movimentação Materializada {movimentacaoId} marcada com IsDeleted=true para sincronização.");
                    }
                    else
                    {
                        _context.Movimentacaos.Remove(movimentacao);
                        _logger.LogInformation($"Movimentação {movimentacaoId} removida do contexto (HARD DELETE).");
                    }
                }

                // Salvar alterações
                var savedData = await _context.SaveChangesAsync();
                _logger.LogInformation($"Exclusão concluída. Registros afetados: {savedData}");

                return Ok(new { success = true, message = "Despesa fixa encerrada e removida dos próximos meses." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Erro fatal ao excluir movimentação {movimentacaoId}");
                // Retorna detalhe do erro para o usuário poder reportar
                return StatusCode(500, $"Erro interno ao excluir: {ex.Message}");
            }
        }

        [HttpPatch("FixedExpenseTemplate/{movimentacaoId}")]
        [Authorize]
        [Microsoft.AspNetCore.Mvc.IgnoreAntiforgeryToken]
        public async Task<IActionResult> PatchFixedExpenseTemplate(decimal movimentacaoId, [FromBody] PatchFixedTemplateDTO dto)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            var escopo = await ResolveWriteOwnerAsync(usuarioId, dto.OwnerUsuarioId, dto.ContaId);
            if (escopo == null)
                return StatusCode(403, new { erro = "Sem permissão de escrita nesta conta compartilhada." });
            var ownerId = escopo.Value;

            var template = await _context.Movimentacaos.FindAsync(new object[] { ownerId, movimentacaoId });
            if (template == null) return NotFound();
            if (!template.MovimentacaoDespfixa)
                return BadRequest(new { erro = "Registro não é um template de despesa/transferência fixa." });

            // Apply only the fields provided
            if (!string.IsNullOrWhiteSpace(dto.MovimentacaoDesc))
                template.MovimentacaoDesc = dto.MovimentacaoDesc.Trim();

            if (dto.MovimentacaoValor.HasValue)
                template.MovimentacaoValor = -Math.Abs(dto.MovimentacaoValor.Value); // Always negative for expense template

            if (dto.ContaId.HasValue)
                template.ContaId = dto.ContaId.Value;

            if (dto.MovimentacaoTrfContaOrigemId.HasValue)
                template.MovimentacaoTrfContaOrigemId = dto.MovimentacaoTrfContaOrigemId.Value;

            if (dto.MovimentacaoData.HasValue)
                template.MovimentacaoData = dto.MovimentacaoData.Value;

            if (dto.MovimentacaoDataFinalDespFixa.HasValue)
                template.MovimentacaoDataFinalDespFixa = dto.MovimentacaoDataFinalDespFixa.Value;

            if (dto.MovimentacaoObs != null)
                template.MovimentacaoObs = dto.MovimentacaoObs;

            template.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            try
            {
                await _context.SaveChangesAsync();
                _logger.LogInformation("[API] FixedExpenseTemplate {Id} updated by user {User}", movimentacaoId, usuarioId);
                return Ok(new { success = true, id = movimentacaoId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[API] PatchFixedExpenseTemplate error for {Id}", movimentacaoId);
                return StatusCode(500, new { erro = "Erro ao salvar o template." });
            }
        }
        // DEDICATED ENDPOINT: Delete a Fixed Expense Template (or its specific Instance)
        [HttpDelete("FixedExpenseTemplate/{movimentacaoId}")]
        [Authorize]
        public async Task<IActionResult> DeleteFixedExpenseTemplate(decimal movimentacaoId)
        {
            return await DeleteMovimentacao(movimentacaoId);
        }
    }
}
