/*
 * Positional record of a cleanup's outcome: the deleted item count, the IDs of items that failed,
 * and counts of local rows removed or cleared.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Services;

public record PluggyCleanupResult(
    int DeletedPluggyItems,
    List<string> FailedPluggyItemIds,
    int LocalConnectionsRemoved,
    int LocalAccountMappingsRemoved,
    int LocalTransactionsRemoved,
    int LocalCategoryMappingsRemoved,
    int LocalUsageLogsRemoved,
    int ContasReferencesCleared
);
