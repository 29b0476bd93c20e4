using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Proxy THIN do vínculo do app desktop para o servidor LOCAL do cliente: repassa
/// servidor → servidor para a API da nuvem, sem regra de negócio.
/// </summary>
[AllowAnonymous]
public class VincularLocalController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IEditionService _edition;
    private readonly INuvemEndpoints _nuvem;

    public VincularLocalController(
        IHttpClientFactory httpClientFactory,
        IEditionService edition,
        INuvemEndpoints nuvem)
    {
        _httpClientFactory = httpClientFactory;
        _edition = edition;
        _nuvem = nuvem;
    }

    /// <summary>
    /// Página do vínculo no app desktop — só no modo LOCAL.
    /// </summary>
    [HttpGet]
    public IActionResult Index()
    {
        // This whole controller is anonymous, so each action gates on the Local edition to stay
        // unreachable in the cloud deployment.
        if (!_edition.IsLocal)
        {
            return NotFound();
        }

        // Display only; the relay itself goes through the named "API" client, not this URL.
        ViewBag.Servidor = _nuvem.WebUrl;                          // só pra exibir na tela
        ViewBag.Configurado = _nuvem.Configurado;
        return View();
    }

    /// <summary>
    /// Inicia um pedido de vínculo na nuvem. Repassa o body e retorna o JSON da API.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Start([FromBody] object? corpo)
    {
        if (!_edition.IsLocal)
        {
            return NotFound();
        }

        return await Repassar("api/Desktop/vinculo/start", corpo);
    }

    /// <summary>
    /// Verifica um pedido. Repassa o body e retorna o JSON da API.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Poll([FromBody] object? corpo)
    {
        if (!_edition.IsLocal)
        {
            return NotFound();
        }

        return await Repassar("api/Desktop/vinculo/poll", corpo);
    }

    /// <summary>
    /// Pede à nuvem a criação da conta e retorna o JSON da API.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CriarConta()
    {
        if (!_edition.IsLocal)
        {
            return NotFound();
        }
        // No body is forwarded; Repassar sends an empty JSON object.
        return await Repassar("api/Desktop/vinculo/criar-conta", null);
    }

    /// <summary>Repasse genérico para a mesma rota na API da nuvem (HttpClient "API").</summary>
    private async Task<IActionResult> Repassar(string rota, object? corpo)
    {
        var client = _httpClientFactory.CreateClient("API");

        // A null body is sent as "{}" rather than "null" so the API always receives a JSON object.
        var resposta = await client.PostAsJsonAsync(rota, corpo ?? new { });
        var conteudo = await resposta.Content.ReadAsStringAsync();
        // An upstream error is passed back with its status and body, so the page sees a server
        // error as one. Exceptions from the HTTP call are not caught here.
        if (!resposta.IsSuccessStatusCode) return StatusCode((int)resposta.StatusCode, conteudo);
        return Content(conteudo, "application/json");
    }
}
