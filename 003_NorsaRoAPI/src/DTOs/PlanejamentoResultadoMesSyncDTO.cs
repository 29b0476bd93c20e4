/*
 * Carries a plan's realized and planned amounts and percentage for one month, category and
 * subcategory, keyed only by numeric ids and with no sync UUID or deletion flag.
 */
namespace NorsaRo.API.DTOs;

public class PlanejamentoResultadoMesSyncDTO
{
    public short UsuarioId { get; set; }
    public short PlanejamentoId { get; set; }
    public int PlanejamentoMesAno { get; set; }
    public short CategoriaId { get; set; }
    public short SubcategoriaId { get; set; }
    public decimal PrmValorRealizado { get; set; }
    public decimal PrmValorPlanejado { get; set; }
    public decimal PrmPercentual { get; set; }
    public long UpdatedAt { get; set; }
}
