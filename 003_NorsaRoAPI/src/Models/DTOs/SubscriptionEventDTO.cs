/*
 * One subscription event for a timeline: when it happened, which user and plan, the event type,
 * and an optional provider, detail and amount.
 */
namespace NorsaRo.API.Models.DTOs;

public class SubscriptionEventDTO
{
    public DateTime Quando { get; set; }
    public short UsuarioId { get; set; }
    public string? UsuarioNome { get; set; }
    public string? UsuarioEmail { get; set; }
    public short BillId { get; set; }
    public string? BillNombre { get; set; }
    public string Tipo { get; set; } = null!;
    public string? Provider { get; set; }
    public string? Detalhe { get; set; }
    public decimal? Valor { get; set; }
}
