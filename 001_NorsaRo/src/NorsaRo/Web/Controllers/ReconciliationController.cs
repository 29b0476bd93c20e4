/*
 * Serves as an authenticated web front end for bank-statement import and reconciliation,
 * forwarding each operation to a backend API through the named "API" HttpClient. Index builds the
 * import page from the user's accounts, their allowed import formats, premium/trial flags and the
 * import history. Upload, ShareTarget, ImportText and RetryPdfUpload push statement content to the
 * API and lead to Review with the returned import id. Review combines the imported transactions
 * with category suggestions and pending matches. The remaining actions relay single
 * reconciliation, discard, delete and lookup calls, answering with JSON, raw status codes or
 * redirects that carry TempData messages. Nearly every action first calls SetAuthHeader to attach
 * the user's bearer token to the shared client.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Helpers;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using System.Security.Claims;
using System.Text.Json;
using System.Net.Http.Headers;

namespace NorsaRo.Web.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user, so User.Claims is populated for the claim
    /// lookups in GetUsuarioId, SetAuthHeader and ProcessUploadedFile.
    /// </summary>
    [Authorize]
    public class ReconciliationController : Controller
    {
        /// <summary>
        /// Created once in the constructor and reused by every action on this instance.
        /// SetAuthHeader writes to its DefaultRequestHeaders, so the bearer token it sets applies
        /// to all later calls made through this client.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Kept so PremiumHelper can build its own authenticated client for premium-status checks,
        /// separate from _httpClient.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<ReconciliationController> _logger;

        public ReconciliationController(IHttpClientFactory httpClientFactory, ILogger<ReconciliationController> logger)
        {
            // Relative paths such as "api/Contas" used throughout resolve against this named
            // client's base address.
            _httpClient = httpClientFactory.CreateClient("API");
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        /// <summary>
        /// Reads the "UsuarioId" claim as a short. A missing claim, a non-numeric value or a value
        /// outside the short range, such as "40000", all yield 0 instead of throwing. Review uses
        /// the result for logging and as UsuarioId in pending-match requests.
        /// </summary>
        private short GetUsuarioId()
        {
            var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            return short.TryParse(claim?.Value, out var id) ? id : (short)0;
        }

        /// <summary>
        /// Gets the access token from session or claims and sets the Authorization header
        /// </summary>
        private void SetAuthHeader()
        {
            // Try to get token from session first
            var token = HttpContext.Session.GetString("AccessToken");

            // If not in session, try to get from claims
            if (string.IsNullOrEmpty(token))
            {
                // The session value takes priority. The claim is consulted only when the session
                // has no token or an empty one.
                token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;

                // Save to session if found in claims
                if (!string.IsNullOrEmpty(token))
                {
                    HttpContext.Session.SetString("AccessToken", token);
                }
            }

            // Set the Authorization header
            if (!string.IsNullOrEmpty(token))
            {
                // The header is placed on the client defaults rather than on a single request, so
                // every later _httpClient call in this action carries it.
                _httpClient.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);
            }
            else
            {
                // Only a warning is logged. The calling action continues, and its API calls go out
                // without a bearer token unless one was set earlier on this client.
                _logger.LogWarning("[AUTH] No AccessToken found in session or claims");
            }
        }

        /// <summary>
        /// Builds the import page. It loads the accounts and their formats into ViewBag, then the
        /// premium/trial flags, then the import history as the view model. A failure in the premium
        /// or history step is logged and degrades to defaults, so the page still renders.
        /// </summary>
        public async Task<IActionResult> Index(string returnUrl = null)
        {
            SetAuthHeader();

            ViewBag.ReturnUrl = returnUrl;

            // Fetch Contas
            var contasResponse = await _httpClient.GetAsync("api/Contas?activeOnly=true");
            // When the accounts call returns a non-success status, the list stays empty and the
            // page shows no accounts instead of an error.
            var contas = new List<ContaDTO>();
            if (contasResponse.IsSuccessStatusCode)
            {
                var json = await contasResponse.Content.ReadAsStringAsync();
                // Matching ignores case so camelCase JSON from the API maps onto the DTO
                // properties. A literal "null" body also becomes an empty list.
                contas = JsonSerializer.Deserialize<List<ContaDTO>>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<ContaDTO>();
            }
            var filteredContas = new List<ContaDTO>();
            // Maps each kept ContaId to the format names offered for that account. The view reads
            // it through ViewBag.ContasConfig.
            var contasConfig = new Dictionary<short, List<string>>();

            foreach (var conta in contas)
            {
                // Only accounts of type "C", "R" or "E" that are neither deleted nor shared are
                // offered. GetContas applies the same filter.
                if ((conta.ContaTipo == "C" || conta.ContaTipo == "R" || conta.ContaTipo == "E") && !conta.IsDeleted && !conta.IsShared)
                {
                    filteredContas.Add(conta);

                    // Determine available import formats
                    var bancoConfig = conta.Banco?.BancoImportacoes?.FirstOrDefault(c => c.ContaTipo == conta.ContaTipo);
                    List<string> availableFormats;

                    // bancoConfig is the first import setting of the account's bank whose
                    // ContaTipo equals the account's own. A null Banco or null settings list
                    // yields null, which selects the default list below. Example: Formatos " OFX,
                    // ,CSV" splits, trims and drops blanks to ["OFX", "CSV"].
                    if (bancoConfig != null && !string.IsNullOrEmpty(bancoConfig.Formatos))
                    {
                        // Format stored as comma-separated string (e.g., "OFX,CSV,PDF")
                        availableFormats = bancoConfig.Formatos.Split(',')
                            .Select(f => f.Trim())
                            .Where(f => f.Length > 0)
                            .ToList();
                    }
                    else
                    {
                        // Default fallback if no config exists
                        availableFormats = new List<string> { "OFX", "CSV", "PDF" };
                    }

                    // CSV stays on offer only when the matching bank setting has a non-blank
                    // CsvLayout. So an account with no setting at all gets ["OFX", "PDF"] from the
                    // default, because bancoConfig is null and CSV is removed.
                    bool hasCsvLayout = bancoConfig != null && !string.IsNullOrWhiteSpace(bancoConfig.CsvLayout);
                    if (!hasCsvLayout)
                    {
                        // The comparison ignores case, so "csv" or "Csv" entries are removed as
                        // well.
                        availableFormats = availableFormats
                            .Where(f => !f.Equals("CSV", StringComparison.OrdinalIgnoreCase))
                            .ToList();
                    }

                    // Dictionary.Add throws on a repeated key. Two kept accounts with the same
                    // ContaId in the API response would therefore end the action with an
                    // exception.
                    contasConfig.Add(conta.ContaId, availableFormats);
                }
            }

            // Only the filtered accounts reach the view. The unfiltered list is not exposed.
            ViewBag.Contas = filteredContas;
            ViewBag.ContasConfig = contasConfig;

            // Check premium + trial status for engagement banner (G3-A) and premium gating (Property 7)
            try
            {
                // Uses a client built from the factory and the current User, not _httpClient, so
                // the bearer header set above is not involved in this check.
                var premiumHttpClient = PremiumHelper.CreateAuthenticatedClient(_httpClientFactory, User);
                var premiumStatus = await PremiumHelper.GetPremiumStatusAsync(premiumHttpClient);
                
                // The three flags are copied only when HasPremiumFeatures is true, with a null
                // TrialDaysRemaining shown as 0. A null status or false falls back to non-premium
                // values.
                if (premiumStatus?.HasPremiumFeatures == true)
                {
                    ViewBag.IsPremium = premiumStatus.IsPremium;
                    ViewBag.IsTrialActive = premiumStatus.IsTrial;
                    ViewBag.TrialDaysRemaining = premiumStatus.TrialDaysRemaining ?? 0;
                }
                else
                {
                    ViewBag.IsPremium = false;
                    ViewBag.IsTrialActive = false;
                    ViewBag.TrialDaysRemaining = 0;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the premium check, whether network or deserialization, sets the
                // same non-premium defaults so the banner and gating logic still have values.
                _logger.LogWarning(ex, "[RECONCILIATION] Error checking premium/trial for engagement");
                ViewBag.IsPremium = false;
                ViewBag.IsTrialActive = false;
                ViewBag.TrialDaysRemaining = 0;
            }

            // Fetch Import History
            var imports = new List<OfxImportDTO>();
            // The history is wrapped separately, so a failure here leaves an empty list and still
            // renders the page with the account data gathered above.
            try
            {
                _logger.LogInformation("[RECONCILIATION] Fetching imports from API...");
                var historyResponse = await _httpClient.GetAsync("api/OFX/Imports");
                _logger.LogInformation("[RECONCILIATION] API Response Status: {StatusCode}", historyResponse.StatusCode);

                if (historyResponse.IsSuccessStatusCode)
                {
                    var json = await historyResponse.Content.ReadAsStringAsync();
                    _logger.LogInformation("[RECONCILIATION] API Response JSON length: {Length}", json.Length);
                    imports = JsonSerializer.Deserialize<List<OfxImportDTO>>(json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<OfxImportDTO>();
                    _logger.LogInformation("[RECONCILIATION] Received {Count} imports from API", imports.Count);
                    // Logs one line per import with its id, user, account and file name.
                    foreach (var imp in imports)
                    {
                        _logger.LogInformation("[RECONCILIATION]   - Import #{Id}: UsuarioId={UsuarioId}, Conta={Conta}, File={File}",
                            imp.OfxImportId, imp.UsuarioId, imp.ContaNome, imp.FileName);
                    }
                }
                else
                {
                    _logger.LogWarning("[RECONCILIATION] API returned error: {Status}", historyResponse.StatusCode);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[RECONCILIATION] Error fetching imports history for Index");
            }

            // The import history list is the view model. Accounts, formats and premium flags
            // travel in ViewBag.
            return View(imports);
        }

        /// <summary>
        /// Accepts either a freshly posted file or the path of a file previously saved by
        /// ShareTarget. In both cases it hands off to ProcessUploadedFile, which ends in a
        /// redirect.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Upload(IFormFile file, short contaId, string? llmModel, string? tempFilePath, string? originalFileName)
        {
            // A contaId of 0 or below means no source account was chosen. The action rejects it
            // before touching any file.
            if (contaId <= 0)
            {
                TempData["Error"] = "Selecione a conta de origem antes de importar o extrato.";
                return RedirectToAction("Index");
            }

            // Handle Share Target flow where file is already saved
            if (!string.IsNullOrEmpty(tempFilePath) && IsAppTempFile(tempFilePath) && System.IO.File.Exists(tempFilePath))
            {
                // Share-target branch. The path is used only if IsAppTempFile accepts it and the
                // file still exists. This branch does not delete the file. When originalFileName
                // is null, "shared_file" has no extension, so ProcessUploadedFile sees extension
                // "" and sends application/octet-stream.
                return await ProcessUploadedFile(tempFilePath, originalFileName ?? "shared_file", contaId, llmModel);
            }

            // Reached only when no usable tempFilePath was given. A missing or zero-byte upload is
            // rejected here.
            if (file == null || file.Length == 0)
            {
                TempData["Error"] = "Por favor, selecione um arquivo";
                return RedirectToAction("Index");
            }

            // Save to temp location
            var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + Path.GetExtension(file.FileName));
            // The temp name is a new GUID plus the original extension, the same shape
            // IsAppTempFile accepts. The using block closes the write stream before
            // ProcessUploadedFile reopens the file for reading.
            using (var fs = new FileStream(tempPath, FileMode.Create))
            {
                await file.CopyToAsync(fs);
            }

            try
            {
                // ProcessUploadedFile disposes its own read stream before returning, so the file
                // is closed by the time the finally block runs.
                return await ProcessUploadedFile(tempPath, file.FileName, contaId, llmModel);
            }
            finally
            {
                // Removes the temp copy after processing, whether the upload succeeded, redirected
                // with an error or threw.
                System.IO.File.Delete(tempPath);
            }
        }

        /// <summary>
        /// Accepts a path only if its directory, after full-path normalization, equals the system
        /// temp directory exactly (ordinal comparison) and its name without extension parses as a
        /// Guid. With temp "/tmp/": "/tmp/&lt;guid&gt;.ofx" passes, "/tmp/sub/&lt;guid&gt;.ofx" and
        /// "/tmp/report.ofx" fail.
        /// </summary>
        private static bool IsAppTempFile(string path)
        {
            try
            {
                var fullPath = Path.GetFullPath(path);
                // GetTempPath ends with a separator while GetDirectoryName does not, so the
                // trailing separator is trimmed for the comparison to match.
                var tempDir = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(Path.GetDirectoryName(fullPath), tempDir, StringComparison.Ordinal)
                    && Guid.TryParse(Path.GetFileNameWithoutExtension(fullPath), out _);
            }
            catch (Exception)
            {
                // Path.GetFullPath throws on malformed paths. Any such path is treated as not one
                // of this app's temp files.
                return false;
            }
        }

        /// <summary>
        /// Sends the saved file to the API's upload endpoint with its own request message and
        /// token. A returned import id leads to Review. Every other outcome ends in a redirect to
        /// Index, usually with an error in TempData.
        /// </summary>
        private async Task<IActionResult> ProcessUploadedFile(string filePath, string fileName, short contaId, string? llmModel)
        {
            try
            {
                // The extension comes from the original file name, not from the temp path, and is
                // lowercased so ".OFX" and ".ofx" are treated alike.
                var extension = Path.GetExtension(fileName).ToLower();
                _logger.LogInformation("[UPLOAD] ProcessUploadedFile called - FilePath: {Path}, FileName: {FileName}, Extension: {Extension}, ContaId: {ContaId}",
                    filePath, fileName, extension, contaId);

                // PDF files are turned away before any API call, with a message pointing to OFX,
                // CSV or pasted text.
                if (extension == ".pdf")
                {
                    TempData["Error"] = "Importação de PDF foi descontinuada. Use OFX ou CSV, ou cole o extrato na aba \"Colar Extrato (IA)\".";
                    return RedirectToAction("Index");
                }

                // Main OFX Import Flow (non-PDF)

                // Use token from session, falling back to claims
                var token = HttpContext.Session.GetString("AccessToken");
                // The same session-then-claims lookup as SetAuthHeader, except that a token found
                // in the claims is not written back to the session.
                if (string.IsNullOrEmpty(token))
                {
                    token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
                }
                // Without a token the method redirects without setting TempData, so the user sees
                // no error message.
                if (string.IsNullOrEmpty(token))
                {
                    _logger.LogWarning("[UPLOAD] No token found in session");
                    return RedirectToAction("Index");
                }

                // Create HTTP request message instead of using DefaultRequestHeaders
                var request = new HttpRequestMessage(HttpMethod.Post, "api/OFX/Upload");
                // The token goes on this request only, leaving _httpClient's default headers
                // unchanged.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // Use a fresh stream for each call (File.OpenRead, NOT the IFormFile stream)
                var form = new MultipartFormDataContent();
                // `using var` keeps the stream open until the method returns, which is after
                // SendAsync has read it into the multipart body.
                using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                var streamContent = new StreamContent(fileStream);

                // IMPORTANT: Must match the extension and content type for ASP.NET validation
                string contentType = "application/octet-stream";
                // Only ".ofx" and ".csv" get specific content types. Anything else, including an
                // empty extension, stays application/octet-stream.
                if (extension == ".ofx") contentType = "application/x-ofx";
                if (extension == ".csv") contentType = "text/csv";

                streamContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);

                // The file is sent under the part name "file" with the original file name. contaId
                // goes as a text part.
                form.Add(streamContent, "file", fileName);
                form.Add(new StringContent(contaId.ToString()), "contaId");
                // The llmModel part is left out entirely when the value is null or empty.
                if (!string.IsNullOrEmpty(llmModel))
                {
                    form.Add(new StringContent(llmModel), "llmModel");
                }

                request.Content = form;

                using var response = await _httpClient.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var result = JsonSerializer.Deserialize<OfxUploadResultDTO>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // A success status whose body deserializes to null falls through to the Index
                    // redirect with no message.
                    if (result != null)
                    {
                        return RedirectToAction("Review", new { ofxImportId = result.OfxImportId });
                    }
                }
                else
                {
                    var error = await response.Content.ReadAsStringAsync();
                    // The raw response body is shown to the user, whatever its format.
                    TempData["Error"] = $"Erro ao processar arquivo: {error}";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error uploading file");
                TempData["Error"] = $"Erro ao processar arquivo: {ex.Message}";
            }

            // Shared exit for every path that did not return a Review redirect.
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Accepts both GET and POST. On a GET, or when no file is bound, nothing is saved and the
        /// user simply lands on Index.
        /// </summary>
        [HttpPost]
        [HttpGet] // Receive share target intent
        public async Task<IActionResult> ShareTarget(IFormFile file)
        {
            // Saves the shared file under a GUID temp name and stores its path and original name
            // in TempData for the next request. Upload accepts such a path as tempFilePath after
            // IsAppTempFile checks it.
            if (file != null && file.Length > 0)
            {
                var tempPath = Path.Combine(Path.GetTempPath(),
                    Guid.NewGuid().ToString() + Path.GetExtension(file.FileName));
                using (var fs = new FileStream(tempPath, FileMode.Create))
                {
                    await file.CopyToAsync(fs);
                }

                TempData["SharedFilePath"] = tempPath;
                TempData["SharedFileName"] = file.FileName;
                _logger.LogInformation("[SHARE TARGET] Received file {File}, saved to {Path}",
                    file.FileName, tempPath);
            }

            return RedirectToAction("Index");
        }

        /// <summary>
        /// Sends pasted statement text to the API's AI parser for premium users and goes to Review
        /// with the new import id. Validation and the premium check happen before any parse request
        /// is made.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ImportText(short contaId, string textContent, string? llmModel = null)
        {
            if (contaId <= 0)
            {
                TempData["Error"] = "Selecione a conta de origem antes de importar.";
                return RedirectToAction("Index");
            }

            // Whitespace-only text counts as empty and is rejected.
            if (string.IsNullOrWhiteSpace(textContent))
            {
                TempData["Error"] = "Conteúdo para interpretação está vazio.";
                return RedirectToAction("Index");
            }

            // Premium gate: Colar Extrato (IA) is a Premium-only import method
            var (aiImportAllowed, premiumStatus) = await IsAiImportAllowedAsync();
            if (!aiImportAllowed)
            {
                // No error message is set when the status reports an expired trial. Either way the
                // user is sent to the paywall URL built for "ai-import".
                if (premiumStatus?.TrialExpirado != true) TempData["Error"] = "Colar Extrato com IA é um recurso Premium. Assine para usar.";
                return Redirect(PremiumHelper.PaywallUrl(premiumStatus, "ai-import"));
            }

            try
            {
                SetAuthHeader();

                // Serialized by PostAsJsonAsync with camelCase property names. A null llmModel is
                // sent as JSON null.
                var request = new
                {
                    contaId,
                    textContent,
                    llmModel
                };

                var response = await _httpClient.PostAsJsonAsync("api/OFX/ParseAiText", request);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var result = JsonSerializer.Deserialize<OfxUploadResultDTO>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (result != null)
                    {
                        // The success text reports TotalTransactions from the API result.
                        TempData["Success"] = $"Sucesso! IA identificou {result.TotalTransactions} novas transações.";
                        return RedirectToAction("Review", new { ofxImportId = result.OfxImportId });
                    }
                }
                else
                {
                    var error = await response.Content.ReadAsStringAsync();
                    // Prefers the "message" field of a JSON error body and falls back to the raw
                    // body. For example, {"message":"Limit reached"} shows only "Limit reached".
                    var message = TryExtractApiMessage(error) ?? error;
                    TempData["Error"] = message;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error importing text via IA");
                TempData["Error"] = $"Erro ao processar: {ex.Message}";
            }

            return RedirectToAction("Index");
        }

        /// <summary>
        /// Returns whether AI import is allowed, together with the status it fetched. A null status
        /// or a false HasPremiumFeatures gives false. If the status call throws, premiumStatus is
        /// still null, so ImportText's TrialExpirado check sees null and sets the premium message.
        /// </summary>
        private async Task<(bool Allowed, PremiumStatusDTO? Status)> IsAiImportAllowedAsync()
        {
            PremiumStatusDTO? premiumStatus = null;
            try
            {
                var client = PremiumHelper.CreateAuthenticatedClient(_httpClientFactory, User);
                premiumStatus = await PremiumHelper.GetPremiumStatusAsync(client);
                return (premiumStatus?.HasPremiumFeatures ?? false, premiumStatus);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[RECONCILIATION] Error checking premium for AI import gate");
            }
            return (false, premiumStatus);
        }

        /// <summary>
        /// Builds the review page for one import. The steps run in order: categories, review
        /// transactions, accounts, import info, then per-transaction suggestions and pending
        /// matches. A failed categories call only logs. A failed review call redirects to Index.
        /// </summary>
        public async Task<IActionResult> Review(int ofxImportId)
        {
            _logger.LogInformation("[REVIEW] Loading review for import {ImportId}", ofxImportId);
            SetAuthHeader();

            // Fetch categorias for category/subcategory selects
            try
            {
                // Here the user id is used only for the log line. The categories request itself
                // does not include it.
                var usuarioId = GetUsuarioId();
                _logger.LogInformation("[REVIEW] Fetching categories for UsuarioId: {UsuarioId}", usuarioId);
                var catResponse = await _httpClient.GetAsync($"api/Categorias?activeOnly=true");
                _logger.LogInformation("[REVIEW] Categories API Response: {Status}", catResponse.StatusCode);

                // On failure, ViewBag.CategoriasJson and ViewBag.Categorias stay unset.
                if (catResponse.IsSuccessStatusCode)
                {
                    var json = await catResponse.Content.ReadAsStringAsync();
                    // Both the raw JSON and the deserialized list are handed to the view.
                    ViewBag.CategoriasJson = json;
                    ViewBag.Categorias = JsonSerializer.Deserialize<List<CategoriaDTO>>(json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    _logger.LogInformation("[REVIEW] Loaded categories JSON length: {Length}", json.Length);
                }
                else
                {
                    var err = await catResponse.Content.ReadAsStringAsync();
                    _logger.LogWarning("[REVIEW] Failed to load categories: {Status} - {Error}", catResponse.StatusCode, err);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading categories");
            }

            // From here on, any exception or a non-success review response ends in a redirect to
            // Index with an error message.
            try
            {
                var response = await _httpClient.GetAsync($"api/OFX/Review/{ofxImportId}");
                _logger.LogInformation("[REVIEW] API response status: {StatusCode}", response.StatusCode);

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var result = JsonSerializer.Deserialize<OfxUploadResultDTO>(json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // Count is nullable here, so a null result or a null transaction list logs an
                    // empty count instead of throwing.
                    _logger.LogInformation("[REVIEW] Loaded {Count} transactions", result?.Transactions?.Count);
                    // Sent as UsuarioId in every pending-match request below.
                    var usuarioId = GetUsuarioId();

                    // Fetch Contas for the picker
                    var contasResponse = await _httpClient.GetAsync($"api/Contas?activeOnly=true");
                    // When this call fails, ViewBag.Contas and ViewBag.ContasJson stay unset.
                    if (contasResponse.IsSuccessStatusCode)
                    {
                        var contasJson = await contasResponse.Content.ReadAsStringAsync();
                        ViewBag.ContasJson = contasJson;
                        ViewBag.Contas = JsonSerializer.Deserialize<List<ContaDTO>>(contasJson,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<ContaDTO>();
                    }

                    // Fetch OFX Import info to get ContaId
                    var importResponse = await _httpClient.GetAsync($"api/OFX/Import/{ofxImportId}");
                    _logger.LogInformation("[REVIEW] Import API response: {Status}", importResponse.StatusCode);

                    // The import's ContaId is needed for the match lookup. When this call fails,
                    // the whole suggestion and match loop is skipped and fallback values are set.
                    if (importResponse.IsSuccessStatusCode)
                    {
                        var importJson = await importResponse.Content.ReadAsStringAsync();
                        _logger.LogInformation("[REVIEW] Import JSON: {Json}", importJson);

                        var importInfo = JsonSerializer.Deserialize<OfxImportDTO>(importJson,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                        // A null importInfo or missing account leaves ContaId 0, which later makes
                        // every match lookup skip.
                        ViewBag.ContaId = importInfo?.ContaId ?? 0;

                        // Get category suggestions for each transaction
                        if (result?.Transactions != null)
                        {
                            _logger.LogInformation("[REVIEW] Fetching categorization suggestions for {Count} transactions", result.Transactions.Count);

                            // Runs sequentially, making up to two API calls per transaction
                            // (suggest, then match). A review of 50 transactions can issue 100
                            // requests before the page renders.
                            foreach (var transaction in result.Transactions)
                            {
                                try
                                {
                                    // The text sent for categorization falls back from Description
                                    // to Memo to an empty string.
                                    var request = new
                                    {
                                        Descricao = transaction.Description ?? transaction.Memo ?? "",
                                        Valor = transaction.Amount
                                    };

                                    // JsonSerializer.Serialize with default options keeps the
                                    // PascalCase names Descricao and Valor in the request body.
                                    var suggestionResponse = await _httpClient.PostAsync(
                                        "api/Categorization/Suggest",
                                        new StringContent(JsonSerializer.Serialize(request), System.Text.Encoding.UTF8, "application/json"));

                                    if (suggestionResponse.IsSuccessStatusCode)
                                    {
                                        var suggestionsJson = await suggestionResponse.Content.ReadAsStringAsync();
                                        // The raw suggestions JSON is stored on the transaction
                                        // for the view. It is deserialized here only to count
                                        // entries for the log.
                                        transaction.CategorySuggestions = suggestionsJson;

                                        var suggestions = JsonSerializer.Deserialize<List<object>>(suggestionsJson);
                                        _logger.LogInformation("[REVIEW] Found {Count} suggestions for '{Description}'",
                                            suggestions?.Count ?? 0, transaction.Memo);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed suggestion call is logged and the loop continues
                                    // with the match lookup for the same transaction.
                                    _logger.LogWarning(ex, "[REVIEW] Error getting suggestions for transaction: {Description}", transaction.Memo);
                                }

                                // Find pending EFITO matches for the transaction
                                try
                                {
                                    var contaId = importInfo?.ContaId ?? 0;
                                    // ContaId is the same for every transaction, so when it is 0
                                    // the match lookup is skipped for all of them.
                                    if (contaId <= 0) continue;

                                    // Match window: amount ±5%, date ±3 days
                                    var absAmount = Math.Abs(transaction.Amount);
                                    // The amount window is 5% of the absolute amount on each side.
                                    // Example: Amount -200 gives tolerance 10, ValorMin -210 and
                                    // ValorMax -190.
                                    var tolerance = absAmount * 0.05m;
                                    var valorMin = transaction.Amount - tolerance;
                                    var valorMax = transaction.Amount + tolerance;
                                    if (valorMin > valorMax) { var tmp = valorMin; valorMin = valorMax; valorMax = tmp; }

                                    // The date window is three days either side and keeps the time
                                    // of day. A transaction on the 10th searches from the 7th to
                                    // the 13th.
                                    var dateMin = transaction.Date.AddDays(-3);
                                    var dateMax = transaction.Date.AddDays(3);

                                    // Serialized with default options, so the API receives
                                    // PascalCase names such as ValorMin and DateMax.
                                    var matchRequest = new
                                    {
                                        UsuarioId = usuarioId,
                                        ContaId = contaId,
                                        ValorMin = valorMin,
                                        ValorMax = valorMax,
                                        DateMin = dateMin,
                                        DateMax = dateMax
                                    };

                                    var matchResponse = await _httpClient.PostAsync(
                                        "api/OFX/FindPendingMatches",
                                        new StringContent(JsonSerializer.Serialize(matchRequest), System.Text.Encoding.UTF8, "application/json"));

                                    if (matchResponse.IsSuccessStatusCode)
                                    {
                                        var matchJson = await matchResponse.Content.ReadAsStringAsync();
                                        // As with suggestions, the raw match JSON is kept on the
                                        // transaction, and the count is used only for logging.
                                        transaction.PendingMatchesJson = matchJson;

                                        var matches = JsonSerializer.Deserialize<List<object>>(matchJson);
                                        if (matches != null && matches.Count > 0)
                                        {
                                            _logger.LogInformation("[REVIEW] Found {Count} pending match(es) for OFX transaction '{Memo}' on {Date:dd/MM/yyyy}",
                                                matches.Count, transaction.Memo, transaction.Date);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed match lookup affects only this transaction. The
                                    // loop goes on with the next one.
                                    _logger.LogWarning(ex, "[REVIEW] Error finding pending matches for transaction: {Memo}", transaction.Memo);
                                }
                            }
                        }

                        // "Conta OFX" is shown when the import info lacks an account name.
                        ViewBag.ContaNome = importInfo?.ContaNome ?? "Conta OFX";
                        _logger.LogInformation("[REVIEW] ContaId set to: {ContaId}, ContaNome set to: {ContaNome}", importInfo?.ContaId ?? 0, importInfo?.ContaNome ?? "Conta OFX");
                    }
                    else
                    {
                        _logger.LogWarning("[REVIEW] Failed to get import info, status: {Status}", importResponse.StatusCode);
                        // The same fallbacks as for a missing name, so the view always receives
                        // ContaId and ContaNome.
                        ViewBag.ContaId = 0;
                        ViewBag.ContaNome = "Conta OFX";
                    }

                    // The model can still be null if the review body was the JSON literal null.
                    return View(result);
                }

                // Non-success review status: the body is logged and the user gets a generic
                // message on Index.
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("[REVIEW] API error: {Status} - {Error}", response.StatusCode, error);

                TempData["Error"] = "Erro ao carregar transações OFX";
                return RedirectToAction("Index");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[REVIEW] Error loading OFX review");
                TempData["Error"] = $"Erro ao carregar transações: {ex.Message}";
                return RedirectToAction("Index");
            }
        }

        /// <summary>
        /// Links one imported transaction to an existing movimentacao and answers with a JSON
        /// success flag and message instead of a redirect.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Reconcile(int ofxTransactionId, decimal movimentacaoId)
        {
            SetAuthHeader();

            try
            {
                var request = new
                {
                    ofxTransactionId = ofxTransactionId,
                    movimentacaoId = movimentacaoId
                };

                var json = JsonSerializer.Serialize(request);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                // On failure the API's response body is passed back inside the message unchanged.
                var response = await _httpClient.PostAsync($"api/OFX/Reconcile", content);

                if (response.IsSuccessStatusCode)
                {
                    return Json(new { success = true, message = "Conciliação realizada com sucesso!" });
                }

                var error = await response.Content.ReadAsStringAsync();
                return Json(new { success = false, message = $"Erro: {error}" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reconciling transaction");
                return Json(new { success = false, message = $"Erro: {ex.Message}" });
            }
        }

        /// <summary>
        /// Lists past imports on its own page, falling back to an empty list with ViewBag.Error
        /// instead of redirecting when the API fails.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> History()
        {
            // Classic history page is superseded by the v2 reconciliation Imports screen.
            if (Infrastructure.UiV2ViewLocationExpander.IsV2(HttpContext))
                return RedirectToAction(nameof(Index));

            // Runs only for the non-v2 UI, after the redirect check above.
            SetAuthHeader();

            try
            {
                var response = await _httpClient.GetAsync($"api/OFX/Imports");

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var imports = JsonSerializer.Deserialize<List<OfxImportDTO>>(json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<OfxImportDTO>();

                    return View(imports);
                }

                ViewBag.Error = "Erro ao carregar histórico de importações";
                return View(new List<OfxImportDTO>());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[HISTORY] Error loading import history");
                ViewBag.Error = $"Erro ao carregar histórico: {ex.Message}";
                return View(new List<OfxImportDTO>());
            }
        }

        /// <summary>
        /// Deletes one import through an HTTP DELETE and reports the outcome through TempData on
        /// the redirect to Index.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> DeleteImport(int ofxImportId)
        {
            SetAuthHeader();

            try
            {
                var response = await _httpClient.DeleteAsync($"api/OFX/Imports/{ofxImportId}");

                if (response.IsSuccessStatusCode)
                {
                    TempData["Success"] = "Importação deletada com sucesso!";
                }
                else
                {
                    TempData["Error"] = "Erro ao deletar importação";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DELETE] Error deleting import");
                TempData["Error"] = $"Erro ao deletar: {ex.Message}";
            }

            return RedirectToAction("Index");
        }

        /// <summary>
        /// The attribute route makes this action reachable at "DeleteImportsBulk" instead of
        /// through the conventional controller/action route. It expects a JSON array of ints in the
        /// body, and success or failure is returned as JSON.
        /// </summary>
        [HttpPost]
        [Route("DeleteImportsBulk")]
        public async Task<IActionResult> DeleteImportsBulk([FromBody] List<int> ofxImportIds)
        {
            SetAuthHeader();

            try
            {
                // A null or missing body logs a count of 0. The null list is still forwarded
                // as-is.
                _logger.LogInformation("[BULK DELETE PROXY] Received {Count} IDs to delete", ofxImportIds?.Count ?? 0);

                var response = await _httpClient.PostAsJsonAsync("api/OFX/Imports/BulkDelete", ofxImportIds);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<JsonElement>();
                    // Uses the API's "message" when present. If the response root is not an
                    // object, or the message is not a string, the JsonElement accessor throws and
                    // the catch below reports failure.
                    var message = result.TryGetProperty("message", out var msgProp)
                        ? msgProp.GetString()
                        : "Importações deletadas com sucesso!";

                    return Json(new { success = true, message = message });
                }

                var errorResponse = await response.Content.ReadAsStringAsync();
                _logger.LogWarning("[BULK DELETE PROXY] API Error: {Status} - {Error}", response.StatusCode, errorResponse);

                return Json(new { success = false, message = "Erro ao deletar importações: " + errorResponse });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[BULK DELETE PROXY] Exception");
                return Json(new { success = false, message = $"Erro ao deletar: {ex.Message}" });
            }
        }

        /// <summary>
        /// Proxy endpoint for QuickReconcile - forwards request to API with authentication
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> QuickReconcile([FromBody] QuickReconcileRequest request)
        {
            // The body is forwarded unchanged. There is no try/catch, so a network failure
            // propagates as an unhandled exception.
            SetAuthHeader();

            var response = await _httpClient.PostAsJsonAsync("api/OFX/QuickReconcile", request);

            if (response.IsSuccessStatusCode)
            {
                // Success returns an empty 200, discarding whatever body the API sent.
                return Ok();
            }

            // The API's status code and body are relayed as they are, labelled as JSON regardless
            // of their actual format.
            return new ContentResult
            {
                StatusCode = (int)response.StatusCode,
                Content = await response.Content.ReadAsStringAsync(),
                ContentType = "application/json"
            };
        }

        [HttpPost]
        public async Task<IActionResult> Discard([FromBody] DiscardRequest request)
        {
            // Same relay pattern as QuickReconcile: the body goes through unchanged, success
            // returns an empty 200, and failure mirrors the API status and body.
            SetAuthHeader();

            var response = await _httpClient.PostAsJsonAsync("api/OFX/Discard", request);

            if (response.IsSuccessStatusCode)
            {
                return Ok();
            }

            return new ContentResult
            {
                StatusCode = (int)response.StatusCode,
                Content = await response.Content.ReadAsStringAsync(),
                ContentType = "application/json"
            };
        }


        /// <summary>
        /// Returns the API's JSON for a category's subcategories. On failure only the status code
        /// is returned, without the API's body.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetSubcategorias(short categoriaId)
        {
            SetAuthHeader();

            var response = await _httpClient.GetAsync($"api/Subcategorias/ByCategoria/{categoriaId}");

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                return Content(json, "application/json");
            }

            return StatusCode((int)response.StatusCode);
        }

        [HttpGet]
        public async Task<IActionResult> GetFaturasProxy(short cartaoId)
        {
            try
            {
                // The body is read before the status is checked so it can be both logged and
                // relayed on error. Exceptions become a 500 with a Message field.
                SetAuthHeader();
                _logger.LogInformation("[PROXY] Fetching api/Cartoes/{CartaoId}/Faturas", cartaoId);
                var response = await _httpClient.GetAsync($"api/Cartoes/{cartaoId}/Faturas");
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("[PROXY] Error {Status}: {Content}", response.StatusCode, content);
                    return StatusCode((int)response.StatusCode, content);
                }
                
                return Content(content, "application/json");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PROXY] Exception fetching invoices");
                return StatusCode(500, new { Message = ex.Message });
            }
        }

        /// <summary>
        /// Creates a transfer between two accounts from an imported transaction, then discards that
        /// transaction from the review with a reason. Validation and API errors return 400 with
        /// text, and success returns JSON.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ReconcileAsTransfer([FromBody] ReconcileAsTransferRequest request)
        {
            try
            {
                SetAuthHeader();

                _logger.LogInformation("[RECONCILE TRANSFER] Request received. ModelState.IsValid: {IsValid}", ModelState.IsValid);
                
                // Model-state errors are checked before the null check. Each error message is
                // joined with "; " into the 400 text.
                if (!ModelState.IsValid)
                {
                    var errors = string.Join("; ", ModelState.Values.SelectMany(x => x.Errors).Select(x => x.ErrorMessage));
                    _logger.LogWarning("[RECONCILE TRANSFER] ModelState Errors: {Errors}", errors);
                    return BadRequest($"Model validation failed: {errors}");
                }
                
                if (request == null)
                {
                    _logger.LogError("[RECONCILE TRANSFER] Request object is NULL");
                    return BadRequest("Request is null or invalid JSON");
                }

                _logger.LogInformation("[RECONCILE TRANSFER] From {Origin} To {Dest}, Value: {Amount}", request.ContaOrigemId, request.ContaDestinoId, Math.Abs(request.Amount));

                // Ensure amount is positive for the transfer
                var amount = Math.Abs(request.Amount);
                
                // Description defaults to "Transferência". An Installments value of 0 or less
                // becomes 1 before the cast to short.
                var transferRequest = new 
                {
                    Date = request.Date,
                    Amount = amount,
                    ContaOrigemId = request.ContaOrigemId,
                    ContaDestinoId = request.ContaDestinoId,
                    Description = request.Description ?? "Transferência",
                    Memo = request.Memo,
                    Installments = (short)(request.Installments > 0 ? request.Installments : 1),
                    OfxTransactionId = request.OfxTransactionId
                };

                var response = await _httpClient.PostAsJsonAsync("api/Movimentacoes/Transferencia", transferRequest);
                
                // If the transfer fails, the API body is returned in a 400 and the discard step
                // below does not run.
                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    _logger.LogError("[RECONCILE TRANSFER] Error: {Error}", error);
                    return BadRequest($"Erro ao criar transferência: {error}");
                }

                _logger.LogInformation("[RECONCILE TRANSFER] Transfer created successfully");

                // Mark as Reconciled
                var reconcileResponse = await _httpClient.PostAsJsonAsync("api/OFX/Discard", new { ofxTransactionId = request.OfxTransactionId, reason = "Reconciled as transfer" });
                
                // Both outcomes report success because the transfer already exists. A failed
                // discard only changes the message text.
                if (reconcileResponse.IsSuccessStatusCode)
                {
                    return Json(new { success = true, message = "Transferência criada com sucesso!" });
                }
                
                return Json(new { success = true, message = "Transferência criada" }); 
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[RECONCILE TRANSFER] Exception");
                return BadRequest($"Erro: {ex.Message}");
            }
        }

        /// <summary>
        /// Settles a card invoice for the given month using an imported transaction. CartaoId and
        /// FaturaMesAno appear in both the URL path and the body.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ReconcileAsInvoicePayment([FromBody] ReconcileAsInvoicePaymentRequest request)
        {
            try
            {
                // A null request throws when its properties are read, and the catch turns that
                // into a JSON failure.
                SetAuthHeader();
                
                var apiRequest = new
                {
                    ContaCartaoId = request.CartaoId,
                    MesAno = request.FaturaMesAno,
                    OfxTransactionId = request.OfxTransactionId,
                    Description = "Conciliado via Revisão OFX"
                };

                var response = await _httpClient.PostAsJsonAsync($"api/Cartoes/{request.CartaoId}/Faturas/{request.FaturaMesAno}/PagarComOFX", apiRequest);

                if (response.IsSuccessStatusCode)
                {
                    return Json(new { success = true, message = "Pagamento de fatura conciliado com sucesso!" });
                }

                var error = await response.Content.ReadAsStringAsync();
                return Json(new { success = false, message = $"Erro ao conciliar pagamento: {error}" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reconciling invoice payment");
                return Json(new { success = false, message = $"Erro: {ex.Message}" });
            }
        }

        /// <summary>
        /// Reopens a password-protected PDF saved earlier in the temp directory and extracts its
        /// text. It then stores the password on the account on a best-effort basis and sends the
        /// text to the AI parser. The answer is JSON with the Review URL, or a 400/500 with a
        /// Message.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> RetryPdfUpload(int contaId, string password, string tempPdfPath)
        {
            // Sanitize password: Trim whitespace to prevent common copy-paste issues
            password = password?.Trim();

            // Null or empty paths are rejected first. IsAppTempFile then limits reads to
            // GUID-named files directly in the temp directory, and the existence check comes last.
            if (string.IsNullOrEmpty(tempPdfPath) || !IsAppTempFile(tempPdfPath) || !System.IO.File.Exists(tempPdfPath))
            {
                return BadRequest(new { Message = "Arquivo temporário expirou ou não existe. Por favor, envie o arquivo novamente." });
            }

            // 1. Verify file existence on our side
            var fileInfo = new System.IO.FileInfo(tempPdfPath);
            _logger.LogInformation("[RETRY] Path: {Path}, Size: {Size}, PwdLen: {PwdLen}", tempPdfPath, fileInfo.Length, password?.Length);
            
            // A zero-byte file is rejected before PdfPig tries to parse it.
            if (fileInfo.Length == 0)
            {
                 return BadRequest(new { Message = "Arquivo temporário vazio. Tente enviar novamente." });
            }

            // 2. Perform Stateless extraction: Open -> Read -> Dispose
            var sb = new System.Text.StringBuilder();
            try
            {
                // PdfPig opens the stream with the trimmed password. A wrong or missing password
                // surfaces as PdfDocumentEncryptedException, caught below.
                using (var stream = new FileStream(tempPdfPath, FileMode.Open, FileAccess.Read))
                using (var pdfDoc = UglyToad.PdfPig.PdfDocument.Open(stream, new UglyToad.PdfPig.ParsingOptions { Password = password }))
                {
                    int numberOfPages = pdfDoc.NumberOfPages;
                    _logger.LogInformation("[RETRY] PDF unlocked. Pages: {Pages}", numberOfPages);

                    foreach (var page in pdfDoc.GetPages())
                    {
                        // Each page's text is appended on its own line, in page order.
                        sb.AppendLine(page.Text);
                    }
                }
                // Stream and PdfDocument are now disposed, file is unlocked on disk.

                // 3a. Save successfully used password to account for future reliability (Auto-Sync)
                try 
                {
                    // This is the first SetAuthHeader call in this action, so the account read and
                    // every later API call carry the token.
                    SetAuthHeader(); 
                    var getContaResponse = await _httpClient.GetAsync($"api/Contas/{contaId}");
                    if (getContaResponse.IsSuccessStatusCode)
                    {
                        // Read-modify-write: the full account is fetched, only
                        // ContaSenhaDesbloqueioExtrato is changed, and it is PUT back. The PUT
                        // result is not checked, and any exception here is logged without stopping
                        // the import.
                        var contaToUpdate = await getContaResponse.Content.ReadFromJsonAsync<ContaDTO>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (contaToUpdate != null)
                        {
                            contaToUpdate.ContaSenhaDesbloqueioExtrato = password;
                            await _httpClient.PutAsJsonAsync($"api/Contas/{contaId}", contaToUpdate);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to save password during retry but proceeding.");
                }

                // 3b. Process with API
                var text = sb.ToString();
                // When no page yields any text, the action returns 400 without calling the parser.
                if (string.IsNullOrWhiteSpace(text))
                {
                    return BadRequest(new { Message = "Não foi possível extrair texto do PDF." });
                }

                // Send to OFX Parser
                var aiRequest = new { contaId, textContent = text };
                // Unlike ImportText, this sends no llmModel and performs no premium check.
                var response = await _httpClient.PostAsJsonAsync("api/OFX/ParseAiText", aiRequest);

                if (response.IsSuccessStatusCode)
                {
                     var json = await response.Content.ReadFromJsonAsync<OfxUploadResultDTO>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                     if (json != null)
                     {
                         // Returns the Review URL in a JSON body instead of issuing a redirect.
                         return Ok(new { success = true, redirectUrl = Url.Action("Review", new { ofxImportId = json.OfxImportId }) });
                     }
                }

                var error = await response.Content.ReadAsStringAsync();
                var apiMessage = TryExtractApiMessage(error) ?? $"Erro na IA: {error}";
                return BadRequest(new { Message = apiMessage });
            }
            catch (UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException)
            {
                return BadRequest(new { Message = "Senha incorreta." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RetryPdfUpload");
                 return StatusCode(500, new { Message = ex.Message });
            }
        }
        /// <summary>
        /// Supplies the same filtered account list as Index, reduced to value/text pairs. An API
        /// failure or exception yields an empty JSON array.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GetContas()
        {
            try
            {
                SetAuthHeader();
                var contasResponse = await _httpClient.GetAsync($"api/Contas?activeOnly=true");
                
                if (!contasResponse.IsSuccessStatusCode)
                {
                    return Json(new List<object>());
                }

                var json = await contasResponse.Content.ReadAsStringAsync();
                var contas = JsonSerializer.Deserialize<List<ContaDTO>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<ContaDTO>();
                
                // Filter matching Index method
                var simplerContas = contas
                                  .Where(c => (c.ContaTipo == "C" || c.ContaTipo == "R" || c.ContaTipo == "E") && !c.IsDeleted && !c.IsShared)
                                  .Select(c => new { value = c.ContaId, text = c.ContaDes })
                                  .ToList();

                return Json(simplerContas);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching accounts for Smart Drag & Drop");
                return Json(new List<object>());
            }
        }
        /// <summary>
        /// Tries to extract a human-readable message from an API response body that is a JSON payload.
        /// Returns null when the body is not JSON or has no "message" field — callers should fall back
        /// to the original response body.
        /// </summary>
        private static string? TryExtractApiMessage(string? body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            var trimmed = body.TrimStart();
            // Skips parsing for bodies that are not JSON objects, such as plain text or a JSON
            // array, so they fall back to the raw body.
            if (!trimmed.StartsWith('{')) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                // The property lookup is case-sensitive and needs a string value. {"Message":"x"}
                // or {"message":42} both return null.
                if (doc.RootElement.TryGetProperty("message", out var messageEl) &&
                    messageEl.ValueKind == JsonValueKind.String)
                {
                    return messageEl.GetString();
                }
            }
            catch (JsonException)
            {
                // Not valid JSON — fall back to raw body
            }
            // Also reached when the body is an object without a string "message", or when it fails
            // to parse as JSON.
            return null;
        }
    }
}
