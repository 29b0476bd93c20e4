/*
 * Computes the gross and net return of an amount invested between two dates. Monthly reference
 * rates for the indexer are loaded once and compounded month by month, then scaled by a percentage
 * of the index and an optional fixed rate. IOF and then IR are deducted from the yield. Which
 * taxes apply and at what rate comes from the active product rule row for the product code; when
 * no rule exists, IOF is skipped and IR is a flat 22.5%.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services;

public class InvestmentYieldCalculator : IInvestmentYieldCalculator
{
    private readonly AlvaVanContext _context;
    private readonly ILogger<InvestmentYieldCalculator> _logger;

    public InvestmentYieldCalculator(AlvaVanContext context, ILogger<InvestmentYieldCalculator> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<YieldCalculationResult> CalculateYieldAsync(
        DateTime startDate, DateTime endDate, decimal amount,
        string productCode, string indexer, decimal ratePct, decimal? ratePre = null)
    {
        // When the end is not after the start, the amount comes back unchanged with zero yield and
        // zero days, and no query is run.
        if (endDate <= startDate)
            return new YieldCalculationResult
            {
                InitialAmount = amount,
                NetAmount = amount,
                Days = 0m
            };

        var productRule = await _context.InvestimentoProdutoRegras
            .FirstOrDefaultAsync(r => r.ProdutoCodigo == productCode && r.Ativo && !r.IsDeleted);

        if (productRule == null)
        {
            _logger.LogWarning("[YIELD] Product rules not found for {Product}. Using defaults.", productCode);
        }

        // Running product of growth factors for the whole period, not an annual rate; 1.0 means no
        // growth.
        decimal taxaAno = 1.0m;
        // Truncates any fractional day, so a period of 29.9 days counts as 29.
        int totalDias = (int)(endDate - startDate).TotalDays;

        // Months are keyed as year*100+month, so March 2024 becomes 202403.
        int startMesAno = startDate.Year * 100 + startDate.Month;
        int endMesAno   = endDate.Year   * 100 + endDate.Month;

        // Rows before the start count too: a month with no row of its own borrows the nearest
        // one, so the latest published rate also serves the months after it.
        var taxasList = await _context.InvestimentoTaxasReferencia
            .Where(t => t.TaxaIndexador == indexer &&
                        t.TaxaMesAno <= endMesAno &&
                        !t.IsDeleted)
            .OrderBy(t => t.TaxaMesAno)
            .ToListAsync();

        if (taxasList.Any())
        {
            DateTime current = startDate.Date;
            while (current < endDate)
            {
                int mesAno = current.Year * 100 + current.Month;
                var taxaMensal = taxasList.FirstOrDefault(t => t.TaxaMesAno == mesAno);

                DateTime endOfMonth  = new DateTime(current.Year, current.Month, DateTime.DaysInMonth(current.Year, current.Month));
                // Caps each step at the earlier of the end date and the first day of next month.
                // Start Jan 20 and end Mar 5, 2024 give steps of 12, 29 and 4 days.
                DateTime searchEnd   = endDate < endOfMonth.AddDays(1) ? endDate : endOfMonth.AddDays(1);
                int diasService      = (int)(searchEnd - current).TotalDays;

                if (diasService <= 0) { current = endOfMonth.AddDays(1); continue; }

                if (taxaMensal != null)
                {
                    // A positive daily rate, in percent, is used as the daily factor; otherwise
                    // the annual rate is turned into a factor per business day over 252 days.
                    double taxaCalc = (taxaMensal.TaxaDiaria ?? 0m) > 0m
                        ? 1.0 + (double)taxaMensal.TaxaDiaria!.Value / 100.0
                        : Math.Pow(1.0 + (double)taxaMensal.TaxaAnual / 100.0, 1.0 / 252.0);

                    // Calendar days become business days by 252/365. With a 10% annual rate over
                    // 30 days the step factor is 1.1^(30/365), about 1.00786.
                    taxaAno *= (decimal)Math.Pow(taxaCalc, diasService * (252.0 / 365.0));
                }
                else
                {
                    // Picks the row whose yyyymm key is nearest by absolute difference. The list
                    // is sorted and the sort is stable, so ties go to the earlier month. 202312
                    // counts as 89 away from 202401.
                    var fallback = taxasList.OrderBy(t => Math.Abs(t.TaxaMesAno - mesAno)).FirstOrDefault();
                    if (fallback != null)
                    {
                        double taxaCalc = (fallback.TaxaDiaria ?? 0m) > 0m
                            ? 1.0 + (double)fallback.TaxaDiaria!.Value / 100.0
                            : Math.Pow(1.0 + (double)fallback.TaxaAnual / 100.0, 1.0 / 252.0);
                        taxaAno *= (decimal)Math.Pow(taxaCalc, diasService * (252.0 / 365.0));
                    }
                }

                current = endOfMonth.AddDays(1);
            }

            // Apply product spread: effective rate = baseRate% * spread%
            taxaAno = (taxaAno - 1.0m) * (ratePct / 100m) + 1.0m;

            // Apply fixed spread
            if (ratePre.HasValue && ratePre.Value > 0)
            {
                // The fixed rate compounds over calendar years of the whole period: 5% over 365
                // days multiplies the factor by 1.05.
                decimal spreadFactor = (decimal)Math.Pow(1.0 + (double)ratePre.Value / 100.0, (double)totalDias / 365.0);
                taxaAno *= spreadFactor;
            }
        }
        else
        {
            _logger.LogWarning("[YIELD] No reference rates found for {Indexer} in range {Start}-{End}. Using 10% annual fallback.",
                indexer, startMesAno, endMesAno);
            // Equals 1.1^(totalDias/365). In this case ratePct and ratePre are not applied.
            taxaAno = (decimal)Math.Pow(Math.Pow(1.1, 1.0 / 252.0), totalDias * (252.0 / 365.0));
        }

        decimal finalAmount = amount * taxaAno;
        decimal grossYield  = finalAmount - amount;

        // ── IOF ────────────────────────────────────────────────────
        decimal iofValue = 0m;
        // IOF applies only to flagged products held under 30 days. The rate comes from the row for
        // that exact day count, and no row means no IOF.
        if (productRule?.IOFAplicavel == true && totalDias < 30)
        {
            var iofAliquot = await _context.InvestimentoIOFTabela
                .FirstOrDefaultAsync(i => i.Dia == totalDias);
            if (iofAliquot != null)
                iofValue = grossYield * (iofAliquot.Aliquota / 100m);
        }

        decimal taxValue    = 0m;
        // IR is charged on the yield left after IOF.
        decimal netYield    = grossYield - iofValue;

        // ── IR ─────────────────────────────────────────────────────
        if (productRule?.IRTipo != "ISENTO")
        {
            // Stays in force for a missing rule, and for an unknown IR type that has no fixed
            // rate.
            decimal taxRate = 22.5m; // 180 days or less default

            if (productRule?.IRTipo == "REGRESSIVO" || productRule?.IRTipo == "REGRESSIVO_LP")
            {
                // 400 days falls in the over-360 band and gets 17.5%. 720 days exactly still gets
                // 17.5%.
                if (totalDias > 720) taxRate = 15m;
                else if (totalDias > 360) taxRate = 17.5m;
                else if (totalDias > 180) taxRate = 20m;
            }
            else if (productRule?.IRTipo == "REGRESSIVO_CP")
            {
                // The short-term type has only two bands: 20% after 180 days and 22.5% up to 180.
                if (totalDias > 180) taxRate = 20m;
            }
            else if (productRule?.IRAliquotaFixa.HasValue == true)
            {
                // The fixed rate is reached only when the IR type is not one of the regressive
                // ones.
                taxRate = productRule.IRAliquotaFixa!.Value;
            }

            taxValue = netYield * (taxRate / 100m);
        }

        decimal finalNetYield  = netYield - taxValue;
        decimal finalNetAmount = amount + finalNetYield;

        // EffectiveMonthlyRate is the 30-day compounded equivalent of the net return. A net factor
        // of 1.02 over 60 days gives 1.02^0.5-1, about 0.995%.
        return new YieldCalculationResult
        {
            InitialAmount = amount,
            GrossYield    = grossYield,
            IRValue       = taxValue,
            IOFValue      = iofValue,
            NetYield      = finalNetYield,
            NetAmount     = finalNetAmount,
            Days          = (decimal)totalDias,
            EffectiveMonthlyRate = totalDias > 0 && amount != 0m
                ? (decimal)(Math.Pow((double)(finalNetAmount / amount), 30.0 / totalDias) - 1.0) * 100m
                : 0m
        };
    }
}
