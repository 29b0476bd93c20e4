/*
 * Relays attachment requests from the web app to a backend API through the named "API" HttpClient,
 * passing the signed-in user's "AccessToken" claim as a Bearer token. Each action creates its own
 * client, sets that header, calls api/Movimentacoes/{id}/Anexo with GET, POST or DELETE, and turns
 * the API's reply into an MVC result. The partial class also declares a CSV field cleaner and
 * several request types.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace NorsaRo.Web.Controllers
{
    public partial class MovimentacoesController : Controller
    {
        [HttpGet]
        public async Task<IActionResult> GetAnexo(decimal id)
        {
            // Every exception in this action, including network failures, ends in a 404 and
            // nothing is logged.
            try
            {
                var httpClient = _httpClientFactory.CreateClient("API");
                // When the claim is absent, the request is sent without an Authorization header
                // and the API decides the outcome.
                var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                if (accessToken != null)
                {
                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken.Value);
                }

                var response = await httpClient.GetAsync($"api/Movimentacoes/{id}/Anexo");
                if (response.IsSuccessStatusCode)
                {
                    var fileBytes = await response.Content.ReadAsByteArrayAsync();
                    // If the API sends no Content-Type, the bytes are returned as
                    // application/octet-stream.
                    var contentType = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
                    return File(fileBytes, contentType);
                }

                // Any non-success status from the API, not only 404, is returned to the caller as
                // 404.
                return NotFound();
            }
            catch
            {
                return NotFound();
            }
        }

        [HttpPost]
        public async Task<IActionResult> UploadAnexo(decimal id, IFormFile file)
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient("API");
                var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                if (accessToken != null)
                {
                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken.Value);
                }

                // The using declarations dispose the multipart body and the upload stream when the
                // method exits, which is after PostAsync has finished reading them.
                using var content = new System.Net.Http.MultipartFormDataContent();
                using var fileStream = file.OpenReadStream();
                var fileContent = new System.Net.Http.StreamContent(fileStream);
                // If the upload has a null or empty content type, this constructor throws, and the
                // catch below turns that into a 500.
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(file.ContentType);
                // The part is sent under the form field name "file" with the browser's original
                // file name.
                content.Add(fileContent, "file", file.FileName);

                var response = await httpClient.PostAsync($"api/Movimentacoes/{id}/Anexo", content);
                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    // On success, the API's body is passed back unchanged and labelled as JSON.
                    return Content(responseBody, "application/json");
                }

                var error = await response.Content.ReadAsStringAsync();
                // Errors keep the API's status code and raw body.
                return StatusCode((int)response.StatusCode, error);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception uploading anexo");
                return StatusCode(500, "Erro ao enviar comprovante.");
            }
        }

        [HttpPost]
        public async Task<IActionResult> DeleteAnexo(decimal id)
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient("API");
                var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                if (accessToken != null)
                {
                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken.Value);
                }

                var response = await httpClient.DeleteAsync($"api/Movimentacoes/{id}/Anexo");
                if (response.IsSuccessStatusCode)
                {
                    // The API's success body is discarded and a fixed message is returned instead.
                    return Ok(new { message = "Anexo removido." });
                }

                var error = await response.Content.ReadAsStringAsync();
                return StatusCode((int)response.StatusCode, error);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception deleting anexo");
                return StatusCode(500, "Erro ao remover comprovante.");
            }
        }

        /// <summary>
        /// Removes characters that would break a semicolon-delimited row. For example, " a;b\r\nc "
        /// becomes "a,b  c", and null becomes "".
        /// </summary>
        internal static string SanitizeCsvField(string s) => s?.Replace(";", ",").Replace("\r", " ").Replace("\n", " ").Trim() ?? "";

        /// <summary>
        /// Dates are kept as strings, and OwnerUsuarioId is 0 when omitted.
        /// </summary>
        public record MaterializeTransferRequest(decimal TemplateId, string TargetDate, decimal Valor, short ContaOrigemId, short ContaDestinoId, string Observacao, string Posicao, string Descricao, short OwnerUsuarioId = 0);
        public record SkipFixedTransferRequest(decimal TemplateId, string TargetDate, short ContaOrigemId, short ContaDestinoId, short OwnerUsuarioId = 0);
        public record ArcadeLaunchRequest(string Mode, decimal Valor, string Data, short ContaId, short ContaDestinoId, short CategoriaId, short SubcategoriaId, string Descricao, bool Pago, short OwnerUsuarioId, bool ForceCreate);
        /// <summary>
        /// Descricao starts as "" so it is not null when the request omits it.
        /// </summary>
        public class SuggestCategoryRequest { public string Descricao { get; set; } = ""; }
    }
}
