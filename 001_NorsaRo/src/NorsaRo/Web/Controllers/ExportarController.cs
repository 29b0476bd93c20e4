using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NorsaRo.API.Services.Desktop;
using NorsaRo.Web.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Tela web de autorizacao da copia gerenciada. So' existe na edicao SERVER: o usuario entra na conta
/// onde ja esta logado, ve o codigo que o app desktop mostra e autoriza — com a senha —
/// a liberacao.
///
/// Fala com a API via HttpClient autenticado com o JWT da sessao.
/// </summary>
[Authorize]
public class ExportarController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IEditionService _edition;

    public ExportarController(IHttpClientFactory httpClientFactory, IEditionService edition)
    {
        _httpClientFactory = httpClientFactory;
        _edition = edition;
    }

    [HttpGet]
    public async Task<IActionResult> Index(string? code)
    {
        // A copia gerenciada nao existe na edicao Local.
        // Esconde a tela antes de bater na API.
        if (_edition.IsLocal)
        {
            return NotFound();
        }

        // Empty or missing code becomes "", so the branch below skips the API call and the page
        // shows the not-found state.
        ViewBag.Code = (code ?? "").Trim();

        // Sorted so the list of data left out of the copy shows in a stable order on every load.
        ViewBag.NaoIncluido = UserExportScope.TodasExcluidas
            .OrderBy(x => x)
            .ToList();

        if (!string.IsNullOrEmpty(ViewBag.Code as string))
        {
            // The code is escaped because it comes straight from the query string; any API failure
            // or bad JSON yields null here, which reads as not found.
            var pendencia = await ChamarApi<PendenciaDTO>($"api/Export/device/pendente?code={Uri.EscapeDataString(ViewBag.Code)}");
            ViewBag.Encontrado = pendencia?.Encontrado ?? false;
            ViewBag.Dispositivo = pendencia?.Dispositivo;
            ViewBag.JaAprovado = pendencia?.JaAprovado ?? false;
        }
        else
        {
            ViewBag.Encontrado = false;
        }

        return View();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Aprovar(string? code, string? senha)
    {
        if (_edition.IsLocal)
        {
            return NotFound();
        }

        var client = _httpClientFactory.CreateClient("API");
        Autenticar(client);

        // The password goes to the API with the code; this controller never checks it itself.
        var response = await client.PostAsJsonAsync("api/Export/device/aprovar", new { code, senha });

        if (!response.IsSuccessStatusCode)
        {
            // The error body may be plain text or JSON; when no message field is found the generic
            // text below is shown.
            var corpo = await response.Content.ReadAsStringAsync();
            TempData["Error"] = ExtrairErro(corpo) ?? "Não consegui autorizar a cópia.";
            // Redirects with the same code so the page reloads the pending request after the error
            // message.
            return RedirectToAction(nameof(Index), new { code });
        }

        TempData["Success"] = "Autorizado. Volte para o aplicativo — ele já está copiando.";
        return RedirectToAction(nameof(Index), new { code });
    }

    /// <summary>
    /// Swallows every exception and returns default, so callers must treat null as "not found or
    /// unreachable".
    /// </summary>
    private async Task<T?> ChamarApi<T>(string url)
    {
        var client = _httpClientFactory.CreateClient("API");
        Autenticar(client);

        try
        {
            return await client.GetFromJsonAsync<T>(url);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Without the claim no Authorization header is set and the API call goes out anonymous.
    /// </summary>
    private void Autenticar(HttpClient client)
    {
        // Claim "AccessToken" guarda o JWT da API no cookie de sessao.
        var jwt = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (!string.IsNullOrEmpty(jwt))
        {
            // Set on the client instance from the factory, so it affects only this request's
            // client.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        }
    }

    private static string? ExtrairErro(string corpo)
    {
        try
        {
            using var doc = JsonDocument.Parse(corpo);
            // Tried in this order; the first string-valued property wins.
            foreach (var nome in new[] { "erro", "error", "message" })
            {
                if (doc.RootElement.TryGetProperty(nome, out var el) && el.ValueKind == JsonValueKind.String)
                {
                    return el.GetString();
                }
            }
        }
        catch
        {
        }

        return null;
    }

    private sealed class PendenciaDTO
    {
        public bool Encontrado { get; set; }
        public string? Dispositivo { get; set; }
        public DateTime? ExpiraEm { get; set; }
        public bool JaAprovado { get; set; }
    }
}
