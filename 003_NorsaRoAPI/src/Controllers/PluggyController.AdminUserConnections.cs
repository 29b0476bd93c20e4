/*
 * Admin-only endpoint that lists one user's bank connections, newest first, in a single database
 * query projected into anonymous objects. Each row also carries a bank name, the number of mapped
 * accounts for that connection and the user's pending transaction count. Any failure is logged and
 * returned as a 500.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using Npgsql;
using System.Security.Claims;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        /// <summary>
        /// The short userId is bound from the request, so a value outside the short range fails
        /// binding rather than reaching the query.
        /// </summary>
        [HttpGet("admin/user-connections")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<IActionResult> GetUserConnections(short userId)
        {
            // The query runs inside the try so database errors become a 500 response instead of
            // propagating.
            try
            {
                // Get bank name and aggregated counts for each connection
                var connections = await _context.PluggyConnections
                    .Where(c => c.UsuarioId == userId)
                    .OrderByDescending(c => c.CreatedAt)
                    .Select(c => new
                    {
                        c.PluggyConnectionId,
                        c.PluggyItemId,
                        c.PluggyConnectorId,
                        c.BancoId,
                        c.Status,
                        c.StatusDetail,
                        c.LastSyncAt,
                        c.CreatedAt,
                        c.UpdatedAt,
                        // Get bank name from joined Banco table
                        BancoNome = c.BancoId.HasValue 
                            ? _context.Bancos
                                .Where(b => b.BancoId == c.BancoId.Value)
                                .Select(b => b.BancoNome)
                                .FirstOrDefault() ?? "Banco"
                            : "Desconhecido",
                        // Count mapped accounts for this connection
                        AccountCount = _context.PluggyAccountMappings
                            .Count(m => m.PluggyConnectionId == c.PluggyConnectionId),
                        // Count pending transactions for this user
                        PendingCount = _context.PluggyTransactions
                            .Count(t => t.UsuarioId == userId && t.Status == "PENDING")
                    })
                    .ToListAsync();

                // A user with no connections gets an empty JSON array, not a 404.
                return Ok(connections);
            }
            catch (Exception ex)
            {
                // userId is logged as a structured property so failures can be traced per user.
                _logger.LogError(ex, "[PLUGGY ADMIN] Error fetching user connections for {UserId}", userId);
                // Only a generic Portuguese message reaches the client, and the exception details
                // stay in the log.
                return StatusCode(500, "Erro ao buscar conexões do usuário");
            }
        }
    }
}
