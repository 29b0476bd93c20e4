/*
 * Persists audit rows to the database. Each public Log method builds an AppAuditLog row from its
 * arguments, or copies an AppAuditEntry in LogAsync, caps its long text fields with Truncate and
 * passes it to InsertAsync. InsertAsync stamps the row with the current UTC time and saves it
 * through an AlvaVanContext resolved from a fresh scope. Database failures are caught and reported
 * to ILogger, so they never fault the returned task. ERROR, ANOMALY and WARN statuses are fixed by
 * their methods, while batch rows take the caller's status. NoOpAppAuditLogger offers the same
 * methods, each returning an already completed task.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using System;
using System.Threading.Tasks;

namespace NorsaRo.API.Services;

/// <summary>
/// Writer that opens its own DI scope per row, so audit rows do not depend on
/// the request-scoped DbContext of the caller.
/// </summary>
public class AppAuditLogger : IAppAuditLogger
{
    // Hard cap on text fields, so uncapped client input does not bloat the table.
    private const int DetailJsonMaxChars = 64_000;
    private const int StackTraceMaxChars = 16_000;
    private const int ErrorMessageMaxChars = 1_900;

    /// <summary>
    /// A scope factory is held rather than a context so that every insert resolves its own
    /// AlvaVanContext, independent of the caller's lifetime.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AppAuditLogger> _logger;

    public AppAuditLogger(IServiceScopeFactory scopeFactory, ILogger<AppAuditLogger> logger, AppAuditLevel level)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        Level = level;
    }

    /// <summary>
    /// Set once in the constructor and exposed through the interface, so callers can read the
    /// configured level.
    /// </summary>
    public AppAuditLevel Level { get; }

    /// <summary>
    /// EntryToRow copies the entry and applies all three text caps, so entries get the same limits
    /// as the typed methods.
    /// </summary>
    public Task LogAsync(AppAuditEntry entry) => InsertAsync(EntryToRow(entry));

    public Task LogErrorAsync(
        string source, string operation, Exception ex,
        short? usuarioId = null, string? entityType = null, long? entityId = null, string? action = null,
        string? detailJson = null, Guid? correlationId = null)
    {
        // Flattens the exception chain into one line: an outer "Save failed" wrapping an inner
        // "timeout" gives "Save failed | timeout", which is then cut to 1,900 chars. The full
        // ex.ToString(), inner exceptions included, goes separately to StackTrace with a
        // 16,000-char cap.
        var exMsg = ex.Message;
        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
            exMsg += " | " + inner.Message;

        var row = new AppAuditLog
        {
            Source = source,
            Operation = operation,
            Status = "ERROR",
            UsuarioId = usuarioId,
            EntityType = entityType,
            EntityId = entityId,
            Action = action,
            CorrelationId = correlationId,
            DetailJson = Truncate(detailJson, DetailJsonMaxChars),
            ErrorMessage = Truncate(exMsg, ErrorMessageMaxChars),
            StackTrace = Truncate(ex.ToString(), StackTraceMaxChars)
        };
        return InsertAsync(row);
    }

    /// <summary>
    /// Anomaly rows carry only the detail JSON as payload, with no error message or stack trace.
    /// </summary>
    public Task LogAnomalyAsync(
        string source, string operation, string detailJson,
        short? usuarioId = null, string? entityType = null, long? entityId = null, Guid? correlationId = null)
    {
        var row = new AppAuditLog
        {
            Source = source,
            Operation = operation,
            Status = "ANOMALY",
            UsuarioId = usuarioId,
            EntityType = entityType,
            EntityId = entityId,
            CorrelationId = correlationId,
            DetailJson = Truncate(detailJson, DetailJsonMaxChars)
        };
        return InsertAsync(row);
    }

    /// <summary>
    /// The warning text is stored in the ErrorMessage column, capped like an error message.
    /// </summary>
    public Task LogWarnAsync(
        string source, string operation, string message,
        short? usuarioId = null, string? detailJson = null, Guid? correlationId = null)
    {
        var row = new AppAuditLog
        {
            Source = source,
            Operation = operation,
            Status = "WARN",
            UsuarioId = usuarioId,
            DetailJson = Truncate(detailJson, DetailJsonMaxChars),
            ErrorMessage = Truncate(message, ErrorMessageMaxChars),
            CorrelationId = correlationId
        };
        return InsertAsync(row);
    }

    /// <summary>
    /// Status defaults to "OK" but accepts any string from the caller, unlike the other methods,
    /// which fix it.
    /// </summary>
    public Task LogBatchAsync(
        string source, string operation, short usuarioId,
        int? durationMs = null, int? itemCount = null, string status = "OK",
        long? lastSyncIn = null, long? serverTimestampOut = null,
        string? platform = null, string? clientVersion = null,
        string? detailJson = null, string? errorMessage = null, Guid? correlationId = null)
    {
        var row = new AppAuditLog
        {
            Source = source,
            Operation = operation,
            Status = status,
            UsuarioId = usuarioId,
            DurationMs = durationMs,
            ItemCount = itemCount,
            LastSyncIn = lastSyncIn,
            ServerTimestampOut = serverTimestampOut,
            Platform = platform,
            ClientVersion = clientVersion,
            CorrelationId = correlationId,
            DetailJson = Truncate(detailJson, DetailJsonMaxChars),
            ErrorMessage = Truncate(errorMessage, ErrorMessageMaxChars)
        };
        return InsertAsync(row);
    }

    /// <summary>
    /// Copies every entry field one to one. Timestamp is left unset here because InsertAsync
    /// assigns it.
    /// </summary>
    private static AppAuditLog EntryToRow(AppAuditEntry e) => new()
    {
        Source = e.Source,
        Operation = e.Operation,
        Status = e.Status,
        UsuarioId = e.UsuarioId,
        EntityType = e.EntityType,
        EntityId = e.EntityId,
        Action = e.Action,
        DurationMs = e.DurationMs,
        ItemCount = e.ItemCount,
        LastSyncIn = e.LastSyncIn,
        ServerTimestampOut = e.ServerTimestampOut,
        Platform = e.Platform,
        ClientVersion = e.ClientVersion,
        CorrelationId = e.CorrelationId,
        DetailJson = Truncate(e.DetailJson, DetailJsonMaxChars),
        ErrorMessage = Truncate(e.ErrorMessage, ErrorMessageMaxChars),
        StackTrace = Truncate(e.StackTrace, StackTraceMaxChars)
    };

    private async Task InsertAsync(AppAuditLog row)
    {
        try
        {
            // Disposing the scope at the end of the try also disposes its context, so a failed
            // save leaves no pending changes behind in any shared context.
            using var scope = _scopeFactory.CreateScope();
            var ctx = scope.ServiceProvider.GetRequiredService<AlvaVanContext>();
            // Overwrites any Timestamp already on the row, so every row records server UTC time at
            // the moment of saving.
            row.Timestamp = DateTime.UtcNow;
            ctx.AppAuditLogs.Add(row);
            await ctx.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Never let audit failure crash the caller. Log via Microsoft's ILogger only.
            _logger.LogWarning(ex, "[APP AUDIT] Failed to persist audit row (src={Src}, op={Op}, user={User})",
                row.Source, row.Operation, row.UsuarioId);
        }
    }

    /// <summary>
    /// Null stays null, and strings at or under the limit come back unchanged. For example, a
    /// 70,000-char detailJson with max 64,000 keeps its first 64,000 chars.
    /// </summary>
    private static string? Truncate(string? value, int max)
        => value == null ? null
            : value.Length <= max ? value
            : value[..max];
}

/// <summary>
/// No-op implementation whose level is always Off. Lets call sites
/// inject the logger unconditionally without checking the level.
/// </summary>
public class NoOpAppAuditLogger : IAppAuditLogger
{
    /// <summary>
    /// Every method returns Task.CompletedTask and writes nothing.
    /// </summary>
    public AppAuditLevel Level => AppAuditLevel.Off;
    public Task LogAsync(AppAuditEntry entry) => Task.CompletedTask;
    public Task LogErrorAsync(string source, string operation, Exception ex,
        short? usuarioId = null, string? entityType = null, long? entityId = null, string? action = null,
        string? detailJson = null, Guid? correlationId = null) => Task.CompletedTask;
    public Task LogAnomalyAsync(string source, string operation, string detailJson,
        short? usuarioId = null, string? entityType = null, long? entityId = null, Guid? correlationId = null)
        => Task.CompletedTask;
    public Task LogWarnAsync(string source, string operation, string message,
        short? usuarioId = null, string? detailJson = null, Guid? correlationId = null) => Task.CompletedTask;
    public Task LogBatchAsync(string source, string operation, short usuarioId,
        int? durationMs = null, int? itemCount = null, string status = "OK",
        long? lastSyncIn = null, long? serverTimestampOut = null,
        string? platform = null, string? clientVersion = null,
        string? detailJson = null, string? errorMessage = null, Guid? correlationId = null) => Task.CompletedTask;
}
