using System.ComponentModel.DataAnnotations.Schema;

namespace NorsaRo.API.Models;

/// <summary>
/// Bank, with import and connector settings used by statement import.
/// </summary>
public class Banco
{
    public short BancoId { get; set; }

    public string BancoNome { get; set; } = null!;

    public byte[]? BancoIcone { get; set; }

    public string? BancoIconeGxi { get; set; }

    public bool BancoStatus { get; set; }

    public bool BancoPadrao { get; set; }

    public int? BancoRanking { get; set; }

    public bool BancoPluggyHabilitado { get; set; }

    /// <summary>
    /// Separate connector ids for personal and business accounts; both are null when the connector
    /// is not used.
    /// </summary>
    public int? PluggyConnectorId { get; set; }

    public int? PluggyConnectorIdPJ { get; set; }

    public short? BancoImportacaoTipo { get; set; }

    /// <summary>Prompt customizado enviado ao LLM para parsing do extrato deste banco. Null = usa o prompt genérico.</summary>
    public string? BancoPrompt { get; set; }

    /// <summary>URL do logotipo do banco exibida na listagem de seleção.</summary>
    public string? LogoUrl { get; set; }

    /// <summary>
    /// Defaults to "LOCAL"; other values select a different provider for statement parsing.
    /// </summary>
    public string BancoLlmProvider { get; set; } = "LOCAL";

    /// <summary>CNPJ da instituição financeira (14 dígitos, apenas números). Usado na resolução de nome no desktop.</summary>
    public string? BancoCNPJ { get; set; }

    public long    UpdatedAt { get; set; }
    public bool    IsDeleted { get; set; } = false;
    /// <summary>
    /// Unlike the alerts, this SyncId is a string and may be null.
    /// </summary>
    public string? SyncId    { get; set; }

    public virtual ICollection<Conta> Conta { get; set; } = new List<Conta>();

    public virtual ICollection<BancoImportacao> BancoImportacaos { get; set; } = new List<BancoImportacao>();
}
