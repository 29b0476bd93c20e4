/*
 * Loads, edits, skips and materializes financial movements by calling the backend API through the
 * "API" HttpClient, forwarding the signed-in user's "AccessToken" claim as a Bearer token. Edit
 * (GET) fetches a movement, maps it into MovimentacaoCreateViewModel, fills the dropdown lists and
 * the invoice-month options, then loads related transactions. Edit (POST) validates the form,
 * resolves account, category and subcategory names from the API, sets the value's sign and
 * position, and sends a PUT. SkipMonth and Materialize each read a recurring template and post a
 * new movement linked back to it through MovimentacaoOrigemId. SkipMonth posts a zero-value
 * placeholder; Materialize copies the template's value.
 */
using System.Net.Http.Headers;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;

namespace NorsaRo.Web.Controllers;

[Authorize]
public partial class MovimentacoesController : Controller
{
    /// <summary>
    /// Rebuilds FaturaOptions as seven invoice months, from three before to three after the
    /// movement's month. Each item's value is encoded as year*100+month, and its text is the pt-BR
    /// month name and year with the first letter in upper case.
    /// </summary>
    private void GenerateFaturaOptions(MovimentacaoCreateViewModel viewModel)
    {
        // A form with no date bound leaves MovimentacaoData at default(DateTime), so the current
        // date is used as the base instead.
        var dataBase = viewModel.MovimentacaoData != default ? viewModel.MovimentacaoData : DateTime.Now;
        viewModel.FaturaOptions.Clear();

        // For year Y and month 7 this gives Y*100+7. That is the same encoding as each option
        // value, so the default matches the middle option.
        var defaultFatura = dataBase.Year * 100 + dataBase.Month;
        _logger.LogInformation($"GenerateFaturaOptions: MovimentacaoData={viewModel.MovimentacaoData}, FaturaMesAno={viewModel.FaturaMesAno}, Calculated={defaultFatura}");

        // Opções com intervalo de -3 a 3 meses do mês da movimentação
        for (int i = -3; i <= 3; i++)
        {
            // AddMonths crosses year boundaries correctly. With a base of year Y and month 1, i =
            // -3 gives (Y-1)*100+10, which the plain arithmetic would not produce.
            var data = dataBase.AddMonths(i);
            int value = data.Year * 100 + data.Month;
            var text = data.ToString("MMMM yyyy", new System.Globalization.CultureInfo("pt-BR"));
            // Capitalizar primeira letra
            text = char.ToUpper(text[0]) + text.Substring(1);
            
            viewModel.FaturaOptions.Add(new SelectListItem {
                Value = value.ToString(),
                Text = text
            });
        }

        // Only a missing value is defaulted, so a month loaded from the record or posted by the
        // form survives a rebuild of the options.
        if (viewModel.FaturaMesAno == null) 
        {
            viewModel.FaturaMesAno = defaultFatura;
            _logger.LogInformation($"Set FaturaMesAno to {defaultFatura}");
        }
    }

    /// <summary>
    /// Records a skipped month for a recurring template by posting a zero-value movement dated
    /// skipDate. Errors are reported through TempData, and the user is always redirected, to
    /// returnUrl when it is local and otherwise to Index.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> SkipMonth(decimal templateId, DateTime skipDate, string? returnUrl = null)
    {
        _logger.LogInformation($"SkipMonth called: templateId={templateId}, skipDate={skipDate:yyyy-MM-dd}");
        // A returnUrl that is not local, or is null, becomes null, so each Redirect below falls
        // back to the Index action.
        if (!Url.IsLocalUrl(returnUrl)) returnUrl = null;
        
        var client = _httpClientFactory.CreateClient("API");
        // Without the claim, the request is sent with no Authorization header and the API decides
        // the outcome.
        var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (tokenClaim != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenClaim.Value);
        }
        var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        // A missing UsuarioId claim parses as 0, and that value is sent as the owner of the new
        // record.
        int usuarioId = int.Parse(usuarioIdClaim?.Value ?? "0");

        try
        {
            // 1. Fetch Template
            var templateResponse = await client.GetAsync($"api/Movimentacoes/{templateId}");
            if (!templateResponse.IsSuccessStatusCode)
            {
                TempData["ErrorMessage"] = "Erro ao buscar template da despesa fixa.";
                return Redirect(returnUrl ?? Url.Action("Index")!);
            }

            var template = await templateResponse.Content.ReadFromJsonAsync<MovimentacaoResponseDTO>();
            if (template == null)
            {
                TempData["ErrorMessage"] = "Template não encontrado.";
                return Redirect(returnUrl ?? Url.Action("Index")!);
            }

            // The placeholder keeps the template's account and category but clears the
            // subcategory. It is marked confirmed ("C") with a value of 0, so it counts in the
            // balance as zero. It is not recurring itself, and MovimentacaoOrigemId ties it to the
            // template.
            var skipMovimentacao = new
            {
                UsuarioId = usuarioId,
                MovimentacaoData = skipDate,
                MovimentacaoDesc = "(Mês Pulado) " + template.MovimentacaoDesc,
                MovimentacaoValor = 0.00m, // Zero
                ContaId = template.ContaId,
                MovimentacaoConta = template.MovimentacaoConta ?? "",
                CategoriaId = template.CategoriaId,
                MovimentacaoCategoria = template.MovimentacaoCategoria ?? "",
                SubcategoriaId = (short?)null,
                MovimentacaoSubcategoria = "",
                MovimentacaoObs = "Mês pulado pelo usuário",
                MovimentacaoPosicao = "C", // Confirmed/Active so it counts in balance (as 0)
                MovimentacaoStatus = true, 
                MovimentacaoDespfixa = false, 
                MovimentacaoParcNum = 0,
                MovimentacaoOrigemId = templateId, // Linking to the source
                MovimentacaoVirtualPago = false, 
                MovimentacaoTag = "",
                MovimentacaoPagoStatus = 1, // Pago
                MovimentacaoVirtualStatus = 1, // Pago
                MovimentacaoPropria = true // Propria (original object)
            };

            _logger.LogInformation("Posting skip record to API: " + System.Text.Json.JsonSerializer.Serialize(skipMovimentacao));

            // The anonymous object is serialized as JSON with its property names as written, and
            // these must match what the API's POST endpoint binds.
            var response = await client.PostAsJsonAsync("api/Movimentacoes", skipMovimentacao);

            _logger.LogInformation($"API Response: {response.StatusCode}");

            if (response.IsSuccessStatusCode)
            {
                TempData["SuccessMessage"] = "Mês pulado com sucesso!";
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError($"API Error: {error}");
                // The raw API response body is shown to the user as part of the error message.
                TempData["ErrorMessage"] = "Erro ao pular mês: " + error;
            }
        }
        catch (Exception ex)
        {
            // Network or deserialization failures end here and still reach the final redirect, so
            // the caller always gets a redirect, never an error page.
            _logger.LogError(ex, "Error skipping month");
            TempData["ErrorMessage"] = "Erro ao pular mês: " + ex.Message;
        }

        return Redirect(returnUrl ?? Url.Action("Index")!);
    }

    /// <summary>
    /// Turns one occurrence of a recurring template into a real, confirmed movement dated date,
    /// copying the template's value, description, category, subcategory, notes and tag. Unlike
    /// SkipMonth, it reports only through status codes: 200 with an empty body on success, or 400
    /// with a message on any failure.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Materialize(decimal templateId, DateTime date)
    {
        _logger.LogInformation($"Materialize called: templateId={templateId}, date={date:yyyy-MM-dd}");
        
        var client = _httpClientFactory.CreateClient("API");
        var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (tokenClaim != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenClaim.Value);
        }
        var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        int usuarioId = int.Parse(usuarioIdClaim?.Value ?? "0");

        try
        {
            // 1. Fetch Template
            var templateResponse = await client.GetAsync($"api/Movimentacoes/{templateId}");
            if (!templateResponse.IsSuccessStatusCode)
            {
                // A template lookup failure of any kind, including not found, is returned as 400
                // rather than 404.
                return BadRequest("Erro ao buscar template da despesa/receita fixa.");
            }

            // The template read here is the single source for every copied field. Null text fields
            // are replaced with empty strings before posting.
            var template = await templateResponse.Content.ReadFromJsonAsync<MovimentacaoResponseDTO>();
            if (template == null)
            {
                return BadRequest("Template não encontrado.");
            }

            // 2. Create Materialized Record
            var materialized = new
            {
                UsuarioId = usuarioId,
                MovimentacaoData = date,
                MovimentacaoDesc = template.MovimentacaoDesc,
                MovimentacaoValor = template.MovimentacaoValor, // Same value as template
                ContaId = template.ContaId,
                MovimentacaoConta = template.MovimentacaoConta ?? "",
                CategoriaId = template.CategoriaId,
                MovimentacaoCategoria = template.MovimentacaoCategoria ?? "",
                SubcategoriaId = template.SubcategoriaId,
                MovimentacaoSubcategoria = template.MovimentacaoSubcategoria ?? "",
                MovimentacaoObs = template.MovimentacaoObs ?? "",
                MovimentacaoPosicao = "C", // Confirmed
                MovimentacaoStatus = true, // Active
                MovimentacaoDespfixa = false, // Not recurring itself
                MovimentacaoParcNum = 0,
                MovimentacaoOrigemId = templateId,
                MovimentacaoVirtualPago = false,
                MovimentacaoTag = template.MovimentacaoTag ?? "",
                MovimentacaoPagoStatus = 1, // Pago
                MovimentacaoVirtualStatus = 1 // Pago
            };

            _logger.LogInformation("Posting materialized record to API: " + System.Text.Json.JsonSerializer.Serialize(materialized));

            // The posted record has MovimentacaoDespfixa false, so the materialized copy is not
            // treated as a new recurring template.
            var response = await client.PostAsJsonAsync("api/Movimentacoes", materialized);

            _logger.LogInformation($"API Response: {response.StatusCode}");

            if (response.IsSuccessStatusCode)
            {
                return Ok();
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError($"API Error: {error}");
                // The API's error body is passed straight back as the 400 response content.
                return BadRequest(error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error materializing virtual expense");
            // Exceptions such as a failed connection become a 400 carrying the exception message.
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Loads one movement for editing. It returns 404 when the API call fails or the body is empty;
    /// otherwise it shows the form with lists, invoice options and related transactions filled in.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Edit(decimal id, string? returnUrl = null)
    {
        var client = _httpClientFactory.CreateClient("API");
        var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        
        if (tokenClaim != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenClaim.Value);
        }
        
        var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        // The id is parsed as short here, because it is compared with the movement's UsuarioId to
        // detect a record owned by someone else.
        short usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

        var response = await client.GetAsync($"api/Movimentacoes/{id}");
        if (!response.IsSuccessStatusCode)
        {
            return NotFound();
        }

        var movimentacao = await response.Content.ReadFromJsonAsync<MovimentacaoDTO>();
        if (movimentacao == null)
        {
            return NotFound();
        }
        
        // The value is shown as a positive number rounded to two places, and its sign is kept in
        // TipoMovimentacao instead: -80 gives 80 with "S", and 80 gives 80 with "E". The checkbox
        // status is true only when the trimmed, upper-cased position is "C". OwnerUsuarioId stays
        // 0 unless the record belongs to a different nonzero user.
        var viewModel = new MovimentacaoCreateViewModel
        {
            MovimentacaoData = movimentacao.MovimentacaoData,
            MovimentacaoDesc = movimentacao.MovimentacaoDesc?.Trim() ?? "",
            MovimentacaoValor = Math.Round(Math.Abs(movimentacao.MovimentacaoValor), 2), // Always positive for display
            MovimentacaoObs = movimentacao.MovimentacaoObs?.Trim(),
            MovimentacaoStatus = movimentacao.MovimentacaoPosicao?.Trim().ToUpper() == "C",
            ContaId = movimentacao.ContaId ?? 0,
            CategoriaId = movimentacao.CategoriaId ?? 0,
            SubcategoriaId = movimentacao.SubcategoriaId ?? 0,
            OwnerUsuarioId = (movimentacao.UsuarioId != 0 && movimentacao.UsuarioId != usuarioId) ? movimentacao.UsuarioId : (short)0,
            FaturaMesAno = movimentacao.MovimentacaoFaturaMesano,
            
            MovimentacaoParcTot = movimentacao.MovimentacaoParcTot ?? 1,
            MovimentacaoDespfixa = movimentacao.MovimentacaoDespfixa,
            MovimentacaoDataFinalDespFixa = movimentacao.MovimentacaoDataFinalDespFixa,
            MovimentacaoOrigemId = movimentacao.MovimentacaoOrigemId,
            
            // Map Value to TipoMovimentacao for UI Logic (S=Despesa, E=Receita, T=Transferência)
            TipoMovimentacao = movimentacao.MovimentacaoValor < 0 ? "S" : "E",
            
            MovimentacaoAnexo = movimentacao.MovimentacaoAnexo
        };

        // The record's FaturaMesAno is already set, so GenerateFaturaOptions keeps it and only
        // builds the seven options around the movement date.
        await PopulateLists(viewModel, true);
        
        GenerateFaturaOptions(viewModel);

        // A record owned by another user makes the category fields read-only, and the view then
        // shows the stored category and subcategory names from the two entries below.
        ViewBag.SharedCatReadonly = viewModel.OwnerUsuarioId > 0;

        ViewBag.CatNomeRO = movimentacao.MovimentacaoCategoria?.Trim() ?? "";
        ViewBag.SubNomeRO = movimentacao.MovimentacaoSubcategoria?.Trim() ?? "";

        // Fetch related transactions
        try 
        {
            // Related transactions are optional. A non-success status leaves the model's list as
            // it is, and an exception is only logged as a warning, so the page still renders.
            var relatedResponse = await client.GetAsync($"api/Movimentacoes/Related/{id}");
            if (relatedResponse.IsSuccessStatusCode)
            {
                viewModel.RelatedTransactions = await relatedResponse.Content.ReadFromJsonAsync<List<MovimentacaoDTO>>() ?? new List<MovimentacaoDTO>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load related transactions");
        }

        ViewBag.ReturnUrl = returnUrl;
        return View(viewModel);
    }

    /// <summary>
    /// Saves an edited movement. Validation errors return the form at once; otherwise the method
    /// sends a PUT and redirects on success. API errors and exceptions fall through to redisplay
    /// the form with a general model error.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Edit(decimal id, MovimentacaoCreateViewModel viewModel, string? returnUrl = null)
    {
        // A recurring movement needs an end date for the recurrence; non-recurring ones skip this
        // check.
        if (viewModel.MovimentacaoDespfixa)
        {
            if (viewModel.MovimentacaoDataFinalDespFixa == null)
            {
                ModelState.AddModelError(nameof(viewModel.MovimentacaoDataFinalDespFixa), "Favor informar a Data Final da recorrência.");
            }
        }

        // Transfers ("T") may have no category; any other type with CategoriaId 0 or below is
        // rejected.
        if (viewModel.CategoriaId <= 0 && viewModel.TipoMovimentacao != "T")
        {
            ModelState.AddModelError(nameof(viewModel.CategoriaId), "A categoria é obrigatória.");
        }

        // The lists and options are not posted back, so they are rebuilt before the form is shown
        // again.
        if (!ModelState.IsValid)
        {
            await PopulateLists(viewModel, true);
            GenerateFaturaOptions(viewModel);
            ViewBag.ReturnUrl = returnUrl;
            return View(viewModel);
        }

        try
        {
            var client = _httpClientFactory.CreateClient("API");
            var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            
            if (tokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenClaim.Value);
            }

            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            short usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

            // Fetch Names
            var contasResponse = await client.GetAsync("api/Contas?activeOnly=true");
            var categoriasResponse = await client.GetAsync("api/Categorias?activeOnly=true");
            var subcategoriasResponse = await client.GetAsync("api/Subcategorias?activeOnly=true");
            
            // A null body becomes an empty list. A missing account, category or subcategory then
            // yields an empty name in the request rather than an exception.
            var contas = await contasResponse.Content.ReadFromJsonAsync<List<ContaDTO>>() ?? new();
            var categorias = await categoriasResponse.Content.ReadFromJsonAsync<List<CategoriaDTO>>() ?? new();
            var subcategorias = await subcategoriasResponse.Content.ReadFromJsonAsync<List<SubcategoriaDTO>>() ?? new();
            
            var conta = contas.FirstOrDefault(c => c.ContaId == viewModel.ContaId);
            var categoria = categorias.FirstOrDefault(c => c.CategoriaId == viewModel.CategoriaId);
            // The subcategory must belong to the chosen category too. An id left over from another
            // category therefore finds no match and sends an empty name.
            var subcategoria = subcategorias.FirstOrDefault(s => s.SubcategoriaId == viewModel.SubcategoriaId && s.CategoriaId == viewModel.CategoriaId);

            // Determine Valor Sign (Update logic same as Create)
            var catTipo = categoria?.CategoriaTipo;
            // The category's own type takes precedence, and the form's type is used only when no
            // matching category was found. A category of type "S" with 150 entered sends -150; no
            // category with type "E" sends 150.
            var isDespesa = catTipo == "S" || (catTipo == null && viewModel.TipoMovimentacao == "S");
            var movValor = isDespesa ? -Math.Abs(viewModel.MovimentacaoValor) : Math.Abs(viewModel.MovimentacaoValor);
            
            var statusBool = viewModel.MovimentacaoStatus;
            var posicaoString = statusBool ? "C" : "A";
            // An open movement ("A") is sent with a fixed placeholder date as its position date,
            // while a confirmed one ("C") uses the movement date.
            var dataPosicao = statusBool ? viewModel.MovimentacaoData : new DateTime(1753, 01, 01);

            // FaturaMesAno is sent only when the account's trimmed type is "R", and null
            // otherwise. A SubcategoriaId of 0 is sent as null.
            var requestBody = new 
            {
                OwnerUsuarioId = viewModel.OwnerUsuarioId,
                MovimentacaoData = viewModel.MovimentacaoData,
                MovimentacaoDesc = viewModel.MovimentacaoDesc,
                MovimentacaoValor = movValor,
                ContaId = viewModel.ContaId,
                MovimentacaoConta = conta?.ContaDes ?? "",
                CategoriaId = viewModel.CategoriaId,
                MovimentacaoCategoria = categoria?.CategoriaDes ?? "",
                SubcategoriaId = (viewModel.SubcategoriaId == 0 ? null : viewModel.SubcategoriaId),
                MovimentacaoSubcategoria = subcategoria?.SubcategoriaDes ?? "",
                MovimentacaoObs = viewModel.MovimentacaoObs ?? "",
                MovimentacaoStatus = true,
                
                // Fatura Logic
                MovimentacaoFaturaMesano = (conta?.ContaTipo?.Trim() == "R" ? viewModel.FaturaMesAno : null),
                
                // Status and Position
                MovimentacaoPosicao = posicaoString,
                MovimentacaoDataPosicao = dataPosicao,
                
                // Update fields
               MovimentacaoDespfixa = viewModel.MovimentacaoDespfixa,
               MovimentacaoDataFinalDespFixa = viewModel.MovimentacaoDataFinalDespFixa
            };

            var response = await client.PutAsJsonAsync($"api/Movimentacoes/{id}", requestBody);

            if (response.IsSuccessStatusCode)
            {
                TempData["SuccessMessage"] = "Movimentação atualizada com sucesso!";
                
                // Only a non-empty local returnUrl is followed; anything else redirects to Index.
                if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                {
                    return Redirect(returnUrl);
                }
                
                return RedirectToAction(nameof(Index));
            }
            else
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("Error updating movimentacao: {StatusCode} {Content}", response.StatusCode, error);
                ModelState.AddModelError(string.Empty, "Erro ao atualizar movimentação.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception updating movimentacao");
            ModelState.AddModelError(string.Empty, "Erro de conexão ao atualizar.");
        }

        // Reached only after an API error or exception, with ModelState already holding the
        // message that the redisplayed form will show.
        await PopulateLists(viewModel, true);
        GenerateFaturaOptions(viewModel);
        ViewBag.ReturnUrl = returnUrl;
        return View(viewModel);
    }
}
