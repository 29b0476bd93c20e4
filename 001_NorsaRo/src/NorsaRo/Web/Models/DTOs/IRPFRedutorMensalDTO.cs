/*
 * Holds one range row of a redutor table for an AnoVigencia, bounded by LimiteInferior and
 * LimiteSuperior and placed by FaixaOrdem.
 */
namespace NorsaRo.Web.Models.DTOs;

public class IRPFRedutorMensalDTO
{
    public int RedutorId { get; set; }
    public int AnoVigencia { get; set; }
    public int FaixaOrdem { get; set; }
    public decimal LimiteInferior { get; set; }
    public decimal LimiteSuperior { get; set; }
    /// <summary>
    /// Starts as "NENHUM", a value the trailing comment does not list; the three amount fields
    /// below are nullable, so an unset row carries none of them.
    /// </summary>
    public string RedutorTipo { get; set; } = "NENHUM"; // FIXO ou FORMULA
    public decimal? RedutorFixo { get; set; }
    public decimal? RedutorCoefA { get; set; }
    public decimal? RedutorCoefB { get; set; }
    public string? Descricao { get; set; }
}
