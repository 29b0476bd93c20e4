/*
 * Declares monthly Carnê-Leão calculation and history per user. It also marks months as paid,
 * toggles the taxable flag per category and subcategory, and adds or deletes links between a
 * catRec/subRec pair and a catDed/subDed pair.
 */
using NorsaRo.API.Models;

namespace NorsaRo.API.Services
{
    public interface ICarneLeoService
    {
        /// <summary>
        /// mesAno is a single int, and forceRecalculate defaults to false.
        /// </summary>
        Task<CarneLeoCalculationResultDTO> CalculateMonthAsync(short usuarioId, int mesAno, bool forceRecalculate = false);
        Task<List<CarneLeoMensal>> GetHistoryAsync(short usuarioId);
        /// <summary>
        /// Of the two MarkAsPaidAsync overloads, only the second also takes the user id.
        /// </summary>
        Task<bool> MarkAsPaidAsync(int carneLeoId, decimal movimentacaoId);
        Task<bool> MarkAsPaidAsync(short usuarioId, int carneLeoId, decimal movimentacaoId);
        Task<bool> MarkAsPaidByMesAnoAsync(short usuarioId, int mesAno);
        Task<List<CarneLeoConfigDTO>> GetConfigurationAsync(short usuarioId);
        Task<bool> ToggleTributavelAsync(short usuarioId, short categoriaId, short subcategoriaId, bool isTributavel);
        Task<bool> AddVinculoAsync(short usuarioId, short catRec, short? subRec, short catDed, short? subDed);
        Task<bool> DeleteVinculoAsync(short usuarioId, int vinculoId);
    }
}
