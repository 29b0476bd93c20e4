/*
 * Defines the audit entry record and the logging contract that services call to record errors,
 * anomalies, warnings and batch/sync runs. Each Log method is a shortcut that fills in part of the
 * entry. LogAsync takes a complete AppAuditEntry as built by the caller. Level decides whether
 * logging happens at all, and IsEnabled is derived from it, so callers can test it before building
 * costly detail JSON.
 */
using System.Text.Json;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services;

public class AppAuditEntry
{
    public short? UsuarioId { get; set; }
    public string? EntityType { get; set; }
    public long? EntityId { get; set; }
    public string? Action { get; set; }
    /// <summary>
    /// Source and Operation default to empty strings instead of null, unlike the other text fields,
    /// so an entry always carries a value for them.
    /// </summary>
    public string Source { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public int? DurationMs { get; set; }
    public int? ItemCount { get; set; }
    public long? LastSyncIn { get; set; }
    public long? ServerTimestampOut { get; set; }
    public string? Platform { get; set; }
    public string? ClientVersion { get; set; }
    /// <summary>
    /// An entry counts as "OK" unless the caller sets another status.
    /// </summary>
    public string Status { get; set; } = "OK";
    public Guid? CorrelationId { get; set; }
    public string? DetailJson { get; set; }
    public string? ErrorMessage { get; set; }
    public string? StackTrace { get; set; }
}

public interface IAppAuditLogger
{
    AppAuditLevel Level { get; }

    /// <summary>
    /// A default interface member. Any level other than Off counts as enabled, unless an
    /// implementation overrides this.
    /// </summary>
    bool IsEnabled => Level != AppAuditLevel.Off;

    Task LogAsync(AppAuditEntry entry);

    Task LogErrorAsync(string source, string operation, Exception ex,
        short? usuarioId = null, string? entityType = null, long? entityId = null,
        string? action = null, string? detailJson = null, Guid? correlationId = null);

    Task LogAnomalyAsync(string source, string operation, string detailJson,
        short? usuarioId = null, string? entityType = null, long? entityId = null, Guid? correlationId = null);

    Task LogWarnAsync(string source, string operation, string message,
        short? usuarioId = null, string? detailJson = null, Guid? correlationId = null);

    /// <summary>
    /// Unlike the other helpers, this one requires a non-null user id. Its status defaults to "OK",
    /// matching the default in AppAuditEntry.
    /// </summary>
    Task LogBatchAsync(string source, string operation, short usuarioId,
        int? durationMs = null, int? itemCount = null, string status = "OK",
        long? lastSyncIn = null, long? serverTimestampOut = null,
        string? platform = null, string? clientVersion = null, string? detailJson = null,
        string? errorMessage = null, Guid? correlationId = null);
}
