using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.API.Controllers
{
    /// <summary>Alertas do usuário local para o sino/balão da barra de status do
    /// desktop.</summary>
    public sealed class LocalNotification
    {
        public int Id { get; set; }
        public string Tipo { get; set; } = "";
        public string Titulo { get; set; } = "";
        public string Mensagem { get; set; } = "";
        public DateTime Quando { get; set; }
    }

    [ApiController]
    [Route("api/Desktop/notifications")]
    [Authorize]
    public class DesktopNotificationsController : ControllerBase
    {
        private readonly AlvaVanContext _context;
        private readonly IEditionService _edition;

        public DesktopNotificationsController(AlvaVanContext context,
            IEditionService edition)
        {
            _context = context;
            _edition = edition;
        }

        /// <summary>Até <paramref name="limit"/> alertas NÃO LIDOS com Id &gt;
        /// <paramref name="sinceId"/> (cursor monotônico; sem <c>sinceId</c> = desde o início).
        /// Vínculo não-lido e não-excluído; o mais recente primeiro.</summary>
        [HttpGet]
        public async Task<ActionResult<List<LocalNotification>>> Pending(
            [FromQuery] int sinceId = 0, [FromQuery] int limit = 10,
            CancellationToken ct = default)
        {
            // Answers 404 outside the Local edition, before the user claim is read.
            if (!_edition.IsLocal) return NotFound();
            var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            // The UsuarioId claim must parse as a short; a missing or out-of-range value gets 401.
            if (claim == null || !short.TryParse(claim.Value, out var usuarioId))
                return Unauthorized();

            // Limit outside 1 to 50 falls back to 10 rather than being clamped, so 100 yields 10,
            // not 50.
            if (limit is < 1 or > 50) limit = 10;
            // Filters on AlertaId > sinceId but orders newest first, so with more than limit
            // pending the older ones past the cut are not returned.
            var itens = await _context.AlertaUsuarios
                .Where(a => a.UsuarioId == usuarioId && !a.IsDeleted
                            && !a.AlertaLido && a.AlertaId > sinceId)
                .OrderByDescending(a => a.AlertaId)
                .Take(limit)
                .Select(a => new LocalNotification
                {
                    Id = a.AlertaId,
                    Tipo = a.AlertaTipo ?? "",
                    Titulo = a.AlertaTitulo ?? "",
                    Mensagem = a.AlertaMensagem ?? "",
                    Quando = a.AlertaData
                })
                .ToListAsync(ct);

            // char(n) do SQLite vem com os espaços de preenchimento — limpa no fio.
            foreach (var i in itens)
            {
                i.Tipo = i.Tipo.TrimEnd();
                i.Titulo = i.Titulo.TrimEnd();
                i.Mensagem = i.Mensagem.TrimEnd();
            }
            return Ok(itens);
        }
    }
}
