/*
 * Lets users in the Admin or Suporte role list uploaded support database files, download one, and
 * view a comparison report for one. Each action forwards its request to the backend through the
 * named "API" HTTP client, with the signed-in user's AccessToken claim sent as a bearer token.
 * Every action builds its own client through CreateClient. Failures become an error message in
 * TempData, and Download and Compare then redirect back to Index.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;
using System.Net.Http.Json;
using System.Net.Http.Headers;

namespace NorsaRo.Web.Controllers;

[Authorize(Roles = "Admin,Suporte")]
public class SupportAdminController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;

    public SupportAdminController(IHttpClientFactory httpClientFactory)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Creates a new named client on each call, and if the user has no AccessToken claim the
    /// request is sent without an Authorization header.
    /// </summary>
    private HttpClient CreateClient()
    {
        var client = _httpClientFactory.CreateClient("API");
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
        var response = await client.GetAsync("api/Support/list-uploads");

        if (response.IsSuccessStatusCode)
        {
            var model = await response.Content.ReadFromJsonAsync<List<SupportDatabaseFileDTO>>();
            // A JSON body of literal null renders an empty list instead of passing null to the
            // view.
            return View(model ?? new List<SupportDatabaseFileDTO>());
        }

        TempData["Error"] = "Erro ao carregar lista de arquivos.";
        return View(new List<SupportDatabaseFileDTO>());
    }

    public async Task<IActionResult> Download(string fileId, string fileName)
    {
        var client = CreateClient();
        var response = await client.GetAsync($"api/Support/download/{fileId}");

        if (response.IsSuccessStatusCode)
        {
            var stream = await response.Content.ReadAsStreamAsync();
            var downloadName = fileName;
            
            // Names ending in .zip, in any letter case, are offered with a .sqlite extension, so
            // "backup.ZIP" becomes "backup.sqlite". The response body itself is streamed unchanged
            // under the SQLite content type.
            if (downloadName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                 downloadName = Path.ChangeExtension(downloadName, ".sqlite");
            }

            return File(stream, "application/x-sqlite3", downloadName);
        }

        TempData["Error"] = "Erro ao baixar arquivo.";
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> Compare(string fileId)
    {
        var client = CreateClient();
        client.Timeout = TimeSpan.FromMinutes(5); // Long timeout for comparison
        try
        {
            var response = await client.GetAsync($"api/Support/compare-db/{fileId}");

            if (response.IsSuccessStatusCode)
            {
                var jsonStr = await response.Content.ReadAsStringAsync();

                // The view gets both the raw JSON string and a parsed JsonElement, so it can use
                // either form.
                ViewBag.ReportJson = jsonStr;

                var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var reportObj = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(jsonStr);
                ViewBag.Report = reportObj;

                return View();
            }

            var err = await response.Content.ReadAsStringAsync();
            TempData["Error"] = $"Erro na comparação: {response.StatusCode} - {err}";
        }
        catch (Exception ex)
        {
            TempData["Error"] = "Erro ao executar comparação: " + ex.Message;
        }

        return RedirectToAction(nameof(Index));
    }
}
