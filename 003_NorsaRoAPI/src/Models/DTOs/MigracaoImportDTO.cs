using NorsaRo.API.Services;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Models.DTOs;

// Estado do job (cru, atualizado conforme commit avança)
public class MigracaoJobDTO
{
    /// <summary>
    /// Job status snapshot for a migration import; the counters below are overwritten as the commit
    /// advances, so a read mid-commit can show partial totals.
    /// </summary>
    public int MigracaoImportacaoId { get; set; }
    public short UsuarioId { get; set; }
    public string NomeArquivo { get; set; } = string.Empty;
    public string Extensao { get; set; } = string.Empty;
    public string? PerfilKey { get; set; }
    public int TotalLinhas { get; set; }
    public int LinhasValidas { get; set; }
    public int LinhasIgnoradas { get; set; }
    public int LinhasDuplicadas { get; set; }
    public int LinhasComErro { get; set; }
    /// <summary>
    /// LinhasCommitadas can be below LinhasValidas while the commit is still running or after it
    /// fails.
    /// </summary>
    public int LinhasCommitadas { get; set; }
    public int TransferenciasDetectadas { get; set; }
    public DateTime? PeriodoInicio { get; set; }
    public DateTime? PeriodoFim { get; set; }
    public decimal TotalReceitas { get; set; }
    public decimal TotalDespesas { get; set; }
    public int QtdReceitas { get; set; }
    public int QtdDespesas { get; set; }
    /// <summary>
    /// Computed on every read and never stored, so it always follows the two totals. Example:
    /// 1500.00 income and 420.50 expenses give 1079.50.
    /// </summary>
    public decimal SaldoPeriodo => TotalReceitas - TotalDespesas;
    public string Status { get; set; } = string.Empty;
    public List<string> Avisos { get; set; } = new();
    public decimal? Confianca { get; set; }
    public bool UsouIa { get; set; }
    public DateTime CriadoEm { get; set; }
    public DateTime? CommitadoEm { get; set; }
    public DateTime? DesfeitoEm { get; set; }
    public string? ErroMsg { get; set; }
    /// <summary>
    /// Null until a plan has been attached to the job.
    /// </summary>
    public PlanoImportacao? Plano { get; set; }
}

/// <summary>
/// One normalized line from the imported file, keeping its origin (tab and row) so errors can point
/// back to the source.
/// </summary>
public class MigracaoLinhaDTO
{
    public long MigracaoLinhaId { get; set; }
    public string? AbaOrigem { get; set; }
    public int LinhaOrigem { get; set; }
    public DateTime? Data { get; set; }
    public string Descricao { get; set; } = string.Empty;
    public decimal Valor { get; set; }
    public string? CategoriaTexto { get; set; }
    public string? SubcategoriaTexto { get; set; }
    public string? ContaTexto { get; set; }
    /// <summary>
    /// The resolved ids stay null until the matching text is linked to an existing or newly created
    /// record.
    /// </summary>
    public short? ContaId { get; set; }
    public short? CategoriaId { get; set; }
    public short? SubcategoriaId { get; set; }
    public string Situacao { get; set; } = string.Empty;
    public string? Motivo { get; set; }
    /// <summary>
    /// Decimal so it matches the MovimentacaoId type used by the other DTOs; null until the line
    /// has been committed.
    /// </summary>
    public decimal? MovimentacaoIdCriada { get; set; }
    /// <summary>
    /// Lines with the same group number are legs of one transfer; TransferenciaPapel tells which
    /// leg this line is.
    /// </summary>
    public int? TransferenciaGrupo { get; set; }
    public string? TransferenciaPapel { get; set; }
    public string? ContaDestinoTexto { get; set; }
    /// <summary>
    /// True when the line was generated as a mirror leg rather than read from the file.
    /// </summary>
    public bool Sintetizada { get; set; }
}

public class MigracaoSalvarPlanoDTO
{
    /// <summary>
    /// Starts as an empty plan, so a body without "Plano" still binds to a non-null object.
    /// </summary>
    public PlanoImportacao Plano { get; set; } = new();
}

/// <summary>
/// Resultado do dry-run (validação) sem gravar nada no banco.
/// </summary>
public class MigracaoDryRunResultDTO
{
    /// <summary>
    /// Dry-run counterpart of the job counters; the same line may appear in only one of valid,
    /// ignored, duplicate or error.
    /// </summary>
    public int MigracaoImportacaoId { get; set; }
    public string Status { get; set; } = string.Empty;

    public int TotalLinhas { get; set; }
    public int LinhasValidas { get; set; }
    public int LinhasIgnoradas { get; set; }
    public int LinhasDuplicadas { get; set; }
    public int LinhasComErro { get; set; }

    public DateTime? PeriodoInicio { get; set; }
    public DateTime? PeriodoFim { get; set; }

    public decimal TotalReceitas { get; set; }
    public decimal TotalDespesas { get; set; }
    public int QtdReceitas { get; set; }
    public int QtdDespesas { get; set; }

    /// <summary>
    /// Contas do arquivo que não casam com nenhuma conta existente — serão criadas.
    /// </summary>
    public int ContasACriar { get; set; }
    public int CategoriasACriar { get; set; }
    public int SubcategoriasACriar { get; set; }
    public int TransferenciasDetectadas { get; set; }

    /// <summary>Quantas movimentações-espelho (pernas sintéticas) serão criadas para transferências.</summary>
    public int PernasSintetizadas { get; set; }

    /// <summary>Avisos adicionais (ex.: muitas linhas sem categoria).</summary>
    public List<string> Avisos { get; set; } = new();

    /// <summary>Se true, o volume excede o limite gratuito no cliente (paywall Premium) e merece CTA.</summary>
    public bool RequerPremium { get; set; }

    /// <summary>Quantidade-teto para o plano gratuito (cliente usa para decidir o paywall sem hardcode).</summary>
    public int LimiteGratuito { get; set; }

    /// <summary>Primeiras linhas normalizadas, para o usuário conferir antes de efetivar.</summary>
    public List<MigracaoLinhaDTO> Amostra { get; set; } = new();
}

/// <summary>
/// Outcome of a commit; Erro is set only when the commit did not complete.
/// </summary>
public class MigracaoCommitResultDTO
{
    public int MigracaoImportacaoId { get; set; }
    public string Status { get; set; } = string.Empty;

    public int MovimentacoesCriadas { get; set; }
    public int TransferenciasCriadas { get; set; }
    public int ContasCriadas { get; set; }
    public int CategoriasCriadas { get; set; }
    public int SubcategoriasCriadas { get; set; }
    public int RegrasCriadas { get; set; }
    public int LinhasComErro { get; set; }
    public string? Erro { get; set; }
}

/// <summary>
/// MovimentacoesRemovidas counts the records deleted when an import is undone.
/// </summary>
public class MigracaoUndoResultDTO
{
    public int MigracaoImportacaoId { get; set; }
    public string Status { get; set; } = string.Empty;
    public int MovimentacoesRemovidas { get; set; }
}

/// <summary>
/// Resposta de GET /migracao/perfis — fonte de verdade dos perfis de migração.
/// </summary>
public class MigracaoPerfilDTO
{
    public string PerfilKey { get; set; } = string.Empty;
    public string Nome { get; set; } = string.Empty;
    public string? Descricao { get; set; }
    public string? Icone { get; set; }
    public int Ordem { get; set; }
    public bool Validado { get; set; }
}
