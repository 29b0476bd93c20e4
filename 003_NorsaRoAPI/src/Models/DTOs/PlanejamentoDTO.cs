/*
 * Budget plan tree: a plan holds category lines, and each category holds subcategory lines. Every
 * level pairs a planned amount with an amount found so far.
 */
namespace NorsaRo.API.Models.DTOs;

public class PlanejamentoDTO
{
    public short PlanejamentoId { get; set; }
    public string PlanejamentoDesc { get; set; } = string.Empty;
    public DateTime PlanejamentoDataini { get; set; }
    public DateTime PlanejamentoDataFim { get; set; }
    public decimal? PlanejamentoValorPlan { get; set; }
    /// <summary>
    /// The initializer runs before the deserializer sets properties, so a request that omits this
    /// field gets type 1.
    /// </summary>
    public short PlanejamentoTipo { get; set; } = 1; // 1: Despesa, Receita e Cartao; 2: Cartao e Despesa; 3: Cartao e Fixo
    /// <summary>
    /// At plan level the found total defaults to 0. At category and subcategory level it is
    /// nullable, so a missing value shows up as null there.
    /// </summary>
    public decimal PlanejamentoTotalApurado { get; set; } = 0;
    public short? PlanejamentoPercentualAviso { get; set; }
    public decimal? PlanejamentoRecebeMes { get; set; }

    public List<PlanejamentoCategoriaDTO> Categorias { get; set; } = new();
}

public class PlanejamentoCategoriaDTO
{
    public short CategoriaId { get; set; }
    public string CategoriaNome { get; set; } = string.Empty;
    public decimal? ValorPlanejado { get; set; }
    public decimal? TotalApurado { get; set; }
    public short? Percentual { get; set; }
    public List<PlanejamentoSubCategoriaDTO> Subcategorias { get; set; } = new();
}

public class PlanejamentoSubCategoriaDTO
{
    public short SubcategoriaId { get; set; }
    public string SubcategoriaNome { get; set; } = string.Empty;
    public decimal? MetaGasto { get; set; }
    public decimal? TotalApurado { get; set; }
}
