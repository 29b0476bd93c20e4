/*
 * Receives webhook notifications from the Pluggy Open Finance service and administers how its bank
 * connectors link to local Banco rows. HandleWebhook checks a bearer secret from configuration and
 * an optional IP list, validates the required fields, copies the payload into a job and hands it
 * to the controller's webhook queue, answering before the job is processed. The three admin
 * webhook endpoints get an access token from the Pluggy client and call the remote API at the
 * address from PluggyBaseUrl. SyncConnectors and MapBancoManual store connector IDs on Banco rows
 * through the database context, in separate personal (PF) and business (PJ) slots, and
 * GetBancosForMapping lists active banks for that manual mapping.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using NorsaRo.API.Helpers;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.DTOs;
using Microsoft.Extensions.Options;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// PluggyController
    /// Handles Pluggy Open Finance integration
    /// - Webhook processing (NO payload logging for security)
    /// - Connector management and synchronization (name-based matching for existing/migrated banks)
    /// - Manual bank mapping
    /// </summary>
    public partial class PluggyController : ControllerBase
    {
        #region Webhook Management

        /// <summary>Pluggy:BaseUrl, as PluggyApiClient reads it (blank or missing = the public API host).</summary>
        private string PluggyBaseUrl =>
            string.IsNullOrWhiteSpace(_configuration["Pluggy:BaseUrl"]) ? "https://api.pluggy.ai" : _configuration["Pluggy:BaseUrl"]!;

        /// <summary>
        /// Webhook endpoint for Pluggy notifications (public, no authentication required)
        /// SECURITY: NEVER logs full webhook payload - only logs event metadata and masked identifiers
        /// </summary>
        [HttpPost("webhook")]
        [AllowAnonymous]
        public IActionResult HandleWebhook([FromBody] PluggyWebhookPayloadDTO payload)
        {
            // Fail-closed: never accept an open webhook in non-Development environments.
            // A blank secret in Staging/Production means misconfiguration (config drift) — a
            // forged event could drive reconciliation into settlement. Reject with a generic
            // 503 (no config detail in the response); the logger tag is safe.
            var webhookSecret = _configuration["Pluggy:WebhookSecret"];
            // An empty or missing Pluggy:WebhookSecret skips both the header check and the IP
            // check below; whether the request may go on then depends only on the hosting
            // environment.
            if (string.IsNullOrEmpty(webhookSecret))
            {
                // Outside Development this returns before any payload field is read, so no job is
                // queued; in Development the request falls through to field validation with only a
                // warning logged.
                if (!_env.IsDevelopment())
                {
                    _logger.LogError("[PLUGGY WEBHOOK] ⛔ Rejected: WebhookSecret não configurado fora de Development (config drift?). IP {IP}",
                        HttpContext.Connection.RemoteIpAddress);
                    return StatusCode(StatusCodes.Status503ServiceUnavailable,
                        new { error = "Webhook unavailable: server misconfigured" });
                }
                _logger.LogWarning("[PLUGGY WEBHOOK] ⚠️ No WebhookSecret configured — aceitando em ambiente {Env}. Set Pluggy:WebhookSecret.",
                    _env.EnvironmentName);
            }
            else
            {
                // Validate the Authorization header against the configured secret
                var authHeader = Request.Headers["Authorization"].FirstOrDefault();
                // The header must equal "Bearer " plus the secret exactly; the comparison is
                // ordinal, so with secret abc the value "Bearer abc" passes while "bearer abc" or
                // "Bearer abc " is rejected.
                var expectedAuth = "Bearer " + webhookSecret;
                if (string.IsNullOrEmpty(authHeader) ||
                    !string.Equals(authHeader, expectedAuth, StringComparison.Ordinal))
                {
                    // Only the remote address is logged, never the received header value.
                    _logger.LogWarning("[PLUGGY WEBHOOK] ⛔ Rejected: Invalid or missing Authorization header from IP {IP}",
                        HttpContext.Connection.RemoteIpAddress);
                    return Unauthorized(new { error = "Invalid webhook authorization" });
                }

                // Optional IP whitelist check (Pluggy's actual webhook server IPs)
                var clientIp = HttpContext.Connection.RemoteIpAddress?.ToString();
                // The Pluggy:AllowedIPs section is bound to a string array; when it is absent or
                // empty, the IP check is skipped and the bearer check alone admits the request.
                var allowedIps = _configuration.GetSection("Pluggy:AllowedIPs").Get<string[]>();
                // Addresses are matched as text, exactly as ToString renders the remote address,
                // so configured entries must use that same form; a null remote address gives a
                // null clientIp, which fails any non-empty list.
                if (allowedIps != null && allowedIps.Length > 0 && !allowedIps.Contains(clientIp))
                {
                    _logger.LogWarning("[PLUGGY WEBHOOK] ⛔ Rejected: IP {IP} not in whitelist", clientIp);
                    return Unauthorized(new { error = "IP not allowed" });
                }

                // Reached only when a secret is configured and both the header and the IP check
                // passed.
                _logger.LogInformation("[PLUGGY WEBHOOK] ✅ Authorization verified from IP {IP}", clientIp);
            }

            // Validate required fields — ItemId is optional for connector/status_updated
            if (string.IsNullOrEmpty(payload.Event))
            {
                // Event is checked first because the ItemId rule below depends on the event name.
                _logger.LogWarning("[PLUGGY WEBHOOK] ⛔ Rejected: Missing required fields (Event)");
                return BadRequest(new { error = "Missing required Event" });
            }

            // Every event except connector/status_updated needs an ItemId: item/updated without
            // one gets 400, while connector/status_updated without one goes on and is queued with
            // a null ItemId.
            if (payload.Event != "connector/status_updated" && string.IsNullOrEmpty(payload.ItemId))
            {
                _logger.LogWarning("[PLUGGY WEBHOOK] ⛔ Rejected: Missing required fields (ItemId) for event {Event}", payload.Event);
                return BadRequest(new { error = "Missing required ItemId" });
            }

            // SECURITY: Log only event metadata (NEVER full payload)
            _logger.LogInformation("[PLUGGY WEBHOOK] 📥 Received: Event={Event}, ItemId={ItemId}, EventId={EventId}",
                payload.Event, SecurityHelper.MaskToken(payload.ItemId ?? ""), payload.EventId);

            // Build lightweight job object (safe for queue serialization)
            var job = new PluggyWebhookJob
            {
                Event = payload.Event,
                EventId = payload.EventId,
                ItemId = payload.ItemId,
                AccountId = payload.AccountId,
                Error = payload.Error ?? payload.ErrorDetails?.Message,

                // Capture event-specific data for logging (webhook discovery)
                TriggeredBy = payload.TriggeredBy,
                ClientUserId = payload.ClientUserId,
                TransactionsCount = payload.TransactionsCount,
                TransactionsMinDate = payload.TransactionsMinDate,
                CreatedTransactionsLink = payload.CreatedTransactionsLink,
                TransactionIds = payload.TransactionIds,
                ConnectorId = payload.ConnectorId,
                ConnectorStatus = payload.Data?.Status, // Extract status from Data object
                ReceivedAt = DateTime.UtcNow
            };

            // Enqueue for background processing — ACK Pluggy immediately
            var enqueued = _webhookQueue.Enqueue(job);

            // A false result from Enqueue means the job was not queued; the 503 tells the sender
            // the event was not accepted, so it is not lost silently behind a 200.
            if (!enqueued)
            {
                _logger.LogWarning("[PLUGGY WEBHOOK] ⚠️ Queue full — event {Event} may be retried by Pluggy", payload.Event);
                return StatusCode(StatusCodes.Status503ServiceUnavailable,
                    new { error = "Webhook queue full, retry later" });
            }

            // The empty 200 is sent as soon as the job is queued; whatever happens when the job is
            // processed later cannot change this response.
            return Ok();
        }

        /// <summary>
        /// Register webhook with Pluggy (admin endpoint to register/update webhook URL)
        /// Registers for all relevant item lifecycle and connector status events.
        /// Pass eventType="all" to register for all supported events, or a specific event name.
        /// </summary>
        [HttpPost("admin/register-webhook")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<IActionResult> RegisterWebhook([FromBody] PluggyRegisterWebhookDTO request)
        {
            try
            {
                // Only this URL and EventType are taken from the request; the Authorization header
                // sent with each registration comes from configuration.
                var webhookUrl = request.WebhookUrl;

                // A null or empty URL returns 400 before any access token is requested.
                if (string.IsNullOrEmpty(webhookUrl))
                {
                    return BadRequest(new { error = "webhookUrl is required" });
                }

                if (!webhookUrl.StartsWith("https://"))
                {
                    return BadRequest(new { error = "Pluggy requires HTTPS URLs" });
                }

                _logger.LogInformation("[PLUGGY] Registering webhook URL: {Url}", webhookUrl);

                // The token is sent as the X-API-KEY header on every registration request below.
                var accessToken = await _pluggyClient.GetAccessTokenAsync();

                // A new HttpClient is created for this call and disposed when the method returns;
                // its base address uses the same Pluggy:BaseUrl fallback as the other admin
                // endpoints.
                using var httpClient = new HttpClient();
                httpClient.BaseAddress = new Uri(PluggyBaseUrl);
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", accessToken);

                // Include webhook authentication header if configured
                var webhookSecret = _configuration["Pluggy:WebhookSecret"];
                // The Authorization value built here is the same string HandleWebhook compares
                // against, so deliveries carrying these headers pass that check; after the secret
                // changes, the webhooks must be registered again or incoming calls get 401.
                var customHeaders = new Dictionary<string, string>();
                // With no secret the dictionary stays empty, and headers is sent as null rather
                // than as an empty object.
                if (!string.IsNullOrEmpty(webhookSecret))
                {
                    customHeaders["Authorization"] = $"Bearer {webhookSecret}";
                    _logger.LogInformation("[PLUGGY] Including Authorization header in webhook registration");
                }

                // Determine which events to register
                var eventsToRegister = !string.IsNullOrEmpty(request.EventType) && request.EventType != "all"
                    ? new[] { request.EventType }
                    : new[]
                    {
                        "item/created",
                        "item/updated",
                        "item/deleted",
                        "item/error",
                        "item/waiting_user_input",
                        "item/login_succeeded",
                        "connector/status_updated",
                        "transactions/created",
                        "transactions/updated",
                        "transactions/deleted"
                    };

                // Any EventType other than empty or "all" registers just that one name, without
                // checking it against the list; otherwise all ten listed events are registered.
                var results = new List<object>();
                var successCount = 0;
                var failCount = 0;

                // Each event gets its own request, and a rejected one does not stop the loop: 10
                // events with 2 rejected end with successCount 8 and failCount 2.
                foreach (var eventType in eventsToRegister)
                {
                    // The @ prefix lets the anonymous property use the C# keyword event as its
                    // name, so the JSON field is "event".
                    var requestBody = new
                    {
                        @event = eventType,
                        url = webhookUrl,
                        headers = customHeaders.Count > 0 ? customHeaders : null
                    };

                    // The relative path resolves against BaseAddress; a non-success status does
                    // not throw and is handled below, but a network failure throws into the catch
                    // and discards the results already collected.
                    var response = await httpClient.PostAsJsonAsync("/webhooks", requestBody);
                    // The body is read in both outcomes so it can be logged and returned per
                    // event.
                    var responseText = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        successCount++;
                        _logger.LogInformation("[PLUGGY] ✅ Webhook registered for event '{Event}': {Response}", eventType, responseText);
                        results.Add(new { @event = eventType, success = true, response = responseText });
                    }
                    else
                    {
                        failCount++;
                        _logger.LogError("[PLUGGY] ❌ Webhook registration failed for event '{Event}': {Status} - {Response}",
                            eventType, response.StatusCode, responseText);
                        // Failed entries also carry the numeric status, so the caller can tell the
                        // failures apart.
                        results.Add(new { @event = eventType, success = false, statusCode = (int)response.StatusCode, response = responseText });
                    }
                }

                // failCount 0 means every requested event was registered.
                if (failCount == 0)
                {
                    _logger.LogInformation("[PLUGGY] ✅ All {Count} webhooks registered successfully", successCount);
                    return Ok(new { success = true, registered = successCount, results });
                }
                else
                {
                    _logger.LogWarning("[PLUGGY] ⚠️ Webhook registration partial: {Success} OK, {Failed} failed", successCount, failCount);
                    // A partial failure still answers 200, with success true when at least one
                    // event registered; 0 of 10 registered gives success false with HTTP 200, so
                    // callers must read failed and results.
                    return Ok(new { success = successCount > 0, registered = successCount, failed = failCount, results });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error registering webhook");
                // The response stays generic; the exception details go only to the log.
                return StatusCode(500, new { error = "Internal error registering webhook" });
            }
        }

        /// <summary>
        /// List registered webhooks from Pluggy (admin endpoint)
        /// </summary>
        [HttpGet("admin/list-webhooks")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<IActionResult> ListWebhooks()
        {
            try
            {
                // Same token and X-API-KEY header scheme as RegisterWebhook.
                var accessToken = await _pluggyClient.GetAccessTokenAsync();

                using var httpClient = new HttpClient();
                httpClient.BaseAddress = new Uri(PluggyBaseUrl);
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", accessToken);

                // GET /webhooks returns whatever registrations exist for this API key.
                var response = await httpClient.GetAsync("/webhooks");

                var responseText = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // The body is parsed into a JsonElement and nested unchanged in the response;
                    // a success response that is not valid JSON throws here and ends in the 500
                    // branch.
                    var webhookList = JsonSerializer.Deserialize<JsonElement>(responseText);
                    return Ok(new { success = true, webhooks = webhookList });
                }
                else
                {
                    // The remote status code is passed through, with the raw remote body as
                    // details.
                    return StatusCode((int)response.StatusCode, new { error = "Failed to list webhooks", details = responseText });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error listing webhooks");
                // Unlike RegisterWebhook, the exception message is returned to the caller.
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Delete webhook from Pluggy (admin endpoint)
        /// </summary>
        [HttpDelete("admin/delete-webhook/{id}")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<IActionResult> DeleteWebhook(string id)
        {
            try
            {
                // Same token scheme as the other admin webhook endpoints.
                var accessToken = await _pluggyClient.GetAccessTokenAsync();

                using var httpClient = new HttpClient();
                httpClient.BaseAddress = new Uri(PluggyBaseUrl);
                httpClient.DefaultRequestHeaders.Add("X-API-KEY", accessToken);

                // The route id is placed into the path as given, with no check here; an unknown id
                // produces the remote error status handled below.
                var response = await httpClient.DeleteAsync($"/webhooks/{id}");

                var responseText = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("[PLUGGY] 🗑️ Webhook {Id} deleted", id);
                    // The deleted id is echoed back on success.
                    return Ok(new { success = true, deleted = id });
                }
                else
                {
                    // The remote status code and body are passed through as in ListWebhooks.
                    return StatusCode((int)response.StatusCode, new { error = "Failed to delete webhook", details = responseText });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error deleting webhook {Id}", id);
                return StatusCode(500, new { error = ex.Message });
            }
        }

        #endregion

        #region Connector Management

        /// <summary>
        /// Get all available bank connectors (Brazilian banks)
        /// </summary>
        [HttpGet("connectors")]
        public async Task<ActionResult<List<PluggyConnectorListItemDTO>>> GetConnectors()
        {
            try
            {
                // The full connector list is fetched from the Pluggy client on every call; nothing
                // is cached here.
                var connectors = await _pluggyClient.GetConnectorsAsync();

                // Keeps connectors that are not sandbox (a null IsSandbox counts as not sandbox,
                // since only true is excluded), whose country is BR or unset, and whose type is a
                // personal or business bank, sorted by name: Country null, Type PERSONAL_BANK is
                // kept, while any other Type is dropped.
                var brConnectors = connectors
                    .Where(c => c.IsSandbox != true
                        && (c.Country == "BR" || string.IsNullOrEmpty(c.Country))
                        && (c.Type == "PERSONAL_BANK" || c.Type == "BUSINESS_BANK"))
                    .OrderBy(c => c.Name)
                    .ToList();

                return Ok(brConnectors);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error fetching connectors");
                // The response includes the exception message and its inner message for diagnosis.
                return StatusCode(500, new { error = "Erro ao buscar conectores Pluggy", details = ex.Message, inner = ex.InnerException?.Message });
            }
        }

        /// <summary>
        /// Sync bank connectors from Pluggy and map them to existing banks in database by NAME MATCHING
        /// </summary>
        [HttpPost("sync-connectors")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<ActionResult<PluggyBancoMappingResultDTO>> SyncConnectors()
        {
            try
            {
                _logger.LogInformation("[PLUGGY] Starting connector sync...");

                // The same connector source as GetConnectors, but filtered more loosely below.
                var connectors = await _pluggyClient.GetConnectorsAsync();

                // Filter BR connectors - no type filter, so personal and business connectors are both kept.
                // A bank can have two connectors: one personal (Login/senha) and one business (CNPJ/senha)
                var brConnectors = connectors
                    .Where(c => c.IsSandbox != true
                        && (c.Country == "BR" || string.IsNullOrEmpty(c.Country)))
                    .ToList();

                // All Bancos are loaded and tracked, active or not, so every edit in the loop is
                // written by the single SaveChangesAsync at the end.
                var bancos = await _context.Bancos.ToListAsync();

                var result = new PluggyBancoMappingResultDTO
                {
                    TotalConnectors = brConnectors.Count
                };

                // The loop edits the same in-memory list it searches, so a connector stored on a
                // banco earlier in the loop is found by ID for any later connector with that ID.
                foreach (var connector in brConnectors)
                {
                    // Only BUSINESS_BANK, in any letter case, counts as business; every other type
                    // that passed the filter goes to the PF slot.
                    var isBusinessConnector = string.Equals(connector.Type, "BUSINESS_BANK", StringComparison.OrdinalIgnoreCase);

                    // Check if already mapped (by connector ID — respects PF/PJ slots)
                    var existingByConnector = bancos.FirstOrDefault(b =>
                        b.PluggyConnectorId == connector.Id ||
                        b.PluggyConnectorIdPJ == connector.Id);

                    // A connector already stored in either slot of any banco is listed with WasNew
                    // false and only gets an empty logo filled; its slots and enabled flag are
                    // left unchanged.
                    if (existingByConnector != null)
                    {
                        if (string.IsNullOrEmpty(existingByConnector.LogoUrl) && !string.IsNullOrEmpty(connector.ImageUrl))
                        {
                            existingByConnector.LogoUrl = connector.ImageUrl;
                        }

                        result.Mapped.Add(new PluggyBancoMappedItemDTO
                        {
                            ConnectorId = connector.Id,
                            ConnectorName = connector.Name,
                            ImageUrl = connector.ImageUrl,
                            BancoId = existingByConnector.BancoId,
                            BancoNome = existingByConnector.BancoNome,
                            WasNew = false
                        });
                        continue;
                    }
                    // Name matching runs only for connectors not yet stored by ID, and a null
                    // result sends the connector to the unmapped list.
                    var existingByName = TryMatchBancoByName(bancos, connector.Name);

                    if (existingByName != null)
                    {
                        // Assign to the correct slot (PF or PJ) independently
                        if (isBusinessConnector)
                        {
                            // An occupied slot keeps its ID: when a second business connector
                            // matches the same banco, it is not stored but is still listed in
                            // Mapped with WasNew true.
                            if (!existingByName.PluggyConnectorIdPJ.HasValue)
                                existingByName.PluggyConnectorIdPJ = connector.Id;
                        }
                        else
                        {
                            // The PF slot follows the same rule, filled only while it is still
                            // empty.
                            if (!existingByName.PluggyConnectorId.HasValue)
                                existingByName.PluggyConnectorId = connector.Id;
                        }
                        // The banco is enabled for Pluggy even when the matching slot was already
                        // occupied.
                        existingByName.BancoPluggyHabilitado = true;

                        // An existing logo is never replaced; only an empty one takes the
                        // connector image.
                        if (string.IsNullOrEmpty(existingByName.LogoUrl) && !string.IsNullOrEmpty(connector.ImageUrl))
                        {
                            existingByName.LogoUrl = connector.ImageUrl;
                        }

                        result.Mapped.Add(new PluggyBancoMappedItemDTO
                        {
                            ConnectorId = connector.Id,
                            ConnectorName = connector.Name,
                            ImageUrl = connector.ImageUrl,
                            BancoId = existingByName.BancoId,
                            BancoNome = existingByName.BancoNome,
                            WasNew = true
                        });

                        _logger.LogInformation("[PLUGGY] ✅ Mapped: {Connector} ({Type}) → {Banco} (ID: {BancoId}, slot={Slot})",
                            connector.Name, connector.Type, existingByName.BancoNome, existingByName.BancoId,
                            isBusinessConnector ? "PJ" : "PF");
                    }
                    else
                    {
                        // Unmatched connectors change nothing in the database and are only
                        // reported for manual mapping.
                        result.Unmapped.Add(new PluggyBancoUnmappedItemDTO
                        {
                            ConnectorId = connector.Id,
                            ConnectorName = connector.Name,
                            ImageUrl = connector.ImageUrl,
                            Type = connector.Type,
                            Country = connector.Country
                        });
                    }
                }

                // Both counts come from the lists: 12 connectors with 9 mapped give MappedCount 9
                // and SkippedCount 3.
                result.MappedCount = result.Mapped.Count;
                result.SkippedCount = result.Unmapped.Count;

                // One save writes every slot, flag and logo change; an exception before this
                // point, including from the remote fetch, leaves the database unchanged.
                await _context.SaveChangesAsync();

                _logger.LogInformation("[PLUGGY] 🏦 Connector sync complete: {Mapped} mapped, {Unmapped} unmapped out of {Total}",
                    result.MappedCount, result.SkippedCount, result.TotalConnectors);

                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error syncing connectors");
                // The message joins a fixed prefix with the exception message.
                return StatusCode(500, new
                {
                    error = "Erro ao sincronizar conectores: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Manually map a Pluggy connector ID to an existing Banco
        /// </summary>
        [HttpPost("map-banco")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<IActionResult> MapBancoManual([FromBody] PluggyMapBancoManualDTO request)
        {
            try
            {
                // IsPj chooses the business slot; false means the personal slot.
                _logger.LogInformation("[PLUGGY] Manual banco mapping: ConnectorId={ConnectorId} → BancoId={BancoId} (slot={Slot})",
                    request.ConnectorId, request.BancoId, request.IsPj ? "PJ" : "PF");

                // A missing BancoId returns 404 before the connector is checked.
                var banco = await _context.Bancos.FirstOrDefaultAsync(b => b.BancoId == request.BancoId);
                if (banco == null)
                {
                    return NotFound(new { error = "Banco não encontrado" });
                }

                // Validate: ConnectorId not already mapped to another banco
                var existingMapping = await _context.Bancos.FirstOrDefaultAsync(b =>
                    b.PluggyConnectorId == request.ConnectorId ||
                    b.PluggyConnectorIdPJ == request.ConnectorId);
                // The conflict only applies when the connector sits on a different banco; mapping
                // it again to the same banco passes, so moving connector 201 from banco 5's PF
                // slot with IsPj true leaves 201 in both slots.
                if (existingMapping != null && existingMapping.BancoId != request.BancoId)
                {
                    _logger.LogWarning("[PLUGGY] ConnectorId {ConnectorId} already mapped to BancoId {ExistingBancoId}",
                        request.ConnectorId, existingMapping.BancoId);
                    return Conflict(new { error = $"Conector já mapeado para banco '{existingMapping.BancoNome}'" });
                }

                // The chosen slot is overwritten even if it held another connector ID, and the
                // other slot is left as it was.
                if (request.IsPj)
                    banco.PluggyConnectorIdPJ = request.ConnectorId;
                else
                    banco.PluggyConnectorId = request.ConnectorId;

                // The banco is enabled for Pluggy whatever its previous flag was.
                banco.BancoPluggyHabilitado = true;

                // The slot and flag are written in one save.
                await _context.SaveChangesAsync();

                _logger.LogInformation("[PLUGGY] ✅ Manual mapping saved: ConnectorId={ConnectorId} ({Slot}) → {BancoNome} (ID: {BancoId})",
                    request.ConnectorId, request.IsPj ? "PJ" : "PF", banco.BancoNome, banco.BancoId);

                // Only the bank name is returned; the caller already sent the IDs.
                return Ok(new { success = true, bancoNome = banco.BancoNome });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error mapping banco manually");
                // The exception message is appended to the error returned to the caller.
                return StatusCode(500, new { error = "Erro ao mapear banco: " + ex.Message });
            }
        }

        #endregion

        #region Bank List for Mapping

        /// <summary>
        /// Get all bancos for manual mapping dropdown
        /// </summary>
        [HttpGet("bancos")]
        public async Task<IActionResult> GetBancosForMapping()
        {
            // Only active banks (BancoStatus true) are returned, sorted by name, and the
            // projection runs in the query so only these columns are read; a slot with no
            // connector is returned as null.
            var bancos = await _context.Bancos
                .Where(b => b.BancoStatus)
                .OrderBy(b => b.BancoNome)
                .Select(b => new
                {
                    Id = b.BancoId,
                    Nome = b.BancoNome,
                    LogoUrl = b.LogoUrl,
                    PluggyEnabled = b.BancoPluggyHabilitado,
                    PluggyConnectorId = b.PluggyConnectorId,
                    PluggyConnectorIdPJ = b.PluggyConnectorIdPJ
                })
                .ToListAsync();

            // total is the number of banks in the list, so both values always agree.
            return Ok(new { success = true, total = bancos.Count, bancos });
        }

        #endregion
    }
}
