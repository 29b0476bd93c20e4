namespace NorsaRo.API.Controllers;

/// <summary>
/// Resultado da inspeção de um arquivo de backup antes da importação.
/// </summary>
public sealed class BackupInspectResponse
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Zero when the file could not be read.
    /// </summary>
    public int SchemaVersion { get; set; }
    public bool LegacyV1 { get; set; }
    public string? Platform { get; set; }
    public string? AppVersion { get; set; }
    /// <summary>
    /// Null when the file carries no export date.
    /// </summary>
    public DateTime? ExportDate { get; set; }

    /// <summary>Os nomes das coleções presentes no arquivo e a quantidade de registros de cada uma.</summary>
    public Dictionary<string, int> Resumo { get; set; } = new();

    /// <summary>A importação substitui tudo: o que não está no arquivo sai do banco.</summary>
    public bool SubstituiTudo => true;

    /// <summary>Coleções conhecidas que o arquivo não traz.</summary>
    public List<string> ColecoesAusentes { get; set; } = new();

    /// <summary>Texto curto, pronto para a confirmação na tela.</summary>
    public string Aviso { get; set; } = "";
}
