/*
 * One row of a subscription list that joins the user, the plan and the user's billing record with
 * expiry, renewal, store identifiers and provider.
 */
namespace NorsaRo.API.Models.DTOs;

public class SubscriptionListItemDTO
{
    public short UsuarioId { get; set; }
    public short BillId { get; set; }
    public string? UsuarioNome { get; set; }
    public string? UsuarioEmail { get; set; }
    public int? MaxPluggyBancos { get; set; }

    public string? BillNombre { get; set; }
    public string? BillUsuarioDescricao { get; set; }
    public decimal BillUsuarioValor { get; set; }
    public bool BillUsuarioStatus { get; set; }

    public DateTime? ExpirationDate { get; set; }
    public bool AutoRenew { get; set; }
    /// <summary>
    /// Defaults to ACTIVE, so a row built without setting it shows as active.
    /// </summary>
    public string LifecycleStatus { get; set; } = "ACTIVE";
    public string? PurchaseToken { get; set; }
    public string? OrderId { get; set; }
    public string? Provider { get; set; }
    public string? ProviderSubscriptionId { get; set; }
    public string? MetodoPagamento { get; set; }
    public DateTime UpdatedAt { get; set; }
}
