/*
 * Applies one pushed Movimentacao change from a device to the server's tracked entities. It
 * deserializes the payload, normalizes template flags and checks shared-account write rights, then
 * resolves account and category ids. It then soft-deletes, updates or inserts a row, looked up
 * first by SyncId and then by numeric id under the effective owner. A new materialization of a
 * template is merged into one already stored for the same month instead of being inserted. Denied
 * shared writes are skipped and recorded in the request's SyncDiscarded list instead of failing
 * the request, and nothing here calls SaveChanges: changes are only staged on _context.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace NorsaRo.API.Controllers;

public partial class SyncController : ControllerBase
{
    /// <summary>
    /// Aplica uma mudança de Movimentacao recebida no push.
    /// </summary>
    private async Task ProcessMovimentacaoChange(EntityChange change, short usuarioId)
    {
        // Payload is dereferenced with the null-forgiving operator, so a change must carry one; a
        // JSON literal null yields a null dto and the change is silently ignored.
        var dto = JsonSerializer.Deserialize<MovimentacaoSyncDTO>(change.Payload!, _jsonOptions);
        if (dto == null) return;

        // Ensure a SyncId exists for the response mapping
        if (dto.SyncId == null || dto.SyncId == Guid.Empty)
        {
            // A fresh SyncId is generated so later steps that dereference dto.SyncId with ! always
            // have a value; such a push creates a new row unless the MovimentacaoId fallback finds
            // one.
            dto.SyncId = Guid.NewGuid();
        }

        // Template Posicao='C' Guard
        // Auditoria + forca de 'A': template Despfixa vivo NAO deve ficar em "C". "C"
        // pertence a materializacao confirmada. Aceitar "C" do client envenena instancias futuras
        if (dto.MovimentacaoDespfixa && !(dto.MovimentacaoOrigemTemplateId is > 0) && string.Equals(dto.MovimentacaoPosicao, "C", StringComparison.Ordinal))
        {
            // Reached only for a template proper: Despfixa true and no positive origin template id
            // (null, zero or negative all count); the comparison is ordinal, so a lowercase "c"
            // passes through.
            _logger.LogWarning("[SYNC GUARD] Template recebido com Posicao='C' do user {UserId} (SyncId={SyncId}, MovId={MovId}); forcando 'A'.",
                usuarioId, dto.SyncId, dto.MovimentacaoId);
            if (_audit.IsEnabled)
            {
                // The audit detail is built by interpolation, with doubled braces giving literal
                // braces and the raw client payload embedded as a JSON value.
                await _audit.LogAnomalyAsync("SYNC", "TEMPLATE_POSICAO_C_GUARD",
                    $"{{\"SyncId\":\"{dto.SyncId}\",\"Despfixa\":true,\"PosicaoReceived\":\"C\",\"PosicaoForced\":\"A\",\"clientPayload\":{change.Payload}}}",
                    usuarioId: usuarioId, entityType: "Movimentacao", entityId: dto.MovimentacaoId, correlationId: GetCorrelationId());
            }
            // Overwriting the dto means any position written from it further down is 'A'.
            dto.MovimentacaoPosicao = "A";
        }

        // Shared Account Role Guard — only a Collaborator may WRITE rows of the owner.
        // Detected: real cross-owner request -> owner = change.OwnerUsuarioId or dto.UsuarioId, != auth user.
        // Denied => Skip (no database write) => No 403 => Sync pipeline unblocked.
        short owner = change.OwnerUsuarioId != 0 ? change.OwnerUsuarioId
                    : (dto.UsuarioId != 0 && dto.UsuarioId != usuarioId ? dto.UsuarioId : (short)0);
        // Owner comes from the change envelope first, then from dto.UsuarioId only when it differs
        // from the caller; e.g. envelope 0, dto 7, caller 3 gives owner 7, while dto 3 or 0 gives
        // owner 0 and the write counts as the caller's own.
        if (owner != 0 && owner != usuarioId)
        {
            // Role is checked against the account id sent by the client, cast to short; the stored
            // row's account is checked again once the row is loaded.
            var role = await _sharedResolver.ResolveRoleAsync(usuarioId, owner, (short)dto.ContaId);
            if (role != AccessRole.Collaborator)
            {
                _logger.LogWarning("[SYNC PUSH] Shared write denied: me={Me} owner={Owner} conta={Conta} role={Role}",
                    usuarioId, owner, dto.ContaId, role);
                // The discard record is added only when the pipeline placed a
                // List<DiscardedEntity> in HttpContext.Items under SyncDiscarded and a SyncId
                // exists; otherwise the denial is only logged and audited.
                if (HttpContext.Items["SyncDiscarded"] is List<DiscardedEntity> discarded && dto.SyncId.HasValue)
                    discarded.Add(new DiscardedEntity
                    { EntityType = "Movimentacao", SyncId = dto.SyncId.Value.ToString(), Reason = "SHARED_WRITE_DENIED" });
                if (_audit.IsEnabled)
                    await _audit.LogAnomalyAsync("SYNC", "SHARED_WRITE_DENIED",
                        $"{{\"me\":{usuarioId},\"owner\":{owner},\"conta\":{dto.ContaId},\"role\":\"{role}\"}}",
                        usuarioId: usuarioId, entityType: "Movimentacao");
                // Returning without throwing lets the rest of the push batch continue.
                return;
            }
        }
        // persistUser is the UsuarioId that every lookup and write below is scoped to; for a
        // permitted collaborator it becomes the owner, so the row lands in the owner's data.
        var persistUser = usuarioId;
        bool sharedCollab = false;
        if (owner != 0 && owner != usuarioId) { persistUser = owner; sharedCollab = true; }

        // Account id is resolved from the client's numeric id and account SyncId within
        // persistUser's data.
        var contaId = await ResolveContaId(dto.ContaId, dto.ContaSyncId, persistUser);
        // Category and subcategory are not resolved for collaborator writes, so they stay null and
        // an update clears any category already on the row.
        short? categoriaId = sharedCollab ? null
            : await ResolveCategoriaId(dto.CategoriaId, dto.CategoriaSyncId, persistUser);
        short? subCategoriaId = sharedCollab ? null
            : await ResolveSubCategoriaId(dto.SubCategoriaId, dto.SubCategoriaSyncId, persistUser, categoriaId);

        // Primary match is SyncId within persistUser, so the same SyncId under another user is
        // never picked up.
        var mov = await _context.Movimentacaos
            .FirstOrDefaultAsync(m => m.SyncId == dto.SyncId && m.UsuarioId == persistUser);

        if (mov == null && dto.MovimentacaoId > 0)
        {
            // Fallback when no row has the pushed SyncId: the row with the same numeric id under
            // persistUser is taken and adopts the pushed SyncId, so later pushes match it
            // directly.
            mov = await _context.Movimentacaos
                .FirstOrDefaultAsync(m => m.UsuarioId == persistUser && m.MovimentacaoId == dto.MovimentacaoId);
            if (mov != null)
            {
                mov.SyncId = dto.SyncId!.Value;
            }
        }

        // A shared write must also be allowed on the account the stored row belongs to.
        if (sharedCollab && mov != null
            && await _sharedResolver.ResolveRoleAsync(usuarioId, owner, mov.ContaId ?? 0) != AccessRole.Collaborator)
        {
            // This second check uses the stored row's ContaId (0 when null), so rights on the
            // pushed account alone do not allow editing a row held on an account where the caller
            // lacks the Collaborator role.
            _logger.LogWarning("[SYNC PUSH] Shared write denied on stored row account: me={Me} owner={Owner} conta={Conta}",
                usuarioId, owner, mov.ContaId);
            // The SyncId adopted by the fallback above is not saved either.
            _context.Entry(mov).State = EntityState.Unchanged;
            return;
        }

        // Delete is soft: only the flag and UpdatedAt change and the row stays; a delete for a row
        // that can't be found does nothing.
        if (change.Action == "DELETE")
        {
            if (mov != null)
            {
                mov.IsDeleted = true;
                // UpdatedAt is stamped with server time in Unix milliseconds, not the client's
                // timestamp.
                mov.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // For collaborator writes the acting user is recorded against the owner's row.
                if (sharedCollab) { await StampAutoriaInlineAsync(persistUser, mov.MovimentacaoId, usuarioId); }
            }
            return;
        }

        // Template Guard: verificar se é template + materialização
        if (dto.MovimentacaoDespfixa && dto.MovimentacaoOrigemTemplateId is > 0)
        {
            // A materialization (positive origin template id) cannot itself be a template, so
            // Despfixa is cleared before either write path reads it.
            _logger.LogWarning("[SYNC GUARD] Materialização recebida com Despfixa=true (template={TemplateId}, mov={MovId}, user={UserId}). Forçando Despfixa=false.",
                dto.MovimentacaoOrigemTemplateId, dto.MovimentacaoId, usuarioId);
            dto.MovimentacaoDespfixa = false;
            if (_audit.IsEnabled)
            {
                await _audit.LogAnomalyAsync("SYNC", "PUSH_ITEM",
                    $"Materializacao com Despfixa=true normalizada para false. Template={dto.MovimentacaoOrigemTemplateId} Mov={dto.MovimentacaoId}",
                    usuarioId: usuarioId, entityType: "Movimentacao", entityId: dto.MovimentacaoId);
            }
        }

        // Guarda da Importação: movimentação de origem bancária (Pluggy/OFX/Reconciliada)
        // preserva os campos de resultado da importação que o LWW do Android pode
        // sobrescrever com valores obsoletos.
        if (mov != null)
        {
            // A null import id is treated as empty, which does not count as imported.
            var impIdAtual = mov.MovimentacaoImpId ?? "";
            // E.g. PLUGGY_123 and OFX456 count as imported; RECONCILED counts only as an exact
            // match.
            var ehImportada = impIdAtual.StartsWith("PLUGGY_")
                || impIdAtual.StartsWith("OFX")
                || impIdAtual == "RECONCILED";
            // Strict comparison: dto 2000 against server 1500 lets the push win, while equal
            // timestamps keep the server's position and reconciliation.
            var pushEhMaisNovo = dto.UpdatedAt > mov.UpdatedAt;

            // Every field in this block is overwritten from the push whatever the timestamps; only
            // position, reconciliation and the import fields below are conditional.
            mov.MovimentacaoData = SqlSafeDate(dto.DataMovimentacao, null);
            mov.MovimentacaoDesc = dto.MovimentacaoDescricao;
            mov.MovimentacaoValor = dto.MovimentacaoValor;
            mov.ContaId = contaId;
            mov.CategoriaId = categoriaId;
            mov.SubcategoriaId = subCategoriaId;

            mov.MovimentacaoObs = dto.MovimentacaoObservacao ?? "";
            mov.MovimentacaoConta = dto.MovimentacaoConta ?? "";
            mov.MovimentacaoCategoria = dto.MovimentacaoCategoria ?? "";
            mov.MovimentacaoSubcategoria = dto.MovimentacaoSubcategoria ?? "";
            mov.MovimentacaoTag = dto.MovimentacaoTags ?? "";

            // On update the import value falls back to the movement value, whereas the insert path
            // falls back to 0.
            mov.MovimentacaoValorImport = (decimal)(dto.MovimentacaoValorImport ?? (double)dto.MovimentacaoValor);
            mov.MovimentacaoTrfContaOrigemId = (decimal)(dto.MovimentacaoTrfContaOrigemId ?? 0);
            mov.MovimentacaoDespfixa = dto.MovimentacaoDespfixa;
            mov.MovimentacaoParcTot = dto.MovimentacaoTotalParcelas ?? 1;
            mov.MovimentacaoParcatual = dto.MovimentacaoNumParcela ?? 1;
            mov.MovimentacaoOrigemId = (decimal)dto.MovimentacaoOrigemId;
            mov.MovimentacaoPagtoCart = (short)(dto.MovimentacaoPagtoCart ?? 0);
            // Expense and original dates default to the MovimentacaoData just assigned, so that
            // assignment must stay first.
            mov.MovimentacaoDataGasto = SqlSafeDate(dto.MovimentacaoDataGasto ?? mov.MovimentacaoData, null);
            // A missing payment date is stored as SqlDateTimeMin rather than null.
            mov.MovimentacaoDataPagto = dto.MovimentacaoDataPagamento.HasValue ? SqlSafeDate(dto.MovimentacaoDataPagamento.Value, null) : SqlDateTimeMin;
            mov.MovimentacaoDataOriginal = SqlSafeDate(dto.MovimentacaoDataOriginal ?? mov.MovimentacaoData, null);
            
            mov.TransactionHash = dto.MovimentacaoHash;
            mov.MovimentacaoAnexo = dto.MovimentacaoAnexoGxi;
            // The invoice month comes from _faturaGuard using the account row keyed by (contaId,
            // persistUser), the movement date and the client's value.
            mov.MovimentacaoFaturaMesano = await _faturaGuard.ResolverParaSyncAsync(persistUser, await _context.Conta.FindAsync(new object[] { contaId, persistUser })!, mov.MovimentacaoData, dto.MovimentacaoFaturaMesano);
            mov.MovimentacaoDataFinalDespFixa = SqlSafeDateNullable(dto.MovimentacaoDataFinalDespFixa);
            mov.MovimentacaoControle = dto.MovimentacaoControle;
            
            // A null origin template id keeps the stored one, so a push cannot clear it.
            if (dto.MovimentacaoOrigemTemplateId != null)
            {
                mov.MovimentacaoOrigemTemplateId = dto.MovimentacaoOrigemTemplateId;
            }
                
            // REGRA: posição e conciliação seguem o LWW — quando o push é mais novo que o
            // servidor, a mudança do dispositivo vence.
            // Quando o servidor já tem estado mais novo (timestamp posterior ao push),
            // preservamos posição e conciliação; para importadas (Pluggy/OFX) isso é registrado.
            if ( pushEhMaisNovo)
            {
                // A null position falls back to 'A' and a null reconciliation flag to false.
                mov.MovimentacaoPosicao    = dto.MovimentacaoPosicao ?? "A";
                mov.MovimentacaoConciliada = dto.MovimentacaoConciliada ?? false;
            }
            else if (ehImportada && _audit.IsEnabled)
            {
                // Stale pushes on non-imported rows, or with auditing off, keep the server values
                // without logging.
                _logger.LogInformation("[SYNC PUSH] Stale push preservado servidor: SyncId={SyncId} ImpId={ImpId} dtoUpdatedAt={DtoUpdatedAt} serverUpdatedAt={ServerUpdatedAt}",
                    dto.SyncId, impIdAtual, dto.UpdatedAt, mov.UpdatedAt);
            }

            // Campos de reconciliação OFX — preservados para importadas
            if (!ehImportada)
            {
                // Import id, OFX transaction id and original description are writable only while
                // the stored row is not imported, so an imported row keeps its bank link even when
                // the push is newer.
                mov.MovimentacaoImpId = dto.MovimentacaoImpId ?? "";
                mov.OfxTransactionId = dto.OfxTransactionId ?? 0;
                mov.MovimentacaoDescOriginal = dto.MovimentacaoDescOriginal ?? "";
            }

            // Stamped after the last-write-wins comparison, which read the old server value.
            mov.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Anomaly detection receives the Despfixa, position and value as stored on the row,
            // not the raw dto values.
            if (sharedCollab) { await StampAutoriaInlineAsync(persistUser, mov.MovimentacaoId, usuarioId); }
            // PREVENCAO DE ANOMALIAS: audita eventos suspeitos no Push.
            await DetectMovimentacaoAnomalyAsync(dto, mov.MovimentacaoDespfixa, mov.MovimentacaoPosicao,
                mov.MovimentacaoValor, change, usuarioId);
        }
        else
        {
            // REGRA DE OURO PARA MATERIALIZAÇÕES:
            // Se for uma materialização (MovimentacaoOrigemTemplateId > 0 e não é template), 
            // verificamos se já existe uma entidade real (registro físico) para este template no mesmo mês.
            // Se existir, atualizamos a entidade existente em vez de criar uma nova. 
            // Isso previne que clones lógicos (com novos SyncIds locais)
            // sejam gravados como duplicatas.
            if (dto.MovimentacaoOrigemTemplateId is > 0 && !dto.MovimentacaoDespfixa)
            {
                // Month window example: a movement on the 15th gives the 1st of that month through
                // one tick before the next month's 1st, both ends inclusive.
                var tempDataAvulsa = SqlSafeDate(dto.DataMovimentacao, null);
                var tempMonthStart = new DateTime(tempDataAvulsa.Year, tempDataAvulsa.Month, 1);
                var tempMonthEnd = tempMonthStart.AddMonths(1).AddTicks(-1);

                // Only live, non-template rows of the same template in that month qualify; no
                // ordering is applied, so if several exist any one may be returned.
                var existing = await _context.Movimentacaos
                    .FirstOrDefaultAsync(m => m.UsuarioId == persistUser
                        && !m.IsDeleted
                        && m.MovimentacaoDespfixa != true
                        && m.MovimentacaoOrigemTemplateId == dto.MovimentacaoOrigemTemplateId
                        && m.MovimentacaoData >= tempMonthStart
                        && m.MovimentacaoData <= tempMonthEnd);

                // A match carrying the pushed MovimentacaoId is not treated as a duplicate, and
                // flow continues to the insert below.
                if (existing != null && existing.MovimentacaoId != dto.MovimentacaoId)
                {
                    // Já existe uma materialização no backend para este template/mês!
                    // Atualizamos o registro físico existente com os dados do Android
                    existing.MovimentacaoPosicao = dto.MovimentacaoPosicao ?? existing.MovimentacaoPosicao;
                    // Only position, reconciliation, dates, SyncId and UpdatedAt are merged, with
                    // null dto values keeping the existing ones; value, description and account
                    // stay as stored.
                    existing.MovimentacaoConciliada = dto.MovimentacaoConciliada ?? existing.MovimentacaoConciliada;
                    existing.MovimentacaoData = tempDataAvulsa; 
                    existing.MovimentacaoDataGasto = dto.MovimentacaoDataGasto ?? existing.MovimentacaoDataGasto;
                    existing.MovimentacaoDataPagto = dto.MovimentacaoDataPagamento ?? existing.MovimentacaoDataPagto;
                    // The existing row takes over the client's SyncId so the client's clone maps
                    // onto it on later syncs.
                    existing.SyncId = dto.SyncId ?? Guid.NewGuid();
                    existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                    _logger.LogInformation("[SYNC] GOLDEN RULE: Prevented duplicate materialization for template {TemplateId} in {Month}. " +
                        "Updated existing {ExistingId} instead of creating {NewId}",
                        dto.MovimentacaoOrigemTemplateId, tempMonthStart.ToString("yyyy-MM"), existing.MovimentacaoId, dto.MovimentacaoId);

                    if (sharedCollab) { await StampAutoriaInlineAsync(persistUser, existing.MovimentacaoId, usuarioId); }

                    return; // Pula a criação da nova entidade duplicada
                }
            }

            // New ids are sequential per user: the highest MovimentacaoId under persistUser plus
            // one; e.g. max 41 gives 42, and no rows gives null, then 0, then 1.
            var maxId = await _context.Movimentacaos
                .Where(m => m.UsuarioId == persistUser)
                .MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0;

            var dataAvulsa = SqlSafeDate(dto.DataMovimentacao, null);

            // Unlike the update path, position, reconciliation and import fields are taken from
            // the push unconditionally.
            var entity = new Movimentacao
            {
                MovimentacaoId = maxId + 1,
                UsuarioId = persistUser,
                MovimentacaoData = dataAvulsa,
                MovimentacaoDesc = dto.MovimentacaoDescricao,
                MovimentacaoValor = dto.MovimentacaoValor,
                ContaId = contaId,
                CategoriaId = categoriaId,
                SubcategoriaId = subCategoriaId,
                MovimentacaoObs = dto.MovimentacaoObservacao ?? "",
                MovimentacaoConta = dto.MovimentacaoConta ?? "",
                MovimentacaoCategoria = dto.MovimentacaoCategoria ?? "",
                MovimentacaoSubcategoria = dto.MovimentacaoSubcategoria ?? "",
                MovimentacaoTag = dto.MovimentacaoTags ?? "",
                MovimentacaoPosicao = dto.MovimentacaoPosicao ?? "A",
                MovimentacaoValorImport = (decimal)(dto.MovimentacaoValorImport ?? 0),
                MovimentacaoTrfContaOrigemId = (decimal)(dto.MovimentacaoTrfContaOrigemId ?? 0),
                MovimentacaoDespfixa = dto.MovimentacaoDespfixa,
                MovimentacaoParcTot = dto.MovimentacaoTotalParcelas ?? 1,
                MovimentacaoParcatual = dto.MovimentacaoNumParcela ?? 1,
                MovimentacaoOrigemId = (decimal)dto.MovimentacaoOrigemId,
                MovimentacaoImpId = dto.MovimentacaoImpId ?? "",
                MovimentacaoPagtoCart = (short)(dto.MovimentacaoPagtoCart ?? 0),
                MovimentacaoDataGasto = SqlSafeDate(dto.MovimentacaoDataGasto ?? dataAvulsa, null),
                MovimentacaoDataPagto = dto.MovimentacaoDataPagamento.HasValue ? SqlSafeDate(dto.MovimentacaoDataPagamento.Value, null) : SqlDateTimeMin,
                MovimentacaoDataOriginal = SqlSafeDate(dto.MovimentacaoDataOriginal ?? dataAvulsa, null),
                MovimentacaoDataFinalDespFixa = SqlSafeDateNullable(dto.MovimentacaoDataFinalDespFixa),
                MovimentacaoDescOriginal = dto.MovimentacaoDescOriginal ?? "",
                MovimentacaoConciliada = dto.MovimentacaoConciliada ?? false,
                MovimentacaoFaturaMesano = await _faturaGuard.ResolverParaSyncAsync(persistUser, await _context.Conta.FindAsync(new object[] { contaId, persistUser })!, dataAvulsa, dto.MovimentacaoFaturaMesano),
                TransactionHash = dto.MovimentacaoHash,
                MovimentacaoAnexo = dto.MovimentacaoAnexoGxi,
                OfxTransactionId = dto.OfxTransactionId ?? 0,
                MovimentacaoControle = dto.MovimentacaoControle,
                MovimentacaoOrigemTemplateId = dto.MovimentacaoOrigemTemplateId,
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                SyncId = dto.SyncId!.Value
            };
            // Add only stages the insert; the id is already set above, so authorship stamping can
            // use it before any save.
            _context.Movimentacaos.Add(entity);
            if (sharedCollab) { await StampAutoriaInlineAsync(persistUser, entity.MovimentacaoId, usuarioId); }
            await DetectMovimentacaoAnomalyAsync(dto, entity.MovimentacaoDespfixa, entity.MovimentacaoPosicao,
                entity.MovimentacaoValor, change, usuarioId);
        }
    }
}
