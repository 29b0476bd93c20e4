/*
 * Exposes REST endpoints to list, read, create, update and delete base subcategories, each
 * identified by a composite key of its parent base category id and its own id. Every action
 * queries or saves through the injected AlvaVanContext. Reads need any authenticated user; the
 * writes need the AdminOnly policy. Create and update both reject a description that another
 * subcategory in the same base category already uses. Create numbers new subcategories per
 * category, and both writes turn certain save failures into 404 or 409 through the shared
 * existence check.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class SubcategoriaBaseController : ControllerBase
{
    private readonly AlvaVanContext _context;

    public SubcategoriaBaseController(AlvaVanContext context)
    {
        _context = context;
    }

    // GET: api/SubcategoriaBase
    [HttpGet]
    public async Task<ActionResult<IEnumerable<SubcategoriaBase>>> GetSubcategoriaBases()
    {
        // The parent category is loaded with each row, and rows are grouped by category id, then
        // sorted by description inside each group.
        return await _context.SubcategoriaBases
            .Include(s => s.CategoriaBase)
            .OrderBy(s => s.CategoriaBaseId)
            .ThenBy(s => s.SubcategoriaBaseDes)
            .ToListAsync();
    }

    // GET: api/SubcategoriaBase/ByCategory/5
    [HttpGet("ByCategory/{categoriaBaseId}")]
    public async Task<ActionResult<IEnumerable<SubcategoriaBase>>> GetSubcategoriaBasesByCategory(short categoriaBaseId)
    {
        // An unknown category id yields an empty list, not 404.
        return await _context.SubcategoriaBases
            .Where(s => s.CategoriaBaseId == categoriaBaseId)
            .OrderBy(s => s.SubcategoriaBaseDes)
            .ToListAsync();
    }

    // GET: api/SubcategoriaBase/5/3
    [HttpGet("{categoriaBaseId}/{subcategoriaBaseId}")]
    public async Task<ActionResult<SubcategoriaBase>> GetSubcategoriaBase(short categoriaBaseId, short subcategoriaBaseId)
    {
        // FindAsync matches key values by position against the entity's composite key, so this
        // order must follow the key order configured in the model.
        var subcategoriaBase = await _context.SubcategoriaBases.FindAsync(subcategoriaBaseId, categoriaBaseId);

        if (subcategoriaBase == null)
        {
            return NotFound();
        }

        return subcategoriaBase;
    }

    // PUT: api/SubcategoriaBase/5/3
    [Authorize(Policy = "AdminOnly")]
    [HttpPut("{categoriaBaseId}/{subcategoriaBaseId}")]
    public async Task<IActionResult> PutSubcategoriaBase(short categoriaBaseId, short subcategoriaBaseId, SubcategoriaBase subcategoriaBase)
    {
        if (categoriaBaseId != subcategoriaBase.CategoriaBaseId || subcategoriaBaseId != subcategoriaBase.SubcategoriaBaseId)
        {
            return BadRequest();
        }

        // The row being edited is left out of the name check, so saving it with an unchanged
        // description is still allowed.
        var exists = await _context.SubcategoriaBases.AnyAsync(s =>
            s.CategoriaBaseId == categoriaBaseId &&
            s.SubcategoriaBaseDes == subcategoriaBase.SubcategoriaBaseDes &&
            s.SubcategoriaBaseId != subcategoriaBaseId);

        if (exists)
            return BadRequest(new { message = "Já existe uma subcategoria base com este nome nesta categoria base." });

        // Marking the entity Modified writes all its columns without loading the stored row first.
        _context.Entry(subcategoriaBase).State = EntityState.Modified;

        try
        {
            await _context.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency failure on a row that no longer exists becomes 404; any other
            // concurrency failure is rethrown.
            if (!SubcategoriaBaseExists(categoriaBaseId, subcategoriaBaseId))
            {
                return NotFound();
            }
            throw;
        }

        return NoContent();
    }

    // POST: api/SubcategoriaBase
    [Authorize(Policy = "AdminOnly")]
    [HttpPost]
    public async Task<ActionResult<SubcategoriaBase>> PostSubcategoriaBase(SubcategoriaBase subcategoriaBase)
    {
        var exists = await _context.SubcategoriaBases.AnyAsync(s =>
            s.CategoriaBaseId == subcategoriaBase.CategoriaBaseId &&
            s.SubcategoriaBaseDes == subcategoriaBase.SubcategoriaBaseDes);

        if (exists)
            return BadRequest(new { message = "Já existe uma subcategoria base com este nome nesta categoria base." });

        // An id of zero means the server assigns one, and it counts only within the given
        // category; a nonzero client id is kept as sent.
        if (subcategoriaBase.SubcategoriaBaseId == 0)
        {
            // The nullable cast lets MaxAsync return null for a category with no rows. Ids 1, 2
            // and 5 give 6; an empty category gives 0 + 1 = 1.
            var maxId = await _context.SubcategoriaBases
                .Where(s => s.CategoriaBaseId == subcategoriaBase.CategoriaBaseId)
                .MaxAsync(s => (short?)s.SubcategoriaBaseId) ?? 0;
            subcategoriaBase.SubcategoriaBaseId = (short)(maxId + 1);
        }
        _context.SubcategoriaBases.Add(subcategoriaBase);
        try
        {
            await _context.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
            // If two requests in one category take the same max + 1, the second save fails;
            // finding that key already stored returns 409.
            if (SubcategoriaBaseExists(subcategoriaBase.CategoriaBaseId, subcategoriaBase.SubcategoriaBaseId))
            {
                return Conflict();
            }
            throw;
        }

        // The Location header points at GetSubcategoriaBase, using the final composite key,
        // including a server-assigned id.
        return CreatedAtAction("GetSubcategoriaBase",
            new { categoriaBaseId = subcategoriaBase.CategoriaBaseId, subcategoriaBaseId = subcategoriaBase.SubcategoriaBaseId },
            subcategoriaBase);
    }

    // DELETE: api/SubcategoriaBase/5/3
    [Authorize(Policy = "AdminOnly")]
    [HttpDelete("{categoriaBaseId}/{subcategoriaBaseId}")]
    public async Task<IActionResult> DeleteSubcategoriaBase(short categoriaBaseId, short subcategoriaBaseId)
    {
        var subcategoriaBase = await _context.SubcategoriaBases.FindAsync(subcategoriaBaseId, categoriaBaseId);
        if (subcategoriaBase == null)
        {
            return NotFound();
        }

        _context.SubcategoriaBases.Remove(subcategoriaBase);
        await _context.SaveChangesAsync();

        return NoContent();
    }

    /// <summary>
    /// Runs synchronously and is called only from the catch blocks, where it decides between
    /// 404/409 and rethrowing.
    /// </summary>
    private bool SubcategoriaBaseExists(short categoriaBaseId, short subcategoriaBaseId)
    {
        return _context.SubcategoriaBases.Any(e => e.CategoriaBaseId == categoriaBaseId && e.SubcategoriaBaseId == subcategoriaBaseId);
    }
}
