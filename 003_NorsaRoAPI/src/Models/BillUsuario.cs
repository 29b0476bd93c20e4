/*
 * Links a user to a bill with a description, a value, an expiration date, auto-renew and lifecycle
 * state. It also holds provider subscription, preference and customer ids and cancellation data.
 * Its BillPagamentos collection gathers the payments that point back through UsuarioId plus
 * BillId.
 */
using System;
using System.Collections.Generic;

namespace NorsaRo.API.Models;

public class BillUsuario
{
    public short UsuarioId { get; set; }
    public short BillId { get; set; }
    public string BillUsuarioDescricao { get; set; } = null!;
    public decimal BillUsuarioValor { get; set; }
    public bool BillUsuarioStatus { get; set; }

    public DateTime? ExpirationDate { get; set; }
    public string? PurchaseToken { get; set; }
    public string? OrderId { get; set; }
    /// <summary>
    /// A new link renews automatically unless this is set to false.
    /// </summary>
    public bool AutoRenew { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Free string with no enum check in this class; new links start as "ACTIVE".
    /// </summary>
    public string LifecycleStatus { get; set; } = "ACTIVE";

    public string? Provider { get; set; }
    public string? ProviderSubscriptionId { get; set; }
    public string? ProviderPreferenceId { get; set; }
    public string? ProviderCustomerId { get; set; }
    public string? MetodoPagamento { get; set; }

    public DateTime? CanceledAt { get; set; }
    public string? CancelReason { get; set; }

    public virtual Bill Bill { get; set; } = null!;
    public virtual Usuario Usuario { get; set; } = null!;
    /// <summary>
    /// Starts as an empty list, so a newly built link can add payments without a null check.
    /// </summary>
    public virtual ICollection<BillPagamento> BillPagamentos { get; set; } = new List<BillPagamento>();
}
