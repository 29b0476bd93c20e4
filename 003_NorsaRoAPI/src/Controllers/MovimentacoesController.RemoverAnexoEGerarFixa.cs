/*
 * Two delete endpoints act on movements owned by the calling user. One deletes a movement's
 * attachment from object storage and clears its reference. The other soft-deletes a fixed-expense
 * template together with every live movement that points back to it, then saves all of them in one
 * call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;

namespace NorsaRo.API.Controllers
{
    public partial class MovimentacoesController : ControllerBase
    {
        [HttpDelete("{id}/anexo")]
        public async Task<IActionResult> RemoveAnexo(decimal id)
        {
            var usuarioId = GetUsuarioId();

            var movimentacao = await _context.Movimentacaos
                .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && m.MovimentacaoId == id);
            if (movimentacao == null) return NotFound();
            // A null or empty attachment returns 200 with a message, so repeating the call
            // succeeds without touching storage.
            if (string.IsNullOrEmpty(movimentacao.MovimentacaoAnexo))
                return Ok(new { message = "Nenhum anexo para remover." });

            // Any storage error is ignored. The reference is still cleared and saved, so the row
            // stops pointing at the file either way.
            try { await _minioStorage.DeleteFileAsync(movimentacao.MovimentacaoAnexo); } catch { }
            movimentacao.MovimentacaoAnexo = null;
            movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await _context.SaveChangesAsync();
            return Ok(new { message = "Anexo removido com sucesso." });
        }

        // ==================== DESPESAS FIXAS ====================

        [HttpDelete("{movimentacaoId}/gerar-fixa")]
        public async Task<IActionResult> RemoverGerarFixa(decimal movimentacaoId)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Both values are passed as key values, in the order the entity's key is configured,
            // so only the caller's own row can match.
            var movimentacao = await _context.Movimentacaos.FindAsync(usuarioId, movimentacaoId);
            if (movimentacao == null) return NotFound();
            if (!movimentacao.MovimentacaoDespfixa)
                return BadRequest(new { message = "Este não é um template de despesa fixa.", code = "NOT_A_TEMPLATE" });

            // This is a soft delete: the template row stays in place, flagged and re-stamped in
            // Unix milliseconds.
            movimentacao.IsDeleted = true;
            movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Tombstone children that reference this template, by origin id (older rows) or by
            // template id (materializations and conversions, whose origin id is zero)
            var children = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted
                    && (m.MovimentacaoOrigemId == movimentacaoId || m.MovimentacaoOrigemTemplateId == movimentacaoId))
                .ToListAsync();
            // Rows that are already deleted are filtered out by the query, so their timestamps
            // stay unchanged.
            foreach (var child in children)
            {
                child.IsDeleted = true;
                child.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            _logger.LogInformation("Tombstoned children of removed fixed-expense template.");

            // This single save commits the template and its children together, then the endpoint
            // returns 204.
            await _context.SaveChangesAsync();
            return NoContent();
        }
    }
}
