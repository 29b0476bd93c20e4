/*
 * Lists users who opted out of marketing, reachable under two routes. It reads customization
 * key/value rows flagged true, fetches their opt-out timestamps, then matches users whose
 * UsuarioGamGuid equals a flagged row's UserCustomizationsId.
 */
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorsaRo.API.Controllers
{
    public partial class AdminController : ControllerBase
    {
        // GET: api/admin/marketing-unsubscribed
        // Users who opted out of marketing, newest opt-out first.
        [HttpGet("marketing-unsubscribed")]
        [HttpGet("marketing/unsubscribed")]
        public async Task<IActionResult> GetMarketingUnsubscribed()
        {
            // Customization rows are keyed by the user's GUID, so these IDs are later matched
            // against UsuarioGamGuid.
            var unsubGuids = await _context.UserCustomizations
                .Where(uc => uc.UserCustomizationsKey == "Marketing_Unsubscribed" && uc.UserCustomizationsValue == "true")
                .Select(uc => uc.UserCustomizationsId)
                .ToListAsync();

            // Returns early, skipping the two follow-up queries when nobody opted out.
            if (unsubGuids.Count == 0)
                return Ok(new { total = 0, users = new List<object>() });

            // ToDictionaryAsync throws if one GUID has two timestamp rows.
            var atMap = await _context.UserCustomizations
                .Where(uc => uc.UserCustomizationsKey == "Marketing_Unsubscribed_At" && unsubGuids.Contains(uc.UserCustomizationsId))
                .ToDictionaryAsync(uc => uc.UserCustomizationsId, uc => uc.UserCustomizationsValue);

            var users = await _context.Usuarios
                .Where(u => unsubGuids.Contains(u.UsuarioGamGuid))
                .Select(u => new {
                    u.UsuarioId,
                    u.UsuarioNome,
                    u.UsuarioEmail,
                    u.UsuarioGamGuid,
                })
                .ToListAsync();

            // A missing or non-numeric timestamp yields null. Null sorts as 0, so such users fall
            // after those with positive timestamps.
            var rows = users
                .Select(u => new {
                    usuarioId = u.UsuarioId,
                    usuarioNome = u.UsuarioNome,
                    usuarioEmail = u.UsuarioEmail,
                    unsubscribedAt = u.UsuarioGamGuid != null
                        && atMap.TryGetValue(u.UsuarioGamGuid, out var raw)
                        && long.TryParse(raw, out var ts)
                            ? ts
                            : (long?)null,
                })
                .OrderByDescending(x => x.unsubscribedAt.GetValueOrDefault())
                .ToList();

            // The total counts only matched users, not every flagged GUID.
            return Ok(new { total = rows.Count, users = rows });
        }
    }
}
