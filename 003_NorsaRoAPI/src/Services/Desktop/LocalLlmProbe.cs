/*
 * Probes two fixed loopback endpoints in turn, one GET each, and always returns one
 * LocalLlmRuntime per endpoint whatever the outcome. A success status has its body parsed into
 * model names; a non-success status, a connection failure, a timeout or any other exception yields
 * an unavailable entry whose Detail explains why, and only the last kind is logged.
 * LocalLlmRuntime is the plain result record the probe fills for the caller.
 */
using System.Net.Http;
using System.Text.Json;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Detecta se há um runtime de LLM local rodando (Ollama, Foundry Local) e
/// lista os modelos disponíveis, lidos dos envelopes de resposta
/// (<c>models</c>/<c>data</c>).
/// </summary>
public sealed class LocalLlmRuntime
{
    public string Name { get; init; } = "";
    public string Endpoint { get; init; } = "";
    public bool Available { get; init; }
    public string? Detail { get; init; }
    public List<string> Models { get; init; } = [];
}

public sealed class LocalLlmProbe : ILocalLlmProbe
{
    /// <summary>
    /// Endpoint and Path are joined by plain concatenation, so Path must start with a slash; the
    /// first lists models under /api/tags, the second under an OpenAI-style /v1/models.
    /// </summary>
    private static readonly (string Name, string Endpoint, string Path)[] Known =
    [
        ("Ollama", "http://127.0.0.1:11434", "/api/tags"),
        ("Foundry Local", "http://127.0.0.1:5273", "/v1/models"),
    ];

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<LocalLlmProbe> _logger;

    public LocalLlmProbe(IHttpClientFactory httpClientFactory, ILogger<LocalLlmProbe> logger)
    {
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<List<LocalLlmRuntime>> DetectAsync(CancellationToken ct = default)
    {
        var results = new List<LocalLlmRuntime>();
        foreach (var (name, endpoint, path) in Known)
        {
            try
            {
                // A fresh client per runtime lets the two-second timeout set below apply to this
                // probe alone.
                using var http = _httpClientFactory.CreateClient();
                // Detecção é por probagem breve: runtime fechado tem que falhar rápido.
                http.Timeout = TimeSpan.FromSeconds(2);
                using var response = await http.GetAsync($"{endpoint}{path}", ct);
                if (!response.IsSuccessStatusCode)
                {
                    results.Add(new LocalLlmRuntime
                    {
                        Name = name,
                        Endpoint = endpoint,
                        Available = false,
                        Detail = $"Respondeu HTTP {(int)response.StatusCode}.",
                    });
                    continue;
                }

                var json = await response.Content.ReadAsStringAsync(ct);
                var models = ParseModels(name, json);
                results.Add(new LocalLlmRuntime
                {
                    Name = name,
                    Endpoint = endpoint,
                    Available = true,
                    Models = models,
                });
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // HttpClient reports both its own timeout and cancellation through ct as
                // TaskCanceledException, so a cancelled probe is also reported as not found rather
                // than rethrown.
                results.Add(new LocalLlmRuntime
                {
                    Name = name,
                    Endpoint = endpoint,
                    Available = false,
                    Detail = "Não encontrado nesta máquina.",
                });
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged here, and the entry shows only the exception type
                // name.
                _logger.LogWarning(ex, "[DESKTOP] falha ao detectar {Runtime}", name);
                results.Add(new LocalLlmRuntime
                {
                    Name = name,
                    Endpoint = endpoint,
                    Available = false,
                    Detail = "Erro ao consultar: " + ex.GetType().Name,
                });
            }
        }

        return results;
    }

    private static List<string> ParseModels(string runtime, string json)
    {
        var names = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Ollama's body is read as models[].name; any other runtime, or an Ollama body without
            // "models", is read as data[].id, e.g. {"data":[{"id":"phi"}]} gives ["phi"].
            if (runtime == "Ollama" && doc.RootElement.TryGetProperty("models", out var models))
            {
                foreach (var m in models.EnumerateArray())
                    if (m.TryGetProperty("name", out var n)) names.Add(n.GetString() ?? "");
            }
            else if (doc.RootElement.TryGetProperty("data", out var data))
            {
                foreach (var m in data.EnumerateArray())
                    if (m.TryGetProperty("id", out var n)) names.Add(n.GetString() ?? "");
            }
        }
        catch
        {
            // Resposta atípica: o runtime está de pé, mas não conseguimos os modelos.
            // Deixa a lista vazia em vez de jogar fora um runtime que funciona.
        }

        // Names that were null and added as "" are dropped here, so Models never contains blank
        // entries.
        return names.Where(m => !string.IsNullOrWhiteSpace(m)).ToList();
    }
}
