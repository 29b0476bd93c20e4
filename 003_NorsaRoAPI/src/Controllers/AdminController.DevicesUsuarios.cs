/*
 * Returns, for an admin caller, the latest device access per user. The database query takes the
 * 100 most recently accessed device rows, with placeholder name and email when the user is absent.
 * In-memory grouping then keeps up to 25 users. Any failure is logged and answered with HTTP 500.
 */
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorsaRo.API.Controllers
{
    public partial class AdminController : ControllerBase
    {
        // GET /api/Admin/devices-usuarios
        // Requer Authorization: Bearer <token>
        [HttpGet("devices-usuarios")]
        public async Task<IActionResult> GetDevicesUsuarios()
        {
            try
            {
                // Only these 100 rows feed the dedup step, so a user whose rows all fall outside
                // them is left out. If one user owns all 100, the response has a single entry.
                var devices = await _context.DeviceUsuarios
                    .Include(du => du.Usuario)
                    .OrderByDescending(du => du.DeviceUsuarioUltimoAcesso)
                    .Take(100)
                    .Select(du => new
                    {
                        UsuarioId = du.UsuarioId,
                        UsuarioNome = du.Usuario != null ? du.Usuario.UsuarioNome : "Desconhecido",
                        UsuarioEmail = du.Usuario != null ? du.Usuario.UsuarioEmail : "-",
                        DeviceType = du.DeviceType,
                        AppVersion = du.AppVersion,
                        DeviceUsuarioUltimoAcesso = du.DeviceUsuarioUltimoAcesso
                    })
                    .ToListAsync();

                // Dedup em memória
                var unicos = devices
                    .GroupBy(du => du.UsuarioId)
                    .Select(g => g.First())
                    .Take(25)
                    .ToList();

                // GroupBy keeps source order, so each entry is that user's most recent access,
                // newest users first.
                return Ok(unicos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar dados admin");
                // The client gets only a generic message; exception details stay in the log.
                return StatusCode(500, new { message = "Erro ao buscar dados" });
            }
        }
    }
}
