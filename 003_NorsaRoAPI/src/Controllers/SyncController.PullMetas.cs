/*
 * Reads one user's goal rows changed since a client's last sync, for the sync pull, and shapes
 * each into a transfer object that also carries the SyncId of its linked destination and origin
 * accounts. It queries through the controller's shared _context.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers;

public partial class SyncController : ControllerBase
{
    /// <summary>
    /// The comparison is strictly greater than, so with lastSync 100 a row stamped 100 is skipped
    /// and one stamped 101 is returned; rows with IsDeleted set are still returned, so clients
    /// receive deletions.
    /// </summary>
    private async Task<List<MetaSyncDTO>> GetMetasAfter(short usuarioId, long lastSync)
    {
        // Each account SyncId comes from a lookup limited to the same user, and is null when no
        // account id is set or no matching account exists.
        return await _context.Metas
            .Where(m => m.UsuarioId == usuarioId && m.UpdatedAt > lastSync)
            .Select(m => new MetaSyncDTO
            {
                MetaId           = m.MetaId,
                UsuarioId        = m.UsuarioId,
                MetaNome         = m.MetaNome,
                MetaValorAlvo    = m.MetaValorAlvo,
                MetaValorAtual   = m.MetaValorAtual,
                MetaDataInicio   = m.MetaDataInicio,
                MetaDataMeta     = m.MetaDataMeta,
                MetaIcone        = m.MetaIcone,
                MetaCor          = m.MetaCor,
                MetaStatus       = m.MetaStatus,
                MetaConcluida    = m.MetaConcluida,
                MetaObs          = m.MetaObs,
                MetaContaDestinoId  = m.MetaContaDestinoId,
                MetaContaDestinoSyncId = m.MetaContaDestinoId != null
                    ? _context.Conta
                        .Where(c => c.UsuarioId == m.UsuarioId && c.ContaId == m.MetaContaDestinoId.Value)
                        .Select(c => (Guid?)c.SyncId)
                        .FirstOrDefault()
                    : null,
                MetaContaOrigemId   = m.MetaContaOrigemId,
                MetaContaOrigemSyncId = m.MetaContaOrigemId != null
                    ? _context.Conta
                        .Where(c => c.UsuarioId == m.UsuarioId && c.ContaId == m.MetaContaOrigemId.Value)
                        .Select(c => (Guid?)c.SyncId)
                        .FirstOrDefault()
                    : null,
                MetaValorMensal     = m.MetaValorMensal,
                MetaDespFixaTemplateId = m.MetaDespFixaTemplateId,
                UpdatedAt        = m.UpdatedAt,
                IsDeleted        = m.IsDeleted,
                SyncId           = m.SyncId,
            })
            .ToListAsync();
    }
}
