/*
 * Relays fixed-transfer template edits and related actions from the web tier to a backend API
 * reached through the named "API" HttpClient. Each action creates a client, adds the user's
 * "AccessToken" claim as a Bearer header when that claim exists, forwards the request, and turns
 * the API reply into a redirect, a view or a JSON status. The edit action works out the next due
 * date from a day of the month and PATCHes the template. On failure it fetches accounts and
 * templates again so the form can be shown again with the submitted values.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace NorsaRo.Web.Controllers
{
    public partial class MovimentacoesController : Controller
    {
        /// <summary>
        /// On success this redirects with a TempData message. On an API error or exception it sets
        /// ViewBag.Error and re-renders the edit view instead of redirecting.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> EditFixedTransferTemplate(
            decimal id,
            string? returnUrl,
            string movimentacaoDesc, 
            decimal movimentacaoValor, 
            short contaOrigemId, 
            short contaDestinoId,  
            int diaVencimento,
            DateTime? movimentacaoDataFinalDespFixa,
            string? movimentacaoObs,
            short ownerUsuarioId = 0)
        {
            var client = _httpClientFactory.CreateClient("API");
            var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (tokenClaim != null)
            {
                // With no AccessToken claim, the request goes out with no Authorization header.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenClaim.Value);
            }

            try
            {
                var now = DateTime.Now;
                // A day below 1 becomes 1 here. The upper bound is applied further down, once the
                // target month is known.
                var normalized = Math.Max(1, diaVencimento);
                // If the due day has already passed this month, the cycle moves to next month. If
                // today is the 20th, day 10 gives next month while day 20 stays in this month,
                // since the test is strictly less-than.
                var cycleBaseDate = normalized < now.Day ? now.AddMonths(1) : now;
                // Caps the day at the length of the chosen month, so day 31 with a 30-day target
                // month becomes the 30th.
                var effectiveDia = Math.Min(normalized, DateTime.DaysInMonth(cycleBaseDate.Year, cycleBaseDate.Month));
                var movimentacaoData = new DateTime(cycleBaseDate.Year, cycleBaseDate.Month, effectiveDia);

                var dto = new
                {
                    movimentacaoDesc = movimentacaoDesc,
                    movimentacaoValor = -Math.Abs(movimentacaoValor),
                    contaId = contaOrigemId,
                    ownerUsuarioId = ownerUsuarioId,
                    movimentacaoTrfContaOrigemId = contaDestinoId,
                    movimentacaoData = movimentacaoData,
                    movimentacaoDataFinalDespFixa = movimentacaoDataFinalDespFixa,
                    movimentacaoObs = movimentacaoObs ?? ""
                };

                var resp = await client.PatchAsJsonAsync($"api/Movimentacoes/FixedExpenseTemplate/{id}", dto);
                if (resp.IsSuccessStatusCode)
                {
                    TempData["Success"] = "Transferência fixa atualizada com sucesso!";
                    // The redirect follows returnUrl only when it is non-empty and Url.IsLocalUrl
                    // accepts it. Anything else goes to the fixed-expenses list.
                    return Redirect(!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl) ? returnUrl : "/Movimentacoes/FixedExpenses");
                }

                // A non-success status does not throw. It logs the response body and falls through
                // to the form reload below.
                var errBody = await resp.Content.ReadAsStringAsync();
                _logger.LogError("[WEB] EditFixedTransferTemplate PATCH error: {Status} - {Body}", resp.StatusCode, errBody);
                ViewBag.Error = "Erro ao salvar. Verifique os dados e tente novamente.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[WEB] EditFixedTransferTemplate POST exception");
                ViewBag.Error = "Erro interno ao salvar.";
            }

            // Reload contas + template for the view form
            var contas = new List<ContaDTO>();
            FixedExpenseTemplateDTO? templateDto = null;
            try
            {
                // Both GETs are started before either is awaited, so they run at the same time.
                // After Task.WhenAll, reading .Result does not block.
                var contasTask = client.GetAsync("api/Contas?activeOnly=true");
                var templatesTask = client.GetAsync("api/Movimentacoes/FixedTransferTemplates");
                await Task.WhenAll(contasTask, templatesTask);

                if (contasTask.Result.IsSuccessStatusCode)
                {
                    var list = await contasTask.Result.Content.ReadFromJsonAsync<List<ContaDTO>>();
                    contas = list ?? new List<ContaDTO>();
                }

                if (templatesTask.Result.IsSuccessStatusCode)
                {
                    var all = await templatesTask.Result.Content.ReadFromJsonAsync<List<FixedExpenseTemplateDTO>>() ?? new();
                    // The template is matched by MovimentacaoId among all fixed transfer
                    // templates. If it is not found, or that request failed, an empty DTO is used
                    // below.
                    templateDto = all.FirstOrDefault(t => t.MovimentacaoId == id);
                }

                if (templateDto == null)
                {
                    templateDto = new FixedExpenseTemplateDTO();
                }

                // The submitted values overwrite the stored ones so the form shows what the user
                // entered, not what the API holds.
                templateDto.MovimentacaoDesc = movimentacaoDesc;
                templateDto.MovimentacaoValor = movimentacaoValor;
                // This display date differs from the one sent to the API. It always uses the
                // current month with no move to next month, and the day is clamped to 1 through
                // the month length, so day 0 shows as the 1st and day 35 as the last day.
                templateDto.MovimentacaoData = new DateTime(DateTime.Now.Year, DateTime.Now.Month,
                    Math.Clamp(diaVencimento, 1, DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month)));
                templateDto.MovimentacaoDataFinalDespFixa = movimentacaoDataFinalDespFixa;
                templateDto.MovimentacaoObs = movimentacaoObs;
                templateDto.ContaId = contaOrigemId;
                templateDto.ContaDestinoId = contaDestinoId;

                ViewBag.TemplateId = id;
                ViewBag.ReturnUrl = returnUrl ?? "/Movimentacoes/FixedExpenses";
                ViewBag.Contas = contas;
                return View(templateDto);
            }
            catch (Exception ex)
            {
                // If the reload throws, the view is still rendered below from the submitted values
                // alone. contas then holds whatever was loaded before the failure, possibly
                // nothing.
                _logger.LogError(ex, "[WEB] EditFixedTransferTemplate error-reload failed");
            }

            ViewBag.TemplateId = id;
            ViewBag.ReturnUrl = returnUrl ?? "/Movimentacoes/FixedExpenses";
            ViewBag.Contas = contas;
            // This fallback model carries only the id, description, amount, display date and both
            // account ids.
            return View(new FixedExpenseTemplateDTO 
            { 
                MovimentacaoId = id, 
                MovimentacaoDesc = movimentacaoDesc, 
                MovimentacaoValor = movimentacaoValor,
                MovimentacaoData = new DateTime(DateTime.Now.Year, DateTime.Now.Month,
                    Math.Clamp(diaVencimento, 1, DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month))),
                ContaId = contaOrigemId,
                ContaDestinoId = contaDestinoId
            });
        }

        /// <summary>
        /// Forwards a request to turn a template into a concrete movement. It answers { success =
        /// true } or passes on the API status with a fixed message, and returns 500 on exceptions.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> MaterializeFixedExpenseProxy([FromBody] MaterializeProxyRequestDTO dto)
        {
            try
            {
                var client = _httpClientFactory.CreateClient("API");
                var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                if (tokenClaim != null)
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenClaim.Value);

                // When Posicao is null, "C" is sent as MovimentacaoPosicao.
                var body = new { dto.TemplateId, dto.TargetDate, MovimentacaoPosicao = dto.Posicao ?? "C", OwnerUsuarioId = dto.OwnerUsuarioId };
                var response = await client.PostAsJsonAsync("api/Movimentacoes/MaterializeFixedExpense", body);

                if (response.IsSuccessStatusCode)
                    return Json(new { success = true });

                var err = await response.Content.ReadAsStringAsync();
                _logger.LogError("[WEB] MaterializeProxy error: {Status} {Body}", response.StatusCode, err);
                return StatusCode((int)response.StatusCode, new { success = false, message = "Erro ao efetivar." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[WEB] MaterializeProxy exception");
                return StatusCode(500, new { success = false, message = "Erro interno." });
            }
        }
        /// <summary>
        /// Passes on the API's JSON for suggested payments as raw text, without deserialising it.
        /// API errors keep their status code but return only { success = false }.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> SuggestedPayments(decimal templateId, int? year = null, int? month = null)
        {
            try
            {
                var client = _httpClientFactory.CreateClient("API");
                var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                if (tokenClaim != null)
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenClaim.Value);

                var url = $"api/Movimentacoes/FixedExpenseTemplates/{templateId}/SuggestedPayments";
                // The query string is added only when year is given. A month given without a year
                // is ignored, and a missing month with a year uses today's month, so year=2024
                // with no month sends the current month number.
                if (year.HasValue)
                    url += $"?year={year}&month={month ?? DateTime.Today.Month}";

                var apiResponse = await client.GetAsync(url);
                if (!apiResponse.IsSuccessStatusCode)
                    return StatusCode((int)apiResponse.StatusCode, new { success = false });

                var body = await apiResponse.Content.ReadAsStringAsync();
                return Content(body, "application/json");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[WEB] SuggestedPayments exception");
                return StatusCode(500, new { success = false });
            }
        }

        /// <summary>
        /// Forwards the movement and template ids for conversion. Unlike the materialize proxy, an
        /// API error returns the API's own response body as the message.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> ConvertToMaterializationProxy([FromBody] ConvertToMaterializationProxyDTO dto)
        {
            try
            {
                var client = _httpClientFactory.CreateClient("API");
                var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                if (tokenClaim != null)
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenClaim.Value);

                var body = new { dto.MovimentacaoId, dto.TemplateId };
                var response = await client.PostAsJsonAsync("api/Movimentacoes/ConvertToMaterialization", body);

                if (response.IsSuccessStatusCode)
                    return Json(new { success = true });

                var err = await response.Content.ReadAsStringAsync();
                return StatusCode((int)response.StatusCode, new { success = false, message = err });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[WEB] ConvertToMaterializationProxy exception");
                return StatusCode(500, new { success = false, message = "Erro interno." });
            }
        }
    }
}
