/*
 * One parsed OFX transaction for review, carrying its bank data, reconcile state, rule-based match
 * candidates, an optional AI suggestion and optional duplicate details.
 */
using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.Web.Models.DTOs;

public class OfxTransactionDTO
{
    public int OfxTransactionPk { get; set; }
    public string TransactionId { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Memo { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public bool IsReconciled { get; set; }
    public string? CategorySuggestions { get; set; }
    /// <summary>
    /// Starts empty while AIMatchSuggestion starts null, so the candidate list can be enumerated
    /// without a null check.
    /// </summary>
    public List<MovimentacaoMatchDTO> SuggestedMatches { get; set; } = new();
    public AIMatchResultDTO? AIMatchSuggestion { get; set; }

    // Duplicata
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal? DuplicateMatchId { get; set; }
    /// <summary>
    /// Pairs with the nullable DuplicateMatchId above; both default to null.
    /// </summary>
    public string? DuplicateReason { get; set; }
    /// <summary>Resposta crua de api/OFX/FindPendingMatches, preenchida pela Web na revisão.</summary>
    public string? PendingMatchesJson { get; set; }
}
