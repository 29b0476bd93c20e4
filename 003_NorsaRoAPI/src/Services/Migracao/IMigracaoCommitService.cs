using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

public interface IMigracaoCommitService
{
    /// <summary>Grava no financeiro as linhas válidas do job (contas, categorias, lançamentos e transferências).</summary>
    Task<MigracaoCommitResultDTO> CommitarAsync(MigracaoImportacao job, PlanoImportacao plano, CancellationToken ct = default);
    /// <summary>Remove os lançamentos que o commit do job criou.</summary>
    Task<MigracaoUndoResultDTO> DesfazerAsync(MigracaoImportacao job, CancellationToken ct = default);
}
