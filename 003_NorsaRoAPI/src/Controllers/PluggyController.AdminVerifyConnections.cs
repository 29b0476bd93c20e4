/*
 * An admin-only endpoint checks every locally stored Pluggy connection not marked DISCONNECTED
 * against the item the Pluggy client returns, and reports the differences. It loads the
 * connections as a projection, resolves user and bank names in two batched lookups, then calls the
 * API once per connection, in sequence. Each connection yields a status comparison, a PHANTOM
 * entry when the request fails with a not-found message, or an ERROR entry for any other
 * exception, so one failing item does not stop the loop. The counters and the mismatch list go
 * into a single JSON result, and a failure outside the loop becomes a 500 response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Text.Json;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        [HttpGet("admin/verify-connections")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<IActionResult> AdminVerifyConnections()
        {
            try
            {
                // The projection reads only the listed columns, and ToListAsync materialises the
                // whole list before any API call, so no database query stays open during the
                // per-item HTTP requests.
                var events = await System.Linq.Queryable.Where<PluggyConnection>(_context.PluggyConnections, c => c.Status != "DISCONNECTED")
                    .Select(c => new
                    {
                        c.PluggyConnectionId,
                        c.PluggyItemId,
                        c.UsuarioId,
                        c.Status,
                        c.BancoId,
                        c.CreatedAt,
                        c.LastSyncAt
                    })
                    .ToListAsync();

                // Distinct IDs keep the Contains list small: ten connections owned by two users
                // give a two-element list, which becomes one IN query.
                var userIds = Enumerable.Distinct<short>(Enumerable.Select(events, c => c.UsuarioId)).ToList();
                // A null name maps to "?" here, and a user missing from the dictionary also gets
                // "?" when the result entries are built.
                var users = await System.Linq.Queryable.Where<Usuario>(_context.Usuarios, u => userIds.Contains(u.UsuarioId))
                    .ToDictionaryAsync(u => u.UsuarioId, u => u.UsuarioNome ?? "?");

                // Connections without a bank are filtered out before .Value is read, because
                // reading .Value on a null BancoId would throw.
                var bancoIds = Enumerable.Distinct<short>(Enumerable.Select(Enumerable.Where(events, c => c.BancoId.HasValue), c => c.BancoId.Value)).ToList();
                var bancos = await System.Linq.Queryable.Where<Banco>(_context.Bancos, b => bancoIds.Contains(b.BancoId))
                    .ToDictionaryAsync(b => b.BancoId, b => b.BancoNome ?? "Banco");

                // The entries are anonymous objects, so all three branches can share this one
                // list. They serialize with the property names given in each branch.
                var mismatches = new List<object>();
                var apiNotFound = 0;
                var apiVerified = 0;

                foreach (var evt in events)
                {
                    try
                    {
                        // Each request is awaited inside the loop, so the calls run one at a time
                        // and the total time grows with the number of connections.
                        var pluggyItem = await _pluggyClient.GetItemAsync(evt.PluggyItemId);
                        var apiVerifiedCheck = pluggyItem;
                        apiVerified++;
                        // The comparison is an exact, case-sensitive string match, so a local
                        // status that differs from the Pluggy value only in letter case still
                        // counts as a STATUS_MISMATCH.
                        if (apiVerifiedCheck.Status != evt.Status)
                        {
                            mismatches.Add(new
                            {
                                localConnectionId = evt.PluggyConnectionId,
                                pluggyItemId = evt.PluggyItemId,
                                userId = evt.UsuarioId,
                                userName = users.GetValueOrDefault(evt.UsuarioId, "?"),
                                bankName = evt.BancoId.HasValue ? bancos.GetValueOrDefault(evt.BancoId.Value, "?") : "?",
                                localStatus = evt.Status,
                                pluggyStatus = apiVerifiedCheck.Status,
                                issue = "STATUS_MISMATCH",
                                detail = $"Local: {evt.Status} → Pluggy: {apiVerifiedCheck.Status}",
                                createdAt = evt.CreatedAt,
                                lastSyncAt = evt.LastSyncAt
                            });
                        }
                        else
                        {
                            apiNotFound++;
                        }
                    }
                    catch (HttpRequestException httpEx) when (httpEx.Message.Contains("404") || httpEx.Message.Contains("NotFound"))
                    {
                        apiVerified++;
                        mismatches.Add(new
                        {
                            localConnectionId = evt.PluggyConnectionId,
                            pluggyItemId = evt.PluggyItemId,
                            userId = evt.UsuarioId,
                            userName = users.GetValueOrDefault(evt.UsuarioId, "?"),
                            bankName = evt.BancoId.HasValue ? bancos.GetValueOrDefault(evt.BancoId.Value, "?") : "?",
                            localStatus = evt.Status,
                            pluggyStatus = "DELETED",
                            issue = "PHANTOM",
                            detail = $"Item não existe mais no Pluggy (deletado externamente)",
                            createdAt = evt.CreatedAt,
                            lastSyncAt = evt.LastSyncAt
                        });
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is recorded for this item as ERROR, with its
                        // message, and the loop moves on to the next connection.
                        apiVerified++;
                        mismatches.Add(new
                        {
                            localConnectionId = evt.PluggyConnectionId,
                            pluggyItemId = evt.PluggyItemId,
                            userId = evt.UsuarioId,
                            userName = users.GetValueOrDefault(evt.UsuarioId, "?"),
                            bankName = evt.BancoId.HasValue ? bancos.GetValueOrDefault(evt.BancoId.Value, "?") : "?",
                            localStatus = evt.Status,
                            pluggyStatus = "UNKNOWN",
                            issue = "ERROR",
                            detail = $"Erro ao verificar: {ex.Message}",
                            createdAt = evt.CreatedAt,
                            lastSyncAt = evt.LastSyncAt
                        });
                    }
                }

                // The loop skipped disconnected rows, so they are counted here in a separate
                // query.
                var disconnectedCount = await _context.PluggyConnections.CountAsync(c => c.Status == "DISCONNECTED");

                var total = events.Count;
                var returned = disconnectedCount;
                var apiVerified2 = apiVerified;
                var apiNotFound2 = apiNotFound;
                var mismatchCount = mismatches.Count;
                var note = "A API Pluggy não suporta listagem total de Items. Items criados no Pluggy sem registro local (testes/erros) devem ser verificados no dashboard Pluggy: https://app.pluggy.ai";
                return Ok(new
                {
                    totalLocal = total,
                    totalPluggy = returned,
                    apiVerified = apiVerified2,
                    apiNotFound = apiNotFound2,
                    mismatchCount = mismatchCount,
                    mismatches = mismatches,
                    note = note
                });
            }
            catch (Exception ex)
            {
                // The log keeps the full exception, but the response body carries only its
                // message.
                _logger.LogError(ex, "[PLUGGY ADMIN] Error verifying connections");
                return StatusCode(500, $"Erro ao verificar conexões: {ex.Message}");
            }
        }
    }
}
