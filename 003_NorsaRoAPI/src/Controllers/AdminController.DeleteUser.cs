/*
 * Permanently deletes a user and every row tied to that user through an admin HTTP DELETE
 * endpoint. It first rejects an unknown id or a request to delete the caller's own account. It
 * then runs two cleanup helpers for outside services and removes the user's data table by table.
 * The order matters: dependent rows are queued and saved in several rounds before their parents,
 * and the Usuario row itself is removed and saved last. Database errors and other exceptions
 * become a 500 response that carries the underlying message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers
{
    public partial class AdminController : ControllerBase
    {
        /// <summary>
        /// The action has four outcomes: 404 when the id has no user, 400 when it is the caller's
        /// own id, 200 with the user's name and the pending list after a full delete, and 500 on
        /// any exception raised inside the try block.
        /// </summary>
        [HttpDelete("users/{id}")]
        public async Task<IActionResult> DeleteUser(short id)
        {
            // FindAsync looks the user up by primary key and tracks the entity. The same instance
            // is removed at the end and its UsuarioNome is read for the success message.
            var user = await _context.Usuarios.FindAsync(id);
            if (user == null) return NotFound();

            // Impedir exclusão da própria conta
            var currentId = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;
            // The guard applies only when the caller has a parseable "UsuarioId" claim. For
            // example, a claim of "7" with id 7 returns 400. If the claim is missing or not
            // numeric, the check is skipped.
            if (currentId != null && short.TryParse(currentId, out var meId) && meId == id)
                return BadRequest(new { message = "Você não pode excluir seu próprio usuário." });

            // The two helper calls are inside the try, so an exception from either one returns 500
            // before any database row is deleted by this method.
            try
            {
                // 0) Cancelar cobranças ativas no Mercado Pago antes de
                //    deletar o usuário. Necessário porque:
                //      1. A PIX Store gera preferences MP com expiry de 30min;
                //         se o usuário deleta durante a janela, a preference
                //         fica viva no MP e o plano é aplicado ao usuário
                //         reaproveitado depois.
                //      2. Assinaturas Pro Pessoal/Pro Business continuariam
                //         cobrando indefinidamente.
                await CleanupPluggyItemsAsync(id);
  
                // The value returned by this helper is held until the end and echoed in the
                // success response as pending_store_cancellations.
                var pendingStoreCancellations =
                    await CancelMercadoPagoAndCollectStorePendingsAsync(id);

                // 1) Tabelas que referenciam contas/categorias mas não estavam na cascade
                var metaDepositos = await _context.MetaDepositos
                    .Where(x => x.UsuarioId == id).ToListAsync();
                // Each block follows the same pattern: load the user's rows as tracked entities,
                // then mark them Deleted. Nothing reaches the database until the next
                // SaveChangesAsync call, and an empty list is simply skipped.
                if (metaDepositos.Any()) _context.MetaDepositos.RemoveRange(metaDepositos);

                var metas = await _context.Metas
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (metas.Any()) _context.Metas.RemoveRange(metas);

                var carneLeoLinks = await _context.CarneLeoDeducaoVinculos
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (carneLeoLinks.Any()) _context.CarneLeoDeducaoVinculos.RemoveRange(carneLeoLinks);

                var carneLeoMensal = await _context.CarneLeoMensal
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (carneLeoMensal.Any()) _context.CarneLeoMensal.RemoveRange(carneLeoMensal);

                var invSimulacoes = await _context.InvestimentoSimulacoes
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (invSimulacoes.Any()) _context.InvestimentoSimulacoes.RemoveRange(invSimulacoes);

                var regrasOfx = await _context.CategorizacaoRegras
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (regrasOfx.Any()) _context.CategorizacaoRegras.RemoveRange(regrasOfx);

                var sharings = await _context.ContaCompartilhamentos
                    .Where(g => g.OwnerUsuarioId == id || g.ConvidadoUsuarioId == id).ToListAsync();
                if (sharings.Any()) _context.ContaCompartilhamentos.RemoveRange(sharings);

                // 1.2) Sharing de transações (v1.1.2): remove as autorias das
                //      contas próprias do usuário e limpa as autorias que ele
                //      criou/editou como convidado em contas de OUTROS.
                var autoriasOwner = await _context.MovimentacaoAutorias
                    .Where(a => a.OwnerUsuarioId == id).ToListAsync();
                // Authorship rows on the user's own accounts are deleted outright. The query below
                // excludes them with OwnerUsuarioId != id, so no row is both deleted and edited.
                if (autoriasOwner.Any()) _context.MovimentacaoAutorias.RemoveRange(autoriasOwner);

                var autoriasAtor = await _context.MovimentacaoAutorias
                    .Where(a => a.OwnerUsuarioId != id && (a.CriadoPorUsuarioId == id || a.AtualizadoPorUsuarioId == id))
                    .ToListAsync();
                foreach (var au in autoriasAtor)
                {
                    if (au.CriadoPorUsuarioId == id) au.CriadoPorUsuarioId = null;
                    if (au.AtualizadoPorUsuarioId == id) au.AtualizadoPorUsuarioId = null;
                }

                // 1.5) Movimentacao não tem cascade real — excluímos agora para evitar orfãos
                var movimentacoes = await _context.Movimentacaos
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (movimentacoes.Any()) _context.Movimentacaos.RemoveRange(movimentacoes);

                var movDups = await _context.MovDuplicadas
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (movDups.Any()) _context.MovDuplicadas.RemoveRange(movDups);

                // This first save flushes everything queued so far, including goals, sharing rows,
                // authorship rows and movements, before the planning block loads its graph.
                await _context.SaveChangesAsync();

                // 1.7) Planejamentos — detalhamento por mês com cascade, mas precisamos limpar a tabela auxiliar primeiro
                var plans = await _context.Planejamentos
                    .Include(p => p.PlanejamentoCategoria)
                        .ThenInclude(pc => pc.PlanejamentoSubCategoria)
                    .Where(x => x.UsuarioId == id).ToListAsync();
                // The Include/ThenInclude chain loads each plan's categories and subcategories, so
                // they can be deleted through the navigation collections. Subcategories are queued
                // before their category, and monthly results are queued per plan.
                if (plans.Any())
                {
                    foreach (var p in plans)
                    {
                        foreach (var cfg in p.PlanejamentoCategoria)
                            if (cfg.PlanejamentoSubCategoria.Any())
                                _context.PlanejamentoSubCategoria.RemoveRange(cfg.PlanejamentoSubCategoria);
                        if (p.PlanejamentoCategoria.Any())
                            _context.PlanejamentoCategoria.RemoveRange(p.PlanejamentoCategoria);
                        // This query runs once per plan, so a user with three plans causes three
                        // round trips here. The results are filtered by both user and plan id.
                        var cats = await _context.PlanejamentoResultadoMes
                            .Where(r => r.UsuarioId == id && r.PlanejamentoId == p.PlanejamentoId).ToListAsync();
                        if (cats.Any()) _context.PlanejamentoResultadoMes.RemoveRange(cats);
                    }
                    // The children are saved in their own round first, and the parent plans are
                    // removed and saved only after that. The plan delete therefore runs only once
                    // no child row still points at it.
                    await _context.SaveChangesAsync();
                    _context.Planejamentos.RemoveRange(plans);
                    await _context.SaveChangesAsync();
                }

                // 1.8) Despesas Fiixas
                var fiixas = await _context.DespesaFiixas
                    .Where(x => x.UsuarioId == id).ToListAsync();
                // Queued fixed expenses, like everything else queued from here on, are written by
                // the save just before the user is removed.
                if (fiixas.Any()) _context.DespesaFiixas.RemoveRange(fiixas);

                // 2) OFX — transações não têm UsuarioId, excluímos via OfxImport
                var ofxImportIds = await _context.OfxImports
                    .Where(x => x.UsuarioId == id).Select(x => x.OfxImportId).ToListAsync();
                // OFX transactions are reached through their import ids. For example, imports 10
                // and 11 make the Contains filter select the transactions whose OfxImportId is 10
                // or 11. The imports themselves are then loaded again as full entities so they can
                // be removed.
                if (ofxImportIds.Any())
                {
                    var ofxTxs = await _context.OfxTransactions
                        .Where(x => ofxImportIds.Contains(x.OfxImportId)).ToListAsync();
                    if (ofxTxs.Any()) _context.OfxTransactions.RemoveRange(ofxTxs);
                    var ofxImports = await _context.OfxImports
                        .Where(x => x.UsuarioId == id).ToListAsync();
                    _context.OfxImports.RemoveRange(ofxImports);
                }

                // 3) ContaSaldoHistorico (não tem cascade FK — excluir manualmente)
                var saldoHistoricos = await _context.ContaSaldoHistoricos
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (saldoHistoricos.Any())
                    _context.ContaSaldoHistoricos.RemoveRange(saldoHistoricos);

                // 4) ContaSaldo (governado por trigger, sem FK — excluir antes de Conta)
                var contaSaldos = await _context.ContaSaldos
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (contaSaldos.Any())
                    _context.ContaSaldos.RemoveRange(contaSaldos);

                // 4.5) ContaCredito + Pluggy (governados por FK com CascadeBehavior.NoAction — excluir antes de Conta)
                var conta = await _context.Conta
                    .Where(x => x.UsuarioId == id).ToListAsync();
       
                // The account ids restrict the credit rows to accounts that belong to this user.
                // The query requires both CcusuarioId == id and an account id from this list, and
                // it is skipped when the user has no accounts.
                var contaId = conta.Select(c => c.ContaId).ToList();
                if (contaId.Any())
                {
                    var contaCredito = await _context.ContaCreditos
                        .Where(x => x.CcusuarioId == id && contaId.Contains(x.CccontaId)).ToListAsync();
                    if (contaCredito.Any())
                        _context.ContaCreditos.RemoveRange(contaCredito);
                }

                // All five connection-related sets are loaded before any of them is removed. They
                // are deleted in the same save as the accounts, so EF Core orders those deletes
                // using the relationships known to its model.
                var pluggyTxs = await _context.PluggyTransactions
                    .Where(x => x.UsuarioId == id).ToListAsync();
                var pluggyAccMaps = await _context.PluggyAccountMappings
                    .Where(x => x.UsuarioId == id).ToListAsync();
                var pluggyCatMaps = await _context.PluggyCategoryMappings
                    .Where(x => x.UsuarioId == id).ToListAsync();
                var pluggyLogs = await _context.PluggyUsageLogs
                    .Where(x => x.UsuarioId == id).ToListAsync();
                var pluggyConns = await _context.PluggyConnections
                    .Where(x => x.UsuarioId == id).ToListAsync();

                if (pluggyTxs.Any()) _context.PluggyTransactions.RemoveRange(pluggyTxs);
                if (pluggyAccMaps.Any()) _context.PluggyAccountMappings.RemoveRange(pluggyAccMaps);
                if (pluggyCatMaps.Any()) _context.PluggyCategoryMappings.RemoveRange(pluggyCatMaps);
                if (pluggyLogs.Any()) _context.PluggyUsageLogs.RemoveRange(pluggyLogs);
                if (pluggyConns.Any()) _context.PluggyConnections.RemoveRange(pluggyConns);

                // Accounts are queued only after their balances, history, credit rows and
                // connection data, so all of them reach the database in the same save round.
                if (conta.Any()) _context.Conta.RemoveRange(conta);               
                var subcategoria = await _context.Subcategoria
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (subcategoria.Any()) _context.Subcategoria.RemoveRange(subcategoria);

                var categoria = await _context.Categoria
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (categoria.Any()) _context.Categoria.RemoveRange(categoria);

                var categoriaIndex = await _context.CategoriaIndices
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (categoriaIndex.Any()) _context.CategoriaIndices.RemoveRange(categoriaIndex);

                var alertaUsuario = await _context.AlertaUsuarios
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (alertaUsuario.Any()) _context.AlertaUsuarios.RemoveRange(alertaUsuario);

                var configuracaoAlerta = await _context.ConfiguracaoAlertas
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (configuracaoAlerta.Any()) _context.ConfiguracaoAlertas.RemoveRange(configuracaoAlerta);

                var novidadeVisualizacao = await _context.NovidadeVisualizacoes
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (novidadeVisualizacao.Any()) _context.NovidadeVisualizacoes.RemoveRange(novidadeVisualizacao);

                var llmUsageLog = await _context.LlmUsageLogs
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (llmUsageLog.Any()) _context.LlmUsageLogs.RemoveRange(llmUsageLog);

                var logSistema = await _context.LogSistemas
                    .Where(x => x.UsuarioId == id).ToListAsync();
                // Count > 0 on the loaded list has the same effect as the Any() checks used above.
                if (logSistema.Count > 0) _context.LogSistemas.RemoveRange(logSistema);

                var usuarioLog = await _context.UsuarioLogs
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (usuarioLog.Count > 0) _context.UsuarioLogs.RemoveRange(usuarioLog);

                var deviceUsuario = await _context.DeviceUsuarios
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (deviceUsuario.Count > 0) _context.DeviceUsuarios.RemoveRange(deviceUsuario);

                var usuarioNotificacao = await _context.Usuarionotificacaos
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (usuarioNotificacao.Count > 0) _context.Usuarionotificacaos.RemoveRange(usuarioNotificacao);

                // NotificacaoLog.UsuarioId é nullable e chave secundária —
                // pode haver logs FCM mesmo após Usuarionotificacao ser apagado.
                var notificacaoLog = await _context.NotificacaoLogs
                    .Where(x => x.NotificacaoLogUsuarioId == id).ToListAsync();
                // This set uses its own column, NotificacaoLogUsuarioId, rather than UsuarioId.
                if (notificacaoLog.Count > 0) _context.NotificacaoLogs.RemoveRange(notificacaoLog);


                var filtro = await _context.Filtros
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (filtro.Any()) _context.Filtros.RemoveRange(filtro);

                var aviso = await _context.Avisos
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (aviso.Any()) _context.Avisos.RemoveRange(aviso);

                var billPagamento = await _context.BillPagamentos
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (billPagamento.Any()) _context.BillPagamentos.RemoveRange(billPagamento);

                var billUsuario = await _context.BillUsuarios
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (billUsuario.Any()) _context.BillUsuarios.RemoveRange(billUsuario);

                // Arquivos de banco enviados ao suporte.
                var supportDbFiles = await _context.SupportDatabaseFiles
                    .Where(x => x.UserId == id).ToListAsync();
                // Support files are matched on UserId, not UsuarioId.
                if (supportDbFiles.Any()) _context.SupportDatabaseFiles.RemoveRange(supportDbFiles);

                // ProdutoUsuario / ServicoUsuario: ligados ao usuario, sem cascade
                var prodU = await _context.ProdutoUsuarios
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (prodU.Any()) _context.ProdutoUsuarios.RemoveRange(prodU);

                var servU = await _context.ServicoUsuarios
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (servU.Any()) _context.ServicoUsuarios.RemoveRange(servU);

                // Venda1: itens de venda do PDV com NoAction para Rota/Usuario/Conta
                var vendas = await _context.Venda1s
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (vendas.Any()) _context.Venda1s.RemoveRange(vendas);

                // Propriedade (gestão rural): custos, fotos e imóveis,
                // todos com RESTRICT — precisa limpar filhos antes do pai
                var propriedades = await _context.Propriedades
                    .Where(x => x.UsuarioId == id).ToListAsync();
                // Costs and photos are matched by UsuarioId, not by property id, and they are
                // loaded only when the user owns at least one property. Both are queued ahead of
                // the properties in the same save.
                if (propriedades.Any())
                {
                    var propCustos = await _context.PropriedadeCustos
                        .Where(x => x.UsuarioId == id).ToListAsync();
                    var propFotos = await _context.PropriedadeFotos
                        .Where(x => x.UsuarioId == id).ToListAsync();
                    if (propCustos.Any()) _context.PropriedadeCustos.RemoveRange(propCustos);
                    if (propFotos.Any()) _context.PropriedadeFotos.RemoveRange(propFotos);
                    _context.Propriedades.RemoveRange(propriedades);
                }

                // SessionLog / App Review Prompt — FKs ao Usuario sem cascade.
                var sessionLogs = await _context.AppSessionLogs
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (sessionLogs.Count > 0) _context.AppSessionLogs.RemoveRange(sessionLogs);

                var reviewLogs = await _context.AppReviewPromptLogs
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (reviewLogs.Count > 0) _context.AppReviewPromptLogs.RemoveRange(reviewLogs);

                // RelatorioMensal — limpa o snapshot do relatório mensal.
                var relatoriosMensais = await _context.RelatoriosMensais
                    .Where(x => x.UsuarioId == id).ToListAsync();
                if (relatoriosMensais.Count > 0) _context.RelatoriosMensais.RemoveRange(relatoriosMensais);

                // UsuarioExclusaoLog — limpa o histórico junto com o usuário.
                var exclusaoLogs = await _context.UsuarioExclusaoLogs
                    .Where(x => x.UsuarioId == id).ToListAsync();
                // The user's own exclusion history is deleted too, so no UsuarioExclusaoLogs row
                // for this id remains after the delete.
                if (exclusaoLogs.Count > 0) _context.UsuarioExclusaoLogs.RemoveRange(exclusaoLogs);

                // 11) Save antes de remover o Usuario (evita FK violations no SaveChanges)
                await _context.SaveChangesAsync();

                // 12) Remover o usuario
                _context.Usuarios.Remove(user);
                // The user row is removed in a separate final save, after every dependent set
                // above has been written. Each save commits on its own, so an exception here
                // leaves the earlier deletions in place.
                await _context.SaveChangesAsync();

                // user.UsuarioNome is still readable because the entity object remains in memory
                // after it is deleted.
                return Ok(new
                {
                    message = $"Usuário '{user.UsuarioNome}' e todos os seus dados foram excluídos permanentemente.",
                    pending_store_cancellations = pendingStoreCancellations,
                });
            }
            catch (DbUpdateException ex)
            {
                // The inner exception usually holds the database provider's message, such as a
                // foreign key error. It is used when present, otherwise the outer message is used,
                // and the text is returned to the client.
                var inner = ex.InnerException?.Message ?? ex.Message;
                return StatusCode(500, new { message = $"Erro ao excluir usuário (DB): {inner}" });
            }
            catch (Exception ex)
            {
                // Any other failure, including one thrown by the two helper calls, is reported the
                // same way, with a message prefix that does not say (DB).
                var inner = ex.InnerException?.Message ?? ex.Message;
                return StatusCode(500, new { message = $"Erro ao excluir usuário: {inner}" });
            }
        }
    }
}
