/*
 * Records mobile app telemetry for each authenticated user. It logs session opens, throttled per
 * user, and refreshes platform, version and last-login fields on the user row. It also logs each
 * time the review prompt is shown, and offers an admin-only purge of old session logs. Both
 * recording endpoints read the user id from the "UsuarioId" claim, take platform and version from
 * request headers, and check that the user row exists before inserting, so a removed account gives
 * a soft failure. They answer 200 with Success=false on throttling, a missing user or an
 * exception, so a non-200 status comes only from authorization or an unusable claim.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Tracks mobile app usage: sessions, unique users, review prompts.
/// Real-time data queryable in DB — no file download required.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class TelemetryController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly ILogger<TelemetryController> _logger;

    public TelemetryController(AlvaVanContext context, ILogger<TelemetryController> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Records an app session open. Throttled to max 1 session per 30 minutes per user
    /// to prevent inflated counts from repeated app opens.
    /// Updates LastAppLogin, AppVersion, Platform on the Usuario record.
    /// </summary>
    [HttpPost("session")]
    public async Task<IActionResult> RecordSession()
    {
        try
        {
            // A missing claim, or one that does not parse as a short (e.g. "40000", above 32767),
            // is treated as unauthenticated.
            var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out var userId))
                return Unauthorized();

            var now = DateTimeHelper.Now;

            // Throttle: only record if last session was >30 min ago
            var lastSession = await _context.AppSessionLogs
                .Where(s => s.UsuarioId == userId)
                .OrderByDescending(s => s.SessionStart)
                .Select(s => (DateTime?)s.SessionStart)
                .FirstOrDefaultAsync();

            // The comparison is strict less-than: with the last session at 10:00, a call at 10:20
            // is throttled, while a call at 10:30 or later is recorded. A user with no sessions is
            // never throttled, because the projection to DateTime? makes an empty result come back
            // as null rather than a default date.
            if (lastSession.HasValue && (now - lastSession.Value).TotalMinutes < 30)
            {
                // Throttling is reported as a 200 so the app does not treat it as an error.
                return Ok(new { Success = false, Message = "throttled" });
            }

            // Extract platform from header (fallback to Android)
            var platform = "Android";
            // X-App-Platform takes priority over X-Platform, and if neither header is sent the
            // value stays "Android". Header values are stored as sent, without normalizing case or
            // limiting length.
            if (Request.Headers.TryGetValue("X-App-Platform", out var appPlatformHeader))
                platform = appPlatformHeader.ToString();
            else if (Request.Headers.TryGetValue("X-Platform", out var platformHeader))
                platform = platformHeader.ToString();

            string? appVersion = null;
            if (Request.Headers.TryGetValue("X-App-Version", out var versionHeader))
                appVersion = versionHeader.ToString();

            // Verify user still exists (FK constraint protection)
            var usuarioCheck = await _context.Usuarios.FindAsync(userId);
            // Checked before Add so a session is not inserted for a user id that the token still
            // carries but the table no longer has.
            if (usuarioCheck == null)
            {
                _logger.LogWarning("[SESSION] User {UserId} not found (deleted). Skipping session.", userId);
                return Ok(new { Success = false, Message = "user_deleted" });
            }

            // Create session log
            var session = new AppSessionLog
            {
                UsuarioId = userId,
                Platform = platform,
                AppVersion = appVersion,
                SessionStart = now
            };
            // The log row is staged together with the user-row changes below, so one
            // SaveChangesAsync writes both. LastAppLogin moves only when it is empty or more than
            // 10 minutes old.
            _context.AppSessionLogs.Add(session);

            // Update user record
            if (!usuarioCheck.LastAppLogin.HasValue || (now - usuarioCheck.LastAppLogin.Value).TotalMinutes > 10)
                usuarioCheck.LastAppLogin = now;

            // Version is overwritten only by a non-empty header, so a request without
            // X-App-Version keeps the last known version. Platform, by contrast, always follows
            // the header or its "Android" default.
            if (!string.IsNullOrEmpty(appVersion) && usuarioCheck.AppVersion != appVersion)
                usuarioCheck.AppVersion = appVersion;

            if (usuarioCheck.Platform != platform)
                usuarioCheck.Platform = platform;

            await _context.SaveChangesAsync();

            _logger.LogInformation("[SESSION] Recorded session for user {UserId} ({Platform} v{Version})",
                userId, platform, appVersion ?? "?");

            return Ok(new { Success = true });
        }
        catch (Exception ex)
        {
            // Any exception, including a failed save, is logged and returned as a 200 with Message
            // "error".
            _logger.LogError(ex, "[SESSION] Error recording session");
            return Ok(new { Success = false, Message = "error" });
        }
    }

    /// <summary>
    /// Records that the native in-app review dialog was shown to the user.
    /// Tracked server-side since Google doesn't report it back to the app.
    /// </summary>
    [HttpPost("review-prompt")]
    public async Task<IActionResult> RecordReviewPrompt()
    {
        try
        {
            var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            if (userIdClaim == null || !short.TryParse(userIdClaim.Value, out var userId))
                return Unauthorized();

            var platform = "Android";
            if (Request.Headers.TryGetValue("X-App-Platform", out var appPlatformHeader))
                platform = appPlatformHeader.ToString();
            else if (Request.Headers.TryGetValue("X-Platform", out var platformHeader))
                platform = platformHeader.ToString();

            string? appVersion = null;
            if (Request.Headers.TryGetValue("X-App-Version", out var versionHeader))
                appVersion = versionHeader.ToString();

            // Only existence matters here, so AnyAsync avoids loading the row; RecordSession loads
            // it because it modifies it.
            var userExists = await _context.Usuarios.AnyAsync(u => u.UsuarioId == userId);
            if (!userExists)
                return Ok(new { Success = false, Message = "user_deleted" });

            // Unlike sessions, review prompts are not throttled: every call adds a row.
            var log = new AppReviewPromptLog
            {
                UsuarioId = userId,
                Platform = platform,
                AppVersion = appVersion,
                PromptShownAt = DateTimeHelper.Now
            };

            _context.AppReviewPromptLogs.Add(log);
            await _context.SaveChangesAsync();

            _logger.LogInformation("[REVIEW] Review prompt shown to user {UserId} ({Platform} v{Version})",
                userId, platform, appVersion ?? "?");

            return Ok(new { Success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[REVIEW] Error recording review prompt");
            return Ok(new { Success = false, Message = "error" });
        }
    }

    /// <summary>
    /// Cleans up session logs older than 90 days. Run periodically or on demand.
    /// </summary>
    [HttpDelete("cleanup")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> CleanupOldSessions()
    {
        // Rows that started exactly at the cutoff are kept. Only AppSessionLogs are purged; review
        // prompt logs are untouched.
        var cutoff = DateTimeHelper.Now.AddDays(-90);
        // Matching rows are loaded into memory before RemoveRange, and their count is what gets
        // logged and returned.
        var oldSessions = await _context.AppSessionLogs
            .Where(s => s.SessionStart < cutoff)
            .ToListAsync();

        // With no matching rows, no save is issued and Deleted is 0.
        if (oldSessions.Any())
        {
            _context.AppSessionLogs.RemoveRange(oldSessions);
            await _context.SaveChangesAsync();
            _logger.LogInformation("[SESSION CLEANUP] Purged {Count} sessions older than 90 days", oldSessions.Count);
            return Ok(new { Deleted = oldSessions.Count });
        }

        return Ok(new { Deleted = 0 });
    }
}
