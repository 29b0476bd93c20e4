/*
 * Reverses a recorded credit-card invoice payment for one card account and invoice month, always
 * acting as the card's owner once the caller passes a write-permission check. Inside one database
 * transaction it soft-deletes the payment's credit leg on the card and its matching debit leg, and
 * the next month's adjustment entry that cites this invoice. In the same transaction it reopens
 * the invoice's transactions and clears the month's ContaCredito payment data. After the commit it
 * recomputes the calculated invoice value for the month, and for the next month when an adjustment
 * was removed; an exception before that point rolls everything back and returns 500.
 */
using FirebaseAdmin.Messaging;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Google.Apis.Services;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Transactions;
using Microsoft.Data.SqlClient;
using System.Data;

namespace NorsaRo.API.Controllers
{
    public partial class CartoesController : ControllerBase
    {
        /// <summary>
        /// mesAno is a year*100+month value such as 202601; ownerUsuarioId is passed when the
        /// caller acts on another user's card, and ResolveCardOwnerAsync decides whether that is
        /// allowed.
        /// </summary>
        [HttpPost("revertpagamento")]
        public async Task<IActionResult> RevertPagamento(short contaId, int mesAno, short? ownerUsuarioId = null)
        {
            // Quem está executando (precisa estar autenticado via JWT)
            var usuarioId = GetUsuarioId();               // quem fez pagar/reverter

            // Verifica permissão (titular ou usuário vinculado)
            var owner = await ResolveCardOwnerAsync(usuarioId, ownerUsuarioId, contaId, forWrite: true);
            // From here on every query filters by ownerId rather than the caller's id, so linked
            // users read and write the owner's rows.
            if (owner == null) return Forbid();

            // agora operamos SEMPRE no contexto do dono
            var ownerId = owner.Value;

            _logger.LogInformation($"[REVERT] Starting Revert for ContaId: {contaId}, MesAno: {mesAno}, Owner: {ownerId}, By: {usuarioId}");

            // The transaction covers only the soft-deletes and reopenings; the recalculations at
            // the end run after the commit.
            using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                // FindAsync takes key values in the entity's key order, so the arguments must stay
                // as (contaId, ownerId).
                var cartao = await _context.Conta.FindAsync(contaId, ownerId);
                if (cartao == null)
                {
                    _logger.LogWarning("[REVERT] Card Account not found");
                    return NotFound("Cartão não encontrado");
                }

                // 1. Identificar e Remover a Perna de Crédito do Pagamento (aqui no mesAno de pagamento)
                long updatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // Takes the first non-deleted positive entry for this card and month that
                // FaturaRules.EhPagamentoDeFatura classifies as an invoice payment. The query has
                // no ordering, so when several match, only one is reverted.
                var pagtoCredito = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == ownerId
                             && !m.IsDeleted
                             && m.ContaId == contaId
                             && m.MovimentacaoFaturaMesano == mesAno
                             && m.MovimentacaoValor > 0)
                    .Where(FaturaRules.EhPagamentoDeFatura)
                    .FirstOrDefaultAsync();

                _logger.LogInformation($"[REVERT] Payment Credit leg found: {pagtoCredito != null} (ID: {pagtoCredito?.MovimentacaoId})");

                Movimentacao? pagtoDebito = null;
                
                if (pagtoCredito != null)
                {
                   // The direct link via MovimentacaoOrigemId is tried first; a value of zero or
                   // less means no link was stored.
                   if (pagtoCredito.MovimentacaoOrigemId > 0)
                   {
                       pagtoDebito = await _context.Movimentacaos
                           .Where(m => m.UsuarioId == ownerId
                                    && !m.IsDeleted
                                    && m.MovimentacaoId == pagtoCredito.MovimentacaoOrigemId)
                           .FirstOrDefaultAsync();
                   }
                   
                   // The fallback matches the shape of the transfer. For example, a +500 credit on
                   // card 7 paid from account 3 matches a TRANSFERENCIA entry on account 3 of -500
                   // that points back to card 7 and has the same date.
                   if(pagtoDebito == null) 
                   {
                       pagtoDebito = await _context.Movimentacaos
                           .Where(m => m.UsuarioId == ownerId
                                    && !m.IsDeleted
                                    && m.ContaId == (decimal)pagtoCredito.MovimentacaoTrfContaOrigemId
                                    && m.MovimentacaoTrfContaOrigemId == (decimal)contaId
                                    && m.MovimentacaoTag == "TRANSFERENCIA"
                                    && m.MovimentacaoValor == -pagtoCredito.MovimentacaoValor
                                    && m.MovimentacaoData == pagtoCredito.MovimentacaoData)
                           .FirstOrDefaultAsync();
                   }

                   // Rows are soft-deleted rather than removed. One updatedAt value is shared by
                   // every row touched in this reversal.
                   pagtoCredito.IsDeleted = true;
                   pagtoCredito.UpdatedAt = updatedAt;
                   if (pagtoDebito != null)
                   {
                       pagtoDebito.IsDeleted = true;
                       pagtoDebito.UpdatedAt = updatedAt;
                   }
                   _logger.LogInformation($"[REVERT] Payment legs soft-deleted: credito={pagtoCredito.MovimentacaoId}, debito={pagtoDebito?.MovimentacaoId}");
                }

                // 2. Identificar o PRÓXIMO mês da fatura (MesAno + 1)
                // Ex: Se paguei em 202601, o próximo mês "teórico" é 202602.
                int proximoMesAno = CalcularProximoMesAno(mesAno);

                // 3. Identificar e remover o EFEITO no próximo mês (Ajuste de Fatura)
                // O PagarFatura gera uma transação de "Ajuste" no próximo mês (202602)
                var ajusteProximoMes = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == ownerId
                             && !m.IsDeleted
                             && m.ContaId == contaId
                             && m.MovimentacaoFaturaMesano == proximoMesAno
                             && m.MovimentacaoCategoria == "Ajustes"
                             && m.MovimentacaoTag == "AJUSTE_FATURA"
                             && m.MovimentacaoObs != null 
                             && (m.MovimentacaoObs.Contains($"fatura {mesAno}"))) 
                    .FirstOrDefaultAsync();

                // The adjustment is found only through its observation text containing "fatura
                // 202601" for mesAno 202601. An adjustment whose text differs stays in place, and
                // the next month is then not recalculated.
                if (ajusteProximoMes != null)
                {
                    ajusteProximoMes.IsDeleted = true;
                    ajusteProximoMes.UpdatedAt = updatedAt;
                    _logger.LogInformation($"[REVERT] Soft-deleted adjustment transaction from next invoice: {proximoMesAno}, Value: {ajusteProximoMes.MovimentacaoValor}");
                }

                // The normalized closing day defines the invoice period and also drives the
                // open/closed decision further down.
                var vencimentoDia = FaturaRules.NormalizarFechamento(cartao.ContaFechamentofatura);
                var (dataIni, dataFim) = GetPeriodoFatura(mesAno, vencimentoDia);

                // An entry counts as part of the invoice when it is tagged with mesAno, or when it
                // is untagged and dated within [dataIni, dataFim], both ends included.
                var movsQueimadas = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == ownerId
                             && !m.IsDeleted
                             && m.ContaId == contaId
                             && (
                                 m.MovimentacaoFaturaMesano == mesAno
                                 || (
                                    m.MovimentacaoFaturaMesano == null
                                    && m.MovimentacaoData >= dataIni
                                    && m.MovimentacaoData <= dataFim
                                 )
                             ))
                    .ToListAsync();

                _logger.LogInformation($"[REVERT] Reverting {movsQueimadas.Count} invoice transactions to Open.");
                // The credit leg was soft-deleted only in memory, so the database query above
                // still returns it; the id check keeps it from being reopened.
                foreach (var mov in movsQueimadas)
                {
                    // Evita reabrir a perna de crédito que acabamos de deletar
                    if (mov.MovimentacaoId != pagtoCredito?.MovimentacaoId)
                    {
                        // "A" marks the entry as open. The value 1753-01-01, the minimum of SQL
                        // Server datetime, serves as the "no payment date" value.
                        mov.MovimentacaoPosicao = "A";
                        mov.MovimentacaoDataPagto = new DateTime(1753, 1, 1);
                        mov.UpdatedAt = updatedAt;
                    }
                }

                // 5. Atualizar ContaCredito do mês de PAGAMENTO
                // Marca como deletado para permitir recalculo limpo
                var ccPagamento = await _context.ContaCreditos
                    .Where(c => c.CcusuarioId == ownerId
                                && c.CccontaId == contaId
                                && c.Ccmesano == mesAno)
                    .FirstOrDefaultAsync();

                if (ccPagamento != null)
                {
                    _logger.LogInformation($"[REVERT] Soft-deleting ContaCredito for MesAno {mesAno} (with legacy compat)");
                    // Besides the soft-delete, the payment fields are reset, so readers that
                    // ignore IsDeleted also see the invoice as unpaid.
                    ccPagamento.IsDeleted = true; 
                    
                    ccPagamento.Ccstatus = false;
                    ccPagamento.CcDataPagamento = new DateTime(1753, 1, 1);
                    ccPagamento.CcValorPagamento = 0;
                    ccPagamento.CccontaIdpagamento = 0;
                    
                    // Recalcula a posição (Aberto vs Fechado)
                    var now = DateTimeHelper.Now;
                    // The current invoice month is computed in the same year*100+month form. Once
                    // today is past the closing day, it moves to next month. For example, with
                    // closing day 10 and today the 15th of month 03, it becomes month 04, so a
                    // month-03 invoice gets "F".
                    int atualMesAno = now.Year * 100 + now.Month;

                    if (now.Day > vencimentoDia)
                    {
                        // AddMonths rolls December over to January of the next year, giving for
                        // example 202512 → 202601.
                        atualMesAno = (now.AddMonths(1).Year * 100) + now.AddMonths(1).Month;
                    }
                    
                    // Invoices before the current invoice month are closed ("F"); the current one
                    // and later ones stay open ("A").
                    ccPagamento.Ccposicao = mesAno < atualMesAno ? "F" : "A";
                    ccPagamento.CcvalorFatCalculado = null; // Zera pois vai ser recalculado
                    ccPagamento.UpdatedAt = updatedAt;
                }
                
                // Nothing is written until this point, so an error earlier leaves the database
                // untouched.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                _logger.LogInformation($"[REVERT] Transaction Committed.");
                
                // 6. Recalcular valores
                // Atualiza o cálculo do mês original
                await AtualizarValorFaturaCalculado(ownerId, contaId, mesAno);
                
                // Atualiza o cálculo do próximo mês (se afetado)
                if (ajusteProximoMes != null)
                {
                    // The next month is recalculated only when an adjustment entry was actually
                    // removed from it.
                    await AtualizarValorFaturaCalculado(ownerId, contaId, proximoMesAno);
                }

                return Ok(new { message = "Pagamento revertido com sucesso" });
            }
            catch (Exception ex)
            {
                // The rollback discards anything saved inside the transaction. The exception
                // message is returned in the 500 response body.
                await transaction.RollbackAsync();
                _logger.LogError(ex, "[REVERT] Error during reversal");
                return StatusCode(500, $"Erro ao reverter pagamento: {ex.Message}");
            }
        }
    }
}
