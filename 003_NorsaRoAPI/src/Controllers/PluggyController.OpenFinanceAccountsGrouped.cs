/*
 * For one user, builds a map from "CARTAO" or "CONTA" to the trimmed names of that user's
 * non-deleted accounts that have Pluggy mappings. The join and user filters run in the database;
 * grouping and name deduplication run in memory on the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        /// <summary>
        /// NonAction keeps ASP.NET Core from exposing this public method as an HTTP action.
        /// </summary>
        [NonAction]
        public async Task<Dictionary<string, List<string>>> GetOpenFinanceAccountsGroupedAsync(short usuarioId)
        {
            // Distinct collapses several mappings that point at the same account into one row.
            var linkedAccounts = await _context.PluggyAccountMappings
                .Where(m => m.UsuarioId == usuarioId && m.ContaId.HasValue && m.ContaId > 0)
                .Join(
                    _context.Conta.Where(c => c.UsuarioId == usuarioId && !c.IsDeleted),
                    m => m.ContaId!.Value,
                    c => c.ContaId,
                    (m, c) => new
                    {
                        c.ContaId,
                        c.ContaDes,
                        c.ContaTipo
                    })
                .Distinct()
                .ToListAsync();

            // A type of "R", after trimming, goes to CARTAO; anything else, including null, goes
            // to CONTA. A key exists only if an account falls into it, so no linked accounts gives
            // an empty dictionary. Names like "Main " and "Main" merge into one entry.
            var grouped = linkedAccounts
                .GroupBy(c => (c.ContaTipo ?? "").Trim() == "R" ? "CARTAO" : "CONTA")
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(c => c.ContaDes.Trim()).Distinct().ToList()
                );

            return grouped;
        }
    }
}
