/*
 * Sends notifications about account, subscription, billing and capacity events to a Discord
 * webhook. Each public method builds an anonymous embed object and hands it, with a thread name,
 * to SendWebhookAsync. That method posts into the matching thread or creates a new one. Thread ids
 * are loaded from configuration in the constructor and kept in a static dictionary shared by every
 * instance, which is updated as threads are created or found unusable. Failures are logged and
 * never passed back to callers.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Services;

public class DiscordNotificationService : IDiscordNotificationService
{
    private readonly HttpClient _httpClient;
    private readonly string? _webhookUrl;
    private readonly ILogger<DiscordNotificationService> _logger;
    /// <summary>
    /// Static, so a thread id learned by one instance is reused by all later instances in the
    /// process. It is a ConcurrentDictionary because notifications can be sent at the same time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _threadIds = new();

    public DiscordNotificationService(
        HttpClient httpClient,
        IConfiguration configuration,
        ILogger<DiscordNotificationService> logger)
    {
        _httpClient = httpClient;
        _webhookUrl = configuration["Discord:WebhookUrl"];
        _logger = logger;

        // Each child key under Discord:ThreadIds is a thread name such as "Cadastros" and must
        // match the name a method passes to SendWebhookAsync. Empty values are skipped, so those
        // threads get created on first use. TryAdd keeps an id already in the static cache, so
        // building a new instance does not overwrite it.
        var threadIds = configuration.GetSection("Discord:ThreadIds");
        foreach (var kv in threadIds.GetChildren())
        {
            if (!string.IsNullOrEmpty(kv.Value))
                _threadIds.TryAdd(kv.Key, kv.Value);
        }
    }

    public async Task SendNewUserNotificationAsync(string userName, string userEmail, string? platform = null)
    {
        // Name and email are passed through the sanitizer with a limit of 256 before they are
        // placed in the embed.
        userName = InputSanitizer.NeutralizeForDisplay(userName, 256);
        userEmail = InputSanitizer.NeutralizeForDisplay(userEmail, 256);

        // ToUpper makes the match case-insensitive. A null platform gives null, which falls to the
        // default "not informed" label.
        var platformFormatted = platform?.ToUpper() switch
        {
            "ANDROID" => "📱 Android",
            "IOS" => "🍎 iOS",
            "WEB" => "🌐 Web",
            "MOBILE" => "📱 Mobile",
            _ => "❓ Não informada"
        };

        var embed = new
        {
            title = "🚀 Novo Usuário Cadastrado",
            color = 5025616,
            fields = new object[]
            {
                new { name = "👤 Nome", value = userName, inline = true },
                new { name = "📧 Email", value = userEmail, inline = true },
                new { name = "📲 Plataforma", value = platformFormatted, inline = true },
                new { name = "📅 Data", value = DateTimeHelper.Now.ToString("dd/MM/yyyy HH:mm:ss"), inline = false }
            }
        };

        await SendWebhookAsync("Cadastros", embed);
    }

    public async Task SendNewPremiumNotificationAsync(string userName, string userEmail, string planName, string origin)
    {
        var embed = new
        {
            title = "💰 Novo Assinante Premium!",
            color = 13938487,
            fields = new object[]
            {
                new { name = "👤 Usuário", value = userName, inline = true },
                new { name = "📧 Email", value = userEmail, inline = true },
                new { name = "⭐ Plano", value = planName, inline = true },
                new { name = "📲 Origem", value = origin, inline = true },
                new { name = "📅 Data", value = DateTimeHelper.Now.ToString("dd/MM/yyyy HH:mm:ss"), inline = false }
            }
        };

        await SendWebhookAsync("Assinaturas", embed);
    }

    public async Task SendPremiumCancelledNotificationAsync(string userName, string userEmail, string planName, string platform, DateTime? expirationDate)
    {
        // A null expiration date is shown as "N/A".
        var expirationFormatted = expirationDate?.ToString("dd/MM/yyyy") ?? "N/A";

        var embed = new
        {
            title = "⚠️ Assinatura Cancelada",
            color = 13840175,
            fields = new object[]
            {
                new { name = "👤 Usuário", value = userName, inline = true },
                new { name = "📧 Email", value = userEmail, inline = true },
                new { name = "⭐ Plano", value = planName, inline = true },
                new { name = "📲 Plataforma", value = platform, inline = true },
                new { name = "📅 Premium até", value = expirationFormatted, inline = true },
                new { name = "📅 Cancelamento", value = DateTimeHelper.Now.ToString("dd/MM/yyyy HH:mm:ss"), inline = false }
            }
        };

        await SendWebhookAsync("Cancelamentos", embed);
    }

    public async Task SendBillingConflictNotificationAsync(string userName, string userEmail, string direction, string detail)
    {
        // Any other direction gets the generic conflict title, but the raw direction string is
        // still shown in its own field.
        var (title, color) = direction switch
        {
            "MP_REPLACES_IAP" => ("⚠️ Cobrança duplicada — user precisa cancelar IAP manualmente", 16096779),
            "IAP_REPLACES_MP" => ("ℹ️ MP cancelada automaticamente em favor de IAP", 6514417),
            _ => ("⚠️ Conflito de assinatura", 16096779)
        };

        var embed = new
        {
            title,
            color,
            fields = new object[]
            {
                new { name = "👤 Usuário", value = userName, inline = true },
                new { name = "📧 Email", value = userEmail, inline = true },
                new { name = "🔁 Direção", value = direction, inline = true },
                new { name = "📝 Detalhe", value = detail, inline = false },
                new { name = "📅 Data", value = DateTimeHelper.Now.ToString("dd/MM/yyyy HH:mm:ss"), inline = false }
            }
        };

        await SendWebhookAsync("Conflitos de Cobrança", embed);
    }

    public async Task SendPluggyQuotaAlertAsync(string nivel, int ocupadas, int teto, int trialOcupadas, int trialPool)
    {
        // The percentage is 0 when the ceiling is 0 or negative, which avoids dividing by zero.
        // For example, 45 of 50 gives 90.0, shown as "45 / 50 (90.0%)".
        var pct = teto <= 0 ? 0 : (double)ocupadas / teto * 100.0;
        // Any level other than "FULL" or "WARN90", including null, gets the 80% title and advice.
        var (title, color, mensagem) = nivel switch
        {
            "FULL" => ("🚨 Cota Pluggy ESGOTADA — novas conexões bloqueadas", 13840175,
                "Ninguém consegue conectar banco agora, incluindo cliente pagante. " +
                "Ampliar o contrato ou liberar conexões órfãs JÁ."),
            "WARN90" => ("🔴 Cota Pluggy em 90%", 16347926,
                "Pausar ondas de convite de trial e avaliar aumento de contrato."),
            _ => ("🟠 Cota Pluggy em 80%", 16096779,
                "Dimensionar a próxima onda pelo pool livre, não pela lista de elegíveis.")
        };

        var embed = new
        {
            title,
            color,
            fields = new object[]
            {
                new { name = "🔌 Conexões", value = $"{ocupadas} / {teto} ({pct:F1}%)", inline = true },
                new { name = "🎁 Pool de trial", value = $"{trialOcupadas} / {trialPool}", inline = true },
                new { name = "🆓 Livres", value = $"{Math.Max(0, teto - ocupadas)}", inline = true },
                new { name = "🛠️ Ação", value = mensagem, inline = false },
                new { name = "📅 Data", value = DateTimeHelper.Now.ToString("dd/MM/yyyy HH:mm:ss"), inline = false }
            }
        };

        await SendWebhookAsync("Capacidade Open Finance", embed);
    }

    public async Task SendPurchaseRejectedNotificationAsync(string userName, string userEmail, string store, string reason, string productId, string orderId)
    {
        var embed = new
        {
            title = "🚨 COMPRA RECUSADA pelo backend — cliente pode ter sido cobrado",
            color = 15680580,
            description = "A loja aprovou a compra e o servidor NÃO gravou a assinatura. Verificar imediatamente: o cliente está sem Premium mesmo tendo pago.",
            fields = new object[]
            {
                new { name = "👤 Usuário", value = userName, inline = true },
                new { name = "📧 Email", value = userEmail, inline = true },
                new { name = "🏬 Loja", value = store, inline = true },
                new { name = "❌ Motivo", value = reason, inline = false },
                new { name = "📦 Produto", value = productId, inline = true },
                new { name = "🧾 OrderId", value = orderId, inline = true },
                new { name = "📅 Data", value = DateTimeHelper.Now.ToString("dd/MM/yyyy HH:mm:ss"), inline = false }
            }
        };

        // Rejected purchases go to the same thread as billing conflicts, so both kinds of alert
        // appear together.
        await SendWebhookAsync("Conflitos de Cobrança", embed);
    }

    public async Task SendUserDeletedNotificationAsync(string userName, string userEmail, string reason)
    {
        var embed = new
        {
            title = "🗑️ Conta Excluída",
            color = 10395294, // gray
            fields = new object[]
            {
                new { name = "👤 Usuário", value = userName, inline = true },
                new { name = "📧 Email", value = userEmail, inline = true },
                new { name = "📝 Motivo", value = reason, inline = false },
                new { name = "📅 Data", value = DateTimeHelper.Now.ToString("dd/MM/yyyy HH:mm:ss"), inline = false }
            }
        };

        await SendWebhookAsync("Exclusões", embed);
    }

    private async Task SendWebhookAsync(string threadName, object embed)
    {
        // With no URL configured, the method only logs a warning and returns normally, so callers
        // cannot tell that nothing was sent.
        if (string.IsNullOrEmpty(_webhookUrl))
        {
            _logger.LogWarning("Discord webhook URL not configured, skipping notification");
            return;
        }

        try
        {
            // With a known thread id, the embed is posted into that thread first. Any non-success
            // status, not only a missing thread, removes the cached id and falls through to post
            // the same embed again as a new thread.
            if (_threadIds.TryGetValue(threadName, out var threadId))
            {
                var payload = new
                {
                    content = "@everyone",
                    embeds = new[] { embed }
                };

                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync($"{_webhookUrl}?wait=true&thread_id={threadId}", content);

                if (response.IsSuccessStatusCode)
                    return;

                _threadIds.TryRemove(threadName, out _);
                _logger.LogWarning("Discord thread {ThreadId} not found, creating new one", threadId);
            }

            // The thread_name field asks Discord to start a new thread with this name, which is
            // why the thread_id parameter is left off here.
            var newPayload = new
            {
                content = "@everyone",
                embeds = new[] { embed },
                thread_name = threadName
            };

            var newJson = JsonSerializer.Serialize(newPayload);
            var newContent = new StringContent(newJson, Encoding.UTF8, "application/json");
            var newResponse = await _httpClient.PostAsync($"{_webhookUrl}?wait=true", newContent);

            if (newResponse.IsSuccessStatusCode)
            {
                // Because of wait=true, Discord replies with the created message. Its channel_id
                // is the new thread's id and is stored under the thread name so later calls post
                // into that thread. If the field is absent, nothing is stored, and the next call
                // creates another thread.
                var body = await newResponse.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("channel_id", out var channelId))
                {
                    _threadIds[threadName] = channelId.GetString()!;
                }
            }
            else
            {
                // A failed creation is logged with its status and body and is not retried.
                var errorBody = await newResponse.Content.ReadAsStringAsync();
                _logger.LogWarning("Discord webhook failed ({StatusCode}): {Body}", newResponse.StatusCode, errorBody);
            }
        }
        catch (Exception ex)
        {
            // Network errors, JSON parsing errors and any other exception in this path are
            // swallowed after logging, so a failed notification never fails the caller's
            // operation.
            _logger.LogWarning(ex, "Failed to send Discord notification");
        }
    }
}
