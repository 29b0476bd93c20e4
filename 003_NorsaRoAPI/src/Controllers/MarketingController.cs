using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Descadastro de e-mails de marketing pelo link do rodapé: grava Marketing_Unsubscribed (e a hora
/// em Marketing_Unsubscribed_At) nas UserCustomizations do usuário, que os envios e o admin leem.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public class MarketingController : ControllerBase
{
    private readonly AlvaVanContext _context;

    public MarketingController(AlvaVanContext context) => _context = context;

    public class UnsubscribeRequest
    {
        public string? Email { get; set; }
    }

    // POST: api/Marketing/unsubscribe
    [HttpPost("unsubscribe")]
    [AllowAnonymous]
    public async Task<IActionResult> Unsubscribe([FromBody] UnsubscribeRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Email)) return BadRequest(new { message = "Email inválido." });
        var email = request.Email.Trim().ToLower();
        var usuario = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioEmail != null && u.UsuarioEmail.ToLower() == email);
        // The answer is the same whether or not the address is known, so the link reveals nothing.
        if (usuario == null) return Ok(new { success = true });

        // The opt-out is keyed by UsuarioGamGuid, as the readers look it up.
        if (string.IsNullOrEmpty(usuario.UsuarioGamGuid)) usuario.UsuarioGamGuid = Guid.NewGuid().ToString();
        Gravar(usuario.UsuarioGamGuid, "Marketing_Unsubscribed", "true");
        Gravar(usuario.UsuarioGamGuid, "Marketing_Unsubscribed_At", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
        await _context.SaveChangesAsync();
        return Ok(new { success = true });
    }

    private void Gravar(string id, string chave, string valor)
    {
        var item = _context.UserCustomizations.FirstOrDefault(uc => uc.UserCustomizationsId == id && uc.UserCustomizationsKey == chave);
        if (item == null)
            _context.UserCustomizations.Add(new UserCustomization { UserCustomizationsId = id, UserCustomizationsKey = chave, UserCustomizationsValue = valor });
        else
            item.UserCustomizationsValue = valor;
    }
}
