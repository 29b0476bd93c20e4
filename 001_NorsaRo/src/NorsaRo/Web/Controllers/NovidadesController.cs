using System.Net.Http.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.ViewModels;

namespace NorsaRo.Web.Controllers
{
    /// <summary>
    /// Controller para gerenciamento de novidades/anúncios do site
    /// </summary>
    [Authorize]
    [Route("Novidades")]
    public class NovidadesController : Controller
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public NovidadesController(IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
        }

        private HttpClient CreateClient()
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            return client;
        }

        /// <summary>
        /// Retorna JSON com a lista de novidades não visualizadas para o usuário atual
        /// Endpoint consumido pelo JavaScript do modal
        /// Marcado com [HttpGet] para GET requests
        /// </summary>
        [HttpGet("para-usuario/{usuarioId:int}")]
        public async Task<IActionResult> ParaUsuario(int usuarioId)
        {
            // The user id comes from the route and is sent as given; the request carries the
            // current user's token, so the backend decides which user it is for.
            var client = CreateClient();
            var req = new HttpRequestMessage(HttpMethod.Get, $"api/Novidades/para-usuario/{usuarioId}");

            // propaga header de plataforma quando presente (web/mobile)
            if (Request.Headers.TryGetValue("X-Platform", out var platHeader))
            {
                // TryAddWithoutValidation copies the value as is, and multiple header values are
                // joined into a single string by ToString.
                req.Headers.TryAddWithoutValidation("X-Platform", platHeader.ToString());
            }

            var resp = await client.SendAsync(req);

            // Status code and body are relayed unchanged so the modal script sees backend errors
            // as-is; the content type is always JSON, even when the backend's body is not.
            var content = await resp.Content.ReadAsStringAsync();
            return new ContentResult
            {
                Content = content,
                ContentType = "application/json",
                StatusCode = (int)resp.StatusCode
            };
        }

        /// <summary>
        /// Marca uma novidade como visualizada para o usuário atual
        /// Endpoint consumido pelo JavaScript do modal
        /// </summary>
        [HttpPost("marcar-visualizado")]
        public async Task<IActionResult> MarcarVisualizado([FromBody] System.Text.Json.JsonElement payload)
        {
            var client = CreateClient();
            // The JSON body is forwarded as received, with no shape checks here; validation is
            // left to the backend.
            var content = new StringContent(payload.GetRawText(), System.Text.Encoding.UTF8, "application/json");
            var resp = await client.PostAsync("api/Novidades/marcar-visualizado", content);

            var responseContent = await resp.Content.ReadAsStringAsync();
            // Same relay as above: backend status and body go straight back to the caller.
            return new ContentResult
            {
                Content = responseContent,
                ContentType = "application/json",
                StatusCode = (int)resp.StatusCode
            };
        }
    }
}
