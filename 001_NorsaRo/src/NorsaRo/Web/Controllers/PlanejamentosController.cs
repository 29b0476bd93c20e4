/*
 * Serves the planning pages and their AJAX endpoints by forwarding each request to a backend HTTP
 * API instead of touching data directly. Every action gets its client from GetClient, which takes
 * the named "API" client and attaches the signed-in user's AccessToken claim as a bearer header,
 * so each call runs as that user. Page actions fetch DTOs, fill ViewBag with categories or
 * creation limits, and render a view. JSON actions answer Ok, BadRequest or a status code that
 * follows the API outcome. StopRecurrence, UpdateCategoryMeta and AdjustPlan read the full plan
 * from the details endpoint, change it in memory, then PUT the whole object back.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Helpers;
using NorsaRo.Web.Infrastructure;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.ViewModels;
namespace NorsaRo.Web.Controllers;

/// <summary>
/// The suppression only affects the CA1873 analyzer warning. [Authorize] means every action runs
/// for a signed-in user, whose claims GetClient reads for the API token.
/// </summary>
[SuppressMessage(
    "Performance",
    "CA1873:Avoid potentially expensive logging",
    Justification = "LogError uses fixed strings in this controller"
)]
[Authorize]
public class PlanejamentosController : Controller
{
    /// <summary>
    /// GetClient creates a fresh named client from this factory on every call, so no client or
    /// header state is kept between calls or requests.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<PlanejamentosController> _logger;

    public PlanejamentosController(
        IHttpClientFactory httpClientFactory,
        ILogger<PlanejamentosController> logger
    )
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Builds the monthly list page: maintenance call, filtered list, creation limit, year picker,
    /// totals, and in the V2 layout per-plan budget details plus categories.
    /// </summary>
    public async Task<IActionResult> Index(int? month, int? year, string? termo)
    {
        // Missing month or year fall back to the server's local current date, independently of
        // each other.
        var selectedMonth = month ?? DateTime.Now.Month;
        var selectedYear = year ?? DateTime.Now.Year;

        // 1. Calculate Filter Dates for Month-First UI
        var startDate = new DateTime(selectedYear, selectedMonth, 1);
        // Going forward a month and back one day yields the last day whatever the month length,
        // e.g. 2024-02-01 becomes 2024-03-01, then 2024-02-29.
        var endDate = startDate.AddMonths(1).AddDays(-1);

        var plans = new List<PlanejamentoSummaryDTO>();

        // 2. Fetch Planning List with Date Range
        try
        {
            var client = GetClient();

            // Execute Auto-Renew Maintenance before fetching list
            try
            {
                // This is awaited before the list request, so whatever the endpoint changes is
                // finished before the list is read. Its status code is not checked, and the empty
                // catch lets a failure still load the page.
                await client.PostAsync(
                    $"api/Planejamentos/auto-renew?month={selectedMonth}&year={selectedYear}",
                    null
                );
            }
            catch
            {
                /* Ignore errors in auto-renew to not block the page load */
            }

            // Both dates go in yyyy-MM-dd form, so the list covers the whole selected month, e.g.
            // dataInicio=2024-02-01&dataFim=2024-02-29.
            var queryParams = new List<string>
            {
                $"dataInicio={startDate:yyyy-MM-dd}",
                $"dataFim={endDate:yyyy-MM-dd}",
            };

            if (!string.IsNullOrEmpty(termo))
            {
                // Escaping keeps spaces, '&' or '=' in the search term from breaking the query
                // string, e.g. "a&b" is sent as "a%26b".
                queryParams.Add($"termo={Uri.EscapeDataString(termo)}");
            }

            var url = "api/Planejamentos";
            if (queryParams.Any())
            {
                url += "?" + string.Join("&", queryParams);
            }

            var response = await client.GetAsync(url);
            // A non-success status leaves plans empty, so the page renders with no cards and zero
            // totals instead of failing.
            if (response.IsSuccessStatusCode)
            {
                var data = await response.Content.ReadFromJsonAsync<List<PlanejamentoSummaryDTO>>();
                plans = data ?? new List<PlanejamentoSummaryDTO>();
            }
        }
        catch (Exception ex)
        {
            // Any network or JSON error is logged and the page still renders with the empty list.
            _logger.LogError(ex, "Error fetching planning list");
        }

        // 3. Check Limits for "New Planning" Button
        var client2 = GetClient();
        // A null premium status counts as not premium.
        var premiumStatus = await PremiumHelper.GetPremiumStatusAsync(client2);
        bool isPremium = premiumStatus?.HasPremiumFeatures ?? false;

        // This second request counts active plans with no date or search filter, so the limit does
        // not depend on the month being viewed.
        var response2 = await client2.GetAsync("api/Planejamentos?activeOnly=true");
        int activeCount = 0;
        if (response2.IsSuccessStatusCode)
        {
            var allPlans =
                await response2.Content.ReadFromJsonAsync<List<PlanejamentoSummaryDTO>>();
            activeCount = allPlans?.Count ?? 0;
        }

        ViewBag.IsPremium = isPremium;
        // Non-premium users may create a plan only while they have fewer than two active ones: a
        // count of 1 gives true, a count of 2 gives false.
        ViewBag.CanCreatePlan = isPremium || activeCount < 2;
        ViewBag.PlanCount = activeCount;

        var currentYear = DateTime.Now.Year;
        // Six years starting four years back, e.g. in 2025 the picker offers 2021 through 2026.
        var years = Enumerable.Range(currentYear - 4, 6).ToList();
        // Null planned or income values count as zero. Math.Abs makes a negative apurado total
        // count as a positive realised amount.
        var viewModel = new PlanejamentoIndexViewModel
        {
            Plans = plans,
            SelectedMonth = selectedMonth,
            SelectedYear = selectedYear,
            Years = years,
            SearchTerm = termo,
            TotalPlanejado = plans.Sum(p => p.PlanejamentoValorPlan ?? 0),
            TotalRealizado = plans.Sum(p => Math.Abs(p.PlanejamentoTotalApurado)),
            RendaMes = plans.Sum(p => p.PlanejamentoRecebeMes ?? 0),
        };

        // V2: paralelamente buscar o BudgetDetailViewModel de cada plan do mês para exibir
        // limite diário/semanal/mensal disponível no card.
        if (UiV2ViewLocationExpander.IsV2(HttpContext) && plans.Any())
        {
            var jsonOpts = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };

            // One task per plan, each with its own client, all started before any is awaited. Each
            // task catches its own errors and returns a null detail, so one failing plan cannot
            // fault Task.WhenAll.
            var detailTasks = plans
                .Select(async p =>
                {
                    try
                    {
                        var r = await GetClient()
                            .GetAsync(
                                $"api/Planejamentos/{p.PlanejamentoId}/dashboard-detail?month={selectedMonth}&year={selectedYear}"
                            );
                        if (!r.IsSuccessStatusCode)
                            return (p.PlanejamentoId, (BudgetDetailViewModel?)null);
                        var detail =
                            await r.Content.ReadFromJsonAsync<BudgetDetailViewModel>(jsonOpts);
                        return (p.PlanejamentoId, detail);
                    }
                    catch
                    {
                        return (p.PlanejamentoId, (BudgetDetailViewModel?)null);
                    }
                })
                .ToList();

            // Only non-null details are stored, keyed by plan id. A plan whose request failed
            // simply has no entry, and the view must allow for that.
            var details = await Task.WhenAll(detailTasks);
            foreach (var (planId, detail) in details)
                if (detail is not null)
                    viewModel.PlanDetails[planId] = detail;

            // Fetch active categories for the edit modal.
            try
            {
                // A failed status or an exception both leave an empty list, so the view never
                // meets an unset Categorias.
                var catResponse = await GetClient().GetAsync("api/Categorias?activeOnly=true");
                ViewBag.Categorias = catResponse.IsSuccessStatusCode
                    ? await catResponse.Content.ReadFromJsonAsync<List<CategoriaDTO>>(jsonOpts)
                    : new List<CategoriaDTO>();
            }
            catch
            {
                ViewBag.Categorias = new List<CategoriaDTO>();
            }
        }

        return View(viewModel);
    }

    /// <summary>
    /// V2 budget detail for one plan. Month and year are forwarded only when supplied, so with
    /// neither the URL has no query string at all.
    /// </summary>
    public async Task<IActionResult> Detail(int id, int? month, int? year)
    {
        try
        {
            var client = GetClient();

            // Categories are loaded only for the V2 layout, and a failure there never stops the
            // detail page from loading.
            if (UiV2ViewLocationExpander.IsV2(HttpContext))
            {
                try
                {
                    var catResponse = await GetClient().GetAsync("api/Categorias?activeOnly=true");
                    ViewBag.Categorias = catResponse.IsSuccessStatusCode
                        ? await catResponse.Content.ReadFromJsonAsync<List<CategoriaDTO>>(
                            new System.Text.Json.JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true,
                            }
                        )
                        : new List<CategoriaDTO>();
                }
                catch
                {
                    ViewBag.Categorias = new List<CategoriaDTO>();
                }
            }

            var queryParams = new List<string>();
            if (month.HasValue)
                queryParams.Add($"month={month.Value}");
            if (year.HasValue)
                queryParams.Add($"year={year.Value}");

            // For example, id 5 with only month 3 gives
            // "api/Planejamentos/5/dashboard-detail?month=3".
            var url =
                $"api/Planejamentos/{id}/dashboard-detail"
                + (queryParams.Any() ? "?" + string.Join("&", queryParams) : "");

            var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                // Differentiate 404 (genuinely not found) from transient/server errors.
                if (
                    response.StatusCode
                    == System.Net.HttpStatusCode.NotFound
                )
                    return NotFound();
                // Every failure status other than 404 sends the user back to the list instead of
                // showing an error page.
                return RedirectToAction("Index");
            }

            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };
            var detail = await response.Content.ReadFromJsonAsync<BudgetDetailViewModel>(options);

            // An empty or null JSON body is treated like a missing plan.
            if (detail == null)
                return NotFound();

            return View(detail);
        }
        catch (Exception ex)
        {
            // The id goes into the log as a structured value, and the user lands on the list.
            _logger.LogError(ex, "Error fetching budget detail {id}", id);
            return RedirectToAction("Index");
        }
    }

    /// <summary>
    /// Older detail page. Under V2 it redirects to Detail with only the id, so Detail runs without
    /// month or year.
    /// </summary>
    public async Task<IActionResult> Details(short id)
    {
        if (UiV2ViewLocationExpander.IsV2(HttpContext))
            return RedirectToAction(nameof(Detail), new { id });

        try
        {
            var client = GetClient();
            var response = await client.GetAsync($"api/Planejamentos/{id}/details");
            if (response.IsSuccessStatusCode)
            {
                var options = new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                };
                var plan = await response.Content.ReadFromJsonAsync<PlanejamentoDTO>(options);
                return View(plan);
            }

            // Any non-success status, not only 404, ends up as NotFound here.
            return NotFound();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching planning details");
            return RedirectToAction("Index");
        }
    }

    /// <summary>
    /// Shows the create form. Category errors are reported through ViewBag.ErrorMessage while the
    /// form still renders with an empty category list.
    /// </summary>
    public async Task<IActionResult> Create()
    {
        try
        {
            var client = GetClient();
            var response = await client.GetAsync("api/Categorias?activeOnly=true");
            if (response.IsSuccessStatusCode)
            {
                var jsonOpts = new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                };
                var categorias =
                    await response.Content.ReadFromJsonAsync<List<CategoriaDTO>>(jsonOpts);
                _logger.LogInformation(
                    "[Create] Categories fetched: {Count}",
                    categorias?.Count ?? 0
                );
                ViewBag.Categorias = categorias;
            }
            else
            {
                _logger.LogWarning(
                    "[Create] Failed to fetch categories: {StatusCode}",
                    response.StatusCode
                );
                ViewBag.ErrorMessage = "Erro ao buscar categorias: " + response.ReasonPhrase;
                ViewBag.Categorias = new List<CategoriaDTO>();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Create] Exception fetching categories");
            ViewBag.ErrorMessage =
                "Erro interno ao buscar categorias: " + ex.GetType().Name + " - " + ex.Message;
            ViewBag.Categorias = new List<CategoriaDTO>();
        }

        // Defaults the plan period from now to one month later, e.g. 10 March to 10 April.
        return View(new PlanejamentoDTO { PlanejamentoDataini = DateTime.Now, PlanejamentoDataFim = DateTime.Now.AddMonths(1) });
    }

    /// <summary>
    /// JSON endpoint for the create form. An invalid model returns 400 with the ModelState errors,
    /// and exceptions return 500 with the exception message.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] PlanejamentoDTO model)
    {
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        try
        {
            var client = GetClient();
            var response = await client.PostAsJsonAsync("api/Planejamentos", model);
            if (response.IsSuccessStatusCode)
            {
                return Ok();
            }
            // The API's error body is passed back unchanged as the 400 text, so the calling script
            // sees the API's own message.
            var error = await response.Content.ReadAsStringAsync();
            return BadRequest(error);
        }
        catch (Exception ex)
        {
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Loads the plan and then its categories with the same client. A missing plan gives 404, and
    /// any exception sends the user to the list.
    /// </summary>
    public async Task<IActionResult> Edit(short id)
    {
        try
        {
            var client = GetClient();
            var jsonOpts = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };

            // Fetch plan details
            var response = await client.GetAsync($"api/Planejamentos/{id}/details");
            if (!response.IsSuccessStatusCode)
                return NotFound();
            var plan = await response.Content.ReadFromJsonAsync<PlanejamentoDTO>(jsonOpts);

            // Populate ViewBag with categories.
            var catResponse = await client.GetAsync("api/Categorias?activeOnly=true");
            if (catResponse.IsSuccessStatusCode)
            {
                ViewBag.Categorias = await catResponse.Content.ReadFromJsonAsync<List<CategoriaDTO>>(jsonOpts);
            }
            else
            {
                // A failed category request still renders the form, just with no categories to
                // choose from.
                ViewBag.Categorias =
                    new System.Collections.Generic.List<NorsaRo.Web.Models.DTOs.CategoriaDTO>();
            }

            return View(plan);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error edit plan");
            return RedirectToAction("Index");
        }
    }

    /// <summary>
    /// Replaces the plan through a PUT with the posted body. The route id picks which plan is
    /// updated.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Edit(short id, [FromBody] PlanejamentoDTO model)
    {
        _logger.LogInformation("[WEB] Edit Planning POST - ID: {Id}", id);

        if (!ModelState.IsValid)
        {
            // All validation messages are flattened into one log line, e.g. two errors become "A |
            // B".
            var errorMsg = string.Join(
                " | ",
                ModelState
                    .Values.SelectMany(v => v.Errors)
                    .Select(e => e.ErrorMessage)
            );
            _logger.LogWarning("[WEB] Edit Planning - Invalid Model: {Errors}", errorMsg);
            return BadRequest(ModelState);
        }

        try
        {
            var client = GetClient();
            var response = await client.PutAsJsonAsync($"api/Planejamentos/{id}", model);
            if (response.IsSuccessStatusCode)
            {
                return Ok();
            }
            var error = await response.Content.ReadAsStringAsync();
            return BadRequest(error);
        }
        catch (Exception ex)
        {
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Asks the API's clone endpoint, with no request body, to copy the plan. The caller only gets
    /// fixed messages, never the API's error text.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Duplicate(short id)
    {
        try
        {
            var client = GetClient();
            var response = await client.PostAsync($"api/Planejamentos/{id}/clone", null);
            if (response.IsSuccessStatusCode)
            {
                return Ok();
            }
            return BadRequest("Erro ao duplicar planejamento.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao duplicar planejamento");
            return StatusCode(500, "Erro interno");
        }
    }

    /// <summary>
    /// Any failure, including an exception, returns a bare 400, and nothing is logged.
    /// </summary>
    [HttpDelete]
    public async Task<IActionResult> Delete(short id)
    {
        try
        {
            var client = GetClient();
            var response = await client.DeleteAsync($"api/Planejamentos/{id}");
            if (response.IsSuccessStatusCode)
            {
                return Ok();
            }
            return BadRequest();
        }
        catch
        {
            return BadRequest();
        }
    }

    /// <summary>
    /// Read-modify-write: every other field is sent back exactly as the details endpoint returned
    /// it, and only the type changes.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> StopRecurrence(short id)
    {
        try
        {
            var client = GetClient();
            var response = await client.GetAsync($"api/Planejamentos/{id}/details");
            if (!response.IsSuccessStatusCode)
                return NotFound();

            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };
            var plan = await response.Content.ReadFromJsonAsync<PlanejamentoDTO>(options);

            if (plan == null)
                return NotFound();

            // Turn into one-off plan (Avulso)
            plan.PlanejamentoTipo = 1;

            // The PUT sends the whole plan, so the update goes through the same endpoint as Edit.
            var putResponse = await client.PutAsJsonAsync($"api/Planejamentos/{id}", plan);
            if (putResponse.IsSuccessStatusCode)
                return Ok();
            return BadRequest("Erro ao parar recorrência.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping recurrence");
            return StatusCode(500, ex.Message);
        }
    }

    /// <summary>
    /// Forwards a budget check for a prospective expense and passes the API's JSON answer back to
    /// the caller.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> CheckBudget(
        short categoriaId,
        short? subcategoriaId,
        DateTime date,
        decimal amount
    )
    {
        try
        {
            var client = GetClient();
            // InvariantCulture keeps "." as the decimal separator whatever the server culture,
            // e.g. 12.5 stays "12.5" instead of becoming "12,5".
            var url =
                $"api/Planejamentos/check-budget?categoriaId={categoriaId}&date={date:yyyy-MM-dd}&amount={amount.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            // A null subcategory compares as false, so both null and 0 leave the parameter out.
            if (subcategoriaId > 0)
                url += $"&subcategoriaId={subcategoriaId}";

            var response = await client.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                // Reading into object yields a JSON element that Ok serializes again, so the shape
                // of the answer passes through untouched.
                var data = await response.Content.ReadFromJsonAsync<object>(); // Pass through
                return Ok(data);
            }
            return BadRequest();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking budget");
            return StatusCode(500);
        }
    }

    /// <summary>
    /// The months value goes to the API as given, with 6 when the caller omits it. The answer is
    /// relayed as raw JSON text without being deserialized.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Suggest(short categoriaId, int months = 6)
    {
        try
        {
            var client = GetClient();
            var response = await client.GetAsync(
                $"api/Planejamentos/suggest?categoriaId={categoriaId}&months={months}"
            );
            if (!response.IsSuccessStatusCode)
                return BadRequest();

            var content = await response.Content.ReadAsStringAsync();
            return Content(content, "application/json");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching budget suggestion");
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Inline single-category meta update from the budget-detail table. Fetches the plan,
    /// scales the category's subcategory metas proportionally to keep their in-plan weights, then
    /// pushes the updated plan back via the existing plan details + PUT.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> UpdateCategoryMeta([FromBody] PlanCategoryMetaRequest req)
    {
        // Negative values are rejected. Zero is allowed: it sets the category to zero and leaves
        // the subcategory metas unscaled.
        if (req == null || req.Valor < 0)
            return BadRequest();

        try
        {
            var client = GetClient();
            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };
            var detailRes = await client.GetAsync($"api/Planejamentos/{req.PlanId}/details");
            if (!detailRes.IsSuccessStatusCode)
                return NotFound();

            var plan = await detailRes.Content.ReadFromJsonAsync<PlanejamentoDTO>(options);
            if (plan == null)
                return NotFound();

            // A category that is not in the plan gives 404, and nothing is sent to the API.
            var category = plan.Categorias?.FirstOrDefault(c => c.CategoriaId == req.CategoriaId);
            if (category == null)
                return NotFound();

            // Proportional redistribution: if total subcat metas > 0 and plan value exists,
            // scale each subcategory meta by (valor / subcatTotal). Keeps internal weights.
            var subcatTotal = category.Subcategorias?.Sum(s => s.MetaGasto ?? 0) ?? 0;
            // Example: subcategory metas 100 and 300 total 400, and Valor 200 gives factor 0.5, so
            // they become 50 and 150. Null or zero metas are skipped and stay as they were.
            // Rounding to two decimals can leave the sum a few cents off Valor.
            if (subcatTotal > 0 && req.Valor > 0)
            {
                var factor = req.Valor / subcatTotal;
                foreach (var sub in category.Subcategorias?.Where(s => s.MetaGasto > 0) ?? Enumerable.Empty<PlanejamentoSubCategoriaDTO>())
                    sub.MetaGasto = Math.Round((sub.MetaGasto ?? 0) * factor, 2);
            }

            // The category value is set even when no subcategory was scaled, e.g. when none has a
            // meta.
            category.ValorPlanejado = req.Valor;

            var putRes = await client.PutAsJsonAsync($"api/Planejamentos/{req.PlanId}", plan);
            if (putRes.IsSuccessStatusCode)
                return Ok();

            var error = await putRes.Content.ReadAsStringAsync();
            return BadRequest(error);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating category meta inline");
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Scales every positive planned value in the plan by pct percent, then PUTs the whole plan
    /// back.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> AdjustPlan(short id, int pct)
    {
        // Accepts -90 to 100 except 0, so a value can shrink to a tenth at most or double at most.
        if (pct is < -90 or > 100 || pct == 0)
            return BadRequest();

        try
        {
            var client = GetClient();
            var detailRes = await client.GetAsync($"api/Planejamentos/{id}/details");
            if (!detailRes.IsSuccessStatusCode)
                return NotFound();

            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };
            var plan = await detailRes.Content.ReadFromJsonAsync<PlanejamentoDTO>(options);
            if (plan == null)
                return NotFound();

            // Dividing by 100m keeps decimal arithmetic, so pct -10 gives factor 0.90 and pct 100
            // gives 2.
            var factor = 1m + pct / 100m;

            foreach (var cat in plan.Categorias)
            {
                // Values round to whole units with Math.Round's default to-even midpoint rule,
                // e.g. 125 × 0.9 = 112.5 becomes 112, while 155 × 0.9 = 139.5 becomes 140. Zero
                // and null values are left alone.
                if (cat.ValorPlanejado > 0)
                    cat.ValorPlanejado = Math.Round(cat.ValorPlanejado.Value * factor, 0);

                foreach (
                    var sub in cat.Subcategorias.Where(s =>
                        s.MetaGasto.GetValueOrDefault() > 0)
                )
                    sub.MetaGasto = Math.Round(sub.MetaGasto.GetValueOrDefault() * factor, 0);
            }

            // The plan total is scaled on its own rather than rebuilt from the categories, so
            // rounding can make it differ slightly from their sum.
            if (plan.PlanejamentoValorPlan > 0)
                plan.PlanejamentoValorPlan = Math.Round(plan.PlanejamentoValorPlan.Value * factor, 0);

            var putRes = await client.PutAsJsonAsync($"api/Planejamentos/{id}", plan);
            if (putRes.IsSuccessStatusCode)
                return Ok();

            var error = await putRes.Content.ReadAsStringAsync();
            return BadRequest(error);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adjusting plan {id}", id);
            return StatusCode(500);
        }
    }

    /// <summary>
    /// Creates a new named client on each call. The bearer header is set on that instance only when
    /// the AccessToken claim exists; otherwise the request goes out with no Authorization header.
    /// </summary>
    private System.Net.Http.HttpClient GetClient()
    {
        var client = _httpClientFactory.CreateClient("API");
        var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (token != null)
        {
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Value);
        }
        return client;
    }
}
