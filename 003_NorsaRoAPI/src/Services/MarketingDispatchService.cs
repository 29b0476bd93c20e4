/*
 * Sends a marketing campaign to a list of user ids by email, push or both through OneSignal's HTTP
 * API, then records the campaign and reports its delivery statistics. DispatchAsync looks up the
 * addresses and push tokens in the database and sends one email POST per address and one push POST
 * for all tokens. It stores the returned notification ids on a MarketingCampaign row.
 * GetStatsAsync and GetAnalyticsAsync later read those stored ids back and fetch each
 * notification's counts from OneSignal. Failed sends or stat lookups return null and are logged,
 * so they are skipped rather than thrown.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services;

public class MarketingDispatchService : IMarketingDispatchService
{
    private readonly AlvaVanContext _context;
    private readonly IConfiguration _cfg;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<MarketingDispatchService> _logger;

    /// <summary>
    /// Default send endpoint, used whenever the OneSignal:ApiUrl setting is absent.
    /// </summary>
    private const string SEND_URL = "https://onesignal.com/api/v1/notifications";
    /// <summary>
    /// Ends with a slash because FetchNotificationStatsAsync appends the notification id straight
    /// after it; an OneSignal:StatsUrl override must end the same way.
    /// </summary>
    private const string STATS_URL = "https://api.onesignal.com/notifications/";

    public MarketingDispatchService(AlvaVanContext context, IConfiguration cfg, IHttpClientFactory httpFactory, ILogger<MarketingDispatchService> logger)
    {
        _context = context;
        _cfg = cfg;
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public async Task<MarketingCampaign> DispatchAsync(MarketingDispatchRequest req, short? sentByUsuarioId)
    {
        // A null channel means email; the value is lowercased, so "PUSH" becomes push only. Any
        // value other than email, push or both sends nothing, but the campaign row is still saved.
        var channel = (req.Channel ?? "email").ToLowerInvariant();
        var doEmail = channel is "email" or "both";
        var doPush  = channel is "push"  or "both";

        var forceRecipient = _cfg["Email:ForceRecipient"];
        // Duplicate ids are removed here, so RecipientCount counts distinct users: [5, 5, 9] gives
        // 2.
        var ids = req.EligibleUserIds.Distinct().ToList();

        if (!string.IsNullOrWhiteSpace(forceRecipient))
        {
            var forceId = await _context.Usuarios
                .Where(u => u.UsuarioEmail == forceRecipient)
                .Select(u => (short?)u.UsuarioId)
                .FirstOrDefaultAsync();
            // In test mode the list shrinks to the single user whose email matches the setting,
            // and only if that user was already eligible. If the user is missing or not eligible,
            // the list is empty, nothing is sent and the campaign is saved with RecipientCount 0.
            ids = forceId.HasValue && ids.Contains(forceId.Value) ? new List<short> { forceId.Value } : new List<short>();
            _logger.LogWarning("[MarketingDispatch] ForceRecipient ativo ({Email}) — disparo restrito a {Count} usuário(s) de teste.",
                forceRecipient, ids.Count);
        }

        string? pushId = null;
        var emailIds = new List<string>();
        int pushRecipients = 0;

        // Email is skipped without a log entry unless both subject and HTML are present.
        if (doEmail && !string.IsNullOrWhiteSpace(req.EmailSubject) && !string.IsNullOrWhiteSpace(req.EmailHtml))
        {
            var emails = await _context.Usuarios
                .Where(u => ids.Contains(u.UsuarioId) && u.UsuarioEmail != null && u.UsuarioEmail != "")
                .Select(u => u.UsuarioEmail!)
                .ToListAsync();

            // Sends run one after another, one POST per address. Only addresses whose send
            // returned an id add to emailIds; failures are dropped without retry.
            foreach (var email in emails)
            {
                // CAN-SPAM compliance: cada email recebe footer individual com link único de unsubscribe.
                // Um único POST por email pra OneSignal.
                var personalizedHtml = AppendUnsubscribeFooter(req.EmailHtml!, email);
                var id = await SendEmailBatchAsync(new List<string> { email }, req.EmailSubject!, personalizedHtml);
                if (id != null) emailIds.Add(id);
            }
        }

        if (doPush && !string.IsNullOrWhiteSpace(req.PushTitle) && !string.IsNullOrWhiteSpace(req.PushMessage))
        {
            // Distinct tokens, so a token registered twice is sent once.
            var tokens = await _context.DeviceUsuarios
                .Where(d => ids.Contains(d.UsuarioId) && !string.IsNullOrEmpty(d.PushToken))
                .Select(d => d.PushToken!)
                .Distinct()
                .ToListAsync();

            // Counts users, not devices: three users with five tokenised devices give
            // pushRecipients 3, while tokens may hold five entries.
            pushRecipients = await _context.DeviceUsuarios
                .Where(d => ids.Contains(d.UsuarioId) && !string.IsNullOrEmpty(d.PushToken))
                .Select(d => d.UsuarioId)
                .Distinct()
                .CountAsync();

            // No push request is made when no eligible user has a token, and pushId stays null.
            if (tokens.Count > 0)
            {
                pushId = await SendPushBatchAsync(tokens, req.PushTitle!, req.PushMessage!, req.PushData);
            }
        }

        // The row is saved even when every send failed. EmailNotificationIds holds a JSON array
        // string, or null when no email id came back. ListCampaignsAsync and BuildStatsAsync test
        // that null.
        var campaign = new MarketingCampaign
        {
            SegmentKey = req.SegmentKey,
            SegmentLabel = req.SegmentLabel,
            Channel = channel,
            RecipientCount = ids.Count,
            PushRecipientCount = pushRecipients,
            EmailSubject = req.EmailSubject,
            PushTitle = req.PushTitle,
            PushNotificationId = pushId,
            EmailNotificationIds = emailIds.Count > 0 ? JsonSerializer.Serialize(emailIds) : null,
            SentByUsuarioId = sentByUsuarioId,
            CreatedAt = DateTimeHelper.Now
        };

        _context.MarketingCampaigns.Add(campaign);
        await _context.SaveChangesAsync();
        return campaign;
    }

    /// <summary>
    /// CAN-SPAM / Google Play User Data policy: cada email promocional deve ter link de unsubscribe
    /// funcional. Footer é inserido antes de &lt;/body&gt; do template.
    /// </summary>
    private static string AppendUnsubscribeFooter(string html, string email)
    {
        var unsubUrl = $"https://app.example/marketing/unsubscribe?email={System.Net.WebUtility.UrlEncode(email)}";
        var footer = "<div style=\"text-align:center; margin-top:24px; padding:16px 12px; " +
                     "font-family:'Outfit',Arial,sans-serif; font-size:11px; line-height:1.6; " +
                     "color:#a0aec0;\">" +
                     "<p style=\"margin:0;\">Você recebe este email porque tem uma conta no WellaVik. " +
                     $"<a href=\"{unsubUrl}\" style=\"color:#a0aec0; text-decoration:underline;\">Cancelar inscrição</a></p>" +
                     "</div>";

        // The search ignores case, so </BODY> also matches. The footer goes before the last
        // closing body tag, or is appended at the end when the template has none.
        var bodyClose = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        return bodyClose >= 0 ? html.Insert(bodyClose, footer) : html + footer;
    }

    private async Task<string?> SendEmailBatchAsync(List<string> emails, string subject, string html)
    {
        // Email-specific app id and key fall back to the push ones when not configured. Without
        // credentials the address gets no send and no id.
        var appId = _cfg["OneSignal:EmailAppId"] ?? _cfg["OneSignal:AppId"];
        var apiKey = _cfg["OneSignal:EmailApiKey"] ?? _cfg["OneSignal:ApiKey"];
        if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(apiKey))
        {
            _logger.LogWarning("[MarketingDispatch] Credenciais OneSignal Email ausentes — email não enviado.");
            return null;
        }

        // Property names become the JSON field names as written. From-name and from-address come
        // from config and are dropped from the JSON when unset, because PostAndExtractIdAsync
        // ignores nulls.
        var body = new
        {
            app_id = appId,
            email_to = emails,
            include_unsubscribed = true,
            target_channel = "email",
            email_subject = subject,
            email_body = html,
            email_from_name = _cfg["Email:FromName"],
            email_from_address = _cfg["Email:From"]
        };

        return await PostAndExtractIdAsync(body, apiKey, $"email({emails.Count} dest)");
    }

    private async Task<string?> SendPushBatchAsync(List<string> subscriptionIds, string title, string message, Dictionary<string, string>? data)
    {
        var appId = _cfg["OneSignal:AppId"];
        var apiKey = _cfg["OneSignal:ApiKey"];
        if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(apiKey))
        {
            _logger.LogWarning("[MarketingDispatch] Credenciais OneSignal Push ausentes — push não enviado.");
            return null;
        }

        // Title and message are sent only under the "en" language key. Data is never null, so the
        // request always carries an object, possibly empty.
        var body = new
        {
            app_id = appId,
            include_subscription_ids = subscriptionIds,
            headings = new { en = title },
            contents = new { en = message },
            data = data ?? new Dictionary<string, string>()
        };

        return await PostAndExtractIdAsync(body, apiKey, $"push({subscriptionIds.Count} devices)");
    }

    private async Task<string?> PostAndExtractIdAsync(object payload, string apiKey, string label)
    {
        try
        {
            // WhenWritingNull leaves out null fields, such as an unset sender name, instead of
            // sending JSON nulls.
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });

            var client = _httpFactory.CreateClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, _cfg["OneSignal:ApiUrl"] ?? SEND_URL);
            // The raw key goes in a Basic authorization header as-is, with no base64 encoding.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", apiKey);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var resp = await client.SendAsync(request);
            var body = await resp.Content.ReadAsStringAsync();
            // A non-success status logs the response body and yields null, so the caller records
            // no id for this send.
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning("[MarketingDispatch] OneSignal {Label} retornou {Status}: {Body}",
                    label, resp.StatusCode, body);
                return null;
            }

            using var doc = JsonDocument.Parse(body);
            // The id counts only when the response has a string "id" property. An empty id is
            // treated the same as a missing one and gives null.
            if (doc.RootElement.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
            {
                var id = idEl.GetString();
                _logger.LogInformation("[MarketingDispatch] {Label} enviado. NotificationId={Id}", label, id);
                return string.IsNullOrEmpty(id) ? null : id;
            }

            _logger.LogWarning("[MarketingDispatch] {Label} sem id na resposta: {Body}", label, body);
            return null;
        }
        catch (Exception ex)
        {
            // Any exception, including network errors and a body that is not valid JSON, is logged
            // and turned into null, so DispatchAsync never fails because of a single send.
            _logger.LogError(ex, "[MarketingDispatch] Falha ao enviar {Label}", label);
            return null;
        }
    }

    /// <summary>
    /// Returns at most take campaigns, newest first. The Has*Stats flags only show whether ids were
    /// stored; nothing is fetched from OneSignal here.
    /// </summary>
    public async Task<List<MarketingCampaignSummaryDTO>> ListCampaignsAsync(int take = 50)
    {
        return await _context.MarketingCampaigns
            .OrderByDescending(c => c.CreatedAt)
            .Take(take)
            .Select(c => new MarketingCampaignSummaryDTO
            {
                Id = c.Id,
                SegmentLabel = c.SegmentLabel,
                Channel = c.Channel,
                RecipientCount = c.RecipientCount,
                PushRecipientCount = c.PushRecipientCount,
                EmailSubject = c.EmailSubject,
                PushTitle = c.PushTitle,
                CreatedAt = c.CreatedAt,
                HasEmailStats = c.EmailNotificationIds != null,
                HasPushStats = c.PushNotificationId != null
            })
            .ToListAsync();
    }

    // ---------------- STATS ----------------

    public async Task<MarketingAnalyticsDTO> GetAnalyticsAsync(int take = 50)
    {
        var campaigns = await _context.MarketingCampaigns
            .OrderByDescending(c => c.CreatedAt)
            .Take(take)
            .ToListAsync();

        // BuildStatsAsync uses only config and HTTP, not the DbContext, so all campaigns are
        // fetched at once. WhenAll returns results in campaign order.
        var tasks = campaigns.Select(BuildStatsAsync);
        var results = (await Task.WhenAll(tasks)).ToList();

        var analytics = new MarketingAnalyticsDTO
        {
            TotalCampaigns = campaigns.Count,
            TotalRecipients = campaigns.Sum(c => c.RecipientCount),
            EmailDelivered = results.Sum(s => s.EmailDelivered),
            EmailClicked = results.Sum(s => s.EmailClicked),
            PushDelivered = results.Sum(s => s.PushDelivered),
            PushClicked = results.Sum(s => s.PushClicked),
            Campaigns = results
        };
        // Click-through rate as a percent to one decimal: 40 clicks over 300 deliveries gives
        // 13.3. With zero deliveries it is 0, which avoids a division by zero.
        analytics.EmailCtr = analytics.EmailDelivered > 0 ? Math.Round(100.0 * analytics.EmailClicked / analytics.EmailDelivered, 1) : 0;
        analytics.PushCtr  = analytics.PushDelivered  > 0 ? Math.Round(100.0 * analytics.PushClicked  / analytics.PushDelivered,  1) : 0;
        return analytics;
    }

    public async Task<MarketingCampaignStatsDTO?> GetStatsAsync(int campaignId)
    {
        var c = await _context.MarketingCampaigns.FirstOrDefaultAsync(x => x.Id == campaignId);
        // An unknown campaign id gives null rather than an empty stats object.
        if (c == null) return null;
        return await BuildStatsAsync(c);
    }

    private async Task<MarketingCampaignStatsDTO> BuildStatsAsync(MarketingCampaign c)
    {
        var dto = new MarketingCampaignStatsDTO
        {
            Id = c.Id,
            SegmentLabel = c.SegmentLabel,
            Channel = c.Channel,
            RecipientCount = c.RecipientCount,
            EmailSubject = c.EmailSubject,
            PushTitle = c.PushTitle,
            CreatedAt = c.CreatedAt
        };

        // When the stats lookup fails, the push counts stay at their default instead of raising an
        // error.
        if (!string.IsNullOrEmpty(c.PushNotificationId))
        {
            var stats = await FetchNotificationStatsAsync(c.PushNotificationId, isEmail: false);
            if (stats != null)
            {
                dto.PushDelivered = stats.Value.successful;
                dto.PushFailed = stats.Value.failed;
                dto.PushClicked = stats.Value.converted;
            }
        }

        // Each address was its own notification, so the counts are summed over every stored id one
        // request at a time. Three ids reporting 1, 1 and 0 deliveries give EmailDelivered 2.
        if (!string.IsNullOrEmpty(c.EmailNotificationIds))
        {
            var emailIds = JsonSerializer.Deserialize<List<string>>(c.EmailNotificationIds) ?? new();
            foreach (var nId in emailIds)
            {
                var stats = await FetchNotificationStatsAsync(nId, isEmail: true);
                if (stats != null)
                {
                    dto.EmailDelivered += stats.Value.successful;
                    dto.EmailFailed    += stats.Value.failed;
                    dto.EmailClicked   += stats.Value.converted;
                }
            }
        }

        return dto;
    }

    /// <summary>
    /// Chama GET /notifications/{id} no OneSignal. Retorna null em falha (não bloqueia frontend).
    /// </summary>
    private async Task<(int successful, int failed, int converted)?> FetchNotificationStatsAsync(string notificationId, bool isEmail)
    {
        // Uses the same credential fallback as the send path, so stats are read with the keys the
        // notification was sent with.
        var appId = isEmail ? (_cfg["OneSignal:EmailAppId"] ?? _cfg["OneSignal:AppId"]) : _cfg["OneSignal:AppId"];
        var apiKey = isEmail ? (_cfg["OneSignal:EmailApiKey"] ?? _cfg["OneSignal:ApiKey"]) : _cfg["OneSignal:ApiKey"];
        if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(apiKey)) return null;

        try
        {
            var client = _httpFactory.CreateClient();
            // The URL is the base, then the id, then an app_id query parameter.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_cfg["OneSignal:StatsUrl"] ?? STATS_URL}{notificationId}?app_id={appId}");
            // The stats request uses the "Key" scheme, unlike the "Basic" scheme on the send path.
            request.Headers.Authorization = new AuthenticationHeaderValue("Key", apiKey);
            var resp = await client.SendAsync(request);
            // Any non-success status yields null, and the body is not read.
            if (!resp.IsSuccessStatusCode) return null;

            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            return (
                GetInt(root, "successful"),
                GetInt(root, "failed"),
                GetInt(root, "converted")
            );
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[MarketingDispatch] Falha ao ler stats da notificação {Id}", notificationId);
            return null;
        }
    }

    /// <summary>
    /// A missing or non-numeric field counts as 0. A number that does not fit an int makes GetInt32
    /// throw, which the catch in FetchNotificationStatsAsync turns into null for the whole
    /// notification.
    /// </summary>
    private static int GetInt(JsonElement root, string key)
        => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
}
