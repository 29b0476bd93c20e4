using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services.Desktop;
using NorsaRo.Licensing;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Ativação offline no app desktop, sem IIS, CLI nem terminal.
///
/// O caminho normal é pelo navegador: o app pede um código ao servidor de licenças
/// (<see cref="Iniciar"/>), abre a página de ativação com o código já preenchido e
/// consulta de tempos em tempos até o atendente aprovar (<see cref="Consultar"/>). Assim
/// nem o cliente, nem o atendente, precisam digitar nada grande.
///
/// Existe também a colagem manual (<see cref="Colar"/>) para quem recebeu o arquivo inteiro.
/// Nas duas vias o servidor de licenças é que assina; o público fica no disco e o app confere
/// a assinatura.
///
/// O código do usuário cabe em uma URL e vai para o navegador; o código do dispositivo é o segredo
/// e fica do lado da API, em memória, sem anotação nenhuma no disco.
/// </summary>
[ApiController]
[Route("api/Desktop/license")]
[AllowAnonymous]
public class DesktopActivationController : ControllerBase
{
    // Guarda os códigos do dispositivo, indexados pelo código do usuário, até a ativação terminar.
    private static readonly ConcurrentDictionary<string, string> _pendentes = new();

    private readonly IConfiguration _config;
    private readonly IEditionService _edition;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<DesktopActivationController> _logger;

    public DesktopActivationController(
        IConfiguration config,
        IEditionService edition,
        IHttpClientFactory http,
        ILogger<DesktopActivationController> logger)
    {
        _config = config;
        _edition = edition;
        _http = http;
        _logger = logger;
    }

    private string DataDir => DesktopEnvironment.DataDirectory;
    private string CaminhoLicenca => Path.Combine(DataDir, "license.dat");
    private static DateTime BuildDate => BuildStamp.Utc.Date;

    /// <summary>
    /// A missing key yields null, which turns off purchase availability and browser activation.
    /// </summary>
    private string EmissorBaseUrl => _config["Licenciamento:BaseUrl"]?.TrimEnd('/');

    [HttpGet("estado")]
    public ActionResult<EstadoLicencaDTO> Estado()
    {
        if (!_edition.IsLocal) return NotFound();

        // The validator is rebuilt per request, so a public key or build stamp swapped on disk
        // takes effect without a restart.
        var validator = new DesktopLicenseValidator(DesktopLicenseKeys.PublicKey(DataDir), BuildDate);
        var caminho = CaminhoLicenca;
        var texto = System.IO.File.Exists(caminho) ? System.IO.File.ReadAllText(caminho).Trim() : null;

        // An absent or blank license file falls back to the trial marker for this machine; a
        // present but unreadable license is judged by the validator, not by the trial.
        var status = string.IsNullOrWhiteSpace(texto)
            ? new TrialMarker(DataDir, MachineSeed.Compute()).Status()
            : validator.Validate(texto);

        var dto = new EstadoLicencaDTO
        {
            PodeUsar = status.CanRun,
            DiasDeTrialRestantes = status.TrialDaysLeft,
            ParDeTeste = DesktopLicenseKeys.UsandoParDeTeste(DataDir),
            Oferta = MontarOferta(),
        };

        switch (status.Verdict) {
            case LicenseVerdict.Ok:
                dto.Situacao = "licenciado";
                dto.Titulo = "Licença ativa";
                dto.Explicacao = "Este computador está licenciado. O aplicativo é seu para sempre — a data abaixo é até quando as atualizações estão incluídas, não uma validade de uso.";
                // Only masked key and sanitized owner reach the page; the full license text never
                // leaves the disk through this endpoint.
                dto.Chave = Mascarar(status.License?.Key);
                dto.Titular = Titular(status.License?.Owner);
                dto.AtualizacoesAte = status.License?.UpdatesUntil;
                dto.MaxDispositivos = status.License?.MaxDevices;
                break;
            case LicenseVerdict.TrialActive:
                dto.Situacao = "trial";
                // Exactly one day left gets its own wording; zero or more than one uses the count.
                dto.Titulo = status.TrialDaysLeft == 1
                    ? "Último dia de avaliação"
                    : $"Avaliação: {status.TrialDaysLeft} dias restantes";
                dto.Explicacao = "Você está usando a avaliação gratuita, com todos os recursos liberados. Nada é cobrado automaticamente e não há cartão cadastrado.";
                break;
            case LicenseVerdict.TrialExpired:
                dto.Situacao = "expirado";
                dto.Titulo = "A avaliação terminou";
                dto.Explicacao = "Seus dados continuam aqui, intactos. Para voltar a usar, ative uma licença.";
                break;
            case LicenseVerdict.BuildNewerThanEntitlement:
                dto.Situacao = "build_nova";
                dto.Titulo = "Esta versão é mais nova que a sua janela de atualizações";
                dto.Explicacao = "Sua licença continua válida: instale a última versão elegível, ou renove as atualizações para usar esta.";
                dto.Chave = Mascarar(status.License?.Key);
                dto.Titular = Titular(status.License?.Owner);
                dto.AtualizacoesAte = status.License?.UpdatesUntil;
                break;
            // Any other verdict is shown as expired; the validator's detail is preferred so the
            // user sees why.
            default:
                dto.Situacao = "expirado";
                dto.Titulo = "Não consegui validar a licença";
                dto.Explicacao = status.Detail ?? "Verifique a chave ou ative novamente.";
                break;
        }

        return Ok(dto);
    }

    /// <summary>
    /// O que a página mostra como oferta pública. Sai da configuração, não do código: mudar preço
    /// ou moeda é mudar o appsettings. Se nenhum produto estiver cadastrado, a oferta vai sem produto.
    /// </summary>
    private OfertaDTO MontarOferta()
    {
        // Currency defaults to BRL when absent; the same currency is stamped on the product and on
        // every add-on.
        var oferta = new OfertaDTO
        {
            Moeda = _config["Comercial:Moeda"] ?? "BRL",
            UrlCompra = _config["Licenciamento:UrlCompra"],
            CompraDisponivel = !string.IsNullOrWhiteSpace(EmissorBaseUrl),
        };

        var produto = _config.GetSection("Comercial:Produto");
        if (produto.Exists()) {
            oferta.Produto = LerItem(produto, oferta.Moeda);
        }

        foreach (var item in _config.GetSection("Comercial:AddOns").GetChildren()) {
            oferta.AddOns.Add(LerItem(item, oferta.Moeda));
        }

        return oferta;
    }

    private static ItemComercialDTO LerItem(IConfigurationSection s, string moeda)
    {
        var item = new ItemComercialDTO
        {
            Codigo = s["Codigo"] ?? "",
            Nome = s["Nome"] ?? "",
            Descricao = s["Descricao"] ?? "",
            Preco = decimal.TryParse(s["Preco"], System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0m,
            Moeda = moeda,
            Recorrencia = s["Recorrencia"] ?? "unica",
            PorUnidade = bool.TryParse(s["PorUnidade"], out var pu) && pu,
            UnidadeNome = s["UnidadeNome"],
            ParcelasMax = int.TryParse(s["ParcelasMax"], out var pm) ? pm : 0,
        };

        // O número cobrado mora em configuração; o texto que o consumidor lê é formatado aqui,
        // sempre em pt-BR.
        var br = new System.Globalization.CultureInfo("pt-BR");
        // Example: 199.9 in pt-BR "C2" reads "R$ 199,90".
        var preco = item.Preco.ToString("C2", br);

        // Only the exact lowercase "mensal" is monthly; any other recurrence, including the
        // "unica" default, is priced as a single payment.
        if (item.Recorrencia == "mensal") {
            item.PrecoFormatado = item.PorUnidade
                ? $"{preco}/mês por {(item.UnidadeNome ?? "unidade")}"
                : $"{preco}/mês";
        }
        else {
            item.PrecoFormatado = $"{preco} à vista";
            // Example: 600 with ParcelasMax 12 gives "ou até 12× de R$ 50,00"; a value of 0 or 1
            // shows no instalment line.
            if (item.ParcelasMax > 1) {
                item.PrecoDetalhe = $"ou até {item.ParcelasMax}× de " +
                                    (item.Preco / item.ParcelasMax).ToString("C2", br);
            }
        }

        return item;
    }

    // O titular vai para a tela sem caracteres de controle e com no máximo 80 caracteres.
    private static string? Titular(string? nome)
    {
        if (string.IsNullOrWhiteSpace(nome)) return null;
        // Trim runs before the control filter and the 80-character cut, so leading spaces do not
        // use up the limit.
        var limpo = new string(nome.Trim().Where(c => !char.IsControl(c)).Take(80).ToArray());
        return limpo.Length == 0 ? null : limpo;
    }

    private static string? Mascarar(string? chave)
    {
        if (string.IsNullOrWhiteSpace(chave)) return null;
        // Keys of 8 characters or fewer are returned as they are, since four at each end would
        // already cover them.
        if (chave.Length <= 8) return chave;
        // Só o começo e o fim aparecem.
        return chave[..4] + new string('•', Math.Max(4, chave.Length - 8)) + chave[^4..];
    }

    // ---------------- Ativação pelo navegador ----------------

    /// <summary>
    /// Abre uma ativação do ponto de vista do app: pede o código ao servidor de licenças, guarda o
    /// código do dispositivo em memória e manda o navegador para a página de ativação, com o código
    /// do usuário já escrito.
    /// </summary>
    [HttpPost("device/start")]
    public async Task<ActionResult<InicioAtivacaoDTO>> Iniciar()
    {
        if (!_edition.IsLocal) return NotFound();

        if (string.IsNullOrWhiteSpace(EmissorBaseUrl)) {
            return Ok(new InicioAtivacaoDTO {
                Erro = "Nenhum servidor de licenças configurado nesta instalação.",
            });
        }

        try {
            var http = _http.CreateClient();
            // Fifteen seconds bounds the wait; a timeout lands in the catch and becomes an error
            // message, not an exception to the app.
            http.Timeout = TimeSpan.FromSeconds(15);

            var resposta = await http.PostAsJsonAsync(EmissorBaseUrl + "/device/code",
                new { machineSeed = MachineSeed.Compute(), buildDate = BuildDate });

            if (!resposta.IsSuccessStatusCode) {
                return Ok(new InicioAtivacaoDTO {
                    Erro = "O servidor de licenças não respondeu agora. Tente de novo.",
                });
            }

            var pedido = await resposta.Content.ReadFromJsonAsync<RespostaCodigo>();
            // Both codes are required: without the user code there is nothing to index by, without
            // the device code nothing to poll with.
            if (pedido is null || string.IsNullOrWhiteSpace(pedido.UserCode) || string.IsNullOrWhiteSpace(pedido.DeviceCode)) {
                return Ok(new InicioAtivacaoDTO { Erro = "Resposta inesperada do servidor de licenças." });
            }

            // O segredo fica em memória no processo; o que o navegador leva é só o código do usuário.
            _pendentes[pedido.UserCode] = pedido.DeviceCode;

            // Server-supplied URLs win; the fallbacks build "/ativar?code=" with the user code
            // escaped for the query.
            var urlBase = pedido.VerificationUri ?? EmissorBaseUrl + "/ativar";
            var urlCompleta = pedido.VerificationUriComplete
                              ?? urlBase + "?code=" + Uri.EscapeDataString(pedido.UserCode);

            // Opening the browser is best effort; the response still carries both URLs so the page
            // can show them.
            AbrirNoNavegador(urlCompleta);

            return Ok(new InicioAtivacaoDTO {
                CodigoUsuario = pedido.UserCode,
                UrlVerificacao = urlBase,
                UrlVerificacaoCompleta = urlCompleta,
                IntervaloSegundos = pedido.Interval > 0 ? pedido.Interval : 5,
                ExpiraEmSegundos = pedido.ExpiresIn > 0 ? pedido.ExpiresIn : 600,
            });
        }
        catch (Exception ex) {
            _logger.LogWarning("[LICENSE] falha ao iniciar ativação: {Erro}", ex.GetBaseException().Message);
            return Ok(new InicioAtivacaoDTO {
                Erro = "Não consegui falar com o servidor de licenças.",
            });
        }
    }

    /// <summary>
    /// Uma consulta do app enquanto a página está aberta. Devolve sempre 200: "pendente" enquanto o
    /// atendente não agiu, "licenciado" quando a licença chega assinada e é gravada, "erro" se ela não
    /// passa na conferência, e "expirado"/"negado" para a página oferecer um novo código em vez de
    /// ficar parada.
    /// </summary>
    [HttpPost("device/poll")]
    public async Task<ActionResult<object>> Consultar([FromQuery] string codigo)
    {
        if (!_edition.IsLocal) return NotFound();

        // An unknown code answers "pendente" rather than an error, so the page just keeps polling.
        if (string.IsNullOrWhiteSpace(codigo) || !_pendentes.TryGetValue(codigo.Trim(), out var segredo)) {
            return Ok(new { status = "pendente" });
        }

        try {
            var http = _http.CreateClient();
            http.Timeout = TimeSpan.FromSeconds(15);

            var resposta = await http.PostAsJsonAsync(EmissorBaseUrl + "/device/token",
                new { deviceCode = segredo });

            // The HTTP status is not checked here; the JSON body's status decides, and an
            // unreadable body falls into the catch as pending.
            var token = await resposta.Content.ReadFromJsonAsync<RespostaToken>();
            if (token is null) return Ok(new { status = "pendente" });

            if (string.Equals(token.Status, "approved", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(token.License)) {
                var ok = SalvarSeValida(token.License, out var detalhe);
                // O código já foi usado: não fica guardado para uma segunda tentativa.
                _pendentes.TryRemove(codigo.Trim(), out _);
                return ok ? Ok(new { status = "licenciado" }) : Ok(new { status = "erro", detalhe });
            }

            // Expired and denied drop the pending entry so a new code must be started.
            if (string.Equals(token.Status, "expired", StringComparison.OrdinalIgnoreCase)) {
                _pendentes.TryRemove(codigo.Trim(), out _);
                return Ok(new { status = "expirado", detalhe = "O código expirou. Gere outro." });
            }

            if (string.Equals(token.Status, "denied", StringComparison.OrdinalIgnoreCase)) {
                _pendentes.TryRemove(codigo.Trim(), out _);
                return Ok(new { status = "negado", detalhe = "A ativação foi recusada." });
            }

            // Any other status, including an approval without license text, keeps the entry and
            // stays pending.
            return Ok(new { status = "pendente" });
        }
        catch (Exception ex) {
            _logger.LogWarning("[LICENSE] falha ao consultar ativação: {Erro}", ex.GetBaseException().Message);
            // Network failures are reported as pending so a brief outage does not end the
            // activation.
            return Ok(new { status = "pendente" });
        }
    }

    /// <summary>
    /// Caminho de contingência: o arquivo inteiro colado à mão. Mesma checagem do caminho do navegador,
    /// o que muda é só quem entregou o texto.
    /// </summary>
    [HttpPost("colar")]
    public ActionResult<object> Colar([FromBody] ColarChaveRequest req)
    {
        if (!_edition.IsLocal) return NotFound();

        // A null body and a blank key get the same message.
        if (string.IsNullOrWhiteSpace(req?.LicenseKey)) {
            return Ok(new { status = "erro", detalhe = "Cole a licença que você recebeu." });
        }

        return SalvarSeValida(req.LicenseKey, out var detalhe)
            ? Ok(new { status = "licenciado" })
            : Ok(new { status = "erro", detalhe });
    }

    // Compartilhado pelos dois caminhos: a licença vem do servidor de licenças ou do usuário, e não
    // entra em disco antes de ser conferida contra a chave pública deste programa.
    private bool SalvarSeValida(string texto, out string detalhe)
    {
        var validator = new DesktopLicenseValidator(DesktopLicenseKeys.PublicKey(DataDir), BuildDate);
        var chave = validator.Validate(texto.Trim());

        // Licença válida e licença cuja janela de atualizações não cobre esta build: ambas
        // assinadas e íntegras, ambas são gravadas como a licença deste computador.
        if (chave.Verdict is LicenseVerdict.Ok or LicenseVerdict.BuildNewerThanEntitlement) {
            // The trimmed text is what gets written, the same text that was validated.
            System.IO.File.WriteAllText(CaminhoLicenca, texto.Trim());
            _logger.LogInformation("[LICENSE] licença gravada ({Verdict})", chave.Verdict);
            detalhe = "";
            return true;
        }

        detalhe = chave.Detail ?? "Licença inválida.";
        _logger.LogWarning("[LICENSE] licença recusada: {Detalhe}", detalhe);
        return false;
    }

    private void AbrirNoNavegador(string url)
    {
        if (!_config.GetValue("Licenciamento:AbrirNavegador", true)) {
            _logger.LogInformation("[LICENSE] abertura de navegador desligada por configuração");
            return;
        }

        try {
            // Only absolute URLs are opened; a relative one is silently skipped.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;

            // Only hosts of the configured license server and purchase URL may be opened, so a
            // server-supplied verification URL on another host is refused.
            var permitidos = new[] { EmissorBaseUrl, _config["Licenciamento:UrlCompra"] }
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .Select(u => { Uri.TryCreate(u, UriKind.Absolute, out var parsed); return parsed?.Host; })
                .Where(h => h is not null)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (!permitidos.Contains(uri.Host)) {
                _logger.LogWarning("[LICENSE] recusei abrir host não previsto: {Host}", uri.Host);
                return;
            }

            // UseShellExecute hands the URL to the system's default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) {
            _logger.LogWarning("[LICENSE] não consegui abrir o navegador: {Erro}", ex.Message);
        }
    }

    private sealed class RespostaCodigo
    {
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
        [JsonPropertyName("signedLicense")] public string License { get; set; }
    }
}
