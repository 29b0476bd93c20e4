/*
 * Serves the pages and JSON actions for recurring (fixed) expenses and transfers by calling a
 * backend API. Every action creates the named "API" client and, when the user has an "AccessToken"
 * claim, sends it as a Bearer header. FixedExpenses merges expense and transfer templates, filters
 * shared ones by a preference kept in session, sorts them and computes monthly totals.
 * FixedTransfers loads transfer templates plus active accounts for the view. CreateFixedTransfer
 * turns a form request into a recurring negative movement with a computed first date, and
 * DeleteFixedTransfer removes a template by id.
 */
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;

namespace NorsaRo.Web.Controllers;

[Authorize]
public partial class MovimentacoesController : Controller
{
    /// <summary>
    /// Each action asks this factory for its own "API" client, so the Authorization header set on
    /// one client is not shared with other requests.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<MovimentacoesController> _logger;

    /// <summary>
    /// Both dependencies come from dependency injection; the controller keeps no other state
    /// between requests.
    /// </summary>
    public MovimentacoesController(IHttpClientFactory httpClientFactory, ILogger<MovimentacoesController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// A null incluirCompartilhadas means "not given in the query", which makes the method fall
    /// back to the session preference instead of overwriting it.
    /// </summary>
    public async Task<IActionResult> FixedExpenses(bool? incluirCompartilhadas = null)
    {
        var viewModel = new FixedExpensesListViewModel();
        
        // Load IncluirCompartilhadas preference from query or session (default: personal only)
        if (incluirCompartilhadas.HasValue)
        {
            // Storing the explicit choice in session lets later visits without the query parameter
            // keep the same filter.
            HttpContext.Session.SetString("Pref_IncluirCompartilhadas", incluirCompartilhadas.Value ? "true" : "false");
        }
        else
        {
            var savedPref = HttpContext.Session.GetString("Pref_IncluirCompartilhadas");
            // A missing or unparseable session value leaves the parameter null, so the default
            // below applies.
            if (savedPref != null && bool.TryParse(savedPref, out var savedBool))
                incluirCompartilhadas = savedBool;
        }
        // Example: no query value and no session value gives false, so only templates with
        // IsShared false are listed.
        var incCompart = incluirCompartilhadas ?? false;
        viewModel.IncluirCompartilhadas = incCompart;
            
        var client = _httpClientFactory.CreateClient("API");
        // Without this claim the request goes out with no Authorization header; the API's answer
        // is then handled like any other status.
        var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (token != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
        }

        try
        {
            // Expense and transfer templates are loaded in parallel
            var expenseTask = client.GetAsync("api/Movimentacoes/FixedExpenseTemplates");
            var transferTask = client.GetAsync("api/Movimentacoes/FixedTransferTemplates");

            // If either request throws, the await rethrows and control jumps to the catch; after
            // it completes, reading Result below does not block.
            await Task.WhenAll(expenseTask, transferTask);

            // Combine all recurring transactions (expenses + transfers)
            var allTemplates = new List<FixedExpenseTemplateDTO>();
            // A failed status on either call leaves that group out and sets the error message, so
            // a partial list is not shown as complete.
            if (expenseTask.Result.IsSuccessStatusCode)
            {
                // A JSON body of null is treated as an empty list rather than failing.
                var expenseTemplates = await expenseTask.Result.Content.ReadFromJsonAsync<List<FixedExpenseTemplateDTO>>();
                allTemplates.AddRange(expenseTemplates ?? new List<FixedExpenseTemplateDTO>());
            }
            else
            {
                // The status is logged for diagnosis; the user only sees the shared generic
                // message, which the transfer branch may set again.
                _logger.LogError("[WEB] FixedExpenseTemplates API error: {Status}", expenseTask.Result.StatusCode);
                ViewBag.Error = "Erro ao carregar recorrências fixas.";
            }
            if (transferTask.Result.IsSuccessStatusCode)
            {
                var transferTemplates = await transferTask.Result.Content.ReadFromJsonAsync<List<FixedExpenseTemplateDTO>>();
                allTemplates.AddRange(transferTemplates ?? new List<FixedExpenseTemplateDTO>());
            }
            else
            {
                _logger.LogError("[WEB] FixedTransferTemplates API error: {Status}", transferTask.Result.StatusCode);
                ViewBag.Error = "Erro ao carregar recorrências fixas.";
            }

            // This count is taken before the shared filter, so it can exceed the number of rows
            // shown.
            _logger.LogInformation("[WEB] Loaded {Count} total recurring templates (expenses + transfers)", allTemplates.Count);

            // HasShared is computed before filtering so the view can still offer the shared toggle
            // when shared items are hidden.
            viewModel.HasShared = allTemplates.Any(t => t.IsShared);
            if (!incCompart)
                allTemplates = allTemplates.Where(t => !t.IsShared).ToList();
            // Templates are copied into view items one by one, keeping the API order (expenses
            // first, then transfers) until the sort below.
            foreach (var t in allTemplates)
            {
                // OwnerUsuarioId carries the template's UsuarioId only for shared items; personal
                // items get 0.
                viewModel.Items.Add(new FixedExpenseItem
                {
                    MovimentacaoId = t.MovimentacaoId,
                    MovimentacaoDesc = t.MovimentacaoDesc,
                    MovimentacaoValor = t.MovimentacaoValor,
                    MovimentacaoData = t.MovimentacaoData,
                    MovimentacaoDataFinalDespFixa = t.MovimentacaoDataFinalDespFixa,
                    ContaId = t.ContaId,
                    MovimentacaoConta = t.MovimentacaoConta,
                    CategoriaId = t.CategoriaId,
                    MovimentacaoCategoria = t.MovimentacaoCategoria,
                    SubcategoriaId = t.SubcategoriaId,
                    MovimentacaoSubcategoria = t.MovimentacaoSubcategoria,
                    MovimentacaoObs = t.MovimentacaoObs,
                    ProximoVencimento = t.ProximoVencimento,
                    AtivaProximoMes = t.AtivaProximoMes,
                    OcorrenciasGeradas = t.OcorrenciasGeradas,
                    TemPagamentoPendente = t.TemPagamentoPendente,
                    MovimentacaoTag = t.MovimentacaoTag,
                    ContaDestinoId = t.ContaDestinoId,
                    MovimentacaoContaDestino = t.MovimentacaoContaDestino,
                    IsShared = t.IsShared,
                    OwnerUsuarioId = t.IsShared ? t.UsuarioId : (short)0,
                    OwnerNome = t.OwnerNome
                });
            }
            // OrderBy is a stable sort, so items with the same next due date keep the
            // expense-then-transfer order from the merge.
            viewModel.Items = viewModel.Items.OrderBy(i => i.ProximoVencimento).ToList();

            // Current month totals: income and expenses, excluding transfers
            var expenses = viewModel.Items.Where(i => !i.IsTransferencia).ToList();
            
            // Totals use the already filtered list, so hidden shared items do not count. Example:
            // values +1000, -300 and -200 give receitas 1000 and despesas 500.
            viewModel.TotalReceitasMensalAtual = expenses
                .Where(i => i.MovimentacaoValor > 0)
                .Sum(i => i.MovimentacaoValor);
            
            viewModel.TotalDespesasMensalAtual = expenses
                .Where(i => i.MovimentacaoValor < 0)
                .Sum(i => Math.Abs(i.MovimentacaoValor));
            
            // Continuing the example, 1000 - 500 gives a monthly net of 500; a negative result
            // means expenses exceed income.
            viewModel.TotalMensalAtual = viewModel.TotalReceitasMensalAtual - viewModel.TotalDespesasMensalAtual;
            
            // Transfers separately (both positive and negative are transfers)
            viewModel.TotalTransferenciasMensal = viewModel.Items
                .Where(i => i.IsTransferencia)
                .Sum(i => Math.Abs(i.MovimentacaoValor));

            // Next month totals: active templates only, excluding transfers
            var expensesNextMonth = viewModel.Items
                .Where(i => !i.IsTransferencia && i.AtivaProximoMes)
                .ToList();
            
            // Only items flagged AtivaProximoMes count here, so a template ending this month drops
            // out of next month's totals.
            viewModel.TotalReceitasProximoMes = expensesNextMonth
                .Where(i => i.MovimentacaoValor > 0)
                .Sum(i => i.MovimentacaoValor);
            
            viewModel.TotalDespesasProximoMes = expensesNextMonth
                .Where(i => i.MovimentacaoValor < 0)
                .Sum(i => Math.Abs(i.MovimentacaoValor));
            
            viewModel.TotalProximoMes = viewModel.TotalReceitasProximoMes - viewModel.TotalDespesasProximoMes;
        }
        catch (Exception ex)
        {
            // Items and totals already set before the exception stay in the view model, so the
            // page can show partial data together with the error.
            _logger.LogError(ex, "[WEB] Exception loading recurring templates");
            ViewBag.Error = "Erro ao carregar recorrências fixas.";
        }

        // The view is returned in every case; failures are reported only through ViewBag.Error.
        return View(viewModel);
    }

    /// <summary>
    /// Shows the fixed transfers page; embed=1 in the query hides the menu so the page can be shown
    /// inside another page.
    /// </summary>
    public async Task<IActionResult> FixedTransfers()
    {
        if (Request.Query["embed"] == "1") ViewBag.HideMenu = true;
        var client = _httpClientFactory.CreateClient("API");
        var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (token != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
        }

        // Starting with an empty list ensures the view receives a non-null model even when the API
        // call fails.
        var templates = new List<FixedExpenseTemplateDTO>();
        try
        {
            var response = await client.GetAsync("api/Movimentacoes/FixedTransferTemplates");
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<List<FixedExpenseTemplateDTO>>();
                templates = result ?? new List<FixedExpenseTemplateDTO>();
            }
            else
            {
                ViewBag.Error = "Erro ao carregar transferências fixas.";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WEB] Exception loading fixed transfer templates");
            ViewBag.Error = "Erro ao carregar transferências fixas.";
        }

        // Load accounts for autocomplete
        var contas = new List<Models.DTOs.ContaDTO>();
        // Accounts are loaded in a separate try so a failure here leaves an empty list without
        // hiding the templates or setting an error.
        try
        {
            var contaResponse = await client.GetAsync("api/Contas?activeOnly=true");
            if (contaResponse.IsSuccessStatusCode)
            {
                var result = await contaResponse.Content.ReadFromJsonAsync<List<Models.DTOs.ContaDTO>>();
                contas = result ?? new List<Models.DTOs.ContaDTO>();
            }
        }
        catch { /* best effort */ }
        // The view reads the account list from ViewBag for autocomplete; it is empty whenever
        // loading failed.
        ViewBag.Contas = contas;

        return View(templates);
    }

    /// <summary>
    /// Takes a JSON body and always answers with JSON carrying success and message, never a
    /// redirect.
    /// </summary>
    [HttpPost]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> CreateFixedTransfer([FromBody] Models.DTOs.CreateFixedTransferRequestDTO dto)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
            }

            var userId = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            // A missing claim falls back to 0; a non-numeric claim makes short.Parse throw, which
            // ends in the generic error reply.
            var usuarioId = short.Parse(userId?.Value ?? "0");
            
            // Transfer is a negative expense (money leaving the account)
            var valorNegativo = -Math.Abs(dto.Valor);
            
            // Calcular primeira ocorrência com base no dia de vencimento informado
            var agora = DateTime.Now;
            // Days below 1 are raised to 1; values above the month length are clamped below.
            int diaVencimento = Math.Max(1, dto.DiaVencimento);
            // A due day already past this month moves the first occurrence to next month. Example:
            // today is the 20th; day 10 gives next month, day 20 stays in this month.
            DateTime referencia = diaVencimento < agora.Day ? agora.AddMonths(1) : agora;
            // Example: day 31 with a 30-day reference month gives the 30th.
            int diaFinal = Math.Min(diaVencimento, DateTime.DaysInMonth(referencia.Year, referencia.Month));
            // The first occurrence date has no time part, and the same date is reused for
            // FitBancariaData and OrigemVencimento.
            DateTime dataReferencia = new DateTime(referencia.Year, referencia.Month, diaFinal);
            // The amount is forced negative and the movement is marked recurring, tagged
            // TRANSFERENCIA and categorized as a transfer, with no category or subcategory ids.
            var data = new
            {
                UsuarioId = usuarioId,
                OwnerUsuarioId = dto.OwnerUsuarioId,
                MovimentacaoData = dataReferencia,
                MovimentacaoDesc = dto.Descricao,
                MovimentacaoValor = valorNegativo,
                ContaId = dto.ContaOrigemId,
                CategoriaId = (short?)null,
                SubcategoriaId = (short?)null,
                MovimentacaoCategoria = "Transferência",
                MovimentacaoDespfixa = true,
                MovimentacaoDataFinalDespFixa = dto.DataFim,
                MovimentacaoTag = "TRANSFERENCIA",
                MovimentacaoTrfContaOrigemId = dto.ContaDestinoId,
                MovimentacaoPosicao = "A",
                MovimentacaoObs = dto.Observacao ?? "",
                MovimentacaoNumParcela = 1,
                MovimentacaoTotParcela = 1,
                MovimentacaoPago = true,
                MovimentacaoFlagFatura = 0,
                MovimentacaoFaturaPaga = 0,
                FaturaVencimento = "",
                FitBancaria = dto.Descricao,
                FitBancariaData = dataReferencia,
                MovimentacaoDtPagamento = new DateTime(1753, 1, 1),
                OrigemVencimento = dataReferencia,
                ContaConciliada = true
            };

            var response = await client.PostAsJsonAsync("api/Movimentacoes", data);
            
            if (response.IsSuccessStatusCode)
            {
                // Both FixedTransfers views read the "success" field, as DeleteFixedTransfer answers.
                return Json(new { success = true, message = "Transferência fixa criada com sucesso!" });
            }
            else
            {
                // The error body is read only for the log; the client gets a fixed message.
                var errorBody = await response.Content.ReadAsStringAsync();
                _logger.LogError("[WEB] CreateFixedTransfer API error: {Status} - {Body}", response.StatusCode, errorBody);
                return Json(new { success = false, message = "Erro ao criar transferência fixa." });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WEB] CreateFixedTransfer exception");
            return Json(new { success = false, message = "Erro ao processar requisição." });
        }
    }

    /// <summary>
    /// Deletes through the generic FixedExpenseTemplate endpoint by id and answers with JSON
    /// containing success.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> DeleteFixedTransfer(decimal id)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
            }

            var response = await client.DeleteAsync($"api/Movimentacoes/FixedExpenseTemplate/{id}");
            if (response.IsSuccessStatusCode)
            {
                return Json(new { success = true });
            }
            // A non-success status is not logged here, unlike exceptions.
            return Json(new { success = false, message = "Erro ao excluir transferência fixa." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WEB] DeleteFixedTransfer exception");
            return Json(new { success = false, message = "Erro interno." });
        }
    }
}
