/*
 * An MVC controller behind the profile page that forwards each action to a backend API instead of
 * touching data itself. Each action builds a fresh client with CreateClient, which attaches the
 * signed-in user's bearer token from the claims. Form actions report their outcome through
 * TempData and redirect back to Index, which shows it on the next render. The two-factor endpoints
 * instead return JSON to page scripts. Nothing is shared between requests beyond the injected
 * client factory and logger.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Every action requires an authenticated principal, because both the user id and the API token are
/// read from its claims.
/// </summary>
[Authorize]
public class ProfileController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ProfileController> _logger;

    public ProfileController(IHttpClientFactory httpClientFactory, ILogger<ProfileController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Builds the edit model from the user record, enriches it from account-status, and then loads
    /// plan details into ViewBag for the same view.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Index()
    {
        var userId = GetUsuarioId();
        // GetUsuarioId yields 0 when the claim is missing or unparseable, so 0 is treated as
        // having no usable identity.
        if (userId == 0) return RedirectToAction("Login", "Account");

        var client = CreateClient();
        var response = await client.GetAsync($"api/Usuarios/{userId}");
        
        if (response.IsSuccessStatusCode)
        {
            var usuario = await response.Content.ReadFromJsonAsync<UsuarioDTO>();
            // Mapear UsuarioDTO para UpdateProfileDTO (Simples)
            if (usuario != null) 
            {
                // HasLocalPassword stays true unless the account-status call below succeeds and
                // returns a body saying otherwise.
                var model = new UpdateProfileDTO 
                {
                    UsuarioId = usuario.UsuarioId,
                    Nome = usuario.UsuarioNome,
                    Sobrenome = usuario.UsuarioSobrenome ?? "",
                    Email = usuario.UsuarioEmail,
                    TwoFactorEnabled = usuario.TwoFactorEnabled,
                    HasLocalPassword = true // Default optimistic
                };
                // A thrown exception here is only logged as a warning, so the page still renders
                // with the defaults above.
                try {
                    var statusResp = await client.GetAsync($"api/Usuarios/me/account-status");
                    if (statusResp.IsSuccessStatusCode) {
                         var statusDto = await statusResp.Content.ReadFromJsonAsync<AccountStatusDTO>();
                         if (statusDto != null) {
                             model.HasLocalPassword = statusDto.HasPassword;
                             // A null subscription list becomes an empty one, so the view always
                             // gets a collection.
                             model.ActiveSubscriptions = statusDto.ActiveSubscriptions ?? new();
                         }
                    }
                } catch(Exception ex) {
                    _logger.LogWarning(ex, "Failed to fetch account-status for user {UserId}", userId);
                }

                // Plan data is loaded on both the success path and the fallback path, because the
                // view reads these ViewBag entries either way.
                await CarregarPlanoAsync(client);
                return View(model);
            }
        }

        // This is reached when the user GET fails or returns a null body; the view then gets an
        // empty model.
        await CarregarPlanoAsync(client);
        return View(new UpdateProfileDTO()); 
    }

    /// <summary>
    /// Copies the premium status into ViewBag. When the helper returns null, the flags become
    /// false, TrialDaysRemaining becomes 0 and the remaining entries become null.
    /// </summary>
    private async Task CarregarPlanoAsync(HttpClient client)
    {
        var premium = await Helpers.PremiumHelper.GetPremiumStatusAsync(client);
        ViewBag.IsPaid = premium?.IsPremium ?? false;
        ViewBag.PlanName = premium?.PlanName;
        ViewBag.ExpirationDate = premium?.ExpirationDate;
        ViewBag.AutoRenew = premium?.AutoRenew ?? false;
        ViewBag.Provider = premium?.Provider;
        ViewBag.IsTrial = premium?.IsTrial ?? false;
        ViewBag.TrialDaysRemaining = premium?.TrialDaysRemaining ?? 0;
        ViewBag.TrialEndsAt = premium?.TrialEndsAt;
        ViewBag.TrialExpirado = premium?.TrialExpirado ?? false;
    }

    /// <summary>
    /// Reads the current record, changes only name, surname and email, and PUTs the whole object
    /// back.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Update(UpdateProfileDTO model)
    {
        // Obtém o ID do usuário logado a partir do Claim
        var userId = GetUsuarioId();
        if (userId == 0) return RedirectToAction("Login", "Account");

        var client = CreateClient();
        
        // 1. GET Current Full User Data (para não apagar foto, roles, etc)
        // A API exige o objeto completo no PUT, então precisamos buscar o atual primeiro
        var getResponse = await client.GetAsync($"api/Usuarios/{userId}");
        
        if (!getResponse.IsSuccessStatusCode)
        {
            TempData["Error"] = "Erro ao recuperar dados do usuário para atualização.";
            return RedirectToAction("Index");
        }

        // Apenas leitura para garantir que temos o registro
        var currentUserDto = await getResponse.Content.ReadFromJsonAsync<UsuarioDTO>();
        if (currentUserDto == null) 
        {
             TempData["Error"] = "Usuário não encontrado.";
             return RedirectToAction("Index");
        }

        // 2. Busca os dados completos para preservar os campos não editados
        var fullUserResponse = await client.GetAsync($"api/Usuarios/{userId}");
        // Deserializing into FullUsuarioViewModel carries every property listed there unchanged
        // into the PUT body.
        var fullUser = await fullUserResponse.Content.ReadFromJsonAsync<FullUsuarioViewModel>();

        // When this read yields null, no PUT is sent and no TempData message is set; the user is
        // simply redirected to Index.
        if (fullUser != null)
        {
            // 3. Aplicar alterações do formulário e enviar o objeto completo
            fullUser.UsuarioNome = model.Nome;
            fullUser.UsuarioSobrenome = model.Sobrenome;
            fullUser.UsuarioEmail = model.Email;
            
            var putResponse = await client.PutAsJsonAsync($"api/Usuarios/{userId}", fullUser);
            if (putResponse.IsSuccessStatusCode) TempData["Success"] = "Perfil atualizado com sucesso!";
            else TempData["Error"] = "Erro na API ao salvar.";
        }
        
        return RedirectToAction("Index");
    }

    // DTO local para garantir match perfeito com UsuarioViewModel da API
    public class FullUsuarioViewModel
    {
        /// <summary>
        /// A short, matching the type GetUsuarioId returns.
        /// </summary>
        public short UsuarioId { get; set; }
        public string UsuarioGamGuid { get; set; }
        public string UsuarioCpf { get; set; }
        public string UsuarioNome { get; set; }
        public string UsuarioSobrenome { get; set; }
        public DateTime UsuarioDataNascimento { get; set; }
        public byte[] UsuarioFoto { get; set; }
        public string UsuarioFotoGxi { get; set; }
        public DateTime? UsuarioDataCriacao { get; set; }
        public string UsuarioGenero { get; set; }
        public string UsuarioEmail { get; set; }
        public string UsuarioTelefone { get; set; }
        public string UsuarioCelular { get; set; }
        public bool UsuarioStatus { get; set; }
        public bool? UsuarioPrimeiroAcesso { get; set; }
        public string UsuarioRole {get;set;}
        public string UsuarioCpfconjuge {get;set;}
        public string UsuarioNomeConjuge {get;set;}
        public bool TwoFactorEnabled { get; set; }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ChangePassword(UpdateProfileDTO model)
    {
        // Comparison comes first. Two nulls are equal and pass this check, and are then caught by
        // the empty test below with the "vazia" message.
        if (model.NewPassword != model.ConfirmPassword)
        {
            TempData["Error"] = "A nova senha e a confirmação não conferem.";
            return RedirectToAction("Index");
        }

        if (string.IsNullOrEmpty(model.NewPassword))
        {
            TempData["Error"] = "A nova senha não pode ser vazia.";
            return RedirectToAction("Index");
        }

        var client = CreateClient();
        // A null current password is sent as an empty string rather than omitted.
        var payload = new { CurrentPassword = model.CurrentPassword ?? "", NewPassword = model.NewPassword };
        
        var response = await client.PostAsJsonAsync("api/Auth/change-password", payload);

        if (response.IsSuccessStatusCode)
        {
            TempData["Success"] = "Senha alterada com sucesso!";
        }
        else
        {
            // Read generic error message if possible
            var content = await response.Content.ReadAsStringAsync();
             // If the body is a JSON object with a "message" string, that text replaces the raw
             // body. A parse failure or a non-string value throws, is swallowed, and leaves the
             // raw body in use. A JSON null message makes content null, so the error shows only
             // the prefix.
             try {
                 var errorObj = System.Text.Json.JsonDocument.Parse(content);
                 if(errorObj.RootElement.TryGetProperty("message", out var msg)) 
                    content = msg.GetString();
             } catch {}
             
            TempData["Error"] = "Erro ao alterar senha: " + content;
        }

        return RedirectToAction("Index");
    }

    /// <summary>
    /// Returns the secret and a base64 QR image as JSON for page script. Any API failure becomes a
    /// bare 400.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetTwoFactorSetup()
    {
        var client = CreateClient();
        var response = await client.GetAsync("api/TwoFactor/setup");
        if (response.IsSuccessStatusCode)
        {
            var data = await response.Content.ReadFromJsonAsync<TwoFactorSetupDTO>();
            return Json(data);
        }
        return BadRequest();
    }

    public class TwoFactorSetupDTO {
        public string Secret { get; set; }
        public string QRCodeBase64 { get; set; }
    }

    public class TwoFactorVerifyRequestWeb {
        public string Secret { get; set; }
        public string Code { get; set; }
    }

    /// <summary>
    /// Forwards the secret and code to the API's setup verification and always answers with a JSON
    /// object carrying a success flag.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> VerifyTwoFactor([FromBody] TwoFactorVerifyRequestWeb model)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/TwoFactor/verify-setup", model);
        if (response.IsSuccessStatusCode)
        {
            return Json(new { success = true });
        }
        // This default message is kept when the error body has no readable "message".
        string errorMsg = "Código inválido.";
        try {
             // With System.Text.Json, a dynamic target materializes as a JsonElement, so
             // GetProperty and GetString bind at runtime. A missing property throws
             // KeyNotFoundException, which the inner catch absorbs.
             var errorObj = await response.Content.ReadFromJsonAsync<dynamic>();
             if (errorObj != null)
             {
                 try {
                     errorMsg = errorObj.GetProperty("message").GetString();
                 } catch { }
             }
        } catch {
             // The outer catch handles bodies that are not JSON. It logs the raw text and keeps
             // the default message.
             var errorContent = await response.Content.ReadAsStringAsync();
             _logger.LogWarning("[2FA] Non-JSON error from API: " + errorContent);
        }

        return Json(new { success = false, message = errorMsg });
    }

    /// <summary>
    /// Only Code reaches the API, and Secret is ignored. With a JSON body, the antiforgery token
    /// has to arrive in a request header rather than a form field.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DisableTwoFactor([FromBody] TwoFactorVerifyRequestWeb model)
    {
        try 
        {
            var client = CreateClient();
            var response = await client.PostAsJsonAsync("api/TwoFactor/disable", new { model.Code });
            
            if (response.IsSuccessStatusCode)
            {
                return Json(new { success = true });
            }
            
            var content = await response.Content.ReadAsStringAsync();
            // The failure message exposes both the HTTP status and the raw API body to the caller.
            return Json(new { success = false, message = $"Erro API: {response.StatusCode} - {content}" });
        }
        catch (Exception ex)
        {
            // Transport or serialization exceptions are logged in full, while the client gets a
            // generic message.
            _logger.LogError(ex, "Error disabling 2FA");
            return Json(new { success = false, message = "Erro interno no servidor." });
        }
    }

    /// <summary>
    /// Reads the "UsuarioId" claim. A missing claim, non-numeric text, or a value outside the short
    /// range (for example "40000") all give 0.
    /// </summary>
    private short GetUsuarioId()
    {
        var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        return short.TryParse(claim?.Value, out var id) ? id : (short)0;
    }

    /// <summary>
    /// Uses the named "API" client, whose base address makes the relative paths above resolve. The
    /// Authorization header is set only when an AccessToken claim exists; otherwise requests go out
    /// unauthenticated.
    /// </summary>
    private HttpClient CreateClient()
    {
        var client = _httpClientFactory.CreateClient("API");
        var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (token != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return client;
    }

    // ── Excluir Conta ────────────────────────────────────────────────────────

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeactivateAccount(string password, string reason, string description)
    {
        // Sends the password, reason and description to the API's deactivate endpoint. On success
        // it logs the user out; otherwise it returns to the profile page with an error.
        var userId = GetUsuarioId();
        if (userId == 0) return RedirectToAction("Login", "Account");

        var client = CreateClient();
        var payload = new { Reason = reason, Description = description, Password = password };

        var response = await client.PostAsJsonAsync("api/Usuarios/deactivate", payload);

        if (response.IsSuccessStatusCode)
        {
            // Persiste via TempData para exibir o alerta na próxima tela
            try {
                // Parsing sits inside try, so a malformed success body cannot stop the logout
                // redirect.
                var result = await response.Content.ReadFromJsonAsync<DeactivateResultDTO>();
                var pendingStores = result?.PendingStoreCancellations;
                if (pendingStores != null && pendingStores.Count > 0)
                {
                    // Provider names are comma-joined for the next screen; two pending entries
                    // with providers A and B become "A,B".
                    TempData["DeactivatePendingStores"] = string.Join(",", pendingStores.Select(p => p.Provider));
                }
            } catch { }

            // Success ends the session through the account controller rather than returning to the
            // profile page.
            return RedirectToAction("Logout", "Account");
        }
        
        // Se a API retornar 401 (senha errada para quem tem senha), exibir na view
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // Only a 401 gets the wrong-password message; every other failure falls through to the
            // raw-body error below.
            TempData["Error"] = "Senha incorreta. A conta não foi excluída.";
            return RedirectToAction("Index");
        }

        var error = await response.Content.ReadAsStringAsync();
        // The API's response text is appended verbatim to the error shown to the user.
        TempData["Error"] = "Falha ao excluir conta: " + error;
        return RedirectToAction("Index");
    }

    /// <summary>
    /// Only PendingStoreCancellations is read from this result, and from each entry only Provider
    /// is read.
    /// </summary>
    private class DeactivateResultDTO
    {
        public string? Message { get; set; }
        public List<PendingStoreCancellationDTO>? PendingStoreCancellations { get; set; }
    }

    private class PendingStoreCancellationDTO
    {
        public string Provider { get; set; } = string.Empty;
        public string BillName { get; set; } = string.Empty;
        public DateTime? ExpirationDate { get; set; }
    }
}
