/*
 * Serves the movements listing page. It takes the filter values from the query string, or from the
 * session when there is no query, and falls back to the current month and fixed flag defaults. It
 * then loads accounts, categories and movements from the backend API with the bearer token stored
 * in the user's claims. Query values are written back to the session so a later bare visit
 * restores them, and clear wipes those keys and redirects. After fetching, it computes receipt,
 * expense and balance totals over a subset that drops adjustments and every transfer except debits
 * leaving accounts of type "E".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;

namespace NorsaRo.Web.Controllers
{
    public partial class MovimentacoesController : Controller
    {
        /// <summary>
        /// All filter parameters are nullable, so "absent" can be told apart from false or empty;
        /// that difference decides whether a session value is used or overwritten. The clear flag
        /// is checked before anything else.
        /// </summary>
        public async Task<IActionResult> Index(
            string? dataInicio, string? dataFim, string? descricao, 
            short? categoriaId, short? contaId, short? ownerUsuarioId = null, bool? status = null,
            bool? excluirTransferencias = null, bool? mostrarDetalhesCartao = null, bool? somenteTransferencias = null,
            string? sortColumn = null, string? sortDirection = null, bool? incluirCompartilhadas = null, bool clear = false)
        {
            // Clear Filter Handling
            if (clear)
            {
                // These key names must match the ones read and written further down; a key left
                // out here would survive a clear and come back on the next bare visit.
                HttpContext.Session.Remove("Filter_DataInicio");
                HttpContext.Session.Remove("Filter_DataFim");
                HttpContext.Session.Remove("Filter_Descricao");
                HttpContext.Session.Remove("Filter_CategoriaId");
                HttpContext.Session.Remove("Filter_ContaId");
                HttpContext.Session.Remove("Filter_OwnerUsuarioId");
                HttpContext.Session.Remove("Filter_Status");
                HttpContext.Session.Remove("Filter_ExcluirTransferencias");
                HttpContext.Session.Remove("Filter_MostrarDetalhesCartao");
                HttpContext.Session.Remove("Filter_SomenteTransferencias");
                HttpContext.Session.Remove("Pref_IncluirCompartilhadas");
                HttpContext.Session.Remove("Filter_SortColumn");
                HttpContext.Session.Remove("Filter_SortDirection");
                // The redirect carries no query string, so the next request has hasQuery false and
                // an empty session, and the view model falls back to the current month and default
                // flags.
                return RedirectToAction("Index");
            }

            // Parse Query Dates if present (overriding session check later but using for session save)
            // We need to determine IF we are using session or not.
            // If hasQuery, we use query params AND save them to session.
            
            DateTime? dtInicio = null;
            // Dates stay null when the text is missing or unparsable; null means "use the session
            // value" on a bare visit, or "use the month default" otherwise.
            DateTime? dtFim = null;
            
            if (!string.IsNullOrEmpty(dataInicio))
            {
                // The day-first pt-BR form is tried first; the exact yyyy-MM-dd form is only a
                // fallback when that parse fails.
                if (DateTime.TryParse(dataInicio, new System.Globalization.CultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out var dBR))
                    dtInicio = dBR;
                else if (DateTime.TryParseExact(dataInicio, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dISO))
                    dtInicio = dISO;
            }

            if (!string.IsNullOrEmpty(dataFim))
            {
                if (DateTime.TryParse(dataFim, new System.Globalization.CultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out var dBR))
                    dtFim = dBR;
                 else if (DateTime.TryParseExact(dataFim, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dISO))
                    dtFim = dISO;
            }

            // Any query key other than clear counts, so a request carrying only a sort column also
            // takes the save branch and removes stored dates, description and ids that are absent
            // from that query.
            bool hasQuery = HttpContext.Request.Query.Count > 0 && !HttpContext.Request.Query.ContainsKey("clear");
            // Written straight to the console, separately from the injected logger.
            Console.WriteLine($"[DEBUG] Index Called. hasQuery={hasQuery}, QueryString={HttpContext.Request.QueryString}");
            Console.WriteLine($"[DEBUG] Params Received (Raw): DataInicio={dataInicio}, DataFim={dataFim}");
            Console.WriteLine($"[DEBUG] Params Parsed: dtInicio={dtInicio}, dtFim={dtFim}");

            // On a bare visit every filter comes from the session; a stored value that no longer
            // parses is ignored and the parameter keeps what it had.
            if (!hasQuery)
            {
                // Retrieve from Session if params are empty/missing
                var sDataInicio = HttpContext.Session.GetString("Filter_DataInicio");
                // Session dates are stored as yyyy-MM-dd and read back here with the current
                // culture's TryParse rather than the pt-BR/ISO pair used for query input.
                if (sDataInicio != null && DateTime.TryParse(sDataInicio, out var ssDataInicio)) dtInicio = ssDataInicio;
                
                var sDataFim = HttpContext.Session.GetString("Filter_DataFim");
                if (sDataFim != null && DateTime.TryParse(sDataFim, out var ssDataFim)) dtFim = ssDataFim;

                // Use session value if param is null
                if (descricao == null) descricao = HttpContext.Session.GetString("Filter_Descricao");
                
                // Ids are stored as decimal text; a stored value outside the short range fails
                // TryParse and is dropped.
                var sCat = HttpContext.Session.GetString("Filter_CategoriaId");
                if (sCat != null && short.TryParse(sCat, out var ssCat)) categoriaId = ssCat;

                var sConta = HttpContext.Session.GetString("Filter_ContaId");
                if (sConta != null && short.TryParse(sConta, out var ssConta)) contaId = ssConta;

                var sOwner = HttpContext.Session.GetString("Filter_OwnerUsuarioId");
                if (sOwner != null && short.TryParse(sOwner, out var ssOwner)) ownerUsuarioId = ssOwner;

                var sStatus = HttpContext.Session.GetString("Filter_Status");
                // Flags are stored lowercased ("true"/"false"); bool.TryParse ignores case, so
                // both forms read back.
                if (sStatus != null && bool.TryParse(sStatus, out var ssStatus)) status = ssStatus;

                var sExcl = HttpContext.Session.GetString("Filter_ExcluirTransferencias");
                if (sExcl != null && bool.TryParse(sExcl, out var ssExcl)) excluirTransferencias = ssExcl;

                var sCard = HttpContext.Session.GetString("Filter_MostrarDetalhesCartao");
                if (sCard != null && bool.TryParse(sCard, out var ssCard)) mostrarDetalhesCartao = ssCard;

                var sTrf = HttpContext.Session.GetString("Filter_SomenteTransferencias");
                if (sTrf != null && bool.TryParse(sTrf, out var ssTrf)) somenteTransferencias = ssTrf;

                var sCompart = HttpContext.Session.GetString("Pref_IncluirCompartilhadas");
                if (sCompart != null && bool.TryParse(sCompart, out var ssCompart)) incluirCompartilhadas = ssCompart;

                // Sort settings are only taken from the session when the request did not supply
                // them.
                if (sortColumn == null) sortColumn = HttpContext.Session.GetString("Filter_SortColumn");
                if (sortDirection == null) sortDirection = HttpContext.Session.GetString("Filter_SortDirection");
            }
            else
            {
                // Save to Session (Always save filters if query is present, to persist valid filters)
                if (dtInicio.HasValue) HttpContext.Session.SetString("Filter_DataInicio", dtInicio.Value.ToString("yyyy-MM-dd"));
                else HttpContext.Session.Remove("Filter_DataInicio");

                // Nullable date and id filters are removed from the session when missing from the
                // query, so clearing a field in the form really clears it.
                if (dtFim.HasValue) HttpContext.Session.SetString("Filter_DataFim", dtFim.Value.ToString("yyyy-MM-dd"));
                else HttpContext.Session.Remove("Filter_DataFim");

                // An empty-but-present description is saved as is; only null removes the key.
                if (descricao != null) HttpContext.Session.SetString("Filter_Descricao", descricao);
                else HttpContext.Session.Remove("Filter_Descricao");

                if (categoriaId.HasValue) HttpContext.Session.SetString("Filter_CategoriaId", categoriaId.Value.ToString());
                else HttpContext.Session.Remove("Filter_CategoriaId");

                if (contaId.HasValue) HttpContext.Session.SetString("Filter_ContaId", contaId.Value.ToString());
                else HttpContext.Session.Remove("Filter_ContaId");

                if (ownerUsuarioId.HasValue) HttpContext.Session.SetString("Filter_OwnerUsuarioId", ownerUsuarioId.Value.ToString());
                else HttpContext.Session.Remove("Filter_OwnerUsuarioId");

                // Unlike the fields above, a flag missing from the query leaves its stored value
                // untouched, so a flag set earlier keeps applying on later bare visits until clear
                // is used.
                if (status.HasValue) HttpContext.Session.SetString("Filter_Status", status.Value.ToString().ToLower());
                
                if (excluirTransferencias.HasValue) HttpContext.Session.SetString("Filter_ExcluirTransferencias", excluirTransferencias.Value.ToString().ToLower());
                
                if (mostrarDetalhesCartao.HasValue) HttpContext.Session.SetString("Filter_MostrarDetalhesCartao", mostrarDetalhesCartao.Value.ToString().ToLower());
                
                if (somenteTransferencias.HasValue) HttpContext.Session.SetString("Filter_SomenteTransferencias", somenteTransferencias.Value.ToString().ToLower());
                
                if (incluirCompartilhadas.HasValue) HttpContext.Session.SetString("Pref_IncluirCompartilhadas", incluirCompartilhadas.Value.ToString().ToLower());

                // Sort values, like the flags, are only ever overwritten, never removed, by this
                // branch.
                if (sortColumn != null) HttpContext.Session.SetString("Filter_SortColumn", sortColumn);
                if (sortDirection != null) HttpContext.Session.SetString("Filter_SortDirection", sortDirection);
            }

            // Create ViewModel (re-constructed with final determined values)
            var viewModel = new MovimentacaoFilterViewModel
            {
                DataInicio = dtInicio ?? new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1),
                DataFim = dtFim ?? new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month)),
                Descricao = descricao,
                CategoriaId = categoriaId,
                ContaId = contaId,
                OwnerUsuarioId = ownerUsuarioId,
                Status = status ?? false,
                ExcluirTransferencias = excluirTransferencias ?? false,
                MostrarDetalhesCartao = mostrarDetalhesCartao ?? false,
                SomenteTransferencias = somenteTransferencias ?? false,
                IncluirCompartilhadas = incluirCompartilhadas ?? false,
                SortColumn = sortColumn ?? "data",
                SortDirection = sortDirection ?? "asc"
            };

            // The named client's base address is configured elsewhere; all paths below are
            // relative to it.
            var client = _httpClientFactory.CreateClient("API");

            // Without an AccessToken claim, every API call in this action goes out with no
            // Authorization header.
            var accessTokenClaim = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessTokenClaim != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenClaim.Value);
            }

            // Get current user's ID from claims
            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            // A missing claim yields 0; a claim value that is not a number, or is outside the
            // short range, makes short.Parse throw. Here the id is only used in log messages.
            var currentUsuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

            _logger.LogInformation("[WEB] MovimentacoesController.Index - UsuarioId from claim: {UsuarioId}", currentUsuarioId);
            _logger.LogInformation("[WEB] Filters - DataInicio: {DataInicio}, DataFim: {DataFim}, CategoriaId: {CategoriaId}, ContaId: {ContaId}, Status: {Status}, ExcluirTrf: {ExcluirTransferencias}, SomenteTrf: {SomenteTransferencias}", 
                viewModel.DataInicio, viewModel.DataFim, viewModel.CategoriaId, viewModel.ContaId, viewModel.Status, viewModel.ExcluirTransferencias, viewModel.SomenteTransferencias);

            // Load Accounts and Categories in parallel
            var contasTask = client.GetAsync("api/Contas?activeOnly=true");
            // Both requests start before either is awaited, so they run at the same time; this
            // happens outside the try below, so a transport exception from either one leaves the
            // action unhandled.
            var categoriasTask = client.GetAsync("api/Categorias?activeOnly=true");

            // After WhenAll completes, reading .Result on either task no longer blocks.
            await Task.WhenAll(contasTask, categoriasTask);

            // The view model's Contas list keeps any duplicates; only the dictionary handed to the
            // view through ViewBag is deduplicated.
            if (contasTask.Result.IsSuccessStatusCode)
            {
                viewModel.Contas = await contasTask.Result.Content.ReadFromJsonAsync<List<ContaDTO>>() ?? new();
                _logger.LogInformation("[WEB] Loaded {Count} contas for user {UsuarioId}", viewModel.Contas.Count, currentUsuarioId);
                
                // Dedupe logic: Use a Dictionary keyed by ContaId.
                var uniqueContas = new Dictionary<short, ContaDTO>();
                foreach (var conta in viewModel.Contas)
                {
                    // The owned entry wins whatever the order. For example, a shared copy of
                    // account 7 followed by the owned copy gets replaced, while an owned copy
                    // followed by a shared one is kept.
                    if (!uniqueContas.TryGetValue(conta.ContaId, out var existing))
                    {
                        uniqueContas[conta.ContaId] = conta;
                    }
                    else
                    {
                        // Prefer the one with IsShared == false (Owner view).
                        if (existing.IsShared && !conta.IsShared)
                        {
                            uniqueContas[conta.ContaId] = conta; // Replace shared with owned
                        }
                        // Else keep existing (don't overwrite owned with shared)
                    }
                }
                
                ViewBag.ContasDict = uniqueContas;
            }
            else
            {
                _logger.LogError("[WEB] Failed to load contas: {StatusCode}", contasTask.Result.StatusCode);
                // The view always receives a dictionary, empty on failure, so it can index
                // ContasDict without a null check.
                ViewBag.ContasDict = new Dictionary<short, ContaDTO>();
            }

            // A failed category call is neither logged nor reported; Categorias keeps whatever
            // default the view model gives it.
            if (categoriasTask.Result.IsSuccessStatusCode)
            {
                viewModel.Categorias = await categoriasTask.Result.Content.ReadFromJsonAsync<List<CategoriaDTO>>() ?? new();
            }

            // Call API with filters using QueryString manually or build query string
            // Note: Since the endpoint expects specific params, we pass them as query params.
            var queryParams = new List<string>();
            // The date parameters are always sent here, because the view model already carries a
            // month default for each.
            if (viewModel.DataInicio.HasValue) queryParams.Add($"dataInicio={viewModel.DataInicio.Value:yyyy-MM-dd}");
            if (viewModel.DataFim.HasValue) queryParams.Add($"dataFim={viewModel.DataFim.Value:yyyy-MM-dd}");
            // Only the free-text description is escaped; ids and dates are digits and dashes
            // already.
            if (!string.IsNullOrEmpty(viewModel.Descricao)) queryParams.Add($"descricao={Uri.EscapeDataString(viewModel.Descricao)}");
            if (viewModel.CategoriaId.HasValue) queryParams.Add($"categoriaId={viewModel.CategoriaId.Value}");
            if (viewModel.ContaId.HasValue) queryParams.Add($"contaId={viewModel.ContaId.Value}");
            if (viewModel.OwnerUsuarioId.HasValue) queryParams.Add($"ownerUsuarioId={viewModel.OwnerUsuarioId.Value}");
            // Flags are only sent when true, so an unset flag lets the API apply its own default.
            if (viewModel.ExcluirTransferencias == true) queryParams.Add($"excluirTransferencias=true");
            if (viewModel.MostrarDetalhesCartao == true) queryParams.Add($"mostrarDetalhesCartao=true");
            if (viewModel.SomenteTransferencias == true) queryParams.Add($"somenteTransferencias=true");
            // Unlike the other flags, this one is always sent explicitly, false included.
            queryParams.Add($"incluirCompartilhadas={(viewModel.IncluirCompartilhadas == true ? "true" : "false")}");
            if (!string.IsNullOrEmpty(viewModel.SortColumn)) queryParams.Add($"sortColumn={viewModel.SortColumn}");
            if (!string.IsNullOrEmpty(viewModel.SortDirection)) queryParams.Add($"sortDirection={viewModel.SortDirection}");

            var url = "api/Movimentacoes?" + string.Join("&", queryParams);
            _logger.LogInformation("[WEB] Final API URL: {Url}", url);

            try
            {
                // Exceptions from this call or from reading its body fall to the catch below and
                // show the connection error message.
                var response = await client.GetAsync(url);
                _logger.LogInformation("[WEB] API Response Status: {StatusCode}", response.StatusCode);

                if (response.IsSuccessStatusCode)
                {
                    viewModel.Resultados = await response.Content.ReadFromJsonAsync<List<MovimentacaoDTO>>() ?? new();
                    // "Somente efetivadas" keeps the settled entries (C) here: the API's status=true keeps the pending ones.
                    if (viewModel.Status) viewModel.Resultados = viewModel.Resultados.Where(m => m.MovimentacaoPosicao?.ToUpper() == "C").ToList();
                    // When Status is on, the pending entries are already gone at this point, so
                    // both "pendentes" totals below come out as 0.
                    _logger.LogInformation("[WEB] Received {Count} results from API", viewModel.Resultados.Count);

                    // Calculate Totals (Simple client-side summation for filtered view)
                    var periodMovimentacoes = viewModel.Resultados;

                    // Map to store latest account types (keyed by ContaId)
                    var accountTypeMap = new Dictionary<short, string>();

                    // 1. Build map of account types found in the current result set
                    foreach (var m in periodMovimentacoes)
                    {
                        // Account types are first taken from the account embedded in each
                        // movement; the first occurrence per ContaId wins, trimmed of padding.
                        if (m.ContaId.HasValue && m.Conta?.ContaTipo != null)
                        {
                            if (!accountTypeMap.ContainsKey(m.ContaId.Value)) 
                                accountTypeMap[m.ContaId.Value] = m.Conta.ContaTipo.Trim();
                        }
                    }

                    // 2. Fetch latest account status for accounts that might not be in the current view or updated recently
                    try 
                    {
                        // This fetch has no activeOnly filter, so inactive accounts also get a
                        // type. Its entries overwrite those from the step above.
                        var contasResponse = await client.GetAsync("api/Contas");
                        if (contasResponse.IsSuccessStatusCode)
                        {
                            var contas = await contasResponse.Content.ReadFromJsonAsync<List<ContaDTO>>() ?? new();
                            foreach(var c in contas) 
                            {
                                // An account with no type maps to "", which never matches "E", so
                                // transfers out of it are excluded.
                                accountTypeMap[c.ContaId] = c.ContaTipo?.Trim() ?? "";
                            }
                        }
                    }
                    catch { /* Ignore fetch error for accounts, fallback to trans map */ }

                    // Calculate Zeroed List
                    var validTransactions = periodMovimentacoes.Where(m => 
                    {
                        // The tag is compared without regard to case, but the category text is
                        // compared exactly, including the "Transfer" substring test.
                        var tag = m.MovimentacaoTag?.ToUpper() ?? "";
                        var cat = m.MovimentacaoCategoria ?? "";
                        
                        // 1. Exclude Adjustments (Ajuste de Cartão / Ajuste de Saldo)
                        if (tag == "AJUSTE" || cat == "Ajuste de Saldo") return false;

                        // 2. Transfers count only as the debit leg leaving an account of type 'E'
                        if (tag == "TRANSFERENCIA" || cat.Contains("Transfer"))
                        {
                            // If value is negative (Debit from source)
                            if (m.MovimentacaoValor < 0)
                            {
                                // A debit counts only when its origin id is positive, is found in
                                // the map, and has type exactly "E".
                                if (m.MovimentacaoTrfContaOrigemId.HasValue)
                                {
                                    // Lookup from map (which is populated from ALL accounts fetch or current result items)
                                    if (m.MovimentacaoTrfContaOrigemId.Value > 0 && accountTypeMap.TryGetValue(m.MovimentacaoTrfContaOrigemId.Value, out var type))
                                    {
                                        // For example, a -100 transfer out of an "E" account
                                        // counts as an expense of 100, while its +100 credit leg
                                        // and a -100 leg out of any other type are left out.
                                        if (type == "E") return true; // Keep it!
                                    }
                                }
                            }
                            // Credit legs, legs with no origin and legs from accounts that are
                            // unknown or not "E" all fall here and are excluded from every total.
                            return false;
                        }
                        // Keep all other movements
                        return true;
                    }).ToList();

                    // Calculate Totals using the Filtered List
                    viewModel.TotalReceitas = validTransactions
                        .Where(m => m.MovimentacaoValor > 0)
                        .Sum(m => m.MovimentacaoValor);

                    // Expenses are reported as a positive magnitude. For example, +500, -120 and
                    // -30 give receitas 500, despesas 150 and saldo 350.
                    viewModel.TotalDespesas = Math.Abs(validTransactions
                        .Where(m => m.MovimentacaoValor < 0)
                        .Sum(m => m.MovimentacaoValor));

                    viewModel.SaldoPeriodo = viewModel.TotalReceitas - viewModel.TotalDespesas;

                    // New Metrics: Consolidated vs Pending
                    viewModel.ReceitasConsolidadas = validTransactions
                        .Where(m => m.MovimentacaoValor > 0 && m.MovimentacaoPosicao?.ToUpper() == "C")
                        .Sum(m => m.MovimentacaoValor);

                    // "Pending" is anything not marked C, including entries with a null position,
                    // so consolidated plus pending always equals the full total.
                    viewModel.ReceitasPendentes = validTransactions
                        .Where(m => m.MovimentacaoValor > 0 && m.MovimentacaoPosicao?.ToUpper() != "C")
                        .Sum(m => m.MovimentacaoValor);

                    // The same C / not-C split applies to expenses, with Math.Abs turning the
                    // negative sum into a positive amount.
                    viewModel.DespesasConsolidadas = Math.Abs(validTransactions
                        .Where(m => m.MovimentacaoValor < 0 && m.MovimentacaoPosicao?.ToUpper() == "C")
                        .Sum(m => m.MovimentacaoValor));

                    viewModel.DespesasPendentes = Math.Abs(validTransactions
                        .Where(m => m.MovimentacaoValor < 0 && m.MovimentacaoPosicao?.ToUpper() != "C")
                        .Sum(m => m.MovimentacaoValor));
                }
                else
                {
                    // On a non-success status, Resultados and the totals keep their view model
                    // defaults and the view shows the error text.
                    _logger.LogError("Error fetching movimentacoes: {StatusCode}", response.StatusCode);
                    ViewBag.Error = "Não foi possível carregar os dados.";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception fetching movimentacoes");
                // Only exceptions raised inside this try land here; failures from the earlier
                // parallel calls are not caught.
                ViewBag.Error = "Erro de conexão.";
            }

            // The view is rendered on every path that reaches here, errors included, with the
            // resolved filters so the form shows what was applied.
            return View(viewModel);
        }

    }
}
