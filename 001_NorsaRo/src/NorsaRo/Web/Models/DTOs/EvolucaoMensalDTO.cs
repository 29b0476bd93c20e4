/*
 * Wraps the list of per-month entries for a month-by-month evolution view.
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.Web.Models.DTOs
{
    public class EvolucaoMensalDTO
    {
        public List<MesEvolucaoDTO> Meses { get; set; } = new();
    }
}
