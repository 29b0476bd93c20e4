/*
 * Applies the changes a client pushes during sync to the server's data context, one change at a
 * time, always scoped to the user id passed in by the caller. ProcessChange normalizes the action
 * and dispatches on the entity type to a per-entity handler; the handlers here cover the user
 * profile, categories, monthly credit-account records and plans. Each handler deserializes the
 * JSON payload, finds an existing row (by SyncId, natural key or numeric id), and then
 * soft-deletes, updates or adds a row on _context; none of them saves, so the edits stay pending
 * on the context. Category handlers record client-to-server id pairs in HttpContext.Items, and
 * anomalies go to the audit service only when it is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Helpers;
using NorsaRo.API.Services;


namespace NorsaRo.API.Controllers
{
    public partial class SyncController : ControllerBase
    {
        /// <summary>
        /// Normalizes the action before dispatch so handlers can compare it with the exact string
        /// "DELETE": "upsert" in any casing becomes "UPDATE", and anything else is uppercased. A
        /// null or empty action is left as it is, and every handler then treats it as a non-delete,
        /// which means an update or an insert.
        /// </summary>
        private async Task ProcessChange(EntityChange change, short usuarioId)
        {
            // Normaliza "UPSERT" → "UPDATE"
            if (!string.IsNullOrEmpty(change.Action) && change.Action.ToUpperInvariant() == "UPSERT")
                change.Action = "UPDATE";
            else if (!string.IsNullOrEmpty(change.Action))
                change.Action = change.Action.ToUpperInvariant();

            _logger.LogInformation($"[SYNC DEBUG] Processing change: Entity={change.EntityType}, Action={change.Action}, ID={change.EntityId}");

            // The match is exact and case-sensitive, so "categoria" falls to the default branch.
            // "Metas" and "Meta" both route to the same handler.
            switch (change.EntityType)
            {
                case "Conta":
                    await ProcessContaChange(change, usuarioId);
                    break;
                case "Categoria":
                    await ProcessCategoriaChange(change, usuarioId);
                    break;
                case "SubCategoria":
                    await ProcessSubCategoriaChange(change, usuarioId);
                    break;
                case "Movimentacao":
                    await ProcessMovimentacaoChange(change, usuarioId);
                    break;
                case "Planejamento":
                    await ProcessPlanejamentoChange(change, usuarioId);
                    break;
                case "PlanejamentoCategoria":
                    await ProcessPlanejamentoCategoriaChange(change, usuarioId);
                    break;
                case "PlanejamentoSubCategoria":
                    await ProcessPlanejamentoSubCategoriaChange(change, usuarioId);
                    break;
                case "Metas":
                case "Meta":
                    await ProcessMetaChange(change, usuarioId);
                    break;
                case "MetaDeposito":
                    await ProcessMetaDepositoChange(change, usuarioId);
                    break;
                case "CarneLeoMensal":
                    await ProcessCarneLeoMensalChange(change, usuarioId);
                    break;
                case "CarneLeoDeducaoVinculo":
                    await ProcessCarneLeoDeducaoVinculoChange(change, usuarioId);
                    break;
                case "CategorizacaoRegra":
                    await ProcessCategorizacaoRegraChange(change, usuarioId);
                    break;
                case "Usuario":
                    await ProcessUsuarioChange(change, usuarioId);
                    break;
                case "ContaCredito":
                    await ProcessContaCreditoChange(change, usuarioId);
                    break;
                default:
                    // An unknown type does not throw. The change is logged, audited when auditing
                    // is on, and then skipped, so the rest of the batch can continue.
                    _logger.LogWarning($"[SYNC] Unknown entity type: {change.EntityType}");
                    // Tipo desconhecido no push: log anomalia
                    if (_audit.IsEnabled)
                        await _audit.LogAnomalyAsync("SYNC", "PUSH_UNKNOWN_ENTITY",
                            $"{{\"entityType\":\"{JsonEncodedString(change.EntityType)}\",\"entityId\":\"{JsonEncodedString(change.EntityId)}\",\"action\":\"{JsonEncodedString(change.Action)}\"}}",
                            usuarioId);
                    break;
            }
        }

        /// <summary>
        /// The backslash is escaped first. Otherwise the backslashes added for quotes and newlines
        /// would be doubled again. Example: say "hi"\ becomes say \"hi\"\\. Only backslash, quote,
        /// LF and CR are escaped, and null or empty input gives "".
        /// </summary>
        private static string JsonEncodedString(string s) =>
            string.IsNullOrEmpty(s) ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");

        private async Task ProcessUsuarioChange(EntityChange change, short usuarioId)
        {
            // This handler has no catch around Deserialize, unlike the ContaCredito and
            // Planejamento handlers, so a malformed payload throws out to the caller.
            var dto = JsonSerializer.Deserialize<UsuarioSyncDTO>(change.Payload, _jsonOptions);
            if (dto == null) return;

            // IDOR guard: client cannot spoof a different UsuarioId in payload
            if (dto.UsuarioId != 0 && dto.UsuarioId != usuarioId)
            {
                _logger.LogWarning("[SYNC] Usuario push UsuarioId mismatch: payload={PayloadId} jwt={JwtId}", dto.UsuarioId, usuarioId);
                if (_audit.IsEnabled)
                    await _audit.LogAnomalyAsync("SYNC", "PUSH_USUARIO_IDOR",
                        $"{{\"payloadUserId\":{dto.UsuarioId},\"jwtUserId\":{usuarioId}}}", usuarioId,
                        entityType: "Usuario");
                return;
            }

            // The row is always looked up by the caller-supplied id, never by the payload's id. A
            // missing user ends the change silently.
            var user = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioId == usuarioId);
            if (user == null) return;

            // Only update allowed fields (name and celular).
            if (!string.IsNullOrWhiteSpace(dto.UsuarioNome)) user.UsuarioNome = dto.UsuarioNome;
            if (dto.UsuarioCelular != null) user.UsuarioCelular = dto.UsuarioCelular;

            // UpdatedAt advances even when neither field changed.
            user.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        private async Task ProcessCategoriaChange(EntityChange change, short usuarioId)
        {
            var dto = JsonSerializer.Deserialize<CategoriaSyncDTO>(change.Payload, _jsonOptions);
            if (dto == null) return;

            // The flag is captured before a SyncId is generated. The CategoriaId fallback below
            // therefore runs only for clients that sent no SyncId. A client SyncId that matches
            // nothing never falls back to the numeric id.
            bool syncIdVeioDoCliente = dto.SyncId.HasValue && dto.SyncId.Value != Guid.Empty;

            // Generate SyncId if not provided by client
            if (dto.SyncId == null || dto.SyncId == Guid.Empty)
            {
                dto.SyncId = Guid.NewGuid();
                _logger.LogWarning($"[SYNC] Categoria without SyncId, generated: {dto.SyncId}");
            }

            // Find existing by SyncId first
            var existing = await _context.Categoria
                .FirstOrDefaultAsync(c => c.SyncId == dto.SyncId && c.UsuarioId == usuarioId);

            // If not found by SyncId, try by CategoriaId as fallback (for older entries that sent no SyncId)
            if (existing == null && !syncIdVeioDoCliente && dto.CategoriaId > 0)
            {
                // The fallback matches on the per-user CategoriaId. The row it finds then receives
                // the SyncId that was just generated, replacing the one it had.
                existing = await _context.Categoria
                    .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.CategoriaId == dto.CategoriaId);

                if (existing != null)
                {
                    existing.SyncId = dto.SyncId!.Value;
                }
            }

            // Guard against duplicate categories on re-sync: a client may push a category that
            // already exists on the server (same name+tipo) under a different SyncId.
            //
            // Instead of creating a duplicate, ADOPT the existing server record: update its SyncId
            // to the client's and stop here. Subsequent pushes with the same SyncId are found
            // directly by SyncId. No duplicates, no orphans.
            if (existing == null && change.Action != "DELETE")
            {
                // Runs only for a non-delete that matched nothing. It compares CategoriaDes and
                // CategoriaTipo exactly and ignores soft-deleted rows, so a deleted category with
                // the same name does not block creation.
                var duplicateByName = await _context.Categoria.FirstOrDefaultAsync(c =>
                    c.UsuarioId == usuarioId &&
                    c.CategoriaDes == dto.CategoriaDes &&
                    c.CategoriaTipo == dto.CategoriaTipo &&
                    !c.IsDeleted);

                if (duplicateByName != null)
                {
                    _logger.LogWarning(
                        $"[SYNC] Ignoring Categoria creation for '{dto.CategoriaDes}' (tipo={dto.CategoriaTipo}) - " +
                        $"name+tipo already exists (SyncId mismatch: {dto.SyncId} vs {duplicateByName.SyncId})");

                    // The audit call passes the client's CategoriaId as the entity id, not the
                    // server's.
                    if (_audit.IsEnabled)
                        await _audit.LogAnomalyAsync("SYNC", "CATEGORIA_DUPLICATE_NAME_GUARD",
                            $"{{\"categoriaDes\":\"{JsonEncodedString(dto.CategoriaDes)}\",\"categoriaTipo\":\"{JsonEncodedString(dto.CategoriaTipo)}\",\"incomingSyncId\":\"{dto.SyncId}\",\"existingSyncId\":\"{duplicateByName.SyncId}\",\"clientId\":{dto.CategoriaId},\"serverId\":{duplicateByName.CategoriaId}}}",
                            usuarioId, "Categoria", dto.CategoriaId);

                    // Adoption: rewrite the server row's SyncId to the client's.
                    duplicateByName.SyncId = dto.SyncId!.Value;
                    // Adoption returns before the update branch, so the incoming icon, IconId and
                    // PluggyCategoryId are not applied to the adopted row on this push. Only the
                    // SyncId and the id mapping change.
                    TrackCategoriaMapping(dto.CategoriaId, duplicateByName.CategoriaId);
                    _logger.LogInformation($"[SYNC] adopted SyncId {dto.SyncId} for existing category '{dto.CategoriaDes}' (clientId={dto.CategoriaId} → serverId={duplicateByName.CategoriaId})");
                    return;
                }
            }

            // Deletion is soft: the row keeps its id and SyncId with IsDeleted set. A DELETE that
            // matches no row, including one whose SyncId was generated above, is ignored without a
            // log.
            if (change.Action == "DELETE")
            {
                if (existing != null)
                {
                    existing.IsDeleted = true;
                    existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
                return;
            }

            if (existing != null)
            {
                existing.CategoriaDes = dto.CategoriaDes;
                existing.CategoriaTipo = dto.CategoriaTipo;
                // A null icon becomes "". Longer values keep their first 50 characters, so a
                // 60-character string is cut to 50.
                existing.CategoriaIcoGxi = (dto.CategoriaIcoGxi ?? "").Length > 50 ? (dto.CategoriaIcoGxi ?? "").Substring(0, 50) : dto.CategoriaIcoGxi ?? "";
                existing.IconId = dto.IconId;  // Migração para ícones vetoriais
                existing.PluggyCategoryId = dto.PluggyCategoryId;  // Mapeamento Pluggy
                existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // An update clears IsDeleted, so pushing a change to a soft-deleted category
                // brings it back.
                existing.IsDeleted = false;
                // Track ID mapping
                TrackCategoriaMapping(dto.CategoriaId, existing.CategoriaId);
            }
            else
            {
                // The new id is one above the user's current maximum, counting soft-deleted rows.
                // A user with no categories gets 1, and a maximum of 7 gives 8. The +1 is computed
                // as an int and then cast back to short.
                short nextCatId = (short)((await _context.Categoria
                    .Where(c => c.UsuarioId == usuarioId)
                    .MaxAsync(c => (short?)c.CategoriaId) ?? 0) + 1);

                var newCat = new Categoria
                {
                    CategoriaId = nextCatId,
                    UsuarioId = usuarioId,
                    CategoriaDes = dto.CategoriaDes,
                    CategoriaTipo = dto.CategoriaTipo,
                    CategoriaIcoGxi = (dto.CategoriaIcoGxi ?? "").Length > 50 ? (dto.CategoriaIcoGxi ?? "").Substring(0, 50) : dto.CategoriaIcoGxi ?? "",
                    IconId = dto.IconId ?? 0,  // Migração para ícones vetoriais
                    CategoriaIco = new byte[0], // Legacy support
                    PluggyCategoryId = dto.PluggyCategoryId,  // Mapeamento Pluggy
                    SyncId = dto.SyncId!.Value,
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    IsDeleted = false
                };
                _context.Categoria.Add(newCat);
                // The mapping uses the id assigned just above, which can differ from the client's
                // local CategoriaId.
                TrackCategoriaMapping(dto.CategoriaId, newCat.CategoriaId);
                _logger.LogInformation($"[SYNC] Created Categoria {newCat.CategoriaId} with SyncId {dto.SyncId}");
            }
        }

        /// <summary>
        /// Tracks the mapping between client ID and server ID for categories
        /// </summary>
        private void TrackCategoriaMapping(int clientCategoriaId, short serverCategoriaId)
        {
            // Store in HttpContext for response
            if (clientCategoriaId > 0)
            {
                // The pair is stored only when Items holds a Dictionary<int, short> under this
                // key; otherwise it is dropped. Client ids of 0 or below are never recorded, and a
                // repeated client id keeps the last server id.
                if (HttpContext.Items["SyncCatIdMap"] is Dictionary<int, short> catMap)
                {
                    catMap[clientCategoriaId] = serverCategoriaId;
                }
            }
        }

        /// <summary>
        /// Compara Despfixa, Posicao e Valor recebidos com os valores salvos. Se houver diferencas,
        /// registra anomalia com o payload. Sem diferencas, em modo Verbose, registra o item.
        /// </summary>
        private async Task DetectMovimentacaoAnomalyAsync(MovimentacaoSyncDTO dto,
            bool savedDespfixa, string savedPosicao, decimal savedValor,
            EntityChange change, short usuarioId)
        {
            // With auditing off, no comparison is done at all.
            if (!_audit.IsEnabled)
                return;

            var diffs = new List<string>();
            // The booleans are lowercased so the fragment reads as JSON true/false rather than
            // .NET's True/False.
            if (dto.MovimentacaoDespfixa != savedDespfixa)
                diffs.Add($"\"Despfixa\":{{\"received\":{dto.MovimentacaoDespfixa.ToString().ToLower()},\"saved\":{savedDespfixa.ToString().ToLower()}}}");
            // A null Posicao on either side counts as "A", so null versus "A" is not a difference.
            // Any other mismatch, including case, is one.
            if (!string.Equals(dto.MovimentacaoPosicao ?? "A", savedPosicao ?? "A", StringComparison.Ordinal))
                diffs.Add($"\"Posicao\":{{\"received\":\"{dto.MovimentacaoPosicao}\",\"saved\":\"{savedPosicao}\"}}");
            // Decimals compare by value, so 10.0 and 10.00 are equal and produce no diff.
            if (dto.MovimentacaoValor != savedValor)
                diffs.Add($"\"Valor\":{{\"received\":{dto.MovimentacaoValor},\"saved\":{savedValor}}}");

            // A numeric EntityId is used as is; "123" gives 123. A non-numeric one, such as a GUID
            // string, falls back to the payload's MovimentacaoId.
            long? entityId = long.TryParse(change.EntityId, out var parsedEid)
                ? parsedEid : (long?)dto.MovimentacaoId;

            if (diffs.Count > 0)
            {
                // The raw payload is embedded unquoted as the "payload" value, next to the diffs
                // object built from the fragments above.
                await _audit.LogAnomalyAsync("SYNC", "PUSH_ITEM_ANOMALY",
                    $"{{\"diffs\":{{{string.Join(",", diffs)}}},\"payload\":{change.Payload}}}",
                    usuarioId, "Movimentacao", entityId, GetCorrelationId());
                return;
            }

            // Sem diferencas: so grava o item em modo Verbose.
            if (_audit.Level != AppAuditLevel.Verbose)
                return;

            var (vPlatform, vVersion) = ReadClientHeaders();
            await _audit.LogAsync(new AppAuditEntry
            {
                Source = "SYNC", Operation = "PUSH_ITEM", Status = "OK",
                UsuarioId = usuarioId, EntityType = "Movimentacao", EntityId = entityId,
                Action = change.Action, Platform = vPlatform, ClientVersion = vVersion,
                DetailJson = change.Payload, CorrelationId = GetCorrelationId()
            });
        }

        /// <summary>
        /// Correlation id derivado do TraceIdentifier; agrupa eventos do mesmo request.
        /// </summary>
        private Guid? GetCorrelationId()
        {
            // A null HttpContext or an empty trace identifier gives no correlation id.
            var traceId = HttpContext?.TraceIdentifier;
            if (string.IsNullOrEmpty(traceId)) return null;
            // MD5 yields 16 bytes, exactly what the Guid constructor needs. The same trace
            // identifier always maps to the same Guid, so all events of one request share it.
            var hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(traceId));
            return new Guid(hash);
        }

        private async Task ProcessContaCreditoChange(EntityChange change, short usuarioId)
        {
            ContaCreditoSyncDTO? dto;
            // Only JsonException is caught. A bad payload is logged and the change skipped, while
            // other exceptions still propagate.
            try
            {
                dto = JsonSerializer.Deserialize<ContaCreditoSyncDTO>(change.Payload, _jsonOptions);
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "[SYNC] Failed to deserialize ContaCreditoSyncDTO");
                return;
            }

            if (dto == null) return;

            // Generate SyncId if not provided by client
            if (dto.SyncId == null || dto.SyncId == Guid.Empty)
            {
                dto.SyncId = Guid.NewGuid();
            }

            // A result of 0 means the account could not be resolved from either the numeric id or
            // its SyncId. The credit record is then skipped with a warning.
            var realContaId = await ResolveContaId(dto.CccontaId, dto.ContaSyncId, usuarioId);
            if (realContaId == 0)
            {
                _logger.LogWarning("[SYNC] ContaCredito: Conta não resolvida (CccontaId={CcContaId}, ContaSyncId={ContaSyncId})", dto.CccontaId, dto.ContaSyncId);
                return;
            }

            // Find existing by natural key (usuario, conta, mes/ano)
            var existing = await _context.ContaCreditos
                .FirstOrDefaultAsync(c => c.CcusuarioId == usuarioId && c.CccontaId == realContaId && c.Ccmesano == dto.Ccmesano);

            // Fallback: find by SyncId
            if (existing == null && dto.SyncId.HasValue)
            {
                existing = await _context.ContaCreditos
                    .FirstOrDefaultAsync(c => c.SyncId == dto.SyncId.Value && c.CcusuarioId == usuarioId);
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // A DELETE is a soft delete of whatever the lookups found. It does nothing when no row
            // matched.
            if (change.Action == "DELETE")
            {
                if (existing != null)
                {
                    existing.IsDeleted = true;
                    existing.UpdatedAt = now;
                }
                return;
            }

            // A missing payment date becomes SqlDateTimeMin. A present one passes through
            // SqlSafeDate, and the next line flags any change that call made.
            var dataPagamento = dto.CcDataPagamento.HasValue
                ? SqlSafeDate(dto.CcDataPagamento.Value, SqlDateTimeMin)
                : SqlDateTimeMin;
            var dataCorrigida = dto.CcDataPagamento.HasValue && dataPagamento != dto.CcDataPagamento.Value;

            // Data corrigida no servidor: UpdatedAt avanca para o client receber a correcao no proximo pull
            var updatedAt = dataCorrigida
                ? Math.Max(dto.UpdatedAt, now) + 1
                : (dto.UpdatedAt > 0 ? dto.UpdatedAt : now);

            if (dataCorrigida)
            {
                _logger.LogWarning("[SYNC] ContaCredito CcDataPagamento corrigido server-side: client={ClientDate} → server={ServerDate} (user={Usuario}, syncId={SyncId})",
                    dto.CcDataPagamento, dataPagamento, usuarioId, dto.SyncId);
            }

            if (existing != null)
            {
                existing.Ccstatus = dto.Ccstatus;
                existing.Ccposicao = dto.Ccposicao ?? "A";
                existing.CcDataPagamento = dataPagamento;
                existing.CcValorPagamento = dto.CcValorPagamento;
                // A null payment account is stored as 0.
                existing.CccontaIdpagamento = dto.CccontaIdpagamento.GetValueOrDefault();
                existing.CcvalorFatCalculado = dto.CcvalorFatCalculado;
                // The row's SyncId is overwritten with the payload's, or with the one generated
                // above. A row found by natural key therefore takes on the incoming SyncId.
                existing.SyncId = dto.SyncId.Value;
                existing.UpdatedAt = updatedAt;
                // IsDeleted comes from the payload, so an UPDATE can also delete or restore the
                // record.
                existing.IsDeleted = dto.IsDeleted;
            }
            else
            {
                var newCredito = new ContaCredito
                {
                    CcusuarioId = usuarioId,
                    CccontaId = realContaId,
                    Ccmesano = dto.Ccmesano,
                    Ccstatus = dto.Ccstatus,
                    Ccposicao = dto.Ccposicao ?? "A",
                    CcDataPagamento = dataPagamento,
                    CcValorPagamento = dto.CcValorPagamento,
                    CccontaIdpagamento = dto.CccontaIdpagamento.GetValueOrDefault(),
                    CcvalorFatCalculado = dto.CcvalorFatCalculado,
                    SyncId = dto.SyncId.Value,
                    UpdatedAt = updatedAt,
                    IsDeleted = dto.IsDeleted
                };
                _context.ContaCreditos.Add(newCredito);
            }
        }

        private async Task ProcessPlanejamentoChange(EntityChange change, short usuarioId)
        {
            PlanejamentoSyncDTO? dto;
            try
            {
                dto = JsonSerializer.Deserialize<PlanejamentoSyncDTO>(change.Payload, _jsonOptions);
            }
            catch (JsonException ex)
            {
                // The raw payload is written to the error log together with the exception.
                _logger.LogError(ex, $"[SYNC] Failed to deserialize Planejamento payload for user {usuarioId}. Raw payload: {change.Payload}");
                return;
            }

            if (dto == null) return;

            bool syncIdVeioDoCliente = dto.SyncId.HasValue && dto.SyncId.Value != Guid.Empty;

            // Generate SyncId if not provided by client
            if (!syncIdVeioDoCliente)
            {
                dto.SyncId = Guid.NewGuid();
            }

            // Find existing by SyncId
            var existing = await _context.Planejamentos
                .FirstOrDefaultAsync(p => p.SyncId == dto.SyncId && p.UsuarioId == usuarioId);

            // Fallback: find by PlanejamentoId (only when the client sent no SyncId)
            if (existing == null && !syncIdVeioDoCliente && dto.PlanejamentoId > 0)
            {
                var planId = (short)dto.PlanejamentoId;
                existing = await _context.Planejamentos
                    .FirstOrDefaultAsync(p => p.PlanejamentoId == planId && p.UsuarioId == usuarioId);
            }

            // Unlike the category handler, a DELETE that matches nothing is logged as a warning.
            if (change.Action == "DELETE")
            {
                if (existing != null)
                {
                    existing.IsDeleted = true;
                    existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
                else
                {
                    _logger.LogWarning("[SYNC] DELETE de Planejamento não casou nenhuma linha (user {UsuarioId}, PlanejamentoId {PlanId}, SyncId {SyncId})", usuarioId, dto.PlanejamentoId, dto.SyncId);
                }
                return;
            }

            if (existing != null)
            {
                // The description and planned value are always overwritten. Tipo and the warning
                // percentage change only when positive, and RecebeMes only when it is non-null.
                existing.PlanejamentoDesc = dto.PlanejamentoDescricao;
                existing.PlanejamentoValorPlan = dto.PlanejamentoValorTotal;
                existing.PlanejamentoTipo = dto.PlanejamentoTipo > 0 ? dto.PlanejamentoTipo : existing.PlanejamentoTipo;
                existing.PlanejamentoPercentualAviso = dto.PlanejamentoPercentualAviso > 0 ? dto.PlanejamentoPercentualAviso : existing.PlanejamentoPercentualAviso;
                existing.PlanejamentoRecebeMes = dto.PlanejamentoRecebeMes ?? existing.PlanejamentoRecebeMes;
                // IsDeleted follows the payload, so an update can soft-delete or restore the plan.
                existing.IsDeleted = dto.IsDeleted;

                // A date equal to DateTime.MinValue, the default for an unset field, leaves the
                // stored date unchanged.
                if (dto.PlanejamentoDataini > DateTime.MinValue) existing.PlanejamentoDataini = dto.PlanejamentoDataini;
                if (dto.PlanejamentoDataFim > DateTime.MinValue) existing.PlanejamentoDataFim = dto.PlanejamentoDataFim;

                existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            else
            {
                // Ids are allocated per user as the current maximum plus one, counting
                // soft-deleted plans. The first plan for a user gets 1.
                short nextPlanId = (short)((await _context.Planejamentos
                    .Where(p => p.UsuarioId == usuarioId)
                    .MaxAsync(p => (short?)p.PlanejamentoId) ?? 0) + 1);

                // Missing fields get defaults: the start date is now, the end date is now plus one
                // month, tipo is 1, the warning percentage is 80 and RecebeMes is 0. The apurado
                // total starts at 0.
                var newPlan = new Planejamento
                {
                    PlanejamentoId = nextPlanId,
                    UsuarioId = usuarioId,
                    PlanejamentoDesc = dto.PlanejamentoDescricao,
                    PlanejamentoValorPlan = dto.PlanejamentoValorTotal,
                    PlanejamentoDataini = dto.PlanejamentoDataini > DateTime.MinValue ? dto.PlanejamentoDataini : DateTimeHelper.Now,
                    PlanejamentoDataFim = dto.PlanejamentoDataFim > DateTime.MinValue ? dto.PlanejamentoDataFim : DateTimeHelper.Now.AddMonths(1),
                    PlanejamentoTipo = dto.PlanejamentoTipo > 0 ? dto.PlanejamentoTipo : (short)1,
                    PlanejamentoPercentualAviso = dto.PlanejamentoPercentualAviso > 0 ? dto.PlanejamentoPercentualAviso : (short)80,
                    PlanejamentoTotalApurado = 0,
                    PlanejamentoRecebeMes = dto.PlanejamentoRecebeMes ?? 0,
                    SyncId = dto.SyncId!.Value
                };
                _context.Planejamentos.Add(newPlan);
            }
        }
    }
}
