using NorsaRo.Web.Models.DTOs;

namespace NorsaRo.API.Services.OfxImport;

// O contrato que o OfxController (Web) usa para importar e conciliar OFX. A implementação,
// ApiOfxImportService, chama as rotas api/OFX da API, como o ReconciliationController.

public interface IOfxImportService
{
    Task<OfxUploadResultDTO> ImportAsync(string userId, Stream conteudo, string nomeArquivo);
    Task<List<OfxTransactionDTO>> GetInboxAsync(string userId, bool showReconciled, bool showIgnored);
    Task<OfxOperacaoResultado> ReconcileStaleAsync(string userId);
    Task<OfxOperacaoResultado> QuickReconcileAsync(string userId, int ofxTransactionId, QuickReconcileOptions options);
    Task<OfxOperacaoResultado> IgnoreTransactionAsync(string userId, int ofxTransactionId, string? reason);
    Task<OfxOperacaoResultado> ReconcileAsInvoicePaymentAsync(string userId, int ofxTransactionId, short cartaoId, int faturaMesAno);
}

public class QuickReconcileOptions
{
    public short CategoriaId { get; set; }
    public short? SubcategoriaId { get; set; }
    public bool ForceCreate { get; set; }
    public string? Descricao { get; set; }
    public string? Obs { get; set; }
    public string? Tag { get; set; }
    public DateTime? Data { get; set; }
    public decimal? Valor { get; set; }
    public short? Parcelas { get; set; }
    public bool Fixa { get; set; }
    public DateTime? DataFinalFixa { get; set; }
}

public class OfxOperacaoResultado
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int OfxTransactionId { get; set; }
}

/// <summary>O arquivo não começa com um cabeçalho OFX reconhecido.</summary>
public class OfxHeaderNotRecognizedException(string message) : Exception(message);

/// <summary>O conteúdo OFX não pôde ser lido.</summary>
public class OfxParseException(string message) : Exception(message);
