using Microsoft.Extensions.Configuration;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Injeta as chaves de IA do usuário (Gemini/OpenAI) na configuração da aplicação.
///
/// Os providers de IA lêem sempre <c>Gemini:ApiKey</c>/<c>OpenAI:ApiKey</c> da
/// configuração. O modo <c>OwnKey</c> só traduz o arquivo de IA do Desktop para essas
/// chaves. Os demais modos deixam as chaves vazias; <c>LocalModel</c> aponta
/// <c>LocalLlm:BaseUrl</c> para o endereço do runtime escolhido.
/// </summary>
public static class AiKeyBridge
{
    public static void Apply(IConfiguration configuration, AiSettings settings)
    {
        // Limpa sempre, depois aplica conforme o modo.
        configuration["Gemini:ApiKey"] = "";
        configuration["OpenAI:ApiKey"] = "";
        if (settings.Mode == AiMode.LocalModel && !string.IsNullOrWhiteSpace(settings.LocalEndpoint))
            configuration["LocalLlm:BaseUrl"] = settings.LocalEndpoint;

        // OwnKey with a blank key leaves both keys empty, the same as the other modes.
        if (settings.Mode != AiMode.OwnKey || string.IsNullOrWhiteSpace(settings.ApiKey))
            return;

        // Any provider other than OpenAI, including future enum values, goes to Gemini.
        var section = settings.Provider == AiKeyProvider.OpenAI ? "OpenAI:ApiKey" : "Gemini:ApiKey";
        configuration[section] = settings.ApiKey;
    }
}
