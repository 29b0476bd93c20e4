/*
 * Request bodies for creating and updating subscriptions; creation names a user and a bill by
 * short ids.
 */
namespace NorsaRo.API.Controllers;

// ---------------------------------------------------------------------------
// Request models
// ---------------------------------------------------------------------------

public class CreateSubscriptionRequest
{
    public short UserId { get; set; }
    public short BillId { get; set; }
    public decimal? Valor { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public int? MaxPluggyBancos { get; set; }
}

public class UpdateSubscriptionRequest
{
    /// <summary>
    /// Valor and Status are not nullable here, so an update body that leaves them out binds 0 and
    /// false, not null.
    /// </summary>
    public decimal Valor { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public bool Status { get; set; }
    public int? MaxPluggyBancos { get; set; }
}
