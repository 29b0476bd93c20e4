/*
 * Serves create, read, update and soft-delete endpoints for subcategories, each scoped to the
 * caller whose id GetUsuarioId reads from the "UsuarioId" claim. Single rows are found by three
 * values (user, category, subcategory id), and every query filters on the caller's id, so one user
 * never sees another's rows through these routes. Deletion only sets IsDeleted, and listings and
 * name-uniqueness checks skip deleted rows. Every write stamps UpdatedAt with the current Unix
 * time in milliseconds, and creation assigns the next subcategory id within the user and category.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services.SharedAccount;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// The controller token makes the base route api/Subcategorias, and [Authorize] rejects
    /// unauthenticated requests before any action runs.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class SubcategoriasController : ControllerBase
    {
        private readonly AlvaVanContext _context;
        private readonly ISharedAccountResolver _sharedResolver;

        public SubcategoriasController(AlvaVanContext context, ISharedAccountResolver sharedResolver)
        {
            _context         = context;
            _sharedResolver  = sharedResolver;
        }

        /// <summary>
        /// Returns 0 when the claim is absent or its text does not parse as a short, for example
        /// "40000", which is out of range. Some actions treat 0 as unauthorized.
        /// </summary>
        private short GetUsuarioId()
        {
            var claim = User.FindFirst("UsuarioId");
            return short.TryParse(claim?.Value, out var id) ? id : (short)0;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<SubCategoria>>> GetSubcategoria(
            [FromQuery] bool? activeOnly = null)
        {
            // No zero check is made here, so a token without a usable claim filters on user 0.
            var usuarioId = GetUsuarioId();

            var query = _context.Subcategoria
                .Where(s => s.UsuarioId == usuarioId && !s.IsDeleted);

            return await query.ToListAsync();
        }

        [HttpGet("ByCategoria/{categoriaId}")]
        public async Task<ActionResult<IEnumerable<object>>> GetSubcategoriasByCategoria(
            short categoriaId,
            [FromQuery] short? ownerUsuarioId = null)
        {
            try
            {
                var usuarioId = GetUsuarioId();
                if (usuarioId == 0)
                {
                    return Unauthorized("UsuarioId não encontrado no token");
                }

                // Reading another user's data is forbidden.
                if (ownerUsuarioId.HasValue && ownerUsuarioId.Value != 0 && ownerUsuarioId.Value != usuarioId)
                {
                    // An absent or zero owner id means the caller's own data, so only a different
                    // non-zero id is refused.
                    return Forbid();
                }

                // Get all subcategorias for this category
                var subcategorias = await _context.Subcategoria
                    .Where(s => s.UsuarioId == usuarioId && s.CategoriaId == categoriaId && !s.IsDeleted)
                    .OrderBy(s => s.SubcategoriaDes)
                    .ToListAsync();

                // Get movimentacao counts for each subcategoria
                var subIds = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId && m.CategoriaId == categoriaId && m.SubcategoriaId != null)
                    .Select(m => m.SubcategoriaId!.Value)
                    .ToListAsync();

                // Movement counts are grouped in memory from the ids loaded above. For example,
                // ids [3, 3, 5] give {3: 2, 5: 1}. A subcategory with no movements is absent from
                // the dictionary and is mapped to 0 below.
                var countDict = subIds
                    .GroupBy(id => id)
                    .ToDictionary(g => g.Key, g => g.Count());

                // Map entities to DTO format
                var result = subcategorias.Select(s => new
                {
                    subcategoriaId = s.SubcategoriaId,
                    usuarioId = s.UsuarioId,
                    categoriaId = s.CategoriaId,
                    subcategoriaDes = s.SubcategoriaDes,
                    isDeleted = s.IsDeleted,
                    subcategoriaIcoGxi = s.SubcategoriaIcoGxi,
                    tributavelPF = s.TributavelPF ?? false,
                    movimentacaoCount = countDict.ContainsKey(s.SubcategoriaId) ? countDict[s.SubcategoriaId] : 0
                }).ToList();

                return Ok(result);
            }
            catch (Exception ex)
            {
                // Any failure in this action becomes a 500 whose body carries the exception
                // message and type name.
                return StatusCode(500, new { error = ex.Message, type = ex.GetType().Name });
            }
        }

        // GET: api/Subcategorias/{categoriaId}/{subcategoriaId}
        [HttpGet("{categoriaId}/{subcategoriaId}")]
        public async Task<ActionResult<SubCategoria>> GetSubCategoria(short categoriaId, short subcategoriaId)
        {
            var usuarioId = GetUsuarioId();
            var subCategoria = await _context.Subcategoria.FindAsync(usuarioId, categoriaId, subcategoriaId);

            if (subCategoria == null)
            {
                return NotFound();
            }

            return subCategoria;
        }

        // PUT: api/Subcategorias/{categoriaId}/{subcategoriaId}
        // To protect from overposting attacks, see https://go.microsoft.com/fwlink/?linkid=2123754
        [HttpPut("{categoriaId}/{subcategoriaId}")]
        public async Task<IActionResult> PutSubCategoria(short categoriaId, short subcategoriaId, SubCategoria subCategoria)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0) return Unauthorized();

            // The user id is taken from the token and overrides any value in the body, so the body
            // cannot point the update at another user's row. This happens before the key check
            // below.
            subCategoria.UsuarioId = usuarioId; // segurança

            // The category and subcategory ids in the route must equal those in the body, or the
            // request fails with 400.
            if (categoriaId != subCategoria.CategoriaId || subcategoriaId != subCategoria.SubcategoriaId)
            {
                return BadRequest();
            }

            // A name must be unique among the user's non-deleted subcategories in the same
            // category. The row being edited is excluded so that it can keep its own name.
            var descricaoExiste = await _context.Subcategoria
                .AnyAsync(s => s.UsuarioId == usuarioId && s.CategoriaId == categoriaId
                                && s.SubcategoriaDes == subCategoria.SubcategoriaDes
                                && s.SubcategoriaId != subcategoriaId
                                && !s.IsDeleted);
            if (descricaoExiste)
                return BadRequest(new { error = "Já existe uma subcategoria com este nome nesta categoria." });

            // Marking the whole entity as Modified makes EF write every mapped column from the
            // request body, not only the ones that changed.
            _context.Entry(subCategoria).State = EntityState.Modified;
            // This is set after the state change, but the entity is already tracked as Modified,
            // so the new timestamp is still saved.
            subCategoria.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // A concurrency failure on a row that no longer exists gives 404. Any other
                // concurrency failure is rethrown.
                if (!SubCategoriaExists(usuarioId, categoriaId, subcategoriaId))
                {
                    return NotFound();
                }
                else
                {
                    throw;
                }
            }

            return NoContent();
        }

        // POST: api/Subcategorias
        [HttpPost]
        public async Task<ActionResult<SubCategoria>> PostSubCategoria(SubCategoria subCategoria)
        {
            try 
            {
                if (subCategoria == null)
                {
                    return BadRequest("SubCategoria data is required");
                }

                var usuarioId = GetUsuarioId();
                if (usuarioId == 0)
                {
                    return Unauthorized();
                }

                subCategoria.UsuarioId = usuarioId;

                var descricaoExiste = await _context.Subcategoria
                    .AnyAsync(s => s.UsuarioId == usuarioId && s.CategoriaId == subCategoria.CategoriaId
                                    && s.SubcategoriaDes == subCategoria.SubcategoriaDes && !s.IsDeleted);
                if (descricaoExiste)
                    return BadRequest(new { error = "Já existe uma subcategoria com este nome nesta categoria." });

                // The maximum includes soft-deleted rows, so their ids are not reused. For
                // example, existing ids 1, 2 and 4 give 5, and an empty category gives 1. In an
                // unchecked context a maximum of 32767 wraps the cast to -32768.
                var maxId = await _context.Subcategoria
                    .Where(s => s.UsuarioId == usuarioId && s.CategoriaId == subCategoria.CategoriaId)
                    .MaxAsync(s => (short?)s.SubcategoriaId) ?? 0;
                subCategoria.SubcategoriaId = (short)(maxId + 1);

                subCategoria.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The client may send its own SyncId. A new Guid is assigned only when it is
                // missing or empty.
                if (subCategoria.SyncId == null || subCategoria.SyncId == Guid.Empty)
                    subCategoria.SyncId = Guid.NewGuid();

                _context.Subcategoria.Add(subCategoria);
                await _context.SaveChangesAsync();

                // Returns 201 with a Location header built from the GetSubCategoria route and the
                // assigned key values.
                return CreatedAtAction(nameof(GetSubCategoria), new { categoriaId = subCategoria.CategoriaId, subcategoriaId = subCategoria.SubcategoriaId }, subCategoria);
            }
            catch (DbUpdateException)
            {
                // If a row with this key now exists, for example because a concurrent insert took
                // the same computed id, the response is 409. The rethrow leaves this try statement
                // and is not caught by the general handler below.
                if (SubCategoriaExists(GetUsuarioId(), subCategoria.CategoriaId, subCategoria.SubcategoriaId))
                {
                    return Conflict();
                }
                else
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Other failures return 500 with the exception message and type, in the same shape
                // as the ByCategoria listing.
                return StatusCode(500, new { error = ex.Message, type = ex.GetType().Name });
            }
        }

        // DELETE: api/Subcategorias/{categoriaId}/{subcategoriaId}
        [HttpDelete("{categoriaId}/{subcategoriaId}")]
        public async Task<IActionResult> DeleteSubCategoria(short categoriaId, short subcategoriaId)
        {
            var usuarioId = GetUsuarioId();
            // The lookup uses the caller's id, so another user's row with the same category and
            // subcategory ids gives 404.
            var subCategoria = await _context.Subcategoria.FindAsync(usuarioId, categoriaId, subcategoriaId);
            if (subCategoria == null)
            {
                return NotFound();
            }

            // Soft delete — mantém a subcategoria com IsDeleted = true
            subCategoria.IsDeleted = true;
            // The deletion is stamped like any other write, and the row stays in the table.
            subCategoria.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await _context.SaveChangesAsync();

            return NoContent();
        }

        private bool SubCategoriaExists(short usuarioId, short categoriaId, short subcategoriaId)
        {
            // Deleted rows count as existing, because this check backs key collisions, which
            // include soft-deleted rows.
            return _context.Subcategoria.Any(e => e.UsuarioId == usuarioId && e.CategoriaId == categoriaId && e.SubcategoriaId == subcategoriaId);
        }
    }
}
