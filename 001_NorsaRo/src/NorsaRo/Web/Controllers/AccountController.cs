/*
 * Handles every account flow of the web front end by forwarding credentials to a backend API
 * through the named "API" HTTP client and turning the JWT it returns into a cookie sign-in.
 * Password login, two-factor verification, PIN verification after registration, Google and Apple
 * logins and the desktop local profile all end in SignInUser. SignInUser copies role and user id
 * from the token into cookie claims, sets the interface cookies and picks the redirect. The
 * two-factor flow carries user id, email and remember-me between requests in TempData, so the
 * Verify2FA POST only works after the Login POST has stored them. Apple login depends on a
 * short-lived state cookie written by AppleLogin and compared in AppleLoginCallback. API errors
 * are shown by reading an optional "message" property from the JSON body, with a fixed text as
 * fallback.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using Microsoft.Extensions.Http;
using NorsaRo.Web.Models.DTOs;
using Microsoft.AspNetCore.Http;
using DesktopEdition = NorsaRo.API.Services.Desktop.IEditionService;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Keeps no per-request state in fields. Each action creates a fresh API client from the factory,
/// and anything that must survive between requests lives in TempData, Session or cookies.
/// </summary>
public class AccountController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<AccountController> _logger;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// IEditionService under the DesktopEdition alias. Only its IsLocal flag is used, and it
    /// decides whether GET Login tries the automatic local-profile sign-in before showing the form.
    /// </summary>
    private readonly DesktopEdition _edition;

    public AccountController(IHttpClientFactory httpClientFactory, ILogger<AccountController> logger, IConfiguration configuration, DesktopEdition edition)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _configuration = configuration;
        _edition = edition;
    }

    [HttpGet]
    public async Task<IActionResult> Login(string? returnUrl = null)
    {
        // The form renders only when the helper returns null after an API failure or a missing
        // token. In that case the helper has already put an error text in ViewBag for the view to
        // show.
        if (_edition.IsLocal)
        {
            // Desktop: o perfil local nasce logado. A tela de login (e-mail e senha)
            // nem aparece; a sessão abre na hora — página inicial ou trabalho salvo.
            var localResult = await SignInPerfilLocalAsync(Url.IsLocalUrl(returnUrl) ? returnUrl : null);
            if (localResult is not null)
                return localResult;
        }

        // returnUrl is kept only when Url.IsLocalUrl accepts it. An absolute URL to another host
        // becomes null, while a path like /Dashboard passes and is carried back through the form.
        ViewBag.ReturnUrl = Url.IsLocalUrl(returnUrl) ? returnUrl : null;
        return View();
    }

    /// <summary>
    /// Shape of the JSON returned by api/Desktop/profile/signin. Only PrecisaVincular, Token and
    /// Nome are read here. The first-access decision is taken from the token's claims in
    /// SignInUser, not from PrimeiroAcesso.
    /// </summary>
    private sealed class LocalProfileDto
    {
        public short UsuarioId { get; set; }
        public bool PrimeiroAcesso { get; set; }
        public bool PrecisaVincular { get; set; }
        public string Nome { get; set; } = "";
        public string Token { get; set; } = "";
    }

    /// <summary>
    /// Desktop: loga automaticamente no perfil local.
    /// - Já tem trabalho salvo num Google → vai direto para o app.
    /// - Instalação nova / perfil sem Google → Slide 8.3 (vincular um Google).
    /// Retorna null se não conseguir — aí o login normal aparece.
    /// </summary>
    private async Task<IActionResult?> SignInPerfilLocalAsync(string? returnUrl = null)
    {
        try
        {
            // Posts with no body. A non-success status, an unreadable body or any exception ends
            // in null with ViewBag.Error set, which the GET Login action treats as the signal to
            // show the normal form.
            var client = _httpClientFactory.CreateClient("API");
            var response = await client.PostAsync("api/Desktop/profile/signin", null);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogError("[DESKTOP] perfil local devolveu {Status}", response.StatusCode);
                ViewBag.Error = "Não consegui abrir o perfil local.";
                return null;
            }

            var profile = await response.Content.ReadFromJsonAsync<LocalProfileDto>();
            // This check runs before the token check, so a profile flagged for linking goes to
            // VincularLocal even when its Token is empty. A null profile skips the redirect and
            // fails the next check instead.
            if (profile?.PrecisaVincular == true)
            {
                // Slide 8.3 — chance de reaplicar o trabalho anterior via Google.
                return RedirectToAction("Index", "VincularLocal");
            }

            // A profile whose token is empty or whitespace cannot go through SignInUser, because
            // ReadJwtToken would throw on it. Returning null here shows the form instead.
            if (profile is null || string.IsNullOrWhiteSpace(profile.Token))
            {
                ViewBag.Error = "Não consegui abrir o perfil local.";
                return null;
            }

            // SignInUser já leva cada pessoa ao lugar certo (sem cabeçalhos —
            // direto na página inicial ou na jornada do primeiro acesso).
            return await SignInUser(profile.Token, profile.Nome, isPersistent: true, returnUrl: returnUrl);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DESKTOP] falha ao abrir o perfil local");
            ViewBag.Error = "Não consegui abrir o perfil local.";
            return null;
        }
    }

    /// <summary>
    /// Outcomes of the API call: a second-factor request goes to Verify2FA, a token signs in, and a
    /// non-success status shows the API message. A success body with neither a 2FA request nor a
    /// token falls through to the form with no error text.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Login(string email, string password, bool rememberMe = false, string? returnUrl = null)
    {
        ViewBag.ReturnUrl = Url.IsLocalUrl(returnUrl) ? returnUrl : null;
        _logger.LogInformation("Attempting login for user: {Email}", email);
        var client = _httpClientFactory.CreateClient("API");

        try
        {
            var response = await client.PostAsJsonAsync("api/Auth/login", new { email, password });

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<LoginResult>();

                // No cookie is issued yet. The user id, email and remember-me flag go into
                // TempData, which is dropped after it is read unless Keep is called, so both
                // Verify2FA actions re-keep them.
                if (result?.Requires2FA == true)
                {
                    TempData["2FAUserId"] = (int)result.UserId;
                    TempData["2FAEmail"] = email;
                    TempData["RememberMe"] = rememberMe;
                    return RedirectToAction("Verify2FA");
                }

                if (result?.Token != null)
                {
                    return await SignInUser(result.Token, email, rememberMe, returnUrl);
                }
            }
            else
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                ViewBag.Error = "Credenciais inválidas ou conta não verificada.";
                // Non-JSON bodies and a "message" that is not a string both throw (GetString
                // throws on a number, for example). The empty catch then leaves the generic text
                // set just above.
                try {
                    var doc = JsonDocument.Parse(errorContent);
                    if (doc.RootElement.TryGetProperty("message", out var m)) ViewBag.Error = m.GetString();
                } catch { } 
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Login connection error");
            // For connection failures the view shows the exception and inner-exception messages
            // together with the client's base address, or the text "null" when the client has
            // none.
            var url = client.BaseAddress?.ToString() ?? "null";
            ViewBag.Error = $"Erro de conexão: {ex.Message}. URL: {url} (Inner: {ex.InnerException?.Message})";
        }

        return View();
    }

    [HttpPost]
    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    public IActionResult ExternalLogin(string provider, string? returnUrl = null)
    {
        // The callback URL carries returnUrl as a query value. The Challenge hands the browser to
        // the handler registered under the posted provider name, which later returns to
        // ExternalLoginCallback.
        var redirectUrl = Url.Action(nameof(ExternalLoginCallback), "Account", new { returnUrl });
        var properties = new AuthenticationProperties { RedirectUri = redirectUrl };
        return Challenge(properties, provider);
    }

    [HttpGet]
    [AllowAnonymous]
    public async Task<IActionResult> ExternalLoginCallback(string? returnUrl = null, string? remoteError = null)
    {
        // An error reported by the external provider is shown verbatim, after the fixed prefix, on
        // the Login view.
        if (remoteError != null)
        {
            ViewBag.Error = "Erro no provedor externo: " + remoteError;
            return View("Login");
        }

        // CRITICAL: Must authenticate with Cookies to get both emailaddress and nameidentifier claims
        var authenticateResult = await HttpContext.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        
        // The provider's sign-in is read back from the cookie scheme. If nothing is found, the
        // user is redirected to Login with no message.
        if (!authenticateResult.Succeeded || authenticateResult.Principal == null)
        {
            return RedirectToAction("Login");
        }

        var emailClaim = authenticateResult.Principal.FindFirst(ClaimTypes.Email);
        var nameClaim = authenticateResult.Principal.FindFirst(ClaimTypes.Name);
        // The subject identifier may be missing, and the request below then sends an empty
        // ProviderUserId.
        var subClaim = authenticateResult.Principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;

        if (emailClaim == null)
        {
            // The temporary cookie from the provider sign-in is removed before showing the error,
            // so the next attempt starts without it.
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            ViewBag.Error = "Não foi possível obter o email do Google.";
            return View("Login");
        }

        // Capture Google id_token from the current request's auth properties or session (set in SessionStore by OAuth events)
        var idToken = HttpContext.Session.GetString("google_id_token") ?? authenticateResult.Properties?.GetTokenValue("id_token");
        
        // A missing id_token only produces a warning. The request still goes to the API with a
        // null IdToken, and the API decides the outcome.
        if (string.IsNullOrEmpty(idToken))
        {
            _logger.LogWarning("[GOOGLE_LOGIN] IdToken not found in session or properties for {Email}. Session ID exists: {HasSession}", 
                emailClaim.Value, HttpContext.Session.Id != null);
        }

        var externalDto = new ExternalAuthRequest
        {
            Email = emailClaim.Value,
            Name = nameClaim?.Value ?? "",
            Provider = "Google",
            ProviderUserId = subClaim ?? "",
            IdToken = idToken 
        };

        try
        {
            var client = _httpClientFactory.CreateClient("API");
            var response = await client.PostAsJsonAsync("api/Auth/external-login", externalDto);

            // Sign-out runs right after the API answers, whatever the status, so the provider
            // cookie never outlives this request. If the call throws first, the catch below signs
            // out instead.
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<LoginResult>();
                if (result?.Token != null)
                {
                    // External logins are always persistent (a 30-day cookie in SignInUser). No
                    // returnUrl is passed, so the redirect depends only on role and first access.
                    return await SignInUser(result.Token, externalDto.Email, isPersistent: true);
                }
            }
            else
            {
                // Unlike the password login, this path sets the fallback text explicitly both when
                // "message" is absent and when parsing throws.
                string errorContent = await response.Content.ReadAsStringAsync();
                try
                {
                    var doc = System.Text.Json.JsonDocument.Parse(errorContent);
                    if (doc.RootElement.TryGetProperty("message", out var msg))
                    {
                        ViewBag.Error = msg.GetString();
                    }
                    else
                    {
                        ViewBag.Error = "Erro ao autenticar com o sistema.";
                    }
                }
                catch
                {
                    ViewBag.Error = "Erro ao autenticar com o sistema.";
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ExternalLoginCallback: Failed to connect to API");
            ViewBag.Error = $"Erro de conexão com o servidor de autenticação. Tente novamente em instantes.";
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        }

        // Also reached when the API succeeds without a token, in which case no error text is set.
        return View("Login");
    }

    // ═══════════════════════════════════════════════════════════════
    // APPLE SIGN-IN
    // ═══════════════════════════════════════════════════════════════

    [HttpPost]
    [AllowAnonymous]
    [ValidateAntiForgeryToken]
    public IActionResult AppleLogin()
    {
        // Generate state for CSRF protection
        var state = Guid.NewGuid().ToString("N");
        
        // Store state in a temporary cookie for validation on callback
        Response.Cookies.Append("AppleAuthState", state, new CookieOptions
        {
            HttpOnly = true,
            Secure = true,
            SameSite = SameSiteMode.None,
            MaxAge = TimeSpan.FromMinutes(10),
            IsEssential = true
        });

        // When Authentication:Apple:ServiceId is not configured, the literal fallback is sent as
        // client_id unchanged.
        var clientId = _configuration["Authentication:Apple:ServiceId"] ?? "YOUR_APPLE_SERVICE_ID";
        var request = HttpContext.Request;
        var redirectUri = $"{request.Scheme}://{request.Host}/signin-apple";
        
        // Use HTTPS for production
        if (!request.Host.ToString().Contains("localhost"))
        {
            redirectUri = $"https://{request.Host}/signin-apple";
        }

        _logger.LogInformation("[APPLE AUTH] Initiating Apple Sign-In. ClientId: {ClientId}, RedirectUri: {RedirectUri}", 
            clientId, redirectUri);

        // response_mode=form_post makes Apple POST the result to /signin-apple from its own site.
        // The state cookie uses SameSite=None with Secure so the browser still sends it on that
        // cross-site POST. The state is a 32-character hex Guid and needs no escaping.
        var appleAuthUrl = "https://appleid.apple.com/auth/authorize" +
            $"?client_id={Uri.EscapeDataString(clientId)}" +
            $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
            $"&response_type=code%20id_token" +
            $"&response_mode=form_post" +
            $"&scope=name%20email" +
            $"&state={state}";

        return Redirect(appleAuthUrl);
    }

    /// <summary>
    /// Apple's form post cannot carry this app's antiforgery token, so antiforgery validation is
    /// skipped. The state cookie comparison below checks that the callback matches a request
    /// started by AppleLogin.
    /// </summary>
    [HttpPost("/signin-apple")]
    [AllowAnonymous]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> AppleLoginCallback(
        [FromForm(Name = "id_token")] string? idToken,
        [FromForm(Name = "code")] string? code,
        [FromForm(Name = "state")] string? state,
        [FromForm(Name = "user")] string? user,
        [FromForm(Name = "error")] string? error)
    {
        _logger.LogInformation("[APPLE AUTH] Callback received. HasIdToken: {HasToken}, HasCode: {HasCode}, HasUser: {HasUser}, Error: {Error}",
            !string.IsNullOrEmpty(idToken), !string.IsNullOrEmpty(code), !string.IsNullOrEmpty(user), error ?? "none");

        // A provider error, for example a cancelled consent, stops the flow before the state
        // cookie is touched.
        if (!string.IsNullOrEmpty(error))
        {
            _logger.LogWarning("[APPLE AUTH] Error from Apple: {Error}", error);
            ViewBag.Error = "Login com Apple cancelado ou erro no provedor.";
            return View("Login");
        }

        // Validate CSRF state
        var storedState = Request.Cookies["AppleAuthState"];
        // The cookie is deleted before the comparison, so each state value works for at most one
        // callback, even a failed one.
        Response.Cookies.Delete("AppleAuthState");

        // An empty posted state is rejected outright. Otherwise a request with no state and no
        // cookie would pass, since null equals null.
        if (string.IsNullOrEmpty(state) || state != storedState)
        {
            _logger.LogWarning("[APPLE AUTH] State mismatch. Expected: {Expected}, Got: {Got}", 
                storedState ?? "NULL", state ?? "NULL");
            ViewBag.Error = "Erro de segurança na autenticação. Por favor, tente novamente.";
            return View("Login");
        }

        if (string.IsNullOrEmpty(idToken))
        {
            _logger.LogWarning("[APPLE AUTH] No id_token received from Apple.");
            ViewBag.Error = "Não foi possível obter o token de autenticação da Apple.";
            return View("Login");
        }

        // Decode Apple id_token JWT to get email and sub
        string? appleId = null;
        string? appleName = null;
        string? email;

        try
        {
            var handler = new JwtSecurityTokenHandler();
            // ReadJwtToken parses the compact token into claims. Malformed input throws and is
            // handled by the catch below with a fixed message.
            var token = handler.ReadJwtToken(idToken);
            
            // The email claim may be absent, in which case the user form field below is tried as a
            // second source.
            email = token.Claims.FirstOrDefault(c => c.Type == "email")?.Value;
            
            appleId = token.Claims.FirstOrDefault(c => c.Type == "sub")?.Value;
            
            _logger.LogInformation("[APPLE AUTH] JWT decoded. Email: {Email}, Sub: {Sub}", email ?? "null", appleId ?? "null");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[APPLE AUTH] Failed to decode Apple id_token JWT.");
            ViewBag.Error = "Erro ao processar token da Apple.";
            return View("Login");
        }

        // Parse user JSON (only present on FIRST authorization)
        if (!string.IsNullOrEmpty(user))
        {
            try
            {
                // A parse failure, or a "name" that is not an object (TryGetProperty then throws),
                // is only logged. appleName stays null, and email keeps its value from the token.
                var userDoc = JsonDocument.Parse(user);
                if (userDoc.RootElement.TryGetProperty("name", out var nameObj))
                {
                    var firstName = nameObj.TryGetProperty("firstName", out var fn) ? fn.GetString() : "";
                    var lastName = nameObj.TryGetProperty("lastName", out var ln) ? ln.GetString() : "";
                    // A missing part becomes empty and Trim removes the leftover space: firstName
                    // "X" with no lastName gives "X " and then "X".
                    appleName = $"{firstName} {lastName}".Trim();
                    _logger.LogInformation("[APPLE AUTH] User name from Apple: {Name}", appleName);
                }
                
                // Also try email from user JSON if we don't have it from JWT
                if (string.IsNullOrEmpty(email) && userDoc.RootElement.TryGetProperty("email", out var emailObj))
                {
                    email = emailObj.GetString();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[APPLE AUTH] Failed to parse user JSON: {User}", user);
            }
        }

        // Email is required by the API request, so neither source yielding one ends the flow here.
        if (string.IsNullOrEmpty(email))
        {
            _logger.LogWarning("[APPLE AUTH] Could not extract email from Apple response.");
            ViewBag.Error = "Não foi possível obter o email da conta Apple. Verifique as permissões.";
            return View("Login");
        }

        // On later authorizations Apple sends no user field, so appleName is null and Name goes
        // out as an empty string.
        var externalDto = new ExternalAuthRequest
        {
            Email = email,
            Name = appleName ?? "",
            Provider = "Apple",
            ProviderUserId = appleId ?? "",
            IdToken = idToken
        };

        // This call has no surrounding try/catch, so a network exception propagates out of the
        // action instead of showing a message on the Login view.
        var client = _httpClientFactory.CreateClient("API");
        var response = await client.PostAsJsonAsync("api/Auth/external-login", externalDto);

        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<LoginResult>();
            if (result?.Token != null)
            {
                _logger.LogInformation("[APPLE AUTH] Login successful for {Email}", email);
                return await SignInUser(result.Token, email, isPersistent: true);
            }
        }
        else
        {
            var errorContent = await response.Content.ReadAsStringAsync();
            _logger.LogWarning("[APPLE AUTH] API external-login failed: {StatusCode} - {Content}", 
                response.StatusCode, errorContent);
            
            try
            {
                var doc = JsonDocument.Parse(errorContent);
                if (doc.RootElement.TryGetProperty("message", out var msg))
                {
                    ViewBag.Error = msg.GetString();
                }
                else
                {
                    ViewBag.Error = "Erro ao autenticar com Apple.";
                }
            }
            catch
            {
                ViewBag.Error = "Erro ao autenticar com Apple.";
            }
        }

        return View("Login");
    }

    [HttpGet]
    public IActionResult Verify2FA()
    {
        // Reading 2FAUserId marks it for deletion at the end of the request, so Keep retains it.
        // 2FAEmail is not read here and survives without Keep.
        if (TempData["2FAUserId"] == null) return RedirectToAction("Login");
        TempData.Keep("2FAUserId");
        TempData.Keep("RememberMe");
        return View();
    }

    [HttpPost]
    public async Task<IActionResult> Verify2FA(string code)
    {
        // Without the stored user id there is nothing to verify against, which happens after a
        // direct visit or after the TempData has already been consumed.
        if (TempData["2FAUserId"] == null) return RedirectToAction("Login");

        var userId = TempData["2FAUserId"];
        // If the email was lost, the fixed literal is used as the cookie's Name claim.
        var email = TempData["2FAEmail"]?.ToString() ?? "user@app.example";
        // A value that is not a bool counts as false, giving a short 2-hour session.
        var rememberMe = TempData["RememberMe"] as bool? ?? false;
        
        // All three values are kept again so that a wrong code can be retried from the re-rendered
        // view without going back to Login.
        TempData.Keep("2FAUserId");
        TempData.Keep("2FAEmail");
        TempData.Keep("RememberMe");

        var client = _httpClientFactory.CreateClient("API");
        // userId is sent as the object TempData returned, next to the code the user typed.
        var response = await client.PostAsJsonAsync("api/Auth/login-2fa", new { userId, code });

        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<LoginResult>();
            if (result?.Token != null)
            {
                return await SignInUser(result.Token, email, rememberMe);
            }
        }

        // Every failure, whether a non-success status or a success without a token, shows the same
        // text. The API's message is not read here.
        ViewBag.Error = "Código inválido.";
        return View();
    }

    /// <summary>
    /// Parses the API token's claims and builds a cookie identity from them. Name is set to the
    /// email argument, which for the desktop profile is the profile name, and AccessToken carries
    /// the raw token inside the cookie. Afterwards it sets the interface cookies and returns the
    /// redirect for the user's kind of account.
    /// </summary>
    private async Task<IActionResult> SignInUser(string token, string email, bool isPersistent = false, string? returnUrl = null)
    {
        // 1. Read JWT to get Role and UserId
        var handler = new JwtSecurityTokenHandler();
        var jwtToken = handler.ReadJwtToken(token);
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.Name, email),
            new Claim("AccessToken", token)
        };

        // Only the first matching claim is copied, so a token listing two roles yields a cookie
        // with one. The short "role" type and the long ClaimTypes.Role are both accepted.
        var roleClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "role" || c.Type == ClaimTypes.Role);
        if (roleClaim != null)
        {
            // CRITICAL: Always use the full long-form URI expected by [Authorize(Roles="...")]
            claims.Add(new Claim(ClaimTypes.Role, roleClaim.Value));
        }
        // Whichever of "UsuarioId" or "nameid" comes first in the token is stored under the single
        // name "UsuarioId".
        var userIdClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "UsuarioId" || c.Type == "nameid");
        if (userIdClaim != null)
        {
            claims.Add(new Claim("UsuarioId", userIdClaim.Value));
        }

        var primeiroAcessoClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "UsuarioPrimeiroAcesso");
        bool isPrimeiroAcesso = false;
        if (primeiroAcessoClaim != null)
        {
            // bool.TryParse accepts "true" or "True". Any other text, for example "1", leaves
            // isPrimeiroAcesso false.
            bool.TryParse(primeiroAcessoClaim.Value, out isPrimeiroAcesso);
        }

        // 2. Create Identity
        var claimsIdentity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
        // Example: isPersistent true expires 30 days from now, while false gives a non-persistent
        // cookie that expires in 2 hours.
        var authProperties = new AuthenticationProperties
        {
            IsPersistent = isPersistent,
            ExpiresUtc = isPersistent ? DateTime.UtcNow.AddDays(30) : DateTime.UtcNow.AddHours(2)
        };
        
        // Clearing runs before sign-in so session values of an earlier user, such as
        // google_id_token or TermosAceiteOk, do not carry over. The terms step below may set
        // TermosAceiteOk again only because it runs after this line.
        HttpContext.Session.Clear();
        
        await HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(claimsIdentity),
            authProperties);

        // Interface v2: o cookie mz_ui define o modelo da interface (padrão v1).
        var uiCookie = new CookieOptions { Expires = DateTimeOffset.UtcNow.AddYears(1), IsEssential = true, SameSite = SameSiteMode.Lax };
        // An exact, case-sensitive match, so "admin" would not count.
        var isAdmin = roleClaim?.Value == "Admin";

        // Runs only for non-admin, non-first-access users who have no mz_ui cookie yet. An
        // existing cookie, whatever its value, wins over the saved profile preference.
        if (!isAdmin && !isPrimeiroAcesso && Request.Cookies["mz_ui"] is null)
        {
            // Perfil já formado (conta antiga): importa a preferência salva no perfil.
            var pref = await HasUiPrefV2(token);
            // A false result writes nothing, leaving the default interface described above.
            if (pref)
            {
                Response.Cookies.Append("mz_ui", "v2", uiCookie);
                Response.Cookies.Append("mz_ui_intro", "1", uiCookie);
            }
        }

        if (isPrimeiroAcesso)
        {
            if (!isAdmin)
            {
                // Primeiro acesso já nasce no v2 e segue direto para a jornada de boas-vindas.
                Response.Cookies.Append("mz_ui", "v2", uiCookie);
                Response.Cookies.Append("mz_ui_intro", "1", uiCookie);
                // Not awaited, so the redirect does not wait for the preference to be saved. Its
                // own catch absorbs any failure.
                _ = TrySetUiPrefV2(token, true);

                // Jornada de boas-vindas no primeiro acesso; o aceite dos termos é automático.
                Response.Cookies.Append("mz_jornada", "1", uiCookie);
                // Awaited, so the TermosAceiteOk session flag is in place before the redirect is
                // sent.
                await TryAutoAcceptTermsOnFirstAccess(token);
            }
        }

        // 4. Redirect
        if (roleClaim?.Value == "Admin")
        {
            // Admins always land here, ahead of first access and returnUrl.
            return RedirectToAction("Index", "Admin");
        }

        if (isPrimeiroAcesso)
        {
            // Primeiro acesso começa na jornada de boas-vindas.
            return RedirectToAction("Index", "Wizard");
        }

        // Honor returnUrl (e.g. silent Platform Login redirect)
        if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
        {
            // returnUrl is checked again here because callers hand it over directly. Only local
            // paths are followed.
            return Redirect(returnUrl);
        }

        return RedirectToAction("Index", "Dashboard");
    }

    // --- Interface v2: preferência de UI em DriverPreferences ---

    /// <summary>Lê a preferência de interface do perfil (true = v2).</summary>
    private async Task<bool> HasUiPrefV2(string token)
    {
        // Any non-success status or exception returns false. Only a body whose trimmed text equals
        // "true", ignoring case, returns true: " TRUE\n" counts, but a JSON string "\"true\"" with
        // quotes does not.
        try
        {
            var client = _httpClientFactory.CreateClient("API");
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var resp = await client.GetAsync("api/DriverPreferences/ui_pref_v2");
            if (!resp.IsSuccessStatusCode) return false;
            var body = await resp.Content.ReadAsStringAsync();
            return body.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; /* UX best-effort: segue como v1 */ }
    }

    /// <summary>Persiste a preferência de interface no perfil (POST = v2, DELETE = v1).</summary>
    private async Task TrySetUiPrefV2(string token, bool v2)
    {
        try
        {
            // v2 true sends POST and false sends DELETE. The response status is not read, and
            // exceptions are swallowed.
            var client = _httpClientFactory.CreateClient("API");
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            if (v2) await client.PostAsync("api/DriverPreferences/ui_pref_v2", null);
            else await client.DeleteAsync("api/DriverPreferences/ui_pref_v2");
        }
        catch { /* silencioso — a decisão de UI local já aconteceu */ }
    }

    /// <summary>
    /// Aceite automático dos Termos no primeiro acesso.
    /// Chama POST api/Termos/Aceitar como o próprio usuário e seta o flag de sessão
    /// TermosAceiteOk=1. Falha = best-effort: o Gate de Termos continua como fallback.
    /// </summary>
    private async Task TryAutoAcceptTermsOnFirstAccess(string token)
    {
        try
        {
            // Steps run in order: read the terms status, then accept only when a current version
            // exists and nothing has been accepted yet. A failed status read returns early without
            // logging.
            var client = _httpClientFactory.CreateClient("API");
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var statusResp = await client.GetAsync("api/Termos/Status");
            if (!statusResp.IsSuccessStatusCode) return;

            var status = await statusResp.Content.ReadFromJsonAsync<TermosStatusDto>();
            // Any earlier acceptance stops here. With VersaoAtual "2" and VersaoAceita "1" the
            // method returns without accepting the new version.
            if (status is null || string.IsNullOrEmpty(status.VersaoAtual)
                || !string.IsNullOrEmpty(status.VersaoAceita)) return;

            // The platform is always "Web", the location fields are sent as null, and
            // device_fingerprint is the raw User-Agent header.
            var payload = new
            {
                versao = status.VersaoAtual,
                plataforma = "Web",
                latitude = (decimal?)null,
                longitude = (decimal?)null,
                device_fingerprint = Request.Headers.UserAgent.ToString()
            };

            var resp = await client.PostAsJsonAsync("api/Termos/Aceitar", payload);
            if (resp.IsSuccessStatusCode)
            {
                // Set only on success, into the session that SignInUser cleared just before
                // signing in.
                HttpContext.Session.SetString("TermosAceiteOk", "1");
                _logger.LogInformation(
                    "[TermosAuto] Primeiro aceite registrado no primeiro acesso (versao={Versao}).",
                    status.VersaoAtual);
            }
            else
            {
                _logger.LogWarning("[TermosAuto] API recusou aceite automático: {Code}", resp.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[TermosAuto] Falha no aceite automático — gate fica como fallback.");
        }
    }

    /// <summary>
    /// Shape of the api/Termos/Status response. A null or empty VersaoAceita means no version has
    /// been accepted.
    /// </summary>
    private class TermosStatusDto
    {
        public string VersaoAtual { get; set; } = "";
        public string? VersaoAceita { get; set; }
    }

    public async Task<IActionResult> Logout()
    {
        // The cookie is removed first, then the session. With no HTTP method attribute, this
        // action answers both GET and POST.
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        // Clear any lingering session state
        HttpContext.Session.Clear();
        return RedirectToAction("Login", "Account");
    }


    [HttpGet]
    public IActionResult Register(string? email = null)
    {
        // Pre-fills the registration form when an email is passed in the query string.
        ViewBag.Email = email;
        return View();
    }

    [HttpPost]
    public async Task<IActionResult> Register(string nome, string sobrenome, string email, string password, string? isMobileViewport = null, string? referralSource = null)
    {
        _logger.LogWarning("=== REGISTER DEBUG START ===");
        _logger.LogWarning("Raw Form Data:");
        // Every form field is logged. Values whose key contains "password" or "token", ignoring
        // case, are masked as ***.
        foreach (var key in Request.Form.Keys)
        {
            var value = key.Contains("password", StringComparison.OrdinalIgnoreCase) || key.Contains("token", StringComparison.OrdinalIgnoreCase)
                ? "***"
                : Request.Form[key].ToString();
            _logger.LogWarning("  {Key} = '{Value}'", key, value);
        }
        _logger.LogWarning("Parameters: nome={Nome}, email={Email}, isMobileViewport='{IsMobileViewport}'", 
            nome, email, isMobileViewport);
        _logger.LogWarning("=== REGISTER DEBUG END ===");

        // Detect if it's a mobile request (viewport OR User-Agent)
        bool viewportMobile = false;
        if (!string.IsNullOrEmpty(isMobileViewport))
        {
            // A value that does not parse, such as "yes", leaves viewportMobile false.
            bool.TryParse(isMobileViewport, out viewportMobile);
        }
        
        var userAgent = Request.Headers["User-Agent"].ToString().ToLower();
        // The header is lowercased first, so a User-Agent containing "iPhone" matches "iphone".
        // Either signal alone marks the request mobile, for example viewport "false" together with
        // an iPhone agent.
        bool userAgentMobile = userAgent.Contains("mobile") || 
                              userAgent.Contains("android") || 
                              userAgent.Contains("iphone") || 
                              userAgent.Contains("ipad") || 
                              userAgent.Contains("webos");
        
        // Combine both: if either one says it's mobile, trust it
        bool isMobile = viewportMobile || userAgentMobile;
        
        _logger.LogInformation("Registration attempt - Email: {Email}, ViewportParam: '{ViewportParam}', ViewportDetected: {ViewportDetected}, UserAgentMobile: {UserAgentMobile}, FinalIsMobile: {IsMobile}", 
            email, isMobileViewport, viewportMobile, userAgentMobile, isMobile);

        var client = _httpClientFactory.CreateClient("API");
        // Fields the form does not collect get the fixed values shown. The birth date is computed
        // as today minus 20 years in yyyy-MM-dd, and temporaryToken is a new Guid on each call. A
        // blank referralSource is sent as null.
        var payload = new
        {
            UsuarioNome = nome,
            UsuarioSobrenome = sobrenome ?? "",
            UsuarioEmail = email,
            UsuarioSenha = password,
            UsuarioCpf = "00000000000",
            UsuarioDataNascimento = DateTime.Now.AddYears(-20).ToString("yyyy-MM-dd"),
            UsuarioGenero = "M",
            UsuarioCelular = "",
            pais = "",
            temporaryToken = Guid.NewGuid().ToString(),
            RegistrationSource = isMobile ? "MOBILE" : "WEB",
            ReferralSource = string.IsNullOrWhiteSpace(referralSource) ? null : referralSource
        };

        var response = await client.PostAsJsonAsync("api/Auth/register", payload);
        if (response.IsSuccessStatusCode)
        {
            // Check response type
            var result = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>();
            
            // Only the presence of the "success" key is checked, so {"success": false} also goes
            // to VerifyPin. A body without the key leads to EmailSent.
            if (result != null && result.ContainsKey("success"))
            {
                 // The API's register e-mails a 6-digit PIN and answers { success: true }
                _logger.LogInformation("Registration successful for {Email}. Redirecting to PIN verification.", email);
                return RedirectToAction("VerifyPin", new { email = email });
            }
            
            // New behavior - Email verification link
            _logger.LogInformation("Registration successful for {Email}. Email verification link sent.", email);
            return RedirectToAction("EmailSent", new { email = email });
        }
        else
        {
            // Capture API error message
            var errorContent = await response.Content.ReadAsStringAsync();
            // Same error handling as the login: generic text first, then the API's "message" if
            // the body is JSON and has one.
            ViewBag.Error = "Erro ao realizar cadastro.";
            
            try 
            {
                var doc = JsonDocument.Parse(errorContent);
                if (doc.RootElement.TryGetProperty("message", out var m)) 
                {
                    ViewBag.Error = m.GetString();
                }
            }
            catch
            {
                // ignore parsing error
            }
        }

        return View();
    }
    
    // Screen shown after registration - guides user to check email
    public IActionResult EmailSent(string email)
    {
        // Only displays the address passed in the query string.
        ViewBag.Email = email;
        return View();
    }

    [HttpGet]
    public IActionResult VerifyPin(string email)
    {
        ViewBag.Email = email;
        return View();
    }

    [HttpPost]
    public async Task<IActionResult> VerifyPin(string email, string pin)
    {
        _logger.LogWarning("=== VERIFY PIN DEBUG ===");
        _logger.LogWarning("Email: {Email}, PIN Length: {Length}", email, pin?.Length ?? 0);
        
        // Only the length is checked here: "12a456" passes on to the API, while "12345" stays on
        // the form.
        if (string.IsNullOrEmpty(pin) || pin.Length != 6)
        {
            ViewBag.Error = "PIN inválido. Deve conter 6 dígitos.";
            ViewBag.Email = email;
            return View();
        }

        var client = _httpClientFactory.CreateClient("API");
        var request = new { email = email, pin = pin };
        
        _logger.LogWarning("Sending to API: validate-pin for {Email}", email);
        
        var response = await client.PostAsJsonAsync("api/Auth/validate-pin", request);
        
        _logger.LogWarning("API Response: {StatusCode}", response.StatusCode);

        var responseContent = await response.Content.ReadAsStringAsync();
        // The body is logged only when the status is a failure.
        _logger.LogWarning("API Response Body: {Body}", response.IsSuccessStatusCode ? "[omitido]" : responseContent);

        if (response.IsSuccessStatusCode)
        {
            var options = new System.Text.Json.JsonSerializerOptions 
            { 
                PropertyNameCaseInsensitive = true 
            };
            // ReadAsStringAsync above already buffered the content, so this stream reads the same
            // bytes again. The case-insensitive options let a "token" property fill Token.
            var stream = await response.Content.ReadAsStreamAsync();
            var result = await System.Text.Json.JsonSerializer.DeserializeAsync<LoginResult>(stream, options);
            
            if (result?.Token != null)
            {
                _logger.LogInformation("PIN validated successfully. Auto-login with token.");
                // A successful PIN signs the user in with a persistent cookie, with no trip
                // through Login.
                return await SignInUser(result.Token, email, true);
            }
            else
            {
                // Success but maybe no token? Just redirect to login
                _logger.LogWarning("PIN validated but no token received. Redirecting to login.");
                // The message is kept in TempData so it survives the redirect to Login.
                TempData["SuccessMessage"] = "Conta verificada com sucesso! Faça login agora.";
                return RedirectToAction("Login");
            }
        }
        else
        {
             ViewBag.Error = "PIN inválido ou expirado.";
             // Extract detailed error message from API if available
             try {
                 var doc = JsonDocument.Parse(responseContent);
                 if (doc.RootElement.TryGetProperty("message", out var m))
                 {
                     ViewBag.Error = m.GetString();
                 }
             } catch {}
        }
        
        ViewBag.Email = email;
        return View();
    }

    [HttpPost]
    public async Task<IActionResult> ResendVerificationPin(string email)
    {
        // Returns JSON instead of a view, with a fixed message for each outcome. The API's error
        // body is not read.
        var client = _httpClientFactory.CreateClient("API");
        var response = await client.PostAsJsonAsync("api/Auth/resend-pin", new { email = email });
        
        if (response.IsSuccessStatusCode)
        {
            return Json(new { success = true, message = "Novo código enviado!" });
        }
        
        return Json(new { success = false, message = "Erro ao reenviar código." });
    }

    // Email verification endpoint - called when user clicks link in email
    public async Task<IActionResult> VerifyEmail(string token)
    {
        // A missing token never reaches the API.
        if (string.IsNullOrEmpty(token))
        {
            ViewBag.Success = false;
            ViewBag.Message = "Token inválido.";
            return View();
        }

        var client = _httpClientFactory.CreateClient("API");
        // The token is escaped because it travels as a query value.
        var apiUrl = $"api/Auth/verify-email?token={Uri.EscapeDataString(token)}";
        
        // Only the first characters of the token are logged: Math.Min keeps a 5-character token
        // whole and cuts longer ones to 8.
        _logger.LogInformation("VerifyEmail: Calling API at {BaseUrl} with token {TokenPrefix}...", 
            client.BaseAddress, token?.Substring(0, Math.Min(8, token?.Length ?? 0)));
        
        try
        {
            var response = await client.GetAsync(apiUrl);
            var content = await response.Content.ReadAsStringAsync();
            
            _logger.LogInformation("VerifyEmail: API returned {StatusCode}. Body: {Body}", response.StatusCode, content);
            
            if (response.IsSuccessStatusCode)
            {
                ViewBag.Success = true;
                ViewBag.Message = "Email verificado com sucesso! Sua conta foi ativada.";
            }
            else
            {
                ViewBag.Success = false;
                ViewBag.Message = "Erro ao verificar email.";
                
                try
                {
                    // The API's "message" replaces the generic failure text when the body is JSON
                    // and contains one.
                    var doc = JsonDocument.Parse(content);
                    if (doc.RootElement.TryGetProperty("message", out var m))
                    {
                        ViewBag.Message = m.GetString();
                    }
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "VerifyEmail: Failed to call API");
            ViewBag.Success = false;
            ViewBag.Message = "Erro de conexão ao verificar email. Tente novamente.";
        }
        
        return View();
    }

    [HttpGet]
    public IActionResult ForgotPassword()
    {
        return View();
    }

    [HttpPost]
    public async Task<IActionResult> ForgotPassword(string email)
    {
        var client = _httpClientFactory.CreateClient("API");
        // The response status is not read, so the page text is identical whether or not the
        // address exists. An exception from the call itself is not caught here.
        var response = await client.PostAsJsonAsync("api/Auth/forgot-password", new { email = email });
        
        // Always say "If account exists..." for security
        ViewBag.Message = "Se o email estiver cadastrado, você receberá um link de recuperação.";
        return View();
    }

    [HttpGet]
    public IActionResult ResetPassword(string token)
    {
        // Without a token the form cannot be submitted, so the user goes back to Login.
        if (string.IsNullOrEmpty(token))
            return RedirectToAction("Login");
            
        ViewBag.Token = token;
        return View();
    }

    [HttpPost]
    public async Task<IActionResult> ResetPassword(string token, string password)
    {
        // The API receives the new password as newPassword together with the token from the link.
        var client = _httpClientFactory.CreateClient("API");
        var response = await client.PostAsJsonAsync("api/Auth/reset-password", new { token = token, newPassword = password });
        
        if (response.IsSuccessStatusCode)
        {
            TempData["SuccessMessage"] = "Senha redefinida com sucesso. Faça login agora.";
            return RedirectToAction("Login");
        }
        
        var content = await response.Content.ReadAsStringAsync();
        ViewBag.Error = "Erro ao redefinir senha. O link pode estar expirado.";
        // The token goes back into ViewBag so the re-rendered form can be submitted again with the
        // same link token.
        ViewBag.Token = token;
        return View();
    }
}
