using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Resposta do GET — informa o modo atual + provider, MAS NUNCA devolve a chave de IA bruta
/// (segurança: o cliente não pode extrair a chave do servidor).
/// </summary>
public sealed class AiConfigResponse
{
    /// <summary>
    /// Defaults describe an empty configuration.
    /// </summary>
    public string Mode { get; set; } = "Disabled";
    public string Provider { get; set; } = "Gemini";

    /// <summary>True se já há chave salva.
    /// O cliente usa pra decidir se mostra "configurado" ou "pendente".</summary>
    public bool ApiKeyPresent { get; set; }
    public string? LocalEndpoint { get; set; }
    public string? LocalModel { get; set; }

    /// <summary>Probes dos runtimes conhecidos, pra UI mostrar o que está disponível.</summary>
    public List<LocalLlmRuntime> LocalRuntimes { get; set; } = new();
}

/// <summary>Payload do PUT. Cliente manda o modo desejado e o payload correspondente.</summary>
public sealed class AiConfigRequest
{
    /// <summary>"ownKey" | "localModel" | "disabled" (string case-insensitive, mais limpo que enum).</summary>
    public string Mode { get; set; } = "Disabled";

    /// <summary>Provider de API key: "Gemini" | "Claude" | "OpenAI". Ignorado em modos local/disabled.</summary>
    public string? Provider { get; set; }

    /// <summary>Chave de IA. Null mantém a chave atual; string vazia apaga a chave.</summary>
    public string? ApiKey { get; set; }

    /// <summary>Endpoint do runtime local. Exemplo: "http://localhost:11434/v1".</summary>
    public string? LocalEndpoint { get; set; }

    /// <summary>Modelo dentro do runtime local. Exemplo: "llama3.2".</summary>
    public string? LocalModel { get; set; }
}

/// <summary>
/// Configuração de modo de IA da edição Local — leitura/escrita da preferência escolhida pelo
/// cliente. Só responde na edição Local (404 fora dela).
///
/// <para>Acompanha <see cref="IAiModeStore"/> + <see cref="ILocalLlmProbe"/>.</para>
/// </summary>
[ApiController]
[Route("api/Desktop/ai-config")]
[Authorize]
public class DesktopAiConfigController : ControllerBase
{
    private readonly IEditionService _edition;
    private readonly IAiModeStore _store;
    /// <summary>
    /// The probe is optional; without it the response lists no local runtimes.
    /// </summary>
    private readonly ILocalLlmProbe? _probe;
    private readonly ILogger<DesktopAiConfigController> _logger;
    private readonly IConfiguration _configuration;

    public DesktopAiConfigController(
        IEditionService edition,
        IAiModeStore store,
        ILogger<DesktopAiConfigController> logger,
        IConfiguration configuration,
        ILocalLlmProbe? probe = null)
    {
        _configuration = configuration;
        _edition = edition;
        _store = store;
        _logger = logger;
        _probe = probe;
    }

    /// <summary>
    /// GET — retorna o modo atual + status probe dos runtimes. NUNCA expõe a chave bruta.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<AiConfigResponse>> Get(CancellationToken ct)
    {
        if (!_edition.IsLocal) return NotFound();

        var settings = _store.Get();
        var response = new AiConfigResponse
        {
            Mode = settings.Mode.ToString(),
            Provider = settings.Provider.ToString(),
            ApiKeyPresent = !string.IsNullOrWhiteSpace(settings.ApiKey),
            LocalEndpoint = settings.LocalEndpoint,
            LocalModel = settings.LocalModel,
        };

        if (_probe is not null)
        {
            response.LocalRuntimes = await _probe.DetectAsync(ct);
        }

        return Ok(response);
    }

    /// <summary>
    /// PUT — atualiza o modo + chave + endpoint + modelo. Valida, persiste e aplica na configuração.
    /// </summary>
    [HttpPut]
    public ActionResult<AiConfigResponse> Put([FromBody] AiConfigRequest? request)
    {
        if (!_edition.IsLocal) return NotFound();

        if (request is null)
            return BadRequest(new { message = "Corpo obrigatório." });

        // Parsing is case-insensitive against AiMode, so "ownKey" and "OwnKey" both match.
        if (!Enum.TryParse<AiMode>(request.Mode, ignoreCase: true, out var mode))
            return BadRequest(new { message = $"Modo inválido: '{request.Mode}'." });

        // Hosted parses as a valid enum value but is refused in this edition.
        if (mode == AiMode.Hosted)
            return BadRequest(new { message = "O modo 'Hosted' não existe na edição Local." });

        var current = _store.Get();
        var settings = new AiSettings
        {
            Mode = mode,
            Provider = Enum.TryParse<AiKeyProvider>(request.Provider, ignoreCase: true, out var provider)
                ? provider
                : current.Provider,
            // Mantém chave atual se request não trouxer uma; string vazia apaga.
            ApiKey = request.ApiKey is null
                ? current.ApiKey
                : (string.IsNullOrWhiteSpace(request.ApiKey) ? null : request.ApiKey.Trim()),
            LocalEndpoint = request.LocalEndpoint ?? current.LocalEndpoint,
            LocalModel = request.LocalModel ?? current.LocalModel,
        };

        // Validação mínima por modo.
        if (settings.Mode == AiMode.OwnKey && string.IsNullOrWhiteSpace(settings.ApiKey))
            return BadRequest(new { message = "Para usar sua própria chave, informe a chave." });

        // Validation runs on the merged settings, so a previously saved key or endpoint satisfies
        // it.
        if (settings.Mode == AiMode.LocalModel && string.IsNullOrWhiteSpace(settings.LocalEndpoint))
            return BadRequest(new { message = "Para usar um modelo local, informe o endereço do runtime." });

        // Saving comes before applying, so the running configuration never holds settings that
        // were not persisted.
        _store.Save(settings);
        AiKeyBridge.Apply(_configuration, settings);
        _logger.LogInformation("[DESKTOP] modo de IA agora é {Mode}", settings.Mode);

        // The reply only reports whether a key exists, never the key itself.
        return Ok(new AiConfigResponse
        {
            Mode = settings.Mode.ToString(),
            Provider = settings.Provider.ToString(),
            ApiKeyPresent = !string.IsNullOrWhiteSpace(settings.ApiKey),
            LocalEndpoint = settings.LocalEndpoint,
            LocalModel = settings.LocalModel,
        });
    }
}
