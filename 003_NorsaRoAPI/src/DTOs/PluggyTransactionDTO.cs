/*
 * Shapes the data for reviewing pending Pluggy transactions. Each PluggyTransactionReviewDTO holds
 * the bank transaction, its account, any chosen category, a possible duplicate, optional
 * bill-payment and transfer matches, category suggestions, and existing entries that may match.
 * PluggyTransactionsListDTO wraps these with pending, accepted and discarded totals and optional
 * paging. The types hold no logic except the computed IsDuplicate flag.
 */
namespace NorsaRo.API.DTOs;

public class PluggyTransactionReviewDTO
{
    public long PluggyTransactionId { get; set; }
    public DateTime Date { get; set; }
    public string Description { get; set; } = "";
    public string? DescriptionRaw { get; set; }
    public decimal Amount { get; set; }
    public string Type { get; set; } = "";
    public string Status { get; set; } = "";
    public short ContaId { get; set; }
    public string ContaNome { get; set; } = "";
    public int? ConnectionId { get; set; }
    public string? AccountType { get; set; }           // BANK ou CREDIT
    public string? PluggyCategoryId { get; set; }
    public string? PluggyCategoryDesc { get; set; }

    /// <summary>
    /// Decimal, the same type as PluggyMatchDTO.MovimentacaoId, so a match's id can be assigned
    /// here without conversion.
    /// </summary>
    public decimal? MovimentacaoId { get; set; }
    public short? CategoriaId { get; set; }
    public short? SubcategoriaId { get; set; }
    public string? CategoriaNome { get; set; }
    public string? SubcategoriaNome { get; set; }

    public decimal? DuplicateMatchId { get; set; }
    public string? DuplicateReason { get; set; }
    /// <summary>
    /// Computed, not stored: it is true exactly when DuplicateMatchId has a value, so filling
    /// DuplicateReason alone never marks a duplicate. For example, DuplicateMatchId = 42 gives true
    /// and null gives false.
    /// </summary>
    public bool IsDuplicate => DuplicateMatchId.HasValue;

    /// <summary>Nome resolvido (frontend sempre usa)</summary>
    public string? ResolvedName { get; set; }
    /// <summary>Nome legado (para integrações)</summary>
    public string? MerchantName { get; set; }
    public string? MerchantCnpj { get; set; }
    public string? CounterpartName { get; set; }
    public string? CounterpartDocType { get; set; }
    public string? PaymentMethod { get; set; }
    public string? PaymentReason { get; set; }
    public bool IsBillPaymentCandidate { get; set; }
    /// <summary>
    /// The candidate flag above is a separate bool, so the flag and this match are set
    /// independently; check the object for null before reading it.
    /// </summary>
    public BillPaymentMatchDTO? BillPaymentMatch { get; set; }
    public bool IsTransferCandidate { get; set; }
    public TransferMatchDTO? TransferMatch { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so callers can enumerate them without a null check.
    /// </summary>
    public List<PluggySuggestionDTO> Suggestions { get; set; } = new();
    public List<PluggyMatchDTO> Matches { get; set; } = new();
}

/// <summary>
/// The other side of a suspected transfer: the paired transaction's id, account, date and amount,
/// with Direction, a Score and a text reason.
/// </summary>
public class TransferMatchDTO
{
    public long PairTransactionId { get; set; }
    public short? PairContaId { get; set; }
    public string PairContaNome { get; set; } = "";
    public string Direction { get; set; } = "";
    public decimal Amount { get; set; }
    public DateTime PairDate { get; set; }
    public int Score { get; set; }
    public string Razao { get; set; } = "";
}

public class BillPaymentMatchDTO
{
    public short ContaPagadoraId { get; set; }
    public short ContaCartaoId { get; set; }
    public string ContaCartaoNome { get; set; } = "";
    /// <summary>
    /// MesAno is an int and MesAnoFmt holds its display text; Estrategia, Score and Razao describe
    /// the invoice match.
    /// </summary>
    public int MesAno { get; set; }
    public string MesAnoFmt { get; set; } = "";
    public decimal ValorFatura { get; set; }
    public string Estrategia { get; set; } = "";
    public int Score { get; set; }
    public string Razao { get; set; } = "";
}

public class DismissBillPaymentSuggestionRequest
{
    public long PluggyTransactionId { get; set; }
}

/// <summary>
/// CategoriaId is required, while the subcategory is optional; Confianca is a decimal and Source
/// says where the suggestion came from.
/// </summary>
public class PluggySuggestionDTO
{
    public short CategoriaId { get; set; }
    public string CategoriaNome { get; set; } = "";
    public string? CategoriaTipo { get; set; }
    public short? SubcategoriaId { get; set; }
    public string? SubcategoriaNome { get; set; }
    public decimal Confianca { get; set; }
    public string Razao { get; set; } = "";
    public string Source { get; set; } = "";
}

/// <summary>
/// An existing entry that may match the transaction, ranked by MatchScore and explained by
/// MatchReason.
/// </summary>
public class PluggyMatchDTO
{
    public decimal MovimentacaoId { get; set; }
    public DateTime Data { get; set; }
    public decimal Valor { get; set; }
    public string Descricao { get; set; } = "";
    public string? CategoriaNome { get; set; }
    public string? SubcategoriaNome { get; set; }
    public string? ContaNome { get; set; }
    public int MatchScore { get; set; }
    public string MatchReason { get; set; } = "";
}

public class PluggyTransactionsListDTO
{
    public List<PluggyTransactionReviewDTO> Transactions { get; set; } = new();
    public int TotalPending { get; set; }
    public int TotalAccepted { get; set; }
    public int TotalDiscarded { get; set; }

    /// <summary>Paginação (nula quando retornar apenas o resumo)</summary>
    public int? Page { get; set; }
    /// <summary>
    /// PageSize, TotalItems and TotalPages are nullable like Page, so a summary-only response
    /// leaves all four null while the totals stay filled.
    /// </summary>
    public int? PageSize { get; set; }
    public int? TotalItems { get; set; }
    public int? TotalPages { get; set; }
}
