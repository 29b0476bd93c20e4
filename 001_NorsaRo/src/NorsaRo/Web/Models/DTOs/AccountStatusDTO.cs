/*
 * Carries a user's account status: whether a password is set, plus the active subscriptions. Each
 * subscription has a provider, lifecycle status, renewal flag, optional expiration and whether it
 * can be cancelled here.
 */
using System;
using System.Collections.Generic;

namespace NorsaRo.Web.Models.DTOs
{
    public class ActiveSubscriptionDTO
    {
        public short BillId { get; set; }
        public string BillName { get; set; } = string.Empty;
        public string Provider { get; set; } = string.Empty;
        public string LifecycleStatus { get; set; } = string.Empty;
        public bool AutoRenew { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public bool CanCancelHere { get; set; }
    }

    public class AccountStatusDTO
    {
        public bool HasPassword { get; set; }
        public List<ActiveSubscriptionDTO> ActiveSubscriptions { get; set; } = new();
    }
}
