using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Web.Controllers
{
    /// <summary>Tarefas de suporte feitas daqui, que antes dependiam de instalar e abrir o programa.</summary>
    [Authorize]
    public class AtualizacoesController : Controller
    {
        private readonly IHttpClientFactory _http;
        private readonly IEditionService _edition;

        public AtualizacoesController(IHttpClientFactory http, IEditionService edition)
        {
            _http = http;
            _edition = edition;
        }

        /// <summary>Atualização: tela de acompanhamento (quais versões foram aplicadas).</summary>
        [HttpGet]
        public IActionResult Index()
        {
            // Outside the local edition the page answers 404, so the route looks absent rather
            // than forbidden.
            if (!_edition.IsLocal) return NotFound();
            return View();
        }

        /// <summary>Atualizações: estado (versão publicada e o que cada dispositivo aplicou); leitura do servidor via a API do escritório.</summary>
        [HttpGet]
        public async Task<IActionResult> Estado()
        {
            if (!_edition.IsLocal) return NotFound();
            // The API body is passed through verbatim as JSON; the upstream status code is not
            // checked, so an error body from the API reaches the browser with status 200.
            var resposta = await _http.CreateClient("API").GetAsync("api/Desktop/update/estado");
            var corpo = await resposta.Content.ReadAsStringAsync();
            return Content(corpo, "application/json");
        }
    }
}
