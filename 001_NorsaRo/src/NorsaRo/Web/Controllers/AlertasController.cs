/*
 * Proxies the alert pages and their AJAX calls to a backend HTTP API. Each action reads the bearer
 * token from the signed-in user's "AccessToken" claim, creates the "API" named client, attaches
 * the token and calls an api/alertas, api/badges or api/contas route. The result is turned into a
 * view or a small JSON object. Most failures are caught and replaced by an empty model, a zero
 * count or success=false, so pages and scripts get a usable shape instead of an error status;
 * SalvarFcmToken instead passes the API's status code through. Index runs a server-side
 * verification and fetches the list again when the first list is empty. The view models at the end
 * are filled from the API's JSON, with property names matched case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace NorsaRo.Web.Controllers
{
    /// <summary>
    /// Every action needs an authenticated cookie identity, but the API token is a separate claim
    /// on it, so a signed-in user without that claim still gets the redirects and fallback
    /// responses below.
    /// </summary>
    [Authorize]
    public class AlertasController : Controller
    {
        /// <summary>
        /// Each action creates a fresh "API" client from this factory; the relative paths used
        /// below only resolve if that named client has a base address configured.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<AlertasController> _logger;

        public AlertasController(IHttpClientFactory httpClientFactory, ILogger<AlertasController> logger)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        /// <summary>
        /// Returns null when the claim is absent; every caller treats null and empty the same way.
        /// </summary>
        private string? GetUserToken()
        {
            return User.FindFirst("AccessToken")?.Value;
        }

        /// <summary>
        /// Missing, non-numeric or out-of-range values all yield 0; for example "40000" exceeds
        /// short.MaxValue (32767), so TryParse fails and 0 is returned. Only Debug uses this value.
        /// </summary>
        private short GetUsuarioId()
        {
            var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
            return short.TryParse(usuarioIdClaim, out var id) ? id : (short)0;
        }

        /// <summary>
        /// Página principal de alertas
        /// </summary>
        public async Task<IActionResult> Index(bool? apenasNaoLidos = null)
        {
            try
            {
                var token = GetUserToken();
                // Without a token the page redirects to Auth/Login rather than calling the API
                // without credentials.
                if (string.IsNullOrEmpty(token))
                {
                    return RedirectToAction("Login", "Auth");
                }

                var client = _httpClientFactory.CreateClient("API");
                // The Authorization header is set on this client instance only, so each action has
                // to attach it again.
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                var url = "api/alertas";
                // The filter is sent only when the flag is true; null and false both request
                // "api/alertas", the full list.
                if (apenasNaoLidos.HasValue && apenasNaoLidos.Value)
                {
                    url += "?apenasNaoLidos=true";
                }

                var response = await client.GetAsync(url);
                
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // Case-insensitive binding lets camelCase JSON such as "alertaTitulo" fill
                    // AlertaTitulo.
                    var alertas = JsonSerializer.Deserialize<List<AlertaViewModel>>(json, new JsonSerializerOptions 
                    { 
                        PropertyNameCaseInsensitive = true 
                    });
                    
                    // Se não houver alertas, tenta verificar automaticamente
                    if (alertas == null || alertas.Count == 0)
                    {
                        // A null or empty list triggers a verification POST followed by a second
                        // GET on the same URL; any exception here is logged as a warning and the
                        // earlier empty result is kept.
                        try
                        {
                            _logger.LogInformation("Nenhum alerta encontrado. Executando verificação automática...");
                            // The verification response is not inspected; only the status of the
                            // second GET decides whether the list is replaced.
                            await client.PostAsync("api/alertas/verificar", null);
                            
                            // Busca novamente após verificação
                            response = await client.GetAsync(url);
                            // If the second GET fails, alertas keeps the value from the first,
                            // empty fetch.
                            if (response.IsSuccessStatusCode)
                            {
                                json = await response.Content.ReadAsStringAsync();
                                alertas = JsonSerializer.Deserialize<List<AlertaViewModel>>(json, new JsonSerializerOptions 
                                { 
                                    PropertyNameCaseInsensitive = true 
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Erro ao executar verificação automática de alertas");
                        }
                    }
                    
                    // A null flag becomes false so the view always receives a bool.
                    ViewBag.ApenasNaoLidos = apenasNaoLidos ?? false;
                    // A body of JSON null deserializes to null, which renders as an empty list.
                    return View(alertas ?? new List<AlertaViewModel>());
                }
                
                // A non-success status renders the page with an empty list instead of an error
                // page; ViewBag.ApenasNaoLidos is not set on this path.
                _logger.LogWarning($"Erro ao buscar alertas: {response.StatusCode}");
                return View(new List<AlertaViewModel>());
            }
            catch (Exception ex)
            {
                // Network errors and malformed JSON also end in an empty list.
                _logger.LogError(ex, "Erro ao carregar alertas");
                return View(new List<AlertaViewModel>());
            }
        }

        /// <summary>
        /// Contador de alertas não lidos para o header
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> ContarNaoLidos()
        {
            try
            {
                var token = GetUserToken();
                if (string.IsNullOrEmpty(token))
                {
                    // This is a JSON endpoint for the header counter, so a missing token returns
                    // zero instead of redirecting.
                    return Json(new { count = 0 });
                }

                var client = _httpClientFactory.CreateClient("API");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                var response = await client.GetAsync("api/alertas/count");
                
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // With a Dictionary<string, object> target, each value arrives as a
                    // JsonElement, which is serialized back unchanged when returned in the Json
                    // result below.
                    var result = JsonSerializer.Deserialize<Dictionary<string, object>>(json, new JsonSerializerOptions 
                    { 
                        PropertyNameCaseInsensitive = true 
                    });
                    
                    // The case-insensitive option does not apply to dictionary keys, so only an
                    // exact "count" key is read; any other response shape falls through to 0.
                    if (result != null && result.ContainsKey("count"))
                    {
                        return Json(new { count = result["count"] });
                    }
                }
                
                return Json(new { count = 0 });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao contar alertas não lidos");
                return Json(new { count = 0 });
            }
        }

        /// <summary>
        /// Busca badges para o menu mobile (Alertas, Metas, Orçamentos, Campanhas)
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Badges()
        {
            try
            {
                var token = GetUserToken();
                if (string.IsNullOrEmpty(token))
                {
                    // The fallback has the same four zero fields on every failure path, so the
                    // menu script always finds each key.
                    return Json(new { alertas = 0, metas = 0, orcamentos = 0, campanhas = 0 });
                }

                var client = _httpClientFactory.CreateClient("API");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                var response = await client.GetAsync("api/badges");
                
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // On success the API body is passed through as-is without parsing, so its
                    // shape is whatever the API returns.
                    return Content(json, "application/json");
                }
                
                return Json(new { alertas = 0, metas = 0, orcamentos = 0, campanhas = 0 });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar badges para menu");
                return Json(new { alertas = 0, metas = 0, orcamentos = 0, campanhas = 0 });
            }
        }

        /// <summary>
        /// Página de configurações de alertas
        /// </summary>
        public async Task<IActionResult> Configuracoes()
        {
            try
            {
                var token = GetUserToken();
                if (string.IsNullOrEmpty(token))
                {
                    // Like Index, this page redirects to login when the token is missing.
                    return RedirectToAction("Login", "Auth");
                }

                var client = _httpClientFactory.CreateClient("API");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                var response = await client.GetAsync("api/alertas/configuracao");
                
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var config = JsonSerializer.Deserialize<ConfiguracaoAlertaViewModel>(json, new JsonSerializerOptions 
                    { 
                        PropertyNameCaseInsensitive = true 
                    });
                    // A null result, or a failed call below, renders the model's defaults, such as
                    // 3 days' notice and the 80/100 percent thresholds.
                    return View(config ?? new ConfiguracaoAlertaViewModel());
                }
                
                return View(new ConfiguracaoAlertaViewModel());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao carregar configurações");
                return View(new ConfiguracaoAlertaViewModel());
            }
        }

        /// <summary>
        /// Salva as configurações de alertas (AJAX)
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> SalvarConfiguracoes([FromBody] ConfiguracaoAlertaViewModel model)
        {
            // The anti-forgery check runs before this body. With a [FromBody] JSON request the
            // token cannot come from a form field, so the calling script must send it in a request
            // header.
            try
            {
                var token = GetUserToken();
                if (string.IsNullOrEmpty(token))
                {
                    return Json(new { success = false, message = "Não autenticado" });
                }

                var client = _httpClientFactory.CreateClient("API");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                // Default serializer options keep the C# property names (PascalCase), so the API
                // receives "AlertaVencimentoAtivo" and similar names.
                var json = JsonSerializer.Serialize(model);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await client.PostAsync("api/alertas/configuracao", content);

                if (response.IsSuccessStatusCode)
                {
                    return Json(new { success = true, message = "Configurações salvas com sucesso!" });
                }
                
                // The API's error body is only logged; the caller gets a generic message.
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogWarning($"Erro ao salvar configurações: {response.StatusCode} - {errorContent}");
                return Json(new { success = false, message = "Erro ao salvar configurações" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao salvar configurações");
                return Json(new { success = false, message = "Erro ao salvar configurações" });
            }
        }

        /// <summary>
        /// Marca um alerta como lido
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> MarcarLido(int id)
        {
            try
            {
                var token = GetUserToken();
                if (string.IsNullOrEmpty(token))
                {
                    return Json(new { success = false, message = "Não autenticado" });
                }

                var client = _httpClientFactory.CreateClient("API");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                // The id is placed in the route path and the PUT carries no body.
                var response = await client.PutAsync($"api/alertas/{id}/marcar-lido", null);

                if (response.IsSuccessStatusCode)
                {
                    return Json(new { success = true });
                }
                
                return Json(new { success = false, message = "Erro ao marcar como lido" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Erro ao marcar alerta {id} como lido");
                return Json(new { success = false, message = "Erro ao marcar como lido" });
            }
        }

        /// <summary>
        /// Marca todos os alertas como lidos
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> MarcarTodosLidos()
        {
            try
            {
                var token = GetUserToken();
                if (string.IsNullOrEmpty(token))
                {
                    return Json(new { success = false, message = "Não autenticado" });
                }

                var client = _httpClientFactory.CreateClient("API");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                // A single PUT with no body covers all alerts; no ids are sent from here.
                var response = await client.PutAsync("api/alertas/marcar-todos-lidos", null);

                if (response.IsSuccessStatusCode)
                {
                    return Json(new { success = true, message = "Todos os alertas foram marcados como lidos!" });
                }
                
                return Json(new { success = false, message = "Erro ao marcar todos como lidos" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao marcar todos como lidos");
                return Json(new { success = false, message = "Erro ao marcar todos como lidos" });
            }
        }

        /// <summary>
        /// Exclui um alerta
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Excluir(int id)
        {
            try
            {
                var token = GetUserToken();
                if (string.IsNullOrEmpty(token))
                {
                    return Json(new { success = false, message = "Não autenticado" });
                }

                var client = _httpClientFactory.CreateClient("API");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                // Only the HTTP status decides success; the response body is ignored.
                var response = await client.DeleteAsync($"api/alertas/{id}");

                if (response.IsSuccessStatusCode)
                {
                    return Json(new { success = true, message = "Alerta excluído com sucesso!" });
                }
                
                return Json(new { success = false, message = "Erro ao excluir alerta" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Erro ao excluir alerta {id}");
                return Json(new { success = false, message = "Erro ao excluir alerta" });
            }
        }

        /// <summary>
        /// Força verificação manual de todos os alertas
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Verificar()
        {
            try
            {
                var token = GetUserToken();
                if (string.IsNullOrEmpty(token))
                {
                    return Json(new { success = false, message = "Não autenticado" });
                }

                var client = _httpClientFactory.CreateClient("API");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                // This is the same verification endpoint that Index calls automatically when the
                // list is empty.
                var response = await client.PostAsync("api/alertas/verificar", null);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var result = JsonSerializer.Deserialize<Dictionary<string, object>>(json, new JsonSerializerOptions 
                    { 
                        PropertyNameCaseInsensitive = true 
                    });
                    
                    // The API's "message" value is used when that exact lowercase key exists;
                    // ToString on the JsonElement gives the text of a JSON string. Otherwise the
                    // default text is returned.
                    var message = result?.ContainsKey("message") == true ? result["message"].ToString() : "Verificação concluída!";
                    return Json(new { success = true, message });
                }
                
                return Json(new { success = false, message = "Erro ao verificar alertas" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao verificar alertas");
                // Unlike the other actions, this error response also carries the exception
                // message.
                return Json(new { success = false, message = "Erro ao verificar alertas", error = ex.Message });
            }
        }

        /// <summary>
        /// Salva o token FCM do usuário (Push Notifications) - Proxy para API
        /// </summary>
        [HttpPost]
        [Microsoft.AspNetCore.Mvc.Route("api/alertas/fcm-token")]
        public async Task<IActionResult> SalvarFcmToken([Microsoft.AspNetCore.Mvc.FromBody] System.Text.Json.JsonElement payload)
        {
            // The Route attribute exposes this action at api/alertas/fcm-token on this web app,
            // the same relative path it then posts to on the API. The payload is forwarded as an
            // unparsed JsonElement.
            try
            {
                var client = _httpClientFactory.CreateClient("API");
                // A missing token does not stop this request; it is sent without an Authorization
                // header and the API decides.
                var token = GetUserToken();
                if (!string.IsNullOrEmpty(token))
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                }

                var response = await client.PostAsJsonAsync("api/alertas/fcm-token", payload);

                if (response.IsSuccessStatusCode)
                {
                    return Ok(new { success = true });
                }
                
                // The API's status code is passed through to the caller, unlike the other actions,
                // which wrap failures in a success=false JSON object.
                return StatusCode((int)response.StatusCode, new { success = false, message = "Erro na API" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao salvar token FCM via proxy");
                // Exceptions become HTTP 500 with the exception message in the body.
                return StatusCode(500, new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Diagnóstico de configuração de alertas e contas a receber
        /// ACESSO: /Alertas/Debug
        /// </summary>
        public async Task<IActionResult> Debug()
        {
            try
            {
                var token = GetUserToken();
                // This is 0 whenever the UsuarioId claim is missing or cannot be parsed as a
                // short.
                var usuarioId = GetUsuarioId();
                
                if (string.IsNullOrEmpty(token))
                {
                    return Json(new { error = "Token não encontrado" });
                }

                var client = _httpClientFactory.CreateClient("API");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                // Busca configuração atual
                var configResponse = await client.GetAsync("api/alertas/configuracao");
                // Bodies are read whatever the status code; if an error body is not valid JSON,
                // the Deserialize calls below throw and the catch returns the generic diagnostic
                // error.
                var configJson = await configResponse.Content.ReadAsStringAsync();

                // Busca contas a receber
                var contasResponse = await client.GetAsync("api/contas?tipo=R");
                var contasJson = await contasResponse.Content.ReadAsStringAsync();

                // Both responses are re-emitted as parsed JSON trees. dataAtual is only the day of
                // the month (for example 15), and horaAtual is the server's local time formatted
                // as dd/MM/yyyy HH:mm.
                return Json(new
                {
                    usuarioId,
                    configuracao = JsonSerializer.Deserialize<object>(configJson),
                    contasReceber = JsonSerializer.Deserialize<object>(contasJson),
                    dataAtual = DateTime.Now.Day,
                    horaAtual = DateTime.Now.ToString("dd/MM/yyyy HH:mm")
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao executar diagnóstico de alertas");
                return Json(new { erro = "Erro ao executar diagnóstico" });
            }
        }
    }

    // ViewModels
    public class AlertaViewModel
    {
        public int AlertaId { get; set; }
        public short UsuarioId { get; set; }
        public string AlertaTipo { get; set; } = string.Empty;
        public string AlertaTitulo { get; set; } = string.Empty;
        public string AlertaMensagem { get; set; } = string.Empty;
        public DateTime AlertaData { get; set; }
        public bool AlertaLido { get; set; }
        public DateTime? AlertaDataLeitura { get; set; }
    }

    /// <summary>
    /// When the API's JSON omits a property, the deserializer leaves these initializer values in
    /// place, so the defaults also fill gaps in partial responses.
    /// </summary>
    public class ConfiguracaoAlertaViewModel
    {
        public short UsuarioId { get; set; }
        
        // Preventivos
        public bool AlertaVencimentoAtivo { get; set; } = true;
        /// <summary>
        /// Defaults to 3.
        /// </summary>
        public int AlertaVencimentoDiasAntecedencia { get; set; } = 3;
        
        public bool AlertaOrcamentoAtivo { get; set; } = true;
        /// <summary>
        /// Together with the next property, these are percentage thresholds defaulting to 80 and
        /// 100.
        /// </summary>
        public int AlertaOrcamentoPercentual80 { get; set; } = 80;
        public int AlertaOrcamentoPercentual100 { get; set; } = 100;
        
        public bool AlertaSaldoBaixoAtivo { get; set; } = true;
        /// <summary>
        /// A decimal amount defaulting to 100.00.
        /// </summary>
        public decimal AlertaSaldoBaixoValor { get; set; } = 100.00m;
        
        public bool AlertaFaturaCartaoAtivo { get; set; } = true;
        /// <summary>
        /// Defaults to 5, separate from the 3-day default of the other lead-time setting.
        /// </summary>
        public int AlertaFaturaCartaoDiasAntecedencia { get; set; } = 5;
        
        // Proativos
        public bool AlertaAnomaliaAtivo { get; set; }
        
        // Canais
        public bool CanalPushAtivo { get; set; } = true;
        /// <summary>
        /// Email and SMS default to off, while the push channel defaults to on.
        /// </summary>
        public bool CanalEmailAtivo { get; set; }
        public bool CanalSMSAtivo { get; set; }
    }
}
