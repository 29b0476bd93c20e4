// Stand-in for the language-model servers NorsaRo.API calls, for local runs and tries (no model runs
// here): Gemini generateContent (Gemini:BaseUrl), OpenAI-style chat completions (OpenAI:BaseUrl) and
// the local LLM server of LocalLlmService (LocalLlm:BaseUrl + "/chat", LocalLlm:Token). Each answer is
// computed from the prompt it receives (Respondente.cs), in the provider's response shape.
//   dotnet run --project stubs/llm-servers --urls http://127.0.0.1:5301
using System.Text.Json.Nodes;
using LlmServers;

var app = WebApplication.CreateBuilder(args).Build();

static string Textos(JsonNode? n) => n switch
{
    JsonValue v => v.ToString(),
    JsonArray a => string.Join("\n", a.Select(Textos)),
    JsonObject o => Textos(o["text"] ?? o["parts"] ?? o["content"]),
    _ => "",
};

// Gemini: a chave vem em ?key=; o prompt nas partes de texto de contents.
app.MapPost("/v1beta/models/{modelo}:generateContent", (string modelo, string? key, JsonObject corpo) =>
{
    if (string.IsNullOrWhiteSpace(key))
        return Results.Json(new { error = new { code = 403, message = "Method doesn't allow unregistered callers.", status = "PERMISSION_DENIED" } }, statusCode: 403);
    var prompt = Textos(corpo["contents"]);
    var texto = Respondente.Responder(prompt, corpo["generationConfig"]?["responseMimeType"]?.ToString() == "application/json");
    int entrada = Respondente.Tokens(prompt), saida = Respondente.Tokens(texto);
    return Results.Json(new
    {
        candidates = new[] { new { content = new { role = "model", parts = new[] { new { text = texto } } }, finishReason = "STOP", index = 0 } },
        usageMetadata = new { promptTokenCount = entrada, candidatesTokenCount = saida, totalTokenCount = entrada + saida },
        modelVersion = modelo,
    });
});

// OpenAI: Authorization: Bearer <chave>; o prompt nas mensagens (texto ou partes "text").
app.MapPost("/v1/chat/completions", (HttpRequest req, JsonObject corpo) =>
{
    if (!req.Headers.Authorization.ToString().StartsWith("Bearer ") || req.Headers.Authorization.ToString().Length <= 7)
        return Results.Json(new { error = new { message = "You didn't provide an API key.", type = "invalid_request_error", code = "invalid_api_key" } }, statusCode: 401);
    var prompt = Textos(corpo["messages"]);
    var texto = Respondente.Responder(prompt, corpo["response_format"]?["type"]?.ToString() == "json_object");
    int entrada = Respondente.Tokens(prompt), saida = Respondente.Tokens(texto);
    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = corpo["model"]?.ToString(),
        choices = new[] { new { index = 0, message = new { role = "assistant", content = texto }, finish_reason = "stop" } },
        usage = new { prompt_tokens = entrada, completion_tokens = saida, total_tokens = entrada + saida },
    });
});

// Servidor local (LocalLlmService): { model, prompt, stream, temperature } com Bearer; responde { message }.
app.MapPost("/chat", (HttpRequest req, JsonObject corpo) =>
{
    if (req.Headers.Authorization.ToString().Length <= "Bearer ".Length)
        return Results.Json(new { error = "token ausente" }, statusCode: 401);
    var prompt = corpo["prompt"]?.ToString() ?? "";
    return Results.Json(new { model = corpo["model"]?.ToString(), message = Respondente.Responder(prompt, false) });
});

app.Run();
