/*
 * Planned-versus-actual comparison for one month, with overall planned, realized and difference
 * totals and a list of comparison rows. Each row names a category and, through its nullable
 * fields, optionally a subcategory, with planned and realized values, their difference and a usage
 * percentage. The values arrive precomputed; these classes only hold them.
 */
namespace NorsaRo.Web.Models.DTOs
{
    public class PlanejadoRealizadoDTO
    {
        public int Ano { get; set; }
        public int Mes { get; set; }
        public decimal TotalPlanejado { get; set; }
        public decimal TotalRealizado { get; set; }
        public decimal DiferencaTotal { get; set; }
        public List<ComparativoPlanejamentoDTO> Comparativos { get; set; } = new();
    }
    public class ComparativoPlanejamentoDTO
    {
        public short CategoriaId { get; set; }
        public string CategoriaNome { get; set; } = string.Empty;
        public short? SubcategoriaId { get; set; }
        public string? SubcategoriaNome { get; set; }
        public decimal ValorPlanejado { get; set; }
        public decimal ValorRealizado { get; set; }
        public decimal Diferenca { get; set; }
        public decimal PercentualUsado { get; set; }
    }
}
