using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Services;
using NorsaRo.Web.Models.ViewModels;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;

namespace NorsaRo.Web.Controllers;

[Authorize]
public partial class MovimentacoesController : Controller
{
    // GET: MovimentacoesController/Create
    public async Task<IActionResult> Create(string tipoForca, string tipo, DateTime? data, short? contaId, bool fromFixedExpenses = false, bool isVirtual = false, decimal? baseId = null, string? returnUrl = null)
    {
        if (Request.Query["embed"] == "1") ViewBag.HideMenu = true;

        if (!string.IsNullOrEmpty(tipoForca))
        {
            // Any tipoForca other than "receita", in any letter case, forces "S".
            tipo = tipoForca.ToLower() == "receita" ? "E" : "S";
        }

        var viewModel = new MovimentacaoCreateViewModel
        {
            MovimentacaoData = data ?? DateTime.Now,
            ContaId = contaId ?? 0,
            TipoMovimentacao = tipo
        };

        // The type always ends up "E" or "S" only when it comes from tipoForca, the default here,
        // or the base entry. A raw tipo value is kept as sent.
        if (string.IsNullOrEmpty(viewModel.TipoMovimentacao))
        {
            viewModel.TipoMovimentacao = "S";
        }

        if (fromFixedExpenses)
        {
            _logger.LogInformation("[CREATE] fromFixedExpenses=true, setting ViewBag.FromFixedExpenses=true");
            viewModel.MovimentacaoDespfixa = true;
            ViewBag.FromFixedExpenses = true;
        }
        else
        {
            _logger.LogInformation("[CREATE] fromFixedExpenses=false");
        }

        if (isVirtual)
        {
            ViewBag.IsVirtual = true;

        }

        // Handle Recurring Fixed Expense Prefill
        if (baseId.HasValue)
        {
            // A failed lookup only logs the error. The form still opens with whatever was set
            // before the prefill.
            try 
            {
                var client = _httpClientFactory.CreateClient("API");
                var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                if (accessToken != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Value);

                var ownerUsuarioId = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value ?? "0";

                // Fetch the base transaction
                var response = await client.GetFromJsonAsync<NorsaRo.Web.Models.DTOs.MovimentacaoDTO>($"api/Movimentacoes/{baseId}");
                if (response != null)
                {
                    viewModel.MovimentacaoDesc = response.MovimentacaoDesc;
                    viewModel.MovimentacaoValor = Math.Abs(response.MovimentacaoValor);
                    viewModel.ContaId = response.ContaId ?? response.Conta?.ContaId ?? 0;
                    viewModel.CategoriaId = response.CategoriaId ?? response.Categoria?.CategoriaId ?? 0;
                    viewModel.SubcategoriaId = response.SubcategoriaId;
                    viewModel.MovimentacaoObs = response.MovimentacaoObs; // Direct copy for instances
                    viewModel.MovimentacaoOrigemId = 0;
                   // A new instance is linked to its recurring template through
                   // MovimentacaoOrigemTemplateId, not MovimentacaoOrigemId. It is never itself a
                   // fixed-expense template.
                   viewModel.MovimentacaoOrigemTemplateId = baseId.Value;
                    viewModel.MovimentacaoDespfixa = false; // It is the instance
                    // The stored value is made positive a few lines up, so the sign survives only
                    // here. A negative base value becomes "S", and zero or positive becomes "E".
                    viewModel.TipoMovimentacao = response.MovimentacaoValor < 0 ? "S" : "E";
                    // Admin logic: if the owner is different from current user, enforce sharing settings
                    var currentUserId = short.TryParse(ownerUsuarioId, out short u) ? u : (short)0;
                    // OwnerUsuarioId stays 0 when the base entry belongs to the current user or
                    // has no owner. It is non-zero only when the entry belongs to someone else,
                    // and that switches the category fields to read-only below.
                    viewModel.OwnerUsuarioId = (response.UsuarioId != 0 && response.UsuarioId != currentUserId) 
                        ? response.UsuarioId 
                        : (short)0;

                    if (viewModel.OwnerUsuarioId > 0)
                    {
                        ViewBag.SharedCatReadonly = true;
                        ViewBag.CatNomeRO = response.MovimentacaoCategoria?.Trim() ?? "";
                        ViewBag.SubNomeRO = response.MovimentacaoSubcategoria?.Trim() ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching base transaction");
            }
        }

        await PopulateLists(viewModel);
        GenerateFaturaOptions(viewModel);

        if (!string.IsNullOrEmpty(returnUrl))
        {
            ViewBag.ReturnUrl = returnUrl;
        }

        return View(viewModel);
    }

    // GET: MovimentacoesController/Index
    public async Task<IActionResult> Index(
        string? dataInicio,
        string? dataFim, 
        string? descricao,
        short? categoriaId,
        short? contaId,
        short? ownerUsuarioId,
        bool? status,
        bool? excluirTransferencias,
        // Card details toggle
        bool? mostrarDetalhesCartao,
        bool? somenteTransferencias,
        string? sortColumn = "MovimentacaoData",
        string? sortDirection = "desc")
    {
        ViewBag.TipoIndex = TempData["TipoIndex"];

        // Handle embedded mode to hide menus
        if (Request.Query["embed"] == "1") ViewBag.HideMenu = true;

        // Ensure HTTP client has auth header
        var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
        if (accessToken != null)
        {
            _httpClient.DefaultRequestHeaders.Authorization = new
            AuthenticationHeaderValue("Bearer", accessToken.Value);
        }

        // Default: last 90 days
        var diasAtras = 90;
        var hoje = DateTime.UtcNow;

        // Dates are passed through as given. The defaults are today in UTC and 90 days earlier,
        // both as yyyy-MM-dd.
        var dataInicioAtivo = dataInicio ?? hoje.AddDays(-diasAtras).ToString("yyyy-MM-dd");
        var dataFimAtivo = dataFim ?? hoje.ToString("yyyy-MM-dd");
        
        _logger.LogInformation("[INDEX MOVIMENTACOES] Today's date (UTC): {Hoje}", hoje.ToString("yyyy-MM-dd HH:mm:ss"));
        _logger.LogInformation("[INDEX MOVIMENTACOES] Start date: {DataInicio}", dataInicioAtivo);
        _logger.LogInformation("[INDEX MOVIMENTACOES] End date: {DataFim}", dataFimAtivo);

        // Context Logic (Family vs Admin vs User)
        var role = User.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Role)?.Value ?? "";
        int? finalOwnerId = null;

        // ADM with no impersonation in session sends no owner filter, so ownerUsuarioId from the
        // query is discarded. Other roles never keep the query's owner either: it is cleared or
        // replaced by the claim.
        if (role == "ADM")
        {
            var impersonated = HttpContext.Session.GetString("AdminImpersonateId");
            if (!string.IsNullOrEmpty(impersonated))
                finalOwnerId = int.Parse(impersonated);
            else
                ownerUsuarioId = null; // No filter for ADM's own view
        }
        else
        {
            var familyOwners = HttpContext.Session.GetString("FamilyOwnerIds");
            // Empty entries are dropped before counting. "5,7" counts 2 and gives the family view,
            // while "5" or "5," counts 1 and falls back to the single-user filter.
            var count = System.Linq.Enumerable.Count((familyOwners ?? "").Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries));
            if (!string.IsNullOrEmpty(familyOwners) && count > 1)
            {
                // Multi-user context (Explicit Family): Don't set OwnerUsuarioId here.
                // We use 'FilterUsuarioIds' instead to match ALL family members.
                _logger.LogInformation("[Movimentacoes] Multi-user context detected ({Count} owners). Using FilterUsuarioIds.", count);
                ownerUsuarioId = null;
            }
            else
            {
                // Single-user context: Explicitly filter by current user
                var idClaim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value;
                if (int.TryParse(idClaim, out int currentUserId))
                {
                    finalOwnerId = currentUserId;
                    ownerUsuarioId = (short)currentUserId;
                }
            }
        }

        // Build API URL with all parameters
        // Using search-relatorio for ADM, search for common users
        var endpoint = role == "ADM" ? "Movimentacoes/search-relatorio" : "Movimentacoes/search";
        var apiUrl = $"api/{endpoint}?dataInicio={dataInicioAtivo}&dataFim={dataFimAtivo}";
        if (!string.IsNullOrEmpty(descricao)) apiUrl += $"&descricao={Uri.EscapeDataString(descricao)}";
        // Only positive ids reach the API. Zero or null means no filter for owner, account and
        // category alike.
        if (ownerUsuarioId.HasValue && ownerUsuarioId > 0) apiUrl += $"&ownerUsuarioId={ownerUsuarioId}";
        if (contaId.HasValue && contaId > 0) apiUrl += $"&contaId={contaId}";
        if (status.HasValue) apiUrl += $"&status={status}";
        if (categoriaId.HasValue && categoriaId > 0) apiUrl += $"&categoriaId={categoriaId}";



        _logger.LogInformation("[Movimentacoes] Filter: DataInicio={DataInicio}, DataFim={DataFim}, Desc={Desc}, OwnerUsuarioId={OwnerUsuarioId}, ContaId={ContaId}, Status={Status}, CategoriaId={CategoriaId}",
            dataInicioAtivo, dataFimAtivo, descricao ?? "null", ownerUsuarioId, contaId ?? 0, status, categoriaId);
        _logger.LogInformation("[Movimentacoes] API URL: {ApiUrl}", apiUrl);
        _logger.LogInformation("[Movimentacoes] API Path: {Path}", apiUrl);


        // Call API with search parameters (use ADM endpoint if admin to see all records)
       
        var response = await _httpClient.GetAsync(apiUrl);
        // A non-success status, or a body that deserializes to null, drops to the fallback view
        // with an empty list and a permissions message.
        if (response.IsSuccessStatusCode)
        {
            var message = await response.Content.ReadAsStringAsync();
            var responseContent = System.Text.Json.JsonSerializer.Deserialize<List<NorsaRo.Web.Models.DTOs.MovimentacaoDTO>>(message,
                new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            _logger.LogInformation("[Movimentacoes] Retrieved {Count} movimentacoes", responseContent?.Count ?? 0);
            
            // Cache for Dashboard optimization
            if (responseContent != null)
            {
                 // This caches the list as the API returned it, before the transfer filters and
                 // sorting below. HomeDataLimit is the default 90-day lower bound even when
                 // dataInicio was supplied.
                 TempData["HomeMovimentacoes"] = System.Text.Json.JsonSerializer.Serialize(responseContent);
                 TempData["HomeDataLimit"] = hoje.AddDays(-diasAtras).ToString("yyyy-MM-dd");
            }

            // Filtrar transferências bancárias (but keep transfers linked to FATURA category)
            if (excluirTransferencias == true)
            {
                // A transfer is recognised only by these exact description prefixes, which are
                // case-sensitive. A transfer whose category contains "FATURA" is kept even when
                // transfers are excluded.
                responseContent = responseContent?.Where(m =>
                    (m.MovimentacaoDesc == null ||
                     (!m.MovimentacaoDesc.StartsWith("Transferencia Enviada -") &&
                      !m.MovimentacaoDesc.StartsWith("Transferencia Recebida -"))) ||
                    (m.MovimentacaoCategoria != null && m.MovimentacaoCategoria.Contains("FATURA"))
                ).ToList();
            }

            // Mostrar apenas transferências entre contas
            if (somenteTransferencias == true)
            {
                // If both excluirTransferencias and somenteTransferencias are true, the second
                // filter runs on what the first kept. The result is then only the FATURA-linked
                // transfers.
                responseContent = responseContent?.Where(m =>
                    m.MovimentacaoDesc != null &&
                    (m.MovimentacaoDesc.StartsWith("Transferencia Enviada -") ||
                     m.MovimentacaoDesc.StartsWith("Transferencia Recebida -"))
                ).ToList();
            }

            if (responseContent != null)
            {
                // Any other or missing column falls back to date descending. For a known column,
                // every direction except exactly "desc" sorts ascending.
                switch (sortColumn?.ToLower())
                {
                    case "movimentacaodata":
                        responseContent = sortDirection == "desc"
                            ? responseContent.OrderByDescending(m => m.MovimentacaoData).ToList()
                            : responseContent.OrderBy(m => m.MovimentacaoData).ToList();
                        break;
                    case "fatura":
                        // A missing FaturaRef sorts as 0, so entries without an invoice come first
                        // ascending and last descending.
                        responseContent = sortDirection == "desc"
                            ? responseContent.OrderByDescending(m => m.FaturaRef ?? 0).ToList()
                            : responseContent.OrderBy(m => m.FaturaRef ?? 0).ToList();
                        break;
                    default:
                        responseContent = responseContent.OrderByDescending(m => m.MovimentacaoData).ToList();
                        break;
                }
            }

            // Calcular totais
            
            _logger.LogInformation("[Movimentacoes] Status filter: {Status}", status);
            
            // Only entries whose Status is false count toward the three balances. The listed rows
            // below still include every status.
            var filteredTotals = responseContent?.Where(m => !m.Status).ToList();
            // Both windows are counted from DateTime.UtcNow.AddDays(-29), not from the requested
            // date range. For example, if that instant is 29 days back, anything older goes to
            // saldoAnterior and the rest to totalPeriodo. Together they add up to saldoAtual.
            decimal saldoAnterior = filteredTotals?.Where(m => m.MovimentacaoData < DateTime.UtcNow.AddDays(-30 + 1)).Sum(m => m.MovimentacaoValor) ?? 0;
            decimal totalPeriodo = filteredTotals?.Where(m => m.MovimentacaoData >= DateTime.UtcNow.AddDays(-30 + 1)).Sum(m => m.MovimentacaoValor) ?? 0;
            decimal saldoAtual = filteredTotals?.Sum(m => m.MovimentacaoValor) ?? 0;
            _logger.LogInformation("[Movimentacoes] Correct calculations → Saldo Anterior: {SaldoAnterior}, Total Período: {TotalPeriodo}, Saldo Atual: {SaldoAtual}",
saldoAnterior, totalPeriodo, saldoAtual);

            ViewBag.SaldoAnterior = saldoAnterior;
            ViewBag.TotalPeriodo = totalPeriodo;
            ViewBag.SaldoAtual = saldoAtual;

            

     


           // Load Family Members for filter
            try 
            {
                var usersResp = await _httpClient.GetAsync("api/Usuarios");
                if (usersResp.IsSuccessStatusCode)
                {
                     var usersContent = await usersResp.Content.ReadAsStringAsync();
                     var users = System.Text.Json.JsonSerializer.Deserialize<List<NorsaRo.Web.Models.DTOs.UsuarioDTO>>(usersContent, new System.Text.Json.JsonSerializerOptions{PropertyNameCaseInsensitive=true});
                     if(users != null) 
                     {
                         ViewBag.FamilyMembers = users.Select(u => 
                            new SelectListItem { 
                                Value = u.UsuarioId.ToString(), 
                                Text = u.UsuarioApelido, 
                                Selected = (ownerUsuarioId != null && (short)u.UsuarioId == ownerUsuarioId) || 
                                           (ownerUsuarioId == null && User.IsInRole("ADM"))
                            }).OrderBy(m=>m.Text).ToList(); 
                     }
                }
            }
            catch(Exception ex) { _logger.LogError(ex, "Error fetching users"); }


            if (responseContent != null)
            {
                // Contas and Categorias already filtered by API
                var filteredContent = responseContent;

                // An empty result still renders the normal view with totals of zero, not the
                // fallback.
                if (!filteredContent.Any())
                {
                    ViewBag.Message = "Nenhuma movimentação encontrada no período";
                }

                // Check if return from Invest to show detailed view
                var returnController = HttpContext.Session.GetString("ReturnController");
                var returnAction = HttpContext.Session.GetString("ReturnAction");
                
                // The Invest return flag forces the card-detail view once. The session keys are
                // removed so that later visits use the query value again.
                if (returnController == "Invest" && returnAction == "Index")
                {
                    _logger.LogInformation("[Movimentacoes] Return from Invest detected - setting ShowCardDetails to true");
                    mostrarDetalhesCartao = true;
                    // Clear the session
                    HttpContext.Session.Remove("ReturnController");
                    HttpContext.Session.Remove("ReturnAction");
                }
                
                // Mapping logic:
                var list = filteredContent.Select(m => new NorsaRo.Web.Models.ViewModels.Movimentacao {
                     MovimentacaoId = m.MovimentacaoId,
                     UsuarioId = m.UsuarioId,
                     MovimentacaoData = m.MovimentacaoData,
                     MovimentacaoValor = m.MovimentacaoValor,
                     MovimentacaoDesc = m.MovimentacaoDesc,
                     MovimentacaoCategoria = m.MovimentacaoCategoria,
                     MovimentacaoSubcategoria = m.MovimentacaoSubcategoria,
                     MovimentacaoObs = m.MovimentacaoObs,
                     TipoMovimentacao = m.TipoMovimentacao,
                     ContaId = m.ContaId ?? (short?)m.Conta?.ContaId ?? 0,
                     ContaMae = m.Conta?.ContaMae?.ContaMae1 ?? "",
                     ContaDesc = m.Conta?.ContaDesc ?? "",
                     CtmeId = m.Conta?.CtmeId ?? 0,
                     CategoriaId = m.CategoriaId ?? (short?)m.Categoria?.CategoriaId ?? 0,
                     CategoriaDesc = m.Categoria?.CategoriaDesc ?? "",
                     CategoriaGer = m.Categoria?.CategoriaGer ?? "",
                     SubcategoriaId = m.SubcategoriaId ?? (short?)m.Subcategoria?.SubCategoriaId,
                     SubcategoriaDesc = m.Subcategoria?.SubcategoriaDesc,
                     SubcategoriaGer = m.Subcategoria?.SubcategoriaGer,
                     Compra = m.Compra?.CompraId ?? 0,
                    ParcelaRef = m.Compra?.CompraParcelas ?? 0,
                    FaturaRef = m.FaturaRef,
                    // Nested objects if populated by API
                    Conta = m.Conta == null ? null : new NorsaRo.Web.Models.ViewModels.Conta {
                         ContaId = m.Conta.ContaId,
                         ContaDesc = m.Conta.ContaDesc,
                         ContaMae = m.Conta.ContaMae,
                         Bandeira = m.Conta.Bandeira
                    },
                    Cartao = m.Cartao == null ? null : new NorsaRo.Web.Models.ViewModels.Conta {
                          ContaDesc = m.Cartao.ContaDesc
                    },
                    // Despesa Fixa properties
                    MovimentacaoDespfixa = m.MovimentacaoDespfixa ?? false,
                    MovimentacaoOrigemTemplateId = m.MovimentacaoDespfixa ?? false ? m.MovimentacaoId : m.MovimentacaoOrigemTemplateId
                }).ToList();
                
                // Calcular totais (value is already correct from API)
                var totalMovimentacoes = list.Sum(m => m.MovimentacaoValor);
                
                var movimentacaoVM = new NorsaRo.Web.Models.ViewModels.MovimentacaoIndexViewModel
                {
                    Movimentacoes = list,
                    TotalMovimentacoes = totalMovimentacoes,
                    MostrarDetalhesCartao = mostrarDetalhesCartao ?? false
                };

                return View("Index", movimentacaoVM);
            }
        }
        
        _logger.LogWarning("[Movimentacoes] API returned empty or failed. Falling back to simple view.");
        
        // Aviso caso email não possua permissões ou seja necessário verificar o login
        ViewBag.Message = "Não foi possivel obter as informações, verifique as permissões que o seu usuário possui ou realize novamente o processo de login";

        var movimentacaoVMFallback = new NorsaRo.Web.Models.ViewModels.MovimentacaoIndexViewModel
        {
            Movimentacoes = new List<NorsaRo.Web.Models.ViewModels.Movimentacao>(),
            TotalMovimentacoes = 0,
            MostrarDetalhesCartao = false
        };

        return View(movimentacaoVMFallback);
    }
}
