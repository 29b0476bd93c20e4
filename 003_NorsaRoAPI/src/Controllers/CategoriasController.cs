/*
 * Serves categories owned by the signed-in user. Every query filters or keys by the UsuarioId
 * taken from the caller's claims, and rows are looked up by the pair (UsuarioId, CategoriaId).
 * Deletion is soft: DeleteCategoria sets IsDeleted, ToggleStatus flips it, and the list hides
 * deleted rows unless includeInactive is true. Writes stamp UpdatedAt in Unix epoch milliseconds.
 * Creation gives each new row the next CategoriaId for that user and a fresh SyncId.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services.SharedAccount;
using System.Security.Claims;
using System.Linq;

namespace NorsaRo.API.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CategoriasController : ControllerBase
    {
        private readonly AlvaVanContext _context;
        private readonly ISharedAccountResolver _sharedResolver;

        public CategoriasController(AlvaVanContext context, ISharedAccountResolver sharedResolver)
        {
            _context = context;
            _sharedResolver = sharedResolver;
        }

        /// <summary>
        /// A missing claim, or one that doesn't parse as a short, yields 0. The endpoints that
        /// check for 0 answer it with 401.
        /// </summary>
        private short GetUsuarioId()
        {
            var claim = User.FindFirst("UsuarioId");
            return short.TryParse(claim?.Value, out var id) ? id : (short)0;
        }

        [HttpGet]
        public async Task<IActionResult> GetCategoria(
            [FromQuery] bool? includeInactive = null,
            [FromQuery] short? ownerUsuarioId = null)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            // A null or 0 ownerUsuarioId, or the caller's own id, is accepted. Any other value
            // returns 403, so one user's list cannot be requested by another.
            if (ownerUsuarioId.HasValue && ownerUsuarioId.Value != 0
                && ownerUsuarioId.Value != usuarioId)
                return Forbid();

            // The "Ajuste de Saldo" category is left out of this list even when includeInactive is
            // true.
            var query = _context.Categoria
                .Where(c => c.UsuarioId == usuarioId && c.CategoriaDes != "Ajuste de Saldo");

            // A null includeInactive counts as false, so by default only active categories are
            // returned.
            if (!includeInactive.GetValueOrDefault())
                query = query.Where(c => !c.IsDeleted);

            // ThenBy on CategoriaId keeps the order stable when two descriptions are equal.
            var categorias = await query
                .OrderBy(c => c.CategoriaDes)
                .ThenBy(c => c.CategoriaId)
                .ToListAsync();

            return Ok(categorias);
        }

        [HttpGet("{categoriaId}")]
        public async Task<ActionResult<Categoria>> GetCategoria(short categoriaId)
        {
            var usuarioId = GetUsuarioId();
            // The key values must follow the key order (UsuarioId, CategoriaId). A row owned by
            // another user is therefore not found and gives 404.
            var categoria = await _context.Categoria.FindAsync(usuarioId, categoriaId);

            if (categoria == null) return NotFound();

            return categoria;
        }

        [HttpPut("{categoriaId}")]
        public async Task<IActionResult> PutCategoria(short categoriaId, Categoria categoria)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();
            if (categoriaId != categoria.CategoriaId) return BadRequest();

            // Valida duplicidade ANTES de carregar a entidade para modificação
            bool existsDuplicate = await _context.Categoria.AnyAsync(c =>
                c.UsuarioId == usuarioId &&
                c.CategoriaDes == categoria.CategoriaDes &&
                c.CategoriaId != categoriaId &&
                !c.IsDeleted);
            // Soft-deleted rows are ignored by the check, so a new or renamed category may reuse
            // the name of a deleted one.
            if (existsDuplicate)
                return BadRequest(new { message = "Já existe uma categoria com este nome." });

            // Carrega apenas a entidade específica do usuário autenticado
            var entity = await _context.Categoria.FindAsync(usuarioId, categoriaId);
            if (entity == null) return NotFound();

            // Atualiza campos individualmente — nunca sobrescreve UsuarioId
            entity.CategoriaDes         = categoria.CategoriaDes;
            // Only these fields are copied from the body. IsDeleted and SyncId keep their stored
            // values.
            entity.CategoriaTipo        = categoria.CategoriaTipo;
            entity.CategoriaIcoGxi      = categoria.CategoriaIcoGxi;
            entity.CategoriaIco         = categoria.CategoriaIco;
            entity.IconId               = categoria.IconId;
            entity.PluggyCategoryId     = categoria.PluggyCategoryId;
            entity.UpdatedAt            = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                if (!CategoriaExists(usuarioId, categoriaId)) return NotFound();
                throw;
            }

            return NoContent();
        }

        [HttpPost]
        public async Task<ActionResult<Categoria>> PostCategoria(Categoria categoria)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // Any UsuarioId sent in the body is replaced with the caller's before the duplicate
            // check and the id allocation.
            categoria.UsuarioId = usuarioId;

            bool exists = await _context.Categoria.AnyAsync(c => c.UsuarioId == usuarioId && c.CategoriaDes == categoria.CategoriaDes && !c.IsDeleted);
            if (exists)
            {
                return BadRequest(new { message = "Já existe uma categoria com este nome." });
            }

            // Usa MAX() do banco em vez de carregar toda a coleção em memória
            short maxCategoriaId = await _context.Categoria
                .Where(c => c.UsuarioId == usuarioId)
                .MaxAsync(c => (short?)c.CategoriaId) ?? 0;
            // For example, if the user's highest CategoriaId is 7, the new one gets 8. With no
            // rows, MaxAsync over the nullable projection returns null, which becomes 0, so the
            // first id is 1.
            categoria.CategoriaId = (short)(maxCategoriaId + 1);

            categoria.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            categoria.SyncId = Guid.NewGuid();

            _context.Categoria.Add(categoria);
            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateException)
            {
                // A failed insert is reported as 409 when a row with the computed (UsuarioId,
                // CategoriaId) key exists. Otherwise the exception is rethrown.
                if (CategoriaExists(usuarioId, categoria.CategoriaId))
                {
                    return Conflict();
                }
                else
                {
                    throw;
                }
            }

            // The route value is named categoriaId to match the GET-by-id parameter, so the
            // Location header points at the new row.
            return CreatedAtAction("GetCategoria", new { categoriaId = categoria.CategoriaId }, categoria);
        }

        [HttpDelete("{categoriaId}")]
        public async Task<IActionResult> DeleteCategoria(short categoriaId)
        {
            var usuarioId = GetUsuarioId();
            var categoria = await _context.Categoria.FindAsync(usuarioId, categoriaId);
            if (categoria == null)
            {
                return NotFound();
            }

            // The row stays in the table, and ToggleStatus can restore it.
            categoria.IsDeleted = true;
            categoria.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await _context.SaveChangesAsync();

            return NoContent();
        }

        [HttpPut("{categoriaId}/toggle")]
        public async Task<IActionResult> ToggleStatus(short categoriaId)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            var categoria = await _context.Categoria.FindAsync(usuarioId, categoriaId);
            if (categoria == null)
            {
                return NotFound();
            }

            // Calling this twice returns the category to its original state, and each call
            // refreshes UpdatedAt.
            categoria.IsDeleted = !categoria.IsDeleted;
            // Timestamp em milissegundos
            categoria.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await _context.SaveChangesAsync();

            return NoContent();
        }

        private bool CategoriaExists(short usuarioId, short categoriaId)
        {
            // Runs a synchronous query and is used only inside the catch blocks.
            return _context.Categoria.Any(e => e.UsuarioId == usuarioId && e.CategoriaId == categoriaId);
        }
    }
}
