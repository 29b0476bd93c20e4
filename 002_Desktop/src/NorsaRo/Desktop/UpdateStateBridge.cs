using System.Text;
using System.Text.Json;

namespace NorsaRo.Desktop;

/// <summary>
/// Publica o estado real do atualizador na API local a cada um segundo, com timeout curto.
/// </summary>
internal sealed class UpdateStateBridge : IDisposable
{
    private readonly HttpClient _http;
    private readonly UpdateService _servico;
    private readonly CancellationTokenSource _cts = new();

    public UpdateStateBridge(string apiUrl, string localToken, UpdateService servico)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(apiUrl),
            Timeout = TimeSpan.FromSeconds(8),
        };
        _http.DefaultRequestHeaders.Add("X-MZ-Local", localToken);
        _servico = servico;
    }

    public void Start()
    {
        var thread = new Thread(Laco) { IsBackground = true, Name = "mz-update-bridge" };
        thread.Start();
    }

    private void Laco()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var dto = _servico.Estado();
                string json = JsonSerializer.Serialize(dto);

                using var conteudo = new StringContent(json, Encoding.UTF8, "application/json");
                // The result is not checked. A failed POST is simply overwritten by the next one a
                // second later.
                _http.PostAsync("api/Desktop/update/estado", conteudo, _cts.Token)
                    .GetAwaiter().GetResult();
            }
            catch
            {
                // Tenta de novo no próximo pulso, não aborta o laço.
            }

            try
            {
                // A cancellable delay, so Dispose stops the loop at once instead of after a sleep.
                Task.Delay(1000, _cts.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    public void Dispose()
    {
        try
        {
            _cts.Cancel();
        }
        catch
        {
            // Cancelar é melhor esforço; o HttpClient logo abaixo é o que libera o recurso de fato.
        }
        _http.Dispose();
        _cts.Dispose();
    }
}
