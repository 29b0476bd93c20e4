/*
 * Records a credit card invoice payment as two linked ledger rows and marks the invoice month as
 * paid. The paying account gets a negative row and the card account a positive row that points
 * back to it. The card's ContaCredito row for that month is updated, or created when absent. Rows
 * are only added to the context and nothing is saved here, so the caller must save for the
 * returned ids to exist. The card account must be of type "R" and must differ from the paying
 * account.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services;

public sealed class InvoicePaymentInput
{
    public required short UsuarioId { get; init; }
    public required Conta ContaPagadora { get; init; }
    public required Conta ContaCartao { get; init; }
    public required int MesAno { get; init; }
    /// <summary>
    /// The ledger rows use the absolute value, while CcValorPagamento stores this value with its
    /// sign.
    /// </summary>
    public required decimal ValorPagamento { get; init; }
    public required DateTime DataPagamento { get; init; }
    public required string ImpId { get; init; }
    /// <summary>
    /// Null becomes an empty string on both ledger rows.
    /// </summary>
    public string? Obs { get; init; }
    public string? DescPagadora { get; init; }
    public string? DescCartao { get; init; }
    /// <summary>
    /// When non-empty, this replaces the month in the debit row's original description.
    /// </summary>
    public string? DescOriginalSuffix { get; init; }

    /// <summary>
    /// Pre-computed invoice total. When set, persisted to ContaCredito.CcvalorFatCalculado.
    /// </summary>
    public decimal? ValorFaturaCalculado { get; init; }
}

/// <summary>
/// Ids of the debit and credit rows, which stay unsaved until the caller saves the context.
/// </summary>
public sealed class InvoicePaymentResult
{
    public required decimal MovDebitoId { get; init; }
    public required decimal MovCreditoId { get; init; }
}

public sealed class InvoicePaymentTransferHelper : IInvoicePaymentTransferHelper
{
    private readonly AlvaVanContext _context;

    public InvoicePaymentTransferHelper(AlvaVanContext context)
    {
        _context = context;
    }

    public async Task<InvoicePaymentResult> CreateAsync(InvoicePaymentInput input)
    {
        const string ccTipo = "R";

        // A null type counts as empty, and the value is trimmed first, so "R " passes.
        if ((input.ContaCartao.ContaTipo ?? "").Trim() != ccTipo)
            throw new System.InvalidOperationException(
                $"InvoicePaymentTransferHelper requires ContaCartao.ContaTipo='{ccTipo}', " +
                $"got '{input.ContaCartao.ContaTipo}' (ContaId={input.ContaCartao.ContaId})");

        if (input.ContaPagadora.ContaId == input.ContaCartao.ContaId)
            throw new System.InvalidOperationException(
                "Conta pagadora e cartão não podem ser a mesma.");

        // Ids are max + 1 and max + 2 per user, counting rows already added but not yet saved.
        var dbMaxId = await _context.Movimentacaos
            .Where(m => m.UsuarioId == input.UsuarioId)
            .MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0;
        var localMaxId = _context.Movimentacaos.Local
            .Where(m => m.UsuarioId == input.UsuarioId)
            .Max(m => (decimal?)m.MovimentacaoId) ?? 0;
        // A saved max of 10 and a tracked-but-unsaved max of 12 give ids 13 and 14. A user with no
        // rows at all gets 1 and 2.
        var maxId = System.Math.Max(dbMaxId, localMaxId);

        decimal idDebito  = maxId + 1m;
        decimal idCredito = maxId + 2m;

        // A payment of -150 gives a debit of -150 and a credit of +150.
        decimal valor = System.Math.Abs(input.ValorPagamento);
        // One Unix-millisecond timestamp is shared by all three rows' UpdatedAt.
        long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        Guid debitoSyncId  = Guid.NewGuid();
        Guid creditoSyncId = Guid.NewGuid();
        string descPagadora = input.DescPagadora ?? $"Pagto Fatura {input.ContaCartao.ContaDes}";
        string descCartao  = input.DescCartao  ?? "Pagamento de Fatura";
        // A null suffix makes the check false, so the month is appended instead, for example
        // "Pagto Fatura Visa 202403".
        string descOrigDebito = input.DescOriginalSuffix?.Length > 0
            ? $"{descPagadora} — {input.DescOriginalSuffix}"
            : $"{descPagadora} {input.MesAno}";

        // MovimentacaoTrfContaOrigemId points at the card account, and MovimentacaoPagtoCart is 0
        // here but 1 on the credit row.
        var debito = new Movimentacao
        {
            UsuarioId                  = input.UsuarioId,
            MovimentacaoId             = idDebito,
            MovimentacaoData           = input.DataPagamento,
            MovimentacaoValor          = -valor,
            MovimentacaoValorImport    = valor,
            MovimentacaoDesc           = descPagadora,
            MovimentacaoDescOriginal   = descOrigDebito,
            ContaId                    = input.ContaPagadora.ContaId,
            MovimentacaoConta          = input.ContaPagadora.ContaDes,
            MovimentacaoCategoria      = "Transferência",
            MovimentacaoSubcategoria   = "Pagamento Fatura",
            MovimentacaoPosicao        = "C",
            MovimentacaoConciliada     = true,
            MovimentacaoImpId          = input.ImpId,
            MovimentacaoObs            = input.Obs ?? "",
            MovimentacaoTag            = "TRANSFERENCIA",
            MovimentacaoDataGasto      = input.DataPagamento,
            MovimentacaoDataPagto      = input.DataPagamento,
            MovimentacaoDataOriginal   = input.DataPagamento,
            MovimentacaoOrigemId       = 0m,
            MovimentacaoTrfContaOrigemId = input.ContaCartao.ContaId,
            MovimentacaoParcTot        = 1,
            MovimentacaoParcatual      = 1,
            MovimentacaoPagtoCart      = 0,
            MovimentacaoDespfixa       = false,
            TransactionHash            = Guid.NewGuid().ToString(),
            SyncId                     = debitoSyncId,
            UpdatedAt                  = now
        };
        // Add only starts tracking, and the row becomes visible to the Local max of any later call
        // on this context.
        _context.Movimentacaos.Add(debito);

        // MovimentacaoOrigemId = idDebito links this row to its debit pair. Only this row carries
        // the invoice month in MovimentacaoFaturaMesano.
        var credito = new Movimentacao
        {
            UsuarioId                    = input.UsuarioId,
            MovimentacaoId               = idCredito,
            MovimentacaoData             = input.DataPagamento,
            MovimentacaoValor            = valor,
            MovimentacaoValorImport      = valor,
            MovimentacaoDesc             = descCartao,
            MovimentacaoDescOriginal     = $"Pagamento Fatura {input.MesAno}",
            ContaId                      = input.ContaCartao.ContaId,
            MovimentacaoConta            = input.ContaCartao.ContaDes,
            MovimentacaoCategoria        = "Transferência",
            MovimentacaoSubcategoria     = "Entrada",
            MovimentacaoPosicao          = "C",
            MovimentacaoConciliada       = true,
            MovimentacaoImpId            = input.ImpId,
            MovimentacaoFaturaMesano     = input.MesAno,
            MovimentacaoObs              = input.Obs ?? "",
            MovimentacaoTag              = "TRANSFERENCIA",
            MovimentacaoDataGasto        = input.DataPagamento,
            MovimentacaoDataPagto        = input.DataPagamento,
            MovimentacaoDataOriginal     = input.DataPagamento,
            MovimentacaoOrigemId         = idDebito,
            MovimentacaoTrfContaOrigemId = input.ContaPagadora.ContaId,
            MovimentacaoParcTot          = 1,
            MovimentacaoParcatual        = 1,
            MovimentacaoPagtoCart        = 1,
            MovimentacaoDespfixa         = false,
            TransactionHash              = Guid.NewGuid().ToString(),
            SyncId                       = creditoSyncId,
            UpdatedAt                    = now
        };
        _context.Movimentacaos.Add(credito);

        // This query runs against the database, so a ContaCredito row that is added to the context
        // but not saved is not found, and a second one gets added.
        var ccRow = await _context.ContaCreditos.FirstOrDefaultAsync(c =>
            c.CcusuarioId == input.UsuarioId &&
            c.CccontaId == input.ContaCartao.ContaId &&
            c.Ccmesano == input.MesAno);

        if (ccRow == null)
        {
            ccRow = new ContaCredito
            {
                CcusuarioId = input.UsuarioId,
                CccontaId   = input.ContaCartao.ContaId,
                Ccmesano    = input.MesAno,
            };
            _context.ContaCreditos.Add(ccRow);
        }
        else
        {
            // The whole entity is marked modified, so every column is written on save, not only
            // the ones set below.
            _context.Entry(ccRow).State = EntityState.Modified;
        }

        ccRow.Ccstatus           = true;
        ccRow.Ccposicao          = "F";
        ccRow.CcDataPagamento    = input.DataPagamento;
        ccRow.CcValorPagamento   = input.ValorPagamento;
        ccRow.CccontaIdpagamento = input.ContaPagadora.ContaId;
        // Each payment gives the invoice row a fresh SyncId.
        ccRow.SyncId             = Guid.NewGuid();
        ccRow.UpdatedAt          = now;
        // When no total is supplied, the stored CcvalorFatCalculado is left as it was.
        if (input.ValorFaturaCalculado.HasValue)
            ccRow.CcvalorFatCalculado = input.ValorFaturaCalculado.Value;

        return new InvoicePaymentResult { MovDebitoId = idDebito, MovCreditoId = idCredito };
    }
}
