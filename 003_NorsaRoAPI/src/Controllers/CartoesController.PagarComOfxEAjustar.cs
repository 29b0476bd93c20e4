using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using System.Text.Json;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;

namespace NorsaRo.API.Controllers
{
    public partial class CartoesController : ControllerBase
    {
        // POST: api/Cartoes/{contaId}/Faturas/{mesAno}/PagarComOFX
        [HttpPost("{contaId}/Faturas/{mesAno}/PagarComOFX")]
        public async Task<IActionResult> PagarFaturaComOfx(short contaId, int mesAno, [FromBody] PagarFaturaComOfxRequest request)
        {
            var usuarioId = GetUsuarioId();

            if (request.ContaCartaoId != contaId || request.MesAno != mesAno)
            {
                return BadRequest("Dados inconsistentes");
            }

            using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                // 1. Validar OFX
                var ofxTrans = await _context.OfxTransactions
                    .Include(t => t.OfxImport)
                    .FirstOrDefaultAsync(t => t.OfxTransactionId == request.OfxTransactionId && t.OfxImport.UsuarioId == usuarioId);

                if (ofxTrans == null) return NotFound("Transação OFX não encontrada");
                if (ofxTrans.Conciliado) return BadRequest("Transação OFX já conciliada");

                // 2. Identificar Contas
                short contaOrigemId = ofxTrans.OfxImport.ContaId;
                // Carrega ambas as contas para validação e nomes
                var contaOrigem = await _context.Conta.FindAsync(contaOrigemId, usuarioId);
                var contaCartao = await _context.Conta.FindAsync(contaId, usuarioId);

                if (contaOrigem == null || contaCartao == null)
                    return NotFound("Conta de origem ou cartão não encontrados");

                // Lógica de Identificação (Importação pelo Cartão vs Importação de Débito)
                // Se Valor do Cartão for POSITIVO (Crédito na fatura) -> Importei o Cartão -> É reconciliação de FATURA.
                // Se Valor do Cartão for NEGATIVO (Débito na fatura???) -> Raro.

                // Se OFX importado na conta de Cartão (Valor POSITIVO):
                //    - Débito (Saída): Vai para uma Conta Corrente (do usuário).
                //    - Crédito (Entrada na Fatura): Reduz a dívida do Cartão.
                bool isReconciliacaoPeloCartao = ofxTrans.Valor > 0;

                decimal valorPagamento = Math.Abs(ofxTrans.Valor);
                DateTime dataPagamento = ofxTrans.Data;

                // Defaults
                var contaCredito = contaCartao; // Quem recebe (entrada)
                Conta? contaDebito; // Quem paga (saída)

                if (isReconciliacaoPeloCartao)
                {
                    // O Cartão refere-se à fatura. O dinheiro saiu da conta corrente origem.
                    // Precisamos achar a Conta Corrente do usuário.
                    // Tentativa 1: Pegar a primeira conta corrente 'C' ativa que não seja a do cartão.
                    contaDebito = await _context.Conta
                        .Where(c => c.UsuarioId == usuarioId && c.ContaTipo == "C" && !c.IsDeleted)
                        .OrderBy(c => c.ContaId) // Preferência pela mais antiga/padrão
                        .FirstOrDefaultAsync();

                    if (contaDebito == null)
                    {
                        // Fallback: Se não achar corrente, erro explícito.
                        // O usuário precisa ter uma conta corrente cadastrada para debitar o pagamento de fatura.
                        return BadRequest("Não foi possível identificar uma Conta Corrente para registrar a saída do pagamento. Cadastre uma conta corrente.");
                    }
                }
                else
                {
                    // OFX importado na conta corrente (Valor Negativo/Débito) -> O dinheiro saiu da conta origem.
                    contaDebito = contaOrigem;
                }

                if (contaDebito == null || contaCredito == null)
                    return NotFound("Conta de débito ou crédito não identificada.");

                // 3. Criar Movimentação na Conta de Débito (Saída do dinheiro)
                // Dinheiro sai da conta corrente/poupança.

                var maxId = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId)
                    .MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0;

                var newId = maxId + 1;

                var entradaCartao = new Movimentacao
                {
                    UsuarioId = usuarioId,
                    MovimentacaoId = newId,
                    MovimentacaoData = dataPagamento,
                    MovimentacaoValor = -valorPagamento, // Mantém sinal original (negativo) para bater com Resumo
                    MovimentacaoDesc = isReconciliacaoPeloCartao
                        ? "Pagto Fatura " + contaCartao.ContaDes + " (Via OFX Cartão)"
                        : ofxTrans.Descricao ?? "Pagto Fatura " + contaCartao.ContaDes,
                    ContaId = contaDebito.ContaId,
                    MovimentacaoConta = contaDebito.ContaDes,
                    MovimentacaoCategoria = "Transferência",
                    MovimentacaoSubcategoria = "Pagamento Fatura",
                    MovimentacaoPosicao = "C",
                    MovimentacaoDescOriginal = isReconciliacaoPeloCartao
                        ? "Gerado auto p/ OFX Cartão"
                        : ofxTrans.Memo ?? "Pagto Fatura " + mesAno,
                    MovimentacaoImpId = "MANUAL",
                    MovimentacaoObs = request.Obs ?? "Conciliado via OFX",
                    MovimentacaoTag = "TRANSFERENCIA",
                    MovimentacaoDataGasto = dataPagamento,
                    MovimentacaoDataPagto = dataPagamento,
                    MovimentacaoDataOriginal = dataPagamento,
                    MovimentacaoOrigemId = 0,
                    MovimentacaoTrfContaOrigemId = contaId,
                    TransactionHash = Guid.NewGuid().ToString(),
                    SyncId = Guid.NewGuid(),
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };

                _context.Movimentacaos.Add(entradaCartao);

                // 4. Criar Movimentação no Cartão (Crédito - Pagamento de Fatura)
                // Reduz dívida do cartão, "entra" dinheiro virtualmente no cartão.

                var newIdDebito = newId + 1;

                var saidaConta = new Movimentacao
                {
                    UsuarioId = usuarioId,
                    MovimentacaoId = newIdDebito,
                    MovimentacaoData = dataPagamento,
                    MovimentacaoValor = valorPagamento,
                    MovimentacaoDesc = "Pagamento de Fatura",
                    ContaId = contaId,
                    MovimentacaoConta = contaCartao.ContaDes,
                    MovimentacaoCategoria = "Transferência",
                    MovimentacaoSubcategoria = "Entrada",
                    MovimentacaoPosicao = "C",
                    MovimentacaoDescOriginal = "Pagamento Fatura " + mesAno,
                    MovimentacaoImpId = "MANUAL",
                    MovimentacaoFaturaMesano = mesAno, // <--- VÍNCULO CRUCIAL PARA O ZERAR DA FATURA
                    MovimentacaoObs = request.Obs ?? "Conciliado via OFX",
                    MovimentacaoTag = "TRANSFERENCIA",
                    MovimentacaoDataGasto = dataPagamento,
                    MovimentacaoDataPagto = dataPagamento,
                    MovimentacaoDataOriginal = dataPagamento,
                    MovimentacaoOrigemId = 0,
                    MovimentacaoTrfContaOrigemId = contaDebito.ContaId,
                    MovimentacaoPagtoCart = 1,
                    TransactionHash = Guid.NewGuid().ToString(),
                    SyncId = Guid.NewGuid(),
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };

                _context.Movimentacaos.Add(saidaConta);

                // 5. Conciliar OFX
                ofxTrans.Conciliado = true;
                ofxTrans.MovimentacaoId = isReconciliacaoPeloCartao ? newIdDebito : newId; // Linka com o domínio principal
                ofxTrans.DiscardReason = "Paid Invoice (Reconciled)";
                _context.Entry(ofxTrans).State = EntityState.Modified;

                // Calcular Valor Total da Fatura Atual para histórico persistente
                // A fatura abrange um período específico, não apenas transações com MovimentacaoFaturaMesano.
                
                var fechamento = FaturaRules.NormalizarFechamento(contaCartao.ContaFechamentofatura);
                var (dataIni, dataFim) = GetPeriodoFatura(mesAno, fechamento);
                
                var transacoesFatura = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId 
                             && !m.IsDeleted 
                             && m.ContaId == contaId
                             && (m.MovimentacaoFaturaMesano == mesAno || 
                                 (m.MovimentacaoFaturaMesano == null && m.MovimentacaoData >= dataIni && m.MovimentacaoData <= dataFim)))
                    .ToListAsync();
                
                // Regra de Negócio: Valor da Fatura = Soma de todas as movimentações
                // ⚠️ IMPORTANTE: Cada movimentação deve pertencer a UMA e SOMENTE UMA fatura
                // Exclui Ajustes de Saldo pois já foram ajustados para a diferença total anterior
                var valorTotalFatura = transacoesFatura
                    .Where(m => m.MovimentacaoTag?.Trim() != "AJUSTE" && m.MovimentacaoCategoria?.Trim() != "Ajuste de Saldo")
                    .Sum(m => m.MovimentacaoValor) * -1;
                
                // Consulta adicional sumarizada para evitar problemas de tracking
                valorTotalFatura = (await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId 
                             && !m.IsDeleted 
                             && m.ContaId == contaId
                             && (m.MovimentacaoFaturaMesano == mesAno || 
                                 (m.MovimentacaoFaturaMesano == null && m.MovimentacaoData >= dataIni && m.MovimentacaoData <= dataFim))
                             && m.MovimentacaoTag != "AJUSTE" && m.MovimentacaoCategoria != "Ajuste de Saldo")
                    .SumAsync(m => m.MovimentacaoValor)) * -1;

                // Atualiza das transações - marca como paga
                foreach (var t in transacoesFatura)
                {
                    t.MovimentacaoPosicao = "C"; // Paga
                    t.MovimentacaoDataPagto = dataPagamento;
                }
                
                // Atualiza ou cria ContaCredito para MANTER o valor da fatura histórico
                var ccExistente = await _context.ContaCreditos
                    .FirstOrDefaultAsync(cc => cc.CcusuarioId == usuarioId 
                                               && cc.CccontaId == contaId 
                                               && cc.Ccmesano == mesAno);
                    
                if (ccExistente != null)
                {
                    // Atualiza registro existente
                    ccExistente.Ccstatus = true;
                    ccExistente.Ccposicao = "F";
                    ccExistente.CcDataPagamento = dataPagamento;
                    ccExistente.CcValorPagamento = valorPagamento;
                    ccExistente.CccontaIdpagamento = contaDebito.ContaId;
                    ccExistente.CcvalorFatCalculado = valorTotalFatura;
                    _context.Entry(ccExistente).State = EntityState.Modified;
                }
                else
                {
                    // Cria novo registro
                    var novaCC = new ContaCredito
                    {
                        CcusuarioId = usuarioId,
                        CccontaId = contaId,
                        Ccmesano = mesAno,
                        Ccstatus = true,
                        Ccposicao = "F",
                        CcDataPagamento = dataPagamento,
                        CcValorPagamento = valorPagamento,
                        CccontaIdpagamento = contaDebito.ContaId,
                        CcvalorFatCalculado = valorTotalFatura
                    };
                    _context.ContaCreditos.Add(novaCC);
                }

                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                
                // Atualiza cache do Mês Atual
                await AtualizarValorFaturaCalculado(usuarioId, contaId, mesAno);

                // Atualiza cache do Próximo Mês (Essencial para evitar receber valor antigo da fatura atual)
                if (Math.Abs(valorTotalFatura - valorPagamento) > 0.01m)
                {
                    var proximoMesAno = CalcularProximoMesAno(mesAno);
                    await AtualizarValorFaturaCalculado(usuarioId, contaId, proximoMesAno);
                }
                
                return Ok(new { Message = "Pagamento via OFX conciliado com sucesso", MovimentacaoId = newId });
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                return StatusCode(500, "Erro ao processar pagamento via OFX: " + ex.Message);
            }
        }

        #region 💳 Ajustes Manuais (Open Finance)

        /// <summary>
        /// Endpoint exclusivo para reconciliação do saldo do cartão (Open Finance).
        /// Cria uma movimentação de ajuste para compensar a diferença entre a soma das transações e o saldo real do banco.
        /// A movimentação é criada como "não paga" e vinculada ao mês da fatura.
        /// </summary>
        [HttpPost("{contaId}/ajustar-fatura")]
        public async Task<ActionResult<object>> AjustarFatura(short contaId, [FromBody] AjustarFaturaRequest req)
        {
            var usuarioId = GetUsuarioId();
            var conta = await _context.Conta.FirstOrDefaultAsync(c => c.ContaId == contaId && c.UsuarioId == usuarioId && !c.IsDeleted);
            if (conta == null)
                return NotFound($"Conta {contaId} não encontrada");

            if (conta.ContaTipo?.Trim() != "R")
                return BadRequest("Endpoint é exclusivo para cartão de crédito");

            // Validações de negócio
            if (Math.Abs(req.ValorDiferenca) < 0.01m)
                return BadRequest("Diferença muito pequena para ajustar");

            var fechamento = FaturaRules.NormalizarFechamento(conta.ContaFechamentofatura);
            var hoje = DateTimeHelper.Now;
            var dataRef = hoje.Day > fechamento ? hoje.AddMonths(1) : hoje;
            var mesAnoAtual = dataRef.Year * 100 + dataRef.Month;
            if (req.MesAno < mesAnoAtual)
                return BadRequest("Não é possível ajustar faturas de meses anteriores");

            var cc = await _context.ContaCreditos.FirstOrDefaultAsync(cc => cc.CcusuarioId == usuarioId && cc.CccontaId == contaId && cc.Ccmesano == req.MesAno);
            if (cc != null && cc.Ccstatus)
                return BadRequest("Fatura já está paga; ajustes não permitidos");

            // Cálculo do valor conforme natureza da movimentação:
            // ValorDiferenca > 0: saldo do banco maior que soma → registra saída (MovimentacaoValor < 0)
            // ValorDiferenca < 0: saldo do banco menor que soma → registra entrada (MovimentacaoValor > 0)
            var valorMov = -req.ValorDiferenca;
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Evita duplicar: se já existir ajuste do Open Finance para o mesmo mês, atualiza ao invés de criar novo
            var existente = await _context.Movimentacaos
                .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId
                                          && !m.IsDeleted
                                          && m.ContaId == contaId
                                          && m.MovimentacaoFaturaMesano == req.MesAno
                                          && m.MovimentacaoCategoria == "Ajuste OF");

            var descricao = $"Ajuste Open Finance ({(req.ValorDiferenca > 0 ? "lançamento faltante" : "estorno")})";

            decimal newId;
            if (existente != null)
            {
                existente.MovimentacaoValor = valorMov;
                existente.MovimentacaoData = hoje;
                existente.MovimentacaoDataGasto = hoje;
                existente.MovimentacaoDataPagto = hoje;
                existente.MovimentacaoDataOriginal = hoje;
                existente.MovimentacaoDesc = descricao;
                existente.MovimentacaoObs = req.Observacao ?? existente.MovimentacaoObs;
                // Mantém Tag/Categoria/Subcategoria = ajuste detectado pelo Open Finance.
                // MovimentacaoPosicao intencionalmente não é alterado (coluna usada para marcar pagamento de faturas).
                existente.UpdatedAt = nowMs;
                _context.Entry(existente).State = EntityState.Modified;
                newId = existente.MovimentacaoId;
            }
            else
            {
                var maxId = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId)
                    .MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0;
                newId = maxId + 1;

                var mov = new Movimentacao
                {
                    UsuarioId = usuarioId,
                    MovimentacaoId = newId,
                    MovimentacaoData = hoje,
                    MovimentacaoValor = valorMov,
                    MovimentacaoDesc = descricao,
                    ContaId = contaId,
                    MovimentacaoConta = conta.ContaDes,
                    MovimentacaoCategoria = "Ajuste OF",
                    MovimentacaoSubcategoria = string.Empty,
                    MovimentacaoTag = string.Empty,
                    MovimentacaoPosicao = "C",
                    MovimentacaoDescOriginal = descricao,
                    MovimentacaoImpId = "MANUAL",
                    MovimentacaoObs = req.Observacao ?? "Reconciliação com saldo do banco via Open Finance",
                    MovimentacaoFaturaMesano = req.MesAno,
                    MovimentacaoDataGasto = hoje,
                    MovimentacaoDataPagto = hoje,
                    MovimentacaoDataOriginal = hoje,
                    MovimentacaoOrigemId = 0,
                    MovimentacaoTrfContaOrigemId = 0,
                    MovimentacaoValorImport = 0,
                    SyncId = Guid.NewGuid(),
                    UpdatedAt = nowMs
                };
                _context.Movimentacaos.Add(mov);
            }

            await _context.SaveChangesAsync();
            await AtualizarValorFaturaCalculado(usuarioId, contaId, req.MesAno);

            return Ok(new { Message = "Ajuste registrado com sucesso", MovimentacaoId = newId, Valor = valorMov, MesAno = req.MesAno, Atualizado = existente != null });
        }

        #endregion
    }
}
