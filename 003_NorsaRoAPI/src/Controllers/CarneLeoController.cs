/*
 * Exposes authenticated HTTP endpoints for the monthly Carnê-Leão calculation, its archived
 * history, marking months as paid and per-user taxation settings. Each action reads the caller's
 * id from the token claims and passes it, with the request values, to ICarneLeoService. It then
 * turns the service result into an HTTP response. The controller holds no state beyond the
 * injected service and logger.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;
using System.Security.Claims;

namespace NorsaRo.API.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
[RequirePremiumFeature("O Carnê-Leão")]
public class CarneLeoController : ControllerBase
{
    private readonly ICarneLeoService _carneLeoService;
    private readonly ILogger<CarneLeoController> _logger;

    public CarneLeoController(ICarneLeoService carneLeoService, ILogger<CarneLeoController> logger)
    {
        _carneLeoService = carneLeoService;
        _logger = logger;
    }

    /// <summary>
    /// Reads the "UsuarioId" claim. A missing claim, non-numeric text or a value outside the short
    /// range (such as 40000) all yield 0, and that 0 is passed to the service like any other id.
    /// </summary>
    private short GetUsuarioId()
    {
        var claim = User.FindFirst("UsuarioId");
        if (claim == null || !short.TryParse(claim.Value, out var id)) return 0;
        return id;
    }

    /// <summary>
    /// Calcula o resumo do mês
    /// </summary>
    [HttpGet("Summary")]
    public async Task<IActionResult> GetSummary([FromQuery] int? mesAno)
    {
        var usuarioId = GetUsuarioId();
        // Without a query value, the current month is encoded as year times 100 plus month, so the
        // month fills the last two digits.
        var targetMesAno = mesAno ?? DateTime.Today.Year * 100 + DateTime.Today.Month;

        try
        {
            var result = await _carneLeoService.CalculateMonthAsync(usuarioId, targetMesAno, false); 
            // Nota: O locked é false no endpoint público de resumo.

            return Ok(result);
        }
        catch (Exception ex)
        {
            // Only this action catches exceptions, logging the target month and returning a 500
            // with a fixed message; exceptions in the other actions propagate unhandled.
            _logger.LogError(ex, "[CARNE-LEAO] Error calculating month {MesAno}", targetMesAno);
            return StatusCode(500, "Erro ao calcular Carnê-Leão");
        }
    }

    /// <summary>
    /// Obtém o histórico de Carnê-Leão arquivado
    /// </summary>
    [HttpGet("History")]
    public async Task<IActionResult> GetHistory()
    {
        var usuarioId = GetUsuarioId();
        var history = await _carneLeoService.GetHistoryAsync(usuarioId);
        return Ok(history);
    }

    /// <summary>
    /// Marca um carnê como pago vinculando uma movimentação
    /// </summary>
    [HttpPost("Pay")]
    public async Task<IActionResult> Pay([FromQuery] int carneLeoId, [FromQuery] decimal movimentacaoId)
    {
        var usuarioId = GetUsuarioId();
        var success = await _carneLeoService.MarkAsPaidAsync(usuarioId, carneLeoId, movimentacaoId);
        if (success) return Ok();
        return BadRequest("Não foi possível marcar como pago.");
    }

    /// <summary>
    /// mesAno has no binding attribute, but under ApiController conventions a simple type like this
    /// binds from the query string, just as Pay's explicit FromQuery parameters do.
    /// </summary>
    [HttpPost("MarcarPago")]
    public async Task<IActionResult> MarcarPago(int mesAno)
    {
        var usuarioId = GetUsuarioId();
        var success = await _carneLeoService.MarkAsPaidByMesAnoAsync(usuarioId, mesAno);
        if (!success) return BadRequest("Registro não encontrado.");
        return Ok();
    }

    /// <summary>
    /// Configurações de tributação do usuário
    /// </summary>
    [HttpGet("Config")]
    public async Task<IActionResult> GetConfig()
    {
        var usuarioId = GetUsuarioId();
        var config = await _carneLeoService.GetConfigurationAsync(usuarioId);
        return Ok(config);
    }

    [HttpPost("ToggleTributavel")]
    public async Task<IActionResult> ToggleTributavel(short cat, short sub, bool status)
    {
        var usuarioId = GetUsuarioId();
        var success = await _carneLeoService.ToggleTributavelAsync(usuarioId, cat, sub, status);
        // A false result yields a 400 with no body, unlike Pay and MarcarPago, which return a
        // message.
        return success ? Ok() : BadRequest();
    }

    /// <summary>
    /// subRec and subDed are nullable, so they may be omitted from the request and reach the
    /// service as null.
    /// </summary>
    [HttpPost("AddVinculo")]
    public async Task<IActionResult> AddVinculo(short catRec, short? subRec, short catDed, short? subDed)
    {
        var usuarioId = GetUsuarioId();
        var success = await _carneLeoService.AddVinculoAsync(usuarioId, catRec, subRec, catDed, subDed);
        return success ? Ok() : BadRequest();
    }
}
