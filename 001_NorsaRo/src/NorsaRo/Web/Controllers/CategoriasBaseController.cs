/*
 * Lists, creates, edits and deletes base categories by passing each action to the
 * "api/CategoriaBase" endpoints of a named HTTP client, with no storage of its own. Every request
 * goes through GetClient, which sends the signed-in user's AccessToken claim as a bearer token.
 * Every form view is rendered only after PopulateListsAsync fills the type and external-category
 * dropdowns, even when validation or the API call fails. Successful writes redirect to Index with
 * a TempData message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.Json;
using NorsaRo.Web.Helpers;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;

namespace NorsaRo.Web.Controllers
{
    /// <summary>Controller para gerenciar categorias base (consome a API NorsaRo).</summary>
    [Authorize]
    public class CategoriasBaseController : Controller
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<CategoriasBaseController> _logger;

        public CategoriasBaseController(
            IHttpClientFactory httpClientFactory,
            ILogger<CategoriasBaseController> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        /// <summary>
        /// Creates a client from the factory's "API" registration on each call and attaches the
        /// token from the user's claims. If the claim is absent, the request goes out without an
        /// Authorization header and the API decides the outcome.
        /// </summary>
        private HttpClient GetClient()
        {
            var client = _httpClientFactory.CreateClient("API");
            var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessToken != null)
            {
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken.Value);
            }
            return client;
        }

        public async Task<IActionResult> Index()
        {
            var client = GetClient();

            var response = await client.GetAsync("api/CategoriaBase");
            // Any non-success status, such as 401 or 500, shows an empty list rather than an error
            // page.
            if (response.IsSuccessStatusCode)
            {
                var categorias = await response.Content.ReadFromJsonAsync<List<CategoriaBaseDTO>>();
                // A null body, such as the JSON literal null, also falls back to an empty list, so
                // the view never receives a null model.
                return View(categorias ?? new List<CategoriaBaseDTO>());
            }

            return View(new List<CategoriaBaseDTO>());
        }

        public async Task<IActionResult> Create()
        {
            var viewModel = new CategoriaBaseViewModel();
            await PopulateListsAsync(viewModel);
            return View(viewModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(CategoriaBaseViewModel viewModel)
        {
            // Invalid input skips the API call entirely. The dropdown lists must be filled again
            // because they are rebuilt on every request.
            if (!ModelState.IsValid)
            {
                await PopulateListsAsync(viewModel);
                return View(viewModel);
            }

            var client = GetClient();
            var response = await client.PostAsJsonAsync("api/CategoriaBase", viewModel);

            if (response.IsSuccessStatusCode)
            {
                TempData["SuccessMessage"] = "Categoria Base criada com sucesso!";
                return RedirectToAction(nameof(Index));
            }

            var errorMsg = "Erro ao criar categoria base na API.";
            try
            {
                // Tries to read a JSON error body with a "message" property. A message containing
                // "nome" (in any case) is attached to the CategoriaBaseDes field so it appears
                // beside that input; any other message becomes a summary error. For example, "Já
                // existe categoria com esse nome" lands on CategoriaBaseDes.
                var errorObj = await response.Content.ReadFromJsonAsync<JsonNode>();
                if (errorObj?["message"] != null)
                {
                    errorMsg = errorObj["message"]!.ToString();
                    if (errorMsg.Contains("nome", StringComparison.OrdinalIgnoreCase))
                        ModelState.AddModelError(nameof(viewModel.CategoriaBaseDes), errorMsg);
                    else
                        ModelState.AddModelError(string.Empty, errorMsg);
                }
                else
                {
                    ModelState.AddModelError(string.Empty, errorMsg);
                }
            }
            catch
            {
                // Reached when ReadFromJsonAsync throws, for example on a body that is not valid
                // JSON; the generic message is shown instead.
                ModelState.AddModelError(string.Empty, errorMsg);
            }

            await PopulateListsAsync(viewModel);
            return View(viewModel);
        }

        public async Task<IActionResult> Edit(short id)
        {
            var client = GetClient();

            var response = await client.GetAsync($"api/CategoriaBase/{id}");
            // A failed lookup and an empty body both map to 404.
            if (!response.IsSuccessStatusCode)
                return NotFound();

            var dto = await response.Content.ReadFromJsonAsync<CategoriaBaseDTO>();
            if (dto == null)
                return NotFound();

            // Copies the DTO fields into the view model one by one. A field added to both types
            // must also be added here, or it will be missing from the edit form.
            var viewModel = new CategoriaBaseViewModel
            {
                CategoriaBaseId = dto.CategoriaBaseId,
                CategoriaBaseDes = dto.CategoriaBaseDes,
                CategoriaBaseStatus = dto.CategoriaBaseStatus,
                CategoriaBaseTipo = dto.CategoriaBaseTipo,
                IconId = dto.IconId,
                Icone = dto.Icone,
                PluggyCategoryId = dto.PluggyCategoryId
            };

            await PopulateListsAsync(viewModel);
            return View(viewModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(short id, CategoriaBaseViewModel viewModel)
        {
            // The route id must match the posted CategoriaBaseId. A mismatch returns 404 without
            // calling the API.
            if (id != viewModel.CategoriaBaseId)
                return NotFound();

            if (!ModelState.IsValid)
            {
                await PopulateListsAsync(viewModel);
                return View(viewModel);
            }

            var client = GetClient();
            var response = await client.PutAsJsonAsync($"api/CategoriaBase/{id}", viewModel);

            if (response.IsSuccessStatusCode)
            {
                TempData["SuccessMessage"] = "Categoria Base atualizada com sucesso!";
                return RedirectToAction(nameof(Index));
            }

            // Uses the same error mapping as Create, with a fallback message specific to updates.
            var errorMsg = "Erro ao atualizar categoria base na API.";
            try
            {
                var errorObj = await response.Content.ReadFromJsonAsync<JsonNode>();
                if (errorObj?["message"] != null)
                {
                    errorMsg = errorObj["message"]!.ToString();
                    if (errorMsg.Contains("nome", StringComparison.OrdinalIgnoreCase))
                        ModelState.AddModelError(nameof(viewModel.CategoriaBaseDes), errorMsg);
                    else
                        ModelState.AddModelError(string.Empty, errorMsg);
                }
                else
                {
                    ModelState.AddModelError(string.Empty, errorMsg);
                }
            }
            catch
            {
                ModelState.AddModelError(string.Empty, errorMsg);
            }

            await PopulateListsAsync(viewModel);
            return View(viewModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete(short id)
        {
            var client = GetClient();
            // Both outcomes redirect to Index, and the result is carried in TempData.
            var response = await client.DeleteAsync($"api/CategoriaBase/{id}");

            if (response.IsSuccessStatusCode)
            {
                TempData["SuccessMessage"] = "Categoria removida com sucesso!";
            }
            else
            {
                // The raw response body, whatever its format, is placed into the error message.
                var error = await response.Content.ReadAsStringAsync();
                TempData["ErrorMessage"] = $"Erro ao remover categoria: {error}";
            }

            return RedirectToAction(nameof(Index));
        }

        private async Task PopulateListsAsync(CategoriaBaseViewModel viewModel)
        {
            // Offers two fixed type options, "S" shown as Despesa and "E" as Receita, with the
            // current CategoriaBaseTipo preselected.
            viewModel.TiposList = new SelectList(new[]
            {
                new { Value = "S", Text = "Despesa" },
                new { Value = "E", Text = "Receita" }
            }, "Value", "Text", viewModel.CategoriaBaseTipo);

            // Passes a new client from GetClient, so the helper's request carries the same bearer
            // token; the helper also receives this controller's logger.
            viewModel.PluggyCategoriesList = await PluggyCategoryHelper
                .LoadPluggyCategoriesAsync(GetClient(), _logger);
        }
    }
}
