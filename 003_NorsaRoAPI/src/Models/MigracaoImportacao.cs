/*
 * Tracks one uploaded file through an import. It holds the file's bytes and hash, the chosen
 * profile, the plan and mapping as JSON, per-line counts, the period covered, income and expense
 * totals and counts, confidence, lease and retry fields, and timestamps for commit and undo.
 */
namespace NorsaRo.API.Models;

public class MigracaoImportacao
{
    public int MigracaoImportacaoId { get; set; }
    public short UsuarioId { get; set; }
    public string NomeArquivo { get; set; } = string.Empty;
    public string Extensao { get; set; } = string.Empty;
    public long TamanhoBytes { get; set; }
    public string? PerfilKey { get; set; }
    /// <summary>
    /// "UPLOADED" on a new instance; other values are written outside this class.
    /// </summary>
    public string Status { get; set; } = "UPLOADED";

    /// <summary>
    /// Nullable, so a row can exist without the file bytes.
    /// </summary>
    public byte[]? ArquivoConteudo { get; set; }
    public string ArquivoHash { get; set; } = string.Empty;
    public string? PlanoJson { get; set; }
    public string? MappingJson { get; set; }
    /// <summary>
    /// The total and the valid, ignored, duplicate, error and committed counts are independent
    /// ints, and nothing here keeps their sum consistent.
    /// </summary>
    public int TotalLinhas { get; set; }
    public int LinhasValidas { get; set; }
    public int LinhasIgnoradas { get; set; }
    public int LinhasDuplicadas { get; set; }
    public int LinhasComErro { get; set; }
    public int LinhasCommitadas { get; set; }
    public DateTime? PeriodoInicio { get; set; }
    public DateTime? PeriodoFim { get; set; }
    public decimal TotalReceitas { get; set; }
    public decimal TotalDespesas { get; set; }
    public int QtdReceitas { get; set; }
    public int QtdDespesas { get; set; }
    public decimal? Confianca { get; set; }
    public bool UsouIa { get; set; }
    /// <summary>
    /// Defaults to an empty string, not null, like ArquivoHash.
    /// </summary>
    public string IdempotencyKey { get; set; } = string.Empty;
    public string? LeaseOwner { get; set; }
    public DateTime? LeaseUntil { get; set; }
    /// <summary>
    /// A short, so the attempt count tops out at 32767.
    /// </summary>
    public short Tentativas { get; set; }
    public string? ErroMsg { get; set; }
    public string? AvisosJson { get; set; }
    public DateTime CriadoEm { get; set; }
    public DateTime AtualizadoEm { get; set; }
    public DateTime? CommitadoEm { get; set; }
    public DateTime? DesfeitoEm { get; set; }
}
