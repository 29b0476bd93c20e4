/*
 * Declares yield calculation between a start and end date for an amount, given a product code,
 * indexer string and rate percentage.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace NorsaRo.API.Services;

public interface IInvestmentYieldCalculator
{
    /// <summary>
    /// Only ratePre is optional and it defaults to null.
    /// </summary>
    Task<YieldCalculationResult> CalculateYieldAsync(
        DateTime startDate,
        DateTime endDate,
        decimal amount,
        string productCode,
        string indexer,
        decimal ratePct,
        decimal? ratePre = null
    );
}
