/*
 * Shows the movements for one calendar month, with filters. Index chooses the month and year,
 * defaulting to the current date, and resolves the shared-accounts flag against a session
 * preference. It then fills the account list and the movement list with two separate API calls.
 * The date range, account, owner and shared flag go to the API in the query string, while
 * description, type and effectivation status are filtered in memory on the returned list. Both
 * loaders catch and log every exception, so the page still renders with whatever was loaded.
 */
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http.Headers;
using System.Net.Http.Json;
namespace NorsaRo.Web.Controllers;

[Authorize]
public class CalendarioController : Controller
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<CalendarioController> _logger;

    public CalendarioController(IHttpClientFactory httpClientFactory, ILogger<CalendarioController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<IActionResult> Index(
        int? mes, 
        int? ano, 
        short? contaId,
        short? ownerUsuarioId,
        string? descricao,
        string? tipo, // D=Débito, R=Receita
        bool? efetivada,
        bool? incluirCompartilhadas = null) // null = use session, true/false = save
    {
        // This is local server time, used only for the month and year defaults.
        var now = DateTime.Now;
        
        // Load from session if not specified
        if (incluirCompartilhadas == null)
        {
            // When the flag is omitted, the stored preference is used; an explicit value
            // overwrites it for later requests in the session. A missing or unparsable stored
            // value leaves the flag null, and it becomes false below.
            var savedValue = HttpContext.Session.GetString("Pref_IncluirCompartilhadas");
            if (savedValue != null && bool.TryParse(savedValue, out var parsedValue))
            {
                incluirCompartilhadas = parsedValue;
            }
        }
        else
        {
            // Save new preference
            HttpContext.Session.SetString("Pref_IncluirCompartilhadas", incluirCompartilhadas.Value ? "true" : "false");
        }
        
        // Mes and Ano are not range-checked. A month such as 13 makes the DateTime constructor in
        // LoadMovimentacoes throw, which is caught and logged, so Movimentacoes is never assigned.
        var viewModel = new CalendarioDespesasViewModel
        {
            Mes = mes ?? now.Month,
            Ano = ano ?? now.Year,
            ContaId = contaId,
            OwnerUsuarioId = ownerUsuarioId,
            Descricao = descricao,
            Tipo = tipo,
            Efetivada = efetivada,
            IncluirCompartilhadas = incluirCompartilhadas ?? false
        };

        // The two loads are independent: a failure in one does not stop the other.
        await PopulateLists(viewModel);
        await LoadMovimentacoes(viewModel);

        return View(viewModel);
    }

    private async Task PopulateLists(CalendarioDespesasViewModel viewModel)
    {
        try
        {
            // Repeats the same bearer-token setup as in LoadMovimentacoes, with a new client per
            // call.
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
            }

            // Only active accounts are requested. On failure or an exception, Contas keeps
            // whatever value the view model started with.
            var contasResponse = await client.GetAsync("api/Contas?activeOnly=true");
            if (contasResponse.IsSuccessStatusCode)
            {
                viewModel.Contas = await contasResponse.Content.ReadFromJsonAsync<List<ContaDTO>>() ?? new();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error populating lists");
        }
    }

    private async Task LoadMovimentacoes(CalendarioDespesasViewModel viewModel)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
            }

            // Carregar movimentações do mês inteiro
            var inicioMes = new DateTime(viewModel.Ano, viewModel.Mes, 1);
            // Last day of the month. For February 2024, the start is 2024-02-01, one month later
            // is 2024-03-01, and minus one day gives 2024-02-29.
            var fimMes = inicioMes.AddMonths(1).AddDays(-1);
            
            // Pass all filters to API
            var queryString = System.Web.HttpUtility.ParseQueryString(string.Empty);
            queryString["dataInicio"] = inicioMes.ToString("yyyy-MM-dd");
            queryString["dataFim"] = fimMes.ToString("yyyy-MM-dd");
            if (viewModel.ContaId.HasValue)
                queryString["contaId"] = viewModel.ContaId.ToString();
            if (viewModel.OwnerUsuarioId.HasValue)
                queryString["ownerUsuarioId"] = viewModel.OwnerUsuarioId.ToString();
            // The shared flag is always sent explicitly, even when false, unlike the optional
            // account and owner filters.
            queryString["incluirCompartilhadas"] = viewModel.IncluirCompartilhadas ? "true" : "false";
            
            var url = $"api/Movimentacoes?{queryString}";
            _logger.LogInformation($"[CALENDARIO] URL: {url}");
            var response = await client.GetAsync(url);

            if (response.IsSuccessStatusCode)
            {
                var lista = await response.Content.ReadFromJsonAsync<List<MovimentacaoDTO>>() ?? new();
                
                // Apply filters
                var query = lista.AsEnumerable();

                if (!string.IsNullOrEmpty(viewModel.Descricao))
                {
                    // Case-insensitive substring match. Movements with a null description are
                    // excluded whenever a search text is given.
                    query = query.Where(m => m.MovimentacaoDesc?.Contains(viewModel.Descricao, StringComparison.OrdinalIgnoreCase) == true);
                }

                if (!string.IsNullOrEmpty(viewModel.Tipo))
                {
                    // Type is decided by the sign of the amount, so zero-amount movements are
                    // dropped by both "D" and "R". Any other Tipo value applies no filter.
                    if (viewModel.Tipo == "D") // Débito (valor negativo)
                        query = query.Where(m => m.MovimentacaoValor < 0);
                    else if (viewModel.Tipo == "R") // Crédito/Receita (valor positivo)
                        query = query.Where(m => m.MovimentacaoValor > 0);
                }

                if (viewModel.Efetivada.HasValue)
                {
                    query = query.Where(m => 
                    {
                        // After trimming and uppercasing, only "C" or "M" count as effectivated,
                        // so " c " becomes "C" and matches. Null or any other status counts as not
                        // effectivated.
                        var status = m.MovimentacaoPosicao?.Trim().ToUpperInvariant();
                        var isEfetivada = status == "C" || status == "M";
                        return isEfetivada == viewModel.Efetivada.Value;
                    });
                }

                // ToList runs the deferred filters once, so the count logged next and the view
                // both use the same materialized list.
                viewModel.Movimentacoes = query.ToList();
                
                _logger.LogInformation($"[CALENDARIO] Found {viewModel.Movimentacoes.Count} movimentações");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading movimentacoes");
        }
    }
}
