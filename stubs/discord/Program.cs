// A stand-in for a Discord channel webhook (the admin notices of Services/DiscordNotificationService),
// for local runs and tries. Only the calls the API makes, to Discord:WebhookUrl = .../api/webhooks/{id}/{token}:
//   POST ?wait=true with thread_name in the body      makes a thread and answers the message, whose
//        channel_id is the new thread's id (the API keeps it per thread name);
//   POST ?wait=true&thread_id={thread}                 posts into a thread made before; an unknown thread
//        answers 404, and the API then makes a new one.
// Nothing is sent anywhere: every notice is kept, GET /messages (JSON, oldest first) and one file each in
// Messages:Dir (default <temp>/norsaro-discord), printed at start.
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var dir = app.Configuration["Messages:Dir"] ?? Path.Combine(Path.GetTempPath(), "norsaro-discord");
Directory.CreateDirectory(dir);
app.Logger.LogInformation("Discord stand-in: notices kept in {Dir}", dir);

var threads = new ConcurrentDictionary<string, string>(); // thread id -> name
var messages = new List<JsonObject>();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
long nextId = 1_000_000_000_000_000_000;

app.MapPost("/api/webhooks/{webhookId}/{token}", async (string webhookId, string token, string? thread_id, HttpRequest req) =>
{
    JsonNode? body;
    try { body = await JsonNode.ParseAsync(req.Body); }
    catch (JsonException) { return Results.Json(new { message = "The request body contains invalid JSON.", code = 50109 }, statusCode: 400); }
    if (body is not JsonObject msg)
        return Results.Json(new { message = "Cannot send an empty message", code = 50006 }, statusCode: 400);

    string channelId;
    if (!string.IsNullOrEmpty(thread_id))
    {
        if (!threads.ContainsKey(thread_id))
            return Results.Json(new { message = "Unknown Channel", code = 10003 }, statusCode: 404);
        channelId = thread_id;
    }
    else if (msg["thread_name"]?.GetValue<string>() is { Length: > 0 } threadName)
    {
        channelId = Interlocked.Increment(ref nextId).ToString();
        threads[channelId] = threadName;
    }
    else channelId = webhookId;

    var kept = new JsonObject
    {
        ["id"] = Interlocked.Increment(ref nextId).ToString(),
        ["channel_id"] = channelId,
        ["thread_name"] = threads.TryGetValue(channelId, out var n) ? n : null,
        ["webhook_id"] = webhookId,
        ["content"] = msg["content"]?.DeepClone(),
        ["embeds"] = msg["embeds"]?.DeepClone() ?? new JsonArray(),
        ["timestamp"] = DateTimeOffset.UtcNow.ToString("O")
    };
    lock (messages)
    {
        messages.Add(kept);
        File.WriteAllText(Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{messages.Count:D4}-{channelId}.json"), kept.ToJsonString(json));
    }
    app.Logger.LogInformation("Notice kept in thread {Thread}: {Title}", kept["thread_name"], msg["embeds"]?[0]?["title"]);
    // Without wait=true Discord answers 204 with no body.
    return req.Query["wait"] == "true" ? Results.Json(kept) : Results.NoContent();
});

app.MapGet("/messages", () => { lock (messages) return Results.Text(new JsonArray(messages.Select(m => m.DeepClone()).ToArray()).ToJsonString(json), "application/json"); });

app.Run();
