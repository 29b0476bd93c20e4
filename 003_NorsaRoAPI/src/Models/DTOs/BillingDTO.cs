/*
 * Billing shapes. SubscriptionStatusDTO reports a user's plan, trial state and limits.
 * PurchaseVerificationRequest and PurchaseVerificationResponse carry a purchase to verify and the
 * outcome, with the resulting status when there is one. OfertaPlanoDTO describes a plan offer, and
 * PluggyLimitDTO describes the bank-connection quota.
 */
namespace NorsaRo.API.Models.DTOs;

public class SubscriptionStatusDTO
{
    public bool IsPremium { get; set; }
    public string? PlanName { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public bool AutoRenew { get; set; }
    public int? DaysRemaining { get; set; }
    public decimal? LockedPrice { get; set; }
    public bool IsLegacyPrice { get; set; }
    public string? Provider { get; set; }
    public string? MetodoPagamento { get; set; }
    public short? BillId { get; set; }
    public string? LifecycleStatus { get; set; }
    public bool IsManualRenewal { get; set; }
    public bool NeedsRenewalSoon { get; set; }
    public bool IsTrial { get; set; }
    public DateTime? TrialEndsAt { get; set; }
    public int? TrialDaysRemaining { get; set; }
    /// <summary>
    /// True se o plano tem alguma feature premium durante o trial — TrialTodasFeatures ou BillId entre PREMIUM_BASICO e PREMIUM_PLUS.
    /// O mobile bloqueia IA/Saúde financeira/Visão geral durante o trial se HasPremiumFeatures=false.
    /// </summary>
    public bool HasPremiumFeatures { get; set; }
    public bool AiEnabled { get; set; }
    public int ContasMax { get; set; }
    public int CartoesMax { get; set; }
    public int OpenFinanceMax { get; set; }
    public bool JaTeveTrial { get; set; }
    public bool TrialExpirado { get; set; }
}

public class PurchaseVerificationRequest
{
    /// <summary>
    /// ProductId, PurchaseToken and OrderId are declared non-nullable but start as null, so the
    /// request body has to fill them.
    /// </summary>
    public string ProductId { get; set; } = null!;
    public string PurchaseToken { get; set; } = null!;
    public string OrderId { get; set; } = null!;
    public long PurchaseTime { get; set; }
    public string? PackageName { get; set; }
}

public class PurchaseVerificationResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public SubscriptionStatusDTO? Subscription { get; set; }
}

public class OfertaPlanoDTO
{
    public short BillId { get; set; }
    public string? Nome { get; set; }
    public decimal Preco { get; set; }
    public int MaxBancos { get; set; }
    public bool IsAddOn { get; set; }
}

public class PluggyLimitDTO
{
    public int MaxBancos { get; set; }
    public int CurrentCount { get; set; }
    /// <summary>
    /// CanConnectMore is stored as its own flag and is not computed here from MaxBancos and
    /// CurrentCount.
    /// </summary>
    public bool CanConnectMore { get; set; }
}
