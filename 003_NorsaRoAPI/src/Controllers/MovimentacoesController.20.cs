using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers;

public partial class MovimentacoesController : ControllerBase
{
    /// <summary>
    /// Keeps one authorship row per owner and transaction. The row is created only when someone
    /// other than the owner acts, so transactions the owner handles alone never get one.
    /// </summary>
    private async Task RegistrarAutoriaAsync(short ownerId, decimal movId, short actingUserId, bool isUpdate = false)
    {
        var autoria = await _context.MovimentacaoAutorias
            .FirstOrDefaultAsync(a => a.OwnerUsuarioId == ownerId && a.MovimentacaoId == movId);
        var now = DateTime.UtcNow;
        // When the owner acts, an existing row is updated but no row is created.
        if (actingUserId == ownerId)
        {
            if (autoria != null)
            {
                autoria.AtualizadoPorUsuarioId = ownerId;
                autoria.DataAtualizacao = now;
                await _context.SaveChangesAsync();
            }
        }
        else
        {
            if (autoria == null)
            {
                // With isUpdate false, the updater fields stay null, so a first-time creator row
                // carries only creation data.
                _context.MovimentacaoAutorias.Add(new MovimentacaoAutoria {
                    OwnerUsuarioId         = ownerId,
                    MovimentacaoId         = movId,
                    CriadoPorUsuarioId     = actingUserId,
                    AtualizadoPorUsuarioId = isUpdate ? actingUserId : null,
                    DataCriacao            = now,
                    DataAtualizacao        = isUpdate ? now : null
                });
            }
            else
            {
                autoria.AtualizadoPorUsuarioId = actingUserId;
                autoria.DataAtualizacao = now;
            }
            await _context.SaveChangesAsync();
        }
    }
    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(decimal id)
    {
        // A missing claim parses as "0", which matches no owner, so the lookup returns NotFound. A
        // non-numeric claim value makes short.Parse throw.
        var usuarioId = short.Parse(User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value ?? "0");
        var movimentacao = await _context.Movimentacaos
            .FirstOrDefaultAsync(m => m.MovimentacaoId == id && m.UsuarioId == usuarioId);
        if (movimentacao == null) return NotFound();
        // The row stays in place. Only its fixed-expense flag is cleared, and UpdatedAt is stamped
        // in Unix milliseconds.
        movimentacao.MovimentacaoDespfixa = false;
        movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try
        {
            await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Internal server error em movimentação");
            return StatusCode(500, new { mensagem = "Erro ao processar movimentação" });
        }
        return NoContent();
    }
}
