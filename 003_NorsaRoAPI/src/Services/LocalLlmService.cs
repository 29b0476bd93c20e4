/*
 * Turns the free text of a bank statement into transaction DTOs by sending a prompt to a local
 * language-model server over HTTP, and also forwards generic prompts to the same server. Both
 * public methods first call EnderecoAsync, which reads the server address, bearer token, endpoint
 * path and model from the Parametros table, falls back to configuration and built-in defaults, and
 * validates the combined URL. ParseStatementTextAsync builds either the caller's custom prompt or
 * a default Portuguese instruction prompt, posts it with streaming off, reads the Message field of
 * the reply, cuts out the JSON array and maps each row with a parseable date to an
 * OfxTransactionDTO. ResponderAsync sends the prompt unchanged and wraps the trimmed message in a
 * RespostaIa.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models.DTOs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using NorsaRo.API.Helpers;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// Talks to a server that accepts a JSON body with model, prompt, stream and temperature and
    /// replies with JSON carrying a Message string; the injected HttpClient and database context
    /// are shared by both public methods.
    /// </summary>
    public class LocalLlmService : IAIService
    {
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;
        private readonly ILogger<LocalLlmService> _logger;
        /// <summary>
        /// Used only by EnderecoAsync to read the LOCAL_LLM_* rows of Parametros.
        /// </summary>
        private readonly AlvaVanContext _context;

        public LocalLlmService(HttpClient httpClient, IConfiguration configuration, ILogger<LocalLlmService> logger, AlvaVanContext context)
        {
            _httpClient = httpClient;
            _configuration = configuration;
            _logger = logger;
            _context = context;
        }

        /// <summary>
        /// Reads only the metadata keys LlmModel, BankPrompt, BankName and AccountType. Returns an
        /// empty list when the model sends no message; configuration errors, HTTP failures,
        /// timeouts and malformed JSON all surface as exceptions.
        /// </summary>
        public async Task<List<OfxTransactionDTO>> ParseStatementTextAsync(string text, Dictionary<string, string>? metadata = null)
        {
            // LlmModel is passed only when present; null lets EnderecoAsync choose the database
            // model or the built-in default.
            var (apiUrl, token, model) = await EnderecoAsync(metadata != null && metadata.ContainsKey("LlmModel") ? metadata["LlmModel"] : null);

            _logger.LogInformation($"[LOCAL LLM] Preparing to send text ({text.Length} chars) to {apiUrl}");

            // Prepare Prompt
            string finalPrompt = "";

            if (metadata != null && metadata.ContainsKey("BankPrompt"))
            {
                // Use Custom Prompt Provided by Backend
                var customInstruction = metadata["BankPrompt"];
                
                // Every {text} placeholder is replaced by the statement, e.g. "Extraia: {text}"
                // becomes "Extraia: " followed by the statement; without a placeholder the
                // statement is appended after a fixed label.
                if (customInstruction.Contains("{text}"))
                {
                    finalPrompt = customInstruction.Replace("{text}", text);
                }
                else
                {
                    finalPrompt = customInstruction + "\n\nTEXTO DO EXTRATO:\n" + text;
                }
                
                _logger.LogInformation($"[LOCAL LLM] Using Full Custom Prompt ({finalPrompt.Length} chars)");
            }
            else
            {
                // Fallback: Build Default Prompt
                var contextInfo = new System.Text.StringBuilder();
                contextInfo.AppendLine("Você é um especialista em conciliação bancária.");
                
                if (metadata != null && metadata.ContainsKey("BankName"))
                    contextInfo.AppendLine($"O extrato pertence ao banco: **{metadata["BankName"]}**.");
                
                if (metadata != null && metadata.ContainsKey("AccountType"))
                    contextInfo.AppendLine($"Tipo de conta: **{metadata["AccountType"]}**.");

                // Gives the model a reference date so it can infer the year of short dates such as
                // 21/12, as instruction 3 asks.
                contextInfo.AppendLine($"Data de Referência (Hoje): {DateTimeHelper.Now:dd/MM/yyyy}.");

                // The keys shown in the JSON example (Data, Descricao, Valor, Documento) must
                // match LlmTransactionResult, which reads the reply; the doubled braces produce
                // literal braces inside the interpolated string.
                finalPrompt = $"{contextInfo}\n" + 
                              $"Abaixo está o texto extraído de um extrato bancário (PDF/Texto). O texto pode conter cabeçalhos, rodapés e quebras de linha irregulares.\n" +
                              $"SUA TAREFA:\n" +
                              $"1. Identificar transações financeiras no texto.\n" +
                              $"2. Ignorar saldos, cabeçalhos de fatura e totais.\n" +
                              $"3. Se a data estiver incompleta (ex: 21/12), use o contexto de vencimento ou a data de referência para inferir o ano correto (priorize datas passadas próximas).\n" +
                              $"4. Retorne APENAS um JSON puro contendo uma lista de objetos.\n\n" +
                              $"Formato do JSON:\n" +
                              $"[\n" +
                              $"  {{ \"Data\": \"dd/MM/yyyy\", \"Descricao\": \"...\", \"Valor\": -99.90, \"Documento\": \"...\" }}\n" +
                              $"]\n\n" +
                              $"TEXTO DO EXTRATO:\n{text}";
            }

            _logger.LogInformation($"[LOCAL LLM] Sending to {apiUrl} with model {model}");

            // { "model": "...", "prompt": "...", "stream": false, "temperature": 0.0 }
            var payload = new { 
                model = model, 
                prompt = finalPrompt, 
                stream = false, 
                temperature = 0.0 
            };
            // Default serializer options keep the anonymous property names as written, so the body
            // keys are model, prompt, stream and temperature; stream false asks for one complete
            // reply.
            var jsonPayload = JsonSerializer.Serialize(payload);
            var content = new StringContent(jsonPayload, System.Text.Encoding.UTF8, "application/json");

            // Save for debugging
            try { 
                File.WriteAllText(@"c:\Csharp\norsaro\last_llm_request.json", jsonPayload); 
            } catch {}

            // Headers
            _httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // The request is cancelled if no reply arrives within two minutes; the resulting
            // exception reaches the catch below and is rethrown.
            _httpClient.Timeout = TimeSpan.FromMinutes(2); 

            try
            {
                var response = await _httpClient.PostAsync(apiUrl, content);
                
                // On a non-success status the body is logged, written to a file and thrown inside
                // an Exception; the outer catch logs it a second time before rethrowing.
                if (!response.IsSuccessStatusCode)
                {
                    var statusErr = await response.Content.ReadAsStringAsync();
                    _logger.LogError($"[LOCAL LLM] API Error {response.StatusCode}: {statusErr}");
                    
                    try {
                        File.WriteAllText(@"d:\Csharp\norsaro\last_llm_error.txt", $"Status: {response.StatusCode}\nError: {statusErr}");
                    } catch {}

                    throw new Exception($"Erro na API do LLM ({response.StatusCode}): {statusErr}");
                }

                var responseRaw = await response.Content.ReadAsStringAsync();
                _logger.LogInformation($"[LOCAL LLM] Raw Response: {responseRaw}");

                // Save response for debugging
                try { File.WriteAllText(@"d:\Csharp\norsaro\last_llm_response.json", responseRaw); } catch {}
                
                // Only Message is read, case-insensitively, so "message" also matches; a reply
                // with no such field yields an empty list rather than an error.
                var result = System.Text.Json.JsonSerializer.Deserialize<LocalLlmResponse>(responseRaw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                
                if (string.IsNullOrWhiteSpace(result?.Message))
                {
                    _logger.LogWarning("[LOCAL LLM] Received empty message from LLM");
                    return new List<OfxTransactionDTO>();
                }

                // Cleanup JSON (Robust Extraction)
                var jsonContent = result.Message;
                
                // Robust extraction: Find the first '[' and the last ']'
                // This ignores any "Thinking" text or commentary outside the array.
                int arrayStart = jsonContent.IndexOf('[');
                // Example: "Pensando... [{...}] fim" is cut to "[{...}]", from the first '[' to
                // the last ']', dropping any text the model writes around the array.
                int arrayEnd = jsonContent.LastIndexOf(']');

                // Requires both brackets, with ']' after '['; otherwise the text is only stripped
                // of markdown code fences and trimmed.
                if (arrayStart >= 0 && arrayEnd > arrayStart)
                {
                    jsonContent = jsonContent.Substring(arrayStart, arrayEnd - arrayStart + 1);
                }
                else
                {
                    // Fallback to markdown stripping if no array brackets found
                     jsonContent = jsonContent.Replace("```json", "")
                                              .Replace("```", "")
                                              .Trim();
                }

                // Valor is decimal and the default number handling is strict, so a quoted value
                // such as "-99,90" throws JsonException; an absent Valor becomes 0.
                var transactions = JsonSerializer.Deserialize<List<LlmTransactionResult>>(jsonContent, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                var ofxTx = new List<OfxTransactionDTO>();
                if (transactions != null)
                {
                    foreach (var t in transactions)
                    {
                        // Rows whose Data fails to parse are dropped silently. dd/MM/yyyy is
                        // tried first regardless of culture; other formats fall back to the
                        // current culture.
                        if (DateTime.TryParseExact(t.Data, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dt)
                            || DateTime.TryParse(t.Data, out dt))
                        {
                            // Type follows the sign of Valor: -99.90 gives DEBIT, while 0 and
                            // positive amounts give CREDIT. A new GUID is made per row, so parsing
                            // the same statement twice yields different IDs.
                            ofxTx.Add(new OfxTransactionDTO
                            {
                                TransactionId = Guid.NewGuid().ToString(), // LLM doesn't provide ID usually
                                Date = dt,
                                Amount = t.Valor,
                                Description = t.Descricao ?? "Sem descrição",
                                Memo = t.Documento ?? "",
                                Type = t.Valor < 0 ? "DEBIT" : "CREDIT", // Simple logic for parser
                                IsReconciled = false
                            });
                        }
                    }
                }

                _logger.LogInformation($"[LOCAL LLM] Successfully parsed {ofxTx.Count} transactions.");
                return ofxTx;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[LOCAL LLM] Critical error parsing text");
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Address, token and model of the local server: database parameters first, then settings.
        /// llmModel is the caller's LlmModel (an alias, a model name, or null for the default).
        /// </summary>
        private async Task<(string ApiUrl, string Token, string Model)> EnderecoAsync(string? llmModel)
        {
            // Configuration resolution
            var baseUrlParam = await _context.Parametros.FirstOrDefaultAsync(p => p.ParametroId == "LOCAL_LLM_BASE_URL");
            // Each setting is a separate query by ParametroId; a missing row or a null
            // ParametroValor falls through to the configuration value via ??.
            var tokenParam = await _context.Parametros.FirstOrDefaultAsync(p => p.ParametroId == "LOCAL_LLM_TOKEN");
            
            // Resolution order is the database row, then the LocalLlm:BaseUrl setting, then the
            // built-in default.
            var baseUrl = baseUrlParam?.ParametroValor ?? _configuration["LocalLlm:BaseUrl"] ?? "http://10.10.0.9:33489"; 
            
            var token = tokenParam?.ParametroValor ?? _configuration["LocalLlm:Token"];

            // Without a token the method throws before any HTTP call is made.
            if (string.IsNullOrEmpty(token))
            {
                _logger.LogError("[LOCAL LLM] Token not configured in database or appsettings");
                throw new InvalidOperationException("LOCAL_LLM_TOKEN not configured");
            }

            // Sanitize Base URL (remove trailing slash)
            string sanitizedBaseUrl = baseUrl?.Trim();
            if (string.IsNullOrEmpty(sanitizedBaseUrl))
            {
                 _logger.LogError("[LOCAL LLM] Base URL is empty");
                 throw new InvalidOperationException("LOCAL_LLM_BASE_URL cannot be empty");
            }
            
            if (sanitizedBaseUrl.EndsWith("/"))
            {
                // TrimEnd removes every trailing slash, e.g. "server:8080//" becomes
                // "server:8080", so joining with the path never doubles the slash.
                sanitizedBaseUrl = sanitizedBaseUrl.TrimEnd('/');
            }
            
            // Ensure scheme (http/https)
            if (!sanitizedBaseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && 
                !sanitizedBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                sanitizedBaseUrl = "http://" + sanitizedBaseUrl;
            }

            // Determine Model
            var modelParam = await _context.Parametros.FirstOrDefaultAsync(p => p.ParametroId == "LOCAL_LLM_MODEL");
            var endpointParam = await _context.Parametros.FirstOrDefaultAsync(p => p.ParametroId == "LOCAL_LLM_ENDPOINT");
            
            // Default Model
            string model = "phi4:14b"; 
            
            // 1. Check Metadata (Request Delegation Strategy)
            if (llmModel != null)
            {
                // Upper-casing makes the aliases case-insensitive, so "local_qwen" maps like
                // "LOCAL_QWEN". Any other value starting with LOCAL keeps the built-in default,
                // not the database model, and non-LOCAL values are passed on in their original
                // case.
                var requested = llmModel.ToUpper();
                // Map friendly names to actual Ollama model names
                if (requested == "LOCAL_QWEN") model = "qwen3:14b"; 
                else if (requested == "LOCAL_GEMMA") model = "gemma3:12b";
                else if (requested == "LOCAL_GPT_OSS") model = "gpt-oss:20b";
                else if (!requested.StartsWith("LOCAL")) model = llmModel; // Allow direct model name passthrough
            }
            // 2. Check Database Param (Global Fallback)
            else if (modelParam != null && !string.IsNullOrWhiteSpace(modelParam.ParametroValor))
            {
                // The database model is used only when no LlmModel was asked for.
                model = modelParam.ParametroValor;
            }

            // The path defaults to "/chat" when no LOCAL_LLM_ENDPOINT row exists; "api/generate"
            // is turned into "/api/generate", and an empty value leaves the URL as the bare base
            // address.
            var pathFragment = endpointParam?.ParametroValor ?? "/chat";
            
            // Ensure path starts with / if not empty
            if (!string.IsNullOrEmpty(pathFragment) && !pathFragment.StartsWith("/")) 
            {
                pathFragment = "/" + pathFragment;
            }
            
            // Combine: 
            string apiUrl = sanitizedBaseUrl + pathFragment;
            
            // Validate URL
            if (!Uri.TryCreate(apiUrl, UriKind.Absolute, out Uri? validatedUri))
            {
                 // Only the absolute-URI check matters here; the string itself is what gets
                 // returned and posted to.
                 _logger.LogError("[LOCAL LLM] Invalid API URL: '{Url}'", apiUrl);
                 throw new InvalidOperationException($"URL Inválida: {apiUrl}");
            }

            return (apiUrl, token, model);
        }

        /// <summary>
        /// modelo is resolved exactly like LlmModel, and temperatura is sent as the request
        /// temperature.
        /// </summary>
        public async Task<RespostaIa> ResponderAsync(string prompt, string? modelo = null, double temperatura = 0.2, int maxTokens = 2000,
            bool json = false, string? imagemBase64 = null, string? imagemMime = null)
        {
            // O servidor local só recebe texto: a imagem não vai, e o pedido de JSON já está no prompt.
            var (apiUrl, token, model) = await EnderecoAsync(modelo);
            // The Authorization header is set on this request alone, and both using declarations
            // dispose the request and response when the method returns.
            using var request = new HttpRequestMessage(HttpMethod.Post, apiUrl)
            {
                Content = new StringContent(JsonSerializer.Serialize(new { model, prompt, stream = false, temperature = temperatura }),
                    System.Text.Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            using var response = await _httpClient.SendAsync(request);
            var responseRaw = await response.Content.ReadAsStringAsync();
            // No logging happens here; the caller receives the status and the raw body in the
            // exception message.
            if (!response.IsSuccessStatusCode)
                throw new Exception($"Erro na API do LLM ({response.StatusCode}): {responseRaw}");
            var result = JsonSerializer.Deserialize<LocalLlmResponse>(responseRaw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A missing Message becomes an empty string; "Local" and the resolved model name are
            // passed along with the two zero arguments.
            return new RespostaIa(result?.Message?.Trim() ?? "", 0, 0, "Local", model);
        }

        /// <summary>
        /// Only the Message field of the server reply is mapped; any other fields are ignored.
        /// </summary>
        private class LocalLlmResponse
        {
            public string? Message { get; set; }
        }

        /// <summary>
        /// Property names match the Portuguese keys requested by the default prompt, and the
        /// case-insensitive options also accept lower-case keys such as "data".
        /// </summary>
        private class LlmTransactionResult
        {
            public string? Data { get; set; }
            public string? Descricao { get; set; }
            public decimal Valor { get; set; }
            public string? Documento { get; set; }
        }
    }
}
