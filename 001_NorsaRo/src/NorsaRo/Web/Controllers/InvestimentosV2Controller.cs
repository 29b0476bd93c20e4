/*
 * Serves the investment pages and their JSON endpoints for the signed-in user, delegating data and
 * business rules to IInvestimentosService. Page actions render views under V2/ and first fill
 * ViewBag with account lists through LoadModalContasAsync, because ViewBag does not persist
 * between requests and the transfer modals need those lists. The JSON actions return account and
 * movement lookups, and process deposits (aporte) and withdrawals (resgate), all keyed by the user
 * id read from the "UserId" claim.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Services;

namespace NorsaRo.Web.Controllers;

/// <summary>
/// Controlador V2 do módulo de Investimentos (responsivo + acessibilidade). As views ficam
/// em Views/Investimentos/V2/. Reusa o IInvestimentosService e a MESMA lógica de negócio
/// do InvestimentosController, mas separado para poder evoluir o layout sem tocar no original.
/// </summary>
public class InvestimentosV2Controller : Controller
{
    private readonly IInvestimentosService _service;

    public InvestimentosV2Controller(IInvestimentosService service) => _service = service;

    /// <summary>
    /// When the claim is missing or not an integer this yields 0, so the service is then queried
    /// with user id 0 instead of the request failing here.
    /// </summary>
    private int GetUserId() => int.TryParse(User.FindFirst("UserId")?.Value, out var id) ? id : 0;

    public async Task<IActionResult> Index()
    {
        var data = await _service.GetCarteiraAsync(GetUserId());
        // A portfolio without products shows the empty-state view and skips loading the account
        // lists.
        if (!data.HasProdutos)
            return View("V2/Empty");

        await LoadModalContasAsync();
        return View("V2/Dashboard", data);
    }

    public async Task<IActionResult> Detalhe(int id)
    {
        var item = await _service.GetDetalheAsync(GetUserId(), id);
        // Null means the service found no item with this id for the user, answered with 404.
        if (item == null) return NotFound();

        // The product rule is looked up from the item's product and handed to the view through
        // ViewBag.
        ViewBag.ProductRule = await _service.GetRegraProdutoAsync(item.Produto);
        await LoadModalContasAsync();
        return View("V2/Detalhe", item);
    }

    public async Task<IActionResult> Novo()
    {
        await LoadModalContasAsync();
        return View("V2/Novo");
    }

    [HttpPost]
    public async Task<IActionResult> Novo(
        string nome, string produto, string tipoLiquidez, decimal? percentualCDI,
        decimal? taxaFixa, string? indexador, decimal valorAplicado, string data,
        string? vencimento, string? corretora, string? observacoes, int contaOrigemId)
    {
        ViewBag.Erro = "Registro manual será implementado via integração com API de contas.";
        // Accounts are reloaded because the redisplayed form needs them again.
        await LoadModalContasAsync();
        return View("V2/Novo");
    }

    [HttpGet]
    public async Task<IActionResult> GetContasForTransfer()
    {
        var contas = await _service.GetContasParaTransferenciaAsync(GetUserId());
        // Banco is emitted as null when an account has no bank, so client code must check it
        // before reading bancoNome or bancoIcone.
        var result = contas.Select(c => new
        {
            contaId = c.ContaId,
            c.ContaDes,
            c.ContaTipo,
            c.LogoUrl,
            banco = c.Banco != null ? new
            {
                bancoNome = c.Banco.BancoNome,
                bancoIcone = c.Banco.BancoIcone
            } : null
        }).ToList();
        return Json(result);
    }

    [HttpGet]
    public async Task<IActionResult> GetMovimentacoesByConta(int contaId)
    {
        var movs = await _service.GetMovimentacoesByContaAsync(GetUserId(), contaId);
        // Only these seven movement fields reach the client.
        return Json(movs.Select(m => new
        {
            m.MovimentacaoId,
            m.MovimentacaoDesc,
            m.MovimentacaoData,
            m.MovimentacaoValor,
            m.MovimentacaoTrfContaOrigemId,
            m.CategoriaId,
            m.SubcategoriaId
        }).ToList());
    }

    [HttpPost]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> ProcessarAporte([FromBody] AporteRequestDTO request)
    {
        var result = await _service.ProcessarAporteAsync(GetUserId(), request);
        return Json(result);
    }

    /// <summary>
    /// Absent properties fall back to 0, "" or false, but a property present with the wrong JSON
    /// kind makes GetInt32, GetDecimal, GetString or GetBoolean throw.
    /// </summary>
    [HttpPost]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> ProcessarResgate([FromBody] JsonElement jsonBody)
    {
        // Manual deserialization avoids binding/validation errors returning 404
        var request = new ResgateRequestDTO
        {
            ContaOrigemId = jsonBody.TryGetProperty("contaOrigemId", out var cOrigem) ? cOrigem.GetInt32() : 0,
            ContaDestinoId = jsonBody.TryGetProperty("contaDestinoId", out var cDest) ? cDest.GetInt32() : 0,
            ValorBrutoSaida = jsonBody.TryGetProperty("valorBrutoSaida", out var vBruto) ? vBruto.GetDecimal() : 0,
            ValorLiquidoDeposito = jsonBody.TryGetProperty("valorLiquidoDeposito", out var vLiq) ? vLiq.GetDecimal() : 0,
            IRDesconto = jsonBody.TryGetProperty("irDesconto", out var ir) ? ir.GetDecimal() : 0,
            IOFDesconto = jsonBody.TryGetProperty("iofDesconto", out var iof) ? iof.GetDecimal() : 0,
            RendimentoBruto = jsonBody.TryGetProperty("rendimentoBruto", out var rend) ? rend.GetDecimal() : 0,
            ValorPrincipal = jsonBody.TryGetProperty("valorPrincipal", out var principal) ? principal.GetDecimal() : 0,
            Data = jsonBody.TryGetProperty("data", out var dt) ? dt.GetString() ?? "" : "",
            Descricao = jsonBody.TryGetProperty("descricao", out var desc) ? desc.GetString() ?? "" : "",
            IsTotal = jsonBody.TryGetProperty("isTotal", out var isTot) && isTot.GetBoolean()
        };

        var result = await _service.ProcessarResgateAsync(GetUserId(), request);
        return Json(result);
    }

    private async Task LoadModalContasAsync()
    {
        var contas = await _service.GetContasParaTransferenciaAsync(GetUserId());
        // Accounts whose ContaTipo is "I" are left out of the lists.
        ViewBag.ContasOrigem = contas
            .Where(c => c.ContaTipo != "I")
            .Select(c =>
            {
                var icone = c.Banco?.BancoIcone;
                // An icon that already starts with "data:" is kept; any other non-empty value is
                // treated as base64 PNG, so "abc" becomes "data:image/png;base64,abc"; a null or
                // empty icon gives "".
                var iconeDataUrl = !string.IsNullOrEmpty(icone)
                    ? (icone.StartsWith("data:") ? icone : "data:image/png;base64," + icone)
                    : "";
                // IconeClass is always empty here, so views rely on IconeDataUrl or LogoUrl for
                // the image.
                return new { c.ContaId, c.ContaDes, c.ContaTipo, c.LogoUrl, IconeClass = "", IconeDataUrl = iconeDataUrl };
            })
            .ToList();
        // Both ViewBag entries point to the same list, so origin and destination choices are
        // identical.
        ViewBag.ContasDestino = ViewBag.ContasOrigem;
    }
}
