/*
 * Partial-update body for a fixed-expense template. Every field is nullable, so a field left out
 * of the JSON stays null and can be told apart from a value that was sent.
 */
namespace NorsaRo.API.Models.DTOs;

public class PatchFixedTemplateDTO
{
    public string? MovimentacaoDesc { get; set; }
    public decimal? MovimentacaoValor { get; set; }
    public short? ContaId { get; set; }
    public short? OwnerUsuarioId { get; set; }
    public short? MovimentacaoTrfContaOrigemId { get; set; }
    public DateTime? MovimentacaoData { get; set; }
    public DateTime? MovimentacaoDataFinalDespFixa { get; set; }
    public string? MovimentacaoObs { get; set; }
}
