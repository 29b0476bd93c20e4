/*
 * Lists the computers linked to the signed-in account and unlinks one, calling the API with the
 * user's access token. Both actions answer 404 when the edition is local, so this page works only
 * in the connected edition. Index renders the list, or an empty one flagged unavailable. Revogar
 * reports its outcome through TempData and redirects back to Index.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Controller MVC que proxia as chamadas do cliente pra API NorsaRo.WebAPI,
/// que de fato guarda os vinculos. Por esse caminho o cliente (JS) nao precisa
/// falar diretamente com a API num outro dominio/CORS.
/// </summary>
[Authorize]
public class ComputadoresController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IEditionService _edition;

    public ComputadoresController(IHttpClientFactory httpClientFactory, IEditionService edition)
    {
        _httpClientFactory = httpClientFactory;
        _edition = edition;
    }

    [HttpGet]
    public async Task<IActionResult> Index()
    {
        if (_edition.IsLocal) return NotFound();

        var client = _httpClientFactory.CreateClient("API");
        Autenticar(client);

        List<VinculoDTO> items;
        try
        {
            // GetFromJsonAsync throws on any non-success status as well as on network or parse
            // failures, so all of those land in the catch. A JSON null body becomes an empty list.
            items = await client.GetFromJsonAsync<List<VinculoDTO>>("api/Desktop/vinculo/meus")
                    ?? new List<VinculoDTO>();
        }
        catch
        {
            ViewBag.Indisponivel = true;
            items = new List<VinculoDTO>();
        }

        return View(items);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Revogar(int id)
    {
        if (_edition.IsLocal) return NotFound();

        var client = _httpClientFactory.CreateClient("API");
        Autenticar(client);

        // new { } is serialized as an empty JSON object, so the API receives {} as the body.
        var resp = await client.PostAsJsonAsync($"api/Desktop/vinculo/{id}/revogar", new { });
        // The same success flag picks both the TempData key and the message, so after the redirect
        // the view finds exactly one of Success or Error.
        TempData[resp.IsSuccessStatusCode ? "Success" : "Error"] = resp.IsSuccessStatusCode
            ? "Computador desvinculado. Ele continua funcionando com o que já tem no disco, mas não fala mais com a sua conta."
            : "Não consegui desvincular agora. Tente de novo.";

        return RedirectToAction(nameof(Index));
    }

    private void Autenticar(HttpClient client)
    {
        var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (!string.IsNullOrEmpty(accessToken))
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
    }

    /// <summary>
    /// Shape of each item deserialized from the API's JSON. UltimoUsoEm is nullable, so an item
    /// whose value is null or missing keeps it null.
    /// </summary>
    public sealed class VinculoDTO
    {
        public int VinculoId { get; set; }
        public string Apelido { get; set; }
        public string SistemaOperacional { get; set; }
        public string AppVersao { get; set; }
        public DateTime CriadoEm { get; set; }
        public DateTime? UltimoUsoEm { get; set; }
    }
}
