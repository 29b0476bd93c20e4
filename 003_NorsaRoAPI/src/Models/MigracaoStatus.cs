namespace NorsaRo.API.Models;

/// <summary>
/// Status do job de migração histórica (lançamentos de planilha XLSX/CSV).
/// Ciclo: Uploaded → Mapped → DryRunOk → Queued → Running → (Done | Failed | Undone).
/// </summary>
public static class MigracaoStatus
{
    /// <summary>
    /// Status values are stored as upper-case strings, so comparisons must use these constants, not
    /// literals.
    /// </summary>
    public const string Uploaded = "UPLOADED";
    public const string Mapped = "MAPPED";
    public const string DryRunOk = "DRYRUN_OK";
    public const string Queued = "QUEUED";
    public const string Running = "RUNNING";
    public const string Done = "DONE";
    public const string Failed = "FAILED";
    public const string Undone = "UNDONE";
}

/// <summary>Situação de cada linha da planilha dentro de um job de migração.</summary>
public static class MigracaoLinhaSituacao
{
    /// <summary>
    /// Pendente is the state before a line is classified as valid, ignored, duplicate or error.
    /// </summary>
    public const string Pendente = "PENDENTE";
    public const string Valida = "VALIDA";
    public const string Ignorada = "IGNORADA";
    public const string Duplicada = "DUPLICADA";
    public const string Erro = "ERRO";
    public const string Commitada = "COMMITADA"; // gravada pelo MigracaoService
}
