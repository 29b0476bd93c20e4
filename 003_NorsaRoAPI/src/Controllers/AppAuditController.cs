/*
 * Serves read-only, admin-only HTTP endpoints over the AppAuditLogs table of AlvaVanContext. The
 * errors and summary endpoints look back a clamped number of hours from the current UTC time.
 * Errors returns a filtered, newest-first list of non-OK entries with a shortened error message.
 * Summary counts entries per source and status and ranks users by their non-OK entries. The two
 * lookup endpoints return full entries, one by id and one for all entries sharing a correlation
 * id. Every query uses AsNoTracking, so loaded entries are not tracked by the context.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers;

[Route("api/admin/audit")]
[ApiController]
[Authorize(Roles = "Admin")]
public class AppAuditController : ControllerBase
{
    private readonly AlvaVanContext _context;

    public AppAuditController(AlvaVanContext context)
    {
        _context = context;
    }

    [HttpGet("errors")]
    public async Task<ActionResult<IEnumerable<object>>> GetErrors(
        [FromQuery] int hours = 24,
        [FromQuery] string? source = null,
        [FromQuery] short? user = null,
        [FromQuery] string? status = null,
        [FromQuery] int limit = 200)
    {
        // Out-of-range values are corrected, not rejected: hours=0 becomes 1, and limit=5000
        // becomes 1000.
        if (hours < 1) hours = 1;
        if (hours > 720) hours = 720;
        if (limit < 1) limit = 1;
        if (limit > 1000) limit = 1000;

        var since = DateTime.UtcNow.AddHours(-hours);

        var query = _context.AppAuditLogs
            .AsNoTracking()
            .Where(l => l.Timestamp >= since && l.Status != "OK");

        if (!string.IsNullOrWhiteSpace(source))
            query = query.Where(l => l.Source == source);
        // The short parameter is cast to int? for the comparison with UsuarioId.
        if (user.HasValue)
            query = query.Where(l => l.UsuarioId == (int?)user.Value);
        if (!string.IsNullOrWhiteSpace(status))
            query = query.Where(l => l.Status == status);

        // Ordering before Take keeps the newest limit rows. ErrorPreview keeps the first 200
        // characters and adds "...", so a 250-character message comes back as 203 characters.
        // Stack trace and detail JSON are reduced to flags, and GetById returns them in full.
        var rows = await query
            .OrderByDescending(l => l.Timestamp)
            .Take(limit)
            .Select(l => new
            {
                l.Id,
                l.Timestamp,
                l.Source,
                l.Operation,
                l.Status,
                l.UsuarioId,
                l.EntityType,
                l.EntityId,
                l.Action,
                l.DurationMs,
                l.Platform,
                l.ClientVersion,
                l.CorrelationId,
                ErrorPreview = l.ErrorMessage != null && l.ErrorMessage.Length > 200
                    ? l.ErrorMessage.Substring(0, 200) + "..."
                    : l.ErrorMessage,
                HasStackTrace = l.StackTrace != null,
                HasDetail = l.DetailJson != null
            })
            .ToListAsync();

        return Ok(rows);
    }

    [HttpGet("summary")]
    public async Task<ActionResult<object>> GetSummary([FromQuery] int hours = 24)
    {
        if (hours < 1) hours = 1;
        if (hours > 720) hours = 720;

        var since = DateTime.UtcNow.AddHours(-hours);

        // Unlike GetErrors, this counts OK entries too, giving one row per source and status pair.
        var bySource = await _context.AppAuditLogs
            .AsNoTracking()
            .Where(l => l.Timestamp >= since)
            .GroupBy(l => new { l.Source, l.Status })
            .Select(g => new { g.Key.Source, g.Key.Status, Count = g.Count() })
            .OrderBy(g => g.Source)
            .ThenBy(g => g.Status)
            .ToListAsync();

        // Only non-OK entries that have a user are counted, and the ten users with the most are
        // kept.
        var topUsers = await _context.AppAuditLogs
            .AsNoTracking()
            .Where(l => l.Timestamp >= since && l.Status != "OK" && l.UsuarioId != null)
            .GroupBy(l => l.UsuarioId)
            .Select(g => new { UsuarioId = g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count)
            .Take(10)
            .ToListAsync();

        // range echoes the clamped value, so hours=1000 gives "last 720h".
        return Ok(new
        {
            range = $"last {hours}h",
            since,
            bySource,
            topUsers
        });
    }

    [HttpGet("{id:long}")]
    public async Task<ActionResult<AppAuditLog>> GetById(long id)
    {
        var log = await _context.AppAuditLogs
            .AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == id);
        if (log == null) return NotFound();
        return Ok(log);
    }

    /// <summary>
    /// The guid constraint keeps non-GUID segments off this route. No match gives an empty list,
    /// not 404.
    /// </summary>
    [HttpGet("correlation/{correlationId:guid}")]
    public async Task<ActionResult<IEnumerable<AppAuditLog>>> GetByCorrelation(Guid correlationId)
    {
        var logs = await _context.AppAuditLogs
            .AsNoTracking()
            .Where(l => l.CorrelationId == correlationId)
            .OrderBy(l => l.Timestamp)
            .ToListAsync();
        return Ok(logs);
    }
}
