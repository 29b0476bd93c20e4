/*
 * Budget plan shapes: a full plan holding a tree of categories and their subcategories, each level
 * with a planned value and an apurado total, and a flat summary for lists.
 */
namespace NorsaRo.Web.Models.DTOs;

public class PlanejamentoDTO
{
    public short PlanejamentoId { get; set; }
    public DateTime PlanejamentoDataini { get; set; }
    public DateTime PlanejamentoDataFim { get; set; }
    /// <summary>
    /// The planned value is nullable but the apurado total is not, so a plan without a planned
    /// value still reports a total, 0 by default.
    /// </summary>
    public decimal? PlanejamentoValorPlan { get; set; }
    public string PlanejamentoDesc { get; set; } = string.Empty;
    public decimal PlanejamentoTotalApurado { get; set; }
    /// <summary>
    /// A required short here but nullable in the summary, so copying a summary into a full plan
    /// needs a value for null.
    /// </summary>
    public short PlanejamentoPercentualAviso { get; set; }
    /// <summary>
    /// Starts at 1 in both plan types, so an unset plan reports type 1 rather than 0.
    /// </summary>
    public short PlanejamentoTipo { get; set; } = 1;
    public decimal? PlanejamentoRecebeMes { get; set; }
    public List<PlanejamentoCategoriaDTO> Categorias { get; set; } = new();
}

public class PlanejamentoCategoriaDTO
{
    public short CategoriaId { get; set; }
    public string CategoriaNome { get; set; } = string.Empty;
    public decimal? ValorPlanejado { get; set; }
    public decimal? TotalApurado { get; set; }
    /// <summary>
    /// A nullable short, so it holds only whole numbers; 12.5 cannot be stored.
    /// </summary>
    public short? Percentual { get; set; }
    public List<PlanejamentoSubCategoriaDTO> Subcategorias { get; set; } = new();
}

public class PlanejamentoSubCategoriaDTO
{
    public short SubcategoriaId { get; set; }
    public string SubcategoriaNome { get; set; } = string.Empty;
    /// <summary>
    /// Both subcategory amounts are nullable, so a subcategory with no goal or no movements can
    /// leave them null.
    /// </summary>
    public decimal? MetaGasto { get; set; }
    public decimal? TotalApurado { get; set; }
}

// Reuse Summary for list view
public class PlanejamentoSummaryDTO
{
    public short PlanejamentoId { get; set; }
    public DateTime PlanejamentoDataini { get; set; }
    public DateTime PlanejamentoDataFim { get; set; }
    public decimal? PlanejamentoValorPlan { get; set; }
    public string PlanejamentoDesc { get; set; } = string.Empty;
    public decimal PlanejamentoTotalApurado { get; set; }
    public short? PlanejamentoPercentualAviso { get; set; }
    public short PlanejamentoTipo { get; set; } = 1;
    public decimal? PlanejamentoRecebeMes { get; set; }
}
