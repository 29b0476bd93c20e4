/*
 * Returns up to 500 users who pass the anonymization eligibility filter, oldest recorded exclusion
 * first, each with whole years elapsed since that exclusion.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using System.Security.Claims;

namespace NorsaRo.API.Controllers
{
    public partial class AdminController : ControllerBase
    {
        [HttpGet("anonymization-candidates")]
        public async Task<IActionResult> GetAnonymizationCandidates()
        {
            // Inner join: users without an exclusion log row are dropped, and a user with several
            // log rows appears once per row.
            var candidates = await (from u in EligibleForAnonymizationQuery()
                                    join l in _context.UsuarioExclusaoLogs on u.UsuarioId equals l.UsuarioId
                                    orderby l.ExclusaoData
                                    select new
                                    {
                                        // YearsInactive truncates, so 730.5 days gives 2 and 730
                                        // gives 1.
                                        u.UsuarioId,
                                        u.UsuarioNome,
                                        u.UsuarioEmail,
                                        l.ExclusaoData,
                                        YearsInactive = (int)((DateTime.UtcNow - l.ExclusaoData).TotalDays / 365.25)
                                    })
                .Take(500)
                .ToListAsync();

            // An empty result still returns 200 with an empty array.
            return Ok(candidates);
        }

    }
}
