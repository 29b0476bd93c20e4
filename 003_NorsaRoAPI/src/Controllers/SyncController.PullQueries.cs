using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using System.Security.Claims;
using System.Text.Json;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Controllers
{
    public partial class SyncController : ControllerBase
    {
        // GET: SubCategorias for sync
        private async Task<List<SubCategoriaSyncDTO>> GetSubCategoriasChanges(short usuarioId, long lastSync)
        {
            // SubCategoriaStatus is always the inverse of IsDeleted. Both fields are sent so
            // either can be read by the client.
            return await _context.Subcategoria
                .Where(s => s.UsuarioId == usuarioId && s.UpdatedAt > lastSync)
                .Select(s => new SubCategoriaSyncDTO
                {
                    SubCategoriaId = s.SubcategoriaId,
                    CategoriaId = s.CategoriaId,
                    UsuarioId = s.UsuarioId,
                    SubCategoriaDes = s.SubcategoriaDes,
                    SubCategoriaIcoGxi = s.SubcategoriaIcoGxi,
                    SubCategoriaStatus = !s.IsDeleted,
                    TributavelPF = s.TributavelPF,
                    PluggyCategoryId = s.PluggyCategoryId,
                    UpdatedAt = s.UpdatedAt,
                    IsDeleted = s.IsDeleted,
                    SyncId = s.SyncId
                })
                .ToListAsync();
        }

#if OUTRO_MODELO // escrito para outro modelo; a cópia do modelo atual é GetMovimentacoesChanges em SyncController.PullMovimentacoes.cs
        // NOTE: Do NOT use a CancellationToken from the HTTP request here.
        // After a client timeout, ToListAsync() with the request token throws
        // "The query has been canceled" on every subsequent sync call.
        // Use the controller's own HttpContext.RequestAborted only if ever needed.
        private async Task<List<MovimentacaoSyncDTO>> GetMovimentacoesChanges(
            short usuarioId, long lastSync, List<long> sharedKeys)
        {
            // The PostgreSQL path is taken only when the caller passes at least one shared key,
            // but the keys themselves are not used in this filter; visibility comes from
            // MovimentacaoAutoria. A movement with no autoria rows at all falls back to ownership
            // by MovusuarioId, so rows not yet backfilled still reach their owner.
            if (_context.Database.IsNpgsql() && sharedKeys.Count > 0)
            {
                // PostgreSQL: schema migrado + MovimentacaoAutoria já populada na migration.
                // Filtro direto na tabela — evita subquery correlacionada e o
                // "The query has been canceled". O case OrigemAutoria==1 cobre registros
                // recém-criados (Update inline) ainda anteriores ao backfill.
                return await _context.Movimentacao
                    .Where(m => m.MovimentacaoAutoria.Any(a => a.AutorUsuarioId == usuarioId)
                        || (m.MovimentacaoAutoria.Count == 0 && m.MovusuarioId == usuarioId))
                    .Where(m => m.UpdatedAt > lastSync)
                    .Select(m => BuildMovimentacaoSyncDTO(usuarioId, m))
                    .ToListAsync();
            }

            // SQLite: lógica original inalterada - subquery correlacionada ao executar como
            // JOIN com MovimentacaoAutoria (tabela nova) produz SqliteException: "no such column: m.MovusuarioId"
            return await _context.Movimentacao
                .Where(m =>
                    m.MovusuarioId == usuarioId ||
                    (sharedKeys.Count > 0 &&
                     (m.MovimentacaoPaiId != null && sharedKeys.Contains(m.MovimentacaoPaiId) ||
                      sharedKeys.Contains(m.MovimentacaoId))))
                .Where(m => m.UpdatedAt > lastSync)
                .Select(m => new MovimentacaoSyncDTO
                {
                    MoviMentacaoId = m.MovimentacaoId,
                    MoviMentacaoPaiId = m.MovimentacaoPaiId,
                    UsuarioId = m.MovusuarioId,
                    MoviMentacaoData = m.MovimentacaoData,
                    MoviMentacaoDesc = m.MovimentacaoDesc,
                    MoviMentacaoValor = m.MovimentacaoValor,
                    MoviMentacaoObs = m.MovimentacaoObs,
                    MoviMentacaoTipo = m.MovimentacaoTipo,
                    MoviMentacaoSubTipo = m.MovimentacaoSubTipo,
                    MoviMentacaoModoPg = m.MovimentacaoModoPg,
                    ContaOrigemId = m.ContaOrigemId,
                    ContaDestinoId = m.ContaDestinoId,
                    CategoriaId = m.CategoriaId,
                    SubCategoriaId = m.SubcategoriaId,
                    PlanejamentoId = m.PlanejamentoId,
                    TransferenciaId = m.TransferenciaId,
                    MoviMentacaoSituacao = m.MovimentacaoSituacao,
                    MoviMentacaoDataEfetivacao = m.MovimentacaoDataEfetivacao,
                    UpdatedAt = m.UpdatedAt,
                    IsDeleted = m.IsDeleted,
                    FitId = m.FitId,
                    PluggyTransactionId = m.PluggyTransactionId,
                    SyncId = m.SyncId,
                    Autorias = m.MovimentacaoAutoria
                        .Select(a => new MovimentacaoAutoriaSyncDTO
                        {
                            AutorUsuarioId = a.AutorUsuarioId,
                            Origem = (short)a.Origem,
                            FitId = a.FitId,
                            PluggyTransactionId = a.PluggyTransactionId,
                            TransferenciaSyncId = a.TransferenciaSyncId,
                            SyncId = a.SyncId
                        }).ToList()
                })
                .ToListAsync();
        }

        // ── NOVAS ENTIDADES (V2) ──

        private async Task<List<ContaCompartilhamentoSyncDTO>> GetContaCompartilhamentosChanges(short usuarioId, long lastSync)
        {
            return await _context.ContaCompartilhamentos
                .Where(cc => cc.UsuarioId == usuarioId && cc.UpdatedAt > lastSync)
                .Select(cc => new ContaCompartilhamentoSyncDTO
                {
                    ContaId = cc.ContaId,
                    UsuarioId = cc.UsuarioId,
                    IsOwner = cc.IsOwner,
                    Visivel = cc.Visivel,
                    Principal = cc.Principal,
                    UpdatedAt = cc.UpdatedAt,
                    IsDeleted = cc.IsDeleted,
                    SyncId = cc.SyncId
                })
                .ToListAsync();
        }

        /// <summary>
        /// Autoria rows are synced on their own so authorship changes reach the client even when
        /// the movement itself did not change.
        /// </summary>
        private async Task<List<MovimentacaoAutoriaSyncDTO>> GetMovimentacaoAutoriasChanges(
            short usuarioId, long lastSync, List<long> sharedKeys)
        {
            // Returns the user's own autoria rows plus those linked to the user through a
            // MovimentacaoBaixaDelivery row with the same MovimentacaoId and author. The delivery
            // match needs both columns because autoria is keyed on the pair, not on the movement
            // alone. The sharedKeys argument is not read here.
            return await _context.MovimentacaoAutorias
                // INCLUDE-ONLY: registros do próprio usuário (não altera a lógica de
                // compartilhamento) + os pagamentos espelhados por ele (MovimentacaoBaixaDelivery).
                // Quando o backup imputa o pagamento ao titular do lançamento, a autoria do
                // pagador fica SÓ do pagador e nunca sincronizava, quebrando o espelhamento.
                // OR exige arestas concretas na chave COMPOSTA (movimentacaoId + autorUsuarioId)
                // — aqui é na entidade, seguro; no OrderBy() só chave isolada.
                .Where(a => a.AutorUsuarioId == usuarioId ||
                            _context.MovimentacaoBaixaDelivery.Any(d =>
                                d.UsuarioId == usuarioId
                                && d.MovAutorUsuarioId == a.AutorUsuarioId
                                && d.MovimentacaoId == a.MovimentacaoId))
                .Where(a => a.UpdatedAt > lastSync)
                .Select(a => new MovimentacaoAutoriaSyncDTO
                {
                    AutoriaId = a.AutoriaId,
                    MovimentacaoId = a.MovimentacaoId,
                    AutorUsuarioId = a.AutorUsuarioId,
                    Origem = (short)a.Origem,
                    FitId = a.FitId,
                    PluggyTransactionId = a.PluggyTransactionId,
                    TransferenciaSyncId = a.TransferenciaSyncId,
                    UpdatedAt = a.UpdatedAt,
                    IsDeleted = a.IsDeleted,
                    SyncId = a.SyncId
                })
                .ToListAsync();
        }

        private async Task<List<PlanejamentoSyncDTO>> GetPlanejamentosChanges(short usuarioId, long lastSync)
        {
            return await _context.Planejamentos
                .Where(p => p.UsuarioId == usuarioId && p.UpdatedAt > lastSync)
                .Select(p => new PlanejamentoSyncDTO
                {
                    PlanejamentoId = p.PlanejamentoId,
                    UsuarioId = p.UsuarioId,
                    PlanejamentoTitulo = p.PlanejamentoTitulo,
                    PlanejamentoDataIni = p.PlanejamentoDataIni,
                    PlanejamentoDataFim = p.PlanejamentoDataFim,
                    PlanejamentoTipo = p.PlanejamentoTipo,
                    PlanejamentoObs = p.PlanejamentoObs,
                    Ativo = p.Ativo,
                    DataCriacao = p.DataCriacao,
                    UpdatedAt = p.UpdatedAt,
                    IsDeleted = p.IsDeleted,
                    SyncId = p.SyncId
                })
                .ToListAsync();
        }

        private async Task<List<PlanejamentoCategoriaSyncDTO>> GetPlanejamentoCategoriasChanges(short usuarioId, long lastSync)
        {
            // Filtra apenas pelos planejamentos do próprio SyncId 
            // para evitar timeout em tabelas grandes com SyncId = '{}' que iteram infinitamente (ex: 200k rows na 1LB).
            return await _context.PlanejamentoCategorias
                .Where(pc => _context.Planejamentos
                            .Any(p => p.PlanejamentoId == pc.PlanejamentoId &&
                                      p.UsuarioId == usuarioId &&
                                      p.UpdatedAt > lastSync))
                .Select(pc => new PlanejamentoCategoriaSyncDTO
                {
                    PlanejamentoCategoriaId = pc.PlanejamentoCategoriaId,
                    PlanejamentoId = pc.PlanejamentoId,
                    CategoriaId = pc.CategoriaId,
                    PlanejamentoCategoriaValor = pc.PlanejamentoCategoriaValor,
                    UpdatedAt = pc.UpdatedAt,
                    IsDeleted = pc.IsDeleted,
                    SyncId = pc.SyncId
                })
                .ToListAsync();
        }

        /// <summary>
        /// Same parent-driven selection as the category lines, one level deeper. It also skips
        /// subcategory lines whose PlanejamentoCategoria has an empty SyncId, so those are never
        /// sent.
        /// </summary>
        private async Task<List<PlanejamentoSubCategoriaSyncDTO>> GetPlanejamentoSubCategoriasChanges(short usuarioId, long lastSync)
        {
            // Filtra exclusivamente por associações do usuário logado
            // A tabela contém milhões de registros PROD com SyncId '{}'
            return await _context.PlanejamentoSubCategorias
                .Where(ps => _context.PlanejamentoCategorias
                            .Any(pc => pc.PlanejamentoCategoriaId == ps.PlanejamentoCategoriaId &&
                                       pc.SyncId != Guid.Empty &&
                                       _context.Planejamentos.Any(p => p.PlanejamentoId == pc.PlanejamentoId &&
                                                                       p.UsuarioId == usuarioId &&
                                                                       p.UpdatedAt > lastSync)))
                .Select(ps => new PlanejamentoSubCategoriaSyncDTO
                {
                    PlanejamentoSubCategoriaId = ps.PlanejamentoSubCategoriaId,
                    PlanejamentoCategoriaId = ps.PlanejamentoCategoriaId,
                    SubcategoriaId = ps.SubcategoriaId,
                    PlanejamentoSubCategoriaValor = ps.PlanejamentoSubCategoriaValor,
                    UpdatedAt = ps.UpdatedAt,
                    IsDeleted = ps.IsDeleted,
                    SyncId = ps.SyncId
                })
                .ToListAsync();
        }
#endif

        private async Task<List<ContaCreditoSyncDTO>> GetContasCreditoChanges(short usuarioId, long lastSync)
        {
            return await _context.ContaCreditos
                .Include(c => c.Conta)
                .Where(c => c.CcusuarioId == usuarioId && c.UpdatedAt > lastSync)
                .Select(c => new ContaCreditoSyncDTO
                {
                    CcusuarioId = c.CcusuarioId,
                    CccontaId = c.CccontaId,
                    Ccmesano = c.Ccmesano,
                    Ccstatus = c.Ccstatus,
                    Ccposicao = c.Ccposicao,
                    CcDataPagamento = c.CcDataPagamento,
                    CcValorPagamento = c.CcValorPagamento,
                    CccontaIdpagamento = c.CccontaIdpagamento == 0 ? (short?)null : c.CccontaIdpagamento,
                    CcvalorFatCalculado = c.CcvalorFatCalculado,
                    CartaoNome = c.Conta != null ? c.Conta.ContaDes : "Cartão " + c.CccontaId,
                    UpdatedAt = c.UpdatedAt,
                    SyncId = c.SyncId,
                    IsDeleted = c.IsDeleted,
                    ContaSyncId = c.Conta != null ? c.Conta.SyncId : null
                })
                .ToListAsync();
        }

        // ── CategorizacaoRegras Sync ──

        // GET: CategorizacaoRegras changes for sync
        private async Task<List<CategorizacaoRegraSyncDTO>> GetCategorizacaoRegrasChanges(short usuarioId, long lastSync)
        {
            // The change filter compares calendar dates, not instants. Only rules whose
            // DataAtualizacao falls on a later day than lastSync are returned. For example, with
            // lastSync at 10:00 on a day, a rule updated at 15:00 that same day is not included.
            return await _context.CategorizacaoRegras
                .Include(r => r.Categoria)
                .Where(r => r.UsuarioId == usuarioId && r.DataAtualizacao.Date > DateTime.UnixEpoch.AddMilliseconds(lastSync).Date)
                .Select(r => new CategorizacaoRegraSyncDTO
                {
                    RegraId = r.RegraId,
                    UsuarioId = r.UsuarioId,
                    Padrao = r.Padrao,
                    TipoPadrao = r.TipoPadrao,
                    CategoriaId = r.CategoriaId,
                    SubcategoriaId = r.SubcategoriaId,
                    Confianca = r.Confianca,
                    TotalAplicacoes = r.TotalAplicacoes,
                    Prioridade = r.Prioridade,
                    Ativo = r.Ativo,
                    UpdatedAt = ((DateTimeOffset)r.DataAtualizacao).ToUnixTimeMilliseconds(),
                    SyncId = r.SyncId,
                    CategoriaSyncId = r.Categoria != null ? r.Categoria.SyncId : null,
                    SubcategoriaSyncId = r.SubcategoriaId != null
                        ? _context.Subcategoria
                            .Where(s => s.SubcategoriaId == r.SubcategoriaId)
                            .Select(s => s.SyncId)
                            .FirstOrDefault()
                        : (Guid?)null
                })
                .ToListAsync();
        }

        // Process incoming CategorizacaoRegra changes from client
        private async Task ProcessCategorizacaoRegraChange(EntityChange change, short usuarioId)
        {
            var dto = JsonSerializer.Deserialize<CategorizacaoRegraSyncDTO>(change.Payload, _jsonOptions);
            if (dto == null) return;

            // A rule arriving without a SyncId gets a fresh one here. That value is used for the
            // lookup, stored on insert, and reported if the rule is discarded.
            if (dto.SyncId == null || dto.SyncId == Guid.Empty)
            {
                dto.SyncId = Guid.NewGuid();
                _logger.LogWarning($"[SYNC] CategorizacaoRegra without SyncId, generated: {dto.SyncId}");
            }

            // GUID resolution: map CategoriaSyncId/SubcategoriaSyncId to real IDs from the DB
            short realCatId = dto.CategoriaId;
            // When the category GUID cannot be resolved for this user (unknown, other user's, or
            // deleted), the client's numeric CategoriaId is kept as is. The existence check before
            // insert then decides whether that number is usable.
            if (dto.CategoriaSyncId != null && dto.CategoriaSyncId != Guid.Empty)
            {
                var cat = await _context.Categoria
                    .FirstOrDefaultAsync(x => x.SyncId == dto.CategoriaSyncId && x.UsuarioId == usuarioId && !x.IsDeleted);
                if (cat != null) realCatId = cat.CategoriaId;
            }

            // The same resolution applies to the subcategory. An unresolved GUID leaves the
            // client's SubcategoriaId, which may be null.
            short? realSubId = dto.SubcategoriaId;
            if (dto.SubcategoriaSyncId != null && dto.SubcategoriaSyncId != Guid.Empty)
            {
                var sub = await _context.Subcategoria
                    .FirstOrDefaultAsync(x => x.SyncId == dto.SubcategoriaSyncId && x.UsuarioId == usuarioId && !x.IsDeleted);
                if (sub != null) realSubId = sub.SubcategoriaId;
            }

            // Upsert logic: find by CL SyncId first, then by Padrao + CategoriaId as UK fallback
            var regra = await _context.CategorizacaoRegras
                .FirstOrDefaultAsync(r => r.SyncId == dto.SyncId && r.UsuarioId == usuarioId);

            // Fallback match on user, pattern and the resolved category and subcategory ids.
            // Resolution must run before this step so the comparison uses server ids rather than
            // client ids.
            if (regra == null)
            {
                // UK fallback: find existing regra by (UsuarioId, Padrao, CategoriaId, SubcategoriaId)
                regra = await _context.CategorizacaoRegras
                    .FirstOrDefaultAsync(r => r.UsuarioId == usuarioId
                        && r.Padrao == dto.Padrao
                        && r.CategoriaId == realCatId
                        && r.SubcategoriaId == realSubId);

                if (regra != null)
                {
                    // The matched row takes the client's SyncId, so later changes for this rule
                    // find it by SyncId directly.
                    regra.SyncId = dto.SyncId;
                    _logger.LogInformation($"[SYNC] CategorizacaoRegra matched by pattern '{dto.Padrao}', assigned SyncId={dto.SyncId}");
                }
            }

            // DELETE only deactivates the rule and bumps DataAtualizacao; the row stays. When no
            // row matches by SyncId or pattern, nothing is created and the change is silently
            // dropped. The lookup runs before this branch so a delete can also hit a pattern
            // match.
            if (change.Action == "DELETE")
            {
                if (regra != null)
                {
                    regra.Ativo = false;
                    regra.DataAtualizacao = DateTimeHelper.Now;
                }
                return;
            }

            // An update overwrites every field from the payload. It does not re-check that the
            // category exists, unlike the insert path.
            if (regra != null)
            {
                regra.Padrao = dto.Padrao;
                regra.TipoPadrao = dto.TipoPadrao;
                regra.CategoriaId = realCatId;
                regra.SubcategoriaId = realSubId;
                regra.Confianca = dto.Confianca;
                regra.TotalAplicacoes = dto.TotalAplicacoes;
                regra.Prioridade = dto.Prioridade;
                regra.Ativo = dto.Ativo;
                regra.DataAtualizacao = DateTimeHelper.Now;
            }
            else
            {
                // FK INTEGRITY: Categoria is validated BEFORE the INSERT. A regra whose category
                // doesn't exist (deleted by another device, never synced, or GUID resolution failed)
                // would otherwise abort the ENTIRE batch (top-level BadRequest), discarding all
                // other entities. Discard this one change and report it as an anomaly instead.
                var categoriaExiste = await _context.Categoria
                    .AnyAsync(c => c.UsuarioId == usuarioId && c.CategoriaId == realCatId && !c.IsDeleted);

                // Only the insert path is guarded. Returning here drops just this change; the rest
                // of the batch carries on.
                if (!categoriaExiste)
                {
                    _logger.LogError($"[SYNC] Skipping CategorizacaoRegra INSERT — Categoria {realCatId} does not exist for user {usuarioId}. SyncId={dto.SyncId}");

                    if (_audit.IsEnabled)
                    {
                        await _audit.LogAnomalyAsync(
                            "SYNC",
                            "REGRA_CATEGORIA_ORFA",
                            $"{{\"realCategoriaId\":{realCatId},\"dtoCategoriaId\":{dto.CategoriaId},\"categoriaSyncId\":\"{dto.CategoriaSyncId}\",\"regraSyncId\":\"{dto.SyncId}\",\"padrao\":\"{JsonEncodedString(dto.Padrao)}\"}}",
                            (short?)usuarioId,
                            "CategorizacaoRegra",
                            dto.RegraId,
                            null);
                    }

                    // The discard is reported to the client only when the caller placed a
                    // List<DiscardedEntity> under "SyncDiscarded" in HttpContext.Items. Otherwise
                    // it is logged, and audited if enabled, but not returned.
                    var d = HttpContext.Items["SyncDiscarded"] as List<DiscardedEntity>;
                    if (d != null && dto.SyncId != null)
                    {
                        d.Add(new DiscardedEntity
                        {
                            EntityType = "CategorizacaoRegra",
                            SyncId = dto.SyncId.Value.ToString(),
                            Reason = "ORPHAN_PARENT"
                        });
                    }

                    return;
                }

                // RegraId is not taken from the payload, so the server assigns its own key. The
                // client's SyncId is what ties the new row back to it.
                _context.CategorizacaoRegras.Add(new CategorizacaoRegra
                {
                    UsuarioId = usuarioId,
                    Padrao = dto.Padrao,
                    TipoPadrao = dto.TipoPadrao,
                    CategoriaId = realCatId,
                    SubcategoriaId = realSubId,
                    Confianca = dto.Confianca,
                    TotalAplicacoes = dto.TotalAplicacoes,
                    Prioridade = dto.Prioridade,
                    Ativo = dto.Ativo,
                    DataCriacao = DateTimeHelper.Now,
                    DataAtualizacao = DateTimeHelper.Now,
                    SyncId = dto.SyncId
                });
            }
        }

        [HttpGet("maintenance/drop-triggers")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> DropTriggers()
        {
            try
            {
                // Trigger names are read per table from sys.triggers. All names are collected
                // before any DROP runs, so no reader is still open while the drops execute.
                var tables = new[] { "Categoria", "Subcategoria", "Movimentacao", "Conta", "Planejamento", "PlanejamentoCategoria", "PlanejamentoSubCategoria" };
                var drops = new List<string>();

                foreach (var table in tables)
                {
                    var sql = $"SELECT name FROM sys.triggers WHERE parent_id = OBJECT_ID('{table}')";
                    using (var command = _context.Database.GetDbConnection().CreateCommand())
                    {
                        command.CommandText = sql;
                        // The connection is opened through the EF context and not closed here, so
                        // it stays with the context for the ExecuteSqlRawAsync calls that follow.
                        _context.Database.OpenConnection();
                        using (var result = command.ExecuteReader())
                        {
                            while (result.Read())
                            {
                                var triggerName = result.GetString(0);
                                // Any ']' in the name is doubled so the name stays inside the
                                // bracketed identifier. For example, a trigger named a]b becomes
                                // DROP TRIGGER [a]]b].
                                drops.Add($"DROP TRIGGER [{triggerName.Replace("]", "]]")}]");
                            }
                        }
                    }
                }

                // The drops are not wrapped in a transaction. If one fails, those already executed
                // stay dropped, and the 400 response does not list them.
                foreach (var drop in drops)
                {
                    await _context.Database.ExecuteSqlRawAsync(drop);
                }

                return Ok(new { success = true, triggersDropped = drops });
            }
            catch (Exception ex)
            {
                // Any failure, from lookup or from a drop, is returned as a 400 carrying the
                // exception message.
                return BadRequest(new { success = false, error = ex.Message });
            }
        }

#if OUTRO_MODELO // escrito para outro modelo; a cópia do modelo atual está em SyncController.PullBancos.cs
        // GET /api/sync/bancos
        private async Task<List<BancoSyncDTO>> GetBancosChanges(int usuarioId, long? lastSync)
        {
            // PostgreSQL: Banco é dado global de referência CACHEADO; modificação só da
            // seed anual (a próxima CABIssClrInst decodificada). Delta só com registro
            // novo — ou TODOS quando a CL é fresh-wipada (lastSync null/0), porque os
            // novos UUID-SyncIds locais não coincidem com os UUIDs da seed (antes cada
            // login re-inseria a tabela inteira como duplicata). SQLite: idêntico ao
            // original. Cliente resolve nomes por CodigoInterno, não por SyncId.
            if (_context.Database.IsNpgsql() && lastSync.HasValue && lastSync.Value > 0)
            {
                // A delta is sent only on PostgreSQL with a positive lastSync. Banks whose
                // UpdatedAt is null never match this filter.
                return await _context.Bancos
                    .Where(b => b.UpdatedAt > lastSync.Value)
                    .Select(b => new BancoSyncDTO
                    {
                        BancoId = b.BancoId,
                        CodigoInterno = b.CodigoInterno ?? 0,
                        Codigo = b.Codigo,
                        Nome = b.Nome,
                        NomeCompleto = b.NomeCompleto,
                        Ispb = b.Ispb,
                        TemPix = b.TemPix,
                        UpdatedAt = b.UpdatedAt ?? 0,
                        IsDeleted = b.IsDeleted,
                        SyncId = b.SyncId ?? Guid.Empty
                    })
                    .ToListAsync();
            }

            // This path serves SQLite, or a client with null or zero lastSync, and returns every
            // bank row, deleted ones included. Null UpdatedAt and SyncId are sent as 0 and
            // Guid.Empty.
            return await _context.Bancos.Select(b => new BancoSyncDTO
            {
                BancoId = b.BancoId,
                CodigoInterno = b.CodigoInterno ?? 0,
                Codigo = b.Codigo,
                Nome = b.Nome,
                NomeCompleto = b.NomeCompleto,
                Ispb = b.Ispb,
                TemPix = b.TemPix,
                UpdatedAt = b.UpdatedAt ?? 0,
                IsDeleted = b.IsDeleted,
                SyncId = b.SyncId ?? Guid.Empty
            }).ToListAsync();
        }

        /// <summary>
        /// The lastSync value is not used. Every call returns the caller's own user row, so at most
        /// one element.
        /// </summary>
        private async Task<List<UsuarioSyncDTO>> GetUsuariosChanges(int usuarioId, long? lastSync)
        {
            var usuarios = await _context.Usuarios
                .Where(u => u.UsuarioId == usuarioId)
                .Select(u => new UsuarioSyncDTO
                {
                    UsuarioId = u.UsuarioId,
                    UsuarioCpf = u.UsuarioCpf,
                    UsuarioNome = u.UsuarioNome,
                    UsuarioEmail = u.UsuarioEmail,
                    UsuarioCelular = u.UsuarioCelular,
                    UsuarioDataCriacao = u.UsuarioDataCriacao,
                    UsuarioDataAtualizacao = u.UsuarioDataAtualizacao,
                    UsuarioStatus = u.UsuarioStatus,
                    IsAdmin = u.IsAdmin,
                    RefreshToken = u.RefreshToken,
                    RefreshTokenExpires = u.RefreshTokenExpires,
                    TotpEnabled = u.TotpEnabled,
                    UpdatedAt = u.UpdatedAt,
                    IsDeleted = u.IsDeleted,
                    SyncId = u.SyncId ?? Guid.Empty
                })
                .ToListAsync();
            return usuarios;
        }
#endif



        // ── Alertas ──────────────────────────────────────────────────────────

        private async Task<List<AlertaUsuarioDTO>> GetAlertasChanges(short usuarioId, long lastSync)
        {
            return await _context.AlertaUsuarios
                .Where(a => a.UsuarioId == usuarioId && a.UpdatedAt > lastSync)
                .Select(a => new AlertaUsuarioDTO
                {
                    AlertaId = a.AlertaId,
                    UsuarioId = a.UsuarioId,
                    AlertaTipo = a.AlertaTipo,
                    AlertaTitulo = a.AlertaTitulo,
                    AlertaMensagem = a.AlertaMensagem,
                    AlertaData = a.AlertaData,
                    AlertaLido = a.AlertaLido,
                    AlertaDataLeitura = a.AlertaDataLeitura,
                    MovimentacaoId = a.MovimentacaoId,
                    CategoriaId = a.CategoriaId,
                    ContaId = a.ContaId,
                    PlanejamentoId = a.PlanejamentoId,
                    SyncId = a.SyncId.ToString(),
                    UpdatedAt = a.UpdatedAt,
                    IsDeleted = a.IsDeleted
                })
                .ToListAsync();
        }

        private async Task<List<ConfiguracaoAlertaDTO>> GetConfiguracoesAlertaChanges(short usuarioId, long lastSync)
        {
            return await _context.ConfiguracaoAlertas
                .Where(c => c.UsuarioId == usuarioId && c.UpdatedAt > lastSync)
                .Select(c => new ConfiguracaoAlertaDTO
                {
                    UsuarioId = c.UsuarioId,
                    AlertaVencimentoAtivo = c.AlertaVencimentoAtivo,
                    AlertaVencimentoDiasAntecedencia = c.AlertaVencimentoDiasAntecedencia,
                    AlertaOrcamentoAtivo = c.AlertaOrcamentoAtivo,
                    AlertaOrcamentoPercentual80 = c.AlertaOrcamentoPercentual80,
                    AlertaOrcamentoPercentual100 = c.AlertaOrcamentoPercentual100,
                    AlertaSaldoBaixoAtivo = c.AlertaSaldoBaixoAtivo,
                    AlertaSaldoBaixoValor = c.AlertaSaldoBaixoValor,
                    AlertaFaturaCartaoAtivo = c.AlertaFaturaCartaoAtivo,
                    AlertaFaturaCartaoDiasAntecedencia = c.AlertaFaturaCartaoDiasAntecedencia,
                    AlertaAnomaliaAtivo = c.AlertaAnomaliaAtivo,
                    SyncId = c.SyncId.ToString(),
                    UpdatedAt = c.UpdatedAt,
                    IsDeleted = c.IsDeleted
                })
                .ToListAsync();
        }

#if OUTRO_MODELO // escrito para outro modelo; a cópia do modelo atual está em SyncController.PullMetas.cs
        /// <summary>
        /// ContaSyncId is null when the goal has no linked Conta, so the client can match by GUID
        /// only when one exists.
        /// </summary>
        private async Task<List<MetaSyncDTO>> GetMetasChanges(short usuarioId, long lastSync)
        {
            var metas = await _context.Metas
                .Include(m => m.Conta)
                .Where(m => m.UsuarioId == usuarioId && m.UpdatedAt > lastSync)
                .Select(m => new MetaSyncDTO
                {
                    MetaId = m.MetaId,
                    UsuarioId = m.UsuarioId,
                    ContaId = m.ContaId,
                    MetaNome = m.MetaNome,
                    MetaDescricao = m.MetaDescricao,
                    MetaValorTotal = m.MetaValorTotal,
                    MetaValorAtual = m.MetaValorAtual,
                    MetaDataCriacao = m.MetaDataCriacao,
                    MetaDataVencimento = m.MetaDataVencimento,
                    MetaAtiva = m.MetaAtiva,
                    MetaIcone = m.MetaIcone,
                    MetaCorHex = m.MetaCorHex,
                    MetaVoltado = m.MetaVoltado,
                    UpdatedAt = m.UpdatedAt,
                    IsDeleted = m.IsDeleted,
                    SyncId = m.SyncId,
                    ContaSyncId = m.Conta != null ? m.Conta.SyncId : null
                })
                .ToListAsync();

            return metas;
        }
#endif

        /// <summary>
        /// MetaSyncId is read through the Meta navigation and has no null fallback, unlike
        /// ContaSyncId in the goals query.
        /// </summary>
        private async Task<List<MetaDepositoSyncDTO>> GetMetaDepositosChanges(short usuarioId, long lastSync)
        {
            return await _context.MetaDepositos
                .Include(d => d.Meta)
                .Where(d => d.UsuarioId == usuarioId && d.UpdatedAt > lastSync)
                .Select(d => new MetaDepositoSyncDTO
                {
                    MetaDepositoId = d.MetaDepositoId,
                    MetaId = d.MetaId,
                    UsuarioId = d.UsuarioId,
                    DepositoValor = d.DepositoValor,
                    DepositoData = d.DepositoData,
                    DepositoObs = d.DepositoObs,
                    UpdatedAt = d.UpdatedAt,
                    IsDeleted = d.IsDeleted,
                    SyncId = d.SyncId,
                    MetaSyncId = d.Meta.SyncId
                })
                .ToListAsync();
        }
    }
}
