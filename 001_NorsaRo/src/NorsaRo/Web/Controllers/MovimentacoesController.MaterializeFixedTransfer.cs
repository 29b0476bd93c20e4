/*
 * Web actions for fixed transfer templates that forward each request to a backend API through the
 * named "API" HttpClient, sending the user's "AccessToken" claim as a bearer token. The two GET
 * actions fetch all fixed transfer templates and the active accounts in parallel, pick one
 * template by MovimentacaoId and pass it with the accounts to a view. When no template is found
 * they redirect with a message in TempData. The two POST actions read a JSON body, parse its
 * target date and post a transfer tied to the template to api/Movimentacoes/Transferencia. They
 * answer with a JSON object whose success flag tells the page the outcome, and they log failures
 * and return generic messages instead of throwing.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;

namespace NorsaRo.Web.Controllers;

public partial class MovimentacoesController : Controller
{
    [HttpGet]
    public async Task<IActionResult> MaterializeFixedTransfer(decimal templateId, string? data = null)
    {
        // The bearer header is set only when the claim exists; without the claim, the API calls go
        // out with no Authorization header.
        var client = _httpClientFactory.CreateClient("API");
        var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (tokenClaim != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenClaim.Value);
        }

        try
        {
            // Both requests start before any await, so they run concurrently; after WhenAll,
            // reading .Result touches finished tasks and does not block.
            var templatesTask = client.GetAsync("api/Movimentacoes/FixedTransferTemplates");
            var contasTask = client.GetAsync("api/Contas?activeOnly=true");
            await Task.WhenAll(templatesTask, contasTask);

            FixedExpenseTemplateDTO? template = null;
            // A failed status leaves template null, which leads to the not-found redirect below
            // rather than to the catch block.
            if (templatesTask.Result.IsSuccessStatusCode)
            {
                // The full template list is downloaded and filtered here; a null body becomes an
                // empty list, so the lookup yields null.
                var all = await templatesTask.Result.Content.ReadFromJsonAsync<List<FixedExpenseTemplateDTO>>() ?? [];
                template = all.FirstOrDefault(t => t.MovimentacaoId == templateId);
            }

            // A failed accounts call is not fatal: the view still renders, with an empty account
            // list.
            var contas = new List<ContaDTO>();
            if (contasTask.Result.IsSuccessStatusCode)
            {
                var list = await contasTask.Result.Content.ReadFromJsonAsync<List<ContaDTO>>();
                contas = list ?? [];
            }

            if (template == null)
            {
                TempData["ErrorMessage"] = $"Template de transferência #{templateId} não encontrado.";
                return RedirectToAction("Index");
            }

            // A missing or unparseable data value falls back to the template's own date, so data
            // omitted or "abc" gives template.MovimentacaoData. Parsing follows the server's
            // current culture.
            DateTime targetDate = DateTime.TryParse(data, out var parsed) ? parsed : template.MovimentacaoData;

            ViewBag.Template = template;
            ViewBag.TargetDate = targetDate;
            ViewBag.Contas = contas;
            ViewBag.ReturnUrl = "/Movimentacoes";

            return View();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WEB] MaterializeFixedTransfer GET exception");
            TempData["ErrorMessage"] = "Erro ao carregar template de transferência.";
            return RedirectToAction("Index");
        }
    }

    [HttpPost]
    public async Task<IActionResult> MaterializeFixedTransferPost([FromBody] MaterializeTransferRequest req)
    {
        var client = _httpClientFactory.CreateClient("API");
        var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (tokenClaim != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenClaim.Value);
        }

        try
        {
            // An invalid date is reported as a JSON failure with HTTP 200, not as an error status,
            // so the page must check the success flag.
            if (!DateTime.TryParse(req.TargetDate, out var targetDate))
                return Json(new { success = false, message = "Data inválida." });

            // The description falls back from Descricao to Observacao to the fixed text
            // "Transferência Fixa", and whitespace-only values count as missing. For example,
            // Descricao "  " with Observacao "Aluguel" gives "Aluguel". A null Observacao is sent
            // as "", a null Posicao as "C", and IsPaga is always 1.
            var payload = new
            {
                DataTransferencia = targetDate,
                ContaOrigemId = req.ContaOrigemId,
                ContaDestinoId = req.ContaDestinoId,
                Valor = req.Valor,
                Descricao = !string.IsNullOrWhiteSpace(req.Descricao) ? req.Descricao : (!string.IsNullOrWhiteSpace(req.Observacao) ? req.Observacao : "Transferência Fixa"),
                Observacao = req.Observacao ?? "",
                IsPaga = (short)1,
                MovimentacaoOrigemTemplateId = req.TemplateId,
                OwnerUsuarioId = req.OwnerUsuarioId,
                Posicao = req.Posicao ?? "C"
            };

            var resp = await client.PostAsJsonAsync("api/Movimentacoes/Transferencia", payload);
            if (resp.IsSuccessStatusCode)
            {
                return Json(new { success = true });
            }

            // The API's error body goes only to the log; the caller gets a generic message.
            var body = await resp.Content.ReadAsStringAsync();
            _logger.LogError("[WEB] MaterializeFixedTransferPost error: {Status} {Body}", resp.StatusCode, body);
            return Json(new { success = false, message = "Erro ao efetivar transferência. Verifique os dados." });
        }
        catch (Exception ex)
        {
            // Exceptions, including network failures from the POST, become success=false with a
            // generic message.
            _logger.LogError(ex, "[WEB] MaterializeFixedTransferPost exception");
            return Json(new { success = false, message = "Erro interno." });
        }
    }

    [HttpPost]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> SkipFixedTransferPost([FromBody] SkipFixedTransferRequest req)
    {
        var client = _httpClientFactory.CreateClient("API");
        var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (tokenClaim != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", tokenClaim.Value);
        }

        try
        {
            if (!DateTime.TryParse(req.TargetDate, out var targetDate))
                return Json(new { success = false, message = "Data inválida." });

            // A skip is sent as a transfer with the fixed amount 0.01 and a "[PULADA]"
            // description, linked to the template by MovimentacaoOrigemTemplateId. No Posicao is
            // sent, and the request's own description and note are ignored.
            var payload = new
            {
                DataTransferencia = targetDate,
                ContaOrigemId = req.ContaOrigemId,
                ContaDestinoId = req.ContaDestinoId,
                Valor = 0.01m,
                Descricao = "[PULADA] Transferência Fixa",
                Observacao = "Ocorrência pulada pelo usuário",
                IsPaga = (short)1,
                MovimentacaoOrigemTemplateId = req.TemplateId,
                OwnerUsuarioId = req.OwnerUsuarioId
            };

            var resp = await client.PostAsJsonAsync("api/Movimentacoes/Transferencia", payload);
            if (resp.IsSuccessStatusCode)
            {
                return Json(new { success = true });
            }

            var body = await resp.Content.ReadAsStringAsync();
            _logger.LogError("[WEB] SkipFixedTransferPost error: {Status} {Body}", resp.StatusCode, body);
            return Json(new { success = false, message = "Erro ao pular transferência." });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WEB] SkipFixedTransferPost exception");
            return Json(new { success = false, message = "Erro interno." });
        }
    }

    [HttpGet]
    public async Task<IActionResult> EditFixedTransferTemplate(decimal id, string? returnUrl = null)
    {
        var client = _httpClientFactory.CreateClient("API");
        var tokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");

        if (tokenClaim != null)
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", tokenClaim.Value);

        // These are declared outside the try so that an exception leaves them null and empty,
        // which then falls through to the not-found redirect.
        FixedExpenseTemplateDTO? template = null;
        List<ContaDTO> contas = new();

        try
        {
            var templatesTask = client.GetAsync("api/Movimentacoes/FixedTransferTemplates");
            var contasTask = client.GetAsync("api/Contas?activeOnly=true");
            await Task.WhenAll(templatesTask, contasTask);

            if (templatesTask.Result.IsSuccessStatusCode)
            {
                var all = await templatesTask.Result.Content.ReadFromJsonAsync<List<FixedExpenseTemplateDTO>>() ?? [];
                template = all.FirstOrDefault(t => t.MovimentacaoId == id);
            }

            if (contasTask.Result.IsSuccessStatusCode)
            {
                var list = await contasTask.Result.Content.ReadFromJsonAsync<List<ContaDTO>>();
                contas = list ?? [];
            }
        }
        catch (Exception ex)
        {
            // The exception is only logged; with template still null, the action redirects below.
            _logger.LogError(ex, "[WEB] EditFixedTransferTemplate GET exception");
        }

        // Only a local returnUrl is kept. Any other value, including null, is replaced by the
        // fixed-expenses page before it reaches LocalRedirect or the view.
        var localReturnUrl = Url.IsLocalUrl(returnUrl) ? returnUrl : "/Movimentacoes/FixedExpenses";

        if (template == null)
        {
            TempData["Error"] = $"Template de transferência #{id} não encontrado.";
            return LocalRedirect(localReturnUrl);
        }

        // The requested id is passed separately from the template model so the view has it
        // directly.
        ViewBag.TemplateId = id;
        ViewBag.ReturnUrl = localReturnUrl;
        ViewBag.Contas = contas;

        return View(template);
    }
}
