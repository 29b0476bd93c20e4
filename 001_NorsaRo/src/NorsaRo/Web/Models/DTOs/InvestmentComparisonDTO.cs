/*
 * Shapes an investment comparison: a starting value and month count shared by every row, and a
 * list of per-product outcomes, each with gross and net final values and an IsVencedor flag.
 */
namespace NorsaRo.Web.Models.DTOs;

public class InvestmentComparisonDTO
{
    public decimal ValorInicial { get; set; }
    public int Meses { get; set; }
    /// <summary>
    /// Initialized empty, so a result with no products enumerates as zero items instead of failing
    /// on null.
    /// </summary>
    public List<ComparisonItemDTO> Resultados { get; set; } = new();
}

public class ComparisonItemDTO
{
    public string Nome { get; set; } = string.Empty;
    public string Produto { get; set; } = string.Empty;
    public string Indexador { get; set; } = string.Empty;
    public decimal TaxaPct { get; set; }
    public decimal ValorFinalBruto { get; set; }
    public decimal ValorFinalLiquido { get; set; }
    public decimal RendimentoLiquidoTotal { get; set; }
    public decimal AliquotaMedia { get; set; }
    public decimal TaxaEquivalenteIsenta { get; set; }
    public bool IsVencedor { get; set; }
}
