/*
 * Wipes every record tied to one user while leaving the user row in place, and reports how many
 * rows were removed per table. After the user is confirmed to exist, two helpers run first. The
 * method then queries each user-owned table, marks the rows for removal on the shared `_context`,
 * and records a per-table count. The pending deletions are saved at the end in one
 * `SaveChangesAsync`, plus an earlier save that runs only when the user has planning data. Rows of
 * other users that point at this user are not deleted; those references are set to null instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers
{
    public partial class AdminController : ControllerBase
    {
        /// <summary>
        /// Admin endpoint; `id` is a `short`, so a route value outside the `short` range fails
        /// model binding rather than reaching the lookup.
        /// </summary>
        [HttpPost("users/{id}/purge-data")]
        public async Task<IActionResult> PurgeUserData(short id)
        {
            // Looks up by primary key; the entity is only used as an existence check and is never
            // removed or modified, which is why the response says the account stays active.
            var usuario = await _context.Usuarios.FindAsync(id);
            if (usuario == null)
                return NotFound(new { error = "Usuário não encontrado." });

            // Keys are display labels and do not always match the DbSet names (for example
            // "Movimentacoes", "DespesasFixas", "Contas"). Most keys are added only when rows were
            // found, so an empty table simply has no entry.
            var counts = new Dictionary<string, int>();

            // Both helpers run inside the try, before any removal is queued, so an exception from
            // them reaches the catch blocks with nothing pending on the context.
            try
            {
                await CleanupPluggyItemsAsync(id);
                // Whatever this returns is not inspected here; it is passed straight through as
                // `storePendingCancellations` in the success response.
                var pendingStoreCancellations = await CancelMercadoPagoAndCollectStorePendingsAsync(id);

                // Meta e MetaDeposito
                var metaDepositos = await _context.MetaDepositos.Where(x => x.UsuarioId == id).ToListAsync();
                // `Any()` on the materialized list avoids an empty `RemoveRange` and keeps a zero
                // count out of the dictionary; the same guard pattern repeats for most tables
                // below.
                if (metaDepositos.Any())
                {
                    _context.MetaDepositos.RemoveRange(metaDepositos);
                    counts["MetaDepositos"] = metaDepositos.Count;
                }

                // Metas are queued after their deposits; both are saved in the same
                // `SaveChangesAsync`.
                var metas = await _context.Metas.Where(x => x.UsuarioId == id).ToListAsync();
                if (metas.Any())
                {
                    _context.Metas.RemoveRange(metas);
                    counts["Metas"] = metas.Count;
                }

                // Carnê-Leão
                var carneLeoDeducaoVinculos = await _context.CarneLeoDeducaoVinculos.Where(x => x.UsuarioId == id).ToListAsync();
                // Deduction links are queued before the monthly Carnê-Leão rows; both filter only
                // on `UsuarioId`.
                if (carneLeoDeducaoVinculos.Any())
                {
                    _context.CarneLeoDeducaoVinculos.RemoveRange(carneLeoDeducaoVinculos);
                    counts["CarneLeoDeducaoVinculos"] = carneLeoDeducaoVinculos.Count;
                }

                var carneLeoMensais = await _context.CarneLeoMensal.Where(x => x.UsuarioId == id).ToListAsync();
                if (carneLeoMensais.Any())
                {
                    _context.CarneLeoMensal.RemoveRange(carneLeoMensais);
                    counts["CarneLeoMensal"] = carneLeoMensais.Count;
                }

                // Simulações de investimento
                var simulacoes = await _context.InvestimentoSimulacoes.Where(x => x.UsuarioId == id).ToListAsync();
                if (simulacoes.Any())
                {
                    _context.InvestimentoSimulacoes.RemoveRange(simulacoes);
                    counts["InvestimentoSimulacoes"] = simulacoes.Count;
                }

                // Categorização automática (regras)
                var categorizacaoRegras = await _context.CategorizacaoRegras.Where(x => x.UsuarioId == id).ToListAsync();
                if (categorizacaoRegras.Any())
                {
                    _context.CategorizacaoRegras.RemoveRange(categorizacaoRegras);
                    counts["CategorizacaoRegras"] = categorizacaoRegras.Count;
                }

                // Compartilhamentos
                var contaCompartilhamentos = await _context.ContaCompartilhamentos
                    .Where(g => g.OwnerUsuarioId == id || g.ConvidadoUsuarioId == id)
                    .ToListAsync();
                // Matches shares where the user is either the owner or the guest, so one share row
                // with the user on both sides is loaded and counted once.
                if (contaCompartilhamentos.Any())
                {
                    _context.ContaCompartilhamentos.RemoveRange(contaCompartilhamentos);
                    counts["ContaCompartilhamentos"] = contaCompartilhamentos.Count;
                }

                // Autorias: remove as do usuário e desreferencia o usuário nas autorias de outros
                var autorias = await _context.MovimentacaoAutorias
                    .Where(a => a.OwnerUsuarioId == id)
                    .ToListAsync();
                // Only authorship rows owned by this user are deleted here.
                if (autorias.Any())
                {
                    _context.MovimentacaoAutorias.RemoveRange(autorias);
                    counts["MovimentacaoAutorias"] = autorias.Count;
                }

                // The `OwnerUsuarioId != id` filter skips rows already queued for deletion above.
                // The remaining rows belong to other users and are only edited.
                var autoriasDeOutros = await _context.MovimentacaoAutorias
                    .Where(a => a.OwnerUsuarioId != id && (a.CriadoPorUsuarioId == id || a.AtualizadoPorUsuarioId == id))
                    .ToListAsync();
                // The entities are tracked, so nulling the ids is persisted by the next
                // `SaveChangesAsync`. These updates add nothing to `counts` and so do not appear
                // in the reported total.
                foreach (var autoria in autoriasDeOutros)
                {
                    // Both columns are checked independently: a row created and last updated by
                    // this user gets both fields cleared.
                    if (autoria.CriadoPorUsuarioId == id)
                        autoria.CriadoPorUsuarioId = null;
                    if (autoria.AtualizadoPorUsuarioId == id)
                        autoria.AtualizadoPorUsuarioId = null;
                }

                // Movimentações
                var movimentacoes = await _context.Movimentacaos.Where(x => x.UsuarioId == id).ToListAsync();
                // Movements are removed by `UsuarioId` alone; the authorship cleanup above runs
                // first in code order, but all of it is saved together at the end.
                if (movimentacoes.Any())
                {
                    _context.Movimentacaos.RemoveRange(movimentacoes);
                    counts["Movimentacoes"] = movimentacoes.Count;
                }

                // Duplicatas de movimentações
                var movDuplicadas = await _context.MovDuplicadas.Where(x => x.UsuarioId == id).ToListAsync();
                if (movDuplicadas.Any())
                {
                    _context.MovDuplicadas.RemoveRange(movDuplicadas);
                    counts["MovDuplicadas"] = movDuplicadas.Count;
                }

                // Planejamentos e sub-estruturas
                var plans = await _context.Planejamentos
                    .Include(p => p.PlanejamentoCategoria)
                        .ThenInclude(pc => pc.PlanejamentoSubCategoria)
                    .Where(x => x.UsuarioId == id)
                    .ToListAsync();

                // The `Include`/`ThenInclude` above loads categories and their subcategories so
                // they are tracked and can be removed through the navigation collections.
                if (plans.Any())
                {
                    // Counters accumulate across every plan. For example, 2 plans with 3
                    // categories each and 4 subcategories per category give subCount = 24 and
                    // catCount = 6.
                    int subCount = 0, catCount = 0, resCount = 0;
                    foreach (var p in plans)
                    {
                        // Subcategories of each category are queued before the categories
                        // themselves.
                        foreach (var pc in p.PlanejamentoCategoria)
                        {
                            subCount += pc.PlanejamentoSubCategoria.Count;
                            _context.PlanejamentoSubCategoria.RemoveRange(pc.PlanejamentoSubCategoria);
                        }
                        catCount += p.PlanejamentoCategoria.Count;
                        _context.PlanejamentoCategoria.RemoveRange(p.PlanejamentoCategoria);

                        // Monthly results are fetched per plan with one query each. A user with N
                        // plans causes N extra round trips.
                        var res = await _context.PlanejamentoResultadoMes
                            .Where(r => r.UsuarioId == id && r.PlanejamentoId == p.PlanejamentoId)
                            .ToListAsync();
                        resCount += res.Count;
                        _context.PlanejamentoResultadoMes.RemoveRange(res);
                    }
                    // This save persists every removal and authorship edit queued so far in the
                    // method, not only the planning children. When the user has no plans, this
                    // save does not happen and everything waits for the final save.
                    await _context.SaveChangesAsync();   // CRÍTICO: remover filhos antes de deletar pais
                    // Plans are queued only after their children were saved, and are deleted with
                    // the final save.
                    _context.Planejamentos.RemoveRange(plans);
                    // These four keys are written whenever at least one plan exists, even if a
                    // counter is 0. Such zero entries still raise the table count in the message.
                    counts["PlanejamentoSubCategoria"] = subCount;
                    counts["PlanejamentoCategoria"]  = catCount;
                    counts["PlanejamentoResultadoMes"] = resCount;
                    counts["Planejamentos"]          = plans.Count;
                }

                // DespesasFixas
                var despesasFixas = await _context.DespesaFiixas.Where(x => x.UsuarioId == id).ToListAsync();
                if (despesasFixas.Any())
                {
                    _context.DespesaFiixas.RemoveRange(despesasFixas);
                    counts["DespesasFixas"] = despesasFixas.Count;
                }

                // OFX (OfxTransactions pertencem a OfxImports, não diretamente a Usuario)
                var ofxImportIds = await _context.OfxImports
                    .Where(x => x.UsuarioId == id)
                    .Select(x => x.OfxImportId)
                    .ToListAsync();
                if (ofxImportIds.Any())
                {
                    // `Contains` on the in-memory id list is translated by EF Core into an SQL
                    // `IN` filter.
                    var ofxTx = await _context.OfxTransactions
                        .Where(x => ofxImportIds.Contains(x.OfxImportId))
                        .ToListAsync();
                    if (ofxTx.Any())
                    {
                        _context.OfxTransactions.RemoveRange(ofxTx);
                        counts["OfxTransactions"] = ofxTx.Count;
                    }
                    // Imports are queried again as full entities, since the earlier query returned
                    // only ids. The count is set without an `Any` guard because `ofxImportIds` was
                    // already non-empty.
                    var ofxImports = await _context.OfxImports.Where(x => x.UsuarioId == id).ToListAsync();
                    _context.OfxImports.RemoveRange(ofxImports);
                    counts["OfxImports"] = ofxImports.Count;
                }

                // ContaSaldos e ContaSaldoHistorico
                var csh = await _context.ContaSaldoHistoricos.Where(x => x.UsuarioId == id).ToListAsync();
                // Balance history is queued before the current balances; both filter only on
                // `UsuarioId`.
                if (csh.Any())
                {
                    _context.ContaSaldoHistoricos.RemoveRange(csh);
                    counts["ContaSaldoHistoricos"] = csh.Count;
                }
                var contaSaldos = await _context.ContaSaldos.Where(x => x.UsuarioId == id).ToListAsync();
                if (contaSaldos.Any())
                {
                    _context.ContaSaldos.RemoveRange(contaSaldos);
                    counts["ContaSaldos"] = contaSaldos.Count;
                }

                // Contas e seus vínculos de crédito
                var contas = await _context.Conta.Where(x => x.UsuarioId == id).ToListAsync();
                var contaIds = contas.Select(c => c.ContaId).ToList();

                if (contaIds.Any())
                {
                    // Credit links must match both the user and one of that user's account ids. A
                    // link with this user id but another user's account is left alone.
                    var creditos = await _context.ContaCreditos
                        .Where(x => x.CcusuarioId == id && contaIds.Contains(x.CccontaId))
                        .ToListAsync();
                    if (creditos.Any())
                    {
                        _context.ContaCreditos.RemoveRange(creditos);
                        counts["ContaCreditos"] = creditos.Count;
                    }
                }

                // Pluggy: conexões, mapeamentos de contas, transações e mapeamentos de categorias
                var pluggyConns = await _context.PluggyConnections.Where(x => x.UsuarioId == id).ToListAsync();
                var pluggyAccMaps = await _context.PluggyAccountMappings.Where(x => x.UsuarioId == id).ToListAsync();
                var pluggyTxs = await _context.PluggyTransactions.Where(x => x.UsuarioId == id).ToListAsync();
                var pluggyCatMaps = await _context.PluggyCategoryMappings.Where(x => x.UsuarioId == id).ToListAsync();
                var pluggyLogs = await _context.PluggyUsageLogs.Where(x => x.UsuarioId == id).ToListAsync();

                if (pluggyTxs.Any())
                {
                    _context.PluggyTransactions.RemoveRange(pluggyTxs);
                    counts["PluggyTransactions"] = pluggyTxs.Count;
                }
                if (pluggyAccMaps.Any())
                {
                    _context.PluggyAccountMappings.RemoveRange(pluggyAccMaps);
                    counts["PluggyAccountMappings"] = pluggyAccMaps.Count;
                }
                if (pluggyCatMaps.Any())
                {
                    _context.PluggyCategoryMappings.RemoveRange(pluggyCatMaps);
                    counts["PluggyCategoryMappings"] = pluggyCatMaps.Count;
                }
                if (pluggyLogs.Any())
                {
                    _context.PluggyUsageLogs.RemoveRange(pluggyLogs);
                    counts["PluggyUsageLogs"] = pluggyLogs.Count;
                }
                // Connections are queued last in the Pluggy group, after the rows that sit
                // alongside them.
                if (pluggyConns.Any())
                {
                    _context.PluggyConnections.RemoveRange(pluggyConns);
                    counts["PluggyConnections"] = pluggyConns.Count;
                }

                // Accounts are queued only after balances, credits and Pluggy mappings above.
                if (contas.Any())
                {
                    _context.Conta.RemoveRange(contas);
                    counts["Contas"] = contas.Count;
                }

                // Subcategorias e categorias
                var subcategorias = await _context.Subcategoria.Where(x => x.UsuarioId == id).ToListAsync();
                // Subcategories are queued before categories, both by `UsuarioId`.
                if (subcategorias.Any())
                {
                    _context.Subcategoria.RemoveRange(subcategorias);
                    counts["Subcategorias"] = subcategorias.Count;
                }

                var categorias = await _context.Categoria.Where(x => x.UsuarioId == id).ToListAsync();
                if (categorias.Any())
                {
                    _context.Categoria.RemoveRange(categorias);
                    counts["Categorias"] = categorias.Count;
                }

                // Índices de categoria
                var categoriaIndices = await _context.CategoriaIndices.Where(x => x.UsuarioId == id).ToListAsync();
                if (categoriaIndices.Any())
                {
                    _context.CategoriaIndices.RemoveRange(categoriaIndices);
                    counts["CategoriaIndices"] = categoriaIndices.Count;
                }

                // Alertas
                var alertaUsuarios = await _context.AlertaUsuarios.Where(x => x.UsuarioId == id).ToListAsync();
                // User alerts and alert settings are separate tables, each removed by `UsuarioId`.
                if (alertaUsuarios.Any())
                {
                    _context.AlertaUsuarios.RemoveRange(alertaUsuarios);
                    counts["AlertaUsuarios"] = alertaUsuarios.Count;
                }

                var configAlertas = await _context.ConfiguracaoAlertas.Where(x => x.UsuarioId == id).ToListAsync();
                if (configAlertas.Any())
                {
                    _context.ConfiguracaoAlertas.RemoveRange(configAlertas);
                    counts["ConfiguracaoAlertas"] = configAlertas.Count;
                }

                // Novidades
                var novidadeVisualizacoes = await _context.NovidadeVisualizacoes.Where(x => x.UsuarioId == id).ToListAsync();
                if (novidadeVisualizacoes.Any())
                {
                    _context.NovidadeVisualizacoes.RemoveRange(novidadeVisualizacoes);
                    counts["NovidadeVisualizacoes"] = novidadeVisualizacoes.Count;
                }

                // LLM logs
                var llmLogs = await _context.LlmUsageLogs.Where(x => x.UsuarioId == id).ToListAsync();
                if (llmLogs.Any())
                {
                    _context.LlmUsageLogs.RemoveRange(llmLogs);
                    counts["LlmUsageLogs"] = llmLogs.Count;
                }

                // Logs do sistema
                var logSistemas = await _context.LogSistemas.Where(x => x.UsuarioId == id).ToListAsync();
                if (logSistemas.Any())
                {
                    _context.LogSistemas.RemoveRange(logSistemas);
                    counts["LogSistemas"] = logSistemas.Count;
                }

                // Logs do usuário
                var usuarioLogs = await _context.UsuarioLogs.Where(x => x.UsuarioId == id).ToListAsync();
                if (usuarioLogs.Any())
                {
                    _context.UsuarioLogs.RemoveRange(usuarioLogs);
                    counts["UsuarioLogs"] = usuarioLogs.Count;
                }

                // Devices e notificações
                var deviceUsuarios = await _context.DeviceUsuarios.Where(x => x.UsuarioId == id).ToListAsync();
                if (deviceUsuarios.Any())
                {
                    _context.DeviceUsuarios.RemoveRange(deviceUsuarios);
                    counts["DeviceUsuarios"] = deviceUsuarios.Count;
                }

                var usuarioNotificacoes = await _context.Usuarionotificacaos.Where(x => x.UsuarioId == id).ToListAsync();
                if (usuarioNotificacoes.Any())
                {
                    _context.Usuarionotificacaos.RemoveRange(usuarioNotificacoes);
                    counts["Usuarionotificacoes"] = usuarioNotificacoes.Count;
                }

                // Notification logs use their own user column, `NotificacaoLogUsuarioId`, instead
                // of `UsuarioId`.
                var notifLogs = await _context.NotificacaoLogs.Where(x => x.NotificacaoLogUsuarioId == id).ToListAsync();
                if (notifLogs.Any())
                {
                    _context.NotificacaoLogs.RemoveRange(notifLogs);
                    counts["NotificacaoLogs"] = notifLogs.Count;
                }

                // Filtros
                var filtros = await _context.Filtros.Where(x => x.UsuarioId == id).ToListAsync();
                if (filtros.Any())
                {
                    _context.Filtros.RemoveRange(filtros);
                    counts["Filtros"] = filtros.Count;
                }

                // Avisos
                var avisos = await _context.Avisos.Where(x => x.UsuarioId == id).ToListAsync();
                if (avisos.Any())
                {
                    _context.Avisos.RemoveRange(avisos);
                    counts["Avisos"] = avisos.Count;
                }

                // Suporte: DB files do usuário
                var supportDbFiles = await _context.SupportDatabaseFiles.Where(x => x.UserId == id).ToListAsync();
                if (supportDbFiles.Any())
                {
                    _context.SupportDatabaseFiles.RemoveRange(supportDbFiles);
                    counts["SupportDatabaseFiles"] = supportDbFiles.Count;
                }

                // Vendas e Serviços do usuário
                var produtoUsuarios = await _context.ProdutoUsuarios.Where(x => x.UsuarioId == id).ToListAsync();
                if (produtoUsuarios.Any())
                {
                    _context.ProdutoUsuarios.RemoveRange(produtoUsuarios);
                    counts["ProdutoUsuarios"] = produtoUsuarios.Count;
                }

                var servicoUsuarios = await _context.ServicoUsuarios.Where(x => x.UsuarioId == id).ToListAsync();
                if (servicoUsuarios.Any())
                {
                    _context.ServicoUsuarios.RemoveRange(servicoUsuarios);
                    counts["ServicoUsuarios"] = servicoUsuarios.Count;
                }

                // Sales use the `Venda1s` set but are reported under the key "Vendas".
                var vendas = await _context.Venda1s.Where(x => x.UsuarioId == id).ToListAsync();
                if (vendas.Any())
                {
                    _context.Venda1s.RemoveRange(vendas);
                    counts["Vendas"] = vendas.Count;
                }

                // Imóveis (Propriedades) e anexos
                var propriedades = await _context.Propriedades.Where(x => x.UsuarioId == id).ToListAsync();
                // Costs and photos are queried only when the user has at least one property. Both
                // are filtered by `UsuarioId`, not by property id.
                if (propriedades.Any())
                {
                    var propCustos = await _context.PropriedadeCustos.Where(x => x.UsuarioId == id).ToListAsync();
                    var propFotos  = await _context.PropriedadeFotos.Where(x => x.UsuarioId == id).ToListAsync();
                    // Children are queued before the properties they belong to, matching the
                    // child-first order used elsewhere.
                    if (propCustos.Any()) { _context.PropriedadeCustos.RemoveRange(propCustos); counts["PropriedadeCustos"] = propCustos.Count; }
                    if (propFotos.Any())  { _context.PropriedadeFotos.RemoveRange(propFotos);  counts["PropriedadeFotos"]  = propFotos.Count; }
                    _context.Propriedades.RemoveRange(propriedades);
                    counts["Propriedades"] = propriedades.Count;
                }

                // Logs de sessão do app
                var appSessionLogs = await _context.AppSessionLogs.Where(x => x.UsuarioId == id).ToListAsync();
                if (appSessionLogs.Any())
                {
                    _context.AppSessionLogs.RemoveRange(appSessionLogs);
                    counts["AppSessionLogs"] = appSessionLogs.Count;
                }

                // Eventos de prompt de avaliação do app
                var appReviewPromptLogs = await _context.AppReviewPromptLogs.Where(x => x.UsuarioId == id).ToListAsync();
                if (appReviewPromptLogs.Any())
                {
                    _context.AppReviewPromptLogs.RemoveRange(appReviewPromptLogs);
                    counts["AppReviewPromptLogs"] = appReviewPromptLogs.Count;
                }

                // Relatórios mensais persistidos
                var relatoriosMensais = await _context.RelatoriosMensais.Where(x => x.UsuarioId == id).ToListAsync();
                if (relatoriosMensais.Any())
                {
                    _context.RelatoriosMensais.RemoveRange(relatoriosMensais);
                    counts["RelatoriosMensais"] = relatoriosMensais.Count;
                }

                // Todos os logs de exclusão do usuário.
                var exclusaoLogs = await _context.UsuarioExclusaoLogs.Where(x => x.UsuarioId == id).ToListAsync();
                if (exclusaoLogs.Any())
                {
                    _context.UsuarioExclusaoLogs.RemoveRange(exclusaoLogs);
                    counts["UsuarioExclusaoLogs"] = exclusaoLogs.Count;
                }

                // Final save for everything queued since the planning save, or since the start if
                // there were no plans. A failure here throws `DbUpdateException`.
                await _context.SaveChangesAsync();

                // The total is the sum of all per-table counts. For example, {"Metas": 2,
                // "Movimentacoes": 10} gives total = 12 across 2 tables. Nulled authorship
                // references are not included.
                var total = counts.Values.Sum();
                // The response includes the per-table dictionary and the helper result alongside
                // the summary message.
                return Ok(new { message = $"Purge completo. {total} registros deletados em {counts.Count} tabelas. Conta mantida ativa.", totalDeleted = total, tables = counts, storePendingCancellations = pendingStoreCancellations });
            }
            catch (DbUpdateException dbEx)
            {
                // Prefers the inner exception's message, which usually carries the database
                // provider's error text, and falls back to the outer message when there is no
                // inner exception.
                var innerDb = dbEx.InnerException?.Message ?? dbEx.Message;
                // Any save failure becomes an HTTP 500 with the message in `error`. When the
                // failure comes from the final save, changes saved by the earlier planning save
                // remain saved.
                return StatusCode(500, new { error = "Erro ao fazer purge (DB): " + innerDb });
            }
            catch (Exception ex)
            {
                // Covers non-database failures, including exceptions from the two helpers called
                // at the start. The same inner-message fallback is used.
                var inner = ex.InnerException?.Message ?? ex.Message;
                return StatusCode(500, new { error = "Erro ao fazer purge: " + inner });
            }
        }
    }
}
