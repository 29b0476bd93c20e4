/*
 * Relays edits and deletes of recurring-expense templates, paid and reopened status changes, and
 * transfer creation to a backend API, using the named HttpClient "API". Every action that calls
 * the API builds its own client and sends the "AccessToken" claim as a Bearer header when the
 * claim exists. The template edit checks the form locally, then loads the active account, category
 * and subcategory lists to fill description fields and to choose the amount's sign before it sends
 * a PUT. On failure, form actions redisplay their view with rebuilt selection lists, while Baixar,
 * Reabrir and ReabrirTransferencia return status codes or JSON.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;

namespace NorsaRo.Web.Controllers;

public partial class MovimentacoesController : Controller
{
    /// <summary>
    /// POST: Movimentacoes/EditFixedExpenseTemplate/5
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EditFixedExpenseTemplate(decimal id, MovimentacaoCreateViewModel viewModel,
        string returnUrl = null)
    {
        // Financial Validation
        if (!viewModel.MovimentacaoDespfixa)
        {
            ModelState.AddModelError("", "Template deve ter a flag de despesa fixa marcada.");
        }

        // Template Integrity Assertions
        if (!viewModel.MovimentacaoDataFinalDespFixa.HasValue)
        {
            ModelState.AddModelError("MovimentacaoDataFinalDespFixa",
                "Data final da recorrência é obrigatória.");
        }

        // Transfers ("T") may have no category; for any other type a CategoriaId of 0 or below is
        // rejected.
        if (viewModel.CategoriaId <= 0 && viewModel.TipoMovimentacao != "T")
        {
            ModelState.AddModelError("CategoriaId", "A categoria é obrigatória para agendamentos.");
        }


        // None of the checks above returns early, so the form shows every error together. This
        // gate also catches model-binding errors, and an invalid model goes straight to the
        // redisplay at the end.
        if (ModelState.IsValid)
        {
            try
            {
                var client = _httpClientFactory.CreateClient("API");
                // With no token claim the request is sent without an Authorization header, and the
                // API decides how to answer.
                var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                if (token != null)
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);

                var usuarioClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                // A missing claim gives 0. A claim that is not a number makes short.Parse throw,
                // and the outer catch turns that into the connection error message.
                var usuarioId = short.Parse(usuarioClaim?.Value ?? "0");

                // Fetch the lists to fill CategoriaDes, ContaDes and SubcategoriaDes.
                var contasResponse = await client.GetAsync("api/Contas?activeOnly=true");
                // The three lists are fetched one after another, and their status codes are not
                // checked. A body that cannot be read as the list type throws into the outer
                // catch.
                var categoriasResponse = await client.GetAsync("api/Categorias?activeOnly=true");
                var subcategoriasResponse = await client.GetAsync("api/Subcategorias?activeOnly=true");

                // A null JSON body becomes an empty list. The lookups below then return null, and
                // the matching descriptions are sent as "".
                var contas = await contasResponse.Content.ReadFromJsonAsync<List<ContaDTO>>() ?? new();
                var categorias = await categoriasResponse.Content.ReadFromJsonAsync<List<CategoriaDTO>>() ?? new();
                var subcategorias = await subcategoriasResponse.Content.ReadFromJsonAsync<List<SubcategoriaDTO>>() ??
                                    new();
                var conta = contas.FirstOrDefault(c => c.ContaId == viewModel.ContaId);
                var categoria = categorias.FirstOrDefault(c => c.CategoriaId == viewModel.CategoriaId);
                // The subcategory has to match both its own id and the chosen category, so a
                // subcategory id that belongs to another category gives no description.
                var subcategoria = subcategorias.FirstOrDefault(c => c.SubcategoriaId == viewModel.SubcategoriaId && c.CategoriaId == viewModel.CategoriaId);

                // We prioritize Category Type because forms only use the Category selector.
                // We also resolve the type of the ORIGINAL owner if we are authorized to see it.
                var tipoCatParaSinal = categoria?.CategoriaTipo;

                // This runs only when the template belongs to another user (OwnerUsuarioId set and
                // different from the caller). In that case the owner's own categories take
                // priority for the sign. If the request fails or returns a non-success status, the
                // caller's category type stays in use; an exception is only logged as a warning
                // and does not stop the edit.
                if (viewModel.OwnerUsuarioId > 0 && viewModel.OwnerUsuarioId != usuarioId)
                {
                    try
                    {
                        var ownerCatsResponse =
                            await client.GetAsync($"api/Categorias?ownerUsuarioId={viewModel.OwnerUsuarioId}&activeOnly=true");
                        if (ownerCatsResponse.IsSuccessStatusCode)
                        {
                            var ownerCats = await ownerCatsResponse.Content.ReadFromJsonAsync<List<CategoriaDTO>>() ??
                                            new();
                            var ownerCat = ownerCats.FirstOrDefault(c => c.CategoriaId == viewModel.CategoriaId);
                            if (ownerCat != null)
                            {
                                tipoCatParaSinal = ownerCat.CategoriaTipo;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "Falha ao resolver tipo da categoria do dono (EditFixedExpenseTemplate)");
                    }
                }

                // Sinal vem do tipo resolvido (categoria); sem ele, do tipo do viewModel.
                // Regra: Tipo "S"/"D": valor negativo; demais: valor positivo.
                string tipoRef = tipoCatParaSinal ?? viewModel.TipoMovimentacao;

                // The stored sign ignores the sign the user typed. Examples: tipoRef "D" with 150
                // or -150 gives -150; "E" with -150 gives 150. When no category is found, tipoRef
                // falls back to TipoMovimentacao, so "T" gives a positive value.
                var valorFinal = (tipoRef == "S" || tipoRef == "D")
                    ? -Math.Abs(viewModel.MovimentacaoValor)
                    : Math.Abs(viewModel.MovimentacaoValor);

                // OwnerUsuarioId, not the logged-in user, so editing a shared template keeps the
                // original owner.
                var movData = new
                {
                    viewModel.OwnerUsuarioId,
                    viewModel.MovimentacaoData,
                    viewModel.MovimentacaoDesc,
                    MovimentacaoValor = valorFinal,
                    viewModel.ContaId,
                    MovimentacaoConta = conta?.ContaDes ?? "",
                    viewModel.CategoriaId,
                    MovimentacaoCategoria = categoria?.CategoriaDes ?? "",
                    SubcategoriaId = viewModel.SubcategoriaId == 0 ? null : viewModel.SubcategoriaId,
                    MovimentacaoSubcategoria = subcategoria?.SubcategoriaDes ?? "",
                    MovimentacaoObs = viewModel.MovimentacaoObs ?? "",
                    // Force fixed expense logic
                    MovimentacaoDespfixa = true,
                    viewModel.MovimentacaoDataFinalDespFixa,
                    MovimentacaoTransf = true,
                    MovimentacaoSit = "A" // Always Active when editing template
                };

                // The body forces the recurring flags and status "A", sends SubcategoriaId 0 as
                // null, and sends the resolved descriptions. The allowTemplateEdit query flag is
                // passed so the API accepts this PUT on a template id.
                var response =
                    await client.PutAsJsonAsync($"api/Movimentacoes/{id}?allowTemplateEdit=true", movData);
                if (response.IsSuccessStatusCode)
                {
                    // Only "E" counts as income in the message; every other type, including "T",
                    // is labelled "despesa".
                    var tipoLabel = viewModel.TipoMovimentacao == "E" ? "receita" : "despesa";
                    TempData["SuccessMessage"] =
                        $"Template de {tipoLabel} fixa atualizado com sucesso! As alterações afetarão as próximas ocorrências.";
                    // TempData keeps the success message across this redirect to the
                    // recurring-expense list.
                    return RedirectToAction(nameof(FixedExpenses));
                }
                else
                {
                    // The API's error body goes only to the log; the user sees a generic message.
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Error updating template: {StatusCode} {Content}", response.StatusCode, error);
                    ModelState.AddModelError(string.Empty, "Erro ao atualizar template.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception updating template");
                ModelState.AddModelError(string.Empty, "Erro de conexão ao atualizar.");
            }
        }

        // This point is reached on validation failure, on a non-success reply or after an
        // exception. The posted model does not carry the dropdown options, so they are rebuilt
        // here, and the ViewBag values put the view back into template mode with the same id.
        await PopulateLists(viewModel, true);
        // When no returnUrl was posted, the back link points to the recurring-expense list.
        ViewBag.ReturnUrl = returnUrl ?? "/Movimentacoes/FixedExpenses";
        ViewBag.IsTemplate = true;
        ViewBag.TemplateId = id;
        ViewBag.IsReceita = viewModel.TipoMovimentacao == "E";
        return View("EditFixedExpenseTemplate", viewModel);
    }

    /// <summary>
    /// POST: Movimentacoes/DeleteFixedExpenseTemplate/5
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteFixedExpenseTemplate(decimal id)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (token != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);

            // Deletion uses a template-specific endpoint, not a generic delete of a single entry.
            var deleteResponse =
                await client.DeleteAsync($"api/Movimentacoes/FixedExpenseTemplate/{id}");

            if (deleteResponse.IsSuccessStatusCode)
            {
                TempData["SuccessMessage"] =
                    "Template de despesa fixa excluído com sucesso. As previsões futuras foram removidas.";
            }
            else
            {
                var error = await deleteResponse.Content.ReadAsStringAsync();
                _logger.LogError("Error deleting template: {StatusCode} {Content}", deleteResponse.StatusCode, error);
                TempData["ErrorMessage"] = "Erro ao excluir template.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception deleting template");
            TempData["ErrorMessage"] = "Erro de conexão ao excluir.";
        }

        // The user is always redirected, whatever the outcome; success or error text reaches the
        // list page only through TempData.
        return RedirectToAction(nameof(FixedExpenses));
    }

    /// <summary>
    /// POST: Movimentacoes/Baixar/5
    /// Mark as paid (baixar) via API service
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Baixar(decimal id)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (token != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);

            var usuarioClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            var usuarioId = short.Parse(usuarioClaim?.Value ?? "0");

            // The id is formatted with the invariant culture so a decimal id keeps "." as its
            // separator in the URL under any server culture, e.g. 5.5 stays "5.5" and never
            // becomes "5,5".
            var response =
                await client.PostAsync($"api/Movimentacoes/Confirmar/{id.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                    null);

            // The caller gets an empty 200 on success. An API failure passes the API's own status
            // code through, and an exception becomes 500.
            if (response.IsSuccessStatusCode)
            {
                return Ok();
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("Error confirming movimentacao: {StatusCode} {Content}", response.StatusCode, error);
                return StatusCode((int)response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception marking movimentacao as paid");
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Mirrors Baixar against the Reabrir endpoint: invariant-culture id in the route, an empty 200
    /// on success, the API's status code on failure, and 500 on exception.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Reabrir(decimal id)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (token != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);

            var response =
                await client.PostAsync($"api/Movimentacoes/Reabrir/{id.ToString(System.Globalization.CultureInfo.InvariantCulture)}", null);

            if (response.IsSuccessStatusCode)
            {
                return Ok();
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("Error reopening movimentacao: {StatusCode} {Content}", response.StatusCode, error);
                return StatusCode((int)response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception reopening movimentacao");
            return StatusCode(500);
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ReabrirTransferencia(decimal id)
    {
        try
        {
            // Uses the same reopen endpoint as Reabrir but reports differently, as the returns
            // below show.
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (token != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);

            // Reuse generic reopen endpoint
            var response =
                await client.PostAsync($"api/Movimentacoes/Reabrir/{id.ToString(System.Globalization.CultureInfo.InvariantCulture)}", null);

            if (response.IsSuccessStatusCode)
            {
                // Unlike Reabrir, results come back as JSON with HTTP 200 in every case, so the
                // caller must read Success from the body rather than the status code.
                return Json(new { Success = true });
            }
            else
            {
                return Json(new { Success = false, Message = "Erro na API ao reabrir" });
            }
        }
        catch (Exception ex)
        {
            // The raw exception text is returned to the client as the message.
            return Json(new { Success = false, Message = ex.Message });
        }
    }

    /// <summary>
    /// GET: Movimentações/Transferencia
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Transferencia(decimal? valor = null, short? contaOrigemId = null, short? contaDestinoId = null, DateTime? data = null, string? obs = null)
    {
        // Only the exact query value "1" hides the menu.
        if (Request.Query["embed"] == "1")
        {
            ViewBag.HideMenu = true;
        }

        // Fields the AI assistant's ParseExpense transfer redirect carries.
        var viewModel = new TransferenciaViewModel { Valor = valor ?? 0, ContaOrigemId = contaOrigemId ?? 0, ContaDestinoId = contaDestinoId ?? 0, Observacao = obs };
        // DataTransferencia is overwritten only when a date was passed, so the view model's own
        // default stays in place otherwise.
        if (data.HasValue) viewModel.DataTransferencia = data.Value;

        await PopulateContasForTransfer(viewModel, false);
        return View(viewModel);
    }

    /// <summary>
    /// POST: Movimentações/Transferencia
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Transferencia(TransferenciaViewModel viewModel)
    {
        // The form is shown again with its account lists when binding or validation fails, before
        // any API call.
        if (!ModelState.IsValid)
        {
            await PopulateContasForTransfer(viewModel, false);
            return View(viewModel);
        }

        // Same-account transfers are rejected here, before the API is called. This check runs only
        // after the model itself is valid.
        if (viewModel.ContaOrigemId == viewModel.ContaDestinoId)
        {
            ModelState.AddModelError(string.Empty, "Conta de origem e destino devem ser diferentes.");
            await PopulateContasForTransfer(viewModel, false);
            return View(viewModel);
        }

        try
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (token != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);

            // Create DTO for API
            var transferDto = new
            {
                viewModel.ContaOrigemId,
                viewModel.ContaDestinoId,
                viewModel.DataTransferencia,
                viewModel.Valor,
                viewModel.Descricao,
                viewModel.NumeroParcelas,
                viewModel.Observacao,
                viewModel.OwnerUsuarioId,
                viewModel.FaturaMesAnoOrigem,
                viewModel.FaturaMesAnoDestino
            };

            // The "@" in the template asks a structured logger to record the DTO's properties
            // rather than its type name.
            _logger.LogInformation("[TRANSFER] Delegating transfer creation to API: {@TransferDto}", transferDto);
            var response = await client.PostAsJsonAsync("api/Movimentacoes/Transferencia", transferDto);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("[TRANSFER] API Error: {StatusCode} {Content}", response.StatusCode, error);

                // Try to parse error message if JSON
                var errorMsg = "Erro ao criar transferência: " + error;
                try
                {
                    // When the API replies with a JSON object that has a string "message"
                    // property, that text replaces the raw body in the error. Example:
                    // {"message":"Saldo insuficiente"} shows just "Saldo insuficiente". A non-JSON
                    // body or a non-string message falls to the empty catch, and the raw-body text
                    // is kept.
                    var doc = JsonDocument.Parse(error);
                    if (doc.RootElement.TryGetProperty("message", out var msgElement))
                    {
                        errorMsg = msgElement.GetString() ?? errorMsg;
                    }
                }
                catch
                {
                    /* ignore */
                }

                ModelState.AddModelError(string.Empty, errorMsg);
                await PopulateContasForTransfer(viewModel, false);
                return View(viewModel);
            }

            // Installment transfers mention the count, e.g. NumeroParcelas 3 gives "...em 3
            // parcelas!". A value of 1 or below gets the plain message.
            TempData["SuccessMessage"] = viewModel.NumeroParcelas > 1
                ? $"Transferência criada com sucesso em {viewModel.NumeroParcelas} parcelas!"
                : "Transferência criada com sucesso!";

            // After success the user returns to the main list, not to the transfer form.
            return RedirectToAction(nameof(Index));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception creating transfer");
            // Unlike the template actions, the exception text is shown to the user along with the
            // generic prefix.
            ModelState.AddModelError(string.Empty, "Erro inesperado: " + ex.Message);
            await PopulateContasForTransfer(viewModel, false);
            return View(viewModel);
        }
    }
}
