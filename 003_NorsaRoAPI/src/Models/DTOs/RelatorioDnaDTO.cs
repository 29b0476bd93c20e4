/*
 * Monthly report shapes: a short summary row per year and month, and a detail view. The detail
 * view adds card totals, percent changes, narrative text sections, top categories, cards,
 * evolution points and an extras object.
 */
namespace NorsaRo.API.Models.DTOs;

public class RelatorioResumoDTO
{
    public int RelatorioMensalId { get; set; }
    public int Ano { get; set; }
    public int Mes { get; set; }
    public string MesNome { get; set; } = "";
    public decimal TotalReceita { get; set; }
    public decimal TotalDespesa { get; set; }
    /// <summary>
    /// SaldoMes is a stored field, not computed from receita minus despesa. Whoever builds the DTO
    /// must set it consistently, for example 5000 − 3200 = 1800.
    /// </summary>
    public decimal SaldoMes { get; set; }
    public DateTime GeradoEm { get; set; }
}

public class RelatorioDetalheDTO
{
    public int RelatorioMensalId { get; set; }
    public int Ano { get; set; }
    public int Mes { get; set; }
    public string MesNome { get; set; } = "";
    public decimal TotalReceita { get; set; }
    public decimal TotalDespesa { get; set; }
    public decimal TotalCartaoCredito { get; set; }
    public decimal SaldoMes { get; set; }
    /// <summary>
    /// Variations are double percentages, while the amounts are decimal.
    /// </summary>
    public double VariacaoReceitaPct { get; set; }
    public double VariacaoDespesaPct { get; set; }
    public DateTime GeradoEm { get; set; }

    // Narrativa IA
    public string ResumoExecutivo { get; set; } = "";
    /// <summary>
    /// Text sections default to an empty string, so they serialize as "" rather than null when not
    /// filled.
    /// </summary>
    public string AlertasInsights { get; set; } = "";
    public string DicaFinanceira { get; set; } = "";

    // Top categorias
    public List<TopCategoriaItem> TopCategorias { get; set; } = new();

    // Cartões de crédito
    public List<CartaoCreditoItem> CartoesCredito { get; set; } = new();

    // Evolução
    public List<EvolucaoMesItem> Evolucao { get; set; } = new();

    // Extras (snapshot financeiro, tendência 6m, insights, metas, etc.)
    public RelatorioExtrasDTO Extras { get; set; } = new();
}
