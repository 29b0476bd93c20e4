using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Perfis no desktop: um usuário pode ter vários, cada um com os seus dados
/// separados. Qualquer pessoa da casa entra e começa a usar. Cada pessoa é um perfil.
///
/// Trocar de perfil troca o "Usuario" dentro do token e recarrega o cookie,
/// ou seja, recebe um token novo do perfil escolhido.
/// </summary>
[Authorize]
public class PerfisController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IEditionService _edition;
    private readonly ILogger<PerfisController> _logger;

    public PerfisController(IHttpClientFactory httpClientFactory,
        IEditionService edition, ILogger<PerfisController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _edition = edition;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        // Every action answers 404 outside the local edition, so the page and its endpoints do not
        // exist on the hosted site.
        if (!_edition.IsLocal) return NotFound();

        var client = _httpClientFactory.CreateClient("API");
        // A failure here is not caught and fails the whole page; only the import and link blocks
        // below degrade quietly.
        var lista = await client.GetFromJsonAsync<ListaResposta>("api/Desktop/profile/list");

        // Há algo no servidor para puxar?
        ImportDisponivel? imp = null;
        try
        {
            // Any exception, including a deserialization error, leaves imp null, which hides the
            // import block.
            imp = await client.GetFromJsonAsync<ImportDisponivel>(
                "api/Desktop/import/disponivel");
        }
        catch { /* só esconde o bloco, o resto da tela segue */ }
        ViewBag.ImportarDisponivel = imp?.Disponivel ?? false;
        ViewBag.ImportarServidor = imp?.Servidor;

        // A ponte com o navegador: o servidor diz se está configurada e se
        // esta casa já está vinculada a um e-mail. Se a chamada falhar, o
        // resto da tela segue acessível.
        VinculoDisponivel? vin = null;
        VinculoEstado? est = null;
        try
        {
            vin = await client.GetFromJsonAsync<VinculoDisponivel>(
                "api/Desktop/vinculo/disponivel");
            // Both calls share one try, so if the state call fails after availability succeeded,
            // vin keeps its value and only the email is lost.
            est = await client.GetFromJsonAsync<VinculoEstado>(
                "api/Desktop/vinculo/estado");
        }
        catch { /* só esconde a ponte, o resto da tela segue */ }
        ViewBag.VinculoDisponivel = vin?.Configurado ?? false;
        ViewBag.VinculoServidor = vin?.Servidor;
        // The email is shown only when the server says the home is linked; a stray email with
        // Vinculado false is ignored.
        ViewBag.VinculoEmail = (est?.Vinculado ?? false) ? est.Email : null;

        ViewBag.Ativo = lista?.AtivoId;
        // A null list response renders an empty page rather than failing.
        return View(lista?.Perfis ?? new List<PerfilItem>());
    }

    /// <summary>
    /// Inicia a ligação com o navegador. Devolve ao chamador a resposta do
    /// servidor, com a página que vai abrir e o código para acompanhar.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> VincularStart()
    {
        if (!_edition.IsLocal) return NotFound();
        var http = _httpClientFactory.CreateClient("API");
        var resp = await http.PostAsJsonAsync(
            "api/Desktop/vinculo/start",
            new { forcar = false, criarPerfil = false });
        var corpo = await resp.Content.ReadAsStringAsync();
        // The server body is passed through as JSON whatever its status code, so the caller must
        // inspect the payload for errors.
        return Content(corpo, "application/json");
    }

    /// <summary>
    /// Acompanha a liberação pelo navegador (poll). Quando aprova, o
    /// servidor vincula o perfil ativo e o "Continuar" chama /Perfis/Trocar
    /// com o id que voltou aqui.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> VincularPoll(string codigo)
    {
        if (!_edition.IsLocal) return NotFound();
        var http = _httpClientFactory.CreateClient("API");
        var resp = await http.PostAsJsonAsync(
            "api/Desktop/vinculo/poll", new { codigo, criarPerfil = false });
        var corpo = await resp.Content.ReadAsStringAsync();
        return Content(corpo, "application/json");
    }

    /// <summary>Abre a tela (no site) e devolve a página para acompanhar.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ImportarStart()
    {
        if (!_edition.IsLocal) return NotFound();
        var http = _httpClientFactory.CreateClient("API");
        // The import start has no request body; the server decides what to open.
        var resp = await http.PostAsync("api/Desktop/import/start", null);
        var corpo = await resp.Content.ReadAsStringAsync();
        return Content(corpo, "application/json");
    }

    /// <summary>
    /// A tela do navegador devolve o código liberado na casa. O servidor
    /// aplica e faz o perfil entrar com o nome que vier.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ImportarPoll(string codigo, string nome)
    {
        if (!_edition.IsLocal) return NotFound();
        var http = _httpClientFactory.CreateClient("API");
        var resp = await http.PostAsJsonAsync(
            "api/Desktop/import/poll", new { codigo, nome });
        var corpo = await resp.Content.ReadAsStringAsync();
        return Content(corpo, "application/json");
    }

    /// <summary>Cria um perfil novo e já entra nele - o fluxo do primeiro acesso.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Criar(string nome)
    {
        if (!_edition.IsLocal) return NotFound();

        var client = _httpClientFactory.CreateClient("API");
        var resp = await client.PostAsJsonAsync("api/Desktop/profile/create", new { nome });

        if (!resp.IsSuccessStatusCode)
        {
            TempData["Error"] = "Não consegui criar o perfil.";
            return RedirectToAction(nameof(Index));
        }

        // A success response with a JSON null body goes back to the list without touching the
        // cookie.
        var perfil = await resp.Content.ReadFromJsonAsync<PerfilToken>();
        if (perfil is null) return RedirectToAction(nameof(Index));

        // The cookie must be reissued before redirecting, or the wizard would load under the
        // previous profile.
        await ReemitirCookieAsync(perfil);

        // Perfil novo começa no assistente. Sempre.
        return RedirectToAction("Index", "Wizard");
    }

    /// <summary>Troca para um perfil que já existe.</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Trocar(short id)
    {
        if (!_edition.IsLocal) return NotFound();

        var client = _httpClientFactory.CreateClient("API");
        // The id travels in the path; a short that does not exist is reported by the server as a
        // failed status.
        var resp = await client.PostAsync($"api/Desktop/profile/switch/{id}", null);

        if (!resp.IsSuccessStatusCode)
        {
            TempData["Error"] = "Não consegui trocar de perfil.";
            return RedirectToAction(nameof(Index));
        }

        var perfil = await resp.Content.ReadFromJsonAsync<PerfilToken>();
        if (perfil is null) return RedirectToAction(nameof(Index));

        await ReemitirCookieAsync(perfil);

        // Um perfil nunca terminado volta para o assistente, de onde parou.
        return perfil.PrimeiroAcesso
            ? RedirectToAction("Index", "Wizard")
            : RedirectToAction("Index", "Dashboard");
    }

    /// <summary>
    /// Quanto cada perfil tem, repassado do servidor, para decidir o quanto
    /// o assinante corre o risco de apagar.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Resumo(short id)
    {
        if (!_edition.IsLocal) return NotFound();
        var resp = await _httpClientFactory.CreateClient("API")
            .GetAsync($"api/Desktop/profile/{id}/resumo");
        var corpo = await resp.Content.ReadAsStringAsync();
        return Content(corpo, "application/json");
    }

    /// <summary>Exporta o perfil em arquivo .mzbackup (o servidor faz: ele tem a criptografia).</summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Backup(short id, string senha)
    {
        if (!_edition.IsLocal) return NotFound();

        // A null password is sent as an empty string, leaving the server to decide whether that is
        // accepted.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(senha ?? ""), "senha" },
            { new StringContent(id.ToString()), "usuarioId" }
        };

        // Passa o token do perfil ativo (a claim AccessToken) para o servidor.
        var http = _httpClientFactory.CreateClient("API");
        // The bearer token comes from the cookie claim written by ReemitirCookieAsync, so the
        // export runs as the active profile, not as the profile in id.
        var tokenPerfil = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        // This sets the header on the client instance returned by CreateClient for this call only.
        if (!string.IsNullOrEmpty(tokenPerfil))
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokenPerfil);
        var resp = await http.PostAsync("api/Desktop/backup/export", form);
        if (!resp.IsSuccessStatusCode)
        {
            var erro = await resp.Content.ReadAsStringAsync();
            // The server's status and body are returned unchanged, so the page sees the real error
            // code.
            return StatusCode((int)resp.StatusCode, erro);
        }

        var bytes = await resp.Content.ReadAsByteArrayAsync();
        // FileNameStar is preferred because it carries non-ASCII names; the timestamped fallback
        // uses local time, for example moneygenie_backup_20240105_093000.mzbackup.
        var nome = resp.Content.Headers.ContentDisposition?.FileNameStar
                   ?? resp.Content.Headers.ContentDisposition?.FileName
                   ?? $"moneygenie_backup_{DateTime.Now:yyyyMMdd_HHmmss}.mzbackup";

        // Quoted header names like "a.mzbackup" lose their quotes here.
        return File(bytes, "application/octet-stream", nome.Trim('"'));
    }

    /// <summary>
    /// Apaga um perfil. Quem usa o perfil alvo é recusado. Erros do servidor
    /// são repassados.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Apagar(short id, string confirmarNome)
    {
        if (!_edition.IsLocal) return NotFound();

        // Não apaga quem está usando a casa agora.
        var daSessao = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;
        // Only the active profile is blocked here; a session without a numeric UsuarioId claim
        // skips the check and leaves the decision to the server.
        if (short.TryParse(daSessao, out var atual) && atual == id)
        {
            TempData["Error"] = "Você está usando este perfil agora. Troque de perfil antes de apagá-lo.";
            return RedirectToAction(nameof(Index));
        }

        // DELETE carries a JSON body because the server checks the typed name against the profile
        // before deleting.
        var req = new HttpRequestMessage(HttpMethod.Delete, $"api/Desktop/profile/{id}")
        {
            Content = System.Net.Http.Json.JsonContent.Create(new { confirmarNome })
        };
        var client = _httpClientFactory.CreateClient("API");
        var resp = await client.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            var corpo = await resp.Content.ReadAsStringAsync();
            // A server message is preferred over the generic text, which also states that nothing
            // was changed.
            TempData["Error"] = ExtrairErro(corpo) ?? "Não consegui apagar o perfil. Nada foi alterado.";
            return RedirectToAction(nameof(Index));
        }

        TempData["Success"] = "Perfil apagado. Os dados dele não estão mais neste computador.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Returns the first string among erro, error and message, in that order; a non-JSON body or a
    /// non-object root yields null.
    /// </summary>
    private static string? ExtrairErro(string corpo)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(corpo);
            foreach (var chave in new[] { "erro", "error", "message", "mensagem" })
                if (doc.RootElement.TryGetProperty(chave, out var el)
                    && el.ValueKind == System.Text.Json.JsonValueKind.String)
                    return el.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reemite o cookie do site com o token do perfil novo. Sem isso, as
    /// telas continuam acreditando no perfil antigo.
    /// </summary>
    private async Task ReemitirCookieAsync(PerfilToken perfil)
    {
        // Signing out first keeps claims of the previous profile from surviving into the new
        // identity.
        await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);

        var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
        // The token is read without validation only to copy its claims; it came straight from the
        // local API.
        var claimsDoToken = handler.ReadJwtToken(perfil.Token).Claims.ToList();

        // The raw token is kept as a claim so later calls such as Backup can forward it.
        claimsDoToken.Add(new Claim("AccessToken", perfil.Token));
        // A name from the token wins; the profile name is only a fallback.
        if (!claimsDoToken.Any(c => c.Type == ClaimTypes.Name))
            claimsDoToken.Add(new Claim(ClaimTypes.Name, perfil.Nome));

        var identidade = new ClaimsIdentity(claimsDoToken, CookieAuthenticationDefaults.AuthenticationScheme);
        await HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(identidade),
            new AuthenticationProperties { IsPersistent = true });

        // Marca o cookie de jornada pendente do perfil que acabou de nascer.
        if (perfil.PrimeiroAcesso)
        {
            // Not HttpOnly so page scripts can read it; it lasts 30 days unless a later switch to
            // a finished profile deletes it.
            Response.Cookies.Append("mz_jornada", "1", new CookieOptions
            {
                HttpOnly = false, IsEssential = true,
                SameSite = SameSiteMode.Lax,
                Expires = DateTimeOffset.UtcNow.AddDays(30)
            });
        }
        else
        {
            Response.Cookies.Delete("mz_jornada");
        }

        // Only the numeric id is logged, never the name or token.
        _logger.LogInformation("[DESKTOP] perfil ativo agora e {Id}", perfil.UsuarioId);
    }

    private sealed class PerfilToken
    {
        public short UsuarioId { get; set; }
        public string Nome { get; set; } = "";
        public string Token { get; set; } = "";
        public bool PrimeiroAcesso { get; set; }
    }

    /// <summary>
    /// Public because the Index view is typed to a list of it.
    /// </summary>
    public sealed class PerfilItem
    {
        public short UsuarioId { get; set; }
        public string Nome { get; set; } = "";
        public DateTime CriadoEm { get; set; }
        public DateTime? UltimoAcesso { get; set; }
    }

    private sealed class ListaResposta
    {
        /// <summary>
        /// Null when no profile is active.
        /// </summary>
        public short? AtivoId { get; set; }
        public List<PerfilItem> Perfis { get; set; } = new();
    }

    private sealed class ImportDisponivel
    {
        public bool Disponivel { get; set; }
        public string? Servidor { get; set; }
    }

    private sealed class VinculoDisponivel
    {
        public bool Configurado { get; set; }
        /// <summary>
        /// Deserialized but not read by Index.
        /// </summary>
        public bool Obrigatorio { get; set; }
        public string? Servidor { get; set; }
    }

    private sealed class VinculoEstado
    {
        public bool Vinculado { get; set; }
        public string? Email { get; set; }
    }
}
