/*
 * Describes one investment product's rules: allowed and default indexers, how income tax applies,
 * IOF, come-cotas and FGC flags, display hints, an Ordem value and an Ativo flag.
 */
namespace NorsaRo.Web.Models.DTOs;

public class InvestmentProductRegraDTO
{
    public int ProdutoRegraId { get; set; }
    public string ProdutoCodigo { get; set; } = string.Empty;
    public string ProdutoNome { get; set; } = string.Empty;
    public string ProdutoGrupo { get; set; } = string.Empty;
    /// <summary>
    /// A single string, not a list, so several allowed indexers must share it in whatever format
    /// the producer writes.
    /// </summary>
    public string IndexadoresPermitidos { get; set; } = string.Empty;
    public string IndexadorPadrao { get; set; } = string.Empty;
    public string IRTipo { get; set; } = string.Empty;
    /// <summary>
    /// IRAliquotaFixa and IRTabelaRegressiva are both optional; which one applies is left to the
    /// reader of IRTipo.
    /// </summary>
    public decimal? IRAliquotaFixa { get; set; }
    public string? IRTabelaRegressiva { get; set; }
    public bool IOFAplicavel { get; set; }
    public bool ComeCotasAplicavel { get; set; }
    public bool GarantiaFGC { get; set; }
    public string? Emoji { get; set; }
    public string? CorHex { get; set; }
    public string? LiquidezPadrao { get; set; }
    public int Ordem { get; set; }
    public bool Ativo { get; set; }
}
