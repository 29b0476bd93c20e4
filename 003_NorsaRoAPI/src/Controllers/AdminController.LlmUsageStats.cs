/*
 * Serves an admin endpoint, reachable by two routes, that totals LLM usage log rows per user,
 * provider and model. Optional query filters narrow the log query first. The rows are then
 * grouped, summed, joined to the user table for name and email, and sorted by total cost, highest
 * first. An email filter that matches no user returns an empty list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;

namespace NorsaRo.API.Controllers
{
    public partial class AdminController : ControllerBase
    {
        [HttpGet("stats/llm-usage")]
        [HttpGet("llm-usage")]
        public async Task<ActionResult<List<AdminLlmUsageDTO>>> GetLlmUsageStats(
            [FromQuery] DateTime? startDate,
            [FromQuery] DateTime? endDate,
            [FromQuery] string? provider,
            [FromQuery] short? userId,
            [FromQuery] string? userEmail)
        {
            // The query is built up lazily and only reaches the database at ToListAsync, apart
            // from the email lookup below.
            var query = _context.LlmUsageLogs.AsQueryable();

            if (startDate.HasValue)
                query = query.Where(l => l.Timestamp >= startDate.Value);

            if (endDate.HasValue)
            {
                // An end date at exactly midnight is treated as a whole day and widened to
                // 23:59:59.9999999 of that date, so that day's logs are included. An end value
                // with any time part is used as given.
                var fim = endDate.Value.TimeOfDay == TimeSpan.Zero
                    ? endDate.Value.Date.AddDays(1).AddTicks(-1)
                    : endDate.Value;

                query = query.Where(l => l.Timestamp <= fim);
            }

            if (!string.IsNullOrEmpty(provider))
                query = query.Where(l => l.Provider == provider);

            if (userId.HasValue)
                query = query.Where(l => l.UsuarioId == userId.Value);

            if (!string.IsNullOrEmpty(userEmail))
            {
                // The email match is a substring match, and only the first matching user is used.
                // Other users sharing the fragment are ignored, and no ordering fixes which one is
                // first.
                var user = await _context.Usuarios
                    .FirstOrDefaultAsync(u => u.UsuarioEmail.Contains(userEmail));
                // With no matching user, the method returns an empty list rather than falling back
                // to unfiltered results.
                if (user != null)
                    query = query.Where(l => l.UsuarioId == user.UsuarioId);
                else
                    return new List<AdminLlmUsageDTO>();
            }

            // Grouping and sums run in the database. The inner join drops any group whose
            // UsuarioId has no user row. A null surname yields just the trimmed first name.
            var stats = await query
                .GroupBy(l => new { l.UsuarioId, l.Provider, l.Model })
                .Select(g => new
                {
                    g.Key,
                    TotalRequests = g.Count(),
                    TotalInputTokens = g.Sum(x => x.InputTokens),
                    TotalOutputTokens = g.Sum(x => x.OutputTokens),
                    TotalCost = g.Sum(x => x.TotalCost),
                    LastUsage = g.Max(x => x.Timestamp)
                })
                .Join(_context.Usuarios,
                    stat => stat.Key.UsuarioId,
                    user => user.UsuarioId,
                    (stat, user) => new AdminLlmUsageDTO
                    {
                        UsuarioId = stat.Key.UsuarioId,
                        UsuarioNome = (user.UsuarioNome + " " + (user.UsuarioSobrenome ?? "")).Trim(),
                        UsuarioEmail = user.UsuarioEmail,
                        Provider = stat.Key.Provider,
                        Model = stat.Key.Model,
                        TotalRequests = stat.TotalRequests,
                        TotalInputTokens = stat.TotalInputTokens,
                        TotalOutputTokens = stat.TotalOutputTokens,
                        TotalCost = stat.TotalCost,
                        LastUsage = stat.LastUsage
                    })
                .OrderByDescending(r => r.TotalCost)
                .ToListAsync();

            return Ok(stats);
        }
    }
}
