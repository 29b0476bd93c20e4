/*
 * Applies pushed sync changes for subcategories, plan-category rows and plan-subcategory rows to
 * the shared EF context for one user, and reads categories changed since a timestamp. Each handler
 * deserializes the payload and fills in a missing SyncId. It then resolves parent ids with the
 * SyncId-first helpers and looks for the row by SyncId, then by its composite business key,
 * re-linking the SyncId when that second lookup matches. Finally it deletes, updates or inserts.
 * The handlers only stage changes, except the auto-created parent plan-category, which is saved at
 * once. Subcategory handling reads HttpContext.Items "SyncCatIdMap" and appends to "SyncDiscarded"
 * when those entries hold the expected types.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorsaRo.API.Controllers
{
    public partial class SyncController : ControllerBase
    {
        /// <summary>
        /// The steps run in a fixed order: parent resolution, row lookup, duplicate-name guard,
        /// then delete, update or insert. The method returns without staging anything on a null
        /// payload, an unresolved parent or a name duplicate.
        /// </summary>
        private async Task ProcessSubCategoriaChange(EntityChange change, short usuarioId)
        {
            // A payload of JSON null deserializes to null, and the change is dropped without a log
            // entry.
            var dto = JsonSerializer.Deserialize<SubCategoriaSyncDTO>(change.Payload, _jsonOptions);
            if (dto == null) return;

            // SyncId is required (NOT NULL): if the client sent an empty one,
            // generate it here so the insert doesn't explode.
            if (dto.SyncId == null || dto.SyncId == Guid.Empty)
                dto.SyncId = Guid.NewGuid();

            // Parent category resolves by SyncId first (cross-device safe).
            short? resolvedCatId = await ResolveCategoriaId(dto.CategoriaId, dto.CategoriaSyncId, usuarioId);

            // Batch fallback: HttpContext.Items["SyncCatIdMap"] maps
            // client categoriaId → server CategoriaSeqId, covering rows whose
            // parent only materialises EARLIER IN THE SAME BATCH.
            if (resolvedCatId == null
                && HttpContext.Items["SyncCatIdMap"] is Dictionary<int, short> catIdMap
                && catIdMap.TryGetValue(dto.CategoriaId, out var batchCatId))
            {
                _logger.LogInformation("[SYNC] SubCategoria {SyncId} resolved via batch map: clientCatId={ClientId} → serverCatId={ServerId}",
                    dto.SyncId, dto.CategoriaId, batchCatId);
                // The batch map is used only when ResolveCategoriaId found nothing and the item is
                // a Dictionary<int, short> keyed by the client's id. If the item is missing or of
                // another type, the pattern fails and the row is treated as an orphan.
                resolvedCatId = batchCatId;
            }

            if (resolvedCatId == null)
            {
                // GUARD 2: park/skip instead of corrupting the tree with a parent=0 row.
                _logger.LogWarning("[SYNC] Skipping SubCategoria {SyncId} - parent CategoriaId {CatId} (SyncId={CatSyncId}) not found for user {UserId}",
                    dto.SyncId, dto.CategoriaId, dto.CategoriaSyncId, usuarioId);
                // The discard list is filled only when the Items entry holds a
                // List<DiscardedEntity>. SyncId was defaulted above, so the null check here never
                // blocks.
                if (HttpContext.Items["SyncDiscarded"] is List<DiscardedEntity> discarded && dto.SyncId != null)
                    discarded.Add(new DiscardedEntity { EntityType = "SubCategoria", SyncId = dto.SyncId.Value.ToString(), Reason = "ORPHAN_PARENT" });
                return;
            }

            short realCatId = resolvedCatId.Value;

            // A SyncId generated a few lines up cannot match any stored row, so such payloads
            // always fall through to the composite-key lookup or to an insert.
            var existing = await _context.Subcategoria
                .FirstOrDefaultAsync(s => s.SyncId == dto.SyncId && s.UsuarioId == usuarioId);

            // Adopt orphan row: when the client's syncId misses, fall back to the stable
            // composite business key (user + category + subcategory id) and re-link it.
            if (existing == null && dto.SubCategoriaId > 0)
            {
                // The business-key fallback uses the resolved server category, not the client's
                // id. It also runs for DELETE, so a delete can reach a row whose SyncId differs.
                existing = await _context.Subcategoria.FirstOrDefaultAsync(s =>
                    s.UsuarioId == usuarioId &&
                    s.CategoriaId == realCatId &&
                    s.SubcategoriaId == (short)dto.SubCategoriaId);
                
                if (existing != null)
                {
                    // Overwriting the stored SyncId means later pushes carrying this SyncId hit
                    // the first lookup directly.
                    existing.SyncId = dto.SyncId;
                }
            }

            // GUARD 3: semantic duplicate prevention. If a NEW subcategory (not existing by SyncId)
            // is being created with a name that already exists under the same CategoriaId,
            // we ignore the creation.
            if (existing == null && change.Action != "DELETE")
            {
                // The name match is exact and skips soft-deleted rows, so a deleted subcategory
                // with the same name does not block a new one. The guard is skipped for DELETE, so
                // a delete of an unknown row reaches the no-op branch below.
                var duplicateByName = await _context.Subcategoria.FirstOrDefaultAsync(s =>
                    s.UsuarioId == usuarioId &&
                    s.CategoriaId == realCatId &&
                    s.SubcategoriaDes == dto.SubCategoriaDes &&
                    !s.IsDeleted);
                
                if (duplicateByName != null)
                {
                    _logger.LogWarning($"[SYNC] Ignoring SubCategoria creation for '{dto.SubCategoriaDes}' in Cat {realCatId} - name already exists (SyncId mismatch: {dto.SyncId} vs {duplicateByName.SyncId})");
                    // The audit detail is a hand-built JSON string. Only the description is passed
                    // through JsonEncodedString; the other values are numbers or Guids.
                    if (_audit.IsEnabled)
                        await _audit.LogAnomalyAsync("SYNC", "SUBCATEGORIA_DUPLICATE_NAME_GUARD",
                            $"{{\"subCategoriaDes\":\"{JsonEncodedString(dto.SubCategoriaDes)}\",\"categoriaId\":{realCatId},\"incomingSyncId\":\"{dto.SyncId}\",\"existingSyncId\":\"{duplicateByName.SyncId}\"}}",
                            usuarioId, "SubCategoria", dto.SubCategoriaId);
                    
                    // An existing row without a SyncId takes the incoming one
                    if (duplicateByName.SyncId == null || duplicateByName.SyncId == Guid.Empty)
                    {
                        // Only an empty SyncId on the matched row is replaced. A row that already
                        // has a SyncId keeps it, and the incoming change is dropped.
                        duplicateByName.SyncId = dto.SyncId;
                        _logger.LogInformation($"[SYNC] adopted SyncId {dto.SyncId} for existing subcategory '{dto.SubCategoriaDes}'");
                    }
                    // Returning here leaves the matched row's icon and PluggyCategoryId untouched,
                    // even if the payload differs.
                    return;
                }
            }

            if (change.Action == "DELETE")
            {
                // Soft-delete: set IsDeleted but KEEP the row.
                if (existing != null)
                {
                    // Soft delete keeps the row, so its (user, category, id) key stays occupied
                    // and the max-plus-one allocation below never reuses it. When no row was
                    // found, DELETE does nothing.
                    existing.IsDeleted = true;
                    existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
                return;
            }

            if (existing != null)
            {
                existing.SubcategoriaDes = dto.SubCategoriaDes;
                // The icon name is coalesced to empty and cut to its first 50 characters; a
                // 60-character value keeps characters 0 to 49.
                existing.SubcategoriaIcoGxi = (dto.SubCategoriaIcoGxi ?? "").Length > 50 ? (dto.SubCategoriaIcoGxi ?? "").Substring(0, 50) : (dto.SubCategoriaIcoGxi ?? "");
                existing.PluggyCategoryId = dto.PluggyCategoryId;
                existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Any non-DELETE change revives a soft-deleted row, because IsDeleted is reset to
                // false whatever the payload says.
                existing.IsDeleted = false;
            }
            else
            {
                // New ids are numbered per user and category, and soft-deleted rows count. With
                // ids 1, 2 and 5 present, max is 5. With none present, the null max becomes 0 and
                // the first subcategory gets 1.
                var maxSubId = await _context.Subcategoria
                    .Where(s => s.UsuarioId == usuarioId && s.CategoriaId == realCatId)
                    .MaxAsync(s => (short?)s.SubcategoriaId) ?? (short)0;
                var candidateId = (short)(maxSubId + 1);

                // The probe re-queries the database and steps past ids already stored. After
                // max-plus-one it normally passes on the first check; for ids 1, 2 and 5 the
                // candidate is 6.
                while (await _context.Subcategoria.AnyAsync(s =>
                    s.UsuarioId == usuarioId && s.CategoriaId == realCatId && s.SubcategoriaId == candidateId))
                {
                    candidateId++;
                }

                // The payload carries no binary icon, so SubcategoriaIco is set to an empty array.
                var newSub = new SubCategoria
                {
                    SubcategoriaId = candidateId,
                    CategoriaId = realCatId,
                    UsuarioId = usuarioId,
                    SubcategoriaDes = dto.SubCategoriaDes,
                    SubcategoriaIcoGxi = (dto.SubCategoriaIcoGxi ?? "").Length > 50 ? (dto.SubCategoriaIcoGxi ?? "").Substring(0, 50) : (dto.SubCategoriaIcoGxi ?? ""),
                    SubcategoriaIco = new byte[] { },
                    SyncId = dto.SyncId,
                    PluggyCategoryId = dto.PluggyCategoryId,
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    IsDeleted = false
                };
                // Add only stages the insert; nothing is written to the database in this method.
                _context.Subcategoria.Add(newSub);
            }
        }

        /// <summary>
        /// Unlike subcategories, DELETE removes plan-category rows physically. On update and insert
        /// the payload's IsDeleted flag is copied as sent.
        /// </summary>
        private async Task ProcessPlanejamentoCategoriaChange(EntityChange change, short usuarioId)
        {
            var dto = JsonSerializer.Deserialize<PlanejamentoCategoriaSyncDTO>(change.Payload, _jsonOptions);
            if (dto == null) return;

            if (dto.SyncId == null || dto.SyncId == Guid.Empty)
                dto.SyncId = Guid.NewGuid();

            // ResolvePlanejamentoId returns a non-nullable short, so the plan id always has a
            // value. Whether that plan exists is checked only on the insert path.
            short realPlanId = await ResolvePlanejamentoId(dto.PlanejamentoId, dto.PlanejamentoSyncId, usuarioId);
            // Resolve CategoriaId by SyncId (cross-device safe)
            short? resolvedCatId = await ResolveCategoriaId(dto.CategoriaId, dto.CategoriaSyncId, usuarioId);
            // When the category does not resolve, the client's raw id is still used for the
            // lookups, so an existing row can be updated or deleted. Only inserts are refused for
            // an unresolved category.
            short realCatId = resolvedCatId ?? (short)dto.CategoriaId;

            var existing = await _context.PlanejamentoCategoria
                .FirstOrDefaultAsync(p => p.SyncId == dto.SyncId && p.UsuarioId == usuarioId);

            // The fallback is gated on the client's PlanejamentoId being positive but matches on
            // the resolved plan and category ids, then adopts the incoming SyncId.
            if (existing == null && dto.PlanejamentoId > 0)
            {
                existing = await _context.PlanejamentoCategoria
                    .FirstOrDefaultAsync(p =>
                        p.UsuarioId == usuarioId &&
                        p.PlanejamentoId == realPlanId &&
                        p.CategoriaId == realCatId);
                if (existing != null)
                {
                    existing.SyncId = dto.SyncId;
                }
            }

            if (change.Action == "DELETE")
            {
                // This is a hard delete; an unmatched DELETE is ignored.
                if (existing != null) _context.PlanejamentoCategoria.Remove(existing);
                return;
            }

            if (existing != null)
            {
                existing.PlanejamentoCategoriaValor = dto.PcValorPlanejado;
                // The percentage keeps its stored value when the payload sends null, while the
                // amount and the percent flag are always overwritten.
                existing.PlanejamentoCategoriaPercentua = dto.PlanejamentoCategoriaPercentua ?? existing.PlanejamentoCategoriaPercentua;
                existing.IsPlanejamentoCategoriaPercent = dto.IsPlanejamentoCategoriaPercent;
                existing.IsDeleted = dto.IsDeleted;
                existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            else
            {
                // Inserts need both a resolved category and an existing parent plan for this user;
                // either miss returns without staging anything.
                if (resolvedCatId == null)
                {
                    _logger.LogError("[SYNC] Skipping PlanejamentoCategoria INSERT — CategoriaId={CatId} (syncId={CatSyncId}) nao existe para user {UserId}",
                        dto.CategoriaId, dto.CategoriaSyncId, usuarioId);
                    if (_audit.IsEnabled)
                        await _audit.LogAnomalyAsync("SYNC", "PC_SKIP_INVALID_CATEGORIA",
                            $"{{\"dtoCategoriaId\":{dto.CategoriaId},\"catSyncId\":\"{dto.CategoriaSyncId}\",\"planejamentoId\":{realPlanId}}}",
                            usuarioId, "PlanejamentoCategoria");
                    return;
                }
                // The plan check is scoped to the user, so a plan id belonging to another user
                // counts as missing.
                var parentPlanExists = await _context.Planejamentos.AnyAsync(p => p.UsuarioId == usuarioId && p.PlanejamentoId == realPlanId);
                if (!parentPlanExists)
                {
                    _logger.LogError($"[SYNC] Skipping PlanejamentoCategoria INSERT — parent Planejamento {realPlanId} does not exist for user {usuarioId}. SyncId={dto.SyncId}");
                    return;
                }
                var newPc = new PlanejamentoCategoria
                {
                    UsuarioId = usuarioId,
                    PlanejamentoId = realPlanId,
                    CategoriaId = realCatId,
                    PlanejamentoCategoriaValor = dto.PcValorPlanejado,
                    PlanejamentoCategoriaPercentua = dto.PlanejamentoCategoriaPercentua,
                    IsPlanejamentoCategoriaPercent = dto.IsPlanejamentoCategoriaPercent,
                    IsDeleted = dto.IsDeleted,
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    SyncId = dto.SyncId
                };
                _context.PlanejamentoCategoria.Add(newPc);
            }
        }

        /// <summary>
        /// Resolves plan, category and then subcategory within that category. On insert it creates
        /// the parent plan-category when it is absent; as with plan-category rows, DELETE removes
        /// the row physically.
        /// </summary>
        private async Task ProcessPlanejamentoSubCategoriaChange(EntityChange change, short usuarioId)
        {
            var dto = JsonSerializer.Deserialize<PlanejamentoSubCategoriaSyncDTO>(change.Payload, _jsonOptions);
            if (dto == null) return;

            if (dto.SyncId == null || dto.SyncId == Guid.Empty)
                dto.SyncId = Guid.NewGuid();

            short realPlanId = await ResolvePlanejamentoId(dto.PlanejamentoId, dto.PlanejamentoSyncId, usuarioId);
            // Resolve category & sub-category tuple by SyncId (cross-device safe)
            short? resolvedCatId = await ResolveCategoriaId(dto.CategoriaId, dto.CategoriaSyncId, usuarioId);
            short realCatId = resolvedCatId ?? (short)dto.CategoriaId;
            
            // Subcategory resolution is scoped by realCatId, which may be the client's raw
            // category id when category resolution failed.
            short? resolvedSubId = await ResolveSubCategoriaId(dto.SubcategoriaId, dto.SubCategoriaSyncId, usuarioId, realCatId);
            // The raw subcategory id is used only for the composite-key lookup; inserts require
            // the resolved value.
            short lookupSubId = resolvedSubId ?? (short)dto.SubcategoriaId;

            var existing = await _context.PlanejamentoSubCategoria
                .FirstOrDefaultAsync(p => p.SyncId == dto.SyncId && p.UsuarioId == usuarioId);

            if (existing == null && dto.PlanejamentoId > 0)
            {
                existing = await _context.PlanejamentoSubCategoria
                    .FirstOrDefaultAsync(p =>
                        p.UsuarioId == usuarioId &&
                        p.PlanejamentoId == realPlanId &&
                        p.CategoriaId == realCatId &&
                        p.SubcategoriaId == lookupSubId);
                if (existing != null)
                {
                    existing.SyncId = dto.SyncId;
                }
            }

            if (change.Action == "DELETE")
            {
                // This is a hard delete of the plan-subcategory row only; the parent plan-category
                // is left in place.
                if (existing != null) _context.PlanejamentoSubCategoria.Remove(existing);
                return;
            }

            if (existing != null)
            {
                // The goal, notification and spent values and IsDeleted are all overwritten from
                // the payload, with no null fallback.
                existing.PlanejamentoSubCategoriaMetaGa = dto.PscValorPlanejado;
                existing.PlanejamentoSubCategoriaNotifi = dto.PlanejamentoSubCategoriaNotifi;
                existing.PlanejamentoSubCategoriaGastoV = dto.PlanejamentoSubCategoriaGastoV;
                existing.IsDeleted = dto.IsDeleted;
                existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            else
            {
                if (resolvedCatId == null)
                {
                    _logger.LogError("[SYNC] Skipping PlanejamentoSubCategoria INSERT — CategoriaId={CatId} (syncId={CatSyncId}) nao existe para user {UserId}",
                        dto.CategoriaId, dto.CategoriaSyncId, usuarioId);
                    if (_audit.IsEnabled)
                        await _audit.LogAnomalyAsync("SYNC", "PSC_SKIP_INVALID_CATEGORIA",
                            $"{{\"dtoCategoriaId\":{dto.CategoriaId},\"catSyncId\":\"{dto.CategoriaSyncId}\",\"planejamentoId\":{realPlanId}}}",
                            usuarioId, "PlanejamentoSubCategoria");
                    return;
                }
                // Both category and subcategory must resolve before an insert. Each failure is
                // logged and, when auditing is on, recorded as its own anomaly code.
                if (resolvedSubId == null)
                {
                    _logger.LogError("[SYNC] Skipping PlanejamentoSubCategoria INSERT — SubcategoriaId={SubId} (syncId={SubSyncId}) nao existe para user {UserId}/cat {CatId}",
                        dto.SubcategoriaId, dto.SubCategoriaSyncId, usuarioId, realCatId);
                    if (_audit.IsEnabled)
                        await _audit.LogAnomalyAsync("SYNC", "PSC_SKIP_INVALID_SUBCATEGORIA",
                            $"{{\"dtoSubCategoriaId\":{dto.SubcategoriaId},\"subSyncId\":\"{dto.SubCategoriaSyncId}\",\"categoriaId\":{realCatId},\"planejamentoId\":{realPlanId}}}",
                            usuarioId, "PlanejamentoSubCategoria");
                    return;
                }
                // The parent lookup does not filter on IsDeleted, so a soft-deleted plan-category
                // counts as present and no new parent is created.
                var existingPc = await _context.PlanejamentoCategoria
                    .FirstOrDefaultAsync(pc => pc.UsuarioId == usuarioId && pc.PlanejamentoId == realPlanId && pc.CategoriaId == realCatId);

                if (existingPc == null)
                {
                    _logger.LogWarning($"[SYNC] PlanejamentoCategoria missing for Plan={realPlanId}, Cat={realCatId}. Auto-creating parent.");

                    var parentPlanExists = await _context.Planejamentos.AnyAsync(p => p.UsuarioId == usuarioId && p.PlanejamentoId == realPlanId);
                    if (!parentPlanExists)
                    {
                        _logger.LogError($"[SYNC] Skipping PlanejamentoSubCategoria — parent Planejamento {realPlanId} does not exist for user {usuarioId}");
                        return;
                    }

                    // The auto-created parent gets zero amount and percent, a non-percent flag and
                    // a fresh SyncId. The client never sent this SyncId, so it learns of it only
                    // from a later pull.
                    existingPc = new PlanejamentoCategoria
                    {
                        UsuarioId = usuarioId,
                        PlanejamentoId = realPlanId,
                        CategoriaId = realCatId,
                        PlanejamentoCategoriaValor = 0m,
                        PlanejamentoCategoriaPercentua = 0,
                        IsPlanejamentoCategoriaPercent = false,
                        IsDeleted = false,
                        UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        SyncId = Guid.NewGuid()
                    };
                    _context.PlanejamentoCategoria.Add(existingPc);
                    // SaveChangesAsync flushes every change tracked on the context so far,
                    // including earlier handlers' staged work, not only this parent row.
                    await _context.SaveChangesAsync();
                    _logger.LogInformation($"[SYNC] Auto-created PlanejamentoCategoria for Plan={realPlanId}, Cat={realCatId}");
                }

                // resolvedSubId is non-null here because of the guard above.
                var newPsc = new PlanejamentoSubCategoria
                {
                    UsuarioId = usuarioId,
                    PlanejamentoId = realPlanId,
                    CategoriaId = realCatId,
                    SubcategoriaId = resolvedSubId.Value,
                    PlanejamentoSubCategoriaMetaGa = dto.PscValorPlanejado,
                    PlanejamentoSubCategoriaNotifi = dto.PlanejamentoSubCategoriaNotifi,
                    PlanejamentoSubCategoriaGastoV = dto.PlanejamentoSubCategoriaGastoV,
                    IsDeleted = dto.IsDeleted,
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    SyncId = dto.SyncId
                };
                _context.PlanejamentoSubCategoria.Add(newPsc);
            }
        }

        /// <summary>
        /// Returns every category of the user whose UpdatedAt is strictly after lastSync,
        /// soft-deleted ones included, so deletions reach the client. With lastSync 1000, a row
        /// stamped 1000 is excluded and one stamped 1001 is returned. CategoriaStatus is sent as
        /// the inverse of IsDeleted.
        /// </summary>
        private async Task<List<CategoriaSyncDTO>> GetCategoriasChanges(short usuarioId, long lastSync)
        {
            return await _context.Categoria
                .Where(c => c.UsuarioId == usuarioId && c.UpdatedAt > lastSync)
                .Select(c => new CategoriaSyncDTO
                {
                    CategoriaId = c.CategoriaId, UsuarioId = c.UsuarioId,
                    CategoriaDes = c.CategoriaDes, CategoriaTipo = c.CategoriaTipo,
                    CategoriaIcoGxi = c.CategoriaIcoGxi, IconId = c.IconId,
                    CategoriaStatus = !c.IsDeleted,
                    PluggyCategoryId = c.PluggyCategoryId,
                    UpdatedAt = c.UpdatedAt, IsDeleted = c.IsDeleted, SyncId = c.SyncId
                }).ToListAsync();
        }
    }
}
