using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Conversao;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Pluggy Open Finance API integration for Brazilian bank data synchronization
/// </summary>
public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// Admin diagnostic: lista os items na conta Pluggy (quando a API permite)
    /// e cruza com nossa tabela PluggyConnections local.
    ///
    /// Útil pra:
    /// - Detectar items "fantasma" na Pluggy que estão ocupando slot mas não estão no nosso sistema
    /// - Confirmar que o DELETE /items/{id} funcionou remotamente
    /// </summary>
    [HttpGet("admin/all-items")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> AdminListAllItems(string? checkItemId = null)
    {
        try
        {
            // 1) Lista items na Pluggy. API Pluggy NÃO suporta GET /items/ — retorna 404.
            // Documentação Pluggy é intencional: por segurança, items só são consultáveis
            // pelo ID. Para diagnóstico, use ?checkItemId=<uuid> para verificar param.
            //
            // Para confirmar cleanup, a alternativa segura é dashboard.pluggy.ai.
            // Este endpoint continua fazendo o cross-ref local↔Pluggy (que é o que
            // importa para detectar items fantasma sem chamar a API inexistente).
            List<PluggyItemSummaryDTO> pluggyItems;
            bool canListFromApi;
            string? listApiError = null;
            try
            {
                pluggyItems = await _pluggyClient.GetAllItemsAsync();
                canListFromApi = true;
            }
            catch (Exception apiEx)
            {
                pluggyItems = new();
                canListFromApi = false;
                listApiError = apiEx.Message;
                _logger.LogInformation("[PLUGGY ADMIN] GET /items not supported by Pluggy ({Msg}) — falling back to local-only stats.", apiEx.Message);
            }
            var pluggyItemIds = pluggyItems
                .Select(i => i.Id)
                .Where(id => !string.IsNullOrEmpty(id))
                .ToHashSet();

            // 2) Carrega conexões locais (PluggyItemId só, sem secrets)
            var localConnections = await _context.PluggyConnections
                .Select(c => new { c.PluggyConnectionId, c.PluggyItemId, c.UsuarioId, c.Status })
                .ToListAsync();
            var localItemIds = localConnections
                .Select(c => c.PluggyItemId)
                .ToHashSet();

            // 3) Cross-reference: items só na Pluggy (órfãos) e items só local (já removidos remoto)
            // Em fallback (canListFromApi == false) ambos ficam vazios — só retornamos
            // contagens locais agregadas, sem fantasmas.
            var orphanPluggyItems = canListFromApi
                ? pluggyItems
                    .Where(i => !localItemIds.Contains(i.Id))
                    .Select(i => new { i.Id, i.Status, i.CreatedAt, i.LastUpdatedAt, i.ConnectorId, i.ClientUserId })
                    .ToList()
                : new();

            var localOnlyConnections = canListFromApi
                ? localConnections
                    .Where(c => !pluggyItemIds.Contains(c.PluggyItemId))
                    .Select(c => new { c.PluggyConnectionId, c.PluggyItemId, c.UsuarioId, c.Status })
                    .ToList()
                : new();

            // Optional: query a specific item by checkItemId
            object? itemCheck = null;
            if (!string.IsNullOrEmpty(checkItemId))
            {
                bool exists = false;
                string? checkErr = null;
                try
                {
                    var info = await _pluggyClient.GetItemAsync(checkItemId);
                    exists = info != null && !string.IsNullOrEmpty(info.Id);
                }
                catch (HttpRequestException httpEx) when (httpEx.Message.Contains("404") || httpEx.Message.Contains("NotFound"))
                {
                    exists = false;
                }
                catch (Exception ex)
                {
                    checkErr = ex.Message;
                }
                itemCheck = new { checkItemId, existsInPluggy = exists, existsInLocalDb = localItemIds.Contains(checkItemId), error = checkErr };
            }

            return Ok(new
            {
                canListFromPluggy = canListFromApi,
                pluggyApiError = listApiError,
                pluggyItemCount = canListFromApi ? pluggyItems.Count : null as int?,
                localConnectionCount = localConnections.Count,
                localActiveOrUpdatingCount = localConnections.Count(c => c.Status != "DISCONNECTED"),
                orphanPluggyItemCount = canListFromApi ? orphanPluggyItems.Count : null as int?,
                localOnlyConnectionCount = canListFromApi ? localOnlyConnections.Count : null as int?,
                orphanPluggyItemsSample = canListFromApi ? orphanPluggyItems.Take(20).ToList() : null,
                localOnlyConnectionsSample = canListFromApi ? localOnlyConnections.Take(20).ToList() : null,
                check = itemCheck,
                note = canListFromApi
                    ? "PluggyOnly = items na Pluggy sem registro local (slot ocupado por nada). LocalOnly = items locais que não existem mais na Pluggy."
                    : "API Pluggy não suporta listagem de items por segurança. Para confirmar deleção de um item específico, use ?checkItemId=<id>. Para visão completa: dashboard.pluggy.ai"
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY ADMIN] Error listing all Pluggy items");
            return StatusCode(500, $"Erro ao listar items na Pluggy: {ex.Message}");
        }
    }
}
