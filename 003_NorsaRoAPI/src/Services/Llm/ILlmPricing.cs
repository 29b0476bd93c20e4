namespace NorsaRo.API.Services.Llm;

/// <summary>Preço vigente por modelo e custo de uma chamada.</summary>
public interface ILlmPricing
{
    decimal UsdBrl { get; }
    decimal Calcular(string? model, int inputTokens, int outputTokens);
    IReadOnlyList<LlmPrecoVigente> Vigentes();
}
