using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Página de Metas (V2/Index) e o proxy JSON que o script dela chama via fetch; cada action
/// repassa à API (api/Metas) com o JWT do usuário.
/// </summary>
[Authorize]
public class MetasController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;

    public MetasController(IHttpClientFactory httpClientFactory) => _httpClientFactory = httpClientFactory;

    private HttpClient Api()
    {
        var client = _httpClientFactory.CreateClient("API");
        var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (!string.IsNullOrEmpty(accessToken))
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }

    /// <summary>
    /// Status e corpo da API voltam como vieram, para o script ver o mesmo erro (ex.: 402 do paywall).
    /// </summary>
    private static async Task<IActionResult> Repassar(HttpResponseMessage resp) => new ContentResult
    {
        StatusCode = (int)resp.StatusCode,
        Content = await resp.Content.ReadAsStringAsync(),
        ContentType = "application/json",
    };

    private static StringContent Corpo(JsonElement body) => new(body.GetRawText(), Encoding.UTF8, "application/json");

    [HttpGet]
    public IActionResult Index() => View();

    [HttpGet]
    public async Task<IActionResult> GetMetas() => await Repassar(await Api().GetAsync("api/Metas"));

    [HttpGet]
    public async Task<IActionResult> GetMeta(int id) => await Repassar(await Api().GetAsync($"api/Metas/{id}"));

    [HttpGet]
    public async Task<IActionResult> GetContas() => await Repassar(await Api().GetAsync("api/Contas?activeOnly=true"));

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] JsonElement body) =>
        await Repassar(await Api().PostAsync("api/Metas", Corpo(body)));

    [HttpPut]
    public async Task<IActionResult> Update(int id, [FromBody] JsonElement body) =>
        await Repassar(await Api().PutAsync($"api/Metas/{id}", Corpo(body)));

    [HttpDelete]
    public async Task<IActionResult> Delete(int id) => await Repassar(await Api().DeleteAsync($"api/Metas/{id}"));

    [HttpPost]
    public async Task<IActionResult> Depositar(int id, [FromBody] JsonElement body) =>
        await Repassar(await Api().PostAsync($"api/Metas/{id}/depositar", Corpo(body)));

    [HttpPost]
    public async Task<IActionResult> Retirar(int id, [FromBody] JsonElement body) =>
        await Repassar(await Api().PostAsync($"api/Metas/{id}/retirar", Corpo(body)));

    /// <summary>A query do script (inicial, mensal, meses, produto, indexador, taxa) segue como veio.</summary>
    [HttpGet]
    public async Task<IActionResult> SimularInvestimento() =>
        await Repassar(await Api().GetAsync("api/Investimentos/Simular" + Request.QueryString));
}
