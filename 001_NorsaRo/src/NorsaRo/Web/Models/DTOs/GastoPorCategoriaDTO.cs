/*
 * Holds spending grouped by category over a start and end date with a grand total, plus a
 * subcategory row holding a total and a percentage. Nothing here computes or checks those values.
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.Web.Models.DTOs
{
    public class GastosPorCategoriaDTO
    {
        public DateTime DataInicio { get; set; }
        public DateTime DataFim { get; set; }
        public decimal TotalGeral { get; set; }
        public List<CategoriaDetalhadaDTO> Categorias { get; set; } = new();
    }
    public class SubcategoriaDetalhadaDTO
    {
        public short SubcategoriaId { get; set; }
        public string SubcategoriaNome { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public decimal Percentual { get; set; }
    }
}
