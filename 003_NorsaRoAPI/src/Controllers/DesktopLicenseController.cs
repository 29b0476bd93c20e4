/*
 * Issues signed desktop licenses for stored license keys and reports the newest published release
 * for each major version. Activate and Verify both normalize the key, load the license with its
 * activations, and reject missing or revoked licenses before handing the entity to the signer.
 * Activate also records or refreshes a per-device activation row and enforces the device limit
 * before signing. A seat is an activation with no DeactivatedAt. LatestVersion reads only
 * configuration.
 */
using System.ComponentModel.DataAnnotations;
using NorsaRo.API.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.API.Controllers
{
    [ApiController]
    [Route("api/DesktopLicense")]
    public class DesktopLicenseController : ControllerBase
    {
        private readonly AlvaVanContext _context;
        private readonly IConfiguration _configuration;
        private readonly ILogger<DesktopLicenseController> _logger;
        private readonly ILicenseSigner _signer;

        public DesktopLicenseController(AlvaVanContext context,
            IConfiguration configuration, ILicenseSigner signer,
            ILogger<DesktopLicenseController> logger)
        {
            _context = context;
            _configuration = configuration;
            _signer = signer;
            _logger = logger;
        }

        /// <summary>Ativa a chave num dispositivo e devolve a licença assinada.
        /// Reativar pelo mesmo dispositivo é idempotente e não conta outro assento.</summary>
        [HttpPost("activate")]
        [AllowAnonymous]
        [EnableRateLimiting("auth")]
        public async Task<ActionResult<ActivateResponse>> Activate(
            [FromBody] ActivateRequest request)
        {
            // A null body, or a blank key or device hash, is rejected before any query;
            // AppVersion, DeviceLabel and Os stay optional.
            if (request == null || string.IsNullOrWhiteSpace(request.LicenseKey) ||
                string.IsNullOrWhiteSpace(request.DeviceHash))
                return BadRequest(new ActivateResponse { Error = "LicenseKey e DeviceHash são obrigatórios." });

            // The key is trimmed and upper-cased, so " abcd-1234 " looks up ABCD-1234, and stored
            // keys only match if kept in that form. The device hash is compared as sent, without
            // this normalization.
            string chave = request.LicenseKey.Trim().ToUpperInvariant();
            var licenca = await _context.DesktopLicenses
                .Include(l => l.Activations)
                .FirstOrDefaultAsync(l => l.LicenseKey == chave);

            if (licenca == null || licenca.RevokedAt.HasValue)
            {
                // Only the first six characters of the normalized key are logged; keys of six
                // characters or fewer are logged whole.
                _logger.LogWarning("[LICENSE] ativação recusada para chave {Prefixo}…",
                    chave.Length > 6 ? chave[..6] : chave);
                return NotFound(new ActivateResponse { Error = "Licença não encontrada." });
            }

            // Deactivated rows stay loaded but never count as seats.
            var ativos = licenca.Activations.Where(a => a.DeactivatedAt == null).ToList();
            var meu = ativos.FirstOrDefault(a => a.DeviceHash == request.DeviceHash);
            // A device that already holds a seat skips the limit check, so re-activation still
            // succeeds when the license is full. It only refreshes LastSeenAt and, when sent,
            // AppVersion.
            if (meu != null)
            {
                meu.LastSeenAt = DateTimeHelper.Now;
                meu.AppVersion = request.AppVersion ?? meu.AppVersion;
                await _context.SaveChangesAsync();
            }
            else
            {
                // A new device is refused once active seats reach MaxDevices. With MaxDevices 2
                // and two active devices, a third gets 409 with both counts; with MaxDevices 0,
                // every new device is refused.
                if (ativos.Count >= licenca.MaxDevices)
                    return StatusCode(StatusCodes.Status409Conflict, new ActivateResponse
                    {
                        Error = $"Esta licença já está em {ativos.Count} dispositivos " +
                                $"(limite {licenca.MaxDevices}). Desative um para liberar espaço.",
                        DevicesUsed = ativos.Count,
                        MaxDevices = licenca.MaxDevices
                    });

                _context.DesktopLicenseActivations.Add(new DesktopLicenseActivation
                {
                    DesktopLicenseId = licenca.DesktopLicenseId,
                    DeviceHash = request.DeviceHash,
                    DeviceLabel = request.DeviceLabel,
                    Os = request.Os,
                    AppVersion = request.AppVersion,
                    ActivatedAt = DateTimeHelper.Now,
                    LastSeenAt = DateTimeHelper.Now
                });
                // The seat is saved before signing, so a later 503 from the signer leaves it
                // recorded.
                await _context.SaveChangesAsync();
                // This entry is appended to the in-memory list only so that DevicesUsed below
                // includes the seat just saved: one active seat of three becomes two in the
                // response.
                ativos.Add(new DesktopLicenseActivation());
            }

            var assinada = _signer.Assinar(licenca);
            // A null result from the signer maps to 503, here and in Verify.
            if (assinada == null)
                return StatusCode(StatusCodes.Status503ServiceUnavailable, new ActivateResponse
                {
                    Error = "Emissão de licença indisponível no momento."
                });

            return Ok(new ActivateResponse
            {
                Ok = true,
                SignedLicense = assinada,
                DevicesUsed = ativos.Count,
                MaxDevices = licenca.MaxDevices
            });
        }

        /// <summary>Re-verificação leve (licença vigente, contagem de assentos).
        /// Sempre devolve a licença assinada de novo para manter o token fresco.</summary>
        [HttpGet("verify")]
        [AllowAnonymous]
        [EnableRateLimiting("auth")]
        public async Task<IActionResult> Verify([FromQuery] string licenseKey)
        {
            // Verify only re-signs; it never creates, refreshes or deactivates activation rows.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return BadRequest(new { Error = "licenseKey é obrigatório." });

            string chave = licenseKey.Trim().ToUpperInvariant();
            var licenca = await _context.DesktopLicenses
                .Include(l => l.Activations)
                .FirstOrDefaultAsync(l => l.LicenseKey == chave);

            if (licenca == null || licenca.RevokedAt.HasValue)
                return NotFound(new { Error = "Licença não encontrada." });

            var assinada = _signer.Assinar(licenca);
            if (assinada == null)
                return StatusCode(StatusCodes.Status503ServiceUnavailable,
                    new { Error = "Emissão de licença indisponível no momento." });

            // OwnerEmail is masked through Mascarar, and DevicesUsed counts only activations
            // without DeactivatedAt.
            return Ok(new
            {
                Ok = true,
                SignedLicense = assinada,
                OwnerEmail = Mascarar(licenca.OwnerEmail),
                licenca.PurchaseDate,
                licenca.UpdatesUntil,
                DevicesUsed = licenca.Activations.Count(a => a.DeactivatedAt == null),
                licenca.MaxDevices
            });
        }

        /// <summary>Versão mais recente publicada POR VERSÃO MAJOR (1.x, 2.x...).
        /// Desktop:Releases:{major}:Version|BuildDate|Notes|DownloadUrl.
        /// Major não publicada → 204. Anônimo: é consultado antes do login.</summary>
        [HttpGet("latest-version")]
        [AllowAnonymous]
        public ActionResult<LatestVersionResponse> LatestVersion([FromQuery] int major = 1)
        {
            // Releases are keyed by major: major=2 reads Desktop:Releases:2:Version, and a missing
            // or blank version there gives 204 with no body.
            string? version = _configuration[$"Desktop:Releases:{major}:Version"];
            if (string.IsNullOrWhiteSpace(version))
                return NoContent();

            // A missing or unparseable BuildDate becomes default(DateTime) instead of failing;
            // Notes and DownloadUrl pass through as configured and may be null.
            return Ok(new LatestVersionResponse
            {
                Version = version,
                Major = major,
                BuildDate = DateTime.TryParse(_configuration[$"Desktop:Releases:{major}:BuildDate"], out var d)
                    ? d : default,
                Notes = _configuration[$"Desktop:Releases:{major}:Notes"],
                DownloadUrl = _configuration[$"Desktop:Releases:{major}:DownloadUrl"]
            });
        }

        private static string Mascarar(string email)
        {
            int arroba = email.IndexOf('@');
            if (arroba <= 1) return "***";
            int mostra = Math.Min(2, arroba);
            return email[..mostra] + new string('*', Math.Max(1, arroba - mostra)) + email[arroba..];
        }
    }
}
