/*
 * Serves the desktop menu catalog as JSON, and only in the Local edition. Menus supplies the
 * catalog and Disponivel filters each command against the edition, both through the statically
 * imported AppCommands. Menus left with no available commands are dropped, and each remaining
 * command is flattened to lower-case fields, with its type as text.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services.Desktop;
using static NorsaRo.API.Services.Desktop.AppCommands;

namespace NorsaRo.API.Controllers
{
    /// <summary>O cardápio de menus do desktop, servido pela API (catálogo nasce na API,
    /// o cliente desenha). Só o perfil Local o serve.</summary>
    [ApiController]
    [Route("api/Desktop/menu")]
    public class DesktopMenuController : ControllerBase
    {
        private readonly IEditionService _edition;

        public DesktopMenuController(IEditionService edition) => _edition = edition;

        [HttpGet]
        [AllowAnonymous]
        public IActionResult Get()
        {
            // Outside Local the route answers 404, as if it did not exist.
            if (!_edition.IsLocal) return NotFound();

            var itens = Menus(_edition)
                .Select(m => new
                {
                    rotulo = m.Rotulo,
                    itens = m.Itens
                        .Where(c => Disponivel(c, _edition))
                        .Select(c => new
                        {
                            id = c.Id,
                            rotulo = c.Rotulo,
                            tipo = c.Tipo.ToString(),
                            alvo = c.Alvo,
                            atalho = c.Atalho,
                            separador = c.Separador
                        }).ToList()
                })
                .Where(m => m.itens.Count > 0)
                .ToList();

            return Ok(new { menus = itens });
        }
    }
}
