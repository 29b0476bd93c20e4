namespace NorsaRo.API.Services.Desktop;

/// <summary>Detecta runtimes de LLM local nesta máquina.</summary>
public interface ILocalLlmProbe
{
    Task<List<LocalLlmRuntime>> DetectAsync(CancellationToken ct = default);
}
