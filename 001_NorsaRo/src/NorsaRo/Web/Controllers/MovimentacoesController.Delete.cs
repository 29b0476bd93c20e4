/*
 * Runs web-side actions for a record by calling a backend API through the named "API" HttpClient,
 * with the signed-in user's "AccessToken" claim attached as a bearer token when present. Delete
 * sends a DELETE request and redirects back with a TempData success or error message.
 * EditFixedExpenseTemplate loads a record, accepts it only if it is flagged as a fixed recurrence,
 * maps it into a create view model and renders the template edit view. Failures are reported
 * through TempData and a redirect rather than an error page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Json;
namespace NorsaRo.Web.Controllers;

public partial class MovimentacoesController : Controller
{
    /// <summary>
    /// Needs a valid anti-forgery token. On success it goes to returnUrl or Index; on any failure
    /// it goes back to Edit for the same id.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Delete(decimal id, string? returnUrl = null)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("API");
            var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            // Without the claim, the request is sent with no Authorization header and the API
            // decides the outcome.
            if (accessToken != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Value);
            }
            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            // A missing claim becomes 0. A non-numeric or out-of-range value throws, and the outer
            // catch reports that as a connection error.
            short usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");
            
            var response = await client.DeleteAsync($"api/Movimentacoes/{id}");
            
            if (response.IsSuccessStatusCode)
            {
                TempData["SuccessMessage"] = "Movimentação excluída com sucesso!";
                // Only local URLs are followed, so "/Movimentacoes/FixedExpenses" is used, while
                // an absolute URL to another host falls back to Index.
                if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                {
                    return Redirect(returnUrl);
                }
                return RedirectToAction(nameof(Index));
            }
            else
            {
                var content = await response.Content.ReadAsStringAsync();
                _logger.LogError("Error deleting movimentacao: {StatusCode} {Content}", response.StatusCode, content);
                
                var message = "Erro ao excluir movimentação.";
                // A JSON error body with a "message" property replaces the default text. A body
                // that is not JSON fails to parse, and the default message stays.
                try 
                {
                    var doc = JsonDocument.Parse(content);
                    if(doc.RootElement.TryGetProperty("message", out var msg)) message = msg.GetString();
                }
                catch {}

                TempData["ErrorMessage"] = message;
                // The anonymous object becomes the route value, so the user returns to the edit
                // page of the record that failed to delete.
                return RedirectToAction(nameof(Edit), new { id });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception deleting movimentacao");
            TempData["ErrorMessage"] = "Erro de conexão ao excluir.";
            return RedirectToAction(nameof(Edit), new { id });
        }
    }
    [HttpGet]
    public async Task<IActionResult> EditFixedExpenseTemplate(decimal id, string? returnUrl = null)
    {
        var client = _httpClientFactory.CreateClient("API");
        var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (accessToken != null)
        {
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", accessToken.Value);
        }

        try
        {
            var response = await client.GetAsync($"api/Movimentacoes/{id}");
            if (!response.IsSuccessStatusCode)
            {
                TempData["ErrorMessage"] = "Template não encontrado.";
                return RedirectToAction(nameof(FixedExpenses));
            }

            var movimentacao = await response.Content.ReadFromJsonAsync<MovimentacaoDTO>();
            // A record that exists but lacks the MovimentacaoDespfixa flag is rejected, just like
            // a missing one.
            if (movimentacao == null || !movimentacao.MovimentacaoDespfixa)
            {
                TempData["ErrorMessage"] = "Este não é um template de recorrência fixa.";
                return RedirectToAction(nameof(FixedExpenses));
            }

            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            short usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

            // The stored sign encodes the direction. For example, -150.456 yields
            // MovimentacaoValor 150.46 with TipoMovimentacao "S", while a positive value yields
            // "E". OwnerUsuarioId keeps the record's user only when it is nonzero and differs from
            // the current user, so record user 7 viewed by user 3 gives 7, and the user's own
            // record gives 0.
            var viewModel = new MovimentacaoCreateViewModel
            {
                MovimentacaoData = movimentacao.MovimentacaoData,
                MovimentacaoDesc = movimentacao.MovimentacaoDesc?.Trim() ?? "",
                MovimentacaoValor = Math.Round(Math.Abs(movimentacao.MovimentacaoValor), 2),
                MovimentacaoObs = movimentacao.MovimentacaoObs?.Trim(),
                ContaId = movimentacao.ContaId ?? 0,
                CategoriaId = movimentacao.CategoriaId ?? 0,
                SubcategoriaId = movimentacao.SubcategoriaId ?? 0,
                OwnerUsuarioId = (movimentacao.UsuarioId != 0 && movimentacao.UsuarioId != usuarioId) ? movimentacao.UsuarioId : (short)0,
                MovimentacaoDespfixa = true,
                MovimentacaoDataFinalDespFixa = movimentacao.MovimentacaoDataFinalDespFixa,
                TipoMovimentacao = movimentacao.MovimentacaoValor < 0 ? "S" : "E"
            };

            await PopulateLists(viewModel, true);

            // Without a returnUrl, the view returns to the fixed expenses list.
            ViewBag.ReturnUrl = returnUrl ?? "/Movimentacoes/FixedExpenses";
            ViewBag.IsTemplate = true;
            // The initializer sets no id, so the template id reaches the view through ViewBag.
            ViewBag.TemplateId = id;
            ViewBag.IsReceita = viewModel.TipoMovimentacao == "E";
            // When the record belongs to another user, the view gets the category and subcategory
            // names for read-only display.
            ViewBag.SharedCatReadonly = viewModel.OwnerUsuarioId > 0;
            ViewBag.CatNomeRO = movimentacao.MovimentacaoCategoria?.Trim() ?? "";
            ViewBag.SubNomeRO = movimentacao.MovimentacaoSubcategoria?.Trim() ?? "";

            return View("EditFixedExpenseTemplate", viewModel);
        }
        catch (Exception ex)
        {
            // This also catches failed JSON deserialization and claim parsing, always redirecting
            // to the list.
            _logger.LogError(ex, "Error loading fixed expense template");
            TempData["ErrorMessage"] = "Erro ao carregar template.";
            return RedirectToAction(nameof(FixedExpenses));
        }
    }
}
