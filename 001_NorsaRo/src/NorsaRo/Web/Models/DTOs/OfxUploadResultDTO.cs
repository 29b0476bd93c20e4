/*
 * Result of uploading an OFX file: the import header, its transactions and counts, and the two
 * match shapes those transactions reference. MovimentacaoMatchDTO carries an integer MatchScore
 * with a text MatchReason. AIMatchResultDTO carries an integer Confidence, a Reasoning text and a
 * Source that defaults to "AI".
 */
using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.Web.Models.DTOs;

public class MovimentacaoMatchDTO
{
    /// <summary>
    /// Uses the same decimal converter as the movement DTOs, so a suggested match's id is handled
    /// like MovimentacaoId there.
    /// </summary>
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
    public DateTime MovimentacaoData { get; set; }
    public string MovimentacaoDesc { get; set; } = string.Empty;
    public decimal MovimentacaoValor { get; set; }
    public string? ContaDes { get; set; }
    public string? CategoriaDes { get; set; }
    public int MatchScore { get; set; }
    public string MatchReason { get; set; } = string.Empty;
}

public class AIMatchResultDTO
{
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
    public DateTime MovimentacaoData { get; set; }
    public decimal MovimentacaoValor { get; set; }
    public string MovimentacaoDesc { get; set; } = string.Empty;
    public string? ContaDes { get; set; }
    public string? CategoriaDes { get; set; }
    public int Confidence { get; set; }
    public string Reasoning { get; set; } = string.Empty;
    public string Source { get; set; } = "AI";
}

public class OfxUploadResultDTO
{
    public int OfxImportId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public DateTime ImportDate { get; set; }
    public List<OfxTransactionDTO> Transactions { get; set; } = new();
    public int TotalTransactions { get; set; }
    /// <summary>
    /// Stored values, not computed from Transactions, so they can differ from the list's actual
    /// contents.
    /// </summary>
    public int PendingReconciliation { get; set; }
    public string? Message { get; set; }
}
