/*
 * Per-card summary for the card report: the limit and the month's total, available limit and usage
 * percent, and invoice totals split into paid and open. It also carries the payment account and
 * due date, plus a six-month history of monthly spending and invoice totals. All values arrive
 * precomputed; the class does no arithmetic.
 */
namespace NorsaRo.Web.Models.DTOs
{
    public class ResumoCartaoDTO
    {
        public short CartaoId { get; set; }
        public string CartaoNome { get; set; } = string.Empty;
        public decimal Limite { get; set; }
        public decimal TotalMes { get; set; }
        public decimal LimiteDisponivel { get; set; }
        public decimal PercentualUtilizado { get; set; }
        public decimal FaturaTotal { get; set; }
        public decimal FaturaPaga { get; set; }
        public decimal FaturaEmAberto { get; set; }
        public string StatusFatura { get; set; } = string.Empty;
        public string ContaPagamentoNome { get; set; } = string.Empty;
        public DateTime? DataVencimento { get; set; }
        public decimal MediaMensal { get; set; }
        public decimal VariacaoPercent { get; set; }
        public List<HistoricoMesCartaoDTO> Historico6Meses { get; set; } = new();
        /// <summary>
        /// Stays "estavel" unless a producer assigns another trend.
        /// </summary>
        public string Tendencia { get; set; } = "estavel";
    }
    public class HistoricoMesCartaoDTO
    {
        public int Ano { get; set; }
        public int Mes { get; set; }
        public string MesNome { get; set; } = string.Empty;
        public decimal TotalGastos { get; set; }
        public decimal TotalFatura { get; set; }
    }
}
