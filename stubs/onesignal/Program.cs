// A stand-in for OneSignal (e-mail and push notifications), for local runs and tries.
// Only the calls the API makes (Services/Email/OneSignalEmailProvider, Services/OneSignalService,
// Services/MarketingDispatchService):
//   POST /api/v1/notifications   (OneSignal:ApiUrl)   e-mail (include_email_tokens or email_to,
//        email_subject, email_body; or template_id + custom_data) or push (include_player_ids or
//        include_subscription_ids, headings.en, contents.en); answers {id, recipients}.
//   GET  /notifications/{id}?app_id=   (OneSignal:StatsUrl = .../notifications/)   {successful, failed, converted}.
// Nothing is sent anywhere: every message is kept, one entry per recipient, where a person reads it:
//   GET /messages[?to=address]  (JSON, oldest first)   and files <time>-<n>-<to>.json / .html in the folder
//   Messages:Dir (default <temp>/norsaro-onesignal), printed at start.
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var dir = app.Configuration["Messages:Dir"] ?? Path.Combine(Path.GetTempPath(), "norsaro-onesignal");
Directory.CreateDirectory(dir);
app.Logger.LogInformation("OneSignal stand-in: messages kept in {Dir}", dir);

var messages = new List<Message>();
var notifications = new ConcurrentDictionary<string, Notification>();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

static List<string> Strings(JsonNode? node) =>
    node is JsonArray a ? a.Select(x => x?.GetValue<string>()).Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).ToList() : new();

app.MapPost("/api/v1/notifications", async (HttpRequest req) =>
{
    // OneSignal answers 400 with an "errors" list for a call it cannot take.
    var auth = req.Headers.Authorization.ToString();
    if (!auth.StartsWith("Basic ") || auth.Length <= "Basic ".Length)
        return Results.Json(new { errors = new[] { "Please include a case-sensitive header of Authorization: Basic <YOUR-REST-API-KEY-HERE>" } }, statusCode: 400);

    JsonNode? body;
    try { body = await JsonNode.ParseAsync(req.Body); }
    catch (JsonException) { return Results.Json(new { errors = new[] { "Invalid JSON body" } }, statusCode: 400); }
    var appId = body?["app_id"]?.GetValue<string>();
    if (string.IsNullOrEmpty(appId))
        return Results.Json(new { errors = new[] { "You must include app_id" } }, statusCode: 400);

    var emails = Strings(body!["include_email_tokens"]).Concat(Strings(body["email_to"])).ToList();
    var devices = Strings(body["include_player_ids"]).Concat(Strings(body["include_subscription_ids"])).ToList();
    bool isEmail = body["target_channel"]?.GetValue<string>() == "email" || emails.Count > 0;

    string channel, subject, content;
    List<string> to;
    if (isEmail)
    {
        channel = "email";
        to = emails;
        var templateId = body["template_id"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(templateId))
        {
            // No template store here: the message keeps the template id and its values.
            subject = $"(template {templateId})";
            content = body["custom_data"]?.ToJsonString(json) ?? "";
        }
        else
        {
            subject = body["email_subject"]?.GetValue<string>() ?? "";
            content = body["email_body"]?.GetValue<string>() ?? "";
        }
    }
    else
    {
        channel = "push";
        to = devices;
        subject = body["headings"]?["en"]?.GetValue<string>() ?? "";
        content = body["contents"]?["en"]?.GetValue<string>() ?? "";
    }

    if (to.Count == 0)
        return Results.Json(new { id = "", recipients = 0, errors = new[] { "All included players are not subscribed" } });

    var id = Guid.NewGuid().ToString();
    notifications[id] = new Notification(id, appId!, channel, to.Count);
    var from = body["email_from_address"]?.GetValue<string>();
    lock (messages)
    {
        foreach (var recipient in to)
        {
            var m = new Message(messages.Count + 1, id, channel, appId!, from, recipient, subject, content,
                body["data"] as JsonObject, DateTimeOffset.UtcNow);
            messages.Add(m);
            var name = $"{m.Time:yyyyMMdd-HHmmss}-{m.N:D4}-{string.Concat(recipient.Select(c => char.IsLetterOrDigit(c) || c is '@' or '.' or '-' ? c : '_'))}";
            File.WriteAllText(Path.Combine(dir, name + ".json"), JsonSerializer.Serialize(m, json));
            if (channel == "email") File.WriteAllText(Path.Combine(dir, name + ".html"), content);
        }
    }
    app.Logger.LogInformation("{Channel} {Id} kept for {To}: {Subject}", channel, id, string.Join(", ", to), subject);
    return Results.Json(new { id, recipients = to.Count });
});

app.MapGet("/notifications/{id}", (string id, string? app_id) =>
    notifications.TryGetValue(id, out var n) && (app_id == null || app_id == n.AppId)
        ? Results.Json(new { id = n.Id, successful = n.Recipients, failed = 0, errored = 0, converted = 0, remaining = 0 })
        : Results.Json(new { errors = new[] { "Couldn't find a notification with that id" } }, statusCode: 404));

app.MapGet("/messages", (string? to) =>
{
    lock (messages)
        return Results.Json(messages.Where(m => to == null || string.Equals(m.To, to, StringComparison.OrdinalIgnoreCase)).ToList(), json);
});

app.Run();

record Message(int N, string NotificationId, string Channel, string AppId, string? From, string To, string Subject,
    string Body, JsonObject? Data, DateTimeOffset Time);
record Notification(string Id, string AppId, string Channel, int Recipients);
