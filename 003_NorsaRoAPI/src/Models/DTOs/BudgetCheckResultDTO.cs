/*
 * Result of checking an amount against a budget: totals before and after CurrentAmount, the
 * resulting percentage, an over-budget flag and an optional message.
 */
namespace NorsaRo.API.Models.DTOs;

public class BudgetCheckResultDTO
{
    public bool HasBudget { get; set; }
    public string? PlanName { get; set; }
    public decimal TotalPlanned { get; set; }
    public decimal TotalConsumed { get; set; }
    public decimal CurrentAmount { get; set; }
    public decimal RemainingBefore { get; set; }
    public decimal RemainingAfter { get; set; }
    public double PercentageAfter { get; set; }
    public bool IsOverBudget { get; set; }
    public string? Message { get; set; }
}
