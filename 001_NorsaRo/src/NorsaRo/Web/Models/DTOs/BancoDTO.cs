using System.Text.Json.Serialization;

namespace NorsaRo.Web.Models.DTOs;

/// <summary>
/// Banco como a API devolve em api/Bancos, com as configurações de importação por tipo de conta.
/// </summary>
public class BancoDTO
{
    public short BancoId { get; set; }
    public string BancoNome { get; set; } = string.Empty;
    public byte[]? BancoIcone { get; set; }
    public string? BancoIconeGxi { get; set; }
    public bool BancoStatus { get; set; }
    public bool BancoPadrao { get; set; }
    public int? BancoRanking { get; set; }
    public bool BancoPluggyHabilitado { get; set; }
    public int? PluggyConnectorId { get; set; }
    public int? PluggyConnectorIdPJ { get; set; }
    public short? BancoImportacaoTipo { get; set; }
    public string? BancoPrompt { get; set; }
    public string? BancoLlmProvider { get; set; }
    public string? BancoCNPJ { get; set; }
    public string? LogoUrl { get; set; }
    [JsonPropertyName("bancoImportacaos")]
    public List<BancoImportacaoDTO>? BancoImportacoes { get; set; }
}

/// <summary>
/// Formatos aceitos (separados por vírgula) e layout de importação para um tipo de conta.
/// </summary>
public class BancoImportacaoDTO
{
    public string ContaTipo { get; set; } = string.Empty;
    public string? Formatos { get; set; }
    public string? CsvLayout { get; set; }
    public string? CsvSignConvention { get; set; }
    public string? AiPrompt { get; set; }
}
