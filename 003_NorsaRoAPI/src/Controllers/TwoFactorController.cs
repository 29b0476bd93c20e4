/*
 * Manages TOTP two-factor authentication for the signed-in user, who is found through the
 * "UsuarioId" claim parsed as a short. The status action reports the flag. Setup hands out a
 * Base32 secret and a QR code of it without saving anything. Verify-setup receives that secret
 * back with a code from the authenticator, and only then stores the secret and turns 2FA on.
 * Disable asks IStepUpVerifier to reauthenticate the user, then clears both the flag and the
 * secret and writes log and audit entries, so the user row in AlvaVanContext is the only state the
 * actions share.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;
using OtpNet;
using QRCoder;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// The class-level [Authorize] covers every action, yet each action still returns 401 itself
    /// when the claim is absent or not a valid short.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class TwoFactorController : ControllerBase
    {
        private readonly AlvaVanContext _context;
        private readonly IConfiguration _configuration;
        private readonly ILogger<TwoFactorController> _logger;

        public TwoFactorController(
            AlvaVanContext context, 
            IConfiguration configuration,
            ILogger<TwoFactorController> logger)
        {
            _context = context;
            _configuration = configuration;
            _logger = logger;
        }

        [HttpGet("status")]
        public async Task<IActionResult> GetStatus()
        {
            var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
            // TryParse fails on null, on non-numeric text and on values outside -32768..32767, so
            // a claim such as "40000" ends here as Unauthorized.
            if (!short.TryParse(usuarioIdClaim, out short usuarioId))
            {
                return Unauthorized();
            }

            var user = await _context.Usuarios.FindAsync(usuarioId);
            if (user == null)
            {
                return NotFound();
            }

            return Ok(new { enabled = user.TwoFactorEnabled });
        }

        [HttpGet("setup")]
        public async Task<IActionResult> GetSetup()
        {
            var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
            if (!short.TryParse(usuarioIdClaim, out short usuarioId)) return Unauthorized();

            var user = await _context.Usuarios.FindAsync(usuarioId);
            if (user == null) return NotFound();

            if (user.TwoFactorEnabled)
            {
                return BadRequest(new { message = "2FA já está ativado. Desative-o antes de configurar um novo autenticador." });
            }

            // Se já tiver um segredo, usar o existente; senão gerar novo
            string secret = user.TwoFactorSecret;
            // Setup never persists the secret, so until verify-setup succeeds every call generates
            // a new key, and any QR code scanned earlier stops matching.
            if (string.IsNullOrEmpty(secret))
            {
                // 20 random bytes are 160 bits, and Base32 packs 5 bits per character, so the
                // secret is 32 characters long.
                var key = KeyGeneration.GenerateRandomKey(20);
                secret = Base32Encoding.ToString(key);
            }

            var issuer = "NorsaRo";
            var otpauthUrl = $"otpauth://totp/{issuer}:{user.UsuarioEmail}?secret={secret}&issuer={issuer}";

            using (var qrGenerator = new QRCodeGenerator())
            {
                using (var qrCodeData = qrGenerator.CreateQrCode(otpauthUrl, QRCodeGenerator.ECCLevel.Q))
                {
                    using (var qrCode = new PngByteQRCode(qrCodeData))
                    {
                        // ECC level Q lets the QR code survive roughly a quarter of damaged
                        // modules, and GetGraphic(20) draws each module as 20 pixels, so the PNG
                        // is sized for scanning from a screen.
                        byte[] qrCodeImage = qrCode.GetGraphic(20);
                        return Ok(new { secret, qrCodeBase64 = Convert.ToBase64String(qrCodeImage) });
                    }
                }
            }
        }

        [HttpPost("verify-setup")]
        [EnableRateLimiting("auth")]
        public async Task<IActionResult> VerifySetup([FromBody] TwoFactorVerifyRequest model)
        {
            // Declared outside the try so the catch can log it; it is still 0 when a failure
            // happens before the claim is parsed.
            short userId = 0;
            try
            {
                var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
                if (!short.TryParse(usuarioIdClaim, out userId)) return Unauthorized();

                var user = await _context.Usuarios.FindAsync(userId);
                if (user == null) return NotFound();

                if (string.IsNullOrEmpty(model.Secret))
                {
                    return BadRequest(new { message = "Segredo não informado." });
                }

                if (string.IsNullOrEmpty(model.Code))
                {
                    return BadRequest(new { message = "Código não informado." });
                }

                // Com o 2FA já ativo, trocar o segredo passaria por cima da reautenticação
                // exigida para desligá-lo: é preciso desativar antes de cadastrar outro.
                if (user.TwoFactorEnabled &&
                    !string.Equals(user.TwoFactorSecret, model.Secret, StringComparison.Ordinal))
                {
                    return BadRequest(new { message = "2FA já está ativado. Desative-o antes de configurar um novo autenticador." });
                }

                // A secret with characters outside the Base32 alphabet that makes decoding throw
                // ends in the catch below as a 500, not as a 400.
                var secret = Base32Encoding.ToBytes(model.Secret);
                var totp = new Totp(secret);
                
                // Usar janela de ±2 steps (±60s) para absorver drift de relógio
                var window = new VerificationWindow(previous: 2, future: 2);
                bool isValid = totp.VerifyTotp(
                    model.Code, 
                    out long timeWindowUsed, 
                    window);

                if (isValid)
                {
                    // The secret is taken from the request, so it is written only after a code
                    // generated from it was accepted; re-verifying the already stored secret just
                    // saves the same values again.
                    user.TwoFactorSecret = model.Secret;
                    user.TwoFactorEnabled = true;
                    await _context.SaveChangesAsync();
                    return Ok(new { message = "2FA ativado com sucesso!" });
                }

                return BadRequest(new { message = "Código inválido. Verifique se o horário do seu celular está no modo automático (rede)." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao verificar 2FA para usuário {UserId}", userId);
                return StatusCode(500, new { message = "Erro ao verificar o código. Tente novamente." });
            }
        }

        [HttpPost("disable")]
        [EnableRateLimiting("auth")]
        public async Task<IActionResult> Disable(
            [FromBody] TwoFactorDisableRequest request,
            [FromServices] IStepUpVerifier stepUp,
            [FromServices] IAppAuditLogger audit)
        {
            var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
            if (!short.TryParse(usuarioIdClaim, out short usuarioId)) return Unauthorized();

            var user = await _context.Usuarios.FindAsync(usuarioId);
            if (user == null) return NotFound();

            // Returns 200 without any reauthentication, since there is nothing to turn off.
            if (!user.TwoFactorEnabled)
                return Ok(new { message = "2FA já estava desativado." });

            // Desligar o 2FA transforma "senha + segundo fator" em senha só. Por isso
            // pede prova de que e o dono antes.
            var reauth = await stepUp.VerifyAsync(usuarioId, request?.Password, request?.Code);
            if (!reauth.Ok)
            {
                _logger.LogWarning("[2FA] Desativacao barrada para usuario {UserId}: {Erro}.",
                    usuarioId, reauth.Erro);
                await audit.LogWarnAsync("EXPORT", "2FA_DISABLE_STEP_UP_FAILED",
                    "Tentativa de desligar 2FA sem reautenticação válida.", usuarioId: usuarioId);
                return Unauthorized(new { error = reauth.Erro, message = reauth.Mensagem });
            }

            // Clearing the secret as well as the flag means the next setup call generates a fresh
            // key instead of reusing the old one.
            user.TwoFactorEnabled = false;
            user.TwoFactorSecret = null; // Limpar segredo
            await _context.SaveChangesAsync();

            _logger.LogWarning("[2FA] Usuario {UserId} desativou o 2FA (metodo: {Metodo}).",
                usuarioId, reauth.Metodo);
            await audit.LogAsync(new AppAuditEntry
            {
                Source    = "EXPORT",
                Operation = "2FA_DISABLED",
                Status    = "OK",
                UsuarioId = usuarioId,
                Action    = reauth.Metodo,
            });
            return Ok(new { message = "2FA desativado com sucesso." });
        }
    }

    /// <summary>
    /// Secret must be the Base32 string returned by setup, and Code the current authenticator code
    /// for it.
    /// </summary>
    public class TwoFactorVerifyRequest
    {
        public string Secret { get; set; }
        public string Code { get; set; }
    }

    /// <summary>
    /// Both fields go to the step-up verifier; this controller does not check which of them must be
    /// filled.
    /// </summary>
    public class TwoFactorDisableRequest
    {
        public string Code { get; set; }
        public string Password { get; set; }
    }
}
