/*
 * Sends a push notification to every device a user has registered, through the OneSignal REST API.
 * The app id and key come from configuration, and the device tokens come from a database context
 * in its own scope. Any failure is logged and returned as false instead of thrown.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Services;

/// <summary>
/// Serviço para enviar push notifications via OneSignal API v1
/// </summary>
public class OneSignalService : IOneSignalService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<OneSignalService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Default endpoint, used when the OneSignal:ApiUrl setting is absent.
    /// </summary>
    private const string ONESIGNAL_API_URL = "https://onesignal.com/api/v1/notifications";

    public OneSignalService(
        IConfiguration configuration,
        ILogger<OneSignalService> logger,
        IHttpClientFactory httpClientFactory,
        IServiceScopeFactory scopeFactory)
    {
        _configuration = configuration;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _scopeFactory = scopeFactory;
    }

    public async Task<bool> EnviarNotificacaoAsync(
        short usuarioId,
        string titulo,
        string mensagem,
        Dictionary<string, string>? dados = null)
    {
        try
        {
            // If either setting is missing, no request is attempted and the method returns false.
            var appId = _configuration["OneSignal:AppId"];
            var apiKey = _configuration["OneSignal:ApiKey"];

            if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(apiKey))
            {
                _logger.LogWarning("⚠️ OneSignal não configurado (AppId ou ApiKey ausente). Pulando push.");
                return false;
            }

            // A fresh scope gives a database context that is disposed when the method returns,
            // independent of the lifetime this service was registered with.
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<Data.AlvaVanContext>();

            // Only devices with a non-empty push token are targeted.
            var pushTokens = await db.DeviceUsuarios
                .Where(d => d.UsuarioId == usuarioId && !string.IsNullOrEmpty(d.PushToken))
                .Select(d => d.PushToken!)
                .ToListAsync();

            // A user with no tokens gets false, the same result as a failed send.
            if (pushTokens.Count == 0)
            {
                _logger.LogInformation("ℹ️ Nenhum PushToken registrado para usuário {UsuarioId}", usuarioId);
                return false;
            }

            _logger.LogInformation(
                "📱 Enviando push via OneSignal para {Count} device(s) do usuário {UsuarioId}",
                pushTokens.Count, usuarioId);

            // Title and message go only under the "en" key; data is always sent, as an empty
            // object when none is given.
            var payload = new
            {
                app_id = appId,
                include_player_ids = pushTokens,
                headings = new { en = titulo },
                contents = new { en = mensagem },
                data = dados ?? new Dictionary<string, string>()
            };

            // Null properties are left out of the JSON.
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });

            var client = _httpClientFactory.CreateClient();
            var request = new HttpRequestMessage(HttpMethod.Post, _configuration["OneSignal:ApiUrl"] ?? ONESIGNAL_API_URL)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            // The raw API key is placed in the Basic authorization header as-is.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", apiKey);

            var response = await client.SendAsync(request);
            // The body is read in both outcomes so it can be logged.
            var responseContent = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation(
                    "✅ Push OneSignal enviado com sucesso para usuário {UsuarioId}. Response: {Response}",
                    usuarioId, responseContent);
                return true;
            }

            _logger.LogWarning(
                "⚠️ OneSignal retornou {StatusCode}: {Response}",
                response.StatusCode, responseContent);

            return false;
        }
        catch (Exception ex)
        {
            // Any exception, including network errors and database query failures, is logged and
            // turned into false.
            _logger.LogError(ex,
                "❌ Erro ao enviar push via OneSignal para usuário {UsuarioId}",
                usuarioId);
            return false;
        }
    }
}
