/*
 * Admin-only endpoint that fills in the Pluggy connector id and local bank id on a stored Pluggy
 * connection lacking them. It loads the connection by id and owner, returns early when both values
 * are set, otherwise recovers the item id and asks Pluggy for that item's connector. The connector
 * id is matched against either connector column on the banks table; when nothing matches, a
 * name-based match can flag drift, meaning a local bank is mapped to a different connector. The
 * connection is saved, the action is logged against the target user, and a data dictionary with
 * the findings is returned.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Services.Conversao;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    // Admin endpoint: fills PluggyConnectorId/BancoId on a connection that is missing them.
    [HttpPost("admin/backfill-connector/{connId:int}")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<ActionResult<AdminActionResultDTO>>
        AdminBackfillConnector(int connId, [FromQuery] short userId)
    {
        var adminUsuarioId = GetUsuarioId();
        // Filtering on both connId and userId means a valid connection id paired with the wrong
        // user returns 404.
        var connection = await _context.PluggyConnections.FirstOrDefaultAsync(
            c => c.PluggyConnectionId == connId && c.UsuarioId == userId);
        if (connection == null)
            return NotFound(new AdminActionResultDTO { Success = false, Detail = "Conexao nao encontrada" });

        // Both values must be present to skip; a connection with a connector id but a null BancoId
        // is refetched and overwritten.
        if (connection.PluggyConnectorId > 0 && connection.BancoId.HasValue)
        {
            return Ok(new AdminActionResultDTO {
                Success = true,
                AlreadyOk = true,
                Detail = "Ja populado",
                Data = new Dictionary<string, object> {
                    ["connectorId"] = connection.PluggyConnectorId,
                    ["bancoId"] = connection.BancoId
                }
            });
        }

        string pluggyItemId;
        try {
            var enc = connection.PluggyItemId;
            // Stored item ids may be plain or protected, and only protected ones are unprotected;
            // any exception from the lookup or unprotect becomes a 422 carrying its message.
            pluggyItemId = _sensitiveDataProtector.IsProtected(enc) ? _sensitiveDataProtector.Unprotect(enc) : enc;
        }
        catch (Exception ex) {
            return UnprocessableEntity(new AdminActionResultDTO { Success = false, Detail = $"Falha ao decriptar pluggyItemId: {ex.Message}" });
        }

        var item = await _pluggyClient.GetItemAsync(pluggyItemId);
        // A missing Connector collapses to id 0, which is rejected below before anything is saved.
        var connectorId = item.Connector?.Id ?? 0;
        var connectorName = item.Connector?.Name ?? "";
        var connectorType = item.Connector?.Type;
        if (connectorId == 0)
            return BadRequest(new AdminActionResultDTO { Success = false, Detail = "Pluggy retornou connector.id = 0" });

        // Checking both columns lets the connector for business accounts resolve to the same bank
        // as the one for personal accounts.
        var banco = await _context.Bancos.FirstOrDefaultAsync(
            b => b.PluggyConnectorId == connectorId || b.PluggyConnectorIdPJ == connectorId);

        Banco? bancoCandidato = null;
        var driftDetected = false;
        // Only when the id lookup fails and a name exists are all banks loaded and matched by
        // name.
        if (banco == null && !string.IsNullOrEmpty(connectorName))
        {
            var bancos = await _context.Bancos.ToListAsync();
            bancoCandidato = TryMatchBancoByName(bancos, connectorName);
            // For example, a bank whose name matches but whose columns hold 201 and null, with
            // Pluggy returning 612, gives drift true.
            driftDetected = bancoCandidato != null &&
                            bancoCandidato.PluggyConnectorId != connectorId &&
                            bancoCandidato.PluggyConnectorIdPJ != connectorId;
        }

        // The connector id is saved even when no bank matched, leaving BancoId null; the
        // name-matched candidate is only reported, never written.
        connection.PluggyConnectorId = connectorId;
        connection.BancoId = banco?.BancoId;
        connection.UpdatedAt = DateTimeHelper.Now;
        await _context.SaveChangesAsync();

        // The drift suffix records the candidate's id and its current connector for later
        // remapping.
        var driftLog = driftDetected
            ? $" DRIFT bancoCandidato={bancoCandidato!.BancoId}->{bancoCandidato.PluggyConnectorId}"
            : "";
        await LogUsageAsync(userId, "ADMIN_SUPPORT_BACKFILL_CONNECTOR",
            $"admin={adminUsuarioId} conn={connId} connectorId={connectorId} bancoId={banco?.BancoId.ToString() ?? "NULL"}{driftLog}",
            connId);

        var data = new Dictionary<string, object> {
            ["connectorId"] = connectorId,
            ["connectorName"] = connectorName,
            ["connectorType"] = connectorType,
            ["bancoId"] = banco?.BancoId,
            ["bancoNome"] = banco?.BancoNome,
            ["driftDetected"] = driftDetected
        };
        if (driftDetected)
        {
            data["driftBancoId"] = bancoCandidato!.BancoId;
            data["driftBancoNome"] = bancoCandidato.BancoNome;
            data["driftCurrentConnectorId"] = bancoCandidato.PluggyConnectorId;
            data["suggestedAction"] = $"Remapear Banco {bancoCandidato.BancoNome} (id={bancoCandidato.BancoId}) do connector {bancoCandidato.PluggyConnectorId} para {connectorId} ({connectorName})";
        }

        string detail;
        // An id match wins; otherwise the detail either points to remapping the drifted bank or
        // says no local bank was found.
        if (banco != null)
            detail = "OK";
        else if (driftDetected)
            detail = $"Connector populado, mas Banco local '{bancoCandidato!.BancoNome}' esta em connector {bancoCandidato.PluggyConnectorId} (Pluggy retornou {connectorId}). Use remap.";
        else
            detail = $"Connector populado, Banco local nao encontrado para connectorId={connectorId} ({connectorName})";

        return Ok(new AdminActionResultDTO {
            Success = true, Detail = detail, Data = data
        });
    }
}
