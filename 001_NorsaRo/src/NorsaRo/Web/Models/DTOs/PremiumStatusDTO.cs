/*
 * Premium status for one user: subscription state, lifecycle and renewal hints, trial data and
 * feature limits. Non-nullable ints such as DaysRemaining and ContasMax default to 0, while the
 * trial day count is nullable.
 */
namespace NorsaRo.Web.Models.DTOs;

public class PremiumStatusDTO
{
    public bool IsPremium { get; set; }
    public string? PlanName { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public bool AutoRenew { get; set; }
    public int DaysRemaining { get; set; }
    public string? Provider { get; set; }
    public string? MetodoPagamento { get; set; }
    public short? BillId { get; set; }
    public string? LifecycleStatus { get; set; }
    public bool IsManualRenewal { get; set; }
    public bool NeedsRenewalSoon { get; set; }
    public decimal? LockedPrice { get; set; }
    public bool IsLegacyPrice { get; set; }
    /// <summary>
    /// IsTrial, JaTeveTrial and TrialExpirado are independent flags; nothing here keeps them
    /// consistent, so a reader must check them together.
    /// </summary>
    public bool IsTrial { get; set; }
    public DateTime? TrialEndsAt { get; set; }
    public int? TrialDaysRemaining { get; set; }
    public bool HasPremiumFeatures { get; set; }
    public bool AiEnabled { get; set; }
    public int ContasMax { get; set; }
    public int CartoesMax { get; set; }
    public int OpenFinanceMax { get; set; }
    public bool JaTeveTrial { get; set; }
    public bool TrialExpirado { get; set; }
}
