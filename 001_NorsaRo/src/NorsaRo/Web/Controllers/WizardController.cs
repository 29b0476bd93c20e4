/*
 * Runs a first-access setup wizard for a signed-in user by calling a backend API on the user's
 * behalf. Every action gets its HTTP client from GetClient, which attaches the user's AccessToken
 * claim as a bearer token. Index reads the profile, premium status, active accounts, categories,
 * banks and base categories to pre-fill the wizard view, and skips any part whose response is not
 * a success. Finish saves the profile first, then creates an account for each selected bank the
 * user lacks and a category for each selected base category not yet present. AiMode relays an AI
 * configuration body to the API and returns the API's status and body, while ExtrairMensagem turns
 * API error bodies into readable text.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using NorsaRo.Web.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using System.Security.Claims;
using System.Text.Json;

namespace NorsaRo.Web.Controllers
{
    /// <summary>
    /// Every action reads the UsuarioId or AccessToken claims, so an authenticated user is
    /// required.
    /// </summary>
    [Authorize]
    public class WizardController : Controller
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<WizardController> _logger;

        public WizardController(IHttpClientFactory httpClientFactory, ILogger<WizardController> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        /// <summary>
        /// Builds a client from the named "API" registration; the bearer header is set only when an
        /// AccessToken claim exists, otherwise requests go out without an Authorization header.
        /// </summary>
        private HttpClient GetClient()
        {
            var client = _httpClientFactory.CreateClient("API");
            var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (tokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenClaim.Value);
            }
            return client;
        }

        // GET: Wizard
        public async Task<IActionResult> Index()
        {
            var client = GetClient();
            var idClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;

            // With no UsuarioId claim the user is sent to login before any API call is made.
            if (string.IsNullOrEmpty(idClaim)) return RedirectToAction("Login", "Account");
            // The claim must hold a whole number in the short range (-32768 to 32767), or
            // short.Parse throws.
            var usuarioId = short.Parse(idClaim);

            var viewModel = new WizardViewModel { UsuarioId = usuarioId };
            ViewBag.HideMenu = true; // Hide sidebar for wizard

            try
            {
                // Any failure of this optional check, including a network error, only hides the
                // import option.
                // api/Desktop só existe na edição local; a nuvem não o monta.
                var importStatus = PremiumHelper.IsLocalEdition ? await client.GetFromJsonAsync<ImportDisponivelDTO>("api/Desktop/import/disponivel") : null;
                // A null result, from the cloud edition or an empty body, hides the import option.
                ViewBag.ImportarDisponivel = importStatus?.Disponivel ?? false;
            }
            catch
            {
                // Se o endpoint falhar, mantém oculto — o wizard nao deve quebrar por causa disso
                ViewBag.ImportarDisponivel = false;
            }

            // Profile fields are copied only for a success response with a non-null body;
            // otherwise the view model keeps its defaults.
            var userResponse = await client.GetAsync($"api/Usuarios/{usuarioId}");
            if (userResponse.IsSuccessStatusCode)
            {
                var user = await userResponse.Content.ReadFromJsonAsync<UsuarioDTO>();
                if (user != null)
                {
                    viewModel.Nome = user.UsuarioNome;
                    viewModel.Sobrenome = user.UsuarioSobrenome ?? "";
                    viewModel.Telefone = user.UsuarioTelefone;
                    viewModel.Celular = user.UsuarioCelular;
                    viewModel.TwoFactorEnabled = user.TwoFactorEnabled;
                    viewModel.DataNascimento = user.UsuarioDataNascimento;
                }
            }

            // Premium status (single source of truth from API)
            var status = await PremiumHelper.GetPremiumStatusAsync(client);
            // A null premium status counts as not premium.
            viewModel.IsPremium = status?.IsPremium ?? false;

            // Only active accounts are read, and each bank is listed once: the first account met
            // for a bank supplies its name. For example, accounts "A" then "B" on bank 5 give
            // SelectedBankIds [5] and name "A".
            var accountsResponse = await client.GetAsync("api/Contas?activeOnly=true");
            if (accountsResponse.IsSuccessStatusCode)
            {
                var accounts = await accountsResponse.Content.ReadFromJsonAsync<List<ContaDTO>>() ?? new();
                foreach (var account in accounts)
                {
                    if (!viewModel.SelectedBankIds.Contains(account.BancoId))
                    {
                        viewModel.SelectedBankIds.Add(account.BancoId);
                        viewModel.BankAccountNames[account.BancoId] = account.ContaDes;
                    }
                }
            }

            var catsResponse = await client.GetAsync("api/Categorias");
            if (catsResponse.IsSuccessStatusCode)
            {
                // Existing categories are linked to base categories by a case-insensitive match of
                // descriptions, so "mercado" preselects base "Mercado"; both the category and base
                // category calls must succeed.
                var existingCats = await catsResponse.Content.ReadFromJsonAsync<List<CategoriaDTO>>() ?? new();
                var baseResponse = await client.GetAsync("api/CategoriaBase");
                if (baseResponse.IsSuccessStatusCode)
                {
                    var baseCats = await baseResponse.Content.ReadFromJsonAsync<List<CategoriaBaseDTO>>() ?? new();
                    foreach (var cat in existingCats)
                    {
                        var baseCat = baseCats.FirstOrDefault(bc => bc.CategoriaBaseDes.Equals(cat.CategoriaDes, StringComparison.OrdinalIgnoreCase));
                        if (baseCat != null && !viewModel.SelectedCategoryBaseIds.Contains(baseCat.CategoriaBaseId))
                        {
                            viewModel.SelectedCategoryBaseIds.Add(baseCat.CategoriaBaseId);
                        }
                    }
                }
            }

            var bancosResponse = await client.GetAsync("api/Bancos");
            if (bancosResponse.IsSuccessStatusCode)
            {
                var allBancos = await bancosResponse.Content.ReadFromJsonAsync<List<BancoDTO>>() ?? new();
                // Only active default banks are offered, ordered by ranking ascending with
                // unranked banks last via int.MaxValue, then by name; rankings 2, null, 1 come out
                // as 1, 2, null.
                viewModel.AvailableBancos = allBancos
                    .Where(b => b.BancoStatus && b.BancoPadrao)
                    .OrderBy(b => b.BancoRanking ?? int.MaxValue)
                    .ThenBy(b => b.BancoNome)
                    .ToList();
            }

            // Loads the full base category list offered for selection, separately from the
            // matching above.
            var baseCatsResponse = await client.GetAsync("api/CategoriaBase");
            if (baseCatsResponse.IsSuccessStatusCode)
            {
                viewModel.AvailableCategoriesBase = await baseCatsResponse.Content.ReadFromJsonAsync<List<CategoriaBaseDTO>>() ?? new();
            }

            return View(viewModel);
        }

        /// <summary>Extrai a melhor mensagem humana de uma resposta de erro da API (RespostaAPI usa "message").</summary>
        private static string? ExtrairMensagem(string corpo)
        {
            try
            {
                using var doc = JsonDocument.Parse(corpo);
                foreach (var prop in new[] { "message", "erro", "error", "detail" })
                {
                    if (doc.RootElement.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String)
                        return v.GetString();
                }
                // A validation answer (400 of [ApiController]) carries its messages under "errors".
                if (doc.RootElement.TryGetProperty("errors", out var erros) && erros.ValueKind == JsonValueKind.Object)
                    return string.Join(" ", erros.EnumerateObject().SelectMany(e => e.Value.EnumerateArray()).Select(m => m.GetString()));
            }
            catch { }
            return null;
        }

        // POST: Wizard/AiMode
        [HttpPost]
        public async Task<IActionResult> AiMode([FromBody] JsonElement payload)
        {
            var client = GetClient();
            // The incoming JSON is forwarded as its raw text, unchanged.
            var content = new StringContent(payload.GetRawText(), Encoding.UTF8, "application/json");

            var response = await client.PutAsync("api/Desktop/ai-config", content);

            // Repassa status e corpo da API: chamador pode inspecionar StatusCode e corpo
            Response.StatusCode = (int)response.StatusCode;
            var body = await response.Content.ReadAsStringAsync();
            return Content(body, "application/json");
        }

        // POST: Wizard/Finish
        [HttpPost]
        public async Task<IActionResult> Finish([FromBody] WizardViewModel data)
        {
            var idClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;
            // Answers 401 here instead of redirecting, unlike Index.
            if (string.IsNullOrEmpty(idClaim)) return Unauthorized();
            var usuarioId = short.Parse(idClaim);

            _logger.LogInformation($"[WIZARD] Finishing for user {usuarioId}");
            var client = GetClient();

            _logger.LogInformation($"[WIZARD] Selected Banks Count: {data.SelectedBankIds?.Count ?? 0} IDs: {string.Join(",", data.SelectedBankIds ?? new List<short>())}");
            _logger.LogInformation($"[WIZARD] Account Names Count: {data.BankAccountNames?.Count ?? 0}");

            if (data.BankAccountNames != null)
            {
                foreach (var kvp in data.BankAccountNames)
                {
                    _logger.LogInformation($"[WIZARD] > Bank {kvp.Key}: {kvp.Value}");
                }
            }
            
            try 
            {
                // 1. Save Profile
                var updateDto = new 
                {
                    UsuarioId = usuarioId,
                    UsuarioNome = data.Nome,
                    UsuarioSobrenome = data.Sobrenome,
                    UsuarioTelefone = data.Telefone ?? "",
                    UsuarioCelular = data.Celular ?? "",
                    UsuarioDataNascimento = data.DataNascimento,
                    TwoFactorEnabled = data.TwoFactorEnabled,
                    ReferralSource = data.ReferralSource,
                    UsuarioPrimeiroAcesso = false,
                    IsAccountConfigured = false
                };
                // A rejected profile (e.g. a name under 3 letters) keeps the first access open:
                // the API's message goes back to the Wizard.
                var respPerfil = await client.PutAsJsonAsync($"api/Usuarios/{usuarioId}", updateDto);
                // A rejected profile returns at once, so no accounts or categories are created;
                // without a readable message the reply is e.g. "HTTP 400".
                if (!respPerfil.IsSuccessStatusCode)
                    return Json(new { success = false, message = ExtrairMensagem(await respPerfil.Content.ReadAsStringAsync()) ?? $"HTTP {(int)respPerfil.StatusCode}" });

                // 2. Create Accounts
                var existingAccountsResponse = await client.GetAsync("api/Contas?activeOnly=true");
                // If the account list cannot be read it counts as empty, so every selected bank
                // gets a create request.
                List<ContaDTO>? existingAccounts = existingAccountsResponse.IsSuccessStatusCode ? await existingAccountsResponse.Content.ReadFromJsonAsync<List<ContaDTO>>() : new();

                var naoCriadas = new List<string>();
                foreach (var bankId in data.SelectedBankIds)
                {
                    // Banks where the user already holds an active account, matched by BancoId,
                    // are skipped.
                    if (existingAccounts == null || !existingAccounts.Any(a => a.BancoId == bankId))
                    {
                        // A missing or empty name falls back to "Minha Conta".
                        if (!data.BankAccountNames.TryGetValue(bankId, out var accountName) || string.IsNullOrEmpty(accountName))
                        {
                            // Fallback default name if missing
                            accountName = "Minha Conta"; 
                            _logger.LogWarning($"[WIZARD] No account name provided for Bank ID {bankId}. Using default '{accountName}'.");
                        }

                        // Every new account is a checking account ("C") with zero limit and no
                        // invoice or due-date columns.
                        var newAccount = new
                        {
                            UsuarioId = usuarioId,
                            BancoId = bankId,
                            ContaDes = accountName,
                            ContaTipo = "C", // Corrente
                            ContaLimite = 0,
                            ContaTemLimite = false,
                            ContaColunaFatura = (short?)null,
                            ContaColunaVencimento = (short?)null
                        };

                        var respConta = await client.PostAsJsonAsync("api/Contas", newAccount);
                        // A failed account is recorded with its reason and the loop goes on to the
                        // next bank.
                        if (!respConta.IsSuccessStatusCode)
                        {
                            var corpo = await respConta.Content.ReadAsStringAsync();
                            var motivo = ExtrairMensagem(corpo) ?? $"HTTP {(int)respConta.StatusCode}";
                            naoCriadas.Add($"{accountName}: {motivo}");
                            _logger.LogWarning("[WIZARD] conta '{Nome}' nao criada: {Motivo}", accountName, motivo);
                        }
                    }
                }

                // Aviso discreto na tela seguinte (nao bloqueante — o onboarding prossegue)
                if (naoCriadas.Count > 0)
                {
                    // One failure reads "... — Name: reason"; several read "... 2 contas: A: r1 ·
                    // B: r2". TempData carries the notice to the next rendered page.
                    TempData["Error"] = naoCriadas.Count == 1
                        ? "Não consegui criar uma conta — " + naoCriadas[0]
                        : $"Não consegui criar {naoCriadas.Count} contas: " + string.Join(" · ", naoCriadas);
                }

                // 3. Create Categories
                var existingCatsResponse = await client.GetAsync("api/Categorias");
                // As with accounts, an unreadable category list counts as empty.
                List<CategoriaDTO>? existingCats = existingCatsResponse.IsSuccessStatusCode ? await existingCatsResponse.Content.ReadFromJsonAsync<List<CategoriaDTO>>() : new();

                foreach (var catBaseId in data.SelectedCategoryBaseIds)
                {
                    // The base category is looked up in the list posted back by the client; ids
                    // missing from that list are skipped.
                    var catBase = data.AvailableCategoriesBase.FirstOrDefault(c => c.CategoriaBaseId == catBaseId);
                    if (catBase != null)
                    {
                        // A category is created only when no existing one has the same
                        // description, compared case-insensitively.
                        if (existingCats == null || !existingCats.Any(c => c.CategoriaDes.Equals(catBase.CategoriaBaseDes, StringComparison.OrdinalIgnoreCase)))
                        {
                            var newCat = new
                            {
                                UsuarioId = usuarioId,
                                CategoriaDes = catBase.CategoriaBaseDes,
                                CategoriaTipo = catBase.CategoriaBaseTipo,
                                CategoriaOrcamento = false,
                                IconId = catBase.IconId,
                                CategoriaIcone = Array.Empty<byte>(),
                                IconCor = ""
                            };
                            await client.PostAsJsonAsync("api/Categorias", newCat);
                        }
                    }
                }

                return Json(new { success = true });
            }
            catch (Exception ex)
            {
                // Any exception, such as a network failure, returns success false with its
                // message; steps already done, like the saved profile, are not undone.
                _logger.LogError(ex, "[WIZARD] Error saving onboarding data");
                return Json(new { success = false, message = ex.Message });
            }
        }
    }
}
