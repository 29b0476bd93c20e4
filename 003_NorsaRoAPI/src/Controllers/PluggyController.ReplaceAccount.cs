/*
 * Starts tracking a bank-linked account mapping as a new account for the current user. If the
 * user's plan slot for that kind of account is full, it first archives an account the user has
 * chosen to give up the slot. The mapping's type picks whether the card cap or the account cap
 * applies, and the count of the user's live accounts of the same kind decides whether a swap is
 * needed. The archiving and AutoCreateAccountInternalAsync run in one transaction, which is
 * committed only after the new account exists; usage and audit entries are then written and a
 * summary is returned.
 */
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        [HttpPost("replace-account")]
        public async Task<IActionResult> ReplaceAccount([FromBody] PluggyReplaceAccountDTO request)
        {
            // A user id of 0 means no user could be resolved from the request.
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            try
            {
                // Filtering on UsuarioId as well as the mapping id stops a user from acting on
                // another user's mapping; the connection is included for its BancoId.
                var mapping = await _context.PluggyAccountMappings
                    .Include(m => m.PluggyConnection)
                    .FirstOrDefaultAsync(m => m.PluggyAccountMappingId == request.PluggyAccountMappingId && m.UsuarioId == usuarioId);
                if (mapping == null) return NotFound("Conta do banco não encontrada.");
                // A mapping already linked to an account needs no slot, so it is rejected.
                if (mapping.ContaId != null && mapping.ContaId > 0)
                    return BadRequest(new { code = "JA_MAPEADA", message = "Essa conta do banco já está sendo acompanhada." });

                // CREDIT mappings use the card cap; every other type uses the account cap.
                var isCC = mapping.PluggyAccountType == "CREDIT";
                var entitlements = await _entitlements.GetAsync(usuarioId);
                var cap = isCC ? entitlements.CartoesMax : entitlements.ContasMax;
                // A cap of int.MaxValue means unlimited, so a swap is never required.
                var ilimitado = cap == int.MaxValue;

                // The kind is matched by trimmed ContaTipo, with null treated as empty. When isCC
                // is true only "R" accounts are counted; otherwise every non-"R" account is
                // counted, including ones with no type.
                var usados = await _context.Conta.CountAsync(c => c.UsuarioId == usuarioId && !c.IsDeleted
                    && ((c.ContaTipo ?? "").Trim() == "R") == isCC);

                // A missing connection or BancoId both give 0 and are rejected.
                var bancoId = mapping.PluggyConnection?.BancoId ?? 0;
                if (bancoId == 0)
                    return BadRequest(new { code = "BANCO_NAO_RECONHECIDO", message = "Não reconhecemos esse banco automaticamente. Crie a conta à mão e vincule." });
                var bancoNome = await _context.Bancos.Where(b => b.BancoId == bancoId).Select(b => b.BancoNome).FirstOrDefaultAsync() ?? "Banco";

                var limits = await GetPluggyLimitsAsync();
                var (_, planoAtual, _, _) = await CheckPluggyAccessAsync(usuarioId);

                Conta? arquivada = null;
                int lancamentos = 0;
                // Example: cap 2 with 2 accounts in use means a swap; with 1 in use the new
                // account takes the free slot.
                var deveSwap = !ilimitado && usados >= cap;
                // Early returns below leave the transaction uncommitted, so disposing it discards
                // any pending work.
                using var transaction = await _context.Database.BeginTransactionAsync();
                if (deveSwap)
                {
                    // A choice and an explicit confirmation are required only when a swap happens.
                    if (request.ContaIdParaArquivar == null || request.ContaIdParaArquivar == 0)
                        return BadRequest(new { code = "ESCOLHA_OBRIGATORIA", message = "Escolha qual conta deve ceder a vaga." });
                    if (!request.Confirmar)
                        return BadRequest(new { code = "CONFIRMACAO_OBRIGATORIA", message = "A troca arquiva a outra conta. Confirme para continuar." });

                    arquivada = await _context.Conta.FirstOrDefaultAsync(c => c.ContaId == request.ContaIdParaArquivar.Value && c.UsuarioId == usuarioId && !c.IsDeleted);
                    if (arquivada == null) return NotFound("Conta a arquivar não encontrada.");
                    // The archived account must be the same kind as the incoming one, or no slot
                    // of the right kind is freed.
                    if (((arquivada.ContaTipo ?? "").Trim() == "R") != isCC)
                        return BadRequest(new { code = "TIPO_INCOMPATIVEL", message = isCC ? "Para liberar vaga de cartão, escolha um cartão." : "Para liberar vaga de conta, escolha uma conta." });

                    // Entries are counted only for reporting; they are kept and not deleted.
                    lancamentos = await _context.Movimentacaos.CountAsync(m => m.UsuarioId == usuarioId && m.ContaId == arquivada.ContaId && !m.IsDeleted);

                    // Mappings that pointed at the archived account are unlinked so they can be
                    // mapped again later.
                    var suas = await _context.PluggyAccountMappings.Where(m => m.UsuarioId == usuarioId && m.ContaId == arquivada.ContaId).ToListAsync();
                    foreach (var s in suas) { s.ContaId = null; s.AutoMatched = false; }

                    arquivada.ContaPluggyId = null;
                    arquivada.ContaPluggySts = null;
                    arquivada.ContaPluggyUltimaAtualizacao = null;
                    arquivada.IsDeleted = true;
                    // UpdatedAt is stored in Unix milliseconds.
                    arquivada.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    // Shares this user owns for the archived account are revoked together with it.
                    var gifts = await _context.ContaCompartilhamentos.Where(g => g.OwnerUsuarioId == usuarioId && g.ContaId == arquivada.ContaId && !g.IsDeleted).ToListAsync();
                    foreach (var g in gifts) { g.Status = "REVOGADO"; g.IsDeleted = true; g.DataResposta = DateTime.UtcNow; }

                    // The archive is saved before the new account is created, inside the transaction,
                    // so if creation below fails it is rolled back: the chosen account, its mappings
                    // and its shares stay as they were.
                    await _context.SaveChangesAsync();
                }

                var (ok, error, banco, transacoes) = await AutoCreateAccountInternalAsync(mapping, usuarioId, bancoId, bancoNome, ilimitado, planoAtual, limits);
                // The response code is error, or "ERRO" when error is null; the message text comes
                // from DescreverBloqueio.
                if (!ok || banco == null)
                {
                    var bloqueio = DescreverBloqueio(mapping, error, planoAtual);
                    _logger.LogError("[PLUGGY] Troca de vaga falhou DEPOIS de arquivar: user {UserId}, mapping {MappingId}, erro {Error}.", usuarioId, mapping.PluggyAccountMappingId, error);
                    return BadRequest(new { code = error ?? "ERRO", message = bloqueio.MotivoTexto });
                }
                // The commit makes the archive and the new account permanent together.
                await transaction.CommitAsync();

                // In the no-swap case arquivada is null, so its name and id are logged as "-" and
                // lancamentos stays 0.
                await LogUsageAsync(usuarioId, "REPLACE_ACCOUNT", $"Vaga de {(isCC ? "cartão" : "conta")}: entrou '{banco.ContaDes.Trim()}' (#{banco.ContaId}), " +
                    $"arquivada '{arquivada?.ContaDes.Trim() ?? "-"}' (#{arquivada?.ContaId.ToString() ?? "-"}, {lancamentos} lançamentos), " +
                    $"{transacoes} transações importadas", mapping.PluggyConnectionId);

                // The audit entry is written only when auditing is enabled.
                if (_audit.IsEnabled)
                    await _audit.LogAsync(new AppAuditEntry
                    {
                        Source = "PLUGGY", Operation = "REPLACE_ACCOUNT", Status = "OK",
                        UsuarioId = usuarioId, Action = $"Troca de vaga do plano ({planoAtual})",
                        DetailJson = System.Text.Json.JsonSerializer.Serialize(new { novaContaId = banco.ContaId, arquivadaContaId = arquivada?.ContaId, lancamentosArquivados = lancamentos, transacoesImportadas = transacoes })
                    });

                // arquivada is non-null whenever deveSwap is true, because that branch either
                // loads it or returns early.
                return Ok(new
                {
                    success = true, swapped = deveSwap,
                    novaConta = new { contaId = banco.ContaId, nome = banco.ContaDes.Trim(), tipo = banco.ContaTipo, banco = bancoNome },
                    arquivada = arquivada == null ? null : new { contaId = arquivada.ContaId, nome = arquivada.ContaDes.Trim(), lancamentos },
                    transacoesImportadas = transacoes,
                    message = deveSwap ? $"Agora acompanhando {banco.ContaDes.Trim()}. {arquivada!.ContaDes.Trim()} foi arquivada — os {lancamentos} lançamentos dela ficam no histórico." : $"Agora acompanhando {banco.ContaDes.Trim()}."
                });
            }
            catch (Exception ex)
            {
                // Any exception ends with a 500 before the commit, so nothing from this request is
                // kept.
                _logger.LogError(ex, "[PLUGGY] Error replacing account slot for user {UserId}", usuarioId);
                if (_audit.IsEnabled) await _audit.LogErrorAsync("PLUGGY", "REPLACE_ACCOUNT", ex, usuarioId);
                return StatusCode(500, "Erro ao trocar a conta acompanhada");
            }
        }
    }
}
