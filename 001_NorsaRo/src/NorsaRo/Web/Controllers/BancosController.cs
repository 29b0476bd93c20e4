/*
 * Admin-only MVC controller that lists, creates and edits bank records by calling a backend HTTP
 * API instead of using storage directly. Every action gets its client from GetClient, which
 * attaches the signed-in user's AccessToken claim as a bearer header. Create and Edit turn the
 * form view model into anonymous JSON payloads and read any uploaded icon into a byte array. Edit
 * first fetches the stored record so that an unchanged icon is sent back, and it sends import
 * settings per account type ("C" and "R") with their formats joined by commas. A successful save
 * redirects to Index with a TempData message, and a failed one shows the form again with a model
 * error.
 */
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http.Headers;
using System.Net.Http.Json;
namespace NorsaRo.Web.Controllers;

/// <summary>
/// The role restriction covers every action in the class, GET and POST alike.
/// </summary>
[Authorize(Roles = "Admin")]
public class BancosController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<BancosController> _logger;

    public BancosController(IHttpClientFactory httpClientFactory, ILogger<BancosController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Builds a new client from the named "API" registration on each call. If the user has no
    /// "AccessToken" claim, the request goes out with no Authorization header.
    /// </summary>
    private HttpClient GetClient()
    {
        var client = _httpClientFactory.CreateClient("API");
        var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (token != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
        }
        return client;
    }

    // GET: Bancos
    public async Task<IActionResult> Index()
    {
        var client = GetClient();
        var response = await client.GetAsync("api/Bancos");

        // Any non-success status, including an authorization failure, renders an empty list, so an
        // API error looks the same as having no banks.
        if (response.IsSuccessStatusCode)
        {
            var bancos = await response.Content.ReadFromJsonAsync<List<BancoDTO>>();
            // A JSON body of null also falls back to an empty list, so the view never receives a
            // null model.
            return View(bancos ?? new List<BancoDTO>());
        }

        return View(new List<BancoDTO>());
    }

    // GET: Bancos/Create
    public IActionResult Create()
    {
        return View(new BancoViewModel());
    }

    // POST: Bancos/Create
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(BancoViewModel viewModel)
    {
        // Invalid input goes back to the form without any API call.
        if (!ModelState.IsValid)
        {
            return View(viewModel);
        }

        var client = GetClient();

        // Convert IconFile to byte array
        byte[]? iconBytes = null;
        // The whole upload is buffered in memory. With no file, the payload below sends an empty
        // array rather than null.
        if (viewModel.IconFile != null)
        {
            using var ms = new MemoryStream();
            await viewModel.IconFile.CopyToAsync(ms);
            iconBytes = ms.ToArray();
        }

        // The create payload leaves out BancoId, the Pluggy connector ids, CNPJ, LogoUrl and the
        // import configurations, which only Edit sends. A null prompt becomes "" and a null
        // provider becomes "LOCAL", the same defaults Edit applies.
        var bancoDto = new
        {
            viewModel.BancoNome,
            viewModel.BancoStatus,
            viewModel.BancoPadrao,
            viewModel.BancoRanking,
            viewModel.BancoPluggyHabilitado,
            viewModel.BancoImportacaoTipo,
            BancoPrompt = viewModel.BancoPrompt ?? "",
            BancoLlmProvider = viewModel.BancoLlmProvider ?? "LOCAL",
            BancoIcone = iconBytes ?? new byte[0]
        };

        var response = await client.PostAsJsonAsync("api/Bancos", bancoDto);

        if (response.IsSuccessStatusCode)
        {
            TempData["SuccessMessage"] = "Banco criado com sucesso!";
            return RedirectToAction(nameof(Index));
        }

        // The empty key makes this a summary-level error. Unlike Edit, the API's response body is
        // neither logged nor shown.
        ModelState.AddModelError("", "Erro ao criar banco na API.");
        return View(viewModel);
    }

    // GET: Bancos/Edit/5
    public async Task<IActionResult> Edit(short id)
    {
        var client = GetClient();
        // Every non-success status, not only 404, is turned into NotFound.
        var response = await client.GetAsync($"api/Bancos/{id}");

        if (!response.IsSuccessStatusCode)
        {
            return NotFound();
        }

        var banco = await response.Content.ReadFromJsonAsync<BancoDTO>();
        if (banco == null)
        {
            return NotFound();
        }

        // IconBase64 stays null when the stored icon is missing or empty, so the view can tell
        // that there is no image to show.
        var viewModel = new BancoViewModel
        {
            BancoId = banco.BancoId,
            BancoNome = banco.BancoNome,
            BancoStatus = banco.BancoStatus,
            BancoPadrao = banco.BancoPadrao,
            BancoRanking = banco.BancoRanking,
            BancoPluggyHabilitado = banco.BancoPluggyHabilitado,
            PluggyConnectorId = banco.PluggyConnectorId,
            PluggyConnectorIdPJ = banco.PluggyConnectorIdPJ,
            BancoCNPJ = banco.BancoCNPJ,
            LogoUrl = banco.LogoUrl,
            BancoImportacaoTipo = banco.BancoImportacaoTipo,
            BancoPrompt = banco.BancoPrompt,
            BancoLlmProvider = banco.BancoLlmProvider ?? "LOCAL",
            IconBase64 = banco.BancoIcone != null && banco.BancoIcone.Length > 0
                ? Convert.ToBase64String(banco.BancoIcone)
                : null
        };
        
        // Map import configurations
        var ccConfig = banco.BancoImportacoes?.FirstOrDefault(c => c.ContaTipo == "C");
        // Only the first configuration for each ContaTipo is used. Formatos is split on commas
        // without trimming, so "OFX,CSV" becomes ["OFX","CSV"]. A configuration with empty
        // Formatos is skipped entirely, along with its layout and prompt.
        if (ccConfig != null && !string.IsNullOrEmpty(ccConfig.Formatos))
        {
            viewModel.FormatosCC = ccConfig.Formatos.Split(',').ToList();
            viewModel.CsvLayoutCC = ccConfig.CsvLayout;
            viewModel.CsvSignConventionCC = ccConfig.CsvSignConvention;
            viewModel.AiPromptCC = ccConfig.AiPrompt;
        }

        var crConfig = banco.BancoImportacoes?.FirstOrDefault(c => c.ContaTipo == "R");
        if (crConfig != null && !string.IsNullOrEmpty(crConfig.Formatos))
        {
            viewModel.FormatosCR = crConfig.Formatos.Split(',').ToList();
            viewModel.CsvLayoutCR = crConfig.CsvLayout;
            viewModel.CsvSignConventionCR = crConfig.CsvSignConvention;
            viewModel.AiPromptCR = crConfig.AiPrompt;
        }

        return View(viewModel);
    }

    // POST: Bancos/Edit/5
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(short id, BancoViewModel viewModel)
    {
        // The route id must match the posted BancoId; a mismatch returns NotFound before
        // validation.
        if (id != viewModel.BancoId)
        {
            return NotFound();
        }

        if (!ModelState.IsValid)
        {
            return View(viewModel);
        }

        var client = GetClient();

        // Check if new file is uploaded
        var response = await client.GetAsync($"api/Bancos/{id}");
        // The GET above runs even when a file was uploaded, but its body is read only when there
        // is no new file, so the stored icon is kept. If that GET fails and no file came in,
        // iconBytes stays null and an empty array is sent.
        byte[]? iconBytes = null;
        
        if (viewModel.IconFile != null)
        {
            using var ms = new MemoryStream();
            await viewModel.IconFile.CopyToAsync(ms);
            iconBytes = ms.ToArray();
        }
        else if (response.IsSuccessStatusCode)
        {
            var existingBanco = await response.Content.ReadFromJsonAsync<BancoDTO>();
            iconBytes = existingBanco?.BancoIcone;
        }

        // BancoImportacaos is a List<object> so that both anonymous configuration objects can be
        // added after the payload exists. The property is read-only, but the list itself can still
        // be changed.
        var bancoDto = new
        {
            viewModel.BancoId,
            viewModel.BancoNome,
            viewModel.BancoStatus,
            viewModel.BancoPadrao,
            viewModel.BancoRanking,
            viewModel.BancoPluggyHabilitado,
            viewModel.PluggyConnectorId,
            viewModel.PluggyConnectorIdPJ,
            viewModel.BancoCNPJ,
            viewModel.LogoUrl,
            viewModel.BancoImportacaoTipo,
            BancoPrompt = viewModel.BancoPrompt ?? "",
            BancoLlmProvider = viewModel.BancoLlmProvider ?? "LOCAL",
            BancoIcone = iconBytes ?? new byte[0],
            BancoImportacaos = new List<object>()
        };

        // Add import configurations
        if (viewModel.FormatosCC != null && viewModel.FormatosCC.Any())
        {
            // A configuration is added only when at least one format is selected. An account type
            // with no formats is simply absent from the list sent to the API.
            bancoDto.BancoImportacaos.Add(new
            {
                BancoId = viewModel.BancoId,
                ContaTipo = "C",
                Formatos = string.Join(",", viewModel.FormatosCC),
                CsvLayout = viewModel.CsvLayoutCC,
                CsvSignConvention = viewModel.CsvSignConventionCC,
                AiPrompt = viewModel.AiPromptCC
            });
        }
        
        if (viewModel.FormatosCR != null && viewModel.FormatosCR.Any())
        {
            bancoDto.BancoImportacaos.Add(new
            {
                BancoId = viewModel.BancoId,
                ContaTipo = "R",
                Formatos = string.Join(",", viewModel.FormatosCR),
                CsvLayout = viewModel.CsvLayoutCR,
                CsvSignConvention = viewModel.CsvSignConventionCR,
                AiPrompt = viewModel.AiPromptCR
            });
        }

        var updateResponse = await client.PutAsJsonAsync($"api/Bancos/{id}", bancoDto);

        if (updateResponse.IsSuccessStatusCode)
        {
            TempData["SuccessMessage"] = "Banco atualizado com sucesso!";
            return RedirectToAction(nameof(Index));
        }
        
        // The raw API error body is logged and also copied into the model error shown to the user.
        var errorContent = await updateResponse.Content.ReadAsStringAsync();
        _logger.LogError($"Erro ao atualizar banco: Status {updateResponse.StatusCode}. Detalhes: {errorContent}");
        ModelState.AddModelError("", $"Erro na API: {updateResponse.StatusCode} - {errorContent}");
        return View(viewModel);
    }
}
