/*
 * Serves a quick-entry ("Arcade") screen, its JSON endpoint for creating entries, and the edit
 * form for an existing transfer. Each action calls a backend API through the named "API"
 * HttpClient and attaches the user's AccessToken claim as a Bearer header when that claim exists.
 * Arcade loads active accounts, categories and subcategories for the view. ArcadeLaunch either
 * posts a transfer, or builds one movement record by working out its description, sign and card
 * invoice month, posts it, and then passes the description to LearnFromTransaction.
 * EditTransferencia reads one movement, looks for its paired leg among movements on the same day,
 * and fills the form through PopulateContasForTransfer, which also rebuilds the invoice-month
 * options.
 */
using NorsaRo.API.Helpers;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace NorsaRo.Web.Controllers;

public partial class MovimentacoesController : Controller
{
    /// <summary>
    /// Helper method to populate account lists for transfer page
    /// </summary>
    private async Task PopulateContasForTransfer(TransferenciaViewModel viewModel, bool includeInactive = false)
    {
        // A new client is created for each call. The token goes on this instance's default
        // headers, so if the AccessToken claim is missing the requests are sent without
        // authorization.
        var client = _httpClientFactory.CreateClient("API");
        var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (accessTokenClaim != null)
        {
            client.DefaultRequestHeaders.Authorization = 
                new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
        }

        // Obtem o ID do usuário
        var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        // A missing UsuarioId claim becomes "0" and parses as zero.
        short loggedUserId = short.Parse(usuarioIdClaim?.Value ?? "0");

        try
        {
            // When includeInactive is true, no query string is sent and the API's default listing
            // is used. Otherwise only active accounts are requested. EditTransferencia passes true
            // so that the accounts stored on an old transfer can still be chosen.
            var activeOnlyParam = includeInactive ? "" : "?activeOnly=true";
            var contasResponse = await client.GetAsync($"api/Contas{activeOnlyParam}");
            // On a non-success status, viewModel.Contas keeps its current value. A JSON null body
            // becomes an empty list. Exceptions are logged and swallowed so the page still
            // renders.
            if (contasResponse.IsSuccessStatusCode)
            {
                viewModel.Contas = await contasResponse.Content.ReadFromJsonAsync<List<ContaDTO>>() 
                    ?? new List<ContaDTO>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error populating contas for transfer");
        }

        // Runs even when loading the accounts failed, so the invoice dropdown is filled either
        // way.
        PopulateFaturaOptionsForTransfer(viewModel);
    }

    private void PopulateFaturaOptionsForTransfer(TransferenciaViewModel viewModel)
    {
        // A default DateTime (0001-01-01) means no date has been chosen yet, so today's date from
        // DateTimeHelper is used as the centre instead.
        var baseDate = viewModel.DataTransferencia != default
            ? viewModel.DataTransferencia
            : DateTimeHelper.Today;

        // Clearing first stops repeated calls, such as a re-render after a failed post, from
        // stacking duplicate options.
        viewModel.FaturaOptions.Clear();

        // Generate month/year options using the selected date as base
        for (int i = -3; i <= 3; i++)
        {
            // Builds seven options running from three months before the base date to three months
            // after it.
            var date = baseDate.AddMonths(i);
            // Encodes the month as a yyyyMM integer, e.g. March 2025 gives 2025*100+3 = 202503.
            // ArcadeLaunch uses the same encoding for faturaReferencia.
            var year = date.Year * 100 + date.Month;
            var monthName = date.ToString("MMMM yyyy", new System.Globalization.CultureInfo("pt-BR"));
            // pt-BR month names are lowercase, so "março 2025" becomes "Março 2025". A formatted
            // date is never empty, so index 0 always exists.
            monthName = char.ToUpper(monthName[0]) + monthName.Substring(1);
            
            viewModel.FaturaOptions.Add(new SelectListItem 
            { 
                Value = year.ToString(),
                Text = monthName
            });
        }
    }

    // ============================================
    // ARCADE
    // ============================================

    [HttpGet]
    public async Task<IActionResult> Arcade()
    {
        // Same token setup as PopulateContasForTransfer.
        var client = _httpClientFactory.CreateClient("API");
        var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (accessTokenClaim != null)
        {
            client.DefaultRequestHeaders.Authorization = 
                new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
        }

        var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        short loggedUserId = short.Parse(usuarioIdClaim?.Value ?? "0");

        var viewModel = new ArcadeViewModel { UsuarioId = loggedUserId };

        try
        {
            // All three requests start before any await, so they run at the same time.
            // Task.WhenAll then waits for every one of them.
            var contasTask = client.GetAsync("api/Contas?activeOnly=true");
            var categoriasTask = client.GetAsync("api/Categorias?activeOnly=true");
            var subcategoriasTask = client.GetAsync("api/Subcategorias?activeOnly=true");

            await Task.WhenAll(contasTask, categoriasTask, subcategoriasTask);

            // Reading .Result does not block here because WhenAll has already finished all three
            // tasks. If any request threw, WhenAll rethrows and the catch below logs it, and any
            // list not yet filled keeps its view-model default.
            if (contasTask.Result.IsSuccessStatusCode)
                viewModel.Contas = await contasTask.Result.Content.ReadFromJsonAsync<List<ContaDTO>>() 
                    ?? new List<ContaDTO>();

            if (categoriasTask.Result.IsSuccessStatusCode)
                viewModel.Categorias = await categoriasTask.Result.Content.ReadFromJsonAsync<List<CategoriaDTO>>() 
                    ?? new List<CategoriaDTO>();

            if (subcategoriasTask.Result.IsSuccessStatusCode)
                viewModel.Subcategorias = await subcategoriasTask.Result.Content.ReadFromJsonAsync<List<SubcategoriaDTO>>() 
                    ?? new List<SubcategoriaDTO>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ARCADE] Error loading lists");
        }

        // AJAX request: return minimal partial (console only). Otherwise: full view.
        if (Request.Headers.ContainsKey("X-Requested-With") || Request.Query.ContainsKey("partial"))
        {
            // Any X-Requested-With header, whatever its value, or a "partial" query key with any
            // value, returns only the console partial.
            return PartialView("_ArcadeConsole", viewModel);
        }

        return View(viewModel);
    }

    /// <summary>
    /// Takes a JSON body and checks the antiforgery token. The result is always JSON with a success
    /// flag, never an HTTP error status, and failures carry a message for the user.
    /// </summary>
    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ArcadeLaunch([FromBody] ArcadeLaunchRequest req)
    {
        try
        {
            // Zero or negative amounts are rejected. The user types a positive amount, and the
            // mode decides the sign later.
            if (req.Valor <= 0)
                return Json(new { success = false, message = "Valor inválido." });

            // A null or unparseable date falls back to DateTime.Today. Parsing follows the
            // server's current culture.
            if (!DateTime.TryParse(req.Data, out var data))
                data = DateTime.Today;

            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            short usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");
            // A missing or zero UsuarioId claim is treated as an expired session.
            if (usuarioId == 0)
                return Json(new { success = false, message = "Sessão inválida. Faça login novamente." });

            var client = _httpClientFactory.CreateClient("API");
            var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null)
                client.DefaultRequestHeaders.Authorization = 
                    new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);

            // Pago maps to position "C" and unpaid maps to "A". The same code is sent for
            // transfers and for movements, and EditTransferencia reads "C" back as effected.
            var posicao = req.Pago ? "C" : "A";

            // === TRANSFERÊNCIA ===
            if (req.Mode == "transfer")
            {
                // Only checks that origin and destination differ here. Whether each account exists
                // is left to the API.
                if (req.ContaId == req.ContaDestinoId)
                    return Json(new { success = false, message = "Conta de origem e destino devem ser diferentes." });

                var desc = string.IsNullOrWhiteSpace(req.Descricao) ? "Transferência" : req.Descricao.Trim();

                // An anonymous object is serialized with the property names exactly as written. It
                // always describes a single installment, with an empty observation.
                var transferRequest = new
                {
                    dataTransferencia = data,
                    contaOrigemId = req.ContaId,
                    contaDestinoId = req.ContaDestinoId,
                    valor = Math.Abs(req.Valor),
                    descricao = desc,
                    observacao = "",
                    numeroParcelas = (short)1,
                    ownerUsuarioId = req.OwnerUsuarioId,
                    posicao
                };

                var resp = await client.PostAsJsonAsync("api/Movimentacoes/Transferencia", transferRequest);
                if (resp.IsSuccessStatusCode)
                    return Json(new { success = true });

                var errBody = await resp.Content.ReadAsStringAsync();
                _logger.LogError("[ARCADE] Transfer error: {Status} {Body}", resp.StatusCode, errBody);
                // Prefers the API's own message and falls back to a fixed text.
                return Json(new { success = false, message = ExtractApiMessage(errBody) ?? "Erro ao criar transferência." });
            }

            // === RECEITA / DESPESA ===
            if (req.CategoriaId <= 0)
                return Json(new { success = false, message = "Categoria é obrigatória." });

            // Carrega contas, categorias, subcategorias (pra montar descrição e cartão)
            var contasResponse = await client.GetAsync("api/Contas?activeOnly=true");
            // Unlike Arcade, these three requests run one after another. Status codes are not
            // checked before the bodies are read, and any read exception ends in the outer catch.
            var categoriasResponse = await client.GetAsync("api/Categorias?activeOnly=true");
            var subcategoriasResponse = await client.GetAsync("api/Subcategorias?activeOnly=true");

            var contas = await contasResponse.Content.ReadFromJsonAsync<List<ContaDTO>>() ?? new List<ContaDTO>();
            var categorias = await categoriasResponse.Content.ReadFromJsonAsync<List<CategoriaDTO>>() ?? new List<CategoriaDTO>();
            var subcategorias = await subcategoriasResponse.Content.ReadFromJsonAsync<List<SubcategoriaDTO>>() ?? new List<SubcategoriaDTO>();

            var contaSelecionada = contas.FirstOrDefault(c => c.ContaId == req.ContaId);
            var categoriaSelecionada = categorias.FirstOrDefault(c => c.CategoriaId == req.CategoriaId);
            // A subcategory is found only if it belongs to the chosen category. Otherwise it stays
            // null, which changes both the description and MovimentacaoSubcategoria.
            var subcategoriaSelecionada = req.SubcategoriaId > 0
                ? subcategorias.FirstOrDefault(s => s.SubcategoriaId == req.SubcategoriaId && s.CategoriaId == req.CategoriaId)
                : null;

            if (contaSelecionada == null)
                return Json(new { success = false, message = "Conta não encontrada." });

            // Any mode other than "transfer" or "despesa" is stored as income (a positive amount).
            var isDespesa = req.Mode == "despesa";

            int? faturaReferencia = null;
            // Only accounts of type "R", after trimming and ignoring case, get an invoice month.
            // All other accounts send null.
            if ((contaSelecionada.ContaTipo ?? "").Trim().ToUpper() == "R")
            {
                var refDate = data;
                var closeDay = contaSelecionada.ContaFechamentoFatura ?? 0;
                // Example with closing day 10: a date of 15 March 2025 moves to April and gives
                // 202504, while 10 March stays 202503. A null or zero closing day always keeps the
                // month of the date.
                if (closeDay > 0 && data.Day > closeDay)
                    refDate = refDate.AddMonths(1);
                faturaReferencia = refDate.Year * 100 + refDate.Month;
            }

            // Typed text is trimmed and used as is. Otherwise the description is "Category -
            // Subcategory", or just the category name, or "Lançamento" when the category was not
            // found in the active list.
            var descricao = string.IsNullOrWhiteSpace(req.Descricao)
                ? (subcategoriaSelecionada == null
                    ? (categoriaSelecionada?.CategoriaDes ?? "Lançamento")
                    : $"{categoriaSelecionada?.CategoriaDes} - {subcategoriaSelecionada.SubcategoriaDes}")
                : req.Descricao.Trim();

            // The sign depends on the mode. The value is -Valor for despesa and +Valor otherwise.
            // MovimentacaoDatamov is the date only when Pago and 1753-01-01 otherwise. ForceCreate
            // is passed through from the request as is.
            var dto = new
            {
                UsuarioId = usuarioId,
                OwnerUsuarioId = req.OwnerUsuarioId,

                MovimentacaoData = data,

                MovimentacaoDesc = descricao,
                MovimentacaoValor = isDespesa ? -Math.Abs(req.Valor) : Math.Abs(req.Valor),

                ContaId = req.ContaId,
                MovimentacaoConta = contaSelecionada.ContaDes ?? "",

                CategoriaId = req.CategoriaId,
                MovimentacaoCategoria = categoriaSelecionada?.CategoriaDes ?? "",

                SubcategoriaId = req.SubcategoriaId > 0 ? req.SubcategoriaId : (short?)null,
                MovimentacaoSubcategoria = subcategoriaSelecionada?.SubcategoriaDes ?? "",

                MovimentacaoFaturaMesano = faturaReferencia,
                MovimentacaoFitid = "",

                MovimentacaoParcatual = (short)1,
                MovimentacaoParcTot = (short)1,

                MovimentacaoParcelado = true,
                MovimentacaoConciliado = false,

                MovimentacaoObs = "",
                MovimentacaoPosicao = posicao,

                MaId = 0,
                MtId = 0,
                MovimentacaoOrigemId = 0,

                MovimentacaoQtdmoeda = 0m,
                MovimentacaoMoeda = "",

                MovimentacaoDesccmpl = descricao,
                MovimentacaoDtcriacao = data,
                MovimentacaoDatamov = req.Pago ? data : new DateTime(1753, 1, 1),
                MovimentacaoUpdatedAt = data,

                ForceCreate = req.ForceCreate
            };

            // Expects a success status for a created movement and 409 for a possible duplicate.
            var response = await client.PostAsJsonAsync("api/Movimentacoes", dto);

            // Learning runs only after the movement was created. Its failure is just logged, so
            // the caller still gets success.
            if (response.IsSuccessStatusCode)
            {
                // AUTO-LEARN: grava descrição → categoria+subcategoria
                try
                {
                    await LearnFromTransaction(client, descricao, req.CategoriaId, req.SubcategoriaId > 0 ? req.SubcategoriaId : (short?)null);
                }
                catch (Exception learnEx)
                {
                    _logger.LogWarning(learnEx, "[ARCADE] Auto-learn failed (mov criada com sucesso)");
                }
                return Json(new { success = true });
            }

            // Duplicata: backend retorna 409 Conflict
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                // The isDuplicatePossible flag lets the caller tell this case apart, so it can
                // send the request again with ForceCreate set.
                var errBody = await response.Content.ReadAsStringAsync();
                return Json(new
                {
                    success = false,
                    isDuplicatePossible = true,
                    message = ExtractApiMessage(errBody) ?? "Possível duplicata encontrada."
                });
            }

            var generalErr = await response.Content.ReadAsStringAsync();
            _logger.LogError("[ARCADE] Create error: {Status} {Body}", response.StatusCode, generalErr);
            return Json(new { success = false, message = ExtractApiMessage(generalErr) ?? "Erro ao lançar." });
        }
        catch (Exception ex)
        {
            // Any exception, including a failed claim parse or bad JSON, ends here with a generic
            // message.
            _logger.LogError(ex, "[ARCADE] Exception");
            return Json(new { success = false, message = "Erro interno ao lançar." });
        }
    }

    /// <summary>
    /// Returns the "message" (or "mensagem") field of a JSON error body, or null when the body is not JSON or has
    /// no such field, so callers fall back to their own text.
    /// </summary>
    private static string? ExtractApiMessage(string body)
    {
        try
        {
            // Empty or non-JSON text makes Parse throw, and the catch turns that into null.
            var doc = System.Text.Json.JsonDocument.Parse(body);
            // "message" is checked before "mensagem". A root that is not an object, or a value
            // that is not a string, also throws and ends as null.
            if (doc.RootElement.TryGetProperty("message", out var msg) || doc.RootElement.TryGetProperty("mensagem", out msg))
                return msg.GetString();
            return null;
        }
        catch
        {
            return null;
        }
    }


    /// <summary>
    /// id is the decimal MovimentacaoId of either leg of the transfer.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> EditTransferencia(decimal id, string? returnUrl = null)
    {
        var client = _httpClientFactory.CreateClient("API");
        var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (accessTokenClaim != null)
        {
            client.DefaultRequestHeaders.Authorization = 
                new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
        }

        var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        var loggedUserId = short.Parse(usuarioIdClaim?.Value ?? "0");

        var response = await client.GetAsync($"api/Movimentacoes/{id}");

        // Any non-success status, not only 404, is reported as NotFound.
        if (!response.IsSuccessStatusCode)
        {
            return NotFound();
        }

        var movimentacao = await response.Content.ReadFromJsonAsync<MovimentacaoDTO>();

        if (movimentacao == null)
        {
            return NotFound();
        }

        // A negative amount means this record is the outgoing leg, so its account is the origin.
        bool isOutgoing = movimentacao.MovimentacaoValor < 0;

        // Try to find linked movement
        decimal? linkedId = null;
        MovimentacaoDTO? linked = null;

        // Only movements dated on the same day as this one are fetched.
        var dateFilter = $"?dataInicio={movimentacao.MovimentacaoData:yyyy-MM-dd}&dataFim={movimentacao.MovimentacaoData:yyyy-MM-dd}";
        var relatedResponse = await client.GetAsync($"api/Movimentacoes{dateFilter}");
        if (relatedResponse.IsSuccessStatusCode)
        {
            var related = await relatedResponse.Content.ReadFromJsonAsync<List<MovimentacaoDTO>>() ?? new List<MovimentacaoDTO>();
            // The paired leg is one with a different id, the same date, the same absolute value
            // and installment number, and the TRANSFERENCIA tag. If several match, the first in
            // API order is taken.
            linked = related.FirstOrDefault(m => 
                m.MovimentacaoId != id && 
                m.MovimentacaoData.Date == movimentacao.MovimentacaoData.Date &&
                Math.Abs(m.MovimentacaoValor) == Math.Abs(movimentacao.MovimentacaoValor) &&
                m.MovimentacaoParcatual == movimentacao.MovimentacaoParcatual &&
                m.MovimentacaoTag == "TRANSFERENCIA");

            // Stays null when the lookup fails or no leg matches.
            linkedId = linked?.MovimentacaoId;
        }

        // Safely clean description
        var cleanDesc = (movimentacao.MovimentacaoDesc ?? "");
        // Keeps the text after the first " - ". For example, "Transferência - Aluguel (Parcela
        // 1/3)" becomes "Aluguel (Parcela 1/3)", and the next step turns it into "Aluguel".
        if (cleanDesc.Contains(" - "))
        {
            cleanDesc = cleanDesc.Substring(cleanDesc.IndexOf(" - ") + 3);
        }
        if (cleanDesc.Contains("(Parcela"))
        {
            cleanDesc = cleanDesc.Substring(0, cleanDesc.IndexOf("(Parcela")).Trim();
        }

        var currentContaId = movimentacao.ContaId ?? 0;
        // The other account comes from the stored MovimentacaoTrfContaOrigemId. If that is null or
        // zero, it comes from the linked leg's account, and if neither exists it is 0.
        var origemHeuristic = movimentacao.MovimentacaoTrfContaOrigemId ?? 0;
        if (origemHeuristic == 0 && linked != null)
        {
            origemHeuristic = linked.ContaId ?? 0;
        }

        // For an incoming leg the two accounts are swapped, so origin and destination always
        // describe the money's direction.
        var viewModel = new TransferenciaViewModel
        {
            MovimentacaoId = id,
            DataTransferencia = movimentacao.MovimentacaoData,
            Valor = Math.Abs(movimentacao.MovimentacaoValor),
            ContaOrigemId = isOutgoing ? currentContaId : origemHeuristic,
            ContaDestinoId = isOutgoing ? origemHeuristic : currentContaId,
            Descricao = cleanDesc,
            Observacao = movimentacao.MovimentacaoObs,
            NumeroParcelas = movimentacao.MovimentacaoParcTot ?? 1,
            MovimentacaoStatus = movimentacao.MovimentacaoPosicao?.Trim() == "C" // Efetivada se Conciliada (C)
        };

        // Carregar contas no ViewModel
        await PopulateContasForTransfer(viewModel, includeInactive: true);

        // The shared Transferencia view uses IsEdit and ReturnUrl to switch into edit mode.
        ViewData["Title"] = "Editar Transferência";
        ViewData["IsEdit"] = true;
        ViewData["ReturnUrl"] = returnUrl;
        
        return View("Transferencia", viewModel);
    }
}
