/*
 * Exposes authenticated HTTP endpoints for listing, reading, creating, replacing and deleting
 * Banco records through one injected EF Core context. The list returns only active, non-deleted
 * banks ordered by ranking, while a single fetch by id also loads the bank's BancoImportacao
 * children. Writes need the AdminOnly policy or the Admin role. An update replaces the whole child
 * collection. BancoExists turns save exceptions into 404 or 409 responses.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class BancosController : ControllerBase
    {
        /// <summary>
        /// Every action uses this context, so entities tracked during one request are shared across
        /// its steps.
        /// </summary>
        private readonly AlvaVanContext _context;

        public BancosController(AlvaVanContext context)
        {
            _context = context;
        }

        // GET: api/Bancos
        [HttpGet]
        public async Task<ActionResult<IEnumerable<Banco>>> GetBancos()
        {
            // Keeps rows where BancoStatus is true and IsDeleted is false, sorted ascending by
            // BancoRanking; if none match, the result is an empty list.
            return await _context.Bancos.Where(b => b.BancoStatus && !b.IsDeleted).OrderBy(b => b.BancoRanking).ToListAsync();
        }

        // GET: api/Bancos/5
        [HttpGet("{id}")]
        public async Task<ActionResult<Banco>> GetBanco(short id)
        {
            // Unlike the list, this applies no status or IsDeleted filter, so any bank with a
            // matching id is returned.
            var banco = await _context.Bancos.Include(b => b.BancoImportacaos).FirstOrDefaultAsync(b => b.BancoId == id);

            if (banco == null)
            {
                return NotFound();
            }

            return banco;
        }

        // PUT: api/Bancos/5
        // To protect from overposting attacks, see https://go.microsoft.com/fwlink/?linkid=2123754
        [HttpPut("{id}")]
        [Authorize(Policy = "AdminOnly")]
        public async Task<IActionResult> PutBanco(short id, Banco banco)
        {
            // A mismatch between the route id and the body id returns 400 before any database
            // access.
            if (id != banco.BancoId)
            {
                return BadRequest();
            }

            // Loading the children tracks them, which is what lets the removal below delete them.
            var existingBanco = await _context.Bancos.Include(b => b.BancoImportacaos).FirstOrDefaultAsync(b => b.BancoId == id);
            if (existingBanco == null)
            {
                return NotFound();
            }

            // Update scalar values
            _context.Entry(existingBanco).CurrentValues.SetValues(banco);

            // Handle collection: Remove existing and Add new
            if (existingBanco.BancoImportacaos != null && existingBanco.BancoImportacaos.Any())
            {
                // Every existing child row is deleted and the posted ones are inserted afresh;
                // children are never matched by id.
                _context.BancoImportacaos.RemoveRange(existingBanco.BancoImportacaos);
            }

            if (banco.BancoImportacaos != null && banco.BancoImportacaos.Any())
            {
                foreach (var item in banco.BancoImportacaos)
                {
                    // A zero key makes each child insert with a database-generated id, and
                    // clearing Banco stops Add from also tracking the posted parent object.
                    item.BancoImportacaoId = 0; // Reset ID to treat as new for insert
                    item.BancoId = id;
                    item.Banco = null; // Detach navigation property
                    _context.BancoImportacaos.Add(item);
                }
            }

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // If the row vanished during the save, this returns 404; any other concurrency
                // failure is rethrown.
                if (!BancoExists(id))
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

        // POST: api/Bancos
        // To protect from overposting attacks, see https://go.microsoft.com/fwlink/?linkid=2123754
        [HttpPost]
        [Authorize(Roles = "Admin")]
        public async Task<ActionResult<Banco>> PostBanco(Banco banco)
        {
            _context.Bancos.Add(banco);
            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateException)
            {
                // A failed insert whose id already exists becomes 409; other failures propagate.
                if (BancoExists(banco.BancoId))
                {
                    return Conflict();
                }
                else
                {
                    throw;
                }
            }

            // Returns 201 with a location header built from GetBanco and the saved id.
            return CreatedAtAction("GetBanco", new { id = banco.BancoId }, banco);
        }

        // DELETE: api/Bancos/5
        [HttpDelete("{id}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> DeleteBanco(short id)
        {
            var banco = await _context.Bancos.FindAsync(id);
            if (banco == null)
            {
                return NotFound();
            }

            // This removes the row itself rather than setting IsDeleted.
            _context.Bancos.Remove(banco);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        private bool BancoExists(short id)
        {
            return _context.Bancos.Any(e => e.BancoId == id);
        }
    }
}
