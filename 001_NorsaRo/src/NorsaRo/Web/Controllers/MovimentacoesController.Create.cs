/*
 * Builds the GET form for a new transaction from query values, optionally prefilled from an
 * existing transaction. Query parameters seed the view model first; when baseId is present, the
 * base record fetched from the API overwrites those fields, and any fetch error is only logged.
 * Account and category lists are then loaded, the invoice month is derived from the chosen
 * account's closing day, and invoice options are generated before the view renders.
 */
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
    [HttpGet]
    public async Task<IActionResult> Create(string tipoForca, string tipo, DateTime? data, short? contaId, bool fromFixedExpenses = false, bool isVirtual = false, decimal? baseId = null, string? returnUrl = null, decimal? valor = null, string? desc = null, short? categoriaId = null, short? subcategoriaId = null, short? parcelas = null, string? obs = null)
    {
        if (Request.Query["embed"] == "1") ViewBag.HideMenu = true;

        if (!string.IsNullOrEmpty(tipoForca))
        {
            // tipoForca overrides tipo and is compared case-insensitively, so "Receita" gives "E"
            // while any other non-empty value, such as "despesa", gives "S".
            tipo = tipoForca.ToLower() == "receita" ? "E" : "S";
        }

        // Absent query values fall back to defaults: the date becomes now, the account, value and
        // category become 0, and the installment count becomes 1.
        var viewModel = new MovimentacaoCreateViewModel
        {
            MovimentacaoData = data ?? DateTime.Now,
            ContaId = contaId ?? 0,
            TipoMovimentacao = tipo,
            // Fields the AI assistant's ParseExpense redirect carries; the baseId prefill below overrides them.
            MovimentacaoValor = valor ?? 0,
            MovimentacaoDesc = desc ?? string.Empty,
            CategoriaId = categoriaId ?? 0,
            SubcategoriaId = subcategoriaId,
            MovimentacaoObs = obs,
            MovimentacaoParcTot = parcelas ?? 1
        };

        // With neither tipo nor tipoForca supplied, the form opens as an expense ("S").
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
            try 
            {
                var client = _httpClientFactory.CreateClient("API");
                var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                // Without an AccessToken claim the request is sent with no Authorization header.
                if (accessToken != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken.Value);

                // A missing UsuarioId claim becomes "0", which later parses to user 0.
                var currentUserIdValue = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value ?? "0";

                // Fetch the base transaction
                var baseMovimentacao = await client.GetFromJsonAsync<NorsaRo.Web.Models.DTOs.MovimentacaoDTO>($"api/Movimentacoes/{baseId}");
                if (baseMovimentacao != null)
                {
                    viewModel.MovimentacaoDesc = baseMovimentacao.MovimentacaoDesc;
                    // The amount is stored unsigned; its sign decides the type below, so a base
                    // value of -50 gives a value of 50 and type "S".
                    viewModel.MovimentacaoValor = Math.Abs(baseMovimentacao.MovimentacaoValor);
                    viewModel.ContaId = baseMovimentacao.ContaId ?? baseMovimentacao.Conta?.ContaId ?? 0;
                    viewModel.CategoriaId = baseMovimentacao.CategoriaId ?? baseMovimentacao.Categoria?.CategoriaId ?? 0;
                    viewModel.SubcategoriaId = baseMovimentacao.SubcategoriaId;
                    viewModel.MovimentacaoObs = baseMovimentacao.MovimentacaoObs; // Direct copy for instances
                    // The new record points to baseId as its template, with origin 0, and is not
                    // itself marked as fixed.
                    viewModel.MovimentacaoOrigemId = 0;
                   viewModel.MovimentacaoOrigemTemplateId = baseId.Value;
                    viewModel.MovimentacaoDespfixa = false; // It is the instance
                    viewModel.TipoMovimentacao = baseMovimentacao.MovimentacaoValor < 0 ? "S" : "E";
                    // Admin logic: if the owner is different from current user, enforce sharing settings
                    var currentUserId = short.TryParse(currentUserIdValue, out short u) ? u : (short)0;
                    // An owner is recorded only when the base belongs to another known user: with
                    // base owner 7 and current user 3 this gives 7, while an owner of 3 or 0 gives
                    // 0.
                    viewModel.OwnerUsuarioId = (baseMovimentacao.UsuarioId != 0 && baseMovimentacao.UsuarioId != currentUserId) 
                        ? baseMovimentacao.UsuarioId 
                        : (short)0;

                    // For another user's record the category and subcategory are shown read-only,
                    // using their trimmed names.
                    if (viewModel.OwnerUsuarioId > 0)
                    {
                        ViewBag.SharedCatReadonly = true;
                        ViewBag.CatNomeRO = baseMovimentacao.MovimentacaoCategoria?.Trim() ?? "";
                        ViewBag.SubNomeRO = baseMovimentacao.MovimentacaoSubcategoria?.Trim() ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure the form still renders using only the query prefill.
                _logger.LogError(ex, "Error fetching base transaction");
            }
        }

        // This must run before the card lookup, because it fills viewModel.Contas.
        await PopulateLists(viewModel);
        // A card the link already picks (the assistant's redirect) opens on the invoice its closing day gives, as the form's script does on a change.
        var cartao = viewModel.Contas.FirstOrDefault(c => c.ContaId == viewModel.ContaId);
        // ??= keeps a month already set; when no account matches, null type and closing day are
        // passed.
        viewModel.FaturaMesAno ??= NorsaRo.API.Services.FaturaRules.CalcularFaturaMesAno(cartao?.ContaTipo, cartao?.ContaFechamentoFatura, viewModel.MovimentacaoData);
        GenerateFaturaOptions(viewModel);

        if (!string.IsNullOrEmpty(returnUrl))
        {
            // The return URL is passed to the view only when it is non-empty.
            ViewBag.ReturnUrl = returnUrl;
        }

        return View(viewModel);
    }
}
