using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services.Desktop;
using NorsaRo.Licensing;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Avisos de atualização do instalador Desktop. O estado é publicado pela sonda
/// do cliente e lido pelo aplicativo.
/// </summary>
[ApiController]
[Route("api/Desktop/update")]
public class DesktopUpdateController : ControllerBase
{
    private readonly IEditionService _edition;
    public DesktopUpdateController(IEditionService edition)
    {
        _edition = edition;
    }

    /// <summary>Estado do aviso-nuvem publicado pela sonda.</summary>
    [HttpGet("estado")]
    [AllowAnonymous]
    public IActionResult Estado()
    {
        // Outside the local edition the route answers 404, as if it did not exist.
        if (!_edition.IsLocal) return NotFound();
        // The string is served as it was posted; the volatile field gives readers the latest
        // reference.
        return Content(_estadoJson, "application/json");
    }

    /// <summary>A sonda empurra o estado do aviso-nuvem. Não toca o banco.</summary>
    [HttpPost("estado")]
    [AllowAnonymous]
    public async Task<IActionResult> Publicar()
    {
        if (!_edition.IsLocal) return NotFound();
        using var leitor = new StreamReader(Request.Body);
        var corpo = await leitor.ReadToEndAsync();
        // A blank or whitespace body is ignored, so the last published state stays instead of
        // being cleared.
        if (!string.IsNullOrWhiteSpace(corpo)) _estadoJson = corpo;
        return NoContent();
    }

    /// <summary>
    /// "Desligado" até a sonda publicar o primeiro estado real.
    /// </summary>
    private static volatile string _estadoJson =
        "{\"estado\":\"Desligado\",\"versaoAtual\":\""
        + BuildStamp.Version + "\",\"progresso\":0}";
}
