using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Conversao;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// Read-only diagnostic: reveals full Pluggy ItemIds for the target user.
    /// Used to recover ItemIds for stale connections that were inserted without
    /// them. The UI only ever sees a short prefix of pluggyItemId; this endpoint
    /// returns the full value so each connection can be matched to its Pluggy
    /// item via the provider portal.
    ///
    /// Every call writes an audit-log entry with the caller and the target userId.
    /// </summary>

    [HttpGet("admin/reveal-item-ids/{userId:int}")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> RevealPluggyItemIds(short userId)
    {
        var callerId = GetUsuarioId();

        var usuario = await _context.Usuarios
            .FirstOrDefaultAsync(u => u.UsuarioId == userId && !u.IsDeleted);
        if (usuario == null)
        {
            return NotFound(new { mensagem = "Usuario nao encontrado" });
        }

        var conexoes = await _context.PluggyConnections
            .Where(c => c.UsuarioId == userId)
            .OrderBy(c => c.PluggyConnectionId)
            .Select(c => new
            {
                c.PluggyConnectionId,
                c.ConnectorName,
                c.Status,
                c.LastSyncAt,
                c.PluggyItemId
            })
            .ToListAsync();

        _context.LogSistemas.Add(new LogSistema
        {
            UsuarioId = callerId,
            Modulo = "PLUGGY_ADMIN",
            Tipo = "ADMIN_REVEAL_PLUGGY_ITEM_IDS",
            Conteudo = $"targetUserId={userId} count={conexoes.Count}",
            Erro = null,
            Data = DateTimeHelper.Now
        });
        await _context.SaveChangesAsync();

        return Ok(conexoes);
    }

}
