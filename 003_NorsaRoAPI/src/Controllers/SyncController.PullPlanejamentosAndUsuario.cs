/*
 * Part of SyncController that serves pull requests and sorts out failed pushes. It returns one
 * user's Planejamento rows changed after a client's last sync timestamp, and that user's own
 * record with a computed premium flag. It also decides whether a database exception came from
 * inserting a Movimentacao whose SyncId the server already holds.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers;

public partial class SyncController : ControllerBase
{
    // ── Pull Planejamento ──────────────────────────────────────────────

    async Task<List<PlanejamentoSyncDTO>> GetPlanejamentoServerChanges(short usuarioId, long lastSync)
    {
        // The comparison is strict, so a row whose UpdatedAt equals lastSync is not returned.
        // Soft-deleted rows are kept and sent with IsDeleted so clients can remove them.
        return await _context.Planejamentos
            .Where(p => p.UsuarioId == usuarioId && p.UpdatedAt > lastSync)
            .Select(p => new PlanejamentoSyncDTO
            {
                UsuarioId = p.UsuarioId,
                PlanejamentoId = p.PlanejamentoId,
                PlanejamentoDescricao = p.PlanejamentoDesc,
                PlanejamentoMesAno = (p.PlanejamentoDataini.Year * 100) + p.PlanejamentoDataini.Month,
                PlanejamentoValorTotal = p.PlanejamentoValorPlan ?? 0,
                PlanejamentoValorPlan = p.PlanejamentoValorPlan,
                PlanejamentoDataini = p.PlanejamentoDataini,
                PlanejamentoDataFim = p.PlanejamentoDataFim,
                PlanejamentoTotalApurado = p.PlanejamentoTotalApurado,
                PlanejamentoRecebeMes = p.PlanejamentoRecebeMes,
                PlanejamentoTipo = p.PlanejamentoTipo,
                PlanejamentoPercentualAviso = p.PlanejamentoPercentualAviso,
                PlanejamentoAtivo = !p.IsDeleted,
                UpdatedAt = p.UpdatedAt,
                IsDeleted = p.IsDeleted,
                SyncId = p.SyncId
            })
            .ToListAsync();
    }

    /// <summary>
    /// Pull server changes for Usuario (including premium status)
    /// </summary>
    async Task<List<UsuarioSyncDTO>> GetUsuarioServerChanges(int usuarioId)
    {
        // Unlike planejamentos, no lastSync filter applies, so the current user row is returned on
        // every pull.
        var usuario = await _context.Usuarios
            .Where(u => u.UsuarioId == usuarioId && !u.IsDeleted)
            .Select(u => new
            {
                u.UsuarioId,
                u.UsuarioNome,
                u.UsuarioEmail,
                u.UsuarioCelular,
                u.UsuarioStatus,
                UpdatedAt = u.UpdatedAt,
                u.IsDeleted
            })
            .FirstOrDefaultAsync();

        if (usuario != null)
        {
            // Check premium status based on BillUsuario (status + expiration)
            var isPremium = await _context.BillUsuarios
                .Where(bu => bu.UsuarioId == usuarioId
                    && bu.BillUsuarioStatus
                    && (bu.ExpirationDate == null || bu.ExpirationDate > DateTime.UtcNow))
                .AnyAsync();

            var dto = new UsuarioSyncDTO
            {
                UsuarioId = usuario.UsuarioId,
                UsuarioNome = usuario.UsuarioNome,
                UsuarioEmail = usuario.UsuarioEmail,
                UsuarioCelular = usuario.UsuarioCelular,
                UsuarioStatus = usuario.UsuarioStatus,
                UpdatedAt = usuario.UpdatedAt,
                IsDeleted = usuario.IsDeleted,
                IsPremium = isPremium
            };

            _logger.LogInformation($"[SYNC PULL] Returning usuario {usuario.UsuarioId}, IsPremium={isPremium}");

            return new List<UsuarioSyncDTO> { dto };
        }
        
        _logger.LogWarning($"[SYNC PULL] Usuario {usuarioId} not found or deleted");
        // An empty list means the user is missing or soft-deleted.
        return new List<UsuarioSyncDTO>();
    }

    /// <summary>
    /// Verifica se a exceção é violação de chave única (SQL Server 2627/2601) de uma Movimentacao
    /// cujo SyncId já existe no servidor, ou seja, um insert duplicado do mesmo registro.
    /// </summary>
    async Task<bool> IsDuplicateMovimentacaoAsync(Exception ex, EntityChange change)
    {
        // Looks at the exception and one level of inner exception, since SqlExceptions are often
        // wrapped by the data layer.
        var sqlEx = ex as SqlException ?? ex.InnerException as SqlException;
        if (sqlEx == null)
            return false;

        // 2627 and 2601 are SQL Server's unique constraint and unique index violation numbers.
        if (sqlEx.Number != 2627 && sqlEx.Number != 2601)
            return false;

        if (change.EntityType != "Movimentacao")
            return false;

        try
        {
            var dto = JsonSerializer.Deserialize<MovimentacaoSyncDTO>(change.Payload, _jsonOptions);
            // A missing or empty Guid cannot identify an earlier insert.
            if (dto?.SyncId == null || dto.SyncId == Guid.Empty)
                return false;

            return await _context.Movimentacaos
                .AsNoTracking()
                .AnyAsync(m => m.SyncId == dto.SyncId);
        }
        catch
        {
            // Any parse or query failure counts as not a duplicate, so the original error stands.
            return false;
        }
    }
}
