using System.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.API.Controllers
{
    /// <summary>Portal do Open Finance no desktop — a parte que PRECISA de site roda na
    /// WellaVik: o widget do Pluggy (conectar/gerenciar bancos). Depois que a conexão
    /// aparece aqui, os lançamentos são trazidos para o banco local.</summary>
    [ApiController]
    [Route("api/Pluggy")]
    [Authorize]
    public class DesktopOpenFinanceController : ControllerBase
    {
        private readonly IEditionService _edition;
        private readonly INuvemEndpoints _nuvem;
        private readonly IConfiguration _config;
        private readonly IContaNuvemClient _nuvemClient;
        private readonly DesktopOpenFinanceSync _espelho;
        private readonly ILogger<DesktopOpenFinanceController> _logger;

        public DesktopOpenFinanceController(IEditionService edition, INuvemEndpoints nuvem,
            IConfiguration config, IContaNuvemClient nuvemClient, DesktopOpenFinanceSync espelho,
            ILogger<DesktopOpenFinanceController> logger)
        {
            _edition = edition;
            _nuvem = nuvem;
            _config = config;
            _nuvemClient = nuvemClient;
            _espelho = espelho;
            _logger = logger;
        }

        private short UsuarioId()
        {
            var claim = User.FindFirst("UsuarioId")?.Value;
            // Missing or non-numeric claim maps to 0, which callers treat as unauthenticated.
            return short.TryParse(claim, out var id) ? id : (short)0;
        }

        /// <summary>Puxa o espelho Open Finance do dono local: traz as contas e os
        /// lançamentos que a Nuvem já recebeu e reconcilia pelo que o usuário já digitou.</summary>
        [HttpPost("sync")]
        public async Task<ActionResult<object>> Sincronizar(CancellationToken ct)
        {
            if (!_edition.IsLocal) return NotFound();
            var usuarioId = UsuarioId();
            if (usuarioId == 0) return Unauthorized();

            var crono = Stopwatch.StartNew();
            // Failures inside the pull come back as ok=false with erro in a 200 response, not as
            // an HTTP error.
            var r = await _espelho.PuxarAsync(usuarioId, ct);
            return Ok(new
            {
                ok = r.Ok,
                erro = r.Erro,
                conexoes = r.Conexoes,
                contas = r.Contas,
                lancamentos = r.Lancamentos,
                naoMapeadas = r.NaoMapeadas,
                reivindicadas = r.Reivindicadas,
                avisos = r.Avisos,
                duracaoMs = crono.ElapsedMilliseconds
            });
        }

        /// <summary>URL do portal de conexão bancária (widget Pluggy), abrindo o navegador
        /// padrão.</summary>
        [HttpPost("connect")]
        public ActionResult<object> Conectar()
        {
            if (!_edition.IsLocal) return NotFound();
            // An unlinked computer gets 200 with erro so the client can show the message instead
            // of failing.
            if (!_nuvem.Configurado)
                return Ok(new { erro = "Este computador não está ligado a uma conta WellaVik." });

            var url = $"{_nuvem.WebUrl}/Pluggy";
            // Opens the browser on the server machine itself, which is the same desktop in the
            // Local edition.
            AbrirNoNavegador(url);
            return Ok(new { url, mensagem = "Conecte o banco na janela que abriu e volte aqui para buscar os lançamentos." });
        }

        /// <summary>Desconecta um banco JÁ CONECTADO. O consentimento que o
        /// liberou mora na Nuvem (Pluggy) — por isso a ordem passa pela Nuvem.
        /// Sucesso só depois da Nuvem confirmar.</summary>
        [HttpPost("disconnect/{connectionId:int}")]
        public async Task<ActionResult<object>> Desconectar(int connectionId,
            CancellationToken ct)
        {
            if (!_edition.IsLocal) return NotFound();
            var usuarioId = UsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // The local database is not touched; disconnection succeeds only if the cloud call
            // does.
            var resposta = await _nuvemClient.PostAsync(usuarioId,
                $"api/Pluggy/disconnect/{connectionId}", null, ct);
            // A null response or any non-success status is reported as still connected, with 200
            // and ok=false.
            if (resposta == null || !resposta.IsSuccessStatusCode)
                return Ok(new
                {
                    ok = false,
                    erro = "Não consegui desconectar agora. O banco continua "
                           + "conectado — tente de novo."
                });
            return Ok(new { ok = true });
        }

        private void AbrirNoNavegador(string url)
        {
            // Opening can be switched off by config; when the key is absent it defaults to true.
            if (!_config.GetValue<bool>("Importacao:AbrirNavegador", true)) return;
            try
            {
                // Só abre o NOSSO site — nunca um host qualquer.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
                if (!Uri.TryCreate(_nuvem.WebUrl, UriKind.Absolute, out var webUri)) return;
                // Host compared case-insensitively against WebUrl's host; scheme and port are not
                // compared.
                if (!string.Equals(uri.Host, webUri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("[OF] recusei abrir host nao previsto: {Host}", uri.Host);
                    return;
                }
                // UseShellExecute hands the URL to the default browser instead of running it as an
                // executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex) { _logger.LogWarning("[OF] nao consegui abrir o navegador: {Erro}", ex.Message); }
        }
    }
}
