/*
 * Provides create, read, update and delete endpoints over the CategoriaBases table through the
 * injected EF Core context. Any authenticated user can list the rows, ordered by description, or
 * fetch one by id. Update, create and delete also require the AdminOnly policy. Update and create
 * reject a description another row already uses before saving. When saving throws,
 * CategoriaBaseExists decides whether the handler returns NotFound or Conflict, or rethrows the
 * exception.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using System.Linq;

namespace NorsaRo.API.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CategoriaBaseController : ControllerBase
    {
        private readonly AlvaVanContext _context;

        public CategoriaBaseController(AlvaVanContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<CategoriaBase>>> GetCategoriaBases()
        {
            return await _context.CategoriaBases.OrderBy(c => c.CategoriaBaseDes).ToListAsync();
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<CategoriaBase>> GetCategoriaBase(short id)
        {
            // FindAsync searches by primary key, checking entities the context already tracks
            // before it queries the database.
            var categoriaBase = await _context.CategoriaBases.FindAsync(id);

            if (categoriaBase == null)
            {
                return NotFound();
            }

            return categoriaBase;
        }

		[HttpPut("{id}")]
		[Authorize(Policy = "AdminOnly")]
		public async Task<IActionResult> PutCategoriaBase(short id,
			CategoriaBase categoriaBase)
		{
			// A mismatch between the route id and the body id returns 400 before any database
			// access.
			if (id != categoriaBase.CategoriaBaseId)
			{
				return BadRequest();
			}

			// The row being edited is left out of the check, so saving an unchanged name still
			// passes.
			bool existsDuplicate = await _context.CategoriaBases.AnyAsync(c =>
				c.CategoriaBaseDes == categoriaBase.CategoriaBaseDes &&
				c.CategoriaBaseId != id);
			if (existsDuplicate)
			{
				return BadRequest(new { message = "Já existe uma categoria base com este nome." });
			}

			// Marking the whole entity Modified makes SaveChanges write every column from the
			// request body without first loading the stored row.
			_context.Entry(categoriaBase).State = EntityState.Modified;

			try
			{
				await _context.SaveChangesAsync();
			}
			catch(DbUpdateConcurrencyException)
			{
				// If no row with this id is left when the concurrency exception occurs, the result
				// is 404. Otherwise the exception is rethrown.
				if (!CategoriaBaseExists(id))
				{
					return NotFound();
				}

				throw;
			}

			return NoContent();
		}

        // POST: api/CategoriaBase
        // To protect from overposting attacks, please enable the specific properties you want to bind to, for
        // more details, see https://go.microsoft.com/fwlink/?linkid=2123754.
        [HttpPost]
        [Authorize(Policy = "AdminOnly")]
        public async Task<ActionResult<CategoriaBase>> PostCategoriaBase(CategoriaBase categoriaBase)
        {
            bool exists = await _context.CategoriaBases.AnyAsync(c => c.CategoriaBaseDes == categoriaBase.CategoriaBaseDes);
            if (exists)
            {
                return BadRequest(new { message = "Já existe uma categoria base com este nome." });
            }

            _context.CategoriaBases.Add(categoriaBase);
            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateException)
            {
                // A failed insert is reported as 409 only when a row with the same key already
                // exists. Any other database error is rethrown.
                if (CategoriaBaseExists(categoriaBase.CategoriaBaseId))
                {
                    return Conflict();
                }
                else
                {
                    throw;
                }
            }

            return CreatedAtAction("GetCategoriaBase", new { id = categoriaBase.CategoriaBaseId }, categoriaBase);
        }

        // DELETE: api/CategoriaBase/5
        [HttpDelete("{id}")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<IActionResult> DeleteCategoriaBase(short id)
        {
            var categoriaBase = await _context.CategoriaBases.FindAsync(id);
            if (categoriaBase == null)
            {
                return NotFound();
            }

            _context.CategoriaBases.Remove(categoriaBase);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Runs a synchronous Any query and is called only from the catch blocks above.
        /// </summary>
        private bool CategoriaBaseExists(short id)
        {
            return _context.CategoriaBases.Any(e => e.CategoriaBaseId == id);
        }
    }
}
