/*
 * Marks one of the signed-in user's movements as paid and, when it looks like a transfer, also
 * marks its counterpart. The "UsuarioId" claim scopes every query, so another user's record yields
 * 404. The counterpart search has three steps, each tried only if the earlier ones found nothing:
 * shared import id, direct origin link in either direction, then a mirrored amount on the same
 * date in the transfer's source account. Both changes are tracked by the context and written by
 * the one SaveChangesAsync call at the end.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using System.Linq.Expressions;

namespace NorsaRo.API.Controllers
{
    public partial class MovimentacoesController : ControllerBase
    {
        [HttpPut("{id}/pagar")]
        public async Task<IActionResult> MarcarComoPago(decimal id)
        {
            var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                if (claim == null) return Unauthorized();
            // short.Parse throws on a claim value that is not a valid short, so a malformed claim
            // ends in an exception rather than 401.
            short usuarioId = short.Parse(claim.Value);
            
            var mov = await _context.Movimentacaos.FirstOrDefaultAsync(m => m.MovimentacaoId == id && m.UsuarioId == usuarioId);
            if (mov == null) return NotFound();

            // Se já estiver pago, retorna sem alterar.
            if (mov.MovimentacaoPosicao?.Trim() == "A") return Ok(mov);

            // Atualiza a principal
            mov.MovimentacaoPosicao = "A";
            // UpdatedAt holds Unix epoch milliseconds, e.g. 1700000000000, not a DateTime.
            mov.MovimentacaoDataPagto = new DateTime(1753, 01, 01); // Data mínima do SQL Server DateTime
            mov.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // ── LÓGICA DE BAIXA INTELIGENTE ──
            var tag = mov.MovimentacaoTag?.Trim()?.ToUpper() ?? "";
            
            // Transferência se a tag for TRANSFERENCIA ou se tiver conta de origem da transferência.
            var temTransferencia = tag == "TRANSFERENCIA" || mov.MovimentacaoTrfContaOrigemId > 0;

            // The tag is trimmed and upper-cased first, so " transferencia " also counts; a
            // positive source account id alone is enough too.
            if (temTransferencia)
            {
                // 1. Encontrar o par (contraparte)
                // Prioridade 1: Mesmo MovimentacaoImpId
                Movimentacao? parMov = null;
                // A null or blank import id becomes empty, which skips the first search.
                var importIdVal = mov.MovimentacaoImpId?.Trim() ?? "";

                // O "OFX" não é um identificador único de transação, apenas o canal
                if (!string.IsNullOrEmpty(importIdVal) && importIdVal != "OFX" && importIdVal != "OFX_PARC")
                {
                    // The query compares the untrimmed stored value, so the ids must match
                    // exactly, spaces included; the movement itself is excluded.
                    parMov = await _context.Movimentacaos.FirstOrDefaultAsync(m => 
                        m.UsuarioId == usuarioId && 
                        !m.IsDeleted &&
                        m.MovimentacaoId != id && 
                        m.MovimentacaoImpId == mov.MovimentacaoImpId);
                }

                // Prioridade 2: Vínculo Direto via ID
                if (parMov == null)
                {
                    // If this movement points to an origin, that origin is the pair; otherwise the
                    // pair is a row whose origin points back to this id.
                    if (mov.MovimentacaoOrigemId > 0)
                    {
                        parMov = await _context.Movimentacaos.FirstOrDefaultAsync(m => 
                            m.UsuarioId == usuarioId && 
                            !m.IsDeleted &&
                            m.MovimentacaoId == mov.MovimentacaoOrigemId);
                    }
                    else
                    {
                        parMov = await _context.Movimentacaos.FirstOrDefaultAsync(m => 
                            m.UsuarioId == usuarioId && 
                            !m.IsDeleted &&
                            m.MovimentacaoOrigemId == id);
                    }
                }
                
                // Prioridade 3: Valor Espelhado + Mesma Data na Conta Origem da Transferência
                if (parMov == null && mov.MovimentacaoTrfContaOrigemId > 0)
                {
                    // A value of -150.00 gives 150.00, so rows holding 150.00 or -150.00 on the
                    // same calendar day in that account match.
                    var targetValor = Math.Abs(mov.MovimentacaoValor);
                    parMov = await _context.Movimentacaos.FirstOrDefaultAsync(m => 
                        m.UsuarioId == usuarioId && 
                        !m.IsDeleted &&
                        m.MovimentacaoId != id && 
                        m.MovimentacaoData.Date == mov.MovimentacaoData.Date &&
                        (m.MovimentacaoValor == targetValor || m.MovimentacaoValor == -targetValor) &&
                        m.ContaId == (short)mov.MovimentacaoTrfContaOrigemId);
                }

                if (parMov != null)
                {
                    // An already paid counterpart is left as is, keeping its UpdatedAt.
                    if (parMov.MovimentacaoPosicao?.Trim() != "A")
                    {
                        parMov.MovimentacaoPosicao = "A";
                        parMov.MovimentacaoDataPagto = new DateTime(1753, 01, 01);
                        parMov.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        _logger.LogInformation(".");
                    }
                }
                else
                {
                    // ── DIAGNÓSTICO 01: PAR NÃO ENCONTRADO ──
                    _logger.LogInformation("[Diagnostico 01] Par Falhou.");
                }
            }

            // When no pair is found, only the main movement is saved and the request still
            // succeeds.
            await _context.SaveChangesAsync();
            return Ok(mov);
        }
    }
}
