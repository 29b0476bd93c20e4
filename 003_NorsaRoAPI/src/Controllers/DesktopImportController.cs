using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Desktop;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Traz os dados de uma conta que já existe no MoneyGenie na nuvem para o MoneyGenie 
/// de este computador — uma vez só, para quem veio da versão na nuvem.
///
/// Fluxo, do ponto de vista do computador:
///   1. POST /start  — pede um código à nuvem e abre a página de verificação no navegador.
///   2. POST /poll   — pergunta se o código já foi aprovado.
///   3. Aprovado     — baixa o pacote e CRIA UM PERFIL APARTADO. Nunca toca no
///                     perfil em uso.
/// </summary>
[ApiController]
[Route("api/Desktop/import")]
[AllowAnonymous]
public class DesktopImportController : ControllerBase
{
    private readonly IEditionService _edition;
    private readonly IConfiguration _config;
    private readonly INuvemEndpoints _nuvem;
    private readonly IHttpClientFactory _http;
    private readonly IProfileRegistry _registry;
    private readonly AlvaVanContext _context;
    private readonly UserImportService _importador;
    private readonly ILogger<DesktopImportController> _logger;

    // Códigos em curso. A nuvem devolve o deviceCode, que é o que de fato
    // autoriza a cópia; o que sobe e desce pelo navegador é o userCode.
    private static readonly ConcurrentDictionary<string, string> _pendentes = new();

    public DesktopImportController(
        IEditionService edition, IConfiguration config,
        INuvemEndpoints nuvem, IHttpClientFactory http,
        IProfileRegistry registry, AlvaVanContext context,
        UserImportService importador, ILogger<DesktopImportController> logger)
    {
        _edition = edition;
        _config = config;
        _nuvem = nuvem;
        _http = http;
        _registry = registry;
        _context = context;
        _importador = importador;
        _logger = logger;
    }

    /// <summary>
    /// An empty configured address counts as unset, so every check below treats "" and null the
    /// same way.
    /// </summary>
    private string? NuvemApiUrl => _nuvem.ApiUrl.Length > 0 ? _nuvem.ApiUrl : null;
    private string? NuvemWebUrl => _nuvem.WebUrl.Length > 0 ? _nuvem.WebUrl : null;

    [HttpGet("disponivel")]
    public ActionResult<object> Disponivel()
    {
        if (!_edition.IsLocal)
            return NotFound();

        return Ok(new
        {
            disponivel = !string.IsNullOrWhiteSpace(NuvemApiUrl)
                      && !string.IsNullOrWhiteSpace(NuvemWebUrl),
            servidor = NuvemWebUrl
        });
    }

    /// <summary>
    /// Pede um código para a nuvem e abre a página de verificação no navegador
    /// deste computador.
    /// </summary>
    [HttpPost("start")]
    public async Task<ActionResult<InicioImportacaoDTO>> Iniciar()
    {
        if (!_edition.IsLocal)
            return NotFound();

        if (string.IsNullOrWhiteSpace(NuvemApiUrl) || string.IsNullOrWhiteSpace(NuvemWebUrl))
        {
            return Ok(new InicioImportacaoDTO
            {
                Erro = "Esta instalação não está configurada para falar com o MoneyGenie na nuvem."
            });
        }

        try
        {
            var cliente = _http.CreateClient();
            cliente.Timeout = TimeSpan.FromSeconds(20);

            var resposta = await cliente.PostAsJsonAsync(
                $"{NuvemApiUrl}/api/Export/device/code",
                new { dispositivo = Environment.MachineName }
            );

            if (!resposta.IsSuccessStatusCode)
            {
                return Ok(new InicioImportacaoDTO
                {
                    Erro = "O MoneyGenie na nuvem não respondeu agora. Tente de novo."
                });
            }

            var dados = await resposta.Content.ReadFromJsonAsync<RespostaCodigo>();
            if (dados is null || string.IsNullOrWhiteSpace(dados.UserCode) || string.IsNullOrWhiteSpace(dados.DeviceCode))
                return Ok(new InicioImportacaoDTO { Erro = "Resposta inesperada do MoneyGenie na nuvem." });

            // Keyed by userCode because that is what the poll endpoint receives back. A repeated
            // userCode overwrites the earlier deviceCode, and entries are removed only on
            // approval, so unapproved codes stay until the process ends.
            _pendentes[dados.UserCode] = dados.DeviceCode;

            // A nuvem devolve o endereço de verificação que ela acha certo — atrás de um
            // proxy, isso pode trazer o endereço errado. Aqui eu monto o endereço a partir
            // do da própria Nuvem, que eu já confiro, e só uso o da resposta se ele
            // apontar para o mesmo lugar.
            var urlVerificacao = Uri.TryCreate(dados.VerificationUri, UriKind.Absolute, out var dadaPela)
                              && string.Equals(dadaPela.Host, new Uri(NuvemWebUrl).Host, StringComparison.OrdinalIgnoreCase)
                ? dados.VerificationUri
                : $"{NuvemWebUrl}/Exportar";

            // For example, a userCode "AB CD" becomes "?code=AB%20CD"; the code is escaped so
            // spaces or symbols cannot break the query string.
            var urlCompleta = $"{urlVerificacao}?code={Uri.EscapeDataString(dados.UserCode)}";

            AbrirNoNavegador(urlCompleta);

            return Ok(new InicioImportacaoDTO
            {
                CodigoUsuario = dados.UserCode,
                UrlVerificacao = urlVerificacao,
                UrlVerificacaoCompleta = urlCompleta,
                IntervaloSegundos = dados.Interval > 0 ? dados.Interval : DeviceCodeStore.IntervaloSegundos,
                ExpiraEmSegundos = dados.ExpiresIn > 0 ? dados.ExpiresIn : DeviceCodeStore.ExpiraSegundos
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[IMPORT] falha ao iniciar: {Erro}", ex.GetBaseException().Message);
            return Ok(new InicioImportacaoDTO
            {
                Erro = "Não consegui falar com o MoneyGenie na nuvem."
            });
        }
    }

    /// <summary>
    /// O computador pergunta se a nuvem já confirmou. Só na hora em que
    /// confirma é que o pacote é baixado e o perfil apartado criado.
    /// </summary>
    [HttpPost("poll")]
    public async Task<ActionResult<object>> Consultar([FromBody] ImportarRequest req)
    {
        if (!_edition.IsLocal)
            return NotFound();

        // A missing body, blank code or unknown code all answer "pendente" rather than an error,
        // so the client keeps polling the same way.
        var codigo = (req?.Codigo ?? "").Trim();
        if (codigo.Length == 0 || !_pendentes.TryGetValue(codigo, out var deviceCode))
            return Ok(new { status = "pendente" });

        string exportToken;
        try
        {
            var cliente = _http.CreateClient();
            cliente.Timeout = TimeSpan.FromSeconds(20);

            var resposta = await cliente.PostAsJsonAsync(
                $"{NuvemApiUrl}/api/Export/device/token",
                new { deviceCode }
            );

            // The status code is not checked here; any answer whose status is not "approved", or
            // that has no body, is treated as still pending.
            var token = await resposta.Content.ReadFromJsonAsync<RespostaToken>();

            if (token is null || !string.Equals(token.Status, "approved", StringComparison.OrdinalIgnoreCase))
                return Ok(new { status = "pendente" });

            exportToken = token.ExportToken;
            if (string.IsNullOrWhiteSpace(exportToken))
                return Ok(new { status = "erro", mensagem = "A nuvem aprovou mas não devolveu a autorização de cópia." });
        }
        catch (Exception ex)
        {
            // Any failure while asking for the token keeps the code in the pending list, so the
            // next poll can try again.
            _logger.LogWarning("[IMPORT] falha ao consultar: {Erro}", ex.GetBaseException().Message);
            // Um tremor de rede não invalida o código — continua tentando.
            return Ok(new { status = "pendente" });
        }

        // Removed only after the export token is in hand, so a download or save failure below
        // cannot be retried with the same code and the user must start over.
        _pendentes.TryRemove(codigo, out _);

        var cronometro = Stopwatch.StartNew();
        JsonDocument documento;
        try
        {
            var cliente = _http.CreateClient();
            // The full account package gets two minutes, against 20 seconds for the short code and
            // token calls.
            cliente.Timeout = TimeSpan.FromMinutes(2);

            var pedido = new HttpRequestMessage(HttpMethod.Get, $"{NuvemApiUrl}/api/Export/conta-completa");
            pedido.Headers.Add("X-MG-Export-Token", exportToken);

            var resposta = await cliente.SendAsync(pedido);
            if (!resposta.IsSuccessStatusCode)
            {
                return Ok(new
                {
                    status = "erro",
                    mensagem = "A cópia não foi autorizada ou expirou. Tente de novo."
                });
            }

            var texto = await resposta.Content.ReadAsStringAsync();
            documento = JsonDocument.Parse(texto);
        }
        catch (Exception ex)
        {
            // This failure happens before any profile is created, which is why the message can say
            // nothing changed locally.
            _logger.LogWarning("[IMPORT] falha ao baixar: {Erro}", ex.GetBaseException().Message);
            return Ok(new
            {
                status = "erro",
                mensagem = "A cópia foi interrompida. Nada foi alterado neste computador."
            });
        }

        try
        {
            // Cria o perfil novo e só aí grava a cópia dentro dele — nunca no perfil que o
            // usuário está usando. O registro só passa a apontar para ele depois que os
            // dados estão gravados.
            var nome = string.IsNullOrWhiteSpace(req?.Nome) ? "Minha conta MoneyGenie" : req!.Nome!.Trim();

            var usuario = await new LocalProfileFactory(_context).CriarAsync(nome, false, null);

            var aplicado = await _importador.AplicarAsync(documento, usuario.UsuarioId);
            // Disposed as soon as the import has read it. The catch below disposes again in case
            // an exception skipped this line.
            documento.Dispose();

            if (!aplicado.Ok)
            {
                // Importar falhou: apaga o perfil recém-criado para a pessoa não cair
                // num perfil vazio sem saber.
                try
                {
                    // Removing the new user relies on the context to drop whatever the importer
                    // saved under it. If cleanup itself fails, only a warning is logged and the
                    // empty profile stays.
                    _context.Usuarios.Remove(usuario);
                    await _context.SaveChangesAsync();
                }
                catch (Exception limpeza)
                {
                    _logger.LogWarning("[IMPORT] nao consegui desfazer o perfil {Id}: {Erro}", usuario.UsuarioId, limpeza.GetBaseException().Message);
                }

                return Ok(new { status = "erro", mensagem = aplicado.Erro });
            }

            // Registration comes last, so a failed import never leaves a registry entry pointing
            // at a partly filled profile.
            _registry.Register(usuario.UsuarioId, nome);

            _logger.LogInformation("[IMPORT] perfil {Id} recebeu {Linhas} linhas em {Ms} ms",
                usuario.UsuarioId, aplicado.LinhasGravadas, cronometro.ElapsedMilliseconds);

            return Ok(new
            {
                status = "importado",
                usuarioId = usuario.UsuarioId,
                nome,
                linhas = aplicado.LinhasGravadas,
                tabelas = aplicado.PorTabela,
                idsRemapeados = aplicado.IdsRemapeados,
                avisos = aplicado.Avisos
            });
        }
        catch (Exception ex)
        {
            // An exception here can come after the profile was created, and it is not removed on
            // this path; the message tells the user about a possible leftover empty profile.
            documento.Dispose();
            _logger.LogError(ex, "[IMPORT] falha ao gravar no computador depois da autorizacao");
            return Ok(new
            {
                status = "erro",
                mensagem = "A autorização funcionou, mas não consegui terminar neste computador. Tente de novo. Se repetir, gere o pacote de diagnóstico em Configurações — e se tiver sobrado um perfil vazio, você pode apagá-lo na tela de Perfis."
            });
        }
    }

    /// <summary>
    /// Abre o link no navegador padrão. Só para o endereço da Nuvem que eu já configurei,
    /// para esta API não virar um "abrir qualquer coisa para mim".
    /// </summary>
    private void AbrirNoNavegador(string url)
    {
        // The setting defaults to true when absent; turning it off still returns the URLs so the
        // client can show them.
        if (!_config.GetValue("Importacao:AbrirNavegador", true))
            return;

        try
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var destino))
                return;

            if (!Uri.TryCreate(NuvemWebUrl, UriKind.Absolute, out var permitido))
                return;

            // Refuses any host other than the configured web address, so this endpoint can only
            // open the cloud page even if a URL built from the response slips through.
            if (!string.Equals(destino.Host, permitido.Host, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("[IMPORT] recusei abrir host nao previsto: {Host}", destino.Host);
                return;
            }

            // UseShellExecute is required for a URL to open in the default browser instead of
            // being run as an executable path.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[IMPORT] nao consegui abrir o navegador: {Erro}", ex.Message);
        }
    }

    private sealed class RespostaCodigo
    {
        /// <summary>
        /// These names must match the cloud's camelCase JSON fields; only DeviceCode, UserCode,
        /// VerificationUri, Interval and ExpiresIn are read.
        /// </summary>
        [JsonPropertyName("deviceCode")] public string DeviceCode { get; set; }
        [JsonPropertyName("userCode")] public string UserCode { get; set; }
        [JsonPropertyName("verificationUri")] public string VerificationUri { get; set; }
        [JsonPropertyName("verificationUriComplete")] public string VerificationUriComplete { get; set; }
        [JsonPropertyName("interval")] public int Interval { get; set; }
        [JsonPropertyName("expiresIn")] public int ExpiresIn { get; set; }
    }

    private sealed class RespostaToken
    {
        [JsonPropertyName("status")] public string Status { get; set; }
        [JsonPropertyName("exportToken")] public string? ExportToken { get; set; }
    }
}
