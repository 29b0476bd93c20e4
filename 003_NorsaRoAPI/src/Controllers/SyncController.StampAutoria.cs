using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers;

public partial class SyncController : ControllerBase
{
    /// <summary>
    /// Insert-or-touch em MovimentacaoAutoria pra dados que nao pertencem ao actor.
    /// Se ja existe entrada pra (ownerUsuarioId, movimentacaoId), atualiza AtualizadoPor;
    /// caso contrario insere linha nova. Caller deve invocar SaveChangesAsync depois.
    /// </summary>
    private async Task StampAutoriaInlineAsync(short ownerId, decimal movId, short actor)
    {
        // Nothing is recorded when the actor owns the entry; an authorship row exists only when
        // someone else created or changed it.
        if (actor == ownerId) return; // Caso proprio: nada a registrar

        // At most one row per (owner, movimentacao) pair is kept; a repeat call touches the
        // existing row instead of inserting a duplicate.
        var existing = await _context.MovimentacaoAutorias
            .FirstOrDefaultAsync(a => a.OwnerUsuarioId == ownerId && a.MovimentacaoId == movId);

        var now = DateTime.UtcNow;
        if (existing is null)
        {
            _context.MovimentacaoAutorias.Add(new MovimentacaoAutoria
            {
                OwnerUsuarioId = ownerId,
                MovimentacaoId = movId,
                CriadoPorUsuarioId = actor,
                DataCriacao = now
            });
        }
        else
        {
            existing.AtualizadoPorUsuarioId = actor;
            existing.DataAtualizacao = now;
            // A soft-deleted row is revived by a new change, so the pair never needs a second row.
            existing.IsDeleted = false; // Se estava tombstone, ressucita
        }
    }
}
