using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Services.Desktop;

/// <summary>Modo de operação da IA na edição Local.</summary>
public enum AiMode { Disabled = 0, Hosted = 1, OwnKey = 2, LocalModel = 3 }

public enum AiKeyProvider { Gemini = 0, OpenAI = 1 }

/// <summary>
/// Configuração de IA do app Local. Fica num arquivo próprio do Desktop (DPAPI),
/// separado do appsettings — as chaves digitadas pelo usuário nunca vão para o
/// arquivo de configuração do servidor.
/// </summary>
public sealed class AiSettings
{
    /// <summary>
    /// A file without this field deserializes to Disabled, the zero value.
    /// </summary>
    public AiMode Mode { get; set; }
    public AiKeyProvider Provider { get; set; }

    /// <summary>
    /// Only this property has a fixed JSON name; the others serialize under their C# names, so
    /// renaming them breaks reading existing files.
    /// </summary>
    [JsonPropertyName("apiKey")]
    public string? ApiKey { get; set; }

    public string? LocalEndpoint { get; set; }
    public string? LocalModel { get; set; }
}
