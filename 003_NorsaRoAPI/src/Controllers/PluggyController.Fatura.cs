using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// Registra um débito Pluggy pendente como o pagamento da fatura FaturaMesAno (AAAAMM) do cartão
    /// CartaoContaId, saindo da conta ContaId: as duas pernas e a fatura paga vêm do
    /// InvoicePaymentTransferHelper, como no pagamento manual de CartoesController; a transação
    /// importada fica aceita e ligada à perna de débito.
    /// </summary>
    [HttpPost("reconcile-invoice")]
    public async Task<IActionResult> ReconcileInvoice([FromBody] PluggyReconcileInvoiceDTO request)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        var pluggyTrans = await _context.PluggyTransactions
            .FirstOrDefaultAsync(t => t.PluggyTransactionId == request.PluggyTransactionId &&
                                      t.UsuarioId == usuarioId &&
                                      t.Status == "PENDING");
        if (pluggyTrans == null)
            return NotFound("Transação não encontrada");

        if (!int.TryParse(request.FaturaMesAno, out var mesAno))
            return BadRequest("FaturaMesAno inválido (AAAAMM)");

        var contaPagadora = await _context.Conta
            .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == request.ContaId && !c.IsDeleted);
        var contaCartao = await _context.Conta
            .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == request.CartaoContaId && !c.IsDeleted);
        if (contaPagadora == null || contaCartao == null)
            return BadRequest("Conta não encontrada");

        try
        {
            // The helper refuses a card that is not ContaTipo "R" and a payer equal to the card.
            var result = await _invoicePaymentHelper.CreateAsync(new InvoicePaymentInput
            {
                UsuarioId = usuarioId,
                ContaPagadora = contaPagadora,
                ContaCartao = contaCartao,
                MesAno = mesAno,
                ValorPagamento = Math.Abs(pluggyTrans.Amount),
                DataPagamento = pluggyTrans.TransactionDate,
                ImpId = "PLUGGY",
                Obs = "Pagamento de fatura via Open Finance (Pluggy)",
                DescOriginalSuffix = pluggyTrans.Description
            });

            pluggyTrans.Status = "ACCEPTED";
            pluggyTrans.MovimentacaoId = result.MovDebitoId;
            pluggyTrans.SuggestionSource = "BILL_PAYMENT";
            pluggyTrans.ProcessedAt = DateTimeHelper.Now;
            await _context.SaveChangesAsync();

            return Ok(new { success = true, movDebitoId = result.MovDebitoId, movCreditoId = result.MovCreditoId, faturaMesAno = mesAno });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(ex.Message);
        }
    }
}
