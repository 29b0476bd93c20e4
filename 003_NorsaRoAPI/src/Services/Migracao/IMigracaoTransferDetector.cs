/*
 * Contract for finding transfers among an import job's rows, given its plan.
 */
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

public interface IMigracaoTransferDetector
{
    Task<TransferenciaDeteccaoResultado> DetectarAsync(MigracaoImportacao job, PlanoImportacao plano, CancellationToken ct = default);
}
