/*
 * Plain data carriers for account endpoints, with no logic of their own: request bodies for
 * deactivating an account and for purging data, and response shapes that report whether a password
 * is set, the active subscriptions and store-side cancellations still pending.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Services;
using System.Security.Claims;

namespace NorsaRo.API.Controllers
{
    // ─────────────────────────────────────────────────────────────────────────
    //  PENDING STORE CANCELLATION DTO
    // ─────────────────────────────────────────────────────────────────────────

    public class DeactivateAccountRequest
    {
        /// <summary>
        /// Every field here is nullable, so a property left out of the JSON binds as null and the
        /// handling code must check for it.
        /// </summary>
        public string? Reason { get; set; }
        public string? Description { get; set; }
        public string? Password { get; set; }
    }

    public class PendingStoreCancellationDTO
    {
        /// <summary>
        /// Non-nullable strings start empty, so the response never sends null for provider or bill
        /// name when they are unset.
        /// </summary>
        public string Provider { get; set; } = string.Empty;
        public string BillName { get; set; } = string.Empty;
        public DateTime? ExpirationDate { get; set; }
    }

    // ─────────────────────────────────────────────────────────────────────────
    //  ACCOUNT STATUS DTOs
    // ─────────────────────────────────────────────────────────────────────────

    public class AccountStatusDTO
    {
        public bool HasPassword { get; set; }
        /// <summary>
        /// Starts as an empty list, so an account with no subscriptions serializes as an empty
        /// array instead of null.
        /// </summary>
        public List<ActiveSubscriptionDTO> ActiveSubscriptions { get; set; } = [];
    }

    public class ActiveSubscriptionDTO
    {
        public short BillId { get; set; }
        public string BillName { get; set; } = string.Empty;
        public string Provider { get; set; } = string.Empty;
        public bool AutoRenew { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string LifecycleStatus { get; set; } = string.Empty;
        public bool CanCancelHere { get; set; }
    }

    /// <summary>
    /// Data purge request.
    /// </summary>
    public class PurgeDataRequest
    {
        /// <summary>
        /// Both credentials are optional when the body is bound, and nothing here decides which of
        /// them is required.
        /// </summary>
        public string? Password { get; set; }

        public string? Totp { get; set; }
    }
}
