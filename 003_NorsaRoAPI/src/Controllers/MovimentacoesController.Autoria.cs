/*
 * Records which user created and last updated a movement (movimentação) when someone other than
 * its owner acts on it, keeping one authorship row per owner and movement. The helper looks that
 * row up through _context and saves changes immediately.
 */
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
    private async Task StampAutoriaAsync(short ownerId, decimal movId, short actingUserId, bool isUpdate = false)
    {
        var autoria = await _context.MovimentacaoAutorias
            .FirstOrDefaultAsync(a => a.OwnerUsuarioId == ownerId && a.MovimentacaoId == movId);
        var now = DateTime.UtcNow;
        // When the owner acts, an existing row only gets its updater and date refreshed; no row is
        // created.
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
                // If isUpdate is true, a first action by another user fills both creator and
                // updater with that user and the same timestamp.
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
}
