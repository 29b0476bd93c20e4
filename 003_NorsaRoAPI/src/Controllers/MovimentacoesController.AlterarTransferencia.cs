/*
 * Rewrites an existing transfer between two accounts, either one installment or that installment
 * and all later ones in its group, in response to an HTTP PUT. The caller's id comes from a claim.
 * When the body names another owner, the caller must hold the Collaborator role on the accounts
 * involved, and every query then runs against the owner's data. Sibling legs are found by ImpId
 * or, without one, by description base and account pair. They are grouped per installment into
 * origin/destination pairs, rewritten in one database transaction with dates advancing a month per
 * pair, and stamped with authorship when delegated.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;

namespace NorsaRo.API.Controllers
{
    public partial class MovimentacoesController : ControllerBase
    {
        /// <summary>
        /// The route id is the MovimentacaoId of one leg, which must belong to the effective owner;
        /// it supplies the installment number, total, date and group used to find the other legs.
        /// </summary>
        [HttpPut("Transferencia/{id}")]
        public async Task<IActionResult> UpdateTransferencia(int id, [FromBody] UpdateTransferenciaDTO dto)
        {
            // The first claim named UsuarioId or sub is used; a missing claim or a value that does
            // not fit in a short (for example "70000") both give 401.
            var userIdClaim = User.Claims.FirstOrDefault(c => new[] { "UsuarioId", "sub" }.Contains(c.Type));
            if (userIdClaim == null)
                return Unauthorized();

            if (!short.TryParse(userIdClaim.Value, out short usuarioId))
                return Unauthorized();

            // Every later query filters by targetUsuarioId, so this value decides whose movements
            // and accounts are read and written; it switches to the owner only after the delegated
            // check passes.
            short targetUsuarioId = usuarioId;

            if (dto.ContaOrigemId == dto.ContaDestinoId)
                return BadRequest("Conta de origem e destino devem ser diferentes.");

            // Autorização delegada: owner (quando delegado) exige COLLABORATOR em ambas as contas
            if (dto.OwnerUsuarioId.HasValue && dto.OwnerUsuarioId.Value != 0 && dto.OwnerUsuarioId.Value != targetUsuarioId)
            {
                // Reached only for a nonzero owner that differs from the caller. A result of
                // Collaborator on the origin account but a lower role on the destination account
                // still denies the edit.
                var ownerId = dto.OwnerUsuarioId.Value;
                var roleOrigem = await _sharedResolver.ResolveRoleAsync(targetUsuarioId, ownerId, dto.ContaOrigemId);
                var roleDestino = await _sharedResolver.ResolveRoleAsync(targetUsuarioId, ownerId, dto.ContaDestinoId);
                if (roleOrigem != AccessRole.Collaborator || roleDestino != AccessRole.Collaborator)
                {
                    // The audit detail is a JSON-like string built by interpolation, where the
                    // doubled braces emit literal braces; it is written only when auditing is
                    // enabled.
                    if (_audit.IsEnabled)
                        await _audit.LogAnomalyAsync("Compartilhamento", "TRANSFER_EDIT_DENIED",
                            $"{{\"me\":{targetUsuarioId},\"owner\":{ownerId},\"origem\":{dto.ContaOrigemId},\"destino\":{dto.ContaDestinoId}}}",
                            targetUsuarioId, "Movimentacao");
                    return Forbid();
                }
                // A partir daqui as operações usam o dono
                targetUsuarioId = ownerId;
            }

            // 1. Localizar a transferência alvo do dono
            var targetMov = await _context.Movimentacaos
                .FirstOrDefaultAsync(m => m.UsuarioId == targetUsuarioId && m.MovimentacaoId == id);

            // This also happens when the id exists but belongs to another user, because the lookup
            // filters by the effective owner.
            if (targetMov == null)
                return NotFound("Transferência não encontrada.");

            // 2. Verificar contas (owner)
            var contaOrigem = await _context.Conta.FirstOrDefaultAsync(c => c.UsuarioId == targetUsuarioId && c.ContaId == dto.ContaOrigemId);
            // These are the new accounts from the body; the accounts the legs use now are checked
            // separately for delegated edits.
            var contaDestino = await _context.Conta.FirstOrDefaultAsync(c => c.UsuarioId == targetUsuarioId && c.ContaId == dto.ContaDestinoId);
            
            if (contaOrigem == null || contaDestino == null)
                return BadRequest("Conta de origem ou destino não encontrada.");

            // The target's installment number and total anchor the scope: only legs with the same
            // total are candidates, and the UpdateFuture filter compares against this number.
            int currentParcela = targetMov.MovimentacaoParcatual;
            int parcTot = targetMov.MovimentacaoParcTot;

            // 3. Localizar todas as transferências correspondentes (para corrigir origem E destino)
            var query = _context.Movimentacaos
                .AsQueryable()
                .Where(m => m.UsuarioId == targetUsuarioId && 
                            (m.MovimentacaoTag == "TRANSFERENCIA" || m.MovimentacaoTrfContaOrigemId != 0) &&
                            m.MovimentacaoParcTot == parcTot);

            // Base da descrição de uma perna (ex: "Transferência de X - Description (Parcela 1/2)" -> "Description")
            static string BaseDaDescricao(string? desc)
            {
                // The installment suffix and anything after it are removed first, so the prefix
                // pattern, which stops at the first " - " after "de" or "para", runs on the
                // shortened text. A null description yields an empty string, and both patterns
                // ignore case.
                desc = System.Text.RegularExpressions.Regex.Replace(desc ?? "", @"\s*\(Parcela \d+/\d+\).*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                desc = System.Text.RegularExpressions.Regex.Replace(desc, @"\s*Transferência (de|para) .*? - ", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                return desc.Trim();
            }

            // Identificar o grupo parcelado pelo ImpId
            string? baseDesc = null;
            // With a non-empty ImpId, the ImpId is the only group filter, and description and
            // account pair are not checked.
            if (!string.IsNullOrEmpty(targetMov.MovimentacaoImpId))
            {
                query = query.Where(m => m.MovimentacaoImpId == targetMov.MovimentacaoImpId);
            }
            else
            {
                // Fallback: Extrai a base da descrição
                baseDesc = BaseDaDescricao(targetMov.MovimentacaoDesc);
                // baseDesc stays a string even when empty, so the exact-match step after loading
                // still runs and keeps only legs whose base is also empty.
                if (!string.IsNullOrEmpty(baseDesc))
                {
                    // When there is no ImpId, the description substring only narrows what is read;
                    // the legs kept are those whose own base is exactly this one (below).
                    query = query.Where(m => (m.MovimentacaoDesc ?? "").Contains(baseDesc));
                }
                // Only the legs between the same two accounts: the other leg has them swapped.
                if (targetMov.MovimentacaoTrfContaOrigemId != 0)
                    query = query.Where(m => (m.ContaId == targetMov.ContaId && m.MovimentacaoTrfContaOrigemId == targetMov.MovimentacaoTrfContaOrigemId)
                        || (m.ContaId == (short)targetMov.MovimentacaoTrfContaOrigemId && m.MovimentacaoTrfContaOrigemId == targetMov.ContaId));
            }

            // Filtro de abrangência (apenas parcelas futuras ou apenas a atual)
            if (dto.UpdateFuture)
            {
                // Earlier installments are never changed; for example, target 3/6 with
                // UpdateFuture touches installments 3 through 6.
                query = query.Where(m => m.MovimentacaoParcatual >= currentParcela);
            }
            else
            {
                // Only legs sharing the target's installment number are kept, which normally means
                // the target and its counterpart leg.
                query = query.Where(m => m.MovimentacaoParcatual == currentParcela);
            }

            // The loaded rows are tracked by the context, so the property assignments below are
            // what SaveChangesAsync writes.
            var allMovs = await query.ToListAsync();
            // Without ImpId, a transfer whose description merely contains the base ("Aluguel garagem"
            // for "Aluguel") is another one: only legs whose description strips to the same base stay.
            if (baseDesc != null)
                allMovs.RemoveAll(m => BaseDaDescricao(m.MovimentacaoDesc) != baseDesc);

            // Pares origem/destino por parcela: valor negativo é a origem, positivo o destino. Na parcela
            // do alvo, o próprio alvo e depois a perna da mesma data vêm antes de outra transferência igual.
            var pares = allMovs
                .OrderBy(m => m.MovimentacaoId == id ? 0 : m.MovimentacaoData.Date == targetMov.MovimentacaoData.Date ? 1 : 2)
                .GroupBy(m => m.MovimentacaoParcatual)
                .OrderBy(g => g.Key)
                .Select(g => (origem: g.FirstOrDefault(m => m.MovimentacaoValor < 0),
                              destino: g.FirstOrDefault(m => m.MovimentacaoValor > 0)))
                .Where(p => p.origem != null || p.destino != null)
                .ToList();

            // This is also empty when every candidate has a zero amount, since a zero value is
            // neither origin nor destination; the transaction is never opened in that case.
            if (!pares.Any())
                return NotFound("Nenhuma parcela encontrada para atualização.");

            // Delegated edits also require Collaborator on the accounts the legs currently use.
            if (targetUsuarioId != usuarioId)
            {
                // A null ContaId counts as 0. Roles are resolved for the caller against the owner,
                // and a single current account without Collaborator stops the edit before any
                // write.
                foreach (var contaAtualId in allMovs.Select(m => m.ContaId ?? 0).Distinct())
                {
                    if (contaAtualId == dto.ContaOrigemId || contaAtualId == dto.ContaDestinoId)
                        continue;
                    var roleAtual = await _sharedResolver.ResolveRoleAsync(usuarioId, targetUsuarioId, contaAtualId);
                    if (roleAtual != AccessRole.Collaborator)
                        return Forbid();
                }
            }

            // The leg updates and the authorship stamps share this transaction, so a failure in
            // any of them rolls back every leg.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Account types are trimmed and upper-cased, and a null type counts as "C".
                string tipoOrigem = contaOrigem.ContaTipo?.Trim().ToUpper() ?? "C";
                string tipoDestino = contaDestino.ContaTipo?.Trim().ToUpper() ?? "C";
                _logger.LogDebug("[PUT TRF] ID={Id} | Origem={Orig} ({TipoOrig}) | Destino={Dest} ({TipoDest}) | Status={Status}", 
                    id, contaOrigem.ContaDes, tipoOrigem, contaDestino.ContaDes, tipoDestino, dto.MovimentacaoStatus);

                string tagPositivo = "TRANSFERENCIA";
                string tagNegativo = "TRANSFERENCIA";
                // The tag is cleared on one leg only when exactly one account is of type E. Origin
                // not E with destination E clears tagPositivo, which is written to the origin leg;
                // origin E with destination not E clears tagNegativo, which is written to the
                // destination leg.
                if (tipoOrigem != "E" && tipoDestino == "E")
                {
                    tagPositivo = "";
                }
                else if (tipoOrigem == "E" && tipoDestino != "E")
                {
                    tagNegativo = "";
                }

                // One Unix-millisecond timestamp is shared by every rewritten leg.
                var updateTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // Atualizar as movimentações pareadas origem/destino sincronizando data com nova data base
                int offset = 0;
                // Pairs arrive in ascending installment order, so the lowest gets the new date and
                // each next pair one more month; offset counts pairs, not installment numbers.
                // AddMonths clamps to the month's last day, so a 31st falls on the 28th or 29th in
                // February.
                foreach (var par in pares)
                {
                    var newDateBase = dto.DataTransferencia.AddMonths(offset);
                    var descBase = dto.Descricao;
                    // The installment number comes from whichever leg exists, defaulting to 1. The
                    // suffix uses the body's NumeroParcelas, not the stored total: installment 2
                    // with NumeroParcelas 5 gives " (Parcela 2/5)", and a total of 1 or less gives
                    // no suffix.
                    short numParcela = par.origem?.MovimentacaoParcatual ?? par.destino?.MovimentacaoParcatual ?? 1;
                    var parcelaInfo = dto.NumeroParcelas > 1 ? $" (Parcela {numParcela}/{dto.NumeroParcelas})" : "";

                    // Perna de origem
                    if (par.origem != null)
                    {
                        par.origem.MovimentacaoData = newDateBase;
                        // Math.Abs forces the origin negative even if the body sends a negative
                        // value, which keeps the sign-based pairing valid for the next edit.
                        par.origem.MovimentacaoValor = -Math.Abs(dto.Valor);
                        par.origem.ContaId = dto.ContaOrigemId;
                        par.origem.MovimentacaoConta = contaOrigem.ContaDes;
                        par.origem.MovimentacaoDesc = $"Transferência para {contaDestino.ContaDes} - {descBase}{parcelaInfo}";
                        par.origem.MovimentacaoObs = dto.Observacao ?? "";
                        // A true status gives "C" and sets the payment date; false gives "A" and
                        // leaves any earlier payment date as it was.
                        par.origem.MovimentacaoPosicao = dto.MovimentacaoStatus ? "C" : "A";
                        if (par.origem.MovimentacaoPosicao == "C")
                            par.origem.MovimentacaoDataPagto = newDateBase;
                        par.origem.MovimentacaoTag = tagPositivo;
                        // Each leg's MovimentacaoTrfContaOrigemId holds the other leg's account,
                        // which is what the ImpId-less account-pair filter matches on.
                        par.origem.MovimentacaoTrfContaOrigemId = dto.ContaDestinoId;
                        par.origem.MovimentacaoCategoria = "Transferência";
                        par.origem.MovimentacaoSubcategoria = "";
                        
                        // A month from the body takes precedence; otherwise it is derived from the
                        // origin account and the leg's new date.
                        par.origem.MovimentacaoFaturaMesano = dto.FaturaMesAnoOrigem ?? FaturaRules.CalcularFaturaMesAno(contaOrigem, newDateBase);
                        par.origem.UpdatedAt = updateTimestamp;
                        _context.Entry(par.origem).State = EntityState.Modified;
                    }
                    
                    // Perna de destino
                    if (par.destino != null)
                    {
                        par.destino.MovimentacaoData = newDateBase;
                        // The destination is always positive, mirroring the origin.
                        par.destino.MovimentacaoValor = Math.Abs(dto.Valor);
                        par.destino.ContaId = dto.ContaDestinoId;
                        par.destino.MovimentacaoConta = contaDestino.ContaDes;
                        par.destino.MovimentacaoDesc = $"Transferência de {contaOrigem.ContaDes} - {descBase}{parcelaInfo}";
                        par.destino.MovimentacaoObs = dto.Observacao ?? "";
                        par.destino.MovimentacaoPosicao = dto.MovimentacaoStatus ? "C" : "A";
                        if (par.destino.MovimentacaoPosicao == "C")
                            par.destino.MovimentacaoDataPagto = newDateBase;
                        par.destino.MovimentacaoTag = tagNegativo;
                        par.destino.MovimentacaoTrfContaOrigemId = dto.ContaOrigemId;
                        par.destino.MovimentacaoCategoria = "Transferência";
                        par.destino.MovimentacaoSubcategoria = "";
                        
                        // The invoice month falls back to the destination account's own rules for
                        // the new date.
                        par.destino.MovimentacaoFaturaMesano = dto.FaturaMesAnoDestino ?? FaturaRules.CalcularFaturaMesAno(contaDestino, newDateBase);
                        par.destino.UpdatedAt = updateTimestamp;
                        _context.Entry(par.destino).State = EntityState.Modified;
                    }
                    
                    offset++;
                }

                // Saving happens before the stamps, which run inside the same transaction and are
                // undone with it on failure.
                await _context.SaveChangesAsync();

                // Selo de autoria quando o usuário age em nome do dono
                if (targetUsuarioId != usuarioId)
                    foreach (var par in pares)
                    {
                        // Stamps are written only for delegated edits, once per existing leg,
                        // recording the owner, the movement and the acting caller.
                        if (par.origem != null)
                            await StampAutoriaAsync(targetUsuarioId, par.origem.MovimentacaoId, usuarioId, isUpdate: true);
                        if (par.destino != null)
                            await StampAutoriaAsync(targetUsuarioId, par.destino.MovimentacaoId, usuarioId, isUpdate: true);
                    }

                await transaction.CommitAsync();
                
                return Ok(new { success = true, updatedCount = pares.Count * 2 });
            }
            catch (Exception ex)
            {
                // Rolling back discards both the saved leg changes and any stamps already written.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "Erro ao atualizar transferências");
                _logger.LogError(ex.ToString());

                // Compor a mensagem exibida ao cliente agregando os dados técnicos da
                // exceção original, para diagnóstico pelo app sem acesso ao log do servidor.
                var innerDetail = ex.InnerException?.Message ?? "";
                var composedMessage = $"Erro ao atualizar: {ex.Message}. " +
                                     $"DETALHES TÉCNICOS: {innerDetail}";

                return StatusCode(500, composedMessage);
            }
        }
    }
}
