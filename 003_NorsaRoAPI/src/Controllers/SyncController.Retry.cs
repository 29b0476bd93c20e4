/*
 * Decides whether a failed sync write is only the client resending an item that is already stored.
 * It reads SyncId from the change's JSON payload and asks the table for that entity type whether a
 * row with this SyncId already exists for the given user.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.DTOs;

namespace NorsaRo.API.Controllers;

public partial class SyncController : ControllerBase
{
    /// <summary>
    /// Falha de gravação que é só o retry de um item já gravado: a entidade com o mesmo SyncId já
    /// existe para o usuário (o cliente reenviou depois de perder a resposta).
    /// </summary>
    private async Task<bool> IsBenignDuplicateRetryAsync(Exception ex, EntityChange change, short usuarioId)
    {
        // Only database update failures qualify, and only when there is a payload to read.
        if (ex is not DbUpdateException || string.IsNullOrEmpty(change.Payload)) return false;
        Guid syncId;
        try
        {
            using var doc = JsonDocument.Parse(change.Payload);
            var prop = doc.RootElement.EnumerateObject()
                .FirstOrDefault(p => string.Equals(p.Name, "SyncId", StringComparison.OrdinalIgnoreCase));
            // A missing SyncId leaves a default property whose ValueKind is Undefined, so it
            // returns false just like a non-string or unparsable value.
            if (prop.Value.ValueKind != JsonValueKind.String || !Guid.TryParse(prop.Value.GetString(), out syncId)) return false;
        }
        catch (JsonException) { return false; }

        // Unknown entity types return false. Every lookup is scoped to usuarioId, so another
        // user's row with the same SyncId does not make the failure benign.
        return change.EntityType switch
        {
            "Movimentacao" => await _context.Movimentacaos.AnyAsync(m => m.UsuarioId == usuarioId && m.SyncId == syncId),
            "Conta" => await _context.Conta.AnyAsync(c => c.UsuarioId == usuarioId && c.SyncId == syncId),
            "Categoria" => await _context.Categoria.AnyAsync(c => c.UsuarioId == usuarioId && c.SyncId == syncId),
            "SubCategoria" => await _context.Subcategoria.AnyAsync(s => s.UsuarioId == usuarioId && s.SyncId == syncId),
            "Planejamento" => await _context.Planejamentos.AnyAsync(p => p.UsuarioId == usuarioId && p.SyncId == syncId),
            "Meta" or "Metas" => await _context.Metas.AnyAsync(m => m.UsuarioId == usuarioId && m.SyncId == syncId),
            "MetaDeposito" => await _context.MetaDepositos.AnyAsync(d => d.UsuarioId == usuarioId && d.SyncId == syncId),
            _ => false
        };
    }
}
