using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.Web.Controllers
{
    /// <summary>
    /// Ativa a licença neste site, com o código do aplicativo ("Ativar por aqui"). O pagamento
    /// pelo Mercado Pago é confirmado aqui pelo seu servidor (só por ele); com ele aprovado o site
    /// libera a licença e o aplicativo a recebe por si mesmo, sem copiar nada.
    /// </summary>
    [AllowAnonymous]
    public class AtivarController : Controller
    {
        private readonly IHttpClientFactory _http;

        public AtivarController(IHttpClientFactory http) => _http = http;

        /// <summary>O código chega do aplicativo pela URL; por isso é uma página, não a casca do SPA (que não viaja o código).</summary>
        [HttpGet("/ativar")]
        public async Task<IActionResult> Index([FromQuery] string? code, [FromQuery] int pago = 0, [FromQuery] int pendente = 0, [FromQuery] int falhou = 0)
        {
            // An absent code becomes an empty string so the view always gets a string;
            // ConsultarAsync then reports "sem_codigo".
            ViewBag.Codigo = code ?? "";
            ViewBag.Situacao = await ConsultarAsync(code);
            ViewBag.Produto = await ProdutoAsync();
            // Only the first flag equal to 1 wins, in the order pago, pendente, falhou; other
            // values leave Volta unset.
            if (pago == 1) ViewBag.Volta = "pago";
            else if (pendente == 1) ViewBag.Volta = "pendente";
            else if (falhou == 1) ViewBag.Volta = "falhou";
            return View();
        }

        /// <summary>O preço cravado no servidor (pelo operador); mostrado na hora, o servidor armado checa de novo.</summary>
        private async Task<object?> ProdutoAsync()
        {
            // Any failure, including a network error or unreadable JSON, yields null, so the page
            // still renders without the product block.
            try
            {
                var c = _http.CreateClient("API");
                return await c.GetFromJsonAsync<ProdutoDTO>("licenca/produto");
            }
            catch { return null; }
        }

        public sealed class ProdutoDTO
        {
            public string Nome { get; set; } = "";
            public string PrecoFormatado { get; set; } = "";
            public int ParcelasMax { get; set; }
            public string? ParcelaFormatada { get; set; }
        }

        /// <summary>Cria a compra do ativar e manda o navegador para o link do Mercado Pago.</summary>
        [HttpPost("/ativar/comprar")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Comprar(string code, string email, string nome)
        {
            var c = _http.CreateClient("API");
            // The response status is not checked; success depends only on the body's Ok flag and a
            // non-blank InitPoint.
            var r = await c.PostAsJsonAsync("licenca/comprar", new { code, email, nome });

            var resposta = await r.Content.ReadFromJsonAsync<CompraDTO>();
            // Redirect accepts any URL the API returns, including one on another host, which is
            // how the browser reaches the payment provider.
            if (resposta?.Ok == true && !string.IsNullOrWhiteSpace(resposta.InitPoint))
                return Redirect(resposta.InitPoint);

            // On failure the Index view is re-rendered with the same data Index would load, plus
            // the error, so the form keeps its code.
            ViewBag.Codigo = code ?? "";
            ViewBag.Situacao = await ConsultarAsync(code);
            ViewBag.Produto = await ProdutoAsync();
            ViewBag.Erro = resposta?.Error ?? "Não consegui abrir o pagamento agora.";
            return View("Index");
        }

        [HttpPost("/ativar")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Confirmar(string code, string licenseKey)
        {
            ViewBag.Codigo = code ?? "";

            // O servidor confere e libera a licença; o aplicativo a recebe dele por si mesmo.
            var client = _http.CreateClient("API");
            // The licence key is only forwarded; approval is decided by the API, and this page
            // just reports Ok or Error.
            var r = await client.PostAsJsonAsync("licenca/device/aprovar", new { code, licenseKey });

            var resultado = await r.Content.ReadFromJsonAsync<ResultadoDTO>();
            if (resultado?.Ok == true)
            {
                // The fixed "aprovado" skips another status lookup after a success.
                ViewBag.Situacao = "aprovado";
                ViewBag.Mensagem = "Pronto! Pode voltar ao MoneyGenie: a licença já está a caminho do aplicativo, sem você copiar nada.";
                return View("Index");
            }

            ViewBag.Situacao = await ConsultarAsync(code);
            ViewBag.Produto = await ProdutoAsync();
            ViewBag.Erro = resultado?.Error ?? "Não consegui confirmar agora. Tente de novo.";
            return View("Index");
        }

        /// <summary>Situação deste código no escritório: pendente, aprovado, conectado, negado, expirado ou invalido.</summary>
        private async Task<string> ConsultarAsync(string? code)
        {
            // Null, empty or whitespace codes never reach the API.
            if (string.IsNullOrWhiteSpace(code)) return "sem_codigo";

            try
            {
                var client = _http.CreateClient("API");
                // The code is escaped so characters like & or spaces cannot alter the query
                // string.
                var resposta = await client.GetFromJsonAsync<SituacaoDTO>("licenca/device/situacao?codigo=" + Uri.EscapeDataString(code));
                return resposta?.Situacao ?? "indisponivel";
            }
            catch
            {
                // Any failure maps to "indisponivel", the same value as a missing situation in the
                // reply, so the page cannot tell a network error from an empty answer.
                return "indisponivel";
            }
        }

        private sealed class SituacaoDTO
        {
            public string Situacao { get; set; } = "";
        }

        private sealed class ResultadoDTO
        {
            public bool Ok { get; set; }
            public string? Error { get; set; }
        }

        private sealed class CompraDTO
        {
            public bool Ok { get; set; }
            public string? InitPoint { get; set; }
            public string? Error { get; set; }
        }
    }
}
