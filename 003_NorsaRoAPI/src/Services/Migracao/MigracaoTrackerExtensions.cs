/*
 * Detaches every tracked entity of one type from a Entity Framework Core context's change tracker.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Linq;

namespace NorsaRo.API.Services.Migracao;

internal static class MigracaoTrackerExtensions
{
    public static void Detach<T>(this DbContext context) where T : class
    {
        // ToList takes a snapshot so that changing entry states does not disturb the enumeration.
        foreach (var entry in context.ChangeTracker.Entries<T>().ToList())
        {
            entry.State = EntityState.Detached;
        }
    }
}
