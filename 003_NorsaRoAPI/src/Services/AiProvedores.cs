using NorsaRo.API.Services.Desktop;

namespace NorsaRo.API.Services;

/// <summary>
/// Qual IAIService atende um pedido de IA. O modo de IA da edição manda: LocalModel vai ao
/// servidor local com o modelo escolhido no Desktop, OwnKey ao provedor da chave do usuário. No
/// modo Hosted (Nuvem) manda a preferência de modelo (GEMINI_*, OPENAI_* ou gpt-*, LOCAL*); sem
/// preferência, Gemini.
/// </summary>
public static class AiProvedores
{
    public static (IAIService Servico, string? Modelo) Escolher(IServiceProvider sp, string? preferencia)
    {
        var modo = sp.GetRequiredService<IEditionService>().AiMode;
        var ai = sp.GetRequiredService<IAiModeStore>().Get();
        if (modo == AiMode.LocalModel) return (sp.GetRequiredService<LocalLlmService>(), ai.LocalModel);

        var nome = modo == AiMode.OwnKey ? ai.Provider.ToString() : preferencia ?? "";
        IAIService servico = nome.StartsWith("LOCAL", StringComparison.OrdinalIgnoreCase) ? sp.GetRequiredService<LocalLlmService>()
            : nome.StartsWith("OPENAI", StringComparison.OrdinalIgnoreCase) || nome.StartsWith("gpt", StringComparison.OrdinalIgnoreCase)
                ? sp.GetRequiredService<OpenAIService>()
                : sp.GetRequiredService<GeminiService>();
        return (servico, preferencia);
    }
}
