/*
 * Declares simulation of an AffordCommandDTO purchase over an int number of projection months.
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services
{
    public interface IPurchaseSimulationService
    {
        Task<PurchaseSimulationResultDTO> SimulateAsync(short usuarioId, AffordCommandDTO compra, int mesesProjecao);
    }
}
