using NorsaRo.API.Services;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Models.DTOs;

/// <summary>
/// ReconciledCount is at most TotalTransactions for the same import.
/// </summary>
public class OfxImportDTO
{
    public int OfxImportId { get; set; }
    public short UsuarioId { get; set; }
    public short ContaId { get; set; }
    public string ContaNome { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public DateTime ImportDate { get; set; }
    public int TotalTransactions { get; set; }
    public int ReconciledCount { get; set; }
}

public class QuickReconcileRequest
{
    public int OfxTransactionId { get; set; }
    public short CategoriaId { get; set; }
    public short? SubcategoriaId { get; set; }
    /// <summary>Se true, ignora candidatos do Smart Match e força criação (parcelas/despesas fixas do botão ➕).</summary>
    public bool ForceCreate { get; set; } = false;

    // Campos opcionais de override (para modal de edição completa)
    public string? Descricao { get; set; }
    public string? Obs { get; set; }
    public string? Tag { get; set; }
    public DateTime? Data { get; set; }
    public decimal? Valor { get; set; }
    public short? Parcelas { get; set; }
    /// <summary>
    /// Fixa and DataFinalFixa go together; DataFinalFixa only matters when Fixa is true.
    /// </summary>
    public bool Fixa { get; set; } = false;
    public DateTime? DataFinalFixa { get; set; }
}

public class DiscardRequest
{
    public int OfxTransactionId { get; set; }
    public string? Reason { get; set; }
}

/// <summary>
/// OfxTransactionPk is the database key; TransactionId is the identifier text read from the
/// statement file.
/// </summary>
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
    /// <summary>
    /// CategorySuggestions and PendingMatches are carried as raw strings and are not parsed here.
    /// </summary>
    public string? CategorySuggestions { get; set; }
    public string? PendingMatches { get; set; }
    /// <summary>Lançamento que esta ofx provavelmente duplica (mesma data/valor/tipo).</summary>
    [JsonConverter(typeof(Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal? DuplicateMatchId { get; set; }
    public string? DuplicateReason { get; set; }
    /// <summary>Sugestão vinda de cache ou resposta nova do Gemini para ofx sem match.</summary>
    public AIMatchResultDTO? AIMatchSuggestion { get; set; }
    /// <summary>True se soma com outra ofx zera (transferência interna).</summary>
    public bool IsTransferCandidate { get; set; }
    /// <summary>
    /// Set only when IsTransferCandidate is true and a pair has been found.
    /// </summary>
    public OfxTransferMatchDTO? TransferMatch { get; set; }
    public List<MovimentacaoMatchDTO> SuggestedMatches { get; set; } = new();
}

/// <summary>
/// Amount and Direction describe the paired transaction; Score ranks how confident the pairing is.
/// </summary>
public class OfxTransferMatchDTO
{
    public int PairOfxTransactionId { get; set; }
    public short PairContaId { get; set; }
    public string PairContaNome { get; set; } = "";
    public decimal Amount { get; set; }
    public DateTime PairDate { get; set; }
    public string Direction { get; set; } = "";
    public int Score { get; set; }
    public string Razao { get; set; } = "";
}

/// <summary>
/// SourceContaId and DestContaId say which side of the pair the money leaves and enters.
/// </summary>
public class ReconcileOfxTransferRequestDTO
{
    public int OfxTransactionId { get; set; }
    public int PairOfxTransactionId { get; set; }
    public short SourceContaId { get; set; }
    public short DestContaId { get; set; }
    public string? Description { get; set; }
}

public class MovimentacaoMatchDTO
{
    [JsonConverter(typeof(Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
    public DateTime MovimentacaoData { get; set; }
    public decimal MovimentacaoValor { get; set; }
    public string MovimentacaoDesc { get; set; } = string.Empty;
    public string? ContaDes { get; set; }
    public string? CategoriaDes { get; set; }
    /// <summary>
    /// MatchScore orders the candidates, and MatchReason explains the score to the user.
    /// </summary>
    public int MatchScore { get; set; }
    public string MatchReason { get; set; } = string.Empty;
}

public class OfxUploadResultDTO
{
    public int OfxImportId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public DateTime ImportDate { get; set; }
    public int TotalTransactions { get; set; }
    public int PendingReconciliation { get; set; }
    public List<OfxTransactionDTO> Transactions { get; set; } = new();
    public string? Message { get; set; }
}

public class ReconciliationRequestDTO
{
    public int OfxTransactionId { get; set; }
    [JsonConverter(typeof(Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
}

/// <summary>
/// CategoriaId and SubcategoriaId are optional, so a record can be created before it is
/// categorized.
/// </summary>
public class CreateFromOfxDTO
{
    public int OfxTransactionId { get; set; }
    public short ContaId { get; set; }
    public short? CategoriaId { get; set; }
    public short? SubcategoriaId { get; set; }
}

/// <summary>
/// Payload para o endpoint de parse híbrido (Drawer+Chat premium).
/// Recebe texto livre + conta selecionada; backend retorna schema estruturado
/// (DriverType enum + Sender + Receiver + Valor + Data speculative) para o
/// NewTransactionDrawer pré-preencher Source/Destination/Descrição.
/// </summary>
public class ParseAiTextRequestDTO
{
    /// <summary>Texto bruto descrevendo a transação ("Recebi 5000 do Emprego").</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>Conta padrão para Bank↔Bank (janela entre contas do usuário). Opcional.</summary>
    public short ContaId { get; set; }

    /// <summary>Modelo Gemini alvo. Vem do usuário (gemini-flash-latest default).</summary>
    public string? LlmModel { get; set; }
}
