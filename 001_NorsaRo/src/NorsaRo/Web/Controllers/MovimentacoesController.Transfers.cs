/*
 * Forwards transfer and transaction operations from the MVC front end to a backend HTTP API. The
 * operations are editing, deleting (single, batch and installment series), confirming, category
 * suggestion, category learning and loading a transfer series. Each action creates its own client
 * from the "API" named factory entry and copies the user's "AccessToken" claim into a Bearer
 * header before calling the API. Form actions answer with views or redirects and pass messages
 * through ModelState or TempData. AJAX actions answer with JSON objects carrying a success flag
 * and message. Controller state shared across these actions is limited to the injected client
 * factory and logger.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using NorsaRo.Web.Services;
using Microsoft.Extensions.Logging;

namespace NorsaRo.Web.Controllers
{
    public partial class MovimentacoesController : Controller
    {
        /// <summary>
        /// Every failure path of this action (invalid model, same accounts, API error, exception)
        /// ends by re-rendering the shared "Transferencia" view in edit mode with the same title,
        /// IsEdit flag and ReturnUrl. Only a successful PUT redirects.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> EditTransferencia(decimal id, TransferenciaViewModel viewModel, string returnUrl = null)
        {
            // Before the view is re-rendered, the account choices are reloaded through
            // PopulateContasForTransfer with includeInactive: true, the same call every re-render
            // path here makes.
            if (!ModelState.IsValid)
            {
                await PopulateContasForTransfer(viewModel, includeInactive: true);
                ViewData["Title"] = "Editar Transferência";
                ViewData["IsEdit"] = true;
                ViewData["ReturnUrl"] = returnUrl;
                return View("Transferencia", viewModel);
            }

            // Validação: Origem e Destino não podem ser iguais
            if (viewModel.ContaOrigemId == viewModel.ContaDestinoId)
            {
                // An empty key attaches the error to the model as a whole rather than to one
                // field, so it appears in a validation summary.
                ModelState.AddModelError(string.Empty, "Conta de origem e destino devem ser diferentes.");
                await PopulateContasForTransfer(viewModel, includeInactive: true);
                ViewData["Title"] = "Editar Transferência";
                ViewData["IsEdit"] = true;
                ViewData["ReturnUrl"] = returnUrl;
                return View("Transferencia", viewModel);
            }

            // The try covers client setup, DTO mapping and the PUT. Any exception is logged and
            // turned into a generic connection error, then control falls through to the shared
            // re-render at the end.
            try
            {
                var client = _httpClientFactory.CreateClient("API");
                // When the claim is missing, no Authorization header is set and the request still
                // goes out, leaving the API to accept or reject it.
                var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                if (accessTokenClaim != null)
                {
                    // The header is set on this client instance's defaults, so it applies to every
                    // request made with this client.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
                }

                // Map ViewModel -> DTO
                var updateDto = new UpdateTransferenciaDTO
                {
                    DataTransferencia = viewModel.DataTransferencia,
                    Valor = viewModel.Valor,
                    ContaOrigemId = viewModel.ContaOrigemId,
                    ContaDestinoId = viewModel.ContaDestinoId,
                    Descricao = viewModel.Descricao ?? string.Empty,
                    Observacao = viewModel.Observacao,
                    UpdateFuture = viewModel.UpdateFuture,
                    NumeroParcelas = viewModel.NumeroParcelas,

                    MovimentacaoStatus = viewModel.MovimentacaoStatus,
                    MovimentacaoTrfContaOrigemId = viewModel.ContaDestinoId, // Destination Account ID
                    OwnerUsuarioId = viewModel.OwnerUsuarioId,
                    FaturaMesAnoOrigem = viewModel.FaturaMesAnoOrigem,
                    FaturaMesAnoDestino = viewModel.FaturaMesAnoDestino
                };

                // The DTO is serialized as JSON by System.Net.Http.Json. A null Descricao was
                // already replaced with an empty string, while Observacao and the other optional
                // fields are sent as they are.
                var response = await client.PutAsJsonAsync($"api/Movimentacoes/Transferencia/{id}", updateDto);

                if (response.IsSuccessStatusCode)
                {
                    // TempData survives the redirect, so the message shows on the next page. The
                    // redirect goes to returnUrl only when it is non-empty and Url.IsLocalUrl
                    // accepts it; otherwise it goes to Index.
                    TempData["SuccessMessage"] = "Transferência atualizada com sucesso!";

                    // Check if there's a returnUrl
                    if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                    {
                        return Redirect(returnUrl);
                    }

                    return RedirectToAction("Index");
                }
                else
                {
                    // The body is read before branching so it can be logged in both cases. A 404
                    // gets a fixed message, while every other failure shows the raw API body to
                    // the user after "Erro ao atualizar: ".
                    var content = await response.Content.ReadAsStringAsync();
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        ModelState.AddModelError(string.Empty, "Transferência não encontrada ou pernas desconectadas.");
                    }
                    else
                    {
                        ModelState.AddModelError(string.Empty, "Erro ao atualizar: " + content);
                    }
                    _logger.LogError("Erro API Transferencia: {Content}", content);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro de conexão EditTransferencia");
                ModelState.AddModelError(string.Empty, "Erro de conexão.");
            }

            // Reached after an unsuccessful API response or a caught exception.
            await PopulateContasForTransfer(viewModel, includeInactive: true);
            ViewData["Title"] = "Editar Transferência";
            ViewData["IsEdit"] = true;
            ViewData["ReturnUrl"] = returnUrl;
            return View("Transferencia", viewModel);
        }

        // Delete Transferencia - Excludes BOTH legs (TRF_SAIDA and TRF_ENTRADA)
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteTransferencia(decimal id)
        {
            // Only the given id is sent to the API, and every branch, including the exception
            // path, redirects to Index. The outcome travels in TempData as SuccessMessage or
            // ErrorMessage.
            try
            {
                var client = _httpClientFactory.CreateClient("API");
                var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                if (accessTokenClaim != null)
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
                }
                
                _logger.LogInformation($"[DELETE TRANSFER] Deleting transfer ID {id}. API handles counterpart deletion automatically.");
                
                // API automatically deletes counterpart when one leg is deleted
                var deleteResponse = await client.DeleteAsync($"api/Movimentacoes/{id}");
                
                if (deleteResponse.IsSuccessStatusCode)
                {
                    _logger.LogInformation($"[DELETE TRANSFER] Successfully deleted transfer {id} (and counterpart).");
                    TempData["SuccessMessage"] = "Transferência excluída com sucesso!";
                }
                else if (deleteResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    _logger.LogWarning($"[DELETE TRANSFER] Transfer {id} not found (may have been already deleted).");
                    TempData["ErrorMessage"] = "Transferência não encontrada.";
                }
                else
                {
                    // For statuses other than success and 404, the raw response body is both
                    // logged and embedded in the user-facing error message.
                    var errorContent = await deleteResponse.Content.ReadAsStringAsync();
                    _logger.LogWarning($"[DELETE TRANSFER] API returned {deleteResponse.StatusCode}: {errorContent}");
                    TempData["ErrorMessage"] = $"Erro ao excluir transferência: {errorContent}";
                }
                
                return RedirectToAction("Index");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception deleting transfer");
                TempData["ErrorMessage"] = "Erro ao excluir transferência.";
                return RedirectToAction("Index");
            }
        }

        
        // ============ CATEGORIZATION ML METHODS ============
        
        /// <summary>
        /// Get category suggestion for a description based on user's historical patterns.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> SuggestCategory([FromBody] SuggestCategoryRequest request)
        {
            // The API's JSON is relayed unchanged as application/json. Both a non-success status
            // and an exception yield an empty JSON array, so the caller always receives
            // array-shaped JSON.
            try
            {
                var client = _httpClientFactory.CreateClient("API");
                var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                if (accessTokenClaim != null)
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
                }
                
                // A null request or a null Descricao is sent as an empty string instead of
                // failing.
                var apiRequest = new { Descricao = request?.Descricao ?? "" };
                var response = await client.PostAsJsonAsync("api/Categorization/Suggest", apiRequest);
                
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    return Content(content, "application/json");
                }
                
                return Json(new object[0]);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SUGGEST] Exception calling Suggest API");
                return Json(new object[0]);
            }
        }
        
        // ModelBinding - Bulk Delete
        [HttpPost]
        public async Task<IActionResult> DeleteBatch([FromBody] List<decimal> ids)
        {
            // A null or empty list returns success=false without contacting the API.
            if (ids == null || !ids.Any()) return Json(new { success = false, message = "Nenhuma seleção." });
            var client = _httpClientFactory.CreateClient("API");
            var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);

            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            var usuarioId = usuarioIdClaim?.Value ?? "0";

            int count = 0;
            // Deletes run one after another, one awaited request per id. A failed delete does not
            // stop the loop and is simply not counted, and success is true even if nothing was
            // deleted; for example, 3 ids with one failure reports "2 itens excluídos."
            foreach (var id in ids) { var response = await client.DeleteAsync($"api/Movimentacoes/{id}"); if (response.IsSuccessStatusCode) count++; }
            return Json(new { success = true, message = $"{count} itens excluídos." });
        }

        /// <summary>
        /// Automatically learn from a transaction when user sets/changes category.
        /// </summary>
        private async Task LearnFromTransaction(HttpClient client, string descricao, short? categoriaId, short? subcategoriaId)
        {
            // Nothing is sent when the description is null or empty or no category is given. A
            // null subcategory is still sent. The caller supplies an already authorized client.
            if (string.IsNullOrEmpty(descricao) || !categoriaId.HasValue)
                return;
                
            // Exceptions are logged and swallowed, so a learning failure never reaches the caller.
            try
            {
                var learnRequest = new 
                { 
                    Descricao = descricao, 
                    CategoriaId = categoriaId, 
                    SubcategoriaId = subcategoriaId
                };
                
                var response = await client.PostAsJsonAsync("api/Categorization/LearnFromTransaction", learnRequest);
                
                // The outcome is only logged; no result is returned to the caller.
                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("[AUTO-LEARN] Successfully learned from transaction: {Description} -> Category {CategoryId}, Subcategory {SubcategoryId}", 
                        descricao, categoriaId, subcategoriaId);
                }
                else
                {
                    _logger.LogWarning("[AUTO-LEARN] Failed to learn from transaction: {StatusCode}", response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[AUTO-LEARN] Exception during automatic learning");
            }
        }
        
        /// <summary>
        /// Delete all installment transactions linked by MovimentacaoImpId or MovimentacaoOrigemId
        /// This ensures clean deletion of installments created from forms with "Gerar Parcelas" checkbox
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> DeleteTransferenciaParcelas([FromBody] List<decimal> ids)
        {
            // For each selected id, the row itself is deleted first, then related rows found in a
            // single snapshot of all transactions. Only the deletions of selected ids are counted.
            var client = _httpClientFactory.CreateClient("API");
            var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
            }
            
            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            var usuarioId = usuarioIdClaim?.Value ?? "0";
            
            // Fetch all to find siblings
            var getResponse = await client.GetAsync($"api/Movimentacoes");
            // The snapshot is taken once, before any deletion, so rows deleted earlier in the loop
            // are still visible to later sibling lookups. A null body becomes an empty list, in
            // which case only the selected ids are deleted.
            var allMovs = await getResponse.Content.ReadFromJsonAsync<List<MovimentacaoDTO>>() ?? new List<MovimentacaoDTO>();
            
            int count = 0;
            foreach (var id in ids)
            {
                 // The row is looked up in the snapshot, so its grouping fields are still
                 // available after the delete call below.
                 var mov = allMovs.FirstOrDefault(m => m.MovimentacaoId == id);
                 
                 // 1. Delete the specific selected row
                 var response = await client.DeleteAsync($"api/Movimentacoes/{id}");
                 // Only the selected row's delete counts toward the reported number; sibling
                 // deletions below are never counted.
                 if (response.IsSuccessStatusCode) count++;
                 
                 // 2. Delete siblings if it's a complex series
                 if (mov != null)
                 {
                     var idsToDelete = new List<decimal>();

                    // Case A: Grouped by MovimentacaoImpId (Standard User Import or specific group)
                    if (!string.IsNullOrEmpty(mov.MovimentacaoImpId) && 
                        mov.MovimentacaoImpId != "OFX" && 
                        mov.MovimentacaoImpId != "OFX_PARC" &&
                        mov.MovimentacaoImpId != "PLUGGY_TRANSFER" && // Don't find by batch ID for simple transfers
                        mov.MovimentacaoImpId != "MANUAL")
                    {
                         // Case A collects every other row sharing this row's import id, unless
                         // the id is empty or one of OFX, OFX_PARC, PLUGGY_TRANSFER or MANUAL,
                         // which are skipped as grouping keys. Example: selecting row 10 with
                         // import id "X", where rows 11 and 12 also carry "X", targets 11 and 12.
                         var batchIds = allMovs
                            .Where(m => m.MovimentacaoImpId == mov.MovimentacaoImpId && m.MovimentacaoId != id)
                            .Select(m => m.MovimentacaoId)
                            .ToList();
                         idsToDelete.AddRange(batchIds);
                    }
                    
                    // Case B: Linked by Origin ID (OFX Installment Generator)
                    // Only used when no siblings were found by Case A.
                    if (!idsToDelete.Any())
                    {
                         // If this is a child (has OrigemId), target the Parent.
                         // Otherwise, target a child that points to this one.
                         if (mov.MovimentacaoOrigemId > 0)
                         {
                             // It is likely a child. Target the parent.
                             idsToDelete.Add(mov.MovimentacaoOrigemId);
                         } 
                         else 
                         {
                             // It is a parent (or standalone). Find a child.
                             var family = allMovs.FirstOrDefault(m => m.MovimentacaoOrigemId == id);
                             // Case B adds at most one target. A row with MovimentacaoOrigemId > 0
                             // targets that parent; otherwise the first row pointing back to this
                             // id is chosen. Example: row 20 with origin 15 targets 15, and row 15
                             // with origin 0 that row 20 points to targets 20.
                             if (family != null) idsToDelete.Add(family.MovimentacaoId);
                         }
                    }

                    // 3. Perform Deletion for Targets (Parent or Family Members)
                    foreach(var targetId in idsToDelete.Distinct())
                    {
                        // Results of sibling deletes are ignored. Distinct only removes repeats
                        // within one selection, so a sibling that is also selected, or shared by
                        // two selections, is requested again, and a selected id counts only if the
                        // API reports success for it.
                        await client.DeleteAsync($"api/Movimentacoes/{targetId}");
                    }
                 }
            }
            // The response always reports success=true, with the count of selected rows the API
            // deleted.
            return Json(new { success = true, message = $"{count} parcelas excluídas." });
        }

        // GET: Get all transactions in a series (for preview before bulk edit)
        [HttpGet]
        public async Task<IActionResult> GetTransferSeriesJson(decimal id)
        {
            try
            {
                var client = _httpClientFactory.CreateClient("API");
                var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                if (accessTokenClaim != null)
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
                }
                var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                // A missing claim parses as 0. A non-numeric or out-of-range value throws and is
                // returned as success=false by the catch.
                short usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

                _logger.LogInformation($"[GET SERIES] Finding series for MovimentacaoId {id}");

                // The original transaction is loaded first. A failed request returns
                // success=false, while a null body returns a 404 result instead of JSON.
                var respOrig = await client.GetAsync($"api/Movimentacoes/{id}");
                if (!respOrig.IsSuccessStatusCode) return Json(new { success = false, message = "Movimentação não encontrada" });
                
                var origMov = await respOrig.Content.ReadFromJsonAsync<MovimentacaoDTO>();
                if (origMov == null) return NotFound();
                
                var series = new List<MovimentacaoDTO>();
                
                // The full list is requested for this user id and then filtered in memory by the
                // strategies below.
                var resp = await client.GetAsync($"api/Movimentacoes?usuarioId={usuarioId}");
                var allMovs = await resp.Content.ReadFromJsonAsync<List<MovimentacaoDTO>>() ?? new List<MovimentacaoDTO>();
                
                // Strategy 1: Strict Import ID match
                if (!string.IsNullOrEmpty(origMov.MovimentacaoImpId))
                {
                    // Strategy 1 requires the same import id, the same user and the same account
                    // as the original.
                    series = allMovs.Where(m => 
                        m.MovimentacaoImpId == origMov.MovimentacaoImpId && 
                        m.UsuarioId == usuarioId &&
                        m.ContaId == origMov.ContaId
                    ).ToList();
                }
                
                // If empty, try Fuzzy Search
                if (series.Count == 0 || series.Count == 1)
                {
                     // The fuzzy search runs only when strategy 1 found nothing. A single match
                     // from strategy 1 is kept as the whole series.
                     if (series.Count == 0)
                     {
                         // Clean description for safer matching (remove existing installment suffix)
                         string baseDesc = (origMov.MovimentacaoDesc ?? "").Trim();
                         // Trailing installment markers and anything after them are removed, e.g.
                         // "Aluguel (Parcela 2/12) x" becomes "Aluguel" and "Aluguel (3/12)"
                         // becomes "Aluguel". Strategy 2 then keeps TRANSFERENCIA rows of the same
                         // user whose ParcTot and absolute value match (so -50 matches 50) and
                         // whose trimmed description starts with this base. The account is not
                         // compared, so the opposite leg can match, and an empty base matches
                         // every description.
                         baseDesc = System.Text.RegularExpressions.Regex.Replace(baseDesc, @"\s*\(Parcela \d+/\d+\).*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                         baseDesc = System.Text.RegularExpressions.Regex.Replace(baseDesc, @"\s*\(\d+/\d+\).*$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                         baseDesc = baseDesc.Trim();
    
                         // Strategy 2: Fuzzy Search (Description contains + Same Context) - Relaxed for sister transfers
                         // We use StartsWith on cleaned base. 
                         series = allMovs.Where(m => 
                             m.MovimentacaoTag == "TRANSFERENCIA" && 
                             m.MovimentacaoParcTot == origMov.MovimentacaoParcTot && // MUST match Tot (e.g. 2/1 vs 2/1)
                             Math.Abs(m.MovimentacaoValor) == Math.Abs(origMov.MovimentacaoValor) && // MUST match abs value (-50 vs 50)
                             m.UsuarioId == usuarioId &&
                             (m.MovimentacaoDesc ?? "").Trim().StartsWith(baseDesc)
                             // Note: ContaId check removed to allow finding the opposite leg ("Sister")
                         ).ToList();
                     }
                }
    
                // Ensure original is included
                if (!series.Any(m => m.MovimentacaoId == id)) series.Add(origMov);
                
                // The original was appended above whenever neither strategy returned it, so the
                // series always contains at least one item.
                _logger.LogInformation($"[GET SERIES] Found {series.Count} related items.");

                // Items are ordered by date, then by current installment number; rows with no
                // installment number sort before numbered ones on the same date.
                var sorted = series.OrderBy(m => m.MovimentacaoData).ThenBy(m => m.MovimentacaoParcatual).ToList();
                
                // A position of "C" or "M", after trimming and upper-casing, counts as effected
                // and drives statusBadge, badgeClass and isUnverified together. Any other value,
                // null included, is pending. Null installment numbers are sent as 0, and current
                // marks the requested id.
                var viewData = sorted.Select(m => new {
                    id = m.MovimentacaoId,
                    parcAtual = m.MovimentacaoParcatual.GetValueOrDefault(),
                    parcTot = m.MovimentacaoParcTot.GetValueOrDefault(),
                    data = m.MovimentacaoData.ToString("yyyy-MM-dd"),
                    descricao = m.MovimentacaoDesc,
                    valor = m.MovimentacaoValor,
                    statusBadge = (m.MovimentacaoPosicao?.Trim().ToUpperInvariant() == "C" || m.MovimentacaoPosicao?.Trim().ToUpperInvariant() == "M") ? "Efetivado" : "Pendente",
                    badgeClass = (m.MovimentacaoPosicao?.Trim().ToUpperInvariant() == "C" || m.MovimentacaoPosicao?.Trim().ToUpperInvariant() == "M") ? "bg-success" : "bg-warning text-dark",
                    current = m.MovimentacaoId == id,
                    isUnverified = !((m.MovimentacaoPosicao?.Trim().ToUpperInvariant() == "C" || m.MovimentacaoPosicao?.Trim().ToUpperInvariant() == "M"))
                }).ToList();

                return Json(new { success = true, series = viewData });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting transfer series");
                // The exception message itself is returned to the client in the JSON.
                return Json(new { success = false, message = ex.Message });
            }
        }
        
         [HttpPost]
         [ValidateAntiForgeryToken]
         public async Task<IActionResult> ConfirmarTransferencia(decimal id)
         {
             try
             {
                 var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                 short usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");
                 
                 var client = _httpClientFactory.CreateClient("API");
                 var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                 if (accessTokenClaim != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
                 
                 // The confirmation is a POST with no body, and the id in the route selects the
                 // transaction.
                 var response = await client.PostAsync($"api/Movimentacoes/Confirmar/{id}", null);
                 
                 if (response.IsSuccessStatusCode) 
                 {
                     return Json(new { success = true });
                 }
                 // Every non-success status returns the same fixed message; the API's response
                 // body is not read.
                 return Json(new { success = false, message = "Erro na API ao confirmar" });
             } 
             catch (Exception ex) 
             {
                 // Exceptions, including a failed parse of the UsuarioId claim above, are returned
                 // as success=false with the exception message.
                 return Json(new { success = false, message = ex.Message });
             }
         }
    }
}
