/*
 * Gives administrators an MVC front end over a backend HTTP API: each action forwards its work to
 * a backend route and turns the reply into a page, a redirect or a JSON relay. Every action builds
 * its own client through CreateClient, which takes the named "API" client from the factory and
 * attaches the signed-in user's "AccessToken" claim as a bearer token. Page actions deserialize
 * typed DTOs into views and report failures through TempData. Form posts call the backend and then
 * redirect with a Success or Error message. The JSON endpoints pass the backend body through,
 * usually with the backend status on failure. LlmUsage is the one action whose second request
 * depends on the first one's answer.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models;
using NorsaRo.Web.Models.ViewModels;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// The role requirement covers every action in the class, including the JSON relay endpoints,
/// because none of them declares its own authorization.
/// </summary>
[Authorize(Roles = "Admin")]
public class AdminController : Controller
{
    /// <summary>
    /// Only the factory is held here; each action asks it for a client through CreateClient instead
    /// of sharing one client across requests.
    /// </summary>
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<AdminController> _logger;

    public AdminController(IHttpClientFactory httpClientFactory, ILogger<AdminController> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// The returned client carries the token in its default headers, so every call made with it
    /// sends the same bearer value. When the principal has no "AccessToken" claim, requests go out
    /// with no Authorization header and the backend's answer, often a failure status, flows into
    /// the caller's error branch.
    /// </summary>
    private HttpClient CreateClient()
    {
        var client = _httpClientFactory.CreateClient("API");
        // If several claims share the "AccessToken" type, the first one in claim order is used.
        var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;

        if (token != null)
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return client;
    }

    /// <summary>
    /// Loads the aggregated panel first and the per-call list second. The list is then filtered by
    /// the period the panel actually reports, so both parts of the page describe the same window
    /// even when the user left the dates empty and the backend picked its own defaults.
    /// </summary>
    public async Task<IActionResult> LlmUsage(DateTime? startDate, DateTime? endDate, string? provider = null, string? userEmail = null, string? recurso = null)
    {
        var client = CreateClient();
        // Every filter is echoed into the view model so the form re-renders with what the user
        // chose, whichever request later fails.
        var vm = new LlmUsageViewModel { StartDate = startDate, EndDate = endDate, Provider = provider, UserEmail = userEmail, Recurso = recurso };

        // Painel agregado por recurso (resumo / como os usuários estão usando)
        var painelParams = new List<string>();
        // The panel takes date-only parameters named de/ate, and recurso goes only to the panel.
        // The list uses startDate/endDate with a time part, and provider and userEmail go only to
        // the list.
        if (startDate.HasValue) painelParams.Add($"de={startDate.Value:yyyy-MM-dd}");
        if (endDate.HasValue) painelParams.Add($"ate={endDate.Value:yyyy-MM-dd}");
        if (!string.IsNullOrEmpty(recurso)) painelParams.Add($"recurso={Uri.EscapeDataString(recurso)}");
        // The "?" is added only when at least one parameter exists, so with no filters the bare
        // panel path is requested.
        var painelResponse = await client.GetAsync("api/Admin/llm-usage/painel" + (painelParams.Any() ? "?" + string.Join("&", painelParams) : ""));
        if (painelResponse.IsSuccessStatusCode)
        {
            vm.Painel = await painelResponse.Content.ReadFromJsonAsync<AdminLlmPainelDTO>();
        }
        else
        {
            // A failed panel leaves Painel null and sets Erro in the model. The date fallback
            // below then uses the user's own inputs.
            vm.Erro = $"Não foi possível carregar o painel (HTTP {(int)painelResponse.StatusCode}).";
        }

        // Panel dates win over the request values. If the panel failed or returned no dates, the
        // inputs are used. If both are null, the list request carries no date filter at all.
        var from = vm.Painel?.De ?? startDate;
        var to = vm.Painel?.Ate ?? endDate;

        var qs = new List<string>();
        // The timestamp is written to the second with no zone or offset, so the value crosses the
        // wire as local wall-clock text.
        if (from.HasValue) qs.Add($"startDate={from.Value:yyyy-MM-ddTHH:mm:ss}");
        if (to.HasValue) qs.Add($"endDate={to.Value:yyyy-MM-ddTHH:mm:ss}");
        if (!string.IsNullOrEmpty(provider)) qs.Add($"provider={Uri.EscapeDataString(provider)}");
        if (!string.IsNullOrEmpty(userEmail)) qs.Add($"userEmail={Uri.EscapeDataString(userEmail)}");
        var query = qs.Any() ? "?" + string.Join("&", qs) : "";

        // This request runs whether or not the panel succeeded, so the list can still appear under
        // a panel error.
        var response = await client.GetAsync($"api/Admin/llm-usage{query}");
        if (response.IsSuccessStatusCode)
        {
            var items = await response.Content.ReadFromJsonAsync<List<AdminLlmUsageDTO>>();
            // A JSON "null" body becomes an empty list, so the Sum below and the view never
            // receive a null collection.
            vm.Items = items ?? new List<AdminLlmUsageDTO>();
            // The total comes from the returned rows, not from the backend. Rows costing 0.5 and
            // 1.25 give a TotalCost of 1.75.
            vm.TotalCost = vm.Items.Sum(x => x.TotalCost);
        }
        else if (vm.Erro == null)
        {
            // The generic TempData message is added only when the panel left no error in the
            // model. If both calls fail, only the panel's message with its HTTP code is shown.
            TempData["Error"] = "Erro ao carregar dados de uso de LLM.";
        }

        return View(vm);
    }

    /// <summary>
    /// A template without a leading slash on a controller that has no route prefix makes this
    /// action answer at "/api/Admin/llm-usage/clear" on the web app, the same path it calls on the
    /// backend. Attribute-routed actions are not reachable through conventional routes.
    /// </summary>
    [HttpDelete("api/Admin/llm-usage/clear")]
    public async Task<IActionResult> ClearLlmUsageLogs()
    {
        var client = CreateClient();
        var response = await client.DeleteAsync("api/Admin/llm-usage/clear");
        if (response.IsSuccessStatusCode)
        {
            // Reading as dynamic through System.Text.Json yields a JsonElement, which Ok
            // serializes back as the same JSON. A failure returns the backend status with the raw
            // text wrapped under "message".
            var result = await response.Content.ReadFromJsonAsync<dynamic>();
            return Ok(result);
        }
        var error = await response.Content.ReadAsStringAsync();
        return StatusCode((int)response.StatusCode, new { message = error });
    }

    public IActionResult AiConfig()
    {
        return View();
    }

    /// <summary>
    /// The dashboard request is sent first, and the eligible-count request follows. A count failure
    /// never changes what the dashboard shows.
    /// </summary>
    public async Task<IActionResult> Index()
    {
        var client = CreateClient();
        var response = await client.GetAsync("api/Admin/dashboard");
        
        // Fetch Eligible Count for Anonymization Card
        try 
        {
            // Exceptions from this call set the count to 0. A non-success status leaves
            // ViewBag.AnonymizeEligibleCount unset, so the view sees no value rather than zero.
            var anonResponse = await client.GetAsync("api/Admin/anonymize/eligible-count");
            if (anonResponse.IsSuccessStatusCode)
            {
                var result = await anonResponse.Content.ReadFromJsonAsync<AnonymizeCountDTO>();
                // A null body or a missing count gives 0.
                ViewBag.AnonymizeEligibleCount = result?.Count ?? 0;
            }
        }
        catch { ViewBag.AnonymizeEligibleCount = 0; }

        if (response.IsSuccessStatusCode)
        {
            var model = await response.Content.ReadFromJsonAsync<AdminDashboardDTO>();
            return View(model);
        }

        // The view still receives an empty DTO, so it renders with default values plus the status
        // name in TempData.
        TempData["Error"] = $"Erro ao carregar Dashboard. Status: {response.StatusCode}";
        return View(new AdminDashboardDTO());
    }

    /// <summary>
    /// Connection or deserialization exceptions are caught and put in TempData. The view always
    /// receives a list, which is empty on any failure.
    /// </summary>
    public async Task<IActionResult> Anonimizacao()
    {
        var client = CreateClient();
        var list = new List<AnonymizeEligibleDTO>();
        
        try
        {
            var response = await client.GetAsync("api/Admin/anonymization-candidates");
            if (response.IsSuccessStatusCode)
            {
                list = await response.Content.ReadFromJsonAsync<List<AnonymizeEligibleDTO>>() ?? new List<AnonymizeEligibleDTO>();
            }
            else
            {
                TempData["Error"] = $"Erro ao carregar lista de anonimização. Status: {response.StatusCode}";
            }
        }
        catch (Exception ex)
        {
            TempData["Error"] = "Falha na conexão com a API: " + ex.Message;
        }

        return View(list);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> AnonymizeUser(short id)
    {
        var client = CreateClient();
        // The post has no body. The response text is read before the status check so that a
        // failure message can include the backend's explanation. The action redirects to the list
        // in both outcomes.
        var resp = await client.PostAsync($"api/Admin/users/{id}/anonymize", null);
        var respText = await resp.Content.ReadAsStringAsync();

        if (resp.IsSuccessStatusCode)
            TempData["Success"] = $"Usuário {id} anonimizado.";
        else
            TempData["Error"] = $"Falha ao anonimizar {id}: {respText}";

        return RedirectToAction("Anonimizacao");
    }

    /// <summary>
    /// Fetches every user and filters in memory. The term is matched as a lowercase substring of
    /// Nome or Email. A status of "active" or "inactive" keeps the matching Ativo flag, and any
    /// other value, including the default "all", keeps everyone.
    /// </summary>
    public async Task<IActionResult> Users(string term = "", string status = "all")
    {
        var client = CreateClient();
        var response = await client.GetAsync("api/Admin/users");

        if (response.IsSuccessStatusCode)
        {
            var users = await response.Content.ReadFromJsonAsync<List<AdminUserSummaryDTO>>();
            
            // Filter Logic
            if (users != null)
            {
                if (!string.IsNullOrWhiteSpace(term))
                {
                    var lowerTerm = term.ToLower();
                    // Both sides are lowered, so the term "ANA" matches the Nome "Mariana" as well
                    // as "Ana".
                    users = users.Where(u => u.Nome.ToLower().Contains(lowerTerm) || u.Email.ToLower().Contains(lowerTerm)).ToList();
                }
                
                if (status == "active") users = users.Where(u => u.Ativo).ToList();
                else if (status == "inactive") users = users.Where(u => !u.Ativo).ToList();
            }

            // The filters go back to the view so the search box and status selector keep their
            // values after a reload.
            ViewBag.CurrentTerm = term;
            ViewBag.CurrentStatus = status;
            return View(users ?? new List<AdminUserSummaryDTO>());
        }

        var errorContent = await response.Content.ReadAsStringAsync();
        // The status and the raw backend body both appear in the message, and the view gets an
        // empty list.
        TempData["Error"] = $"Erro ao carregar usuários: {response.StatusCode} - {errorContent}";
        return View(new List<AdminUserSummaryDTO>());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ToggleStatus(short id)
    {
        var client = CreateClient();
        // No body is sent, so the new state comes from the backend. The redirect below carries no
        // route values, so Users reloads with its default term and status.
        var response = await client.PostAsync($"api/Admin/users/{id}/toggle-status", null);
        
        if (response.IsSuccessStatusCode)
            TempData["Success"] = "Status do usuário alterado com sucesso.";
        else
        {
            var error = await response.Content.ReadAsStringAsync();
            TempData["Error"] = "Erro ao alterar status: " + error;
        }
        
        return RedirectToAction(nameof(Users));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ResetPassword(short id, string newPassword)
    {
        // Only an empty or whitespace-only password is rejected here. No other password rule is
        // applied in this action.
        if (string.IsNullOrWhiteSpace(newPassword))
        {
             TempData["Error"] = "Senha não pode ser vazia.";
             return RedirectToAction(nameof(Users));
        }

        var client = CreateClient();
        // System.Net.Http.Json uses web defaults, so the anonymous property is sent as
        // "newPassword".
        var response = await client.PostAsJsonAsync($"api/Admin/users/{id}/reset-password", new { NewPassword = newPassword });
        
        if (response.IsSuccessStatusCode)
            TempData["Success"] = "Senha redefinida com sucesso.";
        else
        {
            var error = await response.Content.ReadAsStringAsync();
            TempData["Error"] = "Erro ao redefinir senha: " + error;
        }

        return RedirectToAction(nameof(Users));
    }

    public async Task<IActionResult> EditUser(short id)
    {
        var client = CreateClient();
        // Any non-success status, not only 404, leads to the "not found" message and a redirect to
        // the list.
        var response = await client.GetAsync($"api/admin/users/{id}");
        
        if (!response.IsSuccessStatusCode)
        {
            TempData["Error"] = "Usuário não encontrado.";
            return RedirectToAction(nameof(Users));
        }

        var user = await response.Content.ReadFromJsonAsync<AdminUserDetailDTO>();
        return View(user);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> EditUser(short id, AdminUserUpdateDTO model)
    {
        // An invalid model redirects to the list instead of showing the edit form again, so the
        // entered values are not kept.
        if (!ModelState.IsValid)
        {
            TempData["Error"] = "Dados inválidos.";
            return RedirectToAction(nameof(Users));
        }

        var client = CreateClient();
        var response = await client.PutAsJsonAsync($"api/admin/users/{id}", model);

        if (response.IsSuccessStatusCode)
        {
            TempData["Success"] = "Usuário atualizado com sucesso!";
        }
        else
        {
            var error = await response.Content.ReadAsStringAsync();
            TempData["Error"] = "Erro ao atualizar usuário: " + error;
        }
        
        return RedirectToAction(nameof(Users));
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> DeleteUser(short id)
    {
        var client = CreateClient();
        // The user is removed by id through an HTTP DELETE. The backend's error text is shown
        // verbatim on failure.
        var response = await client.DeleteAsync($"api/admin/users/{id}");

        if (response.IsSuccessStatusCode)
        {
            TempData["Success"] = "Usuário excluído permanentemente!";
        }
        else
        {
            var error = await response.Content.ReadAsStringAsync();
            TempData["Error"] = "Erro ao excluir usuário: " + error;
        }

        return RedirectToAction(nameof(Users));
    }

    [HttpGet]
    public async Task<IActionResult> GetUsers()
    {
        var client = CreateClient();
        var response = await client.GetAsync("api/Admin/users");
        if (response.IsSuccessStatusCode)
        {
            var users = await response.Content.ReadFromJsonAsync<List<AdminUserSummaryDTO>>();
            var simpleList = users?.Where(u => u.Ativo).Select(u => new { id = u.UsuarioId, nome = u.Nome, email = u.Email }).ToList();
            return Json(simpleList);
        }
        return Json(new List<object>());
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SendPush(short id, [FromBody] AdminPushNotificationDTO model)
    {
         var client = CreateClient();
         var response = await client.PostAsJsonAsync($"api/Admin/users/{id}/send-push", model);
         
         if (response.IsSuccessStatusCode)
         {
             return Ok(new { message = "Notificação enviada com sucesso" });
         }
         else
         {
             return StatusCode((int)response.StatusCode, await response.Content.ReadAsStringAsync());
         }
    }

    /// <summary>
    /// With no route prefix on the controller, this action lives at "/Marketing". The
    /// RedirectToAction(nameof(Marketing)) calls below resolve to that path.
    /// </summary>
    [HttpGet("Marketing")]
    public async Task<IActionResult> Marketing()
    {
        var client = CreateClient();
        List<MarketingTemplateDTO> templates = new();
        
        // Any exception or failed status leaves the template list empty, and the page still
        // renders without an error message.
        try {
            var resActive = await client.GetAsync("api/MarketingTemplates/active");
            if (resActive.IsSuccessStatusCode) {
                templates = await resActive.Content.ReadFromJsonAsync<List<MarketingTemplateDTO>>() ?? new();
            }
        } catch {}

        // The subject and the General template type are only starting values for the form. The
        // user can change them before sending.
        var vm = new MarketingViewModel
        {
            AvailableTemplates = templates,
            Subject = "Novidades do NorsaRo para você!",
            TemplateType = MarketingTemplateType.General
        };
        
        return View(vm);
    }

    [HttpGet("Marketing/Segments")]
    public async Task<IActionResult> MarketingSegments()
    {
        var client = CreateClient();
        var response = await client.GetAsync("api/Admin/marketing/segments");
        // The segment endpoints relay the backend body as JSON, and an error status is passed back
        // with its body.
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) return StatusCode((int)response.StatusCode, json);
        return Content(json, "application/json");
    }

    [HttpGet("Marketing/SegmentUsers")]
    public async Task<IActionResult> MarketingSegmentUsers(string key, bool hasPush = false)
    {
        var client = CreateClient();
        // A null key becomes an empty segment name. Escaping keeps a key that contains "/" or "?"
        // inside one path segment. bool.ToString gives "True"/"False", so it is lowered to
        // "true"/"false" for the query.
        var response = await client.GetAsync($"api/Admin/marketing/segments/{Uri.EscapeDataString(key ?? "")}?hasPush={hasPush.ToString().ToLower()}");
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) return StatusCode((int)response.StatusCode, json);
        return Content(json, "application/json");
    }

    [HttpPost("Marketing/Send")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SendMarketing(MarketingViewModel model)
    {
        // Recipients are checked first, then the email fields, then the push fields. The first
        // failing check redirects back to the form with one message.
        if (model.SelectedUserIds == null || !model.SelectedUserIds.Any())
        {
            TempData["Error"] = "Selecione pelo menos um usuário para enviar.";
            return RedirectToAction(nameof(Marketing));
        }

        // A null channel means email, and case is ignored. For example, "BOTH" becomes "both",
        // sets both flags and requires subject, body, push title and push message. A value outside
        // email/push/both sets neither flag, skips both field checks and is forwarded as given.
        var channel = (model.Channel ?? "email").ToLowerInvariant();
        bool sendEmail = channel == "email" || channel == "both";
        bool sendPush = channel == "push" || channel == "both";

        if (sendEmail)
        {
            if (string.IsNullOrWhiteSpace(model.Subject) || string.IsNullOrWhiteSpace(model.BodyContent))
            {
                TempData["Error"] = "O assunto e o conteúdo do email são obrigatórios.";
                return RedirectToAction(nameof(Marketing));
            }
        }

        if (sendPush)
        {
            if (string.IsNullOrWhiteSpace(model.PushTitle) || string.IsNullOrWhiteSpace(model.PushMessage))
            {
                TempData["Error"] = "O título e a mensagem do push são obrigatórios.";
                return RedirectToAction(nameof(Marketing));
            }
        }

        // All email and push fields are sent whatever the channel. Blank push action and URL
        // become null rather than empty strings. A blank label falls back to the segment key.
        var payload = new MarketingDispatchRequestDTO
        {
            SegmentKey = model.SegmentKey,
            SegmentLabel = string.IsNullOrWhiteSpace(model.SegmentLabel) ? model.SegmentKey : model.SegmentLabel,
            Channel = channel,
            UserIds = model.SelectedUserIds,
            Subject = model.Subject,
            TemplateType = model.TemplateType,
            BodyContent = model.BodyContent,
            ActionUrl = model.ActionUrl,
            ActionText = model.ActionText,
            PushTitle = model.PushTitle,
            PushMessage = model.PushMessage,
            PushAction = string.IsNullOrWhiteSpace(model.PushAction) ? null : model.PushAction,
            PushContentUrl = string.IsNullOrWhiteSpace(model.PushContentUrl) ? null : model.PushContentUrl
        };

        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/Admin/marketing/dispatch", payload);

        if (response.IsSuccessStatusCode)
        {
            // The backend reply is inserted verbatim into the success message.
            TempData["Success"] = $"Campanha disparada! {await response.Content.ReadAsStringAsync()}";
        }
        else
        {
            TempData["Error"] = $"Falha no disparo: {await response.Content.ReadAsStringAsync()}";
        }

        return RedirectToAction(nameof(Marketing));
    }

    [HttpGet("Marketing/Campaigns")]
    public async Task<IActionResult> MarketingCampaigns()
    {
        var client = CreateClient();
        var response = await client.GetAsync("api/Admin/marketing/campaigns");
        var json = await response.Content.ReadAsStringAsync();
        return Content(json, "application/json");
    }

    [HttpGet("Marketing/CampaignStats/{id}")]
    public async Task<IActionResult> MarketingCampaignStats(int id)
    {
        var client = CreateClient();
        var response = await client.GetAsync($"api/Admin/marketing/campaigns/{id}/stats");
        var json = await response.Content.ReadAsStringAsync();
        return Content(json, "application/json");
    }

    [HttpGet("Marketing/Unsubscribed")]
    public async Task<IActionResult> MarketingUnsubscribed()
    {
        // The relay follows the campaigns pattern: no status check, and the body is always
        // labelled as JSON.
        var client = CreateClient();
        var response = await client.GetAsync("api/Admin/marketing/unsubscribed");
        var json = await response.Content.ReadAsStringAsync();
        return Content(json, "application/json");
    }

    [HttpGet("Marketing/Analytics")]
    public IActionResult MarketingAnalytics()
    {
        return View("MarketingAnalytics");
    }

    [HttpGet("Marketing/AnalyticsData")]
    public async Task<IActionResult> MarketingAnalyticsData()
    {
        var client = CreateClient();
        // This relay checks the status, so a backend failure reaches the caller with its own code
        // and body.
        var response = await client.GetAsync("api/Admin/marketing/analytics");
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) return StatusCode((int)response.StatusCode, json);
        return Content(json, "application/json");
    }

    public async Task<IActionResult> TaxasReferencia()
    {
        ViewBag.Title = "Taxas de Referência (CDI/IPCA)";
        var client = CreateClient();
        // A failure renders an empty list without any TempData message.
        var response = await client.GetAsync("api/Admin/Investimentos/TaxasReferencia");
        
        if (response.IsSuccessStatusCode)
        {
            var taxas = await response.Content.ReadFromJsonAsync<List<InvestimentoTaxaReferenciaDTO>>();
            return View(taxas);
        }
        
        return View(new List<InvestimentoTaxaReferenciaDTO>());
    }

    public async Task<IActionResult> TabelasIR()
    {
        ViewBag.Title = "Tabelas de IR Progressiva";
        var client = CreateClient();

        // Both requests are started before either is awaited, so they run at the same time.
        var faixasTask = client.GetAsync("api/Investimentos/TabelaIRProgressiva");
        var redutoresTask = client.GetAsync("api/Investimentos/RedutorIR");

        // WhenAll rethrows if either request throws, and nothing here catches that. Once it
        // returns, reading .Result does not block because both tasks have finished.
        await Task.WhenAll(faixasTask, redutoresTask);

        var faixas = new List<IRPFTabelaProgressivaDTO>();
        var redutores = new List<IRPFRedutorMensalDTO>();

        // Each table falls back to an empty list on its own, so one failing request still lets the
        // other table show.
        if (faixasTask.Result.IsSuccessStatusCode)
        {
            var data = await faixasTask.Result.Content.ReadFromJsonAsync<List<IRPFTabelaProgressivaDTO>>();
            faixas = data ?? faixas;
        }

        if (redutoresTask.Result.IsSuccessStatusCode)
        {
            var data = await redutoresTask.Result.Content.ReadFromJsonAsync<List<IRPFRedutorMensalDTO>>();
            redutores = data ?? redutores;
        }

        // The reducers travel through ViewBag while the progressive brackets are the page model,
        // so the view needs both sources.
        ViewBag.Redutores = redutores;
        return View(faixas);
    }

    public async Task<IActionResult> InvestimentoProdutos()
    {
        ViewBag.Title = "Catálogo de Produtos de Investimento";
        var client = CreateClient();
        // As with the reference rates, a failure silently yields an empty catalogue.
        var response = await client.GetAsync("api/Investimentos/ProdutoRegras");
        
        if (response.IsSuccessStatusCode)
        {
            var produtos = await response.Content.ReadFromJsonAsync<List<InvestmentProductRegraDTO>>();
            return View(produtos);
        }
        
        return View(new List<InvestmentProductRegraDTO>());
    }

    // --- Pluggy Admin Actions ---

    public IActionResult PluggyBancos()
    {
        return View();
    }

    public IActionResult PluggyDashboard()
    {
        return View();
    }

    /// <summary>
    /// Both values come from the query string and are forwarded as a JSON body. Without a query,
    /// dryRun stays true and graceDays stays 7, so a bare post only requests a preview. The backend
    /// reply, success or failure, is passed through with its status.
    /// </summary>
    [HttpPost("/Admin/PluggyCleanupSemDireito")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> PluggyCleanupSemDireito(
        [FromQuery] bool dryRun = true,
        [FromQuery] int graceDays = 7)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/pluggy/admin/cleanup-expired",
            new
            {
                dryRun = dryRun,
                graceDays = graceDays
            });

        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            return StatusCode((int)response.StatusCode, content);

        return Content(content, "application/json", System.Text.Encoding.UTF8);
    }

    [HttpGet]
    public async Task<IActionResult> GetPluggyStats()
    {
        var client = CreateClient();
        // A failure returns only the backend status code. The error body is dropped.
        var response = await client.GetAsync("api/pluggy/admin/stats");

        if (response.IsSuccessStatusCode)
        {
            var data = await response.Content.ReadAsStringAsync();
            return Content(data, "application/json");
        }
        return StatusCode((int)response.StatusCode);
    }

    // --- Pluggy Configuration ---
    
    public IActionResult PluggyConfig()
    {
        return View();
    }
    
    [HttpGet]
    public async Task<IActionResult> GetPluggyLimits()
    {
        var client = CreateClient();
        // Returns the limits JSON as is, or the bare backend status on failure.
        var response = await client.GetAsync("api/pluggy/admin/limits");
        
        if (response.IsSuccessStatusCode)
        {
            var data = await response.Content.ReadAsStringAsync();
            return Content(data, "application/json");
        }
        return StatusCode((int)response.StatusCode);
    }
    
    [HttpPost]
    public async Task<IActionResult> SavePluggyLimits([FromBody] object model)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/pluggy/admin/limits", model);
        
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadAsStringAsync();
            return Content(result, "application/json");
        }
        return StatusCode((int)response.StatusCode);
    }

    public async Task<IActionResult> BankAnalytics()
    {
        var client = CreateClient();
        // Follows the typed-page pattern: the DTO is deserialized for the view, and on failure an
        // empty DTO is rendered with a TempData message. PremiumConversion and RetentionAnalytics
        // below work the same way.
        var response = await client.GetAsync("api/Admin/bank-analytics");
        if (response.IsSuccessStatusCode)
        {
            var data = await response.Content.ReadFromJsonAsync<BankAnalyticsDTO>();
            return View(data);
        }
        TempData["Error"] = "Erro ao carregar analytics de bancos.";
        return View(new BankAnalyticsDTO());
    }

    public async Task<IActionResult> PremiumConversion()
    {
        var client = CreateClient();
        // Reads the premium conversion DTO for the page. On failure an empty DTO is rendered with
        // its own message.
        var response = await client.GetAsync("api/Admin/premium-conversion");
        if (response.IsSuccessStatusCode)
        {
            var data = await response.Content.ReadFromJsonAsync<PremiumConversionDTO>();
            return View(data);
        }
        TempData["Error"] = "Erro ao carregar dados de conversão premium.";
        return View(new PremiumConversionDTO());
    }

    public async Task<IActionResult> RetentionAnalytics()
    {
        var client = CreateClient();
        // Reads the retention DTO for the page. On failure an empty DTO is rendered with its own
        // message.
        var response = await client.GetAsync("api/Admin/retention-analytics");
        if (response.IsSuccessStatusCode)
        {
            var data = await response.Content.ReadFromJsonAsync<RetentionAnalyticsDTO>();
            return View(data);
        }
        TempData["Error"] = "Erro ao carregar dados de retenção.";
        return View(new RetentionAnalyticsDTO());
    }

    public IActionResult Desktop()
    {
        // Returns only the page shell. The desktop links are fetched separately through
        // GetDesktopVinculos.
        return View();
    }

    [HttpGet]
    public async Task<IActionResult> GetDesktopVinculos()
    {
        var client = CreateClient();
        var response = await client.GetAsync("api/Admin/vinculos-desktop");
        // The body is read before the status check, so failures pass the backend text back along
        // with the code.
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            return StatusCode((int)response.StatusCode, content);
        return Content(content, "application/json", System.Text.Encoding.UTF8);
    }

    [HttpPost]
    public async Task<IActionResult> AdminDisconnectPluggy([FromBody] object model)
    {
        var client = CreateClient();
        // The posted JSON is forwarded unchanged. The backend's reply or error text is relayed
        // with its status.
        var response = await client.PostAsJsonAsync("api/pluggy/admin/disconnect", model);
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadAsStringAsync();
            return Content(result, "application/json");
        }
        var error = await response.Content.ReadAsStringAsync();
        return StatusCode((int)response.StatusCode, error);
    }

    [HttpGet]
    public async Task<IActionResult> GetUserConnections(short userId)
    {
        var client = CreateClient();
        // The short userId is written straight into the query string as a number.
        var response = await client.GetAsync($"api/pluggy/admin/user-connections?userId={userId}");
        if (response.IsSuccessStatusCode)
        {
            var data = await response.Content.ReadAsStringAsync();
            return Content(data, "application/json");
        }
        return StatusCode((int)response.StatusCode);
    }

    [HttpGet]
    public async Task<IActionResult> GetOrphanItems()
    {
        var client = CreateClient();
        // Relays the backend's all-items list. On failure the backend status and body are passed
        // back.
        var response = await client.GetAsync("api/pluggy/admin/all-items");
        if (response.IsSuccessStatusCode)
        {
            var data = await response.Content.ReadAsStringAsync();
            return Content(data, "application/json");
        }
        var error = await response.Content.ReadAsStringAsync();
        return StatusCode((int)response.StatusCode, error);
    }

    [HttpPost]
    public async Task<IActionResult> DeleteOrphanItem([FromBody] object model)
    {
        var client = CreateClient();
        // The posted JSON is forwarded unchanged to delete-orphan, and the reply is relayed as in
        // the other post relays.
        var response = await client.PostAsJsonAsync("api/pluggy/admin/delete-orphan", model);
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadAsStringAsync();
            return Content(result, "application/json");
        }
        var error = await response.Content.ReadAsStringAsync();
        return StatusCode((int)response.StatusCode, error);
    }

    [HttpPost]
    public async Task<IActionResult> RegisterPluggyWebhook([FromBody] object model)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/pluggy/admin/register-webhook", model);
        // The body is read once before branching, so success and failure return the same text with
        // different statuses.
        var result = await response.Content.ReadAsStringAsync();
        if (response.IsSuccessStatusCode)
            return Content(result, "application/json");
        return StatusCode((int)response.StatusCode, result);
    }

    [HttpPost]
    public async Task<IActionResult> CreateTaxa([FromBody] object model)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/Admin/Investimentos/TaxasReferencia", model);
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadAsStringAsync();
            // Ok with a string value is written by the string output formatter as plain text, so
            // callers receive the backend JSON as text and must parse it themselves.
            return Ok(result);
        }
        var error = await response.Content.ReadAsStringAsync();
        return StatusCode((int)response.StatusCode, error);
    }

    [HttpPut]
    public async Task<IActionResult> UpdateTaxa(int id, [FromBody] object model)
    {
        var client = CreateClient();
        var response = await client.PutAsJsonAsync($"api/Admin/Investimentos/TaxasReferencia/{id}", model);
        // Success returns an empty 200 and drops any backend body. Failure returns the backend
        // status and text.
        if (response.IsSuccessStatusCode) return Ok();
        var error = await response.Content.ReadAsStringAsync();
        return StatusCode((int)response.StatusCode, error);
    }

    [HttpDelete]
    public async Task<IActionResult> DeleteTaxa(int id)
    {
        var client = CreateClient();
        var response = await client.DeleteAsync($"api/Admin/Investimentos/TaxasReferencia/{id}");
        // The delete works like the update: an empty 200 on success, otherwise the backend status
        // and text.
        if (response.IsSuccessStatusCode) return Ok();
        var error = await response.Content.ReadAsStringAsync();
        return StatusCode((int)response.StatusCode, error);
    }

    [HttpPost]
    public async Task<IActionResult> CreateFaixaIR([FromBody] object model)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("api/Admin/Investimentos/TabelaIR", model);
        // On failure only the status code comes back. The IR bracket, reducer and product actions
        // below all drop the backend error body this way.
        if (response.IsSuccessStatusCode) return Ok(await response.Content.ReadAsStringAsync());
        return StatusCode((int)response.StatusCode);
    }

    [HttpPut]
    public async Task<IActionResult> UpdateFaixaIR(int id, [FromBody] object model)
    {
        var client = CreateClient();
        // The bracket id is bound from the route or query and placed in the backend path.
        var response = await client.PutAsJsonAsync($"api/Admin/Investimentos/TabelaIR/{id}", model);
        if (response.IsSuccessStatusCode) return Ok();
        return StatusCode((int)response.StatusCode);
    }

    [HttpDelete]
    public async Task<IActionResult> DeleteFaixaIR(int id)
    {
        var client = CreateClient();
        // Deletes the bracket by id, returning an empty 200 on success or the bare status on
        // failure.
        var response = await client.DeleteAsync($"api/Admin/Investimentos/TabelaIR/{id}");
        if (response.IsSuccessStatusCode) return Ok();
        return StatusCode((int)response.StatusCode);
    }

    [HttpPost]
    public async Task<IActionResult> CreateRedutorIR([FromBody] object model)
    {
        var client = CreateClient();
        // Creates a reducer. The backend body is returned as text on success, and only the status
        // on failure.
        var response = await client.PostAsJsonAsync("api/Admin/Investimentos/RedutorIR", model);
        if (response.IsSuccessStatusCode) return Ok(await response.Content.ReadAsStringAsync());
        return StatusCode((int)response.StatusCode);
    }

    [HttpPut]
    public async Task<IActionResult> UpdateRedutorIR(int id, [FromBody] object model)
    {
        var client = CreateClient();
        // Updates a reducer by id. Success gives an empty 200, failure the bare status.
        var response = await client.PutAsJsonAsync($"api/Admin/Investimentos/RedutorIR/{id}", model);
        if (response.IsSuccessStatusCode) return Ok();
        return StatusCode((int)response.StatusCode);
    }

    [HttpDelete]
    public async Task<IActionResult> DeleteRedutorIR(int id)
    {
        var client = CreateClient();
        // Deletes a reducer by id. Success gives an empty 200, failure the bare status.
        var response = await client.DeleteAsync($"api/Admin/Investimentos/RedutorIR/{id}");
        if (response.IsSuccessStatusCode) return Ok();
        return StatusCode((int)response.StatusCode);
    }

    [HttpPost]
    public async Task<IActionResult> CreateProduto([FromBody] object model)
    {
        var client = CreateClient();
        // Creates a product. The backend body is returned as text on success, and only the status
        // on failure.
        var response = await client.PostAsJsonAsync("api/Admin/Investimentos/Produtos", model);
        if (response.IsSuccessStatusCode) return Ok(await response.Content.ReadAsStringAsync());
        return StatusCode((int)response.StatusCode);
    }

    [HttpPut]
    public async Task<IActionResult> UpdateProduto(int id, [FromBody] object model)
    {
        var client = CreateClient();
        // Updates a product by id. Success gives an empty 200, failure the bare status.
        var response = await client.PutAsJsonAsync($"api/Admin/Investimentos/Produtos/{id}", model);
        if (response.IsSuccessStatusCode) return Ok();
        return StatusCode((int)response.StatusCode);
    }

    [HttpDelete]
    public async Task<IActionResult> DeleteProduto(int id)
    {
        var client = CreateClient();
        // Deletes a product by id. Success gives an empty 200, failure the bare status.
        var response = await client.DeleteAsync($"api/Admin/Investimentos/Produtos/{id}");
        if (response.IsSuccessStatusCode) return Ok();
        return StatusCode((int)response.StatusCode);
    }

    // --- Open Finance do usuário (detalhe por usuário: visão geral + ações de conserto) ---

    [HttpGet("/Admin/UserOpenFinance/{id:int}")]
    public IActionResult UserOpenFinance(int id)
    {
        // The int route constraint rejects non-numeric ids before the action runs. The id is
        // stored for the view, which renders without any backend data.
        ViewBag.UsuarioId = id;
        return View();
    }

    [HttpGet("/Admin/UserOpenFinance/{id:int}/data")]
    public async Task<IActionResult> UserOpenFinanceData(int id)
    {
        var client = CreateClient();
        // Unlike the user management actions, which take short ids, this route and the action
        // route below take int ids.
        var response = await client.GetAsync($"api/pluggy/admin/user/{id}/open-finance");
        // The overview body is relayed as JSON, and a backend failure is passed back with its
        // status and body.
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) return StatusCode((int)response.StatusCode, content);
        return Content(content, "application/json", System.Text.Encoding.UTF8);
    }

    [HttpPost("/Admin/UserOpenFinance/{id:int}/action")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UserOpenFinanceAction(
        int id,
        [FromQuery] string op,
        [FromQuery] int? connId,
        [FromBody] object? body)
    {
        var client = CreateClient();
        HttpResponseMessage response;
        switch (op)
        {
            case "backfill-connector":
                response = await client.PostAsync($"api/pluggy/admin/backfill-connector/{connId}?userId={id}", null);
                break;
            case "backfill-hash":
                response = await client.PostAsync($"api/pluggy/admin/users/{id}/connections/{connId}/backfill-hash", null);
                break;
            case "full-resync":
                response = await client.PostAsync($"api/pluggy/admin/users/{id}/connections/{connId}/full-resync", null);
                break;
            case "auto-confirm":
                response = await client.PostAsync($"api/pluggy/admin/users/{id}/auto-confirm", null);
                break;
            case "heal":
                // A null body is replaced by an empty JSON object, so the backend always receives
                // "{}" at minimum.
                response = await client.PostAsJsonAsync($"api/pluggy/admin/users/{id}/heal", body ?? new { });
                break;
            case "remap-banco":
                // Missing query keys give empty strings, which end up as empty path or query
                // parts.
                var bancoId = Request.Query["bancoId"].ToString();
                var toConnectorId = Request.Query["toConnectorId"].ToString();
                response = await client.PostAsync($"api/pluggy/admin/banco/{bancoId}/remap-connector?toConnectorId={toConnectorId}", null);
                break;
            case "create-conta":
            {
                // Each block declares its own mapId, which is why these two cases are wrapped in
                // braces.
                var mapId = Request.Query["mapId"].ToString();
                response = await client.PostAsync($"api/pluggy/admin/users/{id}/mappings/{mapId}/create-conta", null);
                break;
            }
            case "map-to-conta":
            {
                var mapId = Request.Query["mapId"].ToString();
                var contaId = Request.Query["contaId"].ToString();
                response = await client.PostAsync($"api/pluggy/admin/users/{id}/mappings/{mapId}/map-to-conta?contaId={contaId}", null);
                break;
            }
            case "pluggy-cleanup":
                // This op always runs for real with a 7-day grace, scoped to one user and
                // including users with the right. The short cast is unchecked by default, so an id
                // above 32767 wraps, turning 40000 into -25536.
                response = await client.PostAsJsonAsync("api/pluggy/admin/cleanup-expired",
                    new { dryRun = false, graceDays = 7, userId = (short)id, includeWithRight = true });
                break;
            case "delete-connection":
                response = await client.DeleteAsync($"api/pluggy/admin/users/{id}/connections/{connId}");
                break;
            default:
                // An unknown op is rejected with 400 before any backend call is made.
                return BadRequest(new { message = "op desconhecida: " + op });
        }
        // Like the overview, the action result is relayed as JSON, and a backend failure is passed
        // back with its status and body.
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) return StatusCode((int)response.StatusCode, content);
        return Content(content, "application/json", System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Private shape for the eligible-count reply. ReadFromJsonAsync uses web defaults with
    /// case-insensitive names, so a "count" property binds to Count.
    /// </summary>
    private sealed class AnonymizeCountDTO
    {
        public int Count { get; set; }
    }
}
