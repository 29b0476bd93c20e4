using NorsaRo.API.Services.Desktop;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http.Json;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// LojaController - vitrine read-only dos planos/addons do NorsaRo.
///
/// Só existe na edição local: mostra as ofertas e o link para a Web da nuvem, quando
/// configurada, além do vínculo do dispositivo com a conta nuvem, se houver.
/// </summary>
[Authorize]
public class LojaController : Controller
{
    private readonly IEditionService _edition;
    private readonly INuvemEndpoints _nuvem;
    private readonly IHttpClientFactory _httpClientFactory;

    public LojaController(IEditionService edition, INuvemEndpoints nuvem, IHttpClientFactory httpClientFactory)
    {
        _edition = edition;
        _nuvem = nuvem;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<IActionResult> Index()
    {
        // The store is local-only; other editions get 404.
        if (!_edition.IsLocal) return NotFound();
        // Without a configured cloud the link is null so the view can hide it.
        ViewBag.NuvemWebUrl = _nuvem.Configurado ? _nuvem.WebUrl : null;

        // Melhor esforço: se o dispositivo está vinculado a uma conta nuvem, preenche e-mail,
        // plano e limite de bancos; sem vínculo ou com erro de API, a view segue sem eles.
        try
        {
            var http = _httpClientFactory.CreateClient("API");
            var estado = await http.GetFromJsonAsync<System.Text.Json.JsonElement>("api/Desktop/vinculo/estado");
            // Only a true "vinculado" fills the link fields; GetBoolean throws on a non-boolean
            // value, which the catch swallows.
            if (estado.TryGetProperty("vinculado", out var vinculado) && vinculado.GetBoolean())
            {
                ViewBag.VinculoEmail = estado.TryGetProperty("email", out var emailEl) ? emailEl.GetString() : null;
                if (estado.TryGetProperty("direitos", out var direitos) && direitos.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    ViewBag.VinculoPlano = direitos.TryGetProperty("plano", out var planoEl) ? planoEl.GetString() : null;
                    // A missing or non-integer openFinanceMax counts as 0.
                    var ofMax = direitos.TryGetProperty("openFinanceMax", out var ofEl) && ofEl.TryGetInt32(out var ofN) ? ofN : 0;
                    // A negative limit means unlimited; e.g. -1 shows "sem limite", 3 shows "3
                    // banco(s)".
                    ViewBag.VinculoOfMax = ofMax < 0 ? "sem limite" : $"{ofMax} banco(s)";
                }
            }
        }
        catch { }
        return View();
    }
}
