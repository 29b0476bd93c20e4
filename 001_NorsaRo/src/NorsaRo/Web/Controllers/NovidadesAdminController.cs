/*
 * Admin-only pages create, edit, delete, list and inspect site announcements by relaying each
 * action to the backend API. Each action builds its own HTTP client through CreateClient, which
 * attaches the signed-in user's bearer token. Successful writes store a message in TempData and
 * redirect to Index, which shows it after the redirect. Failed writes keep the user on the form
 * with the submitted model and show the API's response body as the error. Failed reads redirect to
 * Index, except Index itself, which renders an empty list instead.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.ViewModels;

namespace NorsaRo.Web.Controllers
{
    /// <summary>
    /// Controller administrativo para gerenciar anúncios de novidades
    /// </summary>
    [Authorize(Roles = "Admin")]
    public class NovidadesAdminController : Controller
    {
        /// <summary>
        /// Supplies the named "API" client; each action asks it for a fresh client.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;

        public NovidadesAdminController(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Copies the AccessToken claim into a Bearer header on the new client; with no such claim
        /// the request is sent without authorization.
        /// </summary>
        private HttpClient CreateClient()
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            return client;
        }

        /// <summary>
        /// Lista todos os anúncios
        /// </summary>
        public async Task<IActionResult> Index()
        {
            var client = CreateClient();
            var response = await client.GetAsync("api/Novidades/admin/listar");

            if (response.IsSuccessStatusCode)
            {
                var anuncios = await response.Content.ReadFromJsonAsync<List<NovidadeAnuncioViewModel>>();
                return View(anuncios ?? new List<NovidadeAnuncioViewModel>());
            }

            // The API's response body is appended so the admin sees the backend's own explanation
            // alongside the status code.
            var error = await response.Content.ReadAsStringAsync();
            TempData["Error"] = $"Erro ao carregar anúncios. Status: {response.StatusCode}. Detalhes: {error}";
            // Index renders an empty list rather than redirecting, since Index is itself the
            // redirect target and would otherwise send the browser back to itself.
            return View(new List<NovidadeAnuncioViewModel>());
        }

        /// <summary>
        /// Página de criação de anúncio
        /// </summary>
        public IActionResult Create()
        {
            // An empty model gives the create form blank fields to bind to.
            return View(new NovidadeAnuncioViewModel());
        }

        /// <summary>
        /// Processa criação de anúncio
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(NovidadeAnuncioViewModel model)
        {
            // Invalid input is returned to the form with its validation messages before any API
            // call is made.
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            var client = CreateClient();
            // The bound model is sent as the JSON request body.
            var response = await client.PostAsJsonAsync("api/Novidades/admin/criar", model);

            if (response.IsSuccessStatusCode)
            {
                TempData["Success"] = "Anúncio criado com sucesso!";
                return RedirectToAction(nameof(Index));
            }

            var error = await response.Content.ReadAsStringAsync();
            TempData["Error"] = $"Erro ao criar anúncio: {error}";
            // The submitted values are shown again so the admin can correct them without retyping.
            return View(model);
        }

        /// <summary>
        /// Página de edição de anúncio
        /// </summary>
        public async Task<IActionResult> Edit(int id)
        {
            var client = CreateClient();
            var response = await client.GetAsync($"api/Novidades/admin/{id}");

            // Every non-success status, not only 404, is reported as not found.
            if (!response.IsSuccessStatusCode)
            {
                TempData["Error"] = "Anúncio não encontrado.";
                return RedirectToAction(nameof(Index));
            }

            var anuncio = await response.Content.ReadFromJsonAsync<NovidadeAnuncioViewModel>();
            return View(anuncio);
        }

        /// <summary>
        /// Processa edição de anúncio
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Edit(int id, NovidadeAnuncioViewModel model)
        {
            if (!ModelState.IsValid)
            {
                return View(model);
            }

            var client = CreateClient();
            // The target id comes from the route, and the edited model travels as the JSON body.
            var response = await client.PutAsJsonAsync($"api/Novidades/admin/{id}", model);

            if (response.IsSuccessStatusCode)
            {
                TempData["Success"] = "Anúncio atualizado com sucesso!";
                return RedirectToAction(nameof(Index));
            }

            var error = await response.Content.ReadAsStringAsync();
            TempData["Error"] = $"Erro ao atualizar anúncio: {error}";
            return View(model);
        }

        /// <summary>
        /// Exclui anúncio
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete(int id)
        {
            var client = CreateClient();
            var response = await client.DeleteAsync($"api/Novidades/admin/{id}");

            if (response.IsSuccessStatusCode)
            {
                TempData["Success"] = "Anúncio excluído com sucesso!";
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                TempData["Error"] = $"Erro ao excluir anúncio: {error}";
            }

            // Delete redirects to Index on both outcomes; TempData carries either the success or
            // the error message there.
            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// Visualiza estatísticas de um anúncio
        /// </summary>
        public async Task<IActionResult> Stats(int id)
        {
            var client = CreateClient();
            var response = await client.GetAsync($"api/Novidades/admin/{id}/estatisticas");

            if (!response.IsSuccessStatusCode)
            {
                // Any failure sends the admin back to the list with a generic message; the API's
                // response body is not shown.
                TempData["Error"] = "Erro ao carregar estatísticas.";
                return RedirectToAction(nameof(Index));
            }

            var stats = await response.Content.ReadFromJsonAsync<NovidadeEstatisticasViewModel>();
            return View(stats);
        }
    }
}
