/*
 * Manages base subcategories through server-rendered forms, sending every read and write to the
 * API's SubcategoriaBase routes. GetClient builds a fresh client with the bearer token from the
 * user's claims, and each action and helper calls it. The create and edit forms rely on
 * PopulateLists to fill the category and Pluggy dropdowns, and it runs again whenever a form is
 * shown again, because those lists are not part of the post. Successful writes redirect to Index
 * with the category id, so the user returns to the filtered list they came from.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using NorsaRo.Web.Helpers;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Controller para gerenciamento de Subcategorias Base
/// </summary>
[Authorize]
public class SubcategoriaBaseController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<SubcategoriaBaseController> _logger;

    public SubcategoriaBaseController(
        IHttpClientFactory httpClientFactory,
        ILogger<SubcategoriaBaseController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Returns a new client on each call, with a bearer header taken only from the AccessToken
    /// claim; with no such claim the request is sent without authentication.
    /// </summary>
    private HttpClient GetClient()
    {
        var client = _httpClientFactory.CreateClient("API");
        var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (token != null)
        {
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token.Value);
        }
        return client;
    }

    /// <summary>
    /// Index - Lista subcategorias (pode filtrar por categoria via query string)
    /// </summary>
    public async Task<IActionResult> Index(short? categoriaId)
    {
        var client = GetClient();

        // A category id selects the by-category route; without one, all subcategories are listed.
        var url = categoriaId.HasValue
            ? $"api/SubcategoriaBase/ByCategory/{categoriaId}"
            : "api/SubcategoriaBase";

        var response = await client.GetAsync(url);
        var subcategorias = new List<SubcategoriaBaseDTO>();

        // After a failed call or a null body the view still gets an empty list, so Index never
        // renders a null model.
        if (response.IsSuccessStatusCode)
        {
            subcategorias = await response.Content.ReadFromJsonAsync<List<SubcategoriaBaseDTO>>()
                ?? new List<SubcategoriaBaseDTO>();
        }

        // Se filtrando por categoria, buscar nome da categoria para exibir no header
        if (categoriaId.HasValue)
        {
            var catResponse = await client.GetAsync($"api/CategoriaBase/{categoriaId}");
            if (catResponse.IsSuccessStatusCode)
            {
                var categoria = await catResponse.Content.ReadFromJsonAsync<CategoriaBaseDTO>();
                // CategoriaId and CategoriaDes are set only when the category lookup succeeds, so
                // the header can be missing even while the list is filtered.
                ViewBag.CategoriaId = categoriaId;
                ViewBag.CategoriaDes = categoria?.CategoriaBaseDes;
            }
        }

        return View(subcategorias);
    }

    /// <summary>
    /// Create - Exibe formulário de criação
    /// </summary>
    public async Task<IActionResult> Create(short? categoriaId)
    {
        // With no categoriaId the id becomes 0, which leaves no category selected and makes
        // PopulateLists skip the description lookup; new subcategories start active.
        var viewModel = new SubcategoriaBaseViewModel
        {
            CategoriaBaseId = categoriaId ?? 0,
            SubcategoriaBaseStatus = true
        };

        await PopulateLists(viewModel);

        return View(viewModel);
    }

    /// <summary>
    /// Create - Processa criação
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(SubcategoriaBaseViewModel viewModel)
    {
        if (!ModelState.IsValid)
        {
            // Dropdown lists are not posted back, so they are rebuilt before the form is shown
            // again; the same applies after an API failure below.
            await PopulateLists(viewModel);
            return View(viewModel);
        }

        var client = GetClient();
        var response = await client.PostAsJsonAsync("api/SubcategoriaBase", viewModel);

        if (response.IsSuccessStatusCode)
        {
            TempData["SuccessMessage"] = "Subcategoria Base criada com sucesso!";
            return RedirectToAction(nameof(Index), new { categoriaId = viewModel.CategoriaBaseId });
        }

        // The empty key attaches the message to the form as a whole rather than to one field.
        ModelState.AddModelError("", "Erro ao criar subcategoria base na API.");
        await PopulateLists(viewModel);

        return View(viewModel);
    }

    /// <summary>
    /// Edit - Exibe formulário de edição
    /// </summary>
    public async Task<IActionResult> Edit(short categoriaId, short subcategoriaId)
    {
        var client = GetClient();
        var response = await client.GetAsync($"api/SubcategoriaBase/{categoriaId}/{subcategoriaId}");

        if (!response.IsSuccessStatusCode)
        {
            // Both an unsuccessful API call and an empty body are answered with 404.
            return NotFound();
        }

        var subcategoria = await response.Content.ReadFromJsonAsync<SubcategoriaBaseDTO>();

        if (subcategoria == null)
        {
            return NotFound();
        }

        var viewModel = new SubcategoriaBaseViewModel
        {
            SubcategoriaBaseId = subcategoria.SubcategoriaBaseId,
            CategoriaBaseId = subcategoria.CategoriaBaseId,
            SubcategoriaBaseDes = subcategoria.SubcategoriaBaseDes,
            SubcategoriaBaseStatus = subcategoria.SubcategoriaBaseStatus,
            Icone = subcategoria.Icone,
            PluggyCategoryId = subcategoria.PluggyCategoryId
        };

        await PopulateLists(viewModel);

        return View(viewModel);
    }

    /// <summary>
    /// Edit - Processa edição
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(short categoriaId, short subcategoriaId, SubcategoriaBaseViewModel viewModel)
    {
        // The ids in the route must match those in the posted model; a mismatch gets a 404 before
        // validation or any API call.
        if (categoriaId != viewModel.CategoriaBaseId || subcategoriaId != viewModel.SubcategoriaBaseId)
        {
            return NotFound();
        }

        if (!ModelState.IsValid)
        {
            await PopulateLists(viewModel);
            return View(viewModel);
        }

        var client = GetClient();
        var response = await client.PutAsJsonAsync(
            $"api/SubcategoriaBase/{categoriaId}/{subcategoriaId}",
            viewModel);

        if (response.IsSuccessStatusCode)
        {
            TempData["SuccessMessage"] = "Subcategoria Base atualizada com sucesso!";
            return RedirectToAction(nameof(Index), new { categoriaId = viewModel.CategoriaBaseId });
        }

        ModelState.AddModelError("", "Erro ao atualizar subcategoria base na API.");
        await PopulateLists(viewModel);

        return View(viewModel);
    }

    /// <summary>
    /// Delete - Processa exclusão
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(short categoriaId, short subcategoriaId)
    {
        var client = GetClient();
        var response = await client.DeleteAsync($"api/SubcategoriaBase/{categoriaId}/{subcategoriaId}");

        if (response.IsSuccessStatusCode)
        {
            TempData["SuccessMessage"] = "Subcategoria removida com sucesso!";
        }
        else
        {
            var content = await response.Content.ReadAsStringAsync();
            // The API's response body is shown to the user as part of the error message.
            TempData["ErrorMessage"] = $"Erro ao remover subcategoria: {content}";
        }

        // Whether the delete succeeded or failed, the user returns to the list filtered by the
        // removed item's category.
        return RedirectToAction(nameof(Index), new { categoriaId });
    }

    /// <summary>
    /// Popula select lists para formulários
    /// </summary>
    private async Task PopulateLists(SubcategoriaBaseViewModel viewModel)
    {
        var client = GetClient();

        // Categorias dropdown
        var categoriasResponse = await client.GetAsync("api/CategoriaBase");
        // If the categories call fails or returns null, CategoriasList keeps whatever value the
        // model already had.
        if (categoriasResponse.IsSuccessStatusCode)
        {
            var categorias = await categoriasResponse.Content
                .ReadFromJsonAsync<List<CategoriaBaseDTO>>();
            if (categorias != null)
            {
                // Categories are ordered by description, and the model's current category is
                // preselected.
                viewModel.CategoriasList = new SelectList(
                    categorias.OrderBy(c => c.CategoriaBaseDes),
                    "CategoriaBaseId",
                    "CategoriaBaseDes",
                    viewModel.CategoriaBaseId);

                // Preenche descrição da categoria
                if (viewModel.CategoriaBaseId > 0)
                {
                    // Filled only for an id above 0; if no loaded category matches, the
                    // description is set to null.
                    viewModel.CategoriaBaseDes = categorias
                        .FirstOrDefault(c => c.CategoriaBaseId == viewModel.CategoriaBaseId)?.CategoriaBaseDes;
                }
            }
        }

        // Pluggy Categories
        viewModel.PluggyCategoriesList = await PluggyCategoryHelper.LoadPluggyCategoriesAsync(client, _logger);
    }
}
