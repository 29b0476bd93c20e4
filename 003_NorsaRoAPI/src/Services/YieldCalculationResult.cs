/*
 * Carries the results of one investment-yield calculation: initial amount, gross yield, IR and IOF
 * values, net yield and net amount, number of days, and effective monthly rate.
 */
namespace NorsaRo.API.Services;

public class YieldCalculationResult
{
    public decimal InitialAmount { get; set; }
    public decimal GrossYield { get; set; }
    public decimal IRValue { get; set; }
    public decimal IOFValue { get; set; }
    public decimal NetYield { get; set; }
    public decimal NetAmount { get; set; }
    public decimal Days { get; set; }
    public decimal EffectiveMonthlyRate { get; set; }
}
