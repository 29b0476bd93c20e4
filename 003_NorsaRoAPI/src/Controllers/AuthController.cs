using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace NorsaRo.API.Controllers;

[Route("api/[controller]")]
[ApiController]
/// <summary>
/// Controla a autenticação: login, registro, recuperação de senha, verificação de e-mail e 2FA.
/// </summary>
/// <tag>Authentication</tag>
public class AuthController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly IConfiguration _configuration;
    private readonly IEmailService _emailService;
    private readonly IDiscordNotificationService _discordService;
    private readonly IAppleTokenValidator _appleTokenValidator;
    private readonly ILogger<AuthController> _logger;
    private readonly Services.Security.ISensitiveDataProtector _sensitiveDataProtector;
    private readonly Services.Security.IAdminAlertService _adminAlerts;
    private readonly Services.SharedAccount.IInviteActivationService _inviteActivation;
    private readonly Services.Conversao.ITrialService _trialService;
    private readonly Microsoft.Extensions.Options.IOptionsMonitor<Services.Security.AdminAllowlistOptions> _adminAllowlist;
    private const int MaxPinResetAttempts = 5;

    public AuthController(
        AlvaVanContext context,
        IConfiguration configuration,
        IEmailService emailService,
        IDiscordNotificationService discordService,
        IAppleTokenValidator appleTokenValidator,
        ILogger<AuthController> logger,
        Services.Security.ISensitiveDataProtector sensitiveDataProtector,
        Services.Security.IAdminAlertService adminAlerts,
        Services.SharedAccount.IInviteActivationService inviteActivation,
        Services.Conversao.ITrialService trialService,
        Microsoft.Extensions.Options.IOptionsMonitor<Services.Security.AdminAllowlistOptions> adminAllowlist)
    {
        _adminAllowlist = adminAllowlist;
        _trialService = trialService;
        _context = context;
        _configuration = configuration;
        _emailService = emailService;
        _discordService = discordService;
        _appleTokenValidator = appleTokenValidator;
        _logger = logger;
        _sensitiveDataProtector = sensitiveDataProtector;
        _adminAlerts = adminAlerts;
        _inviteActivation = inviteActivation;
    }

    /// <summary>Trial puxado da plataforma (sem compra): concessão automática atrás de parâmetros.
    /// Só concede quando TRIAL_AUTO_SIGNUP=1 (desligado por padrão) E os demais gating de TrialService passam.
    /// <b>Best-effort</b>: qualquer falha é engolida para NUNCA derrubar verify-email / login / external-login.</summary>
    private async Task ConcederTrialSeHabilitadoAsync(NorsaRo.API.Models.Usuario user, string origem)
    {
        try
        {
            var ligado = await _context.Parametros.AsNoTracking()
                .Where(p => p.ParametroId.Trim() == "TRIAL_AUTO_SIGNUP")
                .Select(p => p.ParametroValor)
                .FirstOrDefaultAsync();

            if (ligado is null || ligado.Trim() != "1")
            {
                _logger.LogDebug("[TRIAL] Concessão automática desligada (TRIAL_AUTO_SIGNUP != 1).");
                return;
            }

            var r = await _trialService.GrantAsync(user.UsuarioId, "SIGNUP");
            _logger.LogInformation(
                "[TRIAL] Cadastro {Origem}: usuario {UserId} granted={Granted} reason={Reason} openFinance={Of}.",
                origem, user.UsuarioId, r.Granted, r.Reason, r.OpenFinanceGranted);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[TRIAL] Concessão automática falhou em {Origem} (não-fatal).", origem);
        }
    }

    /// <summary>
    /// Registra um novo usuário e envia o PIN de validação por e-mail. A conta só fica ativa após o PIN ser validado.
    /// </summary>
    [HttpPost("register")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("registration")]
    public async Task<IActionResult> Register([FromBody] RegisterRequest model)
    {
        if (await _context.Usuarios.AnyAsync(u => u.UsuarioEmail == model.UsuarioEmail))
        {
            return BadRequest(new { message = "Email já cadastrado." });
        }

        if (Helpers.InputSanitizer.IsDisposableEmail(model.UsuarioEmail))
        {
            return BadRequest(new { message = "Use um e-mail válido. Provedores de e-mail temporário não são aceitos." });
        }

        var pwMsg = ValidatePasswordStrength(model.UsuarioSenha);
        if (pwMsg != null)
        {
            return BadRequest(new { message = pwMsg });
        }

        var user = new Models.Usuario
        {
            UsuarioEmail = model.UsuarioEmail,
            UsuarioNome = model.UsuarioNome,
            UsuarioSobrenome = model.UsuarioSobrenome,
            UsuarioCpf = model.UsuarioCpf,
            UsuarioCpfHash = _sensitiveDataProtector.ComputeCpfHash(model.UsuarioCpf),
            UsuarioDataNascimento = DateTime.TryParse(model.UsuarioDataNascimento, out var dob) ? dob : Helpers.DateTimeHelper.Now,
            UsuarioStatus = false, // Unverified users are inactive
            EmailVerificado = false,
            UsuarioPrimeiroAcesso = true,
            UsuarioDataCriacao = Helpers.DateTimeHelper.Now,
            UsuarioGamGuid = model.UsuarioGamGuid,
            UsuarioGenero = model.UsuarioGenero,
            UsuarioTelefone = model.UsuarioTelefone,
            UsuarioCelular = model.UsuarioCelular,
            UsuarioFoto = Array.Empty<byte>(),
            UsuarioFotoGxi = "",
            // Gerar hash da senha
            SenhaHash = BCrypt.Net.BCrypt.HashPassword(model.UsuarioSenha),
            // Origem do cadastro (mobile manda IOS/ANDROID); default WEB para fluxo do frontend Blazor
            RegistrationSource = model.RegistrationSource ?? "WEB",
            ReferralSource = model.ReferralSource
        };

        var pin = GenerateSecurePin();
        user.ValidationPin = pin;
        user.ValidationPinExpiry = DateTime.UtcNow.AddMinutes(15);

        _context.Usuarios.Add(user);
        await _context.SaveChangesAsync();

        await _emailService.SendPinValidation(user.UsuarioEmail, pin);

        // Notify Discord
        try {
            await _discordService.SendNewUserNotificationAsync(user.UsuarioNome, user.UsuarioEmail, user.RegistrationSource);
        } catch (Exception ex) {
            _logger.LogError(ex, "Failed to send admin notification for new user ({Source}).", user.RegistrationSource);
        }

        return Ok(new { success = true });
    }

    /// <summary>Autentica o usuário e devolve o token JWT. Retorna <c>Requires2FA=true</c> se o 2FA estiver habilitado.</summary>
    [HttpPost("login")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("auth")]
    public async Task<IActionResult> Login([FromBody] LoginModel model)
    {
        var user = await _context.Usuarios
            .FirstOrDefaultAsync(u => u.UsuarioEmail.Trim() == model.Email.Trim());

        if (user == null)
        {
            _logger.LogWarning("Login failed: User {EmailHash} not found.", Helpers.SecurityHelper.HashEmail(model.Email));
            return Unauthorized(new { message = "Credenciais inválidas." });
        }

        _logger.LogInformation("User {EmailHash} found. Checking password...", Helpers.SecurityHelper.HashEmail(model.Email));

        if (!string.IsNullOrEmpty(user.SenhaHash))
        {
            // Verifica hash BCrypt
            bool valid = BCrypt.Net.BCrypt.Verify(model.Password, user.SenhaHash);
            if (!valid)
            {
                 _logger.LogWarning("Login failed: Invalid password for user {UserId}.", user.UsuarioId);
                 return Unauthorized(new { message = "Credenciais inválidas." });
            }
        }
        else
        {
             // Usuário sem senha (migração incompleta) - não tentar auto-reparar aqui
             // Forçar reset de senha
             _logger.LogWarning("Login failed: No password hash for user {UserId}. User must reset password.", user.UsuarioId);
             return Unauthorized(new { message = "Por favor, redefina sua senha usando 'Esqueci minha senha'." });
        }

        // Email verification required
        if (!user.EmailVerificado)
        {
            return Unauthorized(new { message = "Por favor, verifique seu email antes de fazer login. Verifique sua caixa de entrada e spam." });
        }

        if (!user.UsuarioStatus)
        {
             return StatusCode(403, new {
                 message = "Sua conta foi encerrada. Deseja reativá-la?",
                 ErrorType = "ACCOUNT_DELETED",
                 CanReactivate = true
             });
        }

        // Log de login. A escrita é best-effort: se falhar, o login segue normalmente.
        Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<UsuarioLog>? logEntry = null;
        try
        {
            var maxLogId = await _context.UsuarioLogs
                .Where(l => l.UsuarioId == user.UsuarioId)
                .MaxAsync(l => (int?)l.UsuarioLogId) ?? 0;
            logEntry = _context.UsuarioLogs.Add(new UsuarioLog
            {
                UsuarioId = user.UsuarioId,
                UsuarioLogId = maxLogId + 1,
                UsuarioLogChave = "LOGIN",
                UsuarioLogValor = "Login Success",
                UsuarioLogData = Helpers.DateTimeHelper.Today,
                UsuarioLogDataHora = Helpers.DateTimeHelper.Now,
                UsuarioLogValorNum = 1
            });
            await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            if (logEntry is not null) logEntry.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
            _logger.LogWarning(ex, "[AUTH_EVENT] login.log_failed user={UserId} - login segue normalmente", user.UsuarioId);
        }

        _logger.LogInformation("[AUTH_EVENT] login.success user={UserId} ip={Ip} ua={UserAgent}",
            user.UsuarioId,
            HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            Request.Headers.TryGetValue("User-Agent", out var ua) ? ua.ToString() : "unknown");

        // Check for 2FA
        if (user.TwoFactorEnabled && !string.IsNullOrEmpty(user.TwoFactorSecret))
        {
             return PedirCodigo2FA(user);
        }

        // Determine if user needs onboarding
        var hasAccounts = await _context.Conta.AnyAsync(c => c.UsuarioId == user.UsuarioId && !c.IsDeleted);
        var hasCategories = await _context.Categoria.AnyAsync(c => c.UsuarioId == user.UsuarioId && !c.IsDeleted);
        // Se não há contas OU não há categorias, é primeiro acesso
        var needsOnboarding = !hasAccounts || !hasCategories;

        // Update flag if out of sync
        if (user.UsuarioPrimeiroAcesso != needsOnboarding)
        {
            _logger.LogInformation("User {UserId} onboarding mismatch (Flag: {Flag}, Needs: {Needs}). Updating...", user.UsuarioId, user.UsuarioPrimeiroAcesso, needsOnboarding);
            user.UsuarioPrimeiroAcesso = needsOnboarding;
            await _context.SaveChangesAsync();
        }

        var token = GenerateToken(user);

        if (string.Equals(user.UsuarioRole, "Admin", StringComparison.OrdinalIgnoreCase))
        {
            _adminAlerts.NotifyAsync(
                "Login admin",
                user.UsuarioEmail ?? "?",
                $"UsuarioId={user.UsuarioId} Nome={user.UsuarioNome}",
                HttpContext);
        }

        // Check premium status
        var isPremium = await _context.BillUsuarios.AnyAsync(b => b.UsuarioId == user.UsuarioId && b.BillUsuarioStatus == true && b.ExpirationDate > DateTime.UtcNow);

        return Ok(new Dictionary<string, object>
        {
            { "token", token },
            { "userId", user.UsuarioId },
            { "onboardingCompleted", hasAccounts && hasCategories },
            { "isPremium", isPremium },
            { "Usuario", new Dictionary<string, object>
                {
                    { "UsuarioId", user.UsuarioId },
                    { "UsuarioNome", user.UsuarioNome },
                    { "UsuarioEmail", user.UsuarioEmail },
                    { "UsuarioTelefone", user.UsuarioTelefone },
                    { "UsuarioPremium", isPremium },
                    { "TwoFactorEnabled", user.TwoFactorEnabled }
                }
            }
        });
    }



    /// <summary>Reativa uma conta encerrada com email + senha e loga de uma vez, devolvendo o token (ou <c>Requires2FA=true</c>) como o login normal.</summary>
    [HttpPost("reactivate")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("auth")]
    public async Task<IActionResult> ReactivateAccount([FromBody] LoginModel model)
    {
        var user = await _context.Usuarios
            .FirstOrDefaultAsync(u => u.UsuarioEmail.Trim() == model.Email.Trim());

        if (user == null)
            return NotFound(new { message = "Usuário não encontrado." });

        if (string.IsNullOrEmpty(user.SenhaHash))
        {
            // Usuário sem senha configurada: exige definir uma senha via 'Esqueci minha senha'.
            return Unauthorized(new { message = "Por favor, redefina sua senha usando 'Esqueci minha senha'." });
        }

        bool valid = BCrypt.Net.BCrypt.Verify(model.Password, user.SenhaHash);
        if (!valid)
            return Unauthorized(new { message = "Senha incorreta." });

        // Como no login: o e-mail precisa estar confirmado.
        if (!user.EmailVerificado)
            return Unauthorized(new { message = "Por favor, verifique seu email antes de fazer login. Verifique sua caixa de entrada e spam." });

        // Reativar a conta
        user.UsuarioStatus = true;

        // Registra a reativação no log do usuário.
        var maxLogId = await _context.UsuarioLogs
            .Where(l => l.UsuarioId == user.UsuarioId)
            .MaxAsync(l => (int?)l.UsuarioLogId) ?? 0;
        _context.UsuarioLogs.Add(new UsuarioLog
        {
            UsuarioId = user.UsuarioId,
            UsuarioLogId = maxLogId + 1,
            UsuarioLogChave = "ACCOUNT_REACTIVATED",
            UsuarioLogValor = "User reactivated account",
            UsuarioLogData = Helpers.DateTimeHelper.Today,
            UsuarioLogDataHora = Helpers.DateTimeHelper.Now,
            UsuarioLogValorNum = 1
        });
        await _context.SaveChangesAsync();

        // Com 2FA, como no login: o token só sai em login-2fa, com o código.
        if (user.TwoFactorEnabled && !string.IsNullOrEmpty(user.TwoFactorSecret))
            return PedirCodigo2FA(user);

        var token = GenerateToken(user);

        var hasAccounts = await _context.Conta.AnyAsync(c => c.UsuarioId == user.UsuarioId && !c.IsDeleted);
        var hasCategories = await _context.Categoria.AnyAsync(c => c.UsuarioId == user.UsuarioId && !c.IsDeleted);
        var needsOnboarding = !hasAccounts || !hasCategories;

        if (user.UsuarioPrimeiroAcesso != needsOnboarding)
        {
            user.UsuarioPrimeiroAcesso = needsOnboarding;
            await _context.SaveChangesAsync();
        }

        var isPremium = await _context.BillUsuarios.AnyAsync(b => b.UsuarioId == user.UsuarioId && b.BillUsuarioStatus == true && b.ExpirationDate > DateTime.UtcNow);

        return Ok(new Dictionary<string, object>
        {
            { "token", token },
            { "userId", user.UsuarioId },
            { "onboardingCompleted", hasAccounts && hasCategories },
            { "isPremium", isPremium },
            { "Usuario", new Dictionary<string, object>
                {
                    { "UsuarioId", user.UsuarioId },
                    { "UsuarioNome", user.UsuarioNome },
                    { "UsuarioEmail", user.UsuarioEmail },
                    { "UsuarioTelefone", user.UsuarioTelefone },
                    { "UsuarioPremium", isPremium },
                    { "TwoFactorEnabled", user.TwoFactorEnabled }
                }
            },
            { "message", "Conta reativada com sucesso! Bem-vindo de volta." }
        });
    }

    /// <summary>Indica se o usuário autenticado tem ao menos uma conta ativa.</summary>
    [HttpGet("check-onboarding")]
    [Microsoft.AspNetCore.Authorization.Authorize]
    public async Task<IActionResult> CheckOnboarding()
    {
        var userIdClaim = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(userIdClaim) || !short.TryParse(userIdClaim, out var userId))
        {
            return Unauthorized();
        }

        var hasActiveAccounts = await _context.Conta.AnyAsync(c => c.UsuarioId == userId && !c.IsDeleted);
        var hasCategories = await _context.Categoria.AnyAsync(c => c.UsuarioId == userId);
        
        return Ok(new { hasActiveAccounts });
    }

    public class Login2FARequest
    {
        public short UserId { get; set; }
        public string Code { get; set; } = null!;
    }

    /// <summary>Conclui o login de um usuário com 2FA habilitado, validando o código TOTP (Google Authenticator).</summary>
    [HttpPost("login-2fa")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("auth")]
    public async Task<IActionResult> Login2FA([FromBody] Login2FARequest model)
    {
        var user = await _context.Usuarios.FindAsync(model.UserId);
        if (user == null || !user.TwoFactorEnabled || string.IsNullOrEmpty(user.TwoFactorSecret))
        {
             _logger.LogWarning("2FA Login failed: Invalid configuration for UserId {UserId}.", model.UserId);
             return Unauthorized(new { message = "Configuração de 2FA inválida." });
        }

        // Only after the password step (login or reactivate) of the last 10 minutes.
        var passos = HttpContext.RequestServices.GetRequiredService<IMemoryCache>();
        if (!passos.TryGetValue(Chave2FA(user.UsuarioId), out _))
            return Unauthorized(new { message = "Entre com email e senha antes do código 2FA." });

        var secretKey = OtpNet.Base32Encoding.ToBytes(user.TwoFactorSecret);
        var totp = new OtpNet.Totp(secretKey);
        
        // Verify with a window of 2 steps before and after
        var isValid = totp.VerifyTotp(model.Code, out long timeStepMatched, new OtpNet.VerificationWindow(previous: 2, future: 2));
        if (isValid)
        {
             _logger.LogInformation("2FA Login Success for user {UserId}.", user.UsuarioId);
             passos.Remove(Chave2FA(user.UsuarioId));
             
             var token = GenerateToken(user);
             var hasAccounts = await _context.Conta.AnyAsync(c => c.UsuarioId == user.UsuarioId && !c.IsDeleted);
             var hasCategories = await _context.Categoria.AnyAsync(c => c.UsuarioId == user.UsuarioId && !c.IsDeleted);
             var isPremium = await _context.BillUsuarios.AnyAsync(b => b.UsuarioId == user.UsuarioId && b.BillUsuarioStatus == true && b.ExpirationDate > DateTime.UtcNow);
             
             return Ok(new Dictionary<string, object>
             {
                 { "token", token },
                 { "userId", user.UsuarioId },
                 { "onboardingCompleted", hasAccounts && hasCategories },
                 { "isPremium", isPremium },
                 { "Usuario", new Dictionary<string, object>
                    {
                        { "UsuarioId", user.UsuarioId },
                        { "UsuarioNome", user.UsuarioNome },
                        { "UsuarioEmail", user.UsuarioEmail },
                        { "UsuarioTelefone", user.UsuarioTelefone ?? "" },
                        { "UsuarioPremium", isPremium },
                        { "TwoFactorEnabled", user.TwoFactorEnabled }
                    }
                 }
             });
        }
        else
        {
            _logger.LogWarning("2FA Login failed: Invalid code for user {UserId}.", user.UsuarioId);
            return BadRequest(new { message = "Código 2FA inválido. Verifique se o horário do seu celular está no modo automático." });
        }
    }

    /// <summary>Login/cadastro via provedor externo (Google ou Apple), validando o token retornado pelo provedor.</summary>
    [HttpPost("external-login")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("auth")]
    public async Task<IActionResult> ExternalLogin([FromBody] NorsaRo.API.Models.DTOs.ExternalAuthRequest model)
    {
        // 🔒 SECURITY: Validate Google token if provider is Google
        if (model.Provider.Equals("Google", StringComparison.OrdinalIgnoreCase))
        {
            // Defensive shim: legacy clients put the ID token into ProviderKey or ProviderUserId
            // instead of IdToken. To keep those users from being locked out, we recover the token
            // from the misplaced field, log a warning and let the standard Google validation run.
            if (string.IsNullOrEmpty(model.IdToken))
            {
                string? legacyField = !string.IsNullOrEmpty(model.ProviderKey) && model.ProviderKey!.StartsWith("eyJ")
                    ? "ProviderKey"
                    : !string.IsNullOrEmpty(model.ProviderUserId) && model.ProviderUserId!.StartsWith("eyJ")
                        ? "ProviderUserId"
                        : null;
                string? recovered = legacyField == "ProviderKey"
                    ? model.ProviderKey
                    : legacyField == "ProviderUserId" ? model.ProviderUserId : null;

                if (recovered != null)
                {
                    var appVersion = Request.Headers.TryGetValue("X-App-Version", out var av) ? av.ToString() : "unknown";
                    var ua = Request.Headers.TryGetValue("User-Agent", out var uaHeader) ? uaHeader.ToString() : "unknown";
                    _logger.LogWarning(
                        "[LEGACY_GOOGLE_FALLBACK] ExternalLogin IdToken missing, using {Field} from legacy client. AppVersion={Version}, UserAgent={UserAgent}",
                        legacyField, appVersion, ua);
                    model.IdToken = recovered;
                }
            }

            if (string.IsNullOrEmpty(model.IdToken))
            {
                _logger.LogWarning("External Login refused: Google provider selected but no IdToken provided.");
                return BadRequest(new { message = "Token de autenticação obrigatório para login Google." });
            }

            try
            {
                var settings = new Google.Apis.Auth.GoogleJsonWebSignature.ValidationSettings();

                // Audience pinning: without it, ValidateAsync below verifies the token's signature and
                // Google's own iss/exp checks, but accepts an id_token minted for ANY Google client id.
                // Google:ClientIds (list: web + iOS + Android) is the main source; Google:ClientId
                // (single client) is the fallback.
                var audiences = _configuration.GetSection("Google:ClientIds").Get<List<string>>();
                if (audiences == null || audiences.Count == 0)
                {
                    var single = _configuration["Google:ClientId"];
                    if (!string.IsNullOrWhiteSpace(single))
                    {
                        audiences = new List<string> { single };
                    }
                }

                if (audiences != null && audiences.Count > 0)
                {
                    settings.Audience = audiences;
                }
                else
                {
                    _logger.LogWarning("Google audience validation disabled: neither Google:ClientIds nor Google:ClientId configured. Any Google-signed token will be accepted.");
                }

                var payload = await Google.Apis.Auth.GoogleJsonWebSignature.ValidateAsync(model.IdToken, settings);

                // [GOOGLE AUDIT] Forensic log (warning level so it is always visible).
                // An unexpected `aud` here means the client did not ship the correct OAuth client id.
                var audScopes = payload.Audience?.ToString() ?? "(none)";
                var ua = Request.Headers["User-Agent"].FirstOrDefault() ?? "(none)";
                var appVersion = Request.Headers["X-App-Version"].FirstOrDefault() ?? "(none)";

                _logger.LogWarning(
                    "[GOOGLE AUDIT] aud={Aud} ua={UserAgent} appVersion={AppVersion} email={EmailMasked}",
                    audScopes,
                    ua,
                    appVersion,
                    Helpers.SecurityHelper.MaskEmail(payload.Email ?? ""));

                // Override email payload with the REAL token content
                // This prevents an attacker from sending a valid token but a different email in the JSON body to hijack an account
                if (!string.Equals(payload.Email, model.Email, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("Token Email mismatch detected for user registration");
                    model.Email = payload.Email;
                }
            }
            catch (Google.Apis.Auth.InvalidJwtException ex)
            {
                // [GOOGLE REJECT] Forensic log emitted BEFORE returning 401. The Google SDK does not
                // expose which claim failed, so we decode the JWT payload manually (base64 only, no
                // signature check, the token has already been rejected) to log the offending `aud`.
                string rejectedAud = ExtractAudFromJwtUnsafe(model.IdToken ?? "");
                var rejectUa = Request.Headers["User-Agent"].FirstOrDefault() ?? "(none)";
                var rejectAppVersion = Request.Headers["X-App-Version"].FirstOrDefault() ?? "(none)";
                _logger.LogWarning(
                    "[GOOGLE REJECT] aud={Aud} ua={UserAgent} appVersion={AppVersion} reason={Reason}",
                    rejectedAud, rejectUa, rejectAppVersion, ex.Message);
                return Unauthorized(new { message = "Token Google inválido ou expirado." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error validating Google Token");
                return StatusCode(500, new { message = "Erro na validação do token Google." });
            }
        }

        // 🔒 SECURITY: Validate Apple token if provider is Apple
        // The validator extracts the email from the signed JWT itself, so once validation
        // succeeds the client-supplied email is ignored entirely. We also capture the
        // immutable `sub` claim and persist it as AppleSub for future fallback lookups.
        string? appleSub = null;
        if (model.Provider.Equals("Apple", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(model.IdToken))
            {
                return BadRequest(new { message = "Token de autenticação obrigatório para login Apple." });
            }

            try
            {
                var principal = await _appleTokenValidator.ValidateAsync(model.IdToken);
                var jwtEmail = principal.FindFirst("email")?.Value;
                appleSub = principal.FindFirst("sub")?.Value;

                if (!string.IsNullOrEmpty(jwtEmail))
                {
                    _logger.LogInformation("[APPLE AUTH] Validated JWT for sub {Sub}", appleSub ?? "null");
                    model.Email = jwtEmail;
                }
                else
                {
                    // Apple did not share the email for this sign-in (user previously consented and chose
                    // "Hide My Email", or scope:email was not re-prompted). We still have `sub`, which is
                    // immutable per Team ID — if this device has signed in before, AppleSub lookup in the
                    // DB will resolve the right user below. Falling through.
                    _logger.LogWarning("[APPLE AUTH] Validated JWT has no email claim (sub={Sub}). Will try AppleSub lookup.", appleSub ?? "null");
                }
            }
            catch (Microsoft.IdentityModel.Tokens.SecurityTokenException ex)
            {
                _logger.LogWarning("[APPLE AUTH] Invalid Apple identity token: {Message}", ex.Message);
                return Unauthorized(new { message = "Token Apple inválido ou expirado." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[APPLE AUTH] Error validating Apple identity token.");
                return StatusCode(500, new { message = "Erro na validação do token Apple." });
            }
        }

        // 1. Tentar login direto (Email)
        Models.Usuario? user = null;

        // Apple-first lookup: when we have a validated `sub`, find by it before anything else.
        // This is the only path that survives the "Hide My Email" toggle changing between sign-ins.
        if (!string.IsNullOrEmpty(appleSub))
        {
            user = await _context.Usuarios
                .FirstOrDefaultAsync(u => u.AppleSub == appleSub);
        }

        // Email-first lookup uses the *post-validation* model.Email. For Google, the override
        // already happened above. For Apple, the email from the validated JWT was applied above.
        if (user == null)
        {
             if (string.IsNullOrEmpty(model.Email))
             {
                 // No `sub` match (we just checked above) and no email available. This is the
                 // device whose first sign-in lost the email — re-link impossible. Tell the
                 // user explicitly to revoke the app under Settings > Apple ID, which is the
                 // documented recovery path. Once revoked, the next sign-in carries the email.
                 if (!string.IsNullOrEmpty(appleSub))
                 {
                     return BadRequest(new { message = "Não foi possível obter seu email da Apple. Vá em Ajustes > ID Apple > Senha e Segurança > Apps que usam ID Apple > NorsaRo, toque em \"Parar de usar ID Apple\" e tente entrar de novo." });
                 }
                 return BadRequest(new { message = "Email é obrigatório." });
             }
            user = await _context.Usuarios
                .FirstOrDefaultAsync(u => u.UsuarioEmail.Trim() == model.Email.Trim());
        }

        // If still not found, TRY REGISTRATION (JIT - Just In Time)
        if (user == null)
        {
            _logger.LogInformation("Auto-registering new user from {Provider}", model.Provider);

            // Extract info
            string nome = model.Name;
            string sobrenome = "";
            if (!string.IsNullOrEmpty(nome) && nome.Contains(" "))
            {
                var parts = nome.Split(' ', 2);
                nome = parts[0];
                sobrenome = parts[1];
            }

            // Create user
            user = new Models.Usuario
            {
                UsuarioEmail = model.Email,
                UsuarioNome = nome ?? "Novo Usuário",
                UsuarioSobrenome = sobrenome,
                UsuarioStatus = true,      // Confiança no provedor
                EmailVerificado = true,    // Confiança no provedor
                UsuarioPrimeiroAcesso = true,

                // Defaults
                UsuarioDataNascimento = Helpers.DateTimeHelper.Today.AddYears(-18),
                UsuarioCpf = "00000000000", // Placeholder, User must update in profile
                UsuarioCpfHash = null, // Populated only when the user actually fills it in
                UsuarioGenero = "O",
                UsuarioFoto = Array.Empty<byte>(),
                UsuarioFotoGxi = "",
                UsuarioTelefone = "",
                UsuarioCelular = "",
                UsuarioGamGuid = Guid.NewGuid().ToString(),
                UsuarioDataCriacao = Helpers.DateTimeHelper.Now,
                AppleSub = appleSub,
                // Trust client-provided source first (mobile knows Platform.OS); fall back to provider heuristic
                RegistrationSource = model.RegistrationSource
                    ?? (model.Provider.Equals("Apple", StringComparison.OrdinalIgnoreCase) ? "IOS" : "WEB"),
            };

            _context.Usuarios.Add(user);
            await _context.SaveChangesAsync();

            // Pendências de convite → vínculo de compartilhamento (alinhado ao register e verify-email).
            // Best-effort: nunca derruba o login externo.
            try { await _inviteActivation.BindPendingInvitesAsync(user.UsuarioEmail, user.UsuarioId); }
            catch (Exception ex) { _logger.LogWarning(ex, "BindPendingInvites (external login) falhou (não-fatal)."); }

            // Trial puxado: concede no 1º login social (mesmo gate de sempre).
            await ConcederTrialSeHabilitadoAsync(user, "external-login");

            // Notify Admin
            try {
                await _discordService.SendNewUserNotificationAsync(user.UsuarioNome, user.UsuarioEmail, user.RegistrationSource);
            } catch (Exception ex) {
                _logger.LogError(ex, "Failed to send admin notification for new external user.");
            }
        }

        // Persist AppleSub on existing users who sign in with Apple for the first time
        // (covers the common case: user signed up with email/password, later chose Sign in with Apple).
        if (!string.IsNullOrEmpty(appleSub) && string.IsNullOrEmpty(user.AppleSub))
        {
            user.AppleSub = appleSub;
            await _context.SaveChangesAsync();
            _logger.LogInformation("[APPLE AUTH] Backfilled AppleSub for existing user {UserId}", user.UsuarioId);
        }



        if (!user.UsuarioStatus)
        {
             return Unauthorized(new { message = "Sua conta está desativada." });
        }

        // Log de login externo
        var maxLogId = await _context.UsuarioLogs
            .Where(l => l.UsuarioId == user.UsuarioId)
            .MaxAsync(l => (int?)l.UsuarioLogId) ?? 0;
        _context.UsuarioLogs.Add(new UsuarioLog
        {
            UsuarioId = user.UsuarioId,
            UsuarioLogId = maxLogId + 1,
            UsuarioLogChave = "LOGIN_EXTERNAL",
            UsuarioLogValor = "Login via " + model.Provider,
            UsuarioLogData = Helpers.DateTimeHelper.Today,
            UsuarioLogDataHora = Helpers.DateTimeHelper.Now,
            UsuarioLogValorNum = 1
        });
        await _context.SaveChangesAsync();

        // Determine if user needs onboarding
        var hasAccounts = await _context.Conta.AnyAsync(c => c.UsuarioId == user.UsuarioId && !c.IsDeleted);
        var hasCategories = await _context.Categoria.AnyAsync(c => c.UsuarioId == user.UsuarioId && !c.IsDeleted);
        var needsOnboarding = !hasAccounts || !hasCategories;

        // Update flag if out of sync
        if (user.UsuarioPrimeiroAcesso != needsOnboarding)
        {
            user.UsuarioPrimeiroAcesso = needsOnboarding;
            await _context.SaveChangesAsync();
        }

        // Check premium status
        var isPremium = await _context.BillUsuarios.AnyAsync(b => b.UsuarioId == user.UsuarioId && b.BillUsuarioStatus == true && b.ExpirationDate > DateTime.UtcNow);

        var tokenExt = GenerateToken(user);
        return Ok(new Dictionary<string, object>
        {
            { "token", tokenExt },
            { "userId", user.UsuarioId },
            { "onboardingCompleted", hasAccounts && hasCategories },
            { "isPremium", isPremium },
            { "Usuario", new Dictionary<string, object>
                {
                    { "UsuarioId", user.UsuarioId },
                    { "UsuarioNome", user.UsuarioNome },
                    { "UsuarioEmail", user.UsuarioEmail },
                    { "UsuarioTelefone", user.UsuarioTelefone },
                    { "UsuarioPremium", isPremium },
                    { "TwoFactorEnabled", user.TwoFactorEnabled }
                }
            }
        });
    }

    /// <summary>Altera a senha do usuário autenticado, exigindo a senha atual e o token JWT.</summary>
    [Microsoft.AspNetCore.Authorization.Authorize]
    [HttpPost("change-password")]
    public async Task<IActionResult> ChangePassword([FromBody] NorsaRo.API.Models.DTOs.ChangePasswordRequest model)
    {
        var userIdClaim = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(userIdClaim) || !short.TryParse(userIdClaim, out var userId))
        {
            return Unauthorized();
        }

        var user = await _context.Usuarios.FindAsync(userId);
        if (user == null) return NotFound();

        // Regra original: usuários com senha (BCrypt) devem informar a senha atual.
        // Usuários SSO sem `SenhaHash` (sem uma senha configurada) podem definir a primeira pelo fluxo "Criar senha".
        if (!string.IsNullOrEmpty(user.SenhaHash))
        {
             if (string.IsNullOrEmpty(model.CurrentPassword) || !BCrypt.Net.BCrypt.Verify(model.CurrentPassword, user.SenhaHash))
             {
                 return BadRequest(new { message = "Senha atual incorreta." });
             }
        }

        var pwMsg = ValidatePasswordStrength(model.NewPassword);
        if (pwMsg != null)
            return BadRequest(new { message = pwMsg });

        // Atualizar senha
        user.SenhaHash = BCrypt.Net.BCrypt.HashPassword(model.NewPassword);
        await _context.SaveChangesAsync();

        return Ok(new { message = "Senha alterada com sucesso." });
    }

    /// <summary>
    /// Decodifica o payload do JWT SEM validar assinatura, pra extrair o `aud` (audience) e usar no
    /// log [GOOGLE REJECT]. Usado exclusivamente em rejeições do Google ID Token — NÃO confia no
    /// conteúdo, só lê pra forensics.
    /// Retorna um marcador entre parênteses se o token estiver vazio, não for parseável ou não tiver `aud`.
    /// </summary>
    private static string ExtractAudFromJwtUnsafe(string jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt)) return "(empty)";
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length < 2) return "(malformed)";

            // JWT uses base64url: substitute - -> +, _ -> /, then pad to multiple of 4
            var payloadB64 = parts[1].Replace('-', '+').Replace('_', '/');
            payloadB64 = payloadB64.PadRight(payloadB64.Length + (4 - payloadB64.Length % 4) % 4, '=');

            var bytes = Convert.FromBase64String(payloadB64);
            var json = System.Text.Encoding.UTF8.GetString(bytes);

            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("aud", out var audProp))
            {
                return audProp.ValueKind == System.Text.Json.JsonValueKind.String
                    ? audProp.GetString() ?? "(null)"
                    : audProp.ToString();
            }
            return "(no-aud)";
        }
        catch
        {
            return "(parse-failed)";
        }
    }

    /// <summary>Valida a força da senha: mínimo de 8 caracteres, contendo uma letra e um número.</summary>
    private static string? ValidatePasswordStrength(string? password)
    {
        if (string.IsNullOrEmpty(password))
            return "A senha é obrigatória.";
        if (password.Length < 8)
            return "A senha deve ter pelo menos 8 caracteres.";
        if (!password.Any(char.IsLetter))
            return "A senha deve conter pelo menos uma letra.";
        if (!password.Any(char.IsDigit))
            return "A senha deve conter pelo menos um número.";
        return null;
    }

    /// <summary>Se for conta Admin com allowlist de IP ativa, descarta o login de origem não autorizada.</summary>
    private void GarantirIpAutorizadoParaAdmin(NorsaRo.API.Models.Usuario user)
    {
        if (!string.Equals(user.UsuarioRole?.Trim(), "Admin", StringComparison.OrdinalIgnoreCase))
            return;

        var cfg = _adminAllowlist.CurrentValue;
        if (!cfg.RestringirLoginAdminPorIp)
            return;

        var ips = (cfg.Ips ?? new List<string>()).Where(i => !string.IsNullOrWhiteSpace(i)).ToList();
        if (ips.Count == 0)
            return; // kill switch menor: allowlist ON mas vazia = comportamento antigo

        var ctx = HttpContext;
        if (ctx == null)
            throw new AdminLoginIpNegadoException("(sem contexto HTTP)");

        var r = Services.Security.ClientIpResolver.Resolver(ctx, cfg);
        if (Services.Security.ClientIpResolver.Permitido(r, ips))
            return;

        _logger.LogWarning(
            "[SECURITY] Login de ADMIN negado por IP. Conta={Email} IP=[{Ip}] origem={Origem} confiavel={Confiavel} permitidos=[{Permitidos}]",
            user.UsuarioEmail, r.Ip?.ToString() ?? "(indeterminado)", r.Origem, r.Confiavel, string.Join(", ", ips));
        throw new AdminLoginIpNegadoException(r.Ip?.ToString() ?? "(indeterminado)");
    }

    /// <summary>
    /// The password step passed for a 2FA user: the client sends back the UserId with the code,
    /// and login-2fa accepts it only within the next 10 minutes.
    /// </summary>
    private IActionResult PedirCodigo2FA(Models.Usuario user)
    {
        HttpContext.RequestServices.GetRequiredService<IMemoryCache>().Set(Chave2FA(user.UsuarioId), true, TimeSpan.FromMinutes(10));
        return Ok(new { Requires2FA = true, UserId = user.UsuarioId });
    }

    private static string Chave2FA(short usuarioId) => $"login-2fa:{usuarioId}";

    /// <summary>Gera o JWT do usuário (expiração 30 dias) com os claims de identidade, role e onboarding.</summary>
    private string GenerateToken(Models.Usuario user)
    {
        GarantirIpAutorizadoParaAdmin(user);

        var key = _configuration["Jwt:Key"];
        if (string.IsNullOrEmpty(key) || key.Length < 32)
        {
            _logger.LogCritical("JWT Key is missing or too short! Application cannot generate secure tokens.");
            throw new InvalidOperationException("JWT Key must be configured with at least 32 characters!");
        }

        var securityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
        var credentials = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);

        var claims = new List<Claim>
        {
            new Claim(JwtRegisteredClaimNames.Sub, user.UsuarioEmail),
            new Claim("UsuarioId", user.UsuarioId.ToString()),
            new Claim("UsuarioPrimeiroAcesso", user.UsuarioPrimeiroAcesso?.ToString().ToLower() ?? "false"),
            new Claim(ClaimTypes.Role, user.UsuarioRole ?? "User"), // RBAC: Include User Role
            new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString())
        };

        var tokenDescriptor = new JwtSecurityToken(
            issuer: _configuration["Jwt:Issuer"] ?? "api.example",
            audience: _configuration["Jwt:Audience"] ?? "norsaro-users",
            claims: claims,
            expires: Helpers.DateTimeHelper.Now.AddDays(30),
            signingCredentials: credentials);
            
        return new JwtSecurityTokenHandler().WriteToken(tokenDescriptor);
    }


    /// <summary>Confirma o e-mail de cadastro via token enviado por e-mail e ativa a conta no NorsaRo.</summary>
    [HttpGet("verify-email")]
    public async Task<IActionResult> VerifyEmail(string token)
    {
        _logger.LogWarning("=== VERIFY EMAIL START === TokenLen={TokenLen}", token?.Length ?? 0);

        if (string.IsNullOrEmpty(token))
        {
            _logger.LogWarning("VerifyEmail: Token is null/empty");
            return BadRequest(new { message = "Token inválido" });
        }
        
        var user = await _context.Usuarios.FirstOrDefaultAsync(u => u.EmailVerificationToken == token);
        
        if (user == null)
        {
            _logger.LogWarning("VerifyEmail: No user found with token {TokenPrefix}", token.Substring(0, Math.Min(8, token.Length)));
            return BadRequest(new { message = "Token inválido ou já utilizado" });
        }

        _logger.LogWarning("VerifyEmail: Found user {UserId} ({Email}). EmailVerificado={EmailVerificado}, UsuarioStatus={Status}, TokenExpiry={Expiry}, Now(UTC)={Now}", 
            user.UsuarioId, user.UsuarioEmail, user.EmailVerificado, user.UsuarioStatus, user.EmailVerificationTokenExpiry, DateTime.UtcNow);

        // Check expiry
        if (user.EmailVerificationTokenExpiry < DateTime.UtcNow)
        {
             _logger.LogWarning("VerifyEmail: Token EXPIRED. Expiry={Expiry}, Now={Now}", user.EmailVerificationTokenExpiry, DateTime.UtcNow);
             return BadRequest(new { message = "Token expirado. Por favor, solicite um novo email de verificação." });
        }

        // Mark as verified
        user.EmailVerificado = true;
        user.UsuarioStatus = true;
        user.EmailVerificationToken = null;
        user.EmailVerificationTokenExpiry = null;
        
        try
        {
            var changes = await _context.SaveChangesAsync();
            _logger.LogWarning("VerifyEmail: SaveChangesAsync returned {Changes} changes for user {UserId}. SUCCESS!", changes, user.UsuarioId);
        }
        catch (Exception dbEx)
        {
            _logger.LogError(dbEx, "VerifyEmail: SaveChangesAsync FAILED for user {UserId}", user.UsuarioId);
            return StatusCode(500, new { message = "Erro interno ao ativar conta." });
        }

        // Vincula convites pendentes (criados por quem compartilhou antes deste usuário existir) — best-effort.
        try { await _inviteActivation.BindPendingInvitesAsync(user.UsuarioEmail, user.UsuarioId); }
        catch (Exception ex) { _logger.LogWarning(ex, "BindPendingInvites (verify-email) falhou (não-fatal)."); }

        await ConcederTrialSeHabilitadoAsync(user, "verify-email");

        // Retorna mensagem para frontend fazer redirect manual
        return Ok(new { message = "Email verificado com sucesso! Você já pode fazer login." });
    }

    /// <summary>Solicita a recuperação de senha web: envia o link de redefinição por e-mail (resposta sempre genérica).</summary>
    [HttpPost("forgot-password")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("registration")]
    public async Task<IActionResult> ForgotPassword([FromBody] ForgotPasswordRequest model)
    {
        var user = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioEmail == model.Email);
        // Sempre retorna a mesma resposta, escondendo se o e-mail existe ou não (prevenção de user enumeration)
        if (user == null)
        {
            _logger.LogInformation("[AUTH_EVENT] password_reset.requested email={EmailHash} outcome=user_not_found", Helpers.SecurityHelper.HashEmail(model.Email));
            return Ok(new { success = true, message = "Se este email estiver cadastrado, você receberá um link de recuperação." });
        }

        var token = Guid.NewGuid().ToString();
        user.PasswordResetToken = token;
        user.PasswordResetTokenExpiry = DateTime.UtcNow.AddHours(1);
        await _context.SaveChangesAsync();

        await _emailService.SendPasswordResetAsync(user.UsuarioEmail, user.UsuarioNome, token);
        _logger.LogInformation("[AUTH_EVENT] password_reset.requested user={UserId} channel=web-link", user.UsuarioId);

        return Ok(new { success = true, message = "Se este email estiver cadastrado, você receberá um link de recuperação." });
    }

    /// <summary>Solicita a recuperação de senha pelo app: envia um PIN de 6 dígitos por e-mail (resposta sempre genérica).</summary>
    [HttpPost("forgot-password-mobile")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("registration")]
    public async Task<IActionResult> ForgotPasswordMobile([FromBody] ForgotPasswordRequest model)
    {
        var user = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioEmail == model.Email);
        // Sempre retorna a mesma resposta, escondendo se o e-mail existe ou não (prevenção de user enumeration)
        if (user == null)
        {
            _logger.LogInformation("[AUTH_EVENT] password_reset.requested email={EmailHash} outcome=user_not_found channel=mobile-pin", Helpers.SecurityHelper.HashEmail(model.Email));
            return Ok(new { success = true, message = "Se este email estiver cadastrado, você receberá um código PIN." });
        }

        // Use an actual 6-digit PIN
        var pin = GenerateSecurePin();
        user.PasswordResetToken = pin;
        user.PasswordResetTokenExpiry = DateTime.UtcNow.AddMinutes(15); // PIN valid for 15 minutes
        // The counter also counts the sign-up PIN's tries (validate-pin): a live one keeps it.
        if (user.ValidationPinExpiry == null || user.ValidationPinExpiry < DateTime.UtcNow)
            user.PasswordResetAttempts = 0;
        await _context.SaveChangesAsync();

        await _emailService.SendPasswordResetPinAsync(user.UsuarioEmail, user.UsuarioNome, pin);
        _logger.LogInformation("[AUTH_EVENT] password_reset.requested user={UserId} channel=mobile-pin", user.UsuarioId);

        return Ok(new { success = true, message = "Se este email estiver cadastrado, você receberá um código PIN." });
    }

    /// <summary>Valida o PIN de recuperação de senha enviado por e-mail aos usuários mobile antes de trocar a senha.</summary>
    [HttpPost("validate-reset-pin")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("auth")]
    public async Task<IActionResult> ValidateResetPin([FromBody] ValidateResetPinRequest model)
    {
        var user = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioEmail == model.Email);
        if (user == null)
             return NotFound(new { message = "Usuário não encontrado." });

        if (user.PasswordResetTokenExpiry == null || user.PasswordResetTokenExpiry < DateTime.UtcNow)
            return BadRequest(new { message = "Código PIN expirado. Solicite um novo." });

        if (user.PasswordResetToken != model.Pin)
        {
            user.PasswordResetAttempts++;
            int max = MaxPinResetAttempts;
            if (user.PasswordResetAttempts >= max)
            {
                user.PasswordResetToken = null;
                user.PasswordResetTokenExpiry = null;
                await _context.SaveChangesAsync();
                _logger.LogWarning("[AUTH_EVENT] password_reset.locked user={UserId} attempts={Attempts}", user.UsuarioId, user.PasswordResetAttempts);
                return BadRequest(new { message = "Limite de tentativas atingido. Solicite um novo código." });
            }

            await _context.SaveChangesAsync();
            return BadRequest(new { message = "Código PIN inválido." });
        }

        // If valid, we can just return success. We don't change the password yet.
        return Ok(new { message = "PIN válido." });
    }

    /// <summary>Redefine a senha usando os dados do app: e-mail, PIN de 6 dígitos e nova senha.</summary>
    [HttpPost("reset-password-mobile")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("auth")]
    public async Task<IActionResult> ResetPasswordMobile([FromBody] ResetPasswordMobileRequest model)
    {
        var user = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioEmail == model.Email);
        if (user == null || string.IsNullOrEmpty(user.PasswordResetToken) || user.PasswordResetTokenExpiry == null || user.PasswordResetTokenExpiry < DateTime.UtcNow)
        {
            _logger.LogWarning("[AUTH_EVENT] password_reset.completed outcome=invalid_or_expired channel=mobile-pin email={EmailHash}", Helpers.SecurityHelper.HashEmail(model.Email ?? string.Empty));
            return BadRequest(new { message = "PIN inválido ou expirado. Por favor, solicite a recuperação novamente." });
        }

        if (user.PasswordResetToken != model.Pin)
        {
             user.PasswordResetAttempts++;
             if (user.PasswordResetAttempts >= MaxPinResetAttempts)
             {
                user.PasswordResetToken = null;
                user.PasswordResetTokenExpiry = null;
                await _context.SaveChangesAsync();
                _logger.LogWarning("[AUTH_EVENT] password_reset.locked user={UserId} attempts={Attempts}", user.UsuarioId, user.PasswordResetAttempts);
                return BadRequest(new { message = "Limite de tentativas atingido. Solicite um novo código." });
             }

             await _context.SaveChangesAsync();
             return BadRequest(new { message = "PIN inválido." });
        }

        var pwMsg = ValidatePasswordStrength(model.NewPassword);
        if (pwMsg != null)
            return BadRequest(new { message = pwMsg });

        user.SenhaHash = BCrypt.Net.BCrypt.HashPassword(model.NewPassword);
        user.PasswordResetToken = null;
        user.PasswordResetTokenExpiry = null;
        user.PasswordResetAttempts = 0;
        await _context.SaveChangesAsync();

        _logger.LogInformation("[AUTH_EVENT] password_reset.completed user={UserId} channel=mobile-pin", user.UsuarioId);

        return Ok(new { message = "Senha redefinida com sucesso. Você já pode fazer login." });
    }

    /// <summary>Redefine a senha usando o token do link de recuperação enviado por e-mail (web).</summary>
    [HttpPost("reset-password")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("auth")]
    public async Task<IActionResult> ResetPassword([FromBody] ResetPasswordRequest model)
    {
        // Só o token do link (um Guid): o PIN do app mora no mesmo campo e é conferido, com tentativas contadas, em reset-password-mobile.
        var user = Guid.TryParse(model.Token, out _) ? await _context.Usuarios.FirstOrDefaultAsync(u => u.PasswordResetToken == model.Token) : null;
        if (user == null || string.IsNullOrEmpty(model.Token) || user.PasswordResetTokenExpiry < DateTime.UtcNow)
        {
            _logger.LogWarning("[AUTH_EVENT] password_reset.completed outcome=invalid_or_expired channel=web-link");
            return BadRequest(new { message = "Token inválido ou expirado. Por favor, solicite a recuperação novamente." });
        }

        var pwMsg = ValidatePasswordStrength(model.NewPassword);
        if (pwMsg != null)
            return BadRequest(new { message = pwMsg });

        user.SenhaHash = BCrypt.Net.BCrypt.HashPassword(model.NewPassword);
        user.PasswordResetToken = null;
        user.PasswordResetTokenExpiry = null;
        await _context.SaveChangesAsync();

        _logger.LogInformation("[AUTH_EVENT] password_reset.completed user={UserId} channel=web-link", user.UsuarioId);

        return Ok(new { message = "Senha redefinida com sucesso. Você já pode fazer login." });
    }

    /// <summary>Valida o PIN de 6 dígitos recebido por e-mail no cadastro, ativa a conta e devolve o token de acesso.</summary>
    [HttpPost("validate-pin")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("auth")]
    public async Task<IActionResult> ValidatePin([FromBody] ValidatePinRequest request)
    {
        var user = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioEmail == request.Email);
        if (user == null)
            return NotFound(new { message = "Usuário não encontrado." });

        if (string.IsNullOrEmpty(user.ValidationPin))
            return BadRequest(new { message = "Código PIN inválido." });

        // Tentativas contadas no mesmo contador do PIN de recuperação: no limite o PIN cai e é preciso pedir outro.
        if (user.ValidationPin != request.Pin)
        {
            user.PasswordResetAttempts++;
            if (user.PasswordResetAttempts >= MaxPinResetAttempts)
            {
                user.ValidationPin = null;
                user.ValidationPinExpiry = null;
                await _context.SaveChangesAsync();
                return BadRequest(new { message = "Limite de tentativas atingido. Solicite um novo código." });
            }

            await _context.SaveChangesAsync();
            return BadRequest(new { message = "Código PIN inválido." });
        }

        if (user.ValidationPinExpiry < DateTime.UtcNow)
             return BadRequest(new { message = "Código PIN expirado. Solicite um novo." });

        // Activate User
        user.UsuarioStatus = true; 
        user.EmailVerificado = true; 
        user.ValidationPin = null;
        user.ValidationPinExpiry = null;

        // Log Login - FIRST LOGIN (mobile flow: registro → PIN → ativado)
        var maxLogId = await _context.UsuarioLogs
            .Where(l => l.UsuarioId == user.UsuarioId)
            .MaxAsync(l => (int?)l.UsuarioLogId) ?? 0;
        _context.UsuarioLogs.Add(new UsuarioLog
        {
            UsuarioId = user.UsuarioId,
            UsuarioLogId = maxLogId + 1,
            UsuarioLogChave = "LOGIN",
            UsuarioLogValor = "First Login (PIN Validation)",
            UsuarioLogData = Helpers.DateTimeHelper.Today,
            UsuarioLogDataHora = Helpers.DateTimeHelper.Now,
            UsuarioLogValorNum = 1
        });

        await _context.SaveChangesAsync();

        // Vincula convites pendentes (caminho mobile: register → PIN → aqui) — best-effort.
        try { await _inviteActivation.BindPendingInvitesAsync(user.UsuarioEmail, user.UsuarioId); }
        catch (Exception ex) { _logger.LogWarning(ex, "BindPendingInvites (validate-pin) falhou (não-fatal)."); }

        await ConcederTrialSeHabilitadoAsync(user, "validate-pin");

        // Generate Token to log in
        var token = GenerateToken(user);

        return Ok(new { token, userId = user.UsuarioId });
    }

    /// <summary>Reenvia um novo PIN de 6 dígitos de validação para um e-mail ainda não confirmado.</summary>
    [HttpPost("resend-pin")]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("auth")]
    public async Task<IActionResult> ResendPin([FromBody] ResendPinRequest request)
    {
        var user = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioEmail == request.Email);
        if (user == null)
            return NotFound(new { message = "Usuário não encontrado." });

        var pin = GenerateSecurePin();
        user.ValidationPin = pin;
        user.ValidationPinExpiry = DateTime.UtcNow.AddMinutes(15);
        // Um PIN novo zera as tentativas, salvo com um PIN de recuperação ainda válido (o contador é dele também).
        if (user.PasswordResetTokenExpiry == null || user.PasswordResetTokenExpiry < DateTime.UtcNow)
            user.PasswordResetAttempts = 0;
        await _context.SaveChangesAsync();

        await _emailService.SendPinValidation(user.UsuarioEmail, pin);

        return Ok(new { message = "Novo PIN enviado." });
    }

    /// <summary>Retorna o status de onboarding do usuário autenticado (conta, categoria e flags de ambiente).</summary>
    [HttpGet("onboarding-status")]
    [Microsoft.AspNetCore.Authorization.Authorize]
    public async Task<IActionResult> GetOnboardingStatus()
    {
        var userIdClaim = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(userIdClaim) || !short.TryParse(userIdClaim, out var userId))
        {
            return Unauthorized();
        }

        var user = await _context.Usuarios.FindAsync(userId);
        if (user == null) return NotFound();

        var hasAccounts = await _context.Conta.AnyAsync(c => c.UsuarioId == userId && !c.IsDeleted);
        var hasCategories = await _context.Categoria.AnyAsync(c => c.UsuarioId == userId && !c.IsDeleted);

        return Ok(new 
        { 
            onboardingCompleted = user.OnboardingCompleted ?? false,
            hasAccounts,
            hasCategories,
            needsOnboarding = (!hasAccounts || !hasCategories)
        });
    }

    [HttpPost("complete-onboarding")]
    [Microsoft.AspNetCore.Authorization.Authorize]
    /// <summary>Marca o onboarding do usuário autenticado como concluído.</summary>
    public async Task<IActionResult> MarkOnboardingComplete()
    {
        var userIdClaim = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(userIdClaim) || !short.TryParse(userIdClaim, out var userId))
        {
            return Unauthorized();
        }

        var user = await _context.Usuarios.FindAsync(userId);
        if (user == null) return NotFound();

        user.OnboardingCompleted = true;
        await _context.SaveChangesAsync();

        return Ok();
    }

    /// <summary>Gera um PIN numérico de 6 dígitos usando um gerador criptograficamente seguro.</summary>
    private static string GenerateSecurePin()
    {
        using var rng = System.Security.Cryptography.RandomNumberGenerator.Create();
        var bytes = new byte[4];
        rng.GetBytes(bytes);
        uint number = BitConverter.ToUInt32(bytes, 0) % 900000 + 100000; // Always 6 digits
        return number.ToString();
    }
}
