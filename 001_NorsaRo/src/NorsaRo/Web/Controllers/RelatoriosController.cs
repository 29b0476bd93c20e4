/*
 * Serves the reports area of the web front end by calling a backend HTTP API with the signed-in
 * user's bearer token, then either rendering views or relaying JSON. The main report page works in
 * five steps: it resolves the filter, loads the account and category lists, fetches movements for
 * the chosen period and a twelve-month history, drops transfers and balance adjustments, and
 * totals income and expenses into the view model. Most other actions are thin proxies. They turn
 * their arguments into a query string, call a matching API route and return its body as JSON, or
 * return its status code. A session string holding the include-shared-transactions choice is
 * written and read by the report page, the analysis page and the toggle endpoint.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Helpers;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Web;

namespace NorsaRo.Web.Controllers
{
    /// <summary>
    /// Applies to every action in the class, so each request arrives with an authenticated user
    /// whose claims can supply the API access token.
    /// </summary>
    [Authorize]
    public class RelatoriosController : Controller
    {
        /// <summary>
        /// Supplies the named "API" clients. Each action creates its own instance, so the
        /// Authorization header set on one client does not carry over to other requests.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<RelatoriosController> _logger;
        /// <summary>
        /// Read only by MensalIA, where a false AiEnabled makes the AI report page answer 404.
        /// </summary>
        private readonly NorsaRo.API.Services.Desktop.IEditionService _edition;

        public RelatoriosController(IHttpClientFactory httpClientFactory, ILogger<RelatoriosController> logger, NorsaRo.API.Services.Desktop.IEditionService edition)
        {
            _httpClientFactory = httpClientFactory;
            _logger = logger;
            _edition = edition;
        }

        /// <summary>
        /// Builds the filtered movement report. Dates arrive as strings and are parsed with the
        /// pt-BR culture, so day-first input such as "05/03" reads as day 5 of month 3. Missing or
        /// unreadable dates fall back to a month-based default. Subcategory ids bind from repeated
        /// query keys. The view is still returned when the movement or history call inside the try
        /// block fails, carrying whatever was filled before the failure.
        /// </summary>
        public async Task<IActionResult> Index(string? dataInicio, string? dataFim, short? categoriaId, short? contaId, short? ownerUsuarioId = null, List<short>? subcategoriaIds = null, bool somenteEfetivados = false, string tipo = "ALL", bool? incluirCompartilhadas = null)
        {
            // Preferência efêmera da sessão: incluir transações compartilhadas (padrão OFF).
            if (incluirCompartilhadas.HasValue)
            {
                // An explicit value overwrites the session preference, so later requests that omit
                // the parameter, including the Analise page, see the same choice.
                HttpContext.Session.SetString("Pref_IncluirCompartilhadas", incluirCompartilhadas.Value ? "true" : "false");
            }
            // Without the parameter the session string decides. A missing or unparseable value
            // counts as false, so shared transactions stay excluded until the user turns them on.
            bool incCompart = incluirCompartilhadas ?? (HttpContext.Session.GetString("Pref_IncluirCompartilhadas") is string s && bool.TryParse(s, out var b) && b);
            
            // DEBUG: Mostrar data atual do servidor
            _logger.LogInformation($"[RELATORIOS] DateTime.Now do servidor: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            _logger.LogInformation($"[RELATORIOS] Parâmetros recebidos (string) - dataInicio: {dataInicio}, dataFim: {dataFim}");
            
            // Converter strings para DateTime usando parsing em português
            DateTime? dataInicioParsed = null;
            DateTime? dataFimParsed = null;
            
            // TryParse lets text that is not a date behave like an absent date instead of
            // throwing, so the default period applies to it.
            if (!string.IsNullOrEmpty(dataInicio) && DateTime.TryParse(dataInicio, new System.Globalization.CultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out var parsedInicio))
            {
                dataInicioParsed = parsedInicio;
            }
            if (!string.IsNullOrEmpty(dataFim) && DateTime.TryParse(dataFim, new System.Globalization.CultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out var parsedFim))
            {
                dataFimParsed = parsedFim;
            }
            
            _logger.LogInformation($"[RELATORIOS] Datas parseadas - dataInicio: {dataInicioParsed?.ToString("yyyy-MM-dd")}, dataFim: {dataFimParsed?.ToString("yyyy-MM-dd")}");
            
            // The default period is the whole current month. DaysInMonth gives the last day
            // whether the month has 28, 29, 30 or 31 days.
            DateTime defaultStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            DateTime defaultEnd = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month));

            DateTime effectiveStart = dataInicioParsed ?? defaultStart;
            // The end date is chosen in order: an explicit end wins. Failing that, the end closes
            // the month of the given start, so a start on day 10 of a 30-day month gives an end on
            // day 30 of that month. With neither date, the current month's end is used.
            DateTime effectiveEnd = dataFimParsed ?? (dataInicioParsed.HasValue 
                ? new DateTime(dataInicioParsed.Value.Year, dataInicioParsed.Value.Month, DateTime.DaysInMonth(dataInicioParsed.Value.Year, dataInicioParsed.Value.Month))
                : defaultEnd);

            // Echoes the filter back to the form and later receives the lists, results and totals
            // the view renders. SubcategoriaIds is replaced by an empty list when null, so the
            // query loop and the view can enumerate it.
            var viewModel = new MovimentacaoFilterViewModel
            {
                DataInicio = effectiveStart,
                DataFim = effectiveEnd,
                CategoriaId = categoriaId,
                ContaId = contaId,
                OwnerUsuarioId = ownerUsuarioId,
                SubcategoriaIds = subcategoriaIds ?? new List<short>(),
                SomenteEfetivados = somenteEfetivados,
                IncluirCompartilhadas = incCompart
            };
            
            // DEBUG: Mostrar datas no ViewModel
            _logger.LogInformation($"[RELATORIOS] ViewModel criado - DataInicio: {viewModel.DataInicio:yyyy-MM-dd}, DataFim: {viewModel.DataFim:yyyy-MM-dd}");

            // Runs before the try block, so exceptions from loading the lists are not caught by
            // the handler at the end of this method.
            await PopulateLists(viewModel);

            try
            {
                // Repeats the CreateAuthenticatedClient setup inline. Without an AccessToken claim
                // the requests go out with no Authorization header.
                var client = _httpClientFactory.CreateClient("API");
                var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                if (token != null)
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
                }

                var userIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                // Falls back to "0" when the claim is absent. Here the value is only written to
                // the log.
                var userId = userIdClaim?.Value ?? "0";
                _logger.LogInformation($"[RELATORIOS] UsuarioId: {userId}");
                
                // DEBUG: Mostrar parâmetros que serão enviados para a API
                _logger.LogInformation($"[RELATORIOS] Período: {viewModel.DataInicio:dd/MM/yyyy} a {viewModel.DataFim:dd/MM/yyyy}");
                _logger.LogInformation($"[RELATORIOS] CategoriaId: {viewModel.CategoriaId}, ContaId: {viewModel.ContaId}");

                // An empty-string parse yields an empty collection whose ToString joins and
                // URL-encodes the keys and values, giving a ready-made query string.
                var query = HttpUtility.ParseQueryString(string.Empty);
                // Dates are re-emitted as yyyy-MM-dd, so the API gets the same format whatever
                // pt-BR form the user typed.
                query["dataInicio"] = viewModel.DataInicio?.ToString("yyyy-MM-dd");
                query["dataFim"] = viewModel.DataFim?.ToString("yyyy-MM-dd");

                if (viewModel.CategoriaId.HasValue)
                    query["categoriaId"] = viewModel.CategoriaId.ToString();

                if (viewModel.ContaId.HasValue)
                    query["contaId"] = viewModel.ContaId.ToString();

                if (viewModel.OwnerUsuarioId.HasValue)
                    query["ownerUsuarioId"] = viewModel.OwnerUsuarioId.ToString();

                // Sent on every request, unlike the optional filters above, so the API receives
                // the resolved preference even when it came from the session.
                query["incluirCompartilhadas"] = incCompart ? "true" : "false";

                // Add appends rather than replaces, so ids 3 and 7 produce
                // SubcategoriaIds=3&SubcategoriaIds=7 in the query string.
                if (viewModel.SubcategoriaIds != null && viewModel.SubcategoriaIds.Any())
                {
                    foreach (var id in viewModel.SubcategoriaIds)
                    {
                        query.Add("SubcategoriaIds", id.ToString());
                    }
                }
                
                // Ocultar entradas ProjetadoFatura do relatório
                query["OcultarProjetadoFatura"] = "true";

                var url = $"api/Movimentacoes?{query.ToString()}";
                _logger.LogInformation($"[RELATORIOS] URL da API: {url}");
                // The main request completes before the history request starts, and both use this
                // same client and header.
                var response = await client.GetAsync(url);
                _logger.LogInformation($"[RELATORIOS] Status da API: {response.StatusCode}");

                if (response.IsSuccessStatusCode)
                {
                    // A null JSON body becomes an empty list, so the filters and sums below run
                    // over zero items instead of failing.
                    var data = await response.Content.ReadFromJsonAsync<List<MovimentacaoDTO>>();
                    var allData = data ?? new List<MovimentacaoDTO>();
                    // The filter that follows drops movements tagged TRANSFERENCIA or AJUSTE in
                    // any letter case, and those whose category is exactly "Ajuste de Saldo". A
                    // movement with a null tag is kept, because null compares unequal to both
                    // strings.
                    _logger.LogInformation($"[RELATORIOS] Total de registros da API: {allData.Count}");
                    
                    // Filtrar transferências do relatório (sempre exclui)
                    viewModel.Resultados = allData.Where(m => 
                        m.MovimentacaoTag?.ToUpper() != "TRANSFERENCIA" && 
                        m.MovimentacaoTag?.ToUpper() != "AJUSTE" &&
                        m.MovimentacaoCategoria != "Ajuste de Saldo"
                    ).ToList();
                    
                    // Effective means position "C", compared case-insensitively. Movements with a
                    // null position are removed when this option is on.
                    if (somenteEfetivados)
                    {
                        viewModel.Resultados = viewModel.Resultados.Where(m => m.MovimentacaoPosicao?.ToUpper() == "C").ToList();
                        _logger.LogInformation($"[RELATORIOS] Após filtrar somente efetivados: {viewModel.Resultados.Count}");
                    }
                    
                    _logger.LogInformation($"[RELATORIOS] Após filtrar transferências: {viewModel.Resultados.Count}");
                    
                    // Logs a warning when the API returned rows but the filters removed all of
                    // them. That includes the case where only the effective-only filter emptied
                    // the list.
                    if (allData.Count > 0 && viewModel.Resultados.Count == 0)
                    {
                        _logger.LogWarning($"[RELATORIOS] ATENÇÃO: Todos os {allData.Count} registros foram filtrados como transferências!");
                    }
                    
                    // Income sums the positive values, and expenses take the absolute value of the
                    // sum of the negative ones. Zero values count in neither. With +100, -40 and
                    // -10, receitas is 100, despesas 50 and saldo 50. The totals use the filtered
                    // list, so excluded transfers and adjustments never affect them.
                    viewModel.TotalReceitas = viewModel.Resultados.Where(m => m.MovimentacaoValor > 0).Sum(m => m.MovimentacaoValor);
                    viewModel.TotalDespesas = Math.Abs(viewModel.Resultados.Where(m => m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor));
                    viewModel.SaldoPeriodo = viewModel.TotalReceitas - viewModel.TotalDespesas;
                    _logger.LogInformation($"[RELATORIOS] Receitas: {viewModel.TotalReceitas:C2}, Despesas: {viewModel.TotalDespesas:C2}, Saldo: {viewModel.SaldoPeriodo:C2}");
                }
                else
                {
                     // On a non-success status the error body is logged, and Resultados and the
                     // totals are not assigned on this path.
                     var errorContent = await response.Content.ReadAsStringAsync();
                     _logger.LogError($"[RELATORIOS] Erro na API: {response.StatusCode} - {errorContent}");
                }

                // Preparar dados históricos para o gráfico de tendências (últimos 12 meses)
                var dataInicioHistorico = DateTime.Now.AddMonths(-12).Date;
                // The trend window runs from twelve months before today through today and does not
                // depend on the chosen period. Only the category and the shared flag carry over
                // from the filter, so account, owner, subcategory and effective-only choices do
                // not shape the chart.
                var dataFimHistorico = DateTime.Now.Date;
                
                var queryHistorico = HttpUtility.ParseQueryString(string.Empty);
                queryHistorico["dataInicio"] = dataInicioHistorico.ToString("yyyy-MM-dd");
                queryHistorico["dataFim"] = dataFimHistorico.ToString("yyyy-MM-dd");
                
                if (viewModel.CategoriaId.HasValue)
                    queryHistorico["categoriaId"] = viewModel.CategoriaId.ToString();
                queryHistorico["incluirCompartilhadas"] = incCompart ? "true" : "false";
                queryHistorico["OcultarProjetadoFatura"] = "true";
                    
                // Interpolation calls the collection's ToString, producing the same encoded form
                // as the main query.
                var urlHistorico = $"api/Movimentacoes?{queryHistorico}";
                var responseHistorico = await client.GetAsync(urlHistorico);
                
                if (responseHistorico.IsSuccessStatusCode)
                {
                    // The same transfer and adjustment exclusion is applied before grouping.
                    // Expenses are then grouped by the first day of their month, category and
                    // fixed-expense flag. For example, two expenses of -30 and -20 in the same
                    // month, category and flag become one point with Total 50. Points are ordered
                    // by month.
                    var dataHistorico = await responseHistorico.Content.ReadFromJsonAsync<List<MovimentacaoDTO>>();
                    var historicoAll = dataHistorico ?? new List<MovimentacaoDTO>();
                    var resultadosHistoricos = historicoAll.Where(m => 
                        m.MovimentacaoTag?.ToUpper() != "TRANSFERENCIA" && 
                        m.MovimentacaoTag?.ToUpper() != "AJUSTE" &&
                        m.MovimentacaoCategoria != "Ajuste de Saldo"
                    ).ToList();
                    
                    // Agrupar despesas por categoria + despesa fixa/variável + mês
                    var despesasPorCategoriaIsFixa = resultadosHistoricos
                        .Where(m => m.MovimentacaoValor < 0)
                        .GroupBy(m => new { Mes = new DateTime(m.MovimentacaoData.Year, m.MovimentacaoData.Month, 1), Categoria = m.MovimentacaoCategoria, IsFixa = m.MovimentacaoDespfixa })
                        .Select(g => new { 
                            Mes = g.Key.Mes, 
                            Categoria = g.Key.Categoria,
                            IsFixa = g.Key.IsFixa,
                            Total = Math.Abs(g.Sum(m => m.MovimentacaoValor))
                        })
                        .OrderBy(x => x.Mes)
                        .ToList();
                    
                    // Passar dados para a view via ViewBag
                    ViewBag.TendenciaHistorica = System.Text.Json.JsonSerializer.Serialize(despesasPorCategoriaIsFixa);
                    // Both ViewBag entries are set only when the history call succeeds, so the
                    // view has to handle them being absent.
                    ViewBag.CategoriaFiltro = viewModel.CategoriaId;
                    
                    _logger.LogInformation($"[RELATORIOS] Dados históricos carregados: {despesasPorCategoriaIsFixa.Count} pontos");
                }
            }
            catch (Exception ex)
            {
                // Any exception from either API call is logged and swallowed, and the view then
                // renders with the filter and whatever lists and totals were already filled.
                _logger.LogError(ex, "[RELATORIOS] Error fetching report data");
            }

            

            return View(viewModel);
        }

        /// <summary>
        /// Analysis page gated by premium status. Users without premium features are redirected to
        /// a paywall URL tagged "reports". The info message is set unless the trial is known to
        /// have expired, so a null status also shows it. The aba value picks the tab that opens
        /// first.
        /// </summary>
        public async Task<IActionResult> Analise(string aba = "dashboard")
        {
            var client = CreateAuthenticatedClient();
            var premium = await NorsaRo.Web.Helpers.PremiumHelper.GetPremiumStatusAsync(client);
            // A null status counts as not premium, since null is not equal to true.
            if (premium?.HasPremiumFeatures != true)
            {
                if (premium?.TrialExpirado != true)
                    TempData["InfoMessage"] = "O recurso de Análise Financeira é exclusivo para usuários Premium.";
                return Redirect(NorsaRo.Web.Helpers.PremiumHelper.PaywallUrl(premium, "reports"));
            }

            ViewBag.AbaAtiva = aba;

            // Detecta se o usuário participa de alguma conta compartilhada (reusa a rota de contas).
            try
            {
                // HasSharedAccounts is assigned only when this call succeeds. After a failed
                // status or an exception it stays unset, and the page still renders.
                var contasResp = await client.GetAsync("api/Contas?activeOnly=true");
                if (contasResp.IsSuccessStatusCode)
                {
                    var contas = await contasResp.Content.ReadFromJsonAsync<List<NorsaRo.Web.Models.DTOs.ContaDTO>>()
                                 ?? new List<NorsaRo.Web.Models.DTOs.ContaDTO>();
                    ViewBag.HasSharedAccounts = contas.Any(c => c.IsShared);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[ANALISE] falha ao checar contas compartilhadas");
            }

            // Valor pré-preenchido do toggle global (efêmero via Session).
            var inc = HttpContext.Session.GetString("Pref_IncluirCompartilhadas");
            // Prefills the toggle using the same rule as Index: a missing or unparseable session
            // string means false.
            ViewBag.IncluirCompartilhadas = inc != null && bool.TryParse(inc, out var b) && b;

            return View();
        }

        /// <summary>
        /// Lets the page change the shared-transactions choice without a reload. The stored string
        /// is what Index and Analise read when their own parameter is absent.
        /// </summary>
        [HttpPost]
        public IActionResult SetIncluirCompartilhadas(bool on)
        {
            HttpContext.Session.SetString("Pref_IncluirCompartilhadas", on ? "true" : "false");
            return Ok(new { success = true });
        }

        /// <summary>
        /// The JSON proxies below follow one pattern. Optional arguments become query keys only
        /// when supplied, leaving the API's own defaults in force. A success returns the upstream
        /// body unchanged as application/json. Any other status is passed through with no body, and
        /// an exception yields 500 carrying its message. Here the shared flag is forwarded only
        /// when sent, unlike Index, which always sends its resolved value.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Dashboard(int? ano, int? mes, bool? incluirCompartilhadas = null)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                var query = HttpUtility.ParseQueryString(string.Empty);
                if (ano.HasValue) query["ano"] = ano.ToString();
                if (mes.HasValue) query["mes"] = mes.ToString();
                if (incluirCompartilhadas.HasValue) query["incluirCompartilhadas"] = incluirCompartilhadas.Value ? "true" : "false";

                var response = await client.GetAsync($"api/Relatorios/Dashboard?{query}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar dashboard");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Dates bind as DateTime through normal model binding, not through the pt-BR parse used by
        /// Index. They are re-emitted as yyyy-MM-dd.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> GastosPorCategoria(DateTime? dataInicio, DateTime? dataFim, short? categoriaId, bool? incluirCompartilhadas = null)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                var query = HttpUtility.ParseQueryString(string.Empty);
                if (dataInicio.HasValue) query["dataInicio"] = dataInicio.Value.ToString("yyyy-MM-dd");
                if (dataFim.HasValue) query["dataFim"] = dataFim.Value.ToString("yyyy-MM-dd");
                if (categoriaId.HasValue) query["categoriaId"] = categoriaId.ToString();
                if (incluirCompartilhadas.HasValue) query["incluirCompartilhadas"] = incluirCompartilhadas.Value ? "true" : "false";

                var response = await client.GetAsync($"api/Relatorios/GastosPorCategoria?{query}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar gastos por categoria");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// meses is always sent and is 6 when the request omits it. Category and subcategory narrow
        /// the series only when given.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> EvolucaoMensal(int meses = 6, short? categoriaId = null, short? subcategoriaId = null, bool? incluirCompartilhadas = null)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                var query = HttpUtility.ParseQueryString(string.Empty);
                query["meses"] = meses.ToString();
                if (categoriaId.HasValue) query["categoriaId"] = categoriaId.Value.ToString();
                if (subcategoriaId.HasValue) query["subcategoriaId"] = subcategoriaId.Value.ToString();
                if (incluirCompartilhadas.HasValue) query["incluirCompartilhadas"] = incluirCompartilhadas.Value ? "true" : "false";

                var response = await client.GetAsync($"api/Relatorios/EvolucaoMensal?{query}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar evolução mensal");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Takes only year and month. No shared-transactions flag is forwarded to this route.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> PlanejadoRealizado(int? ano, int? mes)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                var query = HttpUtility.ParseQueryString(string.Empty);
                if (ano.HasValue) query["ano"] = ano.ToString();
                if (mes.HasValue) query["mes"] = mes.ToString();

                var response = await client.GetAsync($"api/Relatorios/PlanejadoRealizado?{query}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar planejado vs realizado");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Same proxy shape. Year and month are omitted from the query when absent, so the API
        /// decides the default month.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Cartoes(int? ano, int? mes)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                var query = HttpUtility.ParseQueryString(string.Empty);
                if (ano.HasValue) query["ano"] = ano.ToString();
                if (mes.HasValue) query["mes"] = mes.ToString();

                var response = await client.GetAsync($"api/Relatorios/Cartoes?{query}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar relatório de cartões");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Forwards the shared flag only when the caller supplies it, as Dashboard does.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> FluxoCaixa(int? ano, int? mes, bool? incluirCompartilhadas = null)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                var query = HttpUtility.ParseQueryString(string.Empty);
                if (ano.HasValue) query["ano"] = ano.ToString();
                if (mes.HasValue) query["mes"] = mes.ToString();
                if (incluirCompartilhadas.HasValue) query["incluirCompartilhadas"] = incluirCompartilhadas.Value ? "true" : "false";

                var response = await client.GetAsync($"api/Relatorios/FluxoCaixa?{query}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar fluxo de caixa");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Year and month are the only inputs, and each is sent only when present.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> SaudeFinanceira(int? ano, int? mes)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                var query = HttpUtility.ParseQueryString(string.Empty);
                if (ano.HasValue) query["ano"] = ano.ToString();
                if (mes.HasValue) query["mes"] = mes.ToString();

                var response = await client.GetAsync($"api/Relatorios/SaudeFinanceira?{query}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar saúde financeira");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Same optional year and month pattern as SaudeFinanceira, relayed to the insights route.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> InsightsGastos(int? ano, int? mes)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                var query = HttpUtility.ParseQueryString(string.Empty);
                if (ano.HasValue) query["ano"] = ano.ToString();
                if (mes.HasValue) query["mes"] = mes.ToString();

                var response = await client.GetAsync($"api/Relatorios/InsightsGastos?{query}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar insights de gastos");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Relays payables and receivables for an optional year and month.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> ContasPagarReceber(int? ano, int? mes)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                var query = HttpUtility.ParseQueryString(string.Empty);
                if (ano.HasValue) query["ano"] = ano.ToString();
                if (mes.HasValue) query["mes"] = mes.ToString();

                var response = await client.GetAsync($"api/Relatorios/ContasPagarReceber?{query}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar contas a pagar/receber");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// All four parameters are non-nullable, so each one is always sent. A value missing from
        /// the request binds to 0 and is forwarded as 0.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> ComparativoMensal(int anoA, int mesA, int anoB, int mesB)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                var query = HttpUtility.ParseQueryString(string.Empty);
                query["anoA"] = anoA.ToString();
                query["mesA"] = mesA.ToString();
                query["anoB"] = anoB.ToString();
                query["mesB"] = mesB.ToString();

                var response = await client.GetAsync($"api/Relatorios/ComparativoMensal?{query}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar comparativo mensal");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Takes no arguments and relays the route's JSON as is.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> ProgressoMetas()
        {
            try
            {
                var client = CreateAuthenticatedClient();

                var response = await client.GetAsync("api/Relatorios/ProgressoMetas");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar progresso das metas");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Relays flows between accounts for an optional year and month.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> FluxoEntreContas(int? ano, int? mes)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                var query = HttpUtility.ParseQueryString(string.Empty);
                if (ano.HasValue) query["ano"] = ano.ToString();
                if (mes.HasValue) query["mes"] = mes.ToString();

                var response = await client.GetAsync($"api/Relatorios/FluxoEntreContas?{query}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar fluxo entre contas");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Returns 404 when the edition has AI disabled, so the page looks absent rather than
        /// locked. Otherwise premium status fills ViewBag.IsPremium, which is false when the status
        /// is null, and plan data is loaded only for users without premium features.
        /// </summary>
        public async Task<IActionResult> MensalIA()
        {
            if (!_edition.AiEnabled)
                return NotFound();

            var client = CreateAuthenticatedClient();
            var premium = await NorsaRo.Web.Helpers.PremiumHelper.GetPremiumStatusAsync(client);
            ViewBag.IsPremium = premium?.HasPremiumFeatures ?? false;
            if (!ViewBag.IsPremium)
                await NorsaRo.Web.Helpers.PremiumHelper.LoadPlansIntoViewBagAsync(client, ViewBag);
            return View();
        }

        // API proxies for AI Reports
        [HttpGet]
        public async Task<IActionResult> ListarRelatoriosIA()
        {
            // Unlike the report proxies above, the AI proxies read the body before checking the
            // status, so an error response's body is returned to the caller along with its status
            // code.
            try
            {
                var client = CreateAuthenticatedClient();
                var response = await client.GetAsync("api/Relatorios/ai");
                var content = await response.Content.ReadAsStringAsync();
                
                if (response.IsSuccessStatusCode)
                    return Content(content, "application/json");
                
                return StatusCode((int)response.StatusCode, content);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao listar relatórios IA");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        [HttpGet]
        public async Task<IActionResult> ObterRelatorioIA(int ano, int mes)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                // Year and month travel as path segments rather than query keys.
                var response = await client.GetAsync($"api/Relatorios/ai/{ano}/{mes}");
                var content = await response.Content.ReadAsStringAsync();
                
                if (response.IsSuccessStatusCode)
                    return Content(content, "application/json");
                
                return StatusCode((int)response.StatusCode, content);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao obter relatório IA");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        [HttpPost]
        public async Task<IActionResult> GerarRelatorioIA(int ano, int mes)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                // Posts with no body, so the path alone tells the API which month to generate. The
                // response is relayed with its own status.
                var response = await client.PostAsync($"api/Relatorios/ai/{ano}/{mes}/generate", null);
                var content = await response.Content.ReadAsStringAsync();
                
                if (response.IsSuccessStatusCode)
                    return Content(content, "application/json");
                
                return StatusCode((int)response.StatusCode, content);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao gerar relatório IA");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        // Janela do Imposto de Renda: redireciona para InvestimentosController.IRPF
        // preservando o parametro de ano.
        public IActionResult IRPF(int? ano)
        {
            return RedirectToAction("IRPF", "Investimentos", new { ano });
        }

        /// <summary>
        /// Only active categories are requested, which matches the list PopulateLists loads for the
        /// form.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> ListarCategorias()
        {
             try
            {
                var client = CreateAuthenticatedClient();
                var response = await client.GetAsync("api/Categorias?activeOnly=true");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar categorias");
                return StatusCode(500, new { error = ex.Message });
            }
        }
        
        /// <summary>
        /// categoriaId goes into the path. A request without it binds to 0 and asks for the
        /// subcategories of category 0.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> ListarSubcategorias(short categoriaId)
        {
             try
            {
                var client = CreateAuthenticatedClient();
                var response = await client.GetAsync($"api/Subcategorias/ByCategoria/{categoriaId}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar subcategorias");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Relays merchant insights from a separate API route, using the same optional year and
        /// month pattern.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> MerchantInsights(int? ano, int? mes)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                var query = HttpUtility.ParseQueryString(string.Empty);
                if (ano.HasValue) query["ano"] = ano.ToString();
                if (mes.HasValue) query["mes"] = mes.ToString();

                var response = await client.GetAsync($"api/Pluggy/MerchantInsights?{query}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    return Content(json, "application/json");
                }
                return StatusCode((int)response.StatusCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar merchant insights");
                return StatusCode(500, new { error = ex.Message });
            }
        }

        /// <summary>
        /// Dates use the same pt-BR parse as Index, but an unparseable or missing date is simply
        /// left out of the query rather than replaced by a default month. excluirTransferencias is
        /// sent only when true. The shared flag is always sent and is "false" unless the request
        /// says true.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> ExportarCSV(string? dataInicio, string? dataFim,
            short? categoriaId, short? contaId, short? ownerUsuarioId,
            bool? excluirTransferencias, bool? incluirCompartilhadas)
        {
            try
            {
                var client = CreateAuthenticatedClient();
                var query = HttpUtility.ParseQueryString(string.Empty);
                
                if (!string.IsNullOrEmpty(dataInicio) && DateTime.TryParse(dataInicio, new System.Globalization.CultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out var dtInicio))
                    query["dataInicio"] = dtInicio.ToString("yyyy-MM-dd");
                if (!string.IsNullOrEmpty(dataFim) && DateTime.TryParse(dataFim, new System.Globalization.CultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out var dtFim))
                    query["dataFim"] = dtFim.ToString("yyyy-MM-dd");
                if (categoriaId.HasValue)
                    query["categoriaId"] = categoriaId.ToString();
                if (contaId.HasValue)
                    query["contaId"] = contaId.ToString();
                if (ownerUsuarioId.HasValue)
                    query["ownerUsuarioId"] = ownerUsuarioId.ToString();
                if (excluirTransferencias == true)
                    query["excluirTransferencias"] = "true";
                query["incluirCompartilhadas"] = incluirCompartilhadas == true ? "true" : "false";

                var response = await client.GetAsync($"api/Export/transactions?{query}");
                if (response.IsSuccessStatusCode)
                {
                    // The file name prefers the extended filename* value of Content-Disposition,
                    // then the plain filename, and finally a fixed fallback when the header is
                    // missing.
                    var content = await response.Content.ReadAsByteArrayAsync();
                    var disposition = response.Content.Headers.ContentDisposition;
                    var fileName = disposition?.FileNameStar
                        ?? disposition?.FileName
                        ?? "norsaro_extrato.csv";
                    // The upstream bytes are returned untouched under a UTF-8 CSV content type, so
                    // the browser downloads them with the chosen name.
                    return File(content, "text/csv; charset=utf-8", fileName);
                }

                _logger.LogError("[EXPORT] API returned {Status}", response.StatusCode);
                // Error paths return a fixed message instead of the upstream body or exception
                // text.
                return StatusCode((int)response.StatusCode, "Erro ao exportar dados");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao exportar CSV");
                return StatusCode(500, "Erro ao exportar dados");
            }
        }

        /// <summary>
        /// Shared by most actions. It creates a new named client and attaches the AccessToken claim
        /// as a Bearer header when the claim exists, and otherwise leaves the client without
        /// Authorization.
        /// </summary>
        private HttpClient CreateAuthenticatedClient()
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
            }
            return client;
        }

        /// <summary>
        /// Fills the form's dropdown lists. A list whose call fails keeps whatever value the view
        /// model already had, because it is assigned only on success.
        /// </summary>
        private async Task PopulateLists(MovimentacaoFilterViewModel viewModel)
        {
            var client = _httpClientFactory.CreateClient("API");
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (token != null)
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Value);
            }

            var usuarioIdClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            short usuarioId = short.Parse(usuarioIdClaim?.Value ?? "0");

            // Both requests start before either is awaited, so accounts and categories load
            // concurrently.
            var contasTask = client.GetAsync("api/Contas?activeOnly=true");
            var categoriasTask = client.GetAsync("api/Categorias?activeOnly=true");

            await Task.WhenAll(contasTask, categoriasTask);

            // After WhenAll, reading Result does not block, because both tasks have already
            // completed.
            if (contasTask.Result.IsSuccessStatusCode)
            {
                viewModel.Contas = await contasTask.Result.Content.ReadFromJsonAsync<List<ContaDTO>>() ?? new List<ContaDTO>();
            }

            if (categoriasTask.Result.IsSuccessStatusCode)
            {
                viewModel.Categorias = await categoriasTask.Result.Content.ReadFromJsonAsync<List<CategoriaDTO>>() ?? new List<CategoriaDTO>();
            }

            // Subcategories are fetched only when a category is selected, and only after the two
            // parallel calls finish.
            if (viewModel.CategoriaId.HasValue)
            {
                var response = await client.GetAsync($"api/Subcategorias/ByCategoria/{viewModel.CategoriaId}");
                if (response.IsSuccessStatusCode)
                {
                    viewModel.Subcategorias = await response.Content.ReadFromJsonAsync<List<SubcategoriaDTO>>() ?? new List<SubcategoriaDTO>();
                }
            }
        }

        // ========== REPORT BUILDER ==========

        [HttpGet("Relatorios/ReportData/Query")]
        public async Task<IActionResult> ReportDataQuery()
        {
            // The attribute route fixes this URL. The whole incoming query string, including its
            // leading "?", is appended unchanged, so the report builder's filters reach the API
            // without being parsed here.
            var client = CreateAuthenticatedClient();
            var queryString = Request.QueryString.ToString();
            var url = $"api/ReportData/Query{queryString}";
            
            var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
                return StatusCode((int)response.StatusCode, "Erro ao buscar dados do relatório");

            var json = await response.Content.ReadAsStringAsync();
            return Content(json, "application/json");
        }

        [HttpGet("Relatorios/ReportData/Metadata")]
        public async Task<IActionResult> ReportDataMetadata()
        {
            // Takes no parameters. A non-success status returns a fixed message with the upstream
            // status code.
            var client = CreateAuthenticatedClient();
            
            var response = await client.GetAsync("api/ReportData/Metadata");
            if (!response.IsSuccessStatusCode)
                return StatusCode((int)response.StatusCode, "Erro ao buscar metadados");

            var json = await response.Content.ReadAsStringAsync();
            return Content(json, "application/json");
        }
    }
}
