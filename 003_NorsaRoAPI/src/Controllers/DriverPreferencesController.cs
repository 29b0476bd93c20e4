/*
 * Keeps a per-user list of driver alerts the user has already seen, stored as a JSON object in a
 * single text column on the user record. Each key is a driver key and each value is the UTC time
 * it was marked. All five actions first resolve the user from the "UsuarioId" claim and look up
 * that user's row. The read actions project only the JSON column, while the write actions load the
 * tracked entity, change the column and save. Any unhandled exception is logged and turned into a
 * 500 response with a short error message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using System.Text.Json;

namespace NorsaRo.API.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
public class DriverPreferencesController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly ILogger<DriverPreferencesController> _logger;

    public DriverPreferencesController(AlvaVanContext context, ILogger<DriverPreferencesController> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// GET /api/driverpreferences
    /// Returns all driver preferences for the authenticated user
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<Dictionary<string, string>>> GetPreferences()
    {
        try
        {
            var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
            // A missing claim, or one that does not parse as a short, returns 401. A valid claim
            // whose user row is missing returns 404 instead.
            if (string.IsNullOrEmpty(usuarioIdClaim) || !short.TryParse(usuarioIdClaim, out short usuarioId))
            {
                return Unauthorized();
            }

            // Projecting to an anonymous type reads only the preferences column and creates no
            // tracked entity, because this action never writes.
            var usuario = await _context.Usuarios
                .Where(u => u.UsuarioId == usuarioId)
                .Select(u => new { u.DriverPreferences })
                .FirstOrDefaultAsync();
            if (usuario == null)
            {
                return NotFound();
            }

            // An empty or whitespace-only column is treated as having no preferences, and so is
            // the null written by ResetPreferences.
            if (string.IsNullOrWhiteSpace(usuario.DriverPreferences))
            {
                return Ok(new Dictionary<string, string>());
            }

            // Malformed JSON throws here with no local handler, so the outer catch returns 500. A
            // stored JSON literal null deserializes to null and is returned as an empty object.
            var preferences = JsonSerializer.Deserialize<Dictionary<string, string>>(usuario.DriverPreferences);
            return Ok(preferences ?? new Dictionary<string, string>());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving driver preferences for user");
            return StatusCode(500, new { error = "Error retrieving preferences" });
        }
    }

    /// <summary>
    /// GET /api/driverpreferences/{driverKey}
    /// Returns true if user has seen this driver
    /// </summary>
    [HttpGet("{driverKey}")]
    public async Task<ActionResult<bool>> HasSeenDriver(string driverKey)
    {
        try
        {
            var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
            if (string.IsNullOrEmpty(usuarioIdClaim) || !short.TryParse(usuarioIdClaim, out short usuarioId))
            {
                return Unauthorized();
            }

            var usuario = await _context.Usuarios
                .Where(u => u.UsuarioId == usuarioId)
                .Select(u => new { u.DriverPreferences })
                .FirstOrDefaultAsync();
            if (usuario == null)
            {
                return NotFound();
            }

            if (string.IsNullOrWhiteSpace(usuario.DriverPreferences))
            {
                return Ok(false);
            }

            var preferences = JsonSerializer.Deserialize<Dictionary<string, string>>(usuario.DriverPreferences);
            // Only the presence of the key matters, not its stored timestamp. The default
            // dictionary comparer is ordinal, so keys are case-sensitive: "Foo" and "foo" are
            // different drivers.
            return Ok(preferences?.ContainsKey(driverKey) ?? false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking driver preference for user");
            return StatusCode(500, new { error = "Error checking preference" });
        }
    }

    /// <summary>
    /// POST /api/driverpreferences/{driverKey}
    /// Marks a driver as seen (don't show alert again)
    /// </summary>
    [HttpPost("{driverKey}")]
    public async Task<ActionResult> MarkDriverAsSeen(string driverKey)
    {
        try
        {
            var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
            if (string.IsNullOrEmpty(usuarioIdClaim) || !short.TryParse(usuarioIdClaim, out short usuarioId))
            {
                return Unauthorized();
            }

            // Loads the full tracked entity so that the later assignment to DriverPreferences is
            // picked up by SaveChangesAsync.
            var usuario = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioId == usuarioId);
            if (usuario == null)
            {
                return NotFound();
            }

            // Deserialize current preferences or create empty dictionary
            Dictionary<string, string> preferences;
            if (string.IsNullOrWhiteSpace(usuario.DriverPreferences))
            {
                preferences = new Dictionary<string, string>();
            }
            else
            {
                try
                {
                    // Unlike the GET actions, unreadable JSON here is replaced with an empty
                    // dictionary. The save below then overwrites the column, and any keys that
                    // were in the unreadable value are lost.
                    preferences = JsonSerializer.Deserialize<Dictionary<string, string>>(usuario.DriverPreferences) ?? new Dictionary<string, string>();
                }
                catch
                {
                    preferences = new Dictionary<string, string>();
                }
            }

            // Mark driver as seen (store timestamp)
            preferences[driverKey] = DateTime.UtcNow.ToString("O");

            // Serialize back to JSON and save
            usuario.DriverPreferences = JsonSerializer.Serialize(preferences);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Driver preference saved: {DriverKey} for user {UsuarioId}", driverKey, usuarioId);
            // The response echoes the exact string that was stored, so the client sees the same
            // timestamp that later GET calls will return.
            return Ok(new { success = true, driverKey, updatedAt = preferences[driverKey] });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving driver preference for user");
            return StatusCode(500, new { error = "Error saving preference" });
        }
    }

    /// <summary>
    /// DELETE /api/driverpreferences/{driverKey}
    /// Removes a driver preference (will show alert again)
    /// </summary>
    [HttpDelete("{driverKey}")]
    public async Task<ActionResult> RemovePreference(string driverKey)
    {
        try
        {
            var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
            if (string.IsNullOrEmpty(usuarioIdClaim) || !short.TryParse(usuarioIdClaim, out short usuarioId))
            {
                return Unauthorized();
            }

            var usuario = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioId == usuarioId);
            if (usuario == null)
            {
                return NotFound();
            }

            if (!string.IsNullOrWhiteSpace(usuario.DriverPreferences))
            {
                try
                {
                    var preferences = JsonSerializer.Deserialize<Dictionary<string, string>>(usuario.DriverPreferences) ?? new Dictionary<string, string>();
                    // Remove returns false when the key is absent. In that case nothing is saved,
                    // and the column stays byte-for-byte unchanged.
                    if (preferences.Remove(driverKey))
                    {
                        usuario.DriverPreferences = JsonSerializer.Serialize(preferences);
                        await _context.SaveChangesAsync();
                    }
                }
                catch
                {
                    // Invalid JSON, nothing to remove
                }
            }

            // Reports success whether or not the key existed, so repeating a DELETE gives the same
            // result.
            return Ok(new { success = true, driverKey });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing driver preference for user");
            return StatusCode(500, new { error = "Error removing preference" });
        }
    }

    /// <summary>
    /// DELETE /api/driverpreferences
    /// Resets all driver preferences (show all alerts again)
    /// </summary>
    [HttpDelete]
    public async Task<ActionResult> ResetPreferences()
    {
        try
        {
            var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
            if (string.IsNullOrEmpty(usuarioIdClaim) || !short.TryParse(usuarioIdClaim, out short usuarioId))
            {
                return Unauthorized();
            }

            var usuario = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioId == usuarioId);
            if (usuario == null)
            {
                return NotFound();
            }

            // Sets the column to null rather than "{}". Both read actions treat null the same as
            // an empty object.
            usuario.DriverPreferences = null;
            await _context.SaveChangesAsync();

            _logger.LogInformation("Driver preferences reset for user {UsuarioId}", usuarioId);
            return Ok(new { success = true, message = "All preferences reset" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resetting driver preferences for user");
            return StatusCode(500, new { error = "Error resetting preferences" });
        }
    }
}
