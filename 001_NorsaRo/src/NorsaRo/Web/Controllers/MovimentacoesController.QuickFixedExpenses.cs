/*
 * Serves a quick setup form for fixed expenses by relaying to a backend API. The GET action
 * fetches active accounts, categories and subcategories and renders them in a view model. The POST
 * action forwards a batch of expenses as JSON and turns the API's reply into a small JSON object
 * with a success flag. Both actions create the named "API" client and attach the "AccessToken"
 * claim as a Bearer header when the user has one.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace NorsaRo.Web.Controllers;

public partial class MovimentacoesController : Controller
{
    /// <summary>
    /// Exibe a tela de configuração rápida de despesas fixas
    /// </summary>
    /// <param name="isOnboarding">Indica se o usuário está sendo direcionado do onboarding</param>
    /// <param name="returnUrl">URL para redirecionar após salvar</param>
    /// <returns>View com formulário de despesas fixas</returns>
    [HttpGet]
    public async Task<IActionResult> QuickFixedExpenses(bool isOnboarding = false, string? returnUrl = null)
    {
        // The model is built first so the view can still be rendered, with its lists left at their
        // defaults, if loading fails.
        QuickFixedExpenseViewModel viewModel = new()
        {
            IsOnboarding = isOnboarding,
            ReturnUrl = returnUrl
        };

        HttpClient client = _httpClientFactory.CreateClient("API");
        // Add authentication token
        Claim? accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        // Without the claim, the requests go out with no Authorization header, and any non-success
        // reply simply leaves that list unset.
        if (accessTokenClaim != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                accessTokenClaim.Value);
        }

        try
        {
            // Buscar dados de Contas, Categorias e Subcategorias em paralelo
            Task<HttpResponseMessage> contasTask = client.GetAsync("api/Contas?activeOnly=true");
            Task<HttpResponseMessage> categoriasTask = client.GetAsync("api/Categorias?activeOnly=true");
            Task<HttpResponseMessage> subcategoriasTask = client.GetAsync("api/Subcategorias?activeOnly=true");

            // WhenAll rethrows a failure from any of the three requests, which sends control to
            // the catch below.
            await Task.WhenAll(contasTask, categoriasTask, subcategoriasTask);

            // Reading Result does not block here because WhenAll has already finished. Each list
            // is checked on its own, so one failing endpoint does not blank the others.
            if (contasTask.Result.IsSuccessStatusCode)
            {
                // A body that deserializes to null becomes an empty list.
                viewModel.Contas = await contasTask.Result.Content.ReadFromJsonAsync<List<ContaDTO>>() ?? [];
            }

            if (categoriasTask.Result.IsSuccessStatusCode)
            {
                viewModel.Categorias = await categoriasTask.Result.Content.ReadFromJsonAsync<List<CategoriaDTO>>() ?? [];
            }

            if (subcategoriasTask.Result.IsSuccessStatusCode)
            {
                viewModel.Subcategorias = await subcategoriasTask.Result.Content.ReadFromJsonAsync<List<SubcategoriaDTO>>() ?? [];
            }
        }
        catch (Exception ex)
        {
            // Lists read before the exception are kept, and the page still renders with the error
            // message.
            _logger.LogError(ex, "[WEB] Error loading data for QuickFixedExpenses");
            ViewBag.Error = "Erro ao carregar dados.";
        }

        return View(viewModel);
    }

    /// <summary>
    /// Processa o formulário de despesas fixas em lote
    /// </summary>
    /// <param name="request">DTO com as despesas fixas a serem criadas</param>
    /// <param name="returnUrl">URL para redirecionar após salvar</param>
    /// <returns>JSON com o resultado</returns>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> QuickFixedExpenses([FromBody] BatchQuickFixedExpenseRequestDTO request, string? returnUrl = null)
    {
        try
        {
            HttpClient client = _httpClientFactory.CreateClient("API");
            // Add authentication token
            Claim? accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Bearer",
                    accessTokenClaim.Value);
            }

            _logger.LogInformation("[WEB] Sending {Count} fixed expenses to API", request.Despesas.Count);

            // The request DTO is serialized and sent unchanged.
            HttpResponseMessage response = await client.PostAsJsonAsync("api/Movimentacoes/BatchQuickFixedExpenses", request);

            if (response.IsSuccessStatusCode)
            {
                BatchQuickFixedExpenseResponseDTO? result = await response.Content.ReadFromJsonAsync<BatchQuickFixedExpenseResponseDTO>();

                // A success status whose body deserializes to null falls through to the generic
                // reply at the end.
                if (result != null)
                {
                    _logger.LogInformation("[WEB] Batch creation completed: {Created} created, {Errors} errors",
                        result.TotalCriadas, result.TotalErros);

                    // success is true even when TotalErros is above zero, so the caller must
                    // inspect erros. For example, 3 created and 1 failed gives "3 despesa(s)
                    // fixa(s) criada(s) com sucesso!" with one entry in erros.
                    return Json(new
                    {
                        success = true,
                        totalCriadas = result.TotalCriadas,
                        totalErros = result.TotalErros,
                        erros = result.Erros,
                        message = $"{result.TotalCriadas} despesa(s) fixa(s) criada(s) com sucesso!"
                    });
                }
            }
            else
            {
                // The raw error body is only logged, and the client receives a generic message.
                string error = await response.Content.ReadAsStringAsync();

                _logger.LogError("[WEB] API error: {Status} - {Error}", response.StatusCode, error);

                return Json(new
                {
                    success = false,
                    message = "Erro ao criar despesas fixas."
                });
            }
        }
        catch (Exception ex)
        {
            // This catches transport, serialization and deserialization failures raised above.
            _logger.LogError(ex, "[WEB] Exception in QuickFixedExpenses POST");

            return Json(new
            {
                success = false,
                message = "Erro ao processar requisição."
            });
        }

        // This is reached only after a success status whose body deserialized to null.
        return Json(new { success = false, message = "Erro desconhecido." });
    }
}
