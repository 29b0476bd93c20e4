/*
 * Records a credit-card invoice payment by linking a Pluggy transaction that carries an invoice to
 * the bank transaction that paid it. Both transactions are loaded for the current user through
 * ObterTransacaoPluggyPorId. The invoice data comes from the first transaction's information
 * dictionary, and the paying local account is resolved from the second transaction's Pluggy
 * account id. Amount and date prefer the invoice's values and fall back to the bill transaction's.
 * Each failed step returns early, so RegisterPaymentAsync is reached only after every input is
 * resolved.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers {
    public partial class PluggyController : ControllerBase {
        [HttpPost("reconcile-invoice")]
        public async Task<IActionResult> ReconcileInvoice(
            [FromBody] PluggyReconcileInvoiceDTO request) {
            if(request == null)
                return BadRequest(new { erro = "Payload inválido." });

            // Zero is treated as absent.
            if(request.InvoiceTransactionId == 0)
                return BadRequest(new { erro = "invoice_transaction_id é obrigatório." });

            var usuarioId = GetUsuarioId();

            if(usuarioId <= 0)
                return Unauthorized();

            var invoiceTransactionResult = await ObterTransacaoPluggyPorId(
                usuarioId,
                request.InvoiceTransactionId);

            // Any result other than OkObjectResult is passed back unchanged, so the lookup's own
            // status code and body reach the client.
            if(invoiceTransactionResult is not OkObjectResult invoiceTransactionResponse)
                return invoiceTransactionResult;

            // The cast assumes the lookup puts a PluggyTransaction in the Ok value; any other type
            // would throw here, outside the try block below.
            var invoiceTransaction = (PluggyTransaction)invoiceTransactionResponse.Value!;
            var invoice = ExtrairFaturaDasInformacoes(PluggyTransactionInformationMapper.ToInformationDictionary(invoiceTransaction));

            if(invoice == null) {
                return BadRequest(new {
                    erro = "A transação Pluggy informada não contém uma fatura válida para registrar pagamento.",
                    invoice_transaction_id = request.InvoiceTransactionId
                });
            }

            // BankTransactionId is used only when BillTransactionId is null. If BillTransactionId
            // is sent as 0, it wins over BankTransactionId and then fails the check below.
            var billTransactionId = request.BillTransactionId ?? request.BankTransactionId;

            if(billTransactionId == null || billTransactionId == 0) {
                return BadRequest(new {
                    erro = "bill_transaction_id é obrigatório.",
                    invoice_transaction_id = request.InvoiceTransactionId
                });
            }

            var billTransactionResult = await ObterTransacaoPluggyPorId(usuarioId, billTransactionId.Value);

            if(billTransactionResult is not OkObjectResult billTransactionResponse)
                return billTransactionResult;

            var billTransaction = (PluggyTransaction)billTransactionResponse.Value!;
            // The paying account must be a local account this user has linked to the bill
            // transaction's Pluggy account id.
            var billContaId = await _contasService.ObterContaPorPluggyAccountIdAsync(
                usuarioId,
                billTransaction.PluggyAccountId);

            if(billContaId == null) {
                return BadRequest(new {
                    erro = $"Não existe conta vinculada ao pluggy_account_id '{billTransaction.PluggyAccountId}' para a bill_transaction_id informada.",
                    invoice_transaction_id = request.InvoiceTransactionId,
                    bill_transaction_id = billTransactionId.Value
                });
            }

            // Example: a ValorPago of 0 with a bill Amount of -350.00 gives 350.00, while a
            // ValorPago of 420 gives 420 whatever the bill says. Abs ignores the sign of the bill
            // amount.
            var billAmount = invoice.ValorPago > 0 ? invoice.ValorPago : Math.Abs(billTransaction.Amount);
            // Date.Date drops the time of day, so a fallback date has no time component.
            var billPaymentDate = invoice.DataPagamento ?? billTransaction.Date.Date;

            // Reached when ValorPago is not positive and the bill amount is zero.
            if(billAmount <= 0) {
                return BadRequest(new {
                    erro = "Não foi possível determinar o valor do pagamento da fatura.",
                    invoice_transaction_id = request.InvoiceTransactionId,
                    bill_transaction_id = billTransactionId.Value
                });
            }

            try {
                var invoicePayment = await _invoicePaymentsService.RegisterPaymentAsync(
                    usuarioId,
                    new CreateInvoicePaymentDTO {
                        BillTransactionId = billTransactionId.Value,
                        InvoiceTransactionId = request.InvoiceTransactionId,
                        CartaoId = invoice.CartaoId,
                        ContaId = billContaId.Value,
                        PaymentDate = billPaymentDate,
                        AmountPaid = billAmount,
                        MarkDebitAsInvoicePayment = true
                    });

                return Ok(new PluggyReconcileInvoiceResponseDTO {
                    Reconciled = true,
                    Invoice = PluggyInvoiceResponseDTO.From(invoice),
                    InvoiceTransaction = PluggyTransactionSummaryDTO.From(invoiceTransaction),
                    BillTransaction = PluggyTransactionSummaryDTO.From(billTransaction),
                    InvoicePayment = PluggyInvoicePaymentResponseDTO.From(invoicePayment)
                });
            }
            catch(Exception ex) {
                // Any exception from registration becomes a 400 that carries its message and
                // echoes both transaction ids.
                return BadRequest(new {
                    erro = ex.Message,
                    invoice_transaction_id = request.InvoiceTransactionId,
                    bill_transaction_id = billTransactionId.Value
                });
            }
        }
    }
}
