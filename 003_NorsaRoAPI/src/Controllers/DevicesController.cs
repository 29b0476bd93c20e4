/*
 * Records the signed-in user's device and updates it on later calls, one row per device ID, device
 * type and user. RegisterDevice reads the user ID from the token, then checks which database
 * provider is in use and runs one of two SQL upsert statements. Both statements set the same
 * columns from the same ordered argument list. No entity tracking is involved, so the write
 * happens in a single statement.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;

namespace NorsaRo.API.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
public class DevicesController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly ILogger<DevicesController> _logger;

    public DevicesController(AlvaVanContext context, ILogger<DevicesController> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Registra ou atualiza um dispositivo do usuário (MERGE — insere ou atualiza).
    /// Endpoint unificado: mobile e desktop usam o mesmo.
    /// </summary>
    [HttpPost("register")]
    public async Task<IActionResult> RegisterDevice([FromBody] DeviceRegisterRequest request)
    {
        // Only a claim that parses as a short counts. A missing, non-numeric or out-of-range value
        // such as "40000" returns 401 before any database work.
        var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(usuarioIdClaim) || !short.TryParse(usuarioIdClaim, out short userId))
        {
            _logger.LogWarning("DeviceRegister: Unauthorized — no UsuarioId claim");
            return Unauthorized();
        }

        // A null DeviceId becomes an empty string, and surrounding spaces are trimmed, so " abc "
        // and "abc" end up as the same key.
        var deviceId = request.DeviceId?.Trim() ?? "";
        _logger.LogInformation("DeviceRegister: userId={UserId}, deviceId={DeviceId}, type={Type}, pushToken={PushToken}",
            userId, deviceId, request.DeviceType, request.PushToken ?? "null");

        var now = DateTime.UtcNow;

        // SQL Server usa MERGE com HOLDLOCK; PostgreSQL usa ON CONFLICT
        int rowsAffected;
        // If ProviderName is null, the result is false and the SQL Server branch runs. Any
        // provider whose name contains "Npgsql", in any letter case, takes the PostgreSQL branch.
        var isPostgres = _context.Database.ProviderName?.Contains("Npgsql",
            StringComparison.OrdinalIgnoreCase) ?? false;

        // By PostgreSQL rules, ON CONFLICT needs a unique constraint or index on exactly these
        // three columns. Re-registering the same device for the same user then updates the
        // existing row instead of adding a second one.
        if (isPostgres)
        {
            // PostgreSQL: INSERT ... ON CONFLICT DO UPDATE
            // Tabela: dbo.deviceUsuario (schema dbo + quoted identifier pra case-sensitive)
            rowsAffected = await _context.Database.ExecuteSqlRawAsync(@"
                    INSERT INTO dbo.""deviceUsuario""
                        (""DeviceId"", ""DeviceType"", ""UsuarioID"", ""deviceUsuarioUltimoAcesso"", ""AppVersion"", ""IsOfflineMode"", ""PushToken"")
                    VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)
                    ON CONFLICT (""DeviceId"", ""DeviceType"", ""UsuarioID"") DO UPDATE SET
                        ""deviceUsuarioUltimoAcesso"" = EXCLUDED.""deviceUsuarioUltimoAcesso"",
                        ""AppVersion"" = EXCLUDED.""AppVersion"",
                        ""IsOfflineMode"" = EXCLUDED.""IsOfflineMode"",
                        ""PushToken"" = EXCLUDED.""PushToken"";",
                deviceId,
                request.DeviceType,
                userId,
                now,
                request.AppVersion ?? "",
                request.IsOfflineMode,
                request.PushToken);
        }
        else
        {
            // SQL Server: MERGE com HOLDLOCK (anti-deadlock)
            rowsAffected = await _context.Database.ExecuteSqlRawAsync(@"
                    MERGE INTO deviceUsuario WITH (HOLDLOCK) AS target
                    USING (SELECT @p0 AS DeviceId, @p1 AS DeviceType, @p2 AS UsuarioID) AS source
                    ON RTRIM(target.DeviceId) = @p0
                       AND target.DeviceType = @p1
                       AND target.UsuarioID = @p2
                    WHEN MATCHED THEN
                        UPDATE SET deviceUsuarioUltimoAcesso = @p3,
                                   AppVersion = @p4,
                                   IsOfflineMode = @p5,
                                   PushToken = @p6
                    WHEN NOT MATCHED THEN
                        INSERT (DeviceId, DeviceType, UsuarioID, deviceUsuarioUltimoAcesso, AppVersion, IsOfflineMode, PushToken)
                        VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6);",
                deviceId,
                request.DeviceType,
                userId,
                now,
                request.AppVersion ?? "",
                request.IsOfflineMode,
                request.PushToken);
        }

        // For a single-row upsert this count is normally 1, whether a row was inserted or updated.
        _logger.LogInformation(
            "DeviceRegister: MERGE completed for user {UserId} ({RowsAffected} rows)",
            userId, rowsAffected);

        // Returns 200 with an empty body, and the response does not say whether the row was new.
        return Ok();
    }
}

/// <summary>
/// Request body for RegisterDevice. DeviceType is part of the row's identity, and IsOfflineMode
/// defaults to false when the field is missing from the JSON.
/// </summary>
public class DeviceRegisterRequest
{
    public string? DeviceId { get; set; }
    public short DeviceType { get; set; }
    public string? AppVersion { get; set; }
    public bool IsOfflineMode { get; set; }
    public string? PushToken { get; set; }
}
