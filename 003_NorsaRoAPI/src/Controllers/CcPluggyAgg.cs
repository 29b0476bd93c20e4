/*
 * Plain data holder pairing a short account id with optional balance, limits, minimum payment and
 * statement dates; only ContaId is non-nullable, so missing figures stay null instead of zero.
 */
namespace NorsaRo.API.Controllers;

internal class CcPluggyAgg
{
    public short ContaId                      { get; set; }
    public decimal? PluggyBalance             { get; set; }
    public DateTime? PluggyBalanceUpdatedAt   { get; set; }
    public decimal? PluggyCreditLimit         { get; set; }
    public decimal? PluggyAvailableLimit      { get; set; }
    public decimal? PluggyMinimumPayment      { get; set; }
    public DateOnly? PluggyBalanceCloseDate   { get; set; }
    public DateOnly? PluggyBalanceDueDate     { get; set; }
}
