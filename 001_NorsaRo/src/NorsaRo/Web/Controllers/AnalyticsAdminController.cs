/*
 * Builds an admin dashboard page from two independent sources: metrics from GoogleAnalyticsService
 * for the last 30 days and a list of recent device users from the backend API. Each source has its
 * own try/catch, so a failure in one leaves the other's data in place. Failures degrade to empty
 * lists, and the API side also records an ErrorMessage on the view model.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Services;
using NorsaRo.Web.Controllers;
using System.Net.Http.Headers;
using System.Text.Json;

namespace NorsaRo.Web.Controllers
{
    /// <summary>
    /// Only users in the Admin role reach this dashboard.
    /// </summary>
    [Authorize(Roles = "Admin")]
    public class AnalyticsAdminController : Controller
    {
        private readonly GoogleAnalyticsService _analyticsService;
        private readonly IHttpClientFactory _httpClientFactory;

        public AnalyticsAdminController(GoogleAnalyticsService analyticsService, IHttpClientFactory httpClientFactory)
        {
            _analyticsService = analyticsService;
            _httpClientFactory = httpClientFactory;
        }

        public async Task<IActionResult> Index()
        {
            var viewModel = new AnalyticsDashboardViewModel();
            
            try
            {
                // Tenta obter os dados do GA4 de forma independente
                try
                {
                    // The date range is passed as the strings "30daysAgo" and "today"; a null
                    // result becomes an empty list.
                    var metrics = await _analyticsService.GetActiveUsersAsync("30daysAgo", "today");
                    viewModel.GaMetrics = metrics ?? new List<GoogleAnalyticsService.MetricData>();
                }
                catch (Exception)
                {
                    // Analytics failures set no ErrorMessage; the view just receives an empty
                    // metrics list.
                    viewModel.GaMetrics = new List<GoogleAnalyticsService.MetricData>();
                }

                // Tenta buscar últimos acessos da API de forma independente
                try
                {
                    var client = _httpClientFactory.CreateClient("API");
                    // The token is optional here; without it the request goes out with no
                    // Authorization header.
                    var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
                    if (!string.IsNullOrEmpty(token))
                    {
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    }

                    // The leading slash resolves the path from the root of the client's base
                    // address, discarding any path segment the base address may have.
                    var response = await client.GetAsync("/api/Admin/devices-usuarios");

                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        var recentUsers = JsonSerializer.Deserialize<List<RecentUserDTO>>(content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        viewModel.RecentUsers = recentUsers ?? new List<RecentUserDTO>();
                    }
                    else
                    {
                        // RecentUsers keeps its empty-list initializer on this path.
                        viewModel.ErrorMessage = $"Erro ao buscar usuários da API (HTTP {(int)response.StatusCode})";
                    }
                }
                catch (Exception ex)
                {
                    viewModel.ErrorMessage = "Erro ao conectar com a API: " + ex.Message;
                    viewModel.RecentUsers = new List<RecentUserDTO>();
                }
            }
            catch (Exception ex)
            {
                viewModel.ErrorMessage = "Erro geral: " + ex.Message;
            }

            return View(viewModel);
        }
    }

    public class AnalyticsDashboardViewModel
    {
        public IEnumerable<GoogleAnalyticsService.MetricData> GaMetrics { get; set; } = new List<GoogleAnalyticsService.MetricData>();
        public List<RecentUserDTO> RecentUsers { get; set; } = new List<RecentUserDTO>();
        public string? ErrorMessage { get; set; }
    }

    /// <summary>
    /// Filled from the API's JSON using case-insensitive property matching.
    /// </summary>
    public class RecentUserDTO
    {
        public short UsuarioId { get; set; }
        public string UsuarioNome { get; set; }
        public string UsuarioEmail { get; set; }
        public short DeviceType { get; set; }
        public string AppVersion { get; set; }
        public DateTime DeviceUsuarioUltimoAcesso { get; set; }
    }
}
