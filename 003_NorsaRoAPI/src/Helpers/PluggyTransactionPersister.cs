using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Helpers
{
    /// <summary>
    /// Persiste mudanças evitando falhas por duplicatas vindas do Pluggy.
    ///
    /// Contexto: `pluggy_transactions` tem unique composto `(UsuarioId, PluggyExternalId)`.
    /// Webhook `transactions/created` e `transactions/updated` rodam em paralelo
    /// e podem chegar pra mesma TX Pluggy em scopes de DI distintos. A janela
    /// entre a checagem de existência e o `INSERT/UPDATE` deixa brecha.
    ///
    /// Este helper enrola `SaveChangesAsync` em retry defensivo: captura o erro,
    /// detecta no ChangeTracker quais entradas `Added` de `PluggyTransaction`
    /// colidem com entries já persistidas por outro scope, reseta o
    /// estado para `Detached` (ignorado pelo `SaveChanges`), e tenta de novo.
    /// </summary>
    public static class PluggyTransactionPersister
    {
        private const int DuplicateKeyError = 2601;
        private const int UniqueConstraintError = 2627;
        private const int DefaultMaxRetries = 2;

        /// <param name="maxRetries">
        /// Quantas tentativas extras são permitidas após o primeiro falho.
        /// Default 2 (total 3 tentativas). Cada retry detacha duplicatas e tenta novamente.
        /// </param>
        public static async Task<int> SaveWithDuplicateRecoveryAsync(
            AlvaVanContext context,
            ILogger logger,
            CancellationToken ct = default,
            int maxRetries = DefaultMaxRetries)
        {
            var attempt = 0;
            // This loop makes up to maxRetries + 1 attempts. The retry filter fails on the last
            // one, so that attempt's exception propagates directly.
            while (attempt <= maxRetries)
            {
                try
                {
                    return await context.SaveChangesAsync(ct);
                }
                catch (DbUpdateException ex) when (IsPluggyExternalIdUniqueViolation(ex) && attempt < maxRetries)
                {
                    var detached = await DetachDuplicatesAsync(context, ct);

                    // Se zero duplicatas foram detachadas, o caller está enganado
                    // (ou o registro não é o culpado do erro). Propaga imediato.
                    if (detached == 0)
                    {
                        logger.LogError(ex,
                            "[PLUGGY PERSIST] Duplicate key sem entries detacháveis (attempt {Attempt}). Propagando.",
                            attempt + 1);
                        // A rethrow with no duplicates detached prevents a loop that would fail
                        // the same way every time.
                        throw;
                    }

                    logger.LogWarning(
                        "[PLUGGY PERSIST] Duplicate key recovery: detached {Count} PluggyTransactions já persistidas por outro caminho. Retry {Attempt}/{Max}.",
                        detached, attempt + 1, maxRetries);
                    attempt++;
                    continue;
                }
            }

            // Última tentativa após esgotar retries — sempre propaga se falhar.
            return await context.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Detecta erro de unique violation do SQL Server (números 2601 / 2627).
        /// </summary>
        private static bool IsPluggyExternalIdUniqueViolation(DbUpdateException ex)
        {
            // Only a SqlException wrapped directly in InnerException is recognized. Anything else
            // returns false and propagates.
            if (ex.InnerException is not SqlException sqlEx) return false;
            // Any unique violation counts, even one on an unrelated table. DetachDuplicatesAsync
            // returning zero is what stops that case.
            if (sqlEx.Number != DuplicateKeyError && sqlEx.Number != UniqueConstraintError) return false;

            // SqlException não expõe o nome da constraint de forma confiável. O detach em
            // DetachDuplicatesAsync opera apenas em entries Added de PluggyTransaction.
            return true;
        }

        /// <summary>
        /// Para cada entry PluggyTransaction <c>Added</c> no ChangeTracker, verifica
        /// se já existe um registro com mesmo PluggyExternalId no banco
        /// usando um fresh query <c>AsNoTracking</c>. Se existir, marca para detach.
        /// Retorna o número de entries descartadas.
        /// </summary>
        private static async Task<int> DetachDuplicatesAsync(AlvaVanContext context, CancellationToken ct)
        {
            var addedEntries = context.ChangeTracker.Entries<PluggyTransaction>()
                .Where(e => e.State == EntityState.Added)
                .ToList();

            if (addedEntries.Count == 0) return 0;

            // ID externo de cada entry que queremos checar (distinto para evitar lookup duplicado).
            var addedIds = addedEntries
                .Select(e => e.Entity.PluggyExternalId)
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct()
                .ToList();

            if (addedIds.Count == 0) return 0;

            // Uma única query batch para achar todos os PluggyExternalId das TXs
            // added que JÁ existem no banco (inseridos por outro scope em paralelo).
            var existingInDb = await context.PluggyTransactions
                .AsNoTracking()
                .Where(pt => addedIds.Contains(pt.PluggyExternalId))
                .Select(pt => pt.PluggyExternalId)
                .ToListAsync(ct);

            if (existingInDb.Count == 0) return 0;

            // Ordinal comparison here, unlike a possibly case-insensitive database collation,
            // means ids that differ only in case are not detached.
            var conflicting = new HashSet<string>(existingInDb, StringComparer.Ordinal);
            var detached = 0;

            foreach (var entry in addedEntries)
            {
                if (conflicting.Contains(entry.Entity.PluggyExternalId))
                {
                    // Detaching drops the pending insert entirely, with no merge into the existing
                    // row. Any changes it held are lost.
                    entry.State = EntityState.Detached;
                    detached++;
                }
            }

            return detached;
        }
    }
}
