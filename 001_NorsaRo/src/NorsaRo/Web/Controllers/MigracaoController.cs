/*
 * Forwards the migration screens' calls from the browser to the back-end API and returns the API's
 * answers unchanged. Each action gets the bearer token from the session, or else from the user's
 * claims, and sends its request through one HTTP client. Most actions put the token in that
 * client's default headers and pass the reply on through RepassarAsync. Upload instead sets the
 * header on its own request message and buffers the uploaded file before forwarding it. Index
 * loads four lists up front, and any list that fails is replaced by an empty JSON array.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NorsaRo.Web.Controllers
{
    [Authorize]
    public class MigracaoController : Controller
    {
        /// <summary>
        /// 15 * 1024 * 1024 = 15,728,640 bytes, the request size limit applied to Upload.
        /// </summary>
        private const long MaxBytes = 15 * 1024 * 1024;

        private readonly HttpClient _httpClient;
        private readonly ILogger<MigracaoController> _logger;

        public MigracaoController(IHttpClientFactory httpClientFactory, ILogger<MigracaoController> logger)
        {
            // Every path below is relative, so it resolves against the base address configured for
            // the client named "API".
            _httpClient = httpClientFactory.CreateClient("API");
            _logger = logger;
        }

        // O token fica na sessão; as claims são fallback quando a sessão não o tem.
        private string? Token()
        {
            // The session is read first; a token found only in the claims is copied into the
            // session, so later calls skip the claim lookup.
            var token = HttpContext.Session.GetString("AccessToken");
            if (string.IsNullOrEmpty(token))
            {
                token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
                if (!string.IsNullOrEmpty(token))
                    HttpContext.Session.SetString("AccessToken", token);
            }

            return token;
        }

        private void SetAuthHeader()
        {
            var token = Token();
            // With no token the warning is logged but the request still goes out without
            // Authorization, and the API's reply (typically 401) is passed back as is.
            if (!string.IsNullOrEmpty(token))
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            else
                _logger.LogWarning("[MIGRACAO] Sem AccessToken na sessão nem nas claims");
        }

        /// <summary>Repassa a resposta da API preservando o status (400/409/422/500 reais).</summary>
        private async Task<IActionResult> RepassarAsync(HttpResponseMessage resp)
        {
            // Reads the body as text whatever the status, so API error payloads reach the browser.
            var conteudo = await resp.Content.ReadAsStringAsync();
            // An empty body becomes "{}" so the client can always parse JSON; Content-Type is
            // forced to application/json even if the API sent something else.
            return new ContentResult
            {
                StatusCode = (int)resp.StatusCode,
                Content = string.IsNullOrWhiteSpace(conteudo) ? "{}" : conteudo,
                ContentType = "application/json",
            };
        }

        [HttpGet]
        public async Task<IActionResult> Index()
        {
            SetAuthHeader();

            // LerJsonAsync yields null on failure, and "[]" keeps the view's scripts working with
            // an empty list.
            ViewBag.Perfis = await LerJsonAsync("api/Migracao/perfis") ?? "[]";
            ViewBag.Jobs = await LerJsonAsync("api/Migracao") ?? "[]";
            ViewBag.Contas = await LerJsonAsync("api/Contas?activeOnly=true") ?? "[]";
            ViewBag.Categorias = await LerJsonAsync("api/Categorias") ?? "[]";
            return View();
        }

        /// <summary>Lista os perfis (proxy JSON para o dropdown do mapa).</summary>
        [HttpGet]
        public async Task<IActionResult> Perfis(bool todos = false)
        {
            SetAuthHeader();
            // The boolean is written as lowercase "true"/"false" in the query string.
            var json = await LerJsonAsync($"api/Migracao/perfis?todos={(todos ? "true" : "false")}");
            return Content(json ?? "[]", "application/json");
        }

        private async Task<string?> LerJsonAsync(string url)
        {
            try
            {
                var resp = await _httpClient.GetAsync(url);
                // A non-success status returns null without logging; only thrown exceptions reach
                // the warning below.
                if (!resp.IsSuccessStatusCode)
                    return null;
                return await resp.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[MIGRACAO] Falha ao carregar {Url}", url);
                return null;
            }
        }

        /// <summary>
        /// Proxy multipart: o browser não monta Bearer header no fetch de arquivo;
        /// o WebClient recebe o arquivo e repassa à API com o token da sessão.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [RequestSizeLimit(MaxBytes)]
        public async Task<IActionResult> Upload(IFormFile file, string? perfilKey)
        {
            // Unlike the other actions, Upload refuses to forward without a token and answers 401
            // itself.
            var token = Token();
            if (string.IsNullOrEmpty(token))
                return Unauthorized();

            // Covers both a missing form field and a zero-byte file.
            if (file == null || file.Length == 0)
                return BadRequest(new { error = "Escolha um arquivo." });

            using var request = new HttpRequestMessage(HttpMethod.Post, "api/Migracao/upload");
            // The header goes on this request rather than on the client's defaults.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var content = new MultipartFormDataContent();

            using var fileMs = new MemoryStream();
            // The whole file is buffered in memory, which the request size limit bounds to about
            // 15 MB.
            await file.CopyToAsync(fileMs);
            var fileContent = new ByteArrayContent(fileMs.ToArray());
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The file is re-sent under the form field "file" with the browser's original file
            // name.
            content.Add(fileContent, "file", file.FileName);

            // perfilKey is sent only when it has non-whitespace text; otherwise the API receives
            // no profile key.
            if (!string.IsNullOrWhiteSpace(perfilKey))
                content.Add(new StringContent(perfilKey), "perfilKey");

            request.Content = content;

            var resp = await _httpClient.SendAsync(request);
            return await RepassarAsync(resp);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Analisar(int id)
        {
            SetAuthHeader();
            var resp = await _httpClient.PostAsync($"api/Migracao/{id}/analisar", null);
            return await RepassarAsync(resp);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> SalvarPlano(int id, [FromBody] JsonElement body)
        {
            SetAuthHeader();
            // The JSON is forwarded verbatim via GetRawText, so no shape is enforced here.
            var json = new StringContent(body.GetRawText(), Encoding.UTF8, "application/json");
            var resp = await _httpClient.PutAsync($"api/Migracao/{id}/plano", json);
            return await RepassarAsync(resp);
        }

        /// <summary>Proxy da prévia paginada de linhas (filtro opcional por situação).</summary>
        [HttpGet]
        public async Task<IActionResult> Linhas(int id, string? situacao, int skip = 0, int take = 50)
        {
            SetAuthHeader();
            // E.g. id 7, situacao "com erro", defaults →
            // "api/Migracao/7/linhas?skip=0&take=50&situacao=com%20erro"; skip and take pass
            // through unchecked.
            var url = $"api/Migracao/{id}/linhas?skip={skip}&take={take}";
            if (!string.IsNullOrWhiteSpace(situacao))
                url += "&situacao=" + Uri.EscapeDataString(situacao);
            var resp = await _httpClient.GetAsync(url);
            return await RepassarAsync(resp);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DryRun(int id)
        {
            SetAuthHeader();
            var resp = await _httpClient.PostAsync($"api/Migracao/{id}/dry-run", null);
            return await RepassarAsync(resp);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Commit(int id)
        {
            SetAuthHeader();
            // o commit pode demorar: espera além do timeout padrão.
            _httpClient.Timeout = TimeSpan.FromMinutes(10);
            var resp = await _httpClient.PostAsync($"api/Migracao/{id}/commit", null);
            return await RepassarAsync(resp);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Undo(int id)
        {
            SetAuthHeader();
            // Undo waits the same ten minutes as Commit.
            _httpClient.Timeout = TimeSpan.FromMinutes(10);
            var resp = await _httpClient.PostAsync($"api/Migracao/{id}/undo", null);
            return await RepassarAsync(resp);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Descartar(int id)
        {
            SetAuthHeader();
            // Discarding maps to an HTTP DELETE on the job resource.
            var resp = await _httpClient.DeleteAsync($"api/Migracao/{id}");
            return await RepassarAsync(resp);
        }

        /// <summary>Proxy do modelo .xlsx (download por link, sem header).</summary>
        [HttpGet]
        public async Task<IActionResult> Modelo()
        {
            SetAuthHeader();
            var resp = await _httpClient.GetAsync("api/Migracao/modelo");
            // Any failed status collapses to 404, and the API's error body is dropped.
            if (!resp.IsSuccessStatusCode)
                return NotFound();
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            // The bytes are returned as an .xlsx download with a fixed file name.
            return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "modelo-wellavik.xlsx");
        }

        /// <summary>Proxy do progresso do commit (polling fora do fetch autenticado).</summary>
        [HttpGet]
        public async Task<IActionResult> Progresso(int id)
        {
            SetAuthHeader();
            // Meant to be polled while a commit runs; each poll re-reads the token and relays the
            // API's status and body.
            var resp = await _httpClient.GetAsync($"api/Migracao/{id}/progresso");
            return await RepassarAsync(resp);
        }

        /// <summary>Proxy do detalhe do job.</summary>
        [HttpGet]
        public async Task<IActionResult> Job(int id)
        {
            SetAuthHeader();
            var resp = await _httpClient.GetAsync($"api/Migracao/{id}");
            return await RepassarAsync(resp);
        }
    }
}
