using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

public interface IMigracaoStagingService
{
    /// <returns>Total de linhas importadas de fato.</returns>
    Task<int> EstagiarAsync(MigracaoImportacao job, PlanoImportacao plano, CancellationToken ct = default);
}
