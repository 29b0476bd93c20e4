/*
 * Serves the category screens by forwarding every read and write to a backend API through the
 * named "API" HttpClient, attaching the user's "AccessToken" claim as a Bearer header when that
 * claim exists. The Index page loads all categories, including inactive ones, and then fetches
 * movements to count how many belong to each category. The Create and Edit form actions build a
 * JSON payload from the view model. On a validation or API failure they redisplay the form with
 * messages, and PopulateListsAsync must run first because the dropdown lists are not posted back.
 * The attribute-routed /api/Categorias actions act as JSON proxies for browser scripts: they pass
 * request bodies through and relay the backend's status code and body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;

namespace NorsaRo.Web.Controllers
{
    /// <summary>
    /// Requires an authenticated user for every action, including the /api proxy routes, because
    /// the controller-level attribute also covers the attribute-routed methods.
    /// </summary>
    [Authorize]
    public class CategoriasController : Controller
    {
        /// <summary>
        /// Each action asks the factory for its own client, so the Authorization header set on one
        /// client's DefaultRequestHeaders does not carry over to other requests.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<CategoriasController> _logger;

        public CategoriasController(IHttpClientFactory httpClientFactory, ILogger<CategoriasController> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        // GET: Categorias
        public async Task<IActionResult> Index()
        {
            var client = GetClient();
            // A missing "UsuarioId" claim falls back to "0". short.Parse throws if the claim holds
            // text that is not a number or a value outside the short range, for example "40000".
            var userClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            short usuarioId = short.Parse(userClaim?.Value ?? "0");
            ViewBag.UsuarioId = usuarioId;

            // Load Pluggy Categories for dropdown
            ViewBag.PluggyCategoriesList = await Helpers.PluggyCategoryHelper.LoadPluggyCategoriesAsync(client, _logger);

            // includeInactive=true makes deactivated categories appear in the list as well, so the
            // page can show and re-enable them.
            var response = await client.GetAsync("api/Categorias?includeInactive=true");
            if (response.IsSuccessStatusCode)
            {
                // The deserialized list can be null; every later use falls back to an empty list.
                var categorias = await response.Content.ReadFromJsonAsync<List<CategoriaDTO>>();

                // Fetch movements to calculate MovimentacaoCount per category
                var movRes = await client.GetAsync("api/Movimentacoes?OcultarProjetadoFatura=true");
                // Movements stay null when their request fails, and in that case the counts are
                // left as the API returned them in the category DTOs.
                List<MovimentacaoDTO>? movimentacoes = null;
                if (movRes.IsSuccessStatusCode)
                {
                    movimentacoes = await movRes.Content.ReadFromJsonAsync<List<MovimentacaoDTO>>();

                    // Set real count
                    foreach (var categoria in categorias ?? new List<CategoriaDTO>())
                    {
                        // Counts by matching CategoriaId across the whole movement list. For
                        // example, movements with CategoriaId 3, 3 and 5 give category 3 a count
                        // of 2, category 5 a count of 1, and every other category 0.
                        categoria.MovimentacaoCount = movimentacoes?.Count(m => m.CategoriaId == categoria.CategoriaId) ?? 0;
                    }
                }

                return View(categorias ?? new List<CategoriaDTO>());
            }
            // A failed category request renders an empty list with no error message.
            return View(new List<CategoriaDTO>());
        }

        // GET: Categorias/Create
        public async Task<IActionResult> Create()
        {
            // V2 now uses modal in Index view - redirect to Index
            if (Infrastructure.UiV2ViewLocationExpander.IsV2(HttpContext))
            {
                // In the V2 UI the form lives in a modal on Index, so the standalone Create page
                // is skipped.
                return RedirectToAction(nameof(Index));
            }

            var viewModel = new CategoriaViewModel();
            // Fills the type and Pluggy dropdowns, which the view needs before it can render.
            await PopulateListsAsync(viewModel);
            return View(viewModel);
        }

        // POST: Categorias/Create
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(CategoriaViewModel viewModel)
        {
            // Posted forms carry no select lists, so they are rebuilt before the form is shown
            // again.
            if (!ModelState.IsValid)
            {
                await PopulateListsAsync(viewModel);
                return View(viewModel);
            }

            // Same client setup as GetClient, written inline.
            var client = _httpClientFactory.CreateClient("API");
            
            // Add JWT token
            var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
            }

            // POST /api/Categorias — full DTO for create; CategoriaIco is sent empty.
            var category = new
            {
                CategoriaDes = viewModel.CategoriaDes,
                CategoriaTipo = viewModel.CategoriaTipo,
                IsDeleted = false,
                CategoriaIcoGxi = viewModel.CategoriaIcoGxi ?? "bi-tag",
                IconId = viewModel.IconId,
                PluggyCategoryId = viewModel.PluggyCategoryId,
                CategoriaIco = new byte[0]
            };

            // The payload always sends IsDeleted as false and an empty CategoriaIco array, and
            // uses "bi-tag" when no icon class was chosen.
            var response = await client.PostAsJsonAsync("api/Categorias", category);

            if (response.IsSuccessStatusCode)
            {
                // TempData keeps the message across the redirect so Index can show it.
                TempData["SuccessMessage"] = "Categoria criada com sucesso!";
                return RedirectToAction(nameof(Index));
            }

            // Used as-is whenever the error body has no "message" property.
            var errorMsg = "Erro ao criar categoria.";
            try {
                // A body that is not valid JSON throws here and is handled by the catch below,
                // which shows the generic message.
                var jsonNode = await response.Content.ReadFromJsonAsync<System.Text.Json.Nodes.JsonNode>();
                if (jsonNode?["message"] != null) {
                    errorMsg = jsonNode["message"]!.ToString();
                    // A message containing "nome" in any letter case is attached to the name field
                    // so it appears next to that input; any other message is shown as a form-level
                    // error.
                    if (errorMsg.Contains("nome", StringComparison.OrdinalIgnoreCase)) {
                        ModelState.AddModelError(nameof(viewModel.CategoriaDes), errorMsg);
                    } else {
                        ModelState.AddModelError("", errorMsg);
                    }
                } else {
                    ModelState.AddModelError("", errorMsg);
                }
            } catch {
                ModelState.AddModelError("", errorMsg);
            }
            // Rebuilds the dropdowns before redisplaying the form with the API errors.
            await PopulateListsAsync(viewModel);
            return View(viewModel);
        }

        // GET: Categorias/Edit/5
        public async Task<IActionResult> Edit(short id)
        {
            // V2 now uses modal in Index view - redirect to Index
            if (Infrastructure.UiV2ViewLocationExpander.IsV2(HttpContext))
            {
                // V2 edits in a modal on Index, so this page redirects there.
                return RedirectToAction(nameof(Index));
            }

            var client = _httpClientFactory.CreateClient("API");
            
            // Add JWT token
            var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
            }

            var response = await client.GetAsync($"api/Categorias/{id}");

            // Any non-success status from the API, not only 404, becomes NotFound.
            if (!response.IsSuccessStatusCode)
                return NotFound();

            var categoria = await response.Content.ReadFromJsonAsync<CategoriaDTO>();
            if (categoria == null)
                return NotFound();

            // The view model's CategoriaStatus is the inverse of the DTO's IsDeleted, so an active
            // category shows as true.
            var viewModel = new CategoriaViewModel
            {
                CategoriaId = categoria.CategoriaId,
                CategoriaDes = categoria.CategoriaDes,
                CategoriaTipo = categoria.CategoriaTipo,
                CategoriaStatus = !categoria.IsDeleted,
                CategoriaIcoGxi = categoria.CategoriaIcoGxi,
                IconId = categoria.IconId,
                PluggyCategoryId = categoria.PluggyCategoryId
            };

            await PopulateListsAsync(viewModel);
            return View(viewModel);
        }

        // POST: Categorias/Edit/5
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(short id, CategoriaViewModel viewModel)
        {
            // The route id and the posted CategoriaId must match; otherwise the request is
            // rejected before anything is sent to the API.
            if (id != viewModel.CategoriaId)
                return NotFound();

            if (!ModelState.IsValid)
            {
                await PopulateListsAsync(viewModel);
                return View(viewModel);
            }

            var client = _httpClientFactory.CreateClient("API");
            
            // Add JWT token
            var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
            }

            // PUT /api/Categorias/{id} — full DTO for update; CategoriaIco is sent empty.
            var category = new {
                CategoriaId = viewModel.CategoriaId,
                CategoriaDes = viewModel.CategoriaDes,
                CategoriaTipo = viewModel.CategoriaTipo,
                IsDeleted = false,
                CategoriaIcoGxi = viewModel.CategoriaIcoGxi ?? "bi-tag",
                IconId = viewModel.IconId,
                PluggyCategoryId = viewModel.PluggyCategoryId,
                CategoriaIco = new byte[0]
            };

            // The PUT body has the same shape as the Create payload, plus CategoriaId.
            var response = await client.PutAsJsonAsync($"api/Categorias/{id}", category);

            if (response.IsSuccessStatusCode)
            {
                TempData["SuccessMessage"] = "Categoria atualizada com sucesso!";
                return RedirectToAction(nameof(Index));
            }

            // Error handling follows the same rules as Create, with a different fallback text.
            var errorMsg = "Erro ao atualizar categoria.";
            try {
                var jsonNode = await response.Content.ReadFromJsonAsync<System.Text.Json.Nodes.JsonNode>();
                if (jsonNode?["message"] != null) {
                    errorMsg = jsonNode["message"]!.ToString();
                    if (errorMsg.Contains("nome", StringComparison.OrdinalIgnoreCase)) {
                        ModelState.AddModelError(nameof(viewModel.CategoriaDes), errorMsg);
                    } else {
                        ModelState.AddModelError("", errorMsg);
                    }
                } else {
                    ModelState.AddModelError("", errorMsg);
                }
            } catch {
                ModelState.AddModelError("", errorMsg);
            }
            await PopulateListsAsync(viewModel);
            return View(viewModel);
        }

        // GET: Categorias/Delete/5
        public async Task<IActionResult> Delete(short id)
        {
            var client = _httpClientFactory.CreateClient("API");
            
            // Add JWT token
            var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
            }

            // Loads the category for the confirmation view; a failed request returns NotFound.
            var response = await client.GetAsync($"api/Categorias/{id}");

            if (!response.IsSuccessStatusCode)
                return NotFound();

            var categoria = await response.Content.ReadFromJsonAsync<CategoriaDTO>();
            // The view can receive null if the response body deserializes to null.
            return View(categoria);
        }

        // POST: Categorias/Delete/5
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteConfirmed(short id)
        {
            var client = _httpClientFactory.CreateClient("API");
            
            // Add JWT token
            var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
            }

            // Both success and failure redirect to Index; the outcome is reported only through the
            // TempData message.
            var response = await client.DeleteAsync($"api/Categorias/{id}");
            if (response.IsSuccessStatusCode)
            {
                TempData["SuccessMessage"] = "Categoria excluída com sucesso!";
                return RedirectToAction(nameof(Index));
            }

            TempData["ErrorMessage"] = "Erro ao excluir categoria.";
            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// Returns a new client that carries the user's access token when the claim is present, and
        /// no Authorization header otherwise.
        /// </summary>
        private HttpClient GetClient()
        {
            var client = _httpClientFactory.CreateClient("API");
            
            var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
            }

            return client;
        }

        private async Task PopulateListsAsync(CategoriaViewModel viewModel)
        {
            // The stored codes are "S" (shown as Despesa) and "E" (shown as Receita); the current
            // CategoriaTipo preselects the matching option.
            viewModel.TiposList = new SelectList(new[]
            {
                new { Value = "S", Text = "Despesa" },
                new { Value = "E", Text = "Receita" }
            }, "Value", "Text", viewModel.CategoriaTipo);

            // Load Pluggy Categories dynamically
            viewModel.PluggyCategoriesList = await Helpers.PluggyCategoryHelper.LoadPluggyCategoriesAsync(GetClient(), _logger);
        }

        #region API Endpoints for Client-Side Calls

        /// <summary>
        /// GET /api/Categorias
        /// Proxy endpoint for JavaScript fetch calls
        /// </summary>
        [HttpGet("/api/Categorias")]
        public async Task<IActionResult> GetApi([FromQuery] short? ownerUsuarioId = null, [FromQuery] bool? includeInactive = null)
        {
            var client = GetClient();
            
            // Build query string with both ownerUsuarioId and includeInactive parameters
            var queryParams = new List<string>();
            // An ownerUsuarioId of 0 is treated as absent and is not forwarded.
            if (ownerUsuarioId.HasValue && ownerUsuarioId.Value != 0)
            {
                queryParams.Add($"ownerUsuarioId={ownerUsuarioId.Value}");
            }
            if (includeInactive == true)
            {
                queryParams.Add("includeInactive=true");
            }
            // For example, ownerUsuarioId=7 with includeInactive=true gives
            // "api/Categorias?ownerUsuarioId=7&includeInactive=true". With includeInactive=false
            // and no owner, the result is plain "api/Categorias".
            var endpoint = "api/Categorias" + (queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : "");
            
            var response = await client.GetAsync(endpoint);
            
            // The body is read before the status check so it can be relayed on both success and
            // failure.
            var content = await response.Content.ReadAsStringAsync();
            
            if (response.IsSuccessStatusCode)
            {
                return Content(content, "application/json");
            }
            
            // Passes the backend's status code and body through unchanged, so scripts see the
            // API's own error.
            return StatusCode((int)response.StatusCode, content);
        }

        /// <summary>
        /// POST /api/Categorias
        /// Proxy endpoint for creating categorias from modal
        /// </summary>
        [HttpPost("/api/Categorias")]
        public async Task<IActionResult> CreateApi([FromBody] object categoriaData)
        {
            // Logs the whole incoming body at Information level.
            _logger.LogInformation("[CreateApi] Received categoria data: {Data}", System.Text.Json.JsonSerializer.Serialize(categoriaData));
            var client = _httpClientFactory.CreateClient("API");
            
            // Add JWT token
            var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
            }

            // The body is forwarded as it was received, without being mapped to a DTO, so any
            // fields the script sends reach the API.
            var response = await client.PostAsJsonAsync("api/Categorias", categoriaData);
            
            _logger.LogInformation("[CreateApi] API response status: {Status}", response.StatusCode);
            
            if (response.IsSuccessStatusCode)
            {
                // On success the response is deserialized into CategoriaDTO and serialized again,
                // so only properties present on that DTO reach the caller.
                var created = await response.Content.ReadFromJsonAsync<CategoriaDTO>();
                return Ok(created);
            }
            
            // On failure the raw error text is logged and relayed with the API's status code.
            var errorBody = await response.Content.ReadAsStringAsync();
            _logger.LogError("[CreateApi] API error: {Error}", errorBody);
            return StatusCode((int)response.StatusCode, errorBody);
        }

        /// <summary>
        /// PUT /api/Categorias/{id}
        /// Proxy endpoint for updating categorias
        /// </summary>
        [HttpPut("/api/Categorias/{id}")]
        public async Task<IActionResult> UpdateApi(short id, [FromBody] object categoriaData)
        {
            var client = _httpClientFactory.CreateClient("API");
            
            // Add JWT token
            var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
            }

            // The body is passed through in the same way as in CreateApi.
            var response = await client.PutAsJsonAsync($"api/Categorias/{id}", categoriaData);
            
            var content = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                // An empty response body is treated as success.
                return !string.IsNullOrWhiteSpace(content)
                    ? Content(content, "application/json")
                    : Ok();
            }
            
            return StatusCode((int)response.StatusCode, content);
        }

        /// <summary>
        /// PUT /api/Categorias/{categoriaId}/toggle
        /// Explicit proxy for toggling a category's active state.
        /// </summary>
        [HttpPut("/api/Categorias/{categoriaId}/toggle")]
        public async Task<IActionResult> ToggleCategoria(short categoriaId)
        {
            // Toggle diagnostics are logged at Warning level, so they appear even with stricter
            // log filters.
            _logger.LogWarning("[WEB TOGGLE DEBUG] Forwarding toggle for CatID: {CatID}", categoriaId);
            var client = _httpClientFactory.CreateClient("API");
            
            var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
            }
            else 
            {
                // The request is still sent without an Authorization header, and whatever status
                // the API returns is relayed.
                _logger.LogWarning("[WEB TOGGLE DEBUG] NO ACCESS TOKEN FOUND IN WEB USER CLAIMS!");
            }

            // Sends no body; the API decides the new active state from the category id alone.
            var response = await client.PutAsync($"api/Categorias/{categoriaId}/toggle", null);
            
            _logger.LogWarning("[WEB TOGGLE DEBUG] API returned: {Status}", response.StatusCode);
            if (response.IsSuccessStatusCode)
            {
                // Any success status is reported as an empty 200, and the API's response body is
                // not read.
                return Ok();
            }
            
            var errorContent = await response.Content.ReadAsStringAsync();
            _logger.LogWarning("[WEB TOGGLE DEBUG] API Error Body: {Error}", errorContent);
            // On failure the API's status and error text are logged and passed back to the script.
            return StatusCode((int)response.StatusCode, errorContent);
        }
        #endregion
    }
}
