namespace NorsaRo.API.Services.Llm;

/// <summary>Registra o uso de cada chamada de LLM (tokens e custo) para o painel.</summary>
public interface ILlmUsageRecorder
{
    Task RegistrarAsync(short usuarioId, string provider, string? model, int inputTokens, int outputTokens,
        string context, CancellationToken ct = default);
}
