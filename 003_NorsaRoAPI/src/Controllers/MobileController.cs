/*
 * Serves mobile-client endpoints that are scoped to the caller's user id, read from the
 * "UsuarioId" claim, plus one anonymous version check. Each user-scoped action first calls
 * GetUsuarioId and answers 401 when it returns 0, then queries the EF context. CheckVersion reads
 * platform-specific settings with shared fallbacks. It then compares the client's version against
 * them through IsVersionLower.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace NorsaRo.API.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class MobileController : ControllerBase
    {
        private readonly AlvaVanContext _context;

        public MobileController(AlvaVanContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns 0 when the claim is absent, not numeric, or outside the short range (e.g.
        /// "40000"). Callers treat 0 as unauthenticated.
        /// </summary>
        private short GetUsuarioId()
        {
            var claim = User.FindFirst("UsuarioId");
            return short.TryParse(claim?.Value, out short id) ? id : (short)0;
        }

        [HttpGet("Subcategorias/{categoriaId}")]
        public async Task<ActionResult<IEnumerable<SubCategoria>>> GetSubcategorias(short categoriaId)
        {
            short usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Only the caller's own subcategories in the requested category are returned, skipping
            // soft-deleted rows, ordered by description.
            var subcategorias = await _context.Subcategoria
                .Where(s => s.UsuarioId == usuarioId && s.CategoriaId == categoriaId && !s.IsDeleted)
                .OrderBy(s => s.SubcategoriaDes)
                .ToListAsync();
            return Ok(subcategorias);
        }

        [HttpGet("Profile")]
        public async Task<ActionResult<UsuarioDTO>> GetProfile()
        {
            short usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // The projection runs inside the query, so only the listed columns are read into the
            // DTO.
            var usuario = await _context.Usuarios
                .AsNoTracking()
                .Where(u => u.UsuarioId == usuarioId)
                .Select(u => new UsuarioDTO
                {
                    UsuarioId = u.UsuarioId,
                    UsuarioNome = u.UsuarioNome,
                    UsuarioSobrenome = u.UsuarioSobrenome,
                    UsuarioEmail = u.UsuarioEmail,
                    UsuarioTelefone = u.UsuarioTelefone,
                    UsuarioCelular = u.UsuarioCelular,
                    UsuarioDataNascimento = u.UsuarioDataNascimento,
                    UsuarioGenero = u.UsuarioGenero,
                    UsuarioCpf = u.UsuarioCpf,
                    UsuarioGamGuid = u.UsuarioGamGuid,
                    UsuarioRole = u.UsuarioRole,
                    UsuarioStatus = u.UsuarioStatus,
                    UsuarioPrimeiroAcesso = u.UsuarioPrimeiroAcesso,
                    UsuarioDataCriacao = u.UsuarioDataCriacao,
                    TwoFactorEnabled = u.TwoFactorEnabled
                })
                .FirstOrDefaultAsync();

            // A valid claim whose user row cannot be found yields 404 rather than 401.
            if (usuario == null) return NotFound();

            // The implicit conversion to ActionResult<UsuarioDTO> sends this as a 200 response.
            return usuario;
        }

        [HttpGet("CheckVersion")]
        [AllowAnonymous]
        public IActionResult CheckVersion([FromQuery] string? currentVersion, [FromQuery] string? platform = null)
        {
            IConfiguration? config = HttpContext.RequestServices.GetService<IConfiguration>();
            // Any platform value other than "ios" (compared case-insensitively) selects the
            // Android keys, including a null or missing value.
            var platformPath = string.Equals(platform, "ios", StringComparison.OrdinalIgnoreCase) ? "Ios" : "Android";
            // Each setting is looked up in order: the platform-specific key, then the shared key,
            // then the literal default.
            var minVer = config?["AppVersion:" + platformPath + ":MinimumVersion"]
                         ?? config?["AppVersion:MinimumVersion"]
                         ?? "1.0";
            var recVer = config?["AppVersion:" + platformPath + ":RecommendedVersion"]
                         ?? config?["AppVersion:RecommendedVersion"]
                         ?? "1.0";
            // The store URL falls back to the InternalTestUrl setting, then to an empty string.
            var storeUrl = config?["AppVersion:" + platformPath + ":StoreUrl"]
                           ?? config?["AppVersion:InternalTestUrl"]
                           ?? "";

            // A missing currentVersion counts as "0.0", so against a minimum of "1.0" an update is
            // reported as required.
            var result = new
            {
                MinimumVersion = minVer,
                RecommendedVersion = recVer,
                StoreUrl = storeUrl,
                IsUpdateRequired = IsVersionLower(currentVersion ?? "0.0", minVer),
                IsUpdateRecommended = IsVersionLower(currentVersion ?? "0.0", recVer)
            };

            return Ok(result);
        }

        /// <summary>
        /// Compares dot-separated integer parts from left to right, padding the shorter version
        /// with zeros. "1.2" vs "1.2.1" compares 0 with 1 at the third part, giving true. "1.10" vs
        /// "1.9" compares 10 with 9, giving false. Equal versions give false.
        /// </summary>
        private bool IsVersionLower(string current, string target)
        {
            if (string.IsNullOrEmpty(current) || string.IsNullOrEmpty(target)) return false;
            // A non-numeric part such as "1.0-beta" makes int.Parse throw. The catch then returns
            // false, so neither update flag is set.
            try
            {
                var curr = current.Split('.').Select(int.Parse).ToArray();
                var targ = target.Split('.').Select(int.Parse).ToArray();

                for (int i = 0; i < Math.Max(curr.Length, targ.Length); i++)
                {
                    int c = i < curr.Length ? curr[i] : 0;
                    int t = i < targ.Length ? targ[i] : 0;
                    if (c < t) return true;
                    if (c > t) return false;
                }
                return false;
            }
            catch { return false; }
        }
    }
}
