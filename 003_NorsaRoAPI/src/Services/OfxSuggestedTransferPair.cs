namespace NorsaRo.API.Services;

/// <summary>
/// Suggested cross-account transfer pair detected in an import: a debit in one account matched
/// with a credit in another.
/// </summary>
public sealed class OfxSuggestedTransferPair
{
    /// <summary>
    /// Ids of imported OFX transaction records, not the bank's FITID strings.
    /// </summary>
    public int DebitOfxTransactionId { get; set; }
    public int CreditOfxTransactionId { get; set; }

    /// <summary>
    /// Holds the two accounts of the pair, debit side first.
    /// </summary>
    public short DebitContaId { get; set; }
    public short CreditContaId { get; set; }

    /// <summary>Absolute amount of the transfer.</summary>
    public decimal Amount { get; set; }

    public DateTime DebitDate { get; set; }
    public DateTime CreditDate { get; set; }

    public string DebitDescription { get; set; } = "";
    public string CreditDescription { get; set; } = "";

    /// <summary>0..100, higher = stronger evidence.</summary>
    public int Score { get; set; }

    /// <summary>Optional human-readable signal summary (e.g. "valor exato; datas iguais; descrição PIX - TRANSFERÊNCIA").</summary>
    public string Reason { get; set; } = "";
}
