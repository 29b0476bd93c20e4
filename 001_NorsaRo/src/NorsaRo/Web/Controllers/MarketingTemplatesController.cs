/*
 * Admin-only screens for creating, listing, editing and deleting marketing templates, with every
 * action going through the API's api/MarketingTemplates endpoints. CreateClient builds the "API"
 * client with the signed-in user's bearer token, and each action calls it before making its
 * request. Form posts validate the model first and redisplay the form with an error when the API
 * rejects a create or update; successful writes redirect to the list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;
using Microsoft.Extensions.Configuration;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Net.Http.Json;

namespace NorsaRo.Web.Controllers;

[Authorize(Roles = "Admin")]
public class MarketingTemplatesController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;

    public MarketingTemplatesController(IHttpClientFactory httpClientFactory, IConfiguration configuration)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
    }

    private HttpClient CreateClient()
    {
        var client = _httpClientFactory.CreateClient("API");
        // Repassa o Bearer do usuário autenticado, se houver.
        var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (token != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        return client;
    }

    public async Task<IActionResult> Index()
    {
        var client = CreateClient();
        // GetFromJsonAsync throws on a non-success status, so an API error here surfaces as an
        // exception rather than an empty list.
        var templates = await client.GetFromJsonAsync<List<MarketingTemplateDTO>>("api/MarketingTemplates");
        return View(templates);
    }

    public IActionResult Create()
    {
        return View();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Create(MarketingTemplateDTO template)
    {
        if (ModelState.IsValid)
        {
            var client = CreateClient();
            var response = await client.PostAsJsonAsync("api/MarketingTemplates", template);
            if (response.IsSuccessStatusCode)
            {
                return RedirectToAction(nameof(Index));
            }
            ModelState.AddModelError("", "Erro ao criar template.");
        }
        return View(template);
    }

    public async Task<IActionResult> Edit(int id)
    {
        var client = CreateClient();
        var template = await client.GetFromJsonAsync<MarketingTemplateDTO>($"api/MarketingTemplates/{id}");
        // NotFound is returned when the body deserializes to null; a 404 status from the API
        // throws inside GetFromJsonAsync before this check is reached.
        if (template == null) return NotFound();
        return View(template);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(int id, MarketingTemplateDTO template)
    {
        // Rejects a form whose body Id differs from the route id, so the PUT cannot target one
        // template with another's data.
        if (id != template.Id) return BadRequest();
        if (ModelState.IsValid)
        {
            var client = CreateClient();
            var response = await client.PutAsJsonAsync($"api/MarketingTemplates/{id}", template);
            if (response.IsSuccessStatusCode)
            {
                return RedirectToAction(nameof(Index));
            }
            ModelState.AddModelError("", "Erro ao atualizar template.");
        }
        return View(template);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(int id)
    {
        var client = CreateClient();
        // The delete response is not checked; the user returns to the list either way and will
        // still see the template there if the API refused.
        await client.DeleteAsync($"api/MarketingTemplates/{id}");
        return RedirectToAction(nameof(Index));
    }
}
