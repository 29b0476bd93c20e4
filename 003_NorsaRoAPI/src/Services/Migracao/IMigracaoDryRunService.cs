using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

public interface IMigracaoDryRunService
{
    /// <summary>Resolve contas e categorias das linhas estagiadas, marca duplicatas e devolve o resumo.</summary>
    Task<MigracaoDryRunResultDTO> ExecutarAsync(MigracaoImportacao job, PlanoImportacao plano, CancellationToken ct = default);
}
