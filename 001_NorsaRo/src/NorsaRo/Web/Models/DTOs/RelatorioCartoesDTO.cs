/*
 * Card report for one month: total spending, open invoices, six-month monthly average, overall
 * variation percent and per-card summaries. The trend is a string that defaults to "estavel".
 */
namespace NorsaRo.Web.Models.DTOs
{
    public class RelatorioCartoesDTO
    {
        public int Ano { get; set; }
        public int Mes { get; set; }
        public decimal TotalGeralGastos { get; set; }
        public decimal TotalFaturasEmAberto { get; set; }
        public decimal MediaMensal6Meses { get; set; }
        public decimal VariacaoGeralPercent { get; set; }
        public List<ResumoCartaoDTO> Cartoes { get; set; } = new();
        public string TendenciaGeral { get; set; } = "estavel";
    }
}
