/*
 * Tracks each user's acceptance of the current terms and privacy policy, identified by the
 * VersaoAtual constant. GetStatus compares the version stored on the user row with VersaoAtual
 * using an ordinal comparison and reports whether acceptance is needed. Aceitar accepts only that
 * exact version, then stamps the user row with the version, a UTC timestamp, the caller's IP and
 * user agent, and optional device metadata truncated to fixed lengths. Both endpoints get the user
 * from the "UsuarioId" claim and return 401 when the claim is absent or not a short.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers;

/// <summary>
/// (LGPD) Terms acceptance tracking.
/// Versao do Termos/Politica eh constante unica em codigo —
/// incrementa quando alinhar mudanca juridica.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class TermosController : ControllerBase
{
    /// <summary>
    /// Versao atual dos Termos/Politica. Quando subir, app forca re-aceite
    /// (banner na entrada pos-login).
    /// </summary>
    public const string VersaoAtual = "2026-04-29";
    /// <summary>
    /// Both URLs are sent in every status response so the app can open the documents.
    /// </summary>
    public const string UrlTermos = "https://app.example/terms";
    public const string UrlPrivacidade = "https://app.example/privacy";

    private readonly AlvaVanContext _context;
    private readonly ILogger<TermosController> _logger;

    public TermosController(AlvaVanContext context, ILogger<TermosController> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>Status do aceite do user atual.</summary>
    [HttpGet("Status")]
    public async Task<ActionResult<TermosStatusDto>> GetStatus()
    {
        var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(usuarioIdClaim) || !short.TryParse(usuarioIdClaim, out var usuarioId))
        {
            return Unauthorized();
        }

        // Projects only the two acceptance columns rather than loading the whole user.
        var usuario = await _context.Usuarios
            .Where(x => x.UsuarioId == usuarioId)
            .Select(x => new { x.TermosVersaoAceita, x.TermosAceitoEm })
            .FirstOrDefaultAsync();

        if (usuario == null) return NotFound();

        // The match is ordinal and exact: a null stored version (never accepted), or one that
        // differs in any character including case, makes PrecisaAceitar true.
        var aceitou = string.Equals(usuario.TermosVersaoAceita, VersaoAtual, StringComparison.Ordinal);

        return Ok(new TermosStatusDto
        {
            VersaoAtual = VersaoAtual,
            VersaoAceita = usuario.TermosVersaoAceita,
            AceitoEm = usuario.TermosAceitoEm,
            PrecisaAceitar = !aceitou,
            UrlTermos = UrlTermos,
            UrlPrivacidade = UrlPrivacidade,
        });
    }

    /// <summary>Aceita os termos. Body opcional com metadata.</summary>
    [HttpPost("Aceitar")]
    public async Task<ActionResult<TermosStatusDto>> Aceitar([FromBody] TermosAceiteRequest request)
    {
        var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(usuarioIdClaim) || !short.TryParse(usuarioIdClaim, out var usuarioId))
        {
            return Unauthorized();
        }

        // Any other version, including a stale one held by an older client, gets a 400 with
        // versaoAtual in the body, and nothing is written.
        if (!string.Equals(request.Versao, VersaoAtual, StringComparison.Ordinal))
        {
            _logger.LogWarning(
                "[Termos.Aceitar] User {UsuarioId} tried to accept version {Sent} but current is {Current}",
                usuarioId, request.Versao, VersaoAtual);
            return BadRequest(new { mensagem = "Versão informada não corresponde à versão atual.", versaoAtual = VersaoAtual });
        }

        var usuario = await _context.Usuarios
            .FirstOrDefaultAsync(u => u.UsuarioId == usuarioId);
        if (usuario == null) return NotFound();

        // IP: rightIpv4 real (atraves do nginx-proxy). Frontend nao precisa
        // mandar; eh trusted source server-side.
        var remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString();
        // When X-Forwarded-For is present, its first comma-separated entry replaces the connection
        // address; e.g. "first, second" yields "first".
        if (Request.Headers.TryGetValue("X-Forwarded-For", out var xff) && !string.IsNullOrWhiteSpace(xff))
        {
            remoteIp = xff.ToString().Split(',')[0].Trim();
        }
        // Caps the stored IP at 50 characters; a null address stays null.
        if (remoteIp is { Length: > 50 })
        {
            remoteIp = remoteIp[..50];
        }

        // A missing User-Agent header gives an empty string rather than null, and longer values
        // are cut to 500 characters.
        var userAgent = Request.Headers.UserAgent.ToString();
        if (!string.IsNullOrEmpty(userAgent) && userAgent.Length > 500)
        {
            userAgent = userAgent[..500];
        }

        // Every acceptance field is overwritten on each call, so accepting again replaces the
        // earlier timestamp, IP and device data.
        usuario.TermosVersaoAceita = VersaoAtual;
        usuario.TermosAceitoEm = DateTime.UtcNow;
        usuario.TermosAceitoIp = remoteIp;
        usuario.TermosAceitoUserAgent = userAgent;
        usuario.TermosAceitoPlataforma = Truncate(request.Plataforma, 20);
        usuario.TermosAceitoAppVersao = Truncate(request.AppVersao, 20);
        usuario.TermosAceitoDeviceModelo = Truncate(request.DeviceModelo, 100);
        usuario.TermosAceitoOsVersao = Truncate(request.OsVersao, 50);

        await _context.SaveChangesAsync();

        _logger.LogInformation(
            "[Termos.Aceitar] User {UsuarioId} accepted version {Version} from {Platform} (app {AppVer})",
            usuarioId, VersaoAtual, request.Plataforma, request.AppVersao);

        return Ok(new TermosStatusDto
        {
            VersaoAtual = VersaoAtual,
            VersaoAceita = usuario.TermosVersaoAceita,
            AceitoEm = usuario.TermosAceitoEm,
            PrecisaAceitar = false,
            UrlTermos = UrlTermos,
            UrlPrivacidade = UrlPrivacidade,
        });
    }

    /// <summary>
    /// Returns null for null or empty input, and otherwise at most max characters; e.g. a
    /// 25-character device model with max 100 is kept whole, while a 25-character app version with
    /// max 20 keeps its first 20.
    /// </summary>
    private static string? Truncate(string? value, int max)
    {
        if (string.IsNullOrEmpty(value)) return null;
        return value.Length > max ? value[..max] : value;
    }
}

/// <summary>
/// Response shape for both endpoints; after a successful Aceitar, PrecisaAceitar is false and
/// VersaoAceita equals VersaoAtual.
/// </summary>
public class TermosStatusDto
{
    public string VersaoAtual { get; set; } = "";
    public string? VersaoAceita { get; set; }
    public DateTime? AceitoEm { get; set; }
    public bool PrecisaAceitar { get; set; }
    public string UrlTermos { get; set; } = "";
    public string UrlPrivacidade { get; set; } = "";
}

/// <summary>
/// Body of Aceitar: only Versao is checked, and the other fields are optional, stored truncated,
/// with empty strings saved as null.
/// </summary>
public class TermosAceiteRequest
{
    /// <summary>Versao sendo aceita. Tem que bater com VersaoAtual senao 400.</summary>
    public string Versao { get; set; } = "";
    public string? Plataforma { get; set; }   // 'android' / 'ios'
    public string? AppVersao { get; set; }    // ex: '1.0.7'
    public string? DeviceModelo { get; set; } // ex: 'Galaxy S25 Ultra'
    public string? OsVersao { get; set; }     // ex: 'Android 14'
}
