/*
 * Sends text, and optionally an image, to the OpenAI chat completions endpoint and turns the
 * replies into application objects. ParseStatementTextAsync builds a prompt from optional bank
 * metadata and the raw statement text, posts it, and unwraps the response envelope. It then reads
 * the model's JSON into raw transactions, which go through TolerantDateTimeConverter. If that JSON
 * is cut short, TrySalvageTruncatedJson rebuilds a parseable prefix, and the method then records
 * token usage and cost in the database before filtering and mapping the rows to OfxTransactionDTO.
 * ResponderAsync uses the same key check, endpoint and envelope classes but returns the trimmed
 * reply text with token counts. Both methods read the API key and base URL from configuration on
 * every call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services.Llm;

namespace NorsaRo.API.Services;

/// <summary>
/// Implements IAIService over HTTP; the injected HttpClient, configuration, logger, database
/// context and HTTP context accessor are the only state, and nothing is cached between calls.
/// </summary>
public class OpenAIService : IAIService
{
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<OpenAIService> _logger;
    /// <summary>
    /// Used only to persist LlmUsageLog rows after a statement parse.
    /// </summary>
    private readonly NorsaRo.API.Data.AlvaVanContext _context;
    /// <summary>
    /// Gives access to the current request's claims so a usage log can be tied to the calling user.
    /// </summary>
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;

    public OpenAIService(
        HttpClient httpClient, 
        IConfiguration configuration, 
        ILogger<OpenAIService> logger, 
        NorsaRo.API.Data.AlvaVanContext context,
        Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _logger = logger;
        _context = context;
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task<List<OfxTransactionDTO>> ParseStatementTextAsync(string text, Dictionary<string, string>? metadata = null)
    {
        var apiKey = _configuration["OpenAI:ApiKey"];
        var basePrompt = _configuration["OpenAI:ParsePrompt"] ?? "Extraia as transações: {text}";
        
        // Fails fast before any HTTP call when the key is empty or equals this exact literal, so a
        // misconfigured deployment surfaces as an exception rather than as an HTTP 401 from the
        // API.
        if (string.IsNullOrEmpty(apiKey) || apiKey == "YOUR_OPENAI_API_KEY")
        {
            _logger.LogWarning("OpenAI API Key is not configured.");
            throw new Exception("OpenAI API Key não configurada. Por favor, configure a chave no appsettings.json.");
        }

        // Prepare Prompt with rules
        if (metadata == null)
        {
            metadata = new Dictionary<string, string>();
        }
        // The context header is added only when BankName or AccountType is present; a BankPrompt
        // supplied alone is ignored. Missing values become empty strings, so the header lines
        // still appear.
        if (metadata.ContainsKey("BankName") || metadata.ContainsKey("AccountType"))
        {
            var bankPrompt = metadata.GetValueOrDefault("BankPrompt") ?? "";
            var bankName = metadata.GetValueOrDefault("BankName") ?? "";
            var accountType = metadata.GetValueOrDefault("AccountType") ?? "";

            string contextInfo = $"CONTEXTO DA CONTA:\nBanco: {bankName}\nTipo: {accountType}\nPrompt Específico do Banco: {bankPrompt}\n\n";
            basePrompt = contextInfo + basePrompt;
        }

        // Append the text at the end
        basePrompt += $"\n\nTEXTO DO EXTRATO:\n{text}";

        // Only messages and response_format from this object are reused below; its model value is
        // not sent.
        var payload = new
        {
            model = "gpt-4o-mini",
            messages = new[]
            {
                new { role = "system", content = "Você é um assistente financeiro especializado em extrair dados de extratos bancários brutos." },
                new { role = "user", content = basePrompt }
            },
            response_format = new { type = "json_object" }
        };


        string selectedModel = "gpt-4o-mini";
        
        // The requested name is lower-cased and accepted only if it contains one of these
        // substrings. For example "GPT-4o" becomes "gpt-4o" and is kept, while "other-model"
        // leaves the default.
        if (metadata.ContainsKey("LlmModel"))
        {
            var requestedModel = metadata["LlmModel"].ToLower();
            if (requestedModel.Contains("gpt-4o") || requestedModel.Contains("gpt-3.5") || requestedModel.Contains("gpt-4") || requestedModel.Contains("gpt-5"))
            {
                selectedModel = requestedModel;
            }
        }

        // Property names are written exactly as declared, because serialization uses default
        // options, so they must already match the API's snake_case fields.
        var chatPayload = new
        {
            model = selectedModel.Contains("gpt-5") ? "gpt-4o-mini" : selectedModel, // Map unsupported models to a default
            messages = payload.messages,
            response_format = payload.response_format,
            temperature = 0,
            // Cap output tokens to avoid truncation on large statements.
            max_tokens = 16384
        };


        try 
        {
            var jsonContent = new StringContent(JsonSerializer.Serialize(chatPayload), Encoding.UTF8, "application/json");
            // A trailing slash on the configured base URL is trimmed so the joined path never has
            // a double slash.
            var request = new HttpRequestMessage(HttpMethod.Post, (_configuration["OpenAI:BaseUrl"] ?? "https://api.openai.com").TrimEnd('/') + "/v1/chat/completions");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            request.Content = jsonContent;

            var response = await _httpClient.SendAsync(request);
            // The error body is logged here and thrown, and the outer catch logs the same
            // exception again before rethrowing.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("OpenAI API error: {Error}", error);
                throw new Exception($"Erro ao consultar OpenAI: {error}");
            }

            var jsonResponseString = await response.Content.ReadAsStringAsync();
            // Default options are case-sensitive, which is why the envelope classes use lowercase
            // property names matching the API's JSON.
            var openAIResponse = JsonSerializer.Deserialize<OpenAIResponse>(jsonResponseString);

            // A reply with no choices or no content yields an empty list rather than an exception,
            // and no usage is logged in that case.
            if (openAIResponse?.choices == null || openAIResponse.choices.Length == 0 || openAIResponse.choices[0].message?.content == null)
            {
                return new List<OfxTransactionDTO>();
            }

            var content = openAIResponse.choices[0].message.content;
            var finishReason = openAIResponse.choices[0].finish_reason;
            _logger.LogInformation("OpenAI Content: {Content}", content);

            var parseOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            StatementParseResult? parsedResult;
            try
            {
                // Case-insensitive options let "transactions", "date" and similar keys bind to the
                // PascalCase properties.
                parsedResult = JsonSerializer.Deserialize<StatementParseResult>(content, parseOpts);
            }
            catch (JsonException jex)
            {
                _logger.LogWarning(jex, "[OPENAI] JSON parse failed (finish_reason={Finish}); attempting salvage of truncated payload", finishReason);
                // Salvage may return null when content is empty; the null checks further down then
                // produce an empty result.
                parsedResult = TrySalvageTruncatedJson(content, parseOpts);
            }

            // A length finish reason means the model hit max_tokens, so the count reported here
            // may be smaller than the statement's real number of transactions.
            if (finishReason == "length")
            {
                _logger.LogWarning("[OPENAI] Response truncated by max_tokens. Salvaged {Count} transactions", parsedResult?.Transactions?.Count ?? 0);
            }

            // Usage log
            try {
                if (openAIResponse.usage != null)
                {
                    // Only logged when the user id can be read from the token
                    var userIdClaim = _httpContextAccessor.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == "UsuarioId");
                    // Logging is skipped silently when the claim is missing or does not fit in a
                    // short; for example, a value of 40000 fails TryParse.
                    if (short.TryParse(userIdClaim?.Value, out short usuarioId))
                    {
                        // Shared pricing table across LLM providers.
                        decimal estimatedCost = LlmPricing.CalcularComTabelaPadrao(
                            selectedModel, openAIResponse.usage.prompt_tokens, openAIResponse.usage.completion_tokens);

                        var log = new LlmUsageLog
                        {
                            UsuarioId = usuarioId,
                            Provider = "OpenAI",
                            Model = selectedModel,
                            InputTokens = openAIResponse.usage.prompt_tokens,
                            OutputTokens = openAIResponse.usage.completion_tokens,
                            TotalCost = estimatedCost,
                            Timestamp = DateTimeHelper.Now,
                            Context = "BankStatementParse"
                        };

                        // Save failures are caught below and only logged, so a database problem
                        // never discards parsed transactions.
                        _context.LlmUsageLogs.Add(log);
                        await _context.SaveChangesAsync();
                    }
                }
            } catch(Exception logEx) {
                _logger.LogError(logEx, "[OPENAI] Failed to save usage log");
            }

            var result = new List<OfxTransactionDTO>();
            if (parsedResult?.Transactions != null)
            {
                // Defensive defaults: models occasionally hallucinate garbage dates (0001-01-01, 1900-01-01).
                // Reject anything outside a sane magnitude window so the UI doesn't show "01/01/0001".
                var minValidDate = new DateTime(1900, 1, 1);
                var maxValidDate = new DateTime(2100, 1, 1);

                foreach (var t in parsedResult.Transactions)
                {
                    // The converter maps null, blank or unreadable dates to DateTime.MinValue,
                    // which falls below 1900 and is dropped here. The upper bound is exclusive, so
                    // midnight on the first day of 2100 is rejected.
                    if (t.Date < minValidDate || t.Date >= maxValidDate)
                    {
                        _logger.LogWarning("[OPENAI] Skipping transaction with out-of-range date {Date}: {Desc}", t.Date, t.Description);
                        continue;
                    }

                    // When the model omits Type, the sign of Amount decides it; for example,
                    // Amount -12.50 with a null Type becomes "DEBIT", and zero becomes "CREDIT".
                    // Each row gets a fresh GUID, so repeated parses of the same statement never
                    // share IDs.
                    result.Add(new OfxTransactionDTO
                    {
                        Date = t.Date,
                        Amount = t.Amount,
                        Description = t.Description ?? "No Description",
                        Type = t.Type?.ToUpper() ?? (t.Amount < 0 ? "DEBIT" : "CREDIT"),
                        TransactionId = Guid.NewGuid().ToString()
                    });
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // Every failure inside the try, including the non-success status thrown above, is
            // logged and then rethrown unchanged to the caller.
            _logger.LogError(ex, "Error parsing statement text with OpenAI");
            throw;
        }
    }

    /// <summary>
    /// A general single-message call. It does not write a usage log and returns an empty string
    /// with zero token counts when the reply has no choices.
    /// </summary>
    public async Task<RespostaIa> ResponderAsync(string prompt, string? modelo = null, double temperatura = 0.2, int maxTokens = 2000,
        bool json = false, string? imagemBase64 = null, string? imagemMime = null)
    {
        var apiKey = _configuration["OpenAI:ApiKey"];
        if (string.IsNullOrEmpty(apiKey) || apiKey == "YOUR_OPENAI_API_KEY")
            throw new Exception("OpenAI API Key não configurada. Por favor, configure a chave no appsettings.json.");

        // gpt-* vale como veio; OPENAI_GPT4O é o gpt-4o; o resto, o gpt-4o-mini.
        var m = modelo?.Trim().ToLowerInvariant() ?? "";
        // Names beginning with "gpt" are sent as given after trimming and lower-casing. For
        // example "OPENAI_GPT4O_MINI" contains both "4o" and "mini", so it falls through to
        // gpt-4o-mini, and a null model also yields gpt-4o-mini.
        var selectedModel = m.StartsWith("gpt") ? m : m.Contains("4o") && !m.Contains("mini") ? "gpt-4o" : "gpt-4o-mini";
        // With an image, content becomes a text part plus a base64 data URI part; a blank MIME
        // type falls back to image/jpeg.
        object conteudo = string.IsNullOrWhiteSpace(imagemBase64) ? prompt : new object[]
        {
            new { type = "text", text = prompt },
            new { type = "image_url", image_url = new { url = $"data:{(string.IsNullOrWhiteSpace(imagemMime) ? "image/jpeg" : imagemMime)};base64,{imagemBase64}" } }
        };
        var corpo = new
        {
            model = selectedModel,
            messages = new[] { new { role = "user", content = conteudo } },
            temperature = temperatura,
            max_tokens = maxTokens,
            response_format = json ? new { type = "json_object" } : null
        };
        // WhenWritingNull drops response_format entirely when json is false, instead of sending a
        // null field.
        using var request = new HttpRequestMessage(HttpMethod.Post, (_configuration["OpenAI:BaseUrl"] ?? "https://api.openai.com").TrimEnd('/') + "/v1/chat/completions")
        {
            Content = new StringContent(JsonSerializer.Serialize(corpo, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull }), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        using var response = await _httpClient.SendAsync(request);
        // The body is read before the status check so that it can be both logged and put into the
        // exception message on failure.
        var resposta = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("OpenAI API error: {Error}", resposta);
            throw new Exception($"Erro ao consultar OpenAI: {resposta}");
        }
        var r = JsonSerializer.Deserialize<OpenAIResponse>(resposta);
        return new RespostaIa(r?.choices?.FirstOrDefault()?.message?.content?.Trim() ?? "",
            r?.usage?.prompt_tokens ?? 0, r?.usage?.completion_tokens ?? 0, "OpenAI", selectedModel);
    }

    /// <summary>
    /// Holds only the envelope fields these methods read; other fields in the API response are
    /// ignored on deserialization.
    /// </summary>
    private class OpenAIResponse
    {
        public Choice[] choices { get; set; }
        public Usage usage { get; set; }
    }

    private class Usage
    {
        public int prompt_tokens { get; set; }
        public int completion_tokens { get; set; }
        /// <summary>
        /// Deserialized but never read; cost and logs use prompt_tokens and completion_tokens
        /// instead.
        /// </summary>
        public int total_tokens { get; set; }
    }

    private class Choice
    {
        public Message message { get; set; }
        public string finish_reason { get; set; }
    }

    private class Message
    {
        public string content { get; set; }
    }

    /// <summary>
    /// The model's JSON object is expected to carry a single Transactions array;
    /// TrySalvageTruncatedJson's depth rules depend on this shape.
    /// </summary>
    private class StatementParseResult
    {
        public List<RawTransaction> Transactions { get; set; }
    }

    private class RawTransaction
    {
        // Tolerant converter so unreadable dates never throw; empty/null gets clamped.
        [JsonConverter(typeof(TolerantDateTimeConverter))]
        public DateTime Date { get; set; }
        public decimal Amount { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
    }

    private sealed class TolerantDateTimeConverter : JsonConverter<DateTime>
    {
        private static readonly string[] Formats = new[]
        {
            "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ",
            "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "MM/dd/yyyy", "yyyy/MM/dd"
        };

        /// <summary>
        /// Never throws for a date token. Null, blank or unparseable input returns
        /// DateTime.MinValue, which the caller's 1900 lower bound later filters out.
        /// </summary>
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return DateTime.MinValue;

            if (reader.TokenType == JsonTokenType.String)
            {
                var raw = reader.GetString();
                if (string.IsNullOrWhiteSpace(raw)) return DateTime.MinValue;
                // The exact formats run before the invariant-culture TryParse, so an ambiguous
                // slash date is read day first (dd/MM/yyyy comes before MM/dd/yyyy). TryParse only
                // catches what the exact list rejects.
                if (DateTime.TryParseExact(raw, Formats, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var exact))
                    return exact;
                // AssumeLocal treats strings without an offset as local time, which is the
                // fallback for forms such as "March 5 2024" that no exact format matches.
                if (DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeLocal, out var parsed))
                    return parsed;
                return DateTime.MinValue;
            }

            // Numbers shouldn't appear, but be defensive.
            try { return reader.GetDateTime(); }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Writes a date-only string, so any time portion is dropped on serialization.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Best-effort salvage of a JSON payload truncated mid-stream (finish_reason="length").
    /// Walks the string tracking object/array depth (string-aware). Finds the last `}` that closed
    /// a top-level transaction object (depth==2 while the document root = {"Transactions": [...] at
    /// depth 1), then wraps everything up to and including that brace with `]}` and re-parses.
    /// Returns null if nothing usable can be salvaged.
    /// </summary>
    private StatementParseResult? TrySalvageTruncatedJson(string content, JsonSerializerOptions opts)
    {
        // Null is returned only for empty input; an input with no complete transaction yields an
        // empty list instead.
        if (string.IsNullOrEmpty(content)) return null;

        int depth = 0;
        int lastSafeClose = -1; // index of the latest `}` that closed a depth==2 object
        bool inString = false;
        bool escape = false;

        for (int i = 0; i < content.Length; i++)
        {
            char c = content[i];
            // A backslash inside a string sets escape, so the next character, such as an escaped
            // quote, cannot end the string or change depth.
            if (escape) { escape = false; continue; }
            if (inString)
            {
                if (c == '\\') { escape = true; continue; }
                if (c == '"') { inString = false; continue; }
                continue;
            }

            if (c == '"') { inString = true; continue; }
            // Braces and brackets inside strings never reach this point, so text like "Pag {ref}"
            // in a description does not disturb the depth count.
            if (c == '{' || c == '[') { depth++; continue; }
            if (c == '}' || c == ']')
            {
                depth--;
                // Depth is compared after decrementing. With root object depth 1, the array at 2
                // and each transaction at 3, closing a transaction brings depth back to 2.
                if (c == '}' && depth == 2)
                    lastSafeClose = i;
                continue;
            }
        }

        if (lastSafeClose < 0)
            return new StatementParseResult { Transactions = new List<RawTransaction>() };

        // Example: `{"Transactions":[{"Amount":5},{"Amo` has its last safe close after `5}`, so
        // the substring plus `]}` becomes `{"Transactions":[{"Amount":5}]}`, which parses to one
        // transaction.
        var trimmed = content.Substring(0, lastSafeClose + 1) + "]}";
        try
        {
            return JsonSerializer.Deserialize<StatementParseResult>(trimmed, opts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OPENAI] Salvage of truncated JSON failed");
            // A failed reparse degrades to an empty list, so the caller returns no transactions
            // instead of throwing.
            return new StatementParseResult { Transactions = new List<RawTransaction>() };
        }
    }
}
