/*
 * Declares Pluggy cleanup either by user or by a single connection id, each with a reason string.
 */
namespace NorsaRo.API.Services;

public interface IPluggyConnectionCleaner
{
    Task<PluggyCleanupResult> CleanupAsync(short userId, string reason, CancellationToken ct = default);
    Task<PluggyCleanupResult> CleanupConnectionAsync(short userId, int connectionId, string reason, CancellationToken ct = default);
}
