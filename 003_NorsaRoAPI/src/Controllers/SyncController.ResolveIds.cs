/*
 * Maps client-side identifiers in sync payloads to this user's server keys, and applies one
 * account (Conta) change from a sync batch. Each Resolve method tries the stable SyncId first,
 * then checks a numeric id from the DTO against stored rows, and otherwise returns null, the raw
 * id or a fallback. Misses are logged, and an audit anomaly is recorded when auditing is enabled.
 * ProcessContaChange resolves the bank, finds the existing account, guards against name
 * duplicates, and then soft-deletes, updates, or inserts under a plan limit. Nothing here calls
 * SaveChanges, so inserts and edits stay tracked until the caller saves.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using System.Security.Claims;
using System.Text.Json;

namespace NorsaRo.API.Controllers
{
    public partial class SyncController : ControllerBase
    {
        /// <summary>
        /// Resolve the server-assigned PlanejamentoId from a client DTO.
        /// Prefers SyncId lookup; falls back to dtoId.
        /// </summary>
        private async Task<short> ResolvePlanejamentoId(int dtoId, Guid? syncId, short usuarioId)
        {
            // Both null and Guid.Empty skip the SyncId lookup, so an unset Guid never matches a
            // row stored with an empty SyncId.
            if (syncId.HasValue && syncId != Guid.Empty)
            {
                // The query is scoped to usuarioId, so another user's SyncId never resolves. Only
                // the database is queried, not the change tracker's Local view.
                var planejamento = await _context.Planejamentos
                    .FirstOrDefaultAsync(x => x.SyncId == syncId.Value && x.UsuarioId == usuarioId);
                if (planejamento != null)
                    return planejamento.PlanejamentoId;
            }
            // The fallback casts without checking existence. In C#'s default unchecked context, a
            // value above 32767 wraps; for example, 40000 becomes -25536.
            return (short)dtoId;
        }

        /// <summary>
        /// Resolve the server-assigned ContaId from a client DTO.
        /// Prefers SyncId lookup.
        /// Also checks the EF ChangeTracker local view first, since accounts created
        /// earlier in the current batch are pending SaveChanges and invisible to DB queries.
        /// Falls back to dtoId, then to the user's most-recently-updated active account.
        /// </summary>
        private async Task<short> ResolveContaId(int dtoId, Guid? syncId, short usuarioId)
        {
            if (syncId.HasValue && syncId != Guid.Empty)
            {
                // Check ChangeTracker local objects first — handles accounts created earlier in the same batch
                var local = _context.Conta.Local
                    .FirstOrDefault(x => x.SyncId == syncId.Value && x.UsuarioId == usuarioId);
                // Local holds tracked entities, including Added ones not yet saved, and is
                // searched in memory. This is how a Conta inserted by ProcessContaChange earlier
                // in the batch resolves to its new ContaId.
                if (local != null)
                    return local.ContaId;

                // Fall back to DB for accounts committed in a prior batch
                var conta = await _context.Conta
                    .FirstOrDefaultAsync(x => x.SyncId == syncId.Value && x.UsuarioId == usuarioId);
                if (conta != null)
                    return conta.ContaId;
            }

            // A positive dtoId is accepted only if it belongs to this user. IsDeleted is not
            // checked here, so a soft-deleted account's id still resolves.
            if (dtoId > 0)
            {
                // Validate that the claimed ContaId actually exists for this user
                bool exists = await _context.Conta
                    .AnyAsync(x => x.UsuarioId == usuarioId && x.ContaId == (short)dtoId);
                if (exists) return (short)dtoId;
            }

            // Fallback: the user's most recently updated active account.
            var fallbackId = await _context.Conta
                .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted)
                .OrderByDescending(c => c.UpdatedAt)
                .ThenByDescending(c => c.ContaId)
                .Select(c => (short?)c.ContaId)
                .FirstOrDefaultAsync();
            // The fallback query projects to short? so that "no account" comes back as null rather
            // than 0. Ties on UpdatedAt are broken by the higher ContaId: with two accounts at
            // UpdatedAt 1000 with ids 3 and 5, id 5 is chosen.
            if (fallbackId.HasValue)
            {
                _logger.LogWarning("[SYNC RESOLVE] ContaId={DtoId} (SyncId={SyncId}) not found for user {UserId} → fallback to canonical ContaId={Fallback} (legacy client, post duplicate-guard)", dtoId, syncId, usuarioId, fallbackId.Value);
                // The audit detail is built as a JSON string by interpolation; doubled braces emit
                // literal braces, and a null syncId prints as an empty string.
                if (_audit.IsEnabled) await _audit.LogAnomalyAsync("SYNC", "RESOLVE_CONTA_FALLBACK", $"{{\"dtoContaId\":{dtoId},\"syncId\":\"{syncId}\",\"fallbackContaId\":{fallbackId.Value}}}", usuarioId, "Conta", dtoId);
                return fallbackId.Value;
            }

            _logger.LogWarning("[SYNC RESOLVE] ContaId={DtoId} not found for user {UserId}, SyncId={SyncId} — NO active accounts to fall back to", dtoId, usuarioId, syncId);
            if (_audit.IsEnabled) await _audit.LogAnomalyAsync("SYNC", "RESOLVE_CONTA_NO_FALLBACK", $"{{\"dtoContaId\":{dtoId},\"syncId\":\"{syncId}\"}}", usuarioId, "Conta", dtoId);
            // With no active account at all, the dtoId is returned unverified, including 0 or
            // negative values.
            return (short)dtoId;
        }

        /// <summary>
        /// Resolves the category in this order: SyncId in Local, then SyncId in the database, then
        /// the request's id map, then an existence check on dtoId. Unlike ResolveContaId, every
        /// miss ends in null, never the raw id.
        /// </summary>
        private async Task<short?> ResolveCategoriaId(int? dtoId, Guid? syncId, short usuarioId)
        {
            if (syncId.HasValue && syncId != Guid.Empty)
            {
                // Check ChangeTracker local objects first
                var local = _context.Categoria.Local
                    .FirstOrDefault(x => x.SyncId == syncId.Value && x.UsuarioId == usuarioId);
                // Categories added earlier in the same batch are only visible here, because the
                // database query below cannot see unsaved rows.
                if (local != null)
                    return local.CategoriaId;

                var categoria = await _context.Categoria
                    .FirstOrDefaultAsync(x => x.SyncId == syncId.Value && x.UsuarioId == usuarioId);
                if (categoria != null) return categoria.CategoriaId;
            }

            // A null, zero or negative dtoId skips the numeric path and returns null without
            // logging or auditing.
            if (dtoId.HasValue && dtoId.Value > 0)
            {
                // Safety net: id mapping stored on the current request
                var catMap = HttpContext?.Items["SyncCatIdMap"] as Dictionary<int, short>;
                // The map translates client category ids to server ids. Because it is consulted
                // first, a mapped value wins even when dtoId also names an existing server
                // category. A missing map, or one of a different type, yields null through the as
                // cast.
                if (catMap != null && catMap.TryGetValue(dtoId.Value, out var syncedId))
                {
                    return syncedId;
                }

                // Unlike the Conta check, soft-deleted categories are excluded here, so a deleted
                // category's id resolves to null.
                bool exists = await _context.Categoria.AnyAsync(x => x.UsuarioId == usuarioId && x.CategoriaId == (short)dtoId.Value && !x.IsDeleted);
                if (exists) return (short)dtoId.Value;

                // FK violation risk: Client is passing a CatId that doesn't exist on Server and wasn't mapped
                _logger.LogWarning("[SYNC RESOLVE] CategoriaId={DtoId} not found for user {UserId}, SyncId={SyncId} — setting to null to avoid FK violation", dtoId, usuarioId, syncId);
                // This anomaly is recorded only for a positive dtoId that was neither mapped nor
                // found.
                if (_audit.IsEnabled) await _audit.LogAnomalyAsync("SYNC", "RESOLVE_CATEGORIA_NOT_FOUND", $"{{\"dtoCategoriaId\":{dtoId},\"syncId\":\"{syncId}\"}}", usuarioId, "Categoria", dtoId);
            }

            // Null means no category. Callers receive it both when none was given and when the
            // given one could not be resolved.
            return null;
        }

        /// <summary>
        /// This method has no Local check, so a subcategory added earlier in the same unsaved batch
        /// is found only through the database. The numeric path needs a resolved categoriaId; when
        /// that is null, the result is null with no log.
        /// </summary>
        private async Task<short?> ResolveSubCategoriaId(int? dtoId, Guid? syncId, short usuarioId, short? categoriaId)
        {
            if (syncId.HasValue && syncId != Guid.Empty)
            {
                // The SyncId match does not compare CategoriaId, so a subcategory found this way
                // may belong to a category other than categoriaId.
                var sub = await _context.Subcategoria.FirstOrDefaultAsync(x => x.SyncId == syncId.Value && x.UsuarioId == usuarioId);
                if (sub != null) return sub.SubcategoriaId;
            }

            if (dtoId.HasValue && dtoId.Value > 0 && categoriaId.HasValue)
            {
                // The numeric match must agree on user, parent category and id, and must not be
                // soft-deleted.
                bool exists = await _context.Subcategoria.AnyAsync(x => x.UsuarioId == usuarioId && x.CategoriaId == categoriaId.Value && x.SubcategoriaId == (short)dtoId.Value && !x.IsDeleted);
                if (exists) return (short)dtoId.Value;
                
                _logger.LogWarning("[SYNC RESOLVE] SubCategoriaId={DtoId} not found for user {UserId}/cat {CatId}, SyncId={SyncId} — setting to null", dtoId, usuarioId, categoriaId, syncId);
                if (_audit.IsEnabled) await _audit.LogAnomalyAsync("SYNC", "RESOLVE_SUBCATEGORIA_NOT_FOUND", $"{{\"dtoSubCategoriaId\":{dtoId},\"categoriaId\":{categoriaId},\"syncId\":\"{syncId}\"}}", usuarioId, "SubCategoria", dtoId);
            }

            return null;
        }

        /// <summary>
        /// Banks are looked up without a user filter, and SyncId here is a string rather than a
        /// Guid. A miss is only logged, with no audit entry.
        /// </summary>
        private async Task<short?> ResolveBancoId(int? legacyId, string? syncId)
        {
            if (!string.IsNullOrEmpty(syncId))
            {
                var banco = await _context.Bancos.FirstOrDefaultAsync(x => x.SyncId == syncId);
                if (banco != null) return banco.BancoId;
            }
            
            // A null or non-positive legacyId skips straight to null without logging.
            if (legacyId.HasValue && legacyId.Value > 0)
            {
                var bancoId = (short)legacyId.Value;
                bool exists = await _context.Bancos.AnyAsync(b => b.BancoId == bancoId);
                if (exists) return bancoId;
                
                _logger.LogWarning("[SYNC RESOLVE] BancoId={Id} (SyncId={SyncId}) not found — returning null to avoid FK violation", legacyId, syncId);
            }
            
            return null;
        }

        private async Task ProcessContaChange(EntityChange change, short usuarioId)
        {
            // Malformed JSON makes Deserialize throw. A payload that is the JSON literal null
            // yields null, and the change is ignored.
            var dto = JsonSerializer.Deserialize<ContaSyncDTO>(change.Payload, _jsonOptions);
            if (dto == null) return;

            // Guard: assign a SyncId to legacy records that pre-date SyncId adoption.
            if (!dto.SyncId.HasValue || dto.SyncId == Guid.Empty)
                dto.SyncId = Guid.NewGuid();

            // The bank is resolved once, before the account lookup. The update path uses it only
            // when found, and the insert path refuses to proceed without it.
            var resolvedBancoId = await ResolveBancoId(dto.BancoId, dto.BancoSyncId);

            // After the guard above, dto.SyncId is always a non-empty value. For a legacy record
            // given a fresh Guid, this lookup cannot match, so the ContaId fallback below is what
            // finds it.
            var existing = await _context.Conta
                .FirstOrDefaultAsync(c => c.SyncId == dto.SyncId && c.UsuarioId == usuarioId);

            // Fallback: match by ContaId when SyncId lookup fails
            if (existing == null && dto.ContaId > 0)
            {
                // Setting SyncId on the tracked entity stores the new Guid on the existing row
                // when the caller saves.
                existing = await _context.Conta
                    .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == dto.ContaId);
                if (existing != null)
                {
                    // Assign SyncId now so future syncs find it via primary path
                    existing.SyncId = dto.SyncId!.Value;
                }
            }

            // Guard: don't insert a new account that duplicates an existing server-side account
            // by (name, type); the existing record is kept as the canonical one.
            if (existing == null && change.Action != "DELETE")
            {
                // The name and type comparison is translated to SQL, so case and accent
                // sensitivity follow the database collation. Soft-deleted accounts are ignored, so
                // a deleted duplicate does not block a re-insert.
                var duplicateByName = await _context.Conta.FirstOrDefaultAsync(c =>
                    c.UsuarioId == usuarioId &&
                    c.ContaDes == dto.ContaNome &&
                    c.ContaTipo == dto.ContaTipo &&
                    !c.IsDeleted);

                // On a duplicate, the incoming record is dropped entirely. Its SyncId, fields and
                // bank are not applied; only the canonical row's UpdatedAt changes.
                if (duplicateByName != null)
                {
                    _logger.LogWarning(
                        "[SYNC] Conta '{Name}' ({Type}) já existe para user {User} — preservando SyncId canônico (incoming={Incoming} canonical={Canonical}, clientId={ClientId} → serverId={ServerId})",
                        dto.ContaNome, dto.ContaTipo, usuarioId, dto.SyncId, duplicateByName.SyncId, dto.ContaId, duplicateByName.ContaId);

                    if (_audit.IsEnabled)
                    {
                        await _audit.LogAnomalyAsync(
                            "SYNC",
                            "CONTA_DUPLICATE_NAME_GUARD",
                            $"{{\"contaNome\":\"{JsonEncodedString(dto.ContaNome)}\",\"contaTipo\":\"{JsonEncodedString(dto.ContaTipo)}\",\"incomingSyncId\":\"{dto.SyncId}\",\"existingSyncId\":\"{duplicateByName.SyncId}\",\"clientId\":{dto.ContaId},\"serverId\":{duplicateByName.ContaId}}}",
                            usuarioId, "Conta", dto.ContaId);
                    }

                    // Bump UpdatedAt so the next pull cycle delivers the canonical
                    // record down to the client.
                    duplicateByName.UpdatedAt = Math.Max(dto.UpdatedAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) + 1;
                    // The bump above makes the canonical row newer than both the client's copy and
                    // server time. For example, with dto.UpdatedAt 5000 and current time 4000, the
                    // row gets 5001.
                    return;
                }
            }

            // A DELETE for an account that cannot be found is a silent no-op. The duplicate guard
            // was skipped for deletes, so it never redirects one.
            if (change.Action == "DELETE")
            {
                if (existing != null)
                {
                    // This is a soft delete: the row remains but is excluded by the !IsDeleted
                    // filters used for fallbacks, duplicates and plan counts.
                    existing.IsDeleted = true;
                    existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
                return;
            }
            
            // The update copies each payload field as given, so a null in the payload clears the
            // stored value. The exceptions are the target balance, which needs both a value and a
            // date, and BancoId, which needs a resolved bank.
            if (existing != null)
            {
                existing.ContaDes = dto.ContaNome;
                existing.ContaTipo = dto.ContaTipo;
                existing.ContaSaldoInicial = dto.ContaSaldoInicial;
                // Saldo-alvo só é sobrescrito quando o payload traz valor e data;
                // payload sem data preserva o estado existente.
                if (dto.ContaSaldoAlvo.HasValue && dto.ContaSaldoAlvoData.HasValue)
                {
                    existing.ContaSaldoAlvo = dto.ContaSaldoAlvo;
                    existing.ContaSaldoAlvoData = dto.ContaSaldoAlvoData;
                    existing.ContaSaldoAlvoOrigem = dto.ContaSaldoAlvoOrigem ?? "MANUAL";
                }
                // An unresolved bank leaves the current BancoId untouched instead of failing the
                // update.
                if (resolvedBancoId.HasValue)
                {
                    existing.BancoId = resolvedBancoId.Value;
                }
                existing.ContaAg = dto.ContaAgencia;
                existing.ContaNum = dto.ContaNumero;
                existing.ContaCartaoFinalnum = dto.ContaCartaoFinalnum;
                existing.ContaLimite = dto.ContaLimite;
                existing.ContaPluggyId = dto.ContaPluggyId;
                existing.ContaPluggyUltimaAtualizacao = dto.ContaPluggyUltimaAtualizacao;
                existing.ContaPluggySts = dto.ContaPluggySts;
                existing.ContaFaturaAtual = dto.ContaFaturaAtual;
                existing.ContaSaldoAtual = dto.ContaSaldoAtual;
                existing.ContaPluggyItemId = dto.ContaPluggyItemId;
                existing.ContaSenhadesbloqueioExtrato = dto.ContaSenhadesbloqueioExtrato;
                // Sanitiza o dia de vencimento da fatura.
                existing.ContaVencimentoFatura = NorsaRo.API.Services.FaturaRules.SanitizarDiaDaFatura(dto.ContaVencimentoFatura);
                // Mesma sanitização para o fechamento da fatura.
                existing.ContaFechamentofatura = NorsaRo.API.Services.FaturaRules.SanitizarDiaDaFatura(dto.ContaFechamentofatura);

                // Metadados de investimento.
                existing.InvestimentoIndexador = dto.InvestimentoIndexador;
                existing.InvestimentoTaxaPct   = dto.InvestimentoTaxaPct;
                existing.InvestimentoTaxaPre   = dto.InvestimentoTaxaPre;
                existing.InvestimentoProduto   = dto.InvestimentoProduto;
                existing.InvestimentoIsentoIR  = dto.InvestimentoIsentoIR;
                existing.InvestimentoLiquidez  = dto.InvestimentoLiquidez;
                existing.InvestimentoVencimento = dto.InvestimentoVencimento;
                existing.InvestimentoDataInicio = dto.InvestimentoDataInicio;
                // The timestamp comes from server time, not from dto.UpdatedAt.
                existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            else
            {
                // An insert without a resolvable bank is skipped entirely, so no row is created
                // for this SyncId.
                if (!resolvedBancoId.HasValue)
                {
                    _logger.LogWarning("[SYNC] Skipping Conta {SyncId} INSERT for user {UserId} — BancoId {BancoId} (SyncId={BancoSyncId}) not found", dto.SyncId, usuarioId, dto.BancoId, dto.BancoSyncId);
                    return;
                }

                // A edição local é isenta do limite de contas do plano.
                bool isLocal = HttpContext.RequestServices
                    .GetService<NorsaRo.API.Services.Desktop.IEditionService>()?.IsLocal ?? false;
                // When IEditionService is not registered, isLocal falls back to false and the plan
                // limit applies.
                if (!isLocal)
                {
                    // Limite do plano: conta comum e cartão de crédito (tipo 'R') são
                    // contados separadamente.
                    bool ehCartaoSync = dto.ContaTipo == "R";
                    var ent = await _entitlements.GetAsync(usuarioId);
                    // A ceiling of int.MaxValue means unlimited, and the counting queries are
                    // skipped.
                    int teto = ehCartaoSync ? ent.CartoesMax : ent.ContasMax;
                    if (teto != int.MaxValue)
                    {
                        int ativasBanco = await _context.Conta.CountAsync(c => c.UsuarioId == usuarioId && !c.IsDeleted && (ehCartaoSync ? c.ContaTipo == "R" : c.ContaTipo != "R"));
                        // Pending Added entries are counted alongside saved rows, so several
                        // inserts in one batch count against each other.
                        int ativasPendentes = _context.ChangeTracker.Entries<Conta>().Count(e =>
                            e.State == EntityState.Added && e.Entity.UsuarioId == usuarioId && (ehCartaoSync ? e.Entity.ContaTipo == "R" : e.Entity.ContaTipo != "R"));
                        // For example, with teto 2, one saved card and one card already added in
                        // this batch, the total is 2 and a third card is blocked.
                        if (ativasBanco + ativasPendentes >= teto)
                        {
                            _logger.LogWarning("[SYNC] Conta {SyncId} INSERT bloqueada pelo limite do plano — user {UserId}, plano {Plano}, tipo {Tipo}, teto {Teto}, ativas {Ativas}",
                                dto.SyncId, usuarioId, ent.PlanoNome, dto.ContaTipo, teto, ativasBanco + ativasPendentes);

                            if (_audit.IsEnabled)
                            {
                                await _audit.LogAnomalyAsync(
                                    "SYNC",
                                    "CONTA_PLAN_LIMIT_BLOCKED",
                                    $"{{\"syncId\":\"{dto.SyncId}\",\"contaTipo\":\"{JsonEncodedString(dto.ContaTipo)}\",\"plano\":\"{JsonEncodedString(ent.PlanoNome)}\",\"teto\":{teto},\"ativas\":{ativasBanco + ativasPendentes},\"isTrial\":{ent.IsTrial.ToString().ToLowerInvariant()}}}",
                                    usuarioId, "Conta", dto.ContaId);
                            }

                            // A blocked insert returns without error, so the caller sees the
                            // change as processed.
                            return;
                        }
                    }
                }

                short bancoId = resolvedBancoId.Value;

                // ContaId is numbered per user: the highest existing id plus one, starting at 1
                // when the user has none. For ids 1, 2 and 4, the new account gets 5.
                short maxId;
                maxId = await _context.Conta
                    .Where(c => c.UsuarioId == usuarioId)
                    .MaxAsync(c => (short?)c.ContaId) ?? (short)0;

                // Unlike the update path, the insert takes the target balance without requiring
                // its date, and sets its origin only when a target value is present.
                var novaConta = new Conta
                {
                    ContaId = (short)(maxId + 1),
                    UsuarioId = usuarioId,
                    ContaDes = dto.ContaNome,
                    ContaTipo = dto.ContaTipo,
                    BancoId = bancoId,
                    ContaSaldoInicial = dto.ContaSaldoInicial,
                    ContaSaldoAlvo = dto.ContaSaldoAlvo,
                    ContaSaldoAlvoData = dto.ContaSaldoAlvoData,
                    ContaSaldoAlvoOrigem = dto.ContaSaldoAlvo.HasValue
                        ? (dto.ContaSaldoAlvoOrigem ?? "MANUAL")
                        : null,
                    ContaAg = dto.ContaAgencia,
                    ContaNum = dto.ContaNumero,
                    ContaCartaoFinalnum = dto.ContaCartaoFinalnum,
                    ContaLimite = dto.ContaLimite,
                    ContaPluggyId = dto.ContaPluggyId,
                    ContaPluggyUltimaAtualizacao = dto.ContaPluggyUltimaAtualizacao,
                    ContaPluggySts = dto.ContaPluggySts,
                    ContaFaturaAtual = dto.ContaFaturaAtual,
                    ContaSaldoAtual = dto.ContaSaldoAtual,
                    ContaPluggyItemId = dto.ContaPluggyItemId,
                    ContaSenhadesbloqueioExtrato = dto.ContaSenhadesbloqueioExtrato,
                    // Mesma sanitização do bloco UPDATE acima.
                    ContaVencimentoFatura = NorsaRo.API.Services.FaturaRules.SanitizarDiaDaFatura(dto.ContaVencimentoFatura),
                    ContaFechamentofatura = NorsaRo.API.Services.FaturaRules.SanitizarDiaDaFatura(dto.ContaFechamentofatura),
                    // Metadados de investimento.
                    InvestimentoIndexador  = dto.InvestimentoIndexador,
                    InvestimentoTaxaPct    = dto.InvestimentoTaxaPct,
                    InvestimentoTaxaPre    = dto.InvestimentoTaxaPre,
                    InvestimentoProduto    = dto.InvestimentoProduto,
                    InvestimentoIsentoIR   = dto.InvestimentoIsentoIR,
                    InvestimentoLiquidez   = dto.InvestimentoLiquidez,
                    InvestimentoVencimento = dto.InvestimentoVencimento,
                    InvestimentoDataInicio = dto.InvestimentoDataInicio,
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    IsDeleted = false,
                    SyncId = dto.SyncId!.Value
                };

                // Add marks the entity as Added, which makes it visible to ResolveContaId's Local
                // lookup and to the plan-limit count for later changes in the same batch.
                _context.Conta.Add(novaConta);
            }
        }
    }
}
