using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using NorsaRo.API.Services.Desktop;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Vínculo de instalação do app desktop.
///
/// O cliente abre o link que o aplicativo desktop gerou (ex.: <c>/vincular?code=MZ-XXXX-XXXX</c>),
/// está logado na conta dele aqui, e aprova o computador. Este controller é o <b>repasse com a
/// sessão do navegador</b>: ele chama a API com o token do usuário logado.
/// </summary>
[Authorize]
public class VincularController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IEditionService _edition;

    public VincularController(IHttpClientFactory httpClientFactory, IEditionService edition)
    {
        _httpClientFactory = httpClientFactory;
        _edition = edition;
    }

    /// <summary>Página de confirmação: mostra o dispositivo e o botão Autorizar.</summary>
    [HttpGet]
    public async Task<IActionResult> Index(string? code)
    {
        // No modo Local não há o que vincular aqui.
        if (_edition.IsLocal)
        {
            return NotFound();
        }

        // Null or blank codes become an empty string, so the lookup below is skipped and the page
        // shows "not found" instead of calling the API.
        ViewBag.Code = (code ?? "").Trim();

        // Ordenação estável (alfabética) para o checkbox não reembaralhar a cada abertura da tela.
        ViewBag.NaoIncluido = UserExportScope.TodasExcluidas.OrderBy(x => x).ToList();

        if (!string.IsNullOrEmpty(ViewBag.Code as string))
        {
            // Any network, HTTP or JSON failure in ChamarApi yields null, which the
            // null-propagation below turns into "not found" and "not approved".
            var pendencia = await ChamarApi<PendenciaDTO>(
                $"api/Desktop/vinculo/device/pendente?code={Uri.EscapeDataString((string)ViewBag.Code)}");

            ViewBag.Encontrado = pendencia?.Encontrado ?? false;
            ViewBag.Dispositivo = pendencia?.Dispositivo;
            ViewBag.So = pendencia?.So;
            ViewBag.AppVersao = pendencia?.AppVersao;
            ViewBag.JaAprovado = pendencia?.JaAprovado ?? false;
            // Escopo que o desktop pediu: se ele pedir "copiar meus dados",
            // a tela mostra e o cliente escolhe na hora de aprovar.
            ViewBag.PediuDados = pendencia?.Escopos?.Contains("dados") == true;
        }
        else
        {
            ViewBag.Encontrado = false;
            ViewBag.PediuDados = false;
        }

        return View();
    }

    /// <summary>Repassa a aprovação para a API, autenticada com a sessão do usuário.</summary>
    [ValidateAntiForgeryToken]
    [HttpPost]
    public async Task<IActionResult> Aprovar(string code, string senha,
        bool copiarDados = false, string? apelido = null)
    {
        if (_edition.IsLocal)
        {
            return NotFound();
        }

        var client = _httpClientFactory.CreateClient("API");
        Autenticar(client);

        var resposta = await client.PostAsJsonAsync(
            "api/Desktop/vinculo/device/aprovar",
            new { code, senha, copiarDados, apelido });

        if (!resposta.IsSuccessStatusCode)
        {
            var corpo = await resposta.Content.ReadAsStringAsync();
            TempData["Error"] = ExtrairErro(corpo) ?? "Não consegui vincular o computador.";
            // The code is carried back so the confirmation page reloads the same device with the
            // error shown.
            return RedirectToAction(nameof(Index), new { code });
        }

        // The message follows what the form sent, not what the API confirms about copying.
        TempData["Success"] = copiarDados
            ? "Pronto. Volte para o aplicativo — ele já está copiando os seus dados."
            : "Pronto. Volte para o aplicativo — ele já está ligado à sua conta.";
        return RedirectToAction(nameof(Index), new { code });
    }

    /// <summary>Chamada à API com o token do usuário logado.</summary>
    private async Task<T?> ChamarApi<T>(string url)
    {
        // A fresh client per call, so the bearer header set below never leaks between requests.
        var client = _httpClientFactory.CreateClient("API");
        Autenticar(client);

        try
        {
            return await client.GetFromJsonAsync<T>(url);
        }
        catch
        {
            // Every exception, including a non-success status thrown by GetFromJsonAsync, is
            // folded into default.
            return default;
        }
    }

    /// <summary>Junta o token do login do navegador à chamada.</summary>
    private void Autenticar(HttpClient client)
    {
        // Without an "AccessToken" claim no header is sent and the API call goes out
        // unauthenticated.
        var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (!string.IsNullOrEmpty(accessToken))
        {
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    /// <summary>Uma mensagem de erro do corpo de resposta, se ele for objeto JSON.</summary>
    private static string? ExtrairErro(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            // Keys are tried in this order; the first one holding a string wins, so "erro" takes
            // precedence over "message".
            foreach (var nome in new[] { "erro", "error", "message" })
            {
                // TryGetProperty throws on a non-object root such as an array; the catch below
                // turns that into null.
                if (doc.RootElement.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String)
                {
                    return v.GetString();
                }
            }
        }
        catch { }

        return null;
    }

    private sealed class PendenciaDTO
    {
        public bool Encontrado { get; set; }
        public string? Dispositivo { get; set; }
        public string? So { get; set; }
        public string? AppVersao { get; set; }
        /// <summary>
        /// Deserialized but never read by this controller.
        /// </summary>
        public DateTime? ExpiraEm { get; set; }
        public bool JaAprovado { get; set; }
        public List<string>? Escopos { get; set; }
    }
}
