/*
 * Links a local installation's profile to a cloud account through a device-code flow. The start
 * endpoint asks the cloud for a user code, keeps the device code and the profile's installation id
 * in a static in-memory map, and opens the approval page in the browser. The poll endpoint
 * exchanges the device code; once it is approved, it drops the pending entry, may download a full
 * account export, and hands off to AplicarLocalmenteAsync. That method creates or updates the
 * local user, imports the data, and records the account and entitlements. Every public endpoint
 * answers 404 outside the local edition, and most failures come back as 200 responses carrying an
 * error text.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.API.Controllers;

[ApiController]
[Route("api/Desktop/vinculo")]
[AllowAnonymous]
public class DesktopVinculoController : ControllerBase
{
    // Códigos que esta casa pediu à nuvem, guardando junto o deviceCode e o
    // código de instalação do perfil que vai receber a conta. Em memória.
    private static readonly ConcurrentDictionary<string, string> _pendentes = new();

    private readonly IEditionService _edition;
    private readonly INuvemEndpoints _nuvem;
    private readonly IConfiguration _config;
    private readonly IHttpClientFactory _http;
    private readonly IProfileRegistry _registry;
    private readonly IContaNuvemStore _contas;
    private readonly IDireitoNuvemStore _direitos;
    private readonly AlvaVanContext _context;
    private readonly UserImportService _importador;
    private readonly ILogger<DesktopVinculoController> _logger;

    public DesktopVinculoController(
        IEditionService edition, INuvemEndpoints nuvem, IConfiguration config,
        IHttpClientFactory http, IProfileRegistry registry, IContaNuvemStore contas,
        IDireitoNuvemStore direitos, AlvaVanContext context,
        UserImportService importador, ILogger<DesktopVinculoController> logger)
    {
        _edition = edition;
        _nuvem = nuvem;
        _config = config;
        _http = http;
        _registry = registry;
        _contas = contas;
        _direitos = direitos;
        _context = context;
        _importador = importador;
        _logger = logger;
    }

    /// <summary>
    /// Reports whether the cloud is configured, whether linking is mandatory, and the web URL the
    /// UI should point to.
    /// </summary>
    [HttpGet("disponivel")]
    public ActionResult<object> Disponivel()
    {
        if (!_edition.IsLocal) return NotFound();
        return Ok(new { configurado = _nuvem.Configurado, obrigatorio = _nuvem.VinculoObrigatorio, webUrl = _nuvem.WebUrl });
    }

    /// <summary>
    /// An install with no active profile and an active profile with no stored account both answer
    /// vinculado false. An account flagged Desvinculado still returns its details, with vinculado
    /// false and the stored reason.
    /// </summary>
    [HttpGet("estado")]
    public ActionResult<object> Estado()
    {
        if (!_edition.IsLocal) return NotFound();
        var ativo = _registry.ActiveId;
        if (ativo == null) return Ok(new { vinculado = false });

        var conta = _contas.Ler(ativo.Value);
        if (conta == null) return Ok(new { vinculado = false });

        var direitos = _direitos.Ler(ativo.Value);
        // The entitlements are kept as raw JSON text and parsed back to an object, so the response
        // embeds them as JSON rather than as an escaped string.
        object? forma = direitos == null ? null : System.Text.Json.JsonSerializer.Deserialize<object>(direitos.JsonBruto);

        return Ok(new
        {
            vinculado = !conta.Desvinculado,
            motivo = conta.Desvinculado ? conta.DesvinculadoMotivo : null,
            email = conta.Email,
            nome = conta.Nome,
            origem = conta.OrigemNuvem,
            desde = conta.VinculadoEm,
            direitos = forma,
            direitosAtualizadosEm = direitos?.ObtidoEmUtc
        });
    }

    /// <summary>
    /// First step of linking: it registers a pending code with the cloud and returns what the UI
    /// needs to show and poll. Errors are returned in Erro with status 200, so the UI can display
    /// them directly.
    /// </summary>
    [HttpPost("start")]
    public async Task<ActionResult<InicioVinculoDTO>> Iniciar([FromBody] VincularRequest req)
    {
        if (!_edition.IsLocal) return NotFound();

        if (!_nuvem.Configurado)
        {
            return Ok(new InicioVinculoDTO
            {
                Erro = "Esta instalação não está configurada para falar com o MoneyGenie na nuvem."
            });
        }

        // A null body counts as CriarPerfil true, which yields a fresh Guid. Otherwise the active
        // profile's installation id is reused when the registry has one.
        var instalacaoPerfilId = ResolverPerfilId(req?.CriarPerfil ?? true);

        // The "vinculo" scope is always requested. "dados" is added unless CopiarDados is
        // explicitly false, so a null body asks for ["vinculo","dados"].
        List<string> escopos = new() { "vinculo" };
        if (req?.CopiarDados ?? true) escopos.Add("dados");

        try
        {
            var cliente = _http.CreateClient();
            cliente.Timeout = TimeSpan.FromSeconds(20);

            var resposta = await cliente.PostAsJsonAsync(
                _nuvem.ApiUrl + "/api/Desktop/vinculo/device/code",
                new
                {
                    dispositivo = Environment.MachineName,
                    instalacaoPerfilId,
                    so = DescreverSistema(),
                    appVersao = NorsaRo.Licensing.BuildStamp.Version,
                    machineSeed = NorsaRo.Licensing.MachineSeed.Compute(),
                    escopos
                });

            if (!resposta.IsSuccessStatusCode)
            {
                return Ok(new InicioVinculoDTO { Erro = "O MoneyGenie na nuvem não respondeu agora. Tente de novo." });
            }

            var dados = await resposta.Content.ReadFromJsonAsync<RespostaCodigo>();
            if (dados == null || string.IsNullOrWhiteSpace(dados.UserCode) || string.IsNullOrWhiteSpace(dados.DeviceCode))
            {
                return Ok(new InicioVinculoDTO { Erro = "Resposta inesperada do MoneyGenie na nuvem." });
            }

            // Stored as "deviceCode|installationId" under the user code, and the poll endpoint
            // splits it at the first '|'. A repeated user code overwrites the earlier entry.
            // Entries leave the map only after an approved poll.
            _pendentes[dados.UserCode] = $"{dados.DeviceCode}|{instalacaoPerfilId}";

            // Só confia na verificationUri se ela ficar no host da nuvem configurada.
            string verificacao = Uri.TryCreate(dados.VerificationUri, UriKind.Absolute, out var u)
                                 && string.Equals(u.Host, new Uri(_nuvem.WebUrl).Host, StringComparison.OrdinalIgnoreCase)
                ? dados.VerificationUri!
                : _nuvem.WebUrl + "/Vincular";

            string completa = verificacao + "?code=" + Uri.EscapeDataString(dados.UserCode);
            AbrirNoNavegador(completa);

            // Interval and expiry fall back to the DeviceCodeStore defaults when the cloud sends
            // zero or a negative value.
            return Ok(new InicioVinculoDTO
            {
                CodigoUsuario = dados.UserCode,
                UrlVerificacao = verificacao,
                UrlVerificacaoCompleta = completa,
                IntervaloSegundos = dados.Interval > 0 ? dados.Interval : DeviceCodeStore.IntervaloSegundos,
                ExpiraEmSegundos = dados.ExpiresIn > 0 ? dados.ExpiresIn : DeviceCodeStore.ExpiraSegundos
            });
        }
        catch (Exception erro)
        {
            // Only the innermost exception message is logged; the caller gets a generic text.
            _logger.LogWarning("[VINCULO] falha ao iniciar: {Erro}", erro.GetBaseException().Message);
            return Ok(new InicioVinculoDTO { Erro = "Não consegui falar com o MoneyGenie na nuvem." });
        }
    }

    /// <summary>
    /// Opens the cloud registration page so the person can create an account before linking. The
    /// same URL is returned in case the browser does not open.
    /// </summary>
    [HttpPost("criar-conta")]
    public ActionResult<object> CriarConta()
    {
        if (!_edition.IsLocal) return NotFound();
        if (!_nuvem.Configurado) return Ok(new { erro = "Esta instalação não sabe com quem falar." });

        string url = _nuvem.WebUrl + "/Account/Register?origem=desktop";
        AbrirNoNavegador(url);
        return Ok(new { url });
    }

    /// <summary>
    /// Polled repeatedly by the UI with the user code from the start step. An empty or unknown code
    /// answers "pendente" rather than an error, so the client keeps polling until its own expiry
    /// runs out.
    /// </summary>
    [HttpPost("poll")]
    public async Task<ActionResult<object>> Consultar([FromBody] VincularRequest req)
    {
        if (!_edition.IsLocal) return NotFound();

        var codigo = (req?.Codigo ?? "").Trim();
        if (codigo.Length == 0 || !_pendentes.TryGetValue(codigo, out var estado))
        {
            return Ok(new { status = "pendente" });
        }

        // O código pendente guarda o deviceCode e o perfil feito para receber.
        var partes = estado.Split('|', 2);
        var deviceCode = partes[0];
        // If the stored value has no valid Guid after the '|', a new Guid is used as the
        // installation id.
        var instalacaoPerfilId = partes.Length > 1 && Guid.TryParse(partes[1], out var ipg)
            ? ipg
            : Guid.NewGuid();

        RespostaToken dados;
        try
        {
            var cliente = _http.CreateClient();
            cliente.Timeout = TimeSpan.FromSeconds(20);

            // The device code goes both in the query string and in the JSON body.
            var resposta = await cliente.PostAsJsonAsync(
                _nuvem.ApiUrl + "/api/Desktop/vinculo/device/token?deviceCode=" + Uri.EscapeDataString(deviceCode),
                new { deviceCode });

            // The HTTP status is not checked here; the body decides the outcome. Any status other
            // than "approved", or an empty body, is reported as still pending.
            dados = await resposta.Content.ReadFromJsonAsync<RespostaToken>();

            if (dados == null || !string.Equals(dados.Status, "approved", StringComparison.OrdinalIgnoreCase))
            {
                return Ok(new { status = "pendente" });
            }

            // Approval without a refresh token is a hard error, because the stored link depends on
            // that token for later calls.
            if (string.IsNullOrWhiteSpace(dados.RefreshToken))
            {
                return Ok(new { status = "erro", erro = "A nuvem aprovou mas não devolveu a credencial." });
            }
        }
        catch (Exception erro)
        {
            // Network and parse failures also report "pendente", so the client simply retries on
            // its next tick.
            _logger.LogWarning("[VINCULO] falha ao consultar: {Erro}", erro.GetBaseException().Message);
            return Ok(new { status = "pendente" });
        }

        // Removed only once approval with a refresh token has been confirmed. From here on,
        // polling the same code again answers "pendente", and a failure below means starting over.
        _pendentes.TryRemove(codigo, out _);

        JsonDocument? documentoNuvem = null;
        // Times the download and the import together; the elapsed milliseconds are logged after a
        // successful import.
        var passo = Stopwatch.StartNew();
        try
        {
            // The cloud sends an export token only when data copying was granted. Without one,
            // documentoNuvem stays null and the link is made without importing anything.
            if (!string.IsNullOrWhiteSpace(dados.ExportToken))
            {
                var cliente = _http.CreateClient();
                // A longer timeout than the other calls, because this response carries the whole
                // account.
                cliente.Timeout = TimeSpan.FromMinutes(2);

                var exportRequest = new HttpRequestMessage(HttpMethod.Get, _nuvem.ApiUrl + "/api/Export/conta-completa");
                exportRequest.Headers.Add("X-MG-Export-Token", dados.ExportToken);

                var resp = await cliente.SendAsync(exportRequest);
                if (!resp.IsSuccessStatusCode)
                {
                    // Returned before any local change is made. The pending entry is already gone,
                    // so the user must start a new link.
                    return Ok(new { status = "erro",
                        erro = "A cópia não foi autorizada ou expirou. Tente de novo." });
                }
                var json = await resp.Content.ReadAsStringAsync();
                // The parsed document is disposed in AplicarLocalmenteAsync after the import, or
                // by the catch below if applying throws.
                documentoNuvem = JsonDocument.Parse(json);
            }
        }
        catch (Exception erro)
        {
            _logger.LogWarning("[VINCULO] falha ao baixar: {Erro}", erro.GetBaseException().Message);
            return Ok(new { status = "erro", erro = "A cópia foi interrompida. Nada foi alterado neste computador." });
        }

        // Any exception while applying locally, such as a missing active profile row, ends in the
        // generic error below. Its text tells the user how to clean up a leftover empty profile.
        try { return await AplicarLocalmenteAsync(req, dados, instalacaoPerfilId, documentoNuvem, passo); }
        catch (Exception erro)
        {
            documentoNuvem?.Dispose();
            _logger.LogError(erro, "[VINCULO] falha ao aplicar no computador depois da aprovacao");
            return Ok(new
            {
                status = "erro",
                erro = "A aprovação funcionou, mas não consegui terminar neste computador. "
                       + "Tente de novo. Se repetir, gere o pacote de diagnóstico em "
                       + "Configurações — e se tiver sobrado um perfil vazio, você pode "
                       + "apagá-lo na tela de Perfis."
            });
        }
    }

    /// <summary>
    /// Applies an approved link locally. It either creates a profile or updates the active one,
    /// imports the export when present, then records the account and entitlements and registers the
    /// profile. The account is stored only after a successful import.
    /// </summary>
    private async Task<ActionResult<object>> AplicarLocalmenteAsync(
        VincularRequest? req, RespostaToken dados, Guid instalacaoPerfilId,
        JsonDocument? documentoNuvem, Stopwatch passo)
    {
        // A missing account block gives the name "Eu" and an empty e-mail.
        var identidade = new IdentidadeNuvem(
            dados.Conta?.Nome ?? "Eu",
            dados.Conta?.Sobrenome,
            dados.Conta?.Email ?? "");

        bool criarPerfil = req?.CriarPerfil ?? true;

        Usuario usuario;

        if (criarPerfil)
        {
            // Name precedence: the trimmed request name, then the cloud name, then "Minha conta".
            // Because identidade.Nome defaults to "Eu", the last fallback applies only when the
            // cloud sends a blank name.
            string nome = string.IsNullOrWhiteSpace(req?.Nome)
                ? (string.IsNullOrWhiteSpace(identidade.Nome) ? "Minha conta" : identidade.Nome)
                : req.Nome.Trim();

            // The second argument is true exactly when there is no export document to import.
            usuario = await new LocalProfileFactory(_context).CriarAsync(
                nome,
                documentoNuvem == null,
                identidade);
        }
        else
        {
            // Linking the existing profile needs an active one. A registry id whose row no longer
            // exists in the database throws, and that throw ends in the caller's generic error.
            var ativoRef = _registry.ActiveId;
            if (ativoRef == null) return Ok(new { status = "erro", erro = "Não há perfil ativo para vincular." });
            var ativo = await _context.Usuarios.FindAsync(ativoRef.Value)
                        ?? throw new InvalidOperationException(
                            $"perfil ativo {ativoRef} sumiu do banco");
            usuario = ativo;

            // Name and surname are always overwritten from the cloud, with a null surname becoming
            // an empty string, and this update is saved before any import runs.
            usuario.UsuarioNome = identidade.Nome;
            usuario.UsuarioSobrenome = identidade.Sobrenome ?? "";
            // Só troca o e-mail se a conta mandou um — senão uma resposta sem ele
            // apagaria o único lugar onde o Desktop guarda a identidade.
            if (!string.IsNullOrWhiteSpace(identidade.Email)) usuario.UsuarioEmail = identidade.Email;
            await _context.SaveChangesAsync();
        }

        if (documentoNuvem != null)
        {
            // The document is disposed right after the import, whatever the result.
            var resultado = await _importador.AplicarAsync(documentoNuvem, usuario.UsuarioId);
            documentoNuvem.Dispose();
            if (!resultado.Ok)
            {
                // On a failed import, the local account record and any newly created profile are
                // removed, and the cloud is told to drop the link.
                await DesfazerAsync(usuario, criarPerfil, dados.RefreshToken);
                return Ok(new { status = "erro", erro = resultado.Erro });
            }

            // The link is recorded only after the data has been applied.
            GravarVinculo(usuario.UsuarioId, dados, instalacaoPerfilId);

            _registry.Register(usuario.UsuarioId, usuario.UsuarioNome ?? "Minha conta", instalacaoPerfilId, identidade.Email);
            _logger.LogInformation(
                "[VINCULO] perfil {Id} vinculado e recebeu {Linhas} linhas em {Ms} ms",
                usuario.UsuarioId, resultado.LinhasGravadas, passo.ElapsedMilliseconds);

            return Ok(new
            {
                status = "vinculado",
                usuarioId = usuario.UsuarioId,
                perfilNome = usuario.UsuarioNome,
                conta = identidade.Email,
                apagouDados = true,
                linhasGravadas = resultado.LinhasGravadas,
                porTabela = resultado.PorTabela,
                idsRemapeados = resultado.IdsRemapeados,
                avisos = resultado.Avisos
            });
        }

        // The path without an export: nothing was imported, so apagouDados is false.
        GravarVinculo(usuario.UsuarioId, dados, instalacaoPerfilId);

        _registry.Register(usuario.UsuarioId, usuario.UsuarioNome ?? "Minha conta", instalacaoPerfilId, identidade.Email);
        return Ok(new
        {
            status = "vinculado",
            usuarioId = usuario.UsuarioId,
            perfilNome = usuario.UsuarioNome,
            conta = identidade.Email,
            apagouDados = false
        });
    }

    /// <summary>
    /// Unlinks the active profile. The account is read before it is deleted so its refresh token
    /// can still be sent to the cloud. The answer is ok whether or not the cloud could be reached,
    /// and it is also ok when no profile is active.
    /// </summary>
    [HttpPost("desvincular")]
    public async Task<ActionResult<object>> Desvincular()
    {
        if (!_edition.IsLocal) return NotFound();
        var ativo = _registry.ActiveId;
        if (ativo == null)
        {
            return Ok(new { ok = true });
        }

        var conta = _contas.Ler(ativo.Value);
        _contas.Apagar(ativo.Value);

        if (conta != null && !string.IsNullOrWhiteSpace(conta.RefreshToken))
        {
            await AvisarNuvemAsync(conta.RefreshToken);
        }

        return Ok(new { ok = true });
    }

    /// <summary>
    /// Saves the cloud account for a local user. A missing cloud user id is stored as 0, and the
    /// access token's expiry is set to one hour from now only when a token was sent.
    /// </summary>
    private void GravarVinculo(short usuarioIdLocal, RespostaToken dados, Guid instalacaoPerfilId)
    {
        var contaLocal = new ContaNuvem
        {
            ContaUsuarioId = dados.Conta?.UsuarioId ?? 0,
            Email = dados.Conta?.Email ?? "",
            Nome = dados.Conta?.Nome ?? "",
            Sobrenome = dados.Conta?.Sobrenome ?? "",
            InstalacaoPerfilId = instalacaoPerfilId,
            OrigemNuvem = _nuvem.ApiUrl,
            VinculadoEm = DateTime.UtcNow,
            RefreshToken = dados.RefreshToken,
            TokenAtualizadoEm = DateTime.UtcNow,
            AccessToken = dados.AccessToken,
            AccessTokenAte = !string.IsNullOrWhiteSpace(dados.AccessToken) ? DateTime.UtcNow.AddHours(1) : (DateTime?)null
        };
        _contas.Gravar(usuarioIdLocal, contaLocal);

        // A "direitos" field that is absent leaves the element with kind Undefined, so
        // entitlements are written only when the cloud sent a JSON object.
        if (dados.Direitos.ValueKind == JsonValueKind.Object)
        {
            _direitos.Gravar(
                usuarioIdLocal,
                dados.Direitos.GetRawText(),
                _nuvem.ApiUrl,
                dados.Conta?.UsuarioId ?? 0);
        }
    }

    /// <summary>
    /// Rolls back after a failed import. An existing profile is kept; a profile created for this
    /// link is deleted, and a failure there is only logged so that the cloud is still notified.
    /// </summary>
    private async Task DesfazerAsync(Usuario usuario, bool criouPerfil, string? refreshToken)
    {
        _contas.Apagar(usuario.UsuarioId);
        if (criouPerfil)
        {
            try
            {
                _context.Usuarios.Remove(usuario);
                await _context.SaveChangesAsync();
            }
            catch (Exception erro)
            {
                _logger.LogWarning("[VINCULO] nao consegui desfazer o perfil {Id}: {Erro}",
                    usuario.UsuarioId, erro.GetBaseException().Message);
            }
        }
        if (!string.IsNullOrWhiteSpace(refreshToken))
        {
            await AvisarNuvemAsync(refreshToken);
        }
    }

    /// <summary>
    /// Best-effort notice to the cloud. The response is ignored and failures are logged at
    /// information level, so callers never see an exception from here.
    /// </summary>
    private async Task AvisarNuvemAsync(string refreshToken)
    {
        try
        {
            var cliente = _http.CreateClient();
            cliente.Timeout = TimeSpan.FromSeconds(15);

            await cliente.PostAsJsonAsync(
                _nuvem.ApiUrl + "/api/Desktop/vinculo/desvincular",
                new { refreshToken });
        }
        catch (Exception erro)
        {
            _logger.LogInformation("[VINCULO] nao consegui avisar a nuvem do desvinculo: {Erro}",
                erro.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Reusing the active profile's installation id lets the cloud recognise the same profile. A
    /// new Guid is used when a profile is being created, when none is active, or when the registry
    /// has no entry for it.
    /// </summary>
    private Guid ResolverPerfilId(bool criarPerfil)
    {
        if (criarPerfil) return Guid.NewGuid();

        var ativo = _registry.ActiveId;
        if (ativo == null) return Guid.NewGuid();

        var entrada = _registry.List().FirstOrDefault(p => p.UsuarioId == ativo.Value);
        return entrada?.InstalacaoPerfilId ?? Guid.NewGuid();
    }

    /// <summary>
    /// Produces the OS name plus its major version, for example "Linux 6" or "Windows 10".
    /// </summary>
    private static string DescreverSistema()
    {
        string so = OperatingSystem.IsWindows() ? "Windows"
            : OperatingSystem.IsMacOS() ? "macOS"
            : OperatingSystem.IsLinux() ? "Linux" : "outro";
        return $"{so} {Environment.OSVersion.Version.Major}";
    }

    // Abre a tela de aprovação para a pessoa logar e confirmar. Só abre se o
    // endereço for o da nuvem configurada — este endpoint não recebe URL do
    // cliente, então jamais vira um abridor de links arbitrários.
    private void AbrirNoNavegador(string url)
    {
        // The setting defaults to true. When it is false, no browser is launched, but the callers
        // still return the URL to the UI.
        if (!ConfigurationBinder.GetValue<bool>(_config, "Importacao:AbrirNavegador", true))
            return;

        try
        {
            // An unparsable target or cloud URL silently skips opening the browser.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var alvo)) return;
            if (!Uri.TryCreate(_nuvem.WebUrl, UriKind.Absolute, out var nuvem)) return;

            if (!string.Equals(alvo.Host, nuvem.Host, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("[VINCULO] recusei abrir host nao previsto: {Host}", alvo.Host);
                return;
            }

            // UseShellExecute lets the operating system open the URL with its default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception erro)
        {
            _logger.LogWarning("[VINCULO] nao consegui abrir o navegador: {Erro}", erro.Message);
        }
    }

    /// <summary>
    /// Body of the cloud's device-code response. Missing numbers default to 0, which triggers the
    /// fallbacks in Iniciar.
    /// </summary>
    private sealed class RespostaCodigo
    {
        [JsonPropertyName("deviceCode")] public string? DeviceCode { get; set; }
        [JsonPropertyName("userCode")] public string? UserCode { get; set; }
        [JsonPropertyName("verificationUri")] public string? VerificationUri { get; set; }
        [JsonPropertyName("interval")] public int Interval { get; set; }
        [JsonPropertyName("expiresIn")] public int ExpiresIn { get; set; }
    }

    /// <summary>
    /// Body of the cloud's token response. The JSON field "token" maps to AccessToken, and
    /// "direitos" is kept as a raw element so it can be stored verbatim.
    /// </summary>
    private sealed class RespostaToken
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("refreshToken")] public string? RefreshToken { get; set; }
        [JsonPropertyName("token")] public string? AccessToken { get; set; }
        [JsonPropertyName("exportToken")] public string? ExportToken { get; set; }
        [JsonPropertyName("usuario")] public ContaDTO? Conta { get; set; }
        [JsonPropertyName("direitos")] public JsonElement Direitos { get; set; }
    }

    /// <summary>
    /// The cloud account block. UsuarioId is a short and reads as 0 when absent.
    /// </summary>
    private sealed class ContaDTO
    {
        [JsonPropertyName("usuarioId")] public short UsuarioId { get; set; }
        [JsonPropertyName("nome")] public string? Nome { get; set; }
        [JsonPropertyName("sobrenome")] public string? Sobrenome { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
    }
}
