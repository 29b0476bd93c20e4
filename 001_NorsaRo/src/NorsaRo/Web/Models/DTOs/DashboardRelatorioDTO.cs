/*
 * Monthly dashboard summary for a year and month: current total balance, the month's inflows,
 * outflows and result, and a top-five category list.
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.Web.Models.DTOs
{
    public class DashboardRelatorioDTO
    {
        public int Ano { get; set; }
        public int Mes { get; set; }
        public decimal SaldoTotalAtual { get; set; }
        public decimal EntradasMes { get; set; }
        public decimal SaidasMes { get; set; }
        public decimal ResultadoMes { get; set; }
        public List<CategoriaGastoDTO> Top5Categorias { get; set; } = new();
    }
}
