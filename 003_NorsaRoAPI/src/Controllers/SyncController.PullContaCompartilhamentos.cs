/*
 * Lists the account shares in which the given user is the invitee, for the sync download, and adds
 * each owner's display name. The share filter, the left join to users and the projection into DTOs
 * are composed as one query and run asynchronously. Soft-deleted rows are not excluded, so their
 * IsDeleted flag reaches the device.
 */
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Controllers;

public partial class SyncController : ControllerBase
{
    /// <summary>
    /// Retorna todos os compartilhamentos de contas que o usuário foi convidado (como não-dono),
    /// incluindo o nome do dono para exibição no dispositivo do convidado.
    /// </summary>
    private async Task<List<ContaCompartilhamentoSyncDTO>> DownloadContaCompartilhamentosAsync(short usuarioId, long lastSync)
    {
        // A lastSync of 0 returns every share. Otherwise the comparison is strict, so with
        // lastSync 500 a row updated at 500 is skipped and one at 501 is returned.
        var query = _context.ContaCompartilhamentos
            .Where(g => g.ConvidadoUsuarioId == usuarioId && (lastSync == 0 || g.UpdatedAt > lastSync));

        // GroupJoin followed by SelectMany over DefaultIfEmpty acts as a left outer join, so a
        // share whose owner has no matching user still appears.
        var ownersJoin = query.GroupJoin(
            _context.Usuarios,
            compartilhamento => compartilhamento.OwnerUsuarioId,
            owner => owner.UsuarioId,
            (compartilhamento, owners) => new { compartilhamento, owners });

        // When no owner matched, owner is null and OwnerNome stays null.
        return await ownersJoin
            .SelectMany(
                joined => joined.owners.DefaultIfEmpty(),
                (joined, owner) => new ContaCompartilhamentoSyncDTO
                {
                    ContaCompartilhamentoId = joined.compartilhamento.ContaCompartilhamentoId,
                    OwnerUsuarioId = joined.compartilhamento.OwnerUsuarioId,
                    ContaId = joined.compartilhamento.ContaId,
                    ConvidadoUsuarioId = joined.compartilhamento.ConvidadoUsuarioId,
                    Permissao = joined.compartilhamento.Permissao,
                    Status = joined.compartilhamento.Status,
                    IncluirNosTotais = joined.compartilhamento.IncluirNosTotais,
                    OwnerNome = owner != null ? owner.UsuarioNome : null,
                    SyncId = joined.compartilhamento.SyncId,
                    UpdatedAt = joined.compartilhamento.UpdatedAt,
                    IsDeleted = joined.compartilhamento.IsDeleted
                })
            .ToListAsync();
    }
}
