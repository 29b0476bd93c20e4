/*
 * Declares monthly report generation and retrieval by user, year and month, plus a per-user list
 * of report summaries.
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services
{
    public interface IMonthlyReportService
    {
        Task<RelatorioDetalheDTO> GenerateReportAsync(short usuarioId, int ano, int mes);
        Task<RelatorioDetalheDTO> GetReportAsync(short usuarioId, int ano, int mes);
        Task<List<RelatorioResumoDTO>> ListReportsAsync(short usuarioId);
    }
}
