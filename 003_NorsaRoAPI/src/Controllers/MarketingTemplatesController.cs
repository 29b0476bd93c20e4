/*
 * Serves admin-only management of marketing e-mail templates: listing all of them newest first,
 * listing the active ones by name for sending, and fetching, creating, updating and deleting
 * single templates. Reads use no tracking. Writes change entities on the injected context and
 * persist them with SaveChangesAsync.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Templates de e-mail de marketing do painel admin: cadastro e a lista dos ativos para o envio.
/// </summary>
[Route("api/[controller]")]
[ApiController]
[Authorize(Policy = "AdminOnly")]
public class MarketingTemplatesController : ControllerBase
{
    private readonly AlvaVanContext _context;

    public MarketingTemplatesController(AlvaVanContext context) => _context = context;

    // GET: api/MarketingTemplates
    [HttpGet]
    public async Task<ActionResult<List<MarketingTemplate>>> GetTemplates() =>
        await _context.MarketingTemplates.AsNoTracking().OrderByDescending(t => t.CreatedAt).ToListAsync();

    // GET: api/MarketingTemplates/active
    [HttpGet("active")]
    public async Task<ActionResult<List<MarketingTemplate>>> GetActive() =>
        await _context.MarketingTemplates.AsNoTracking().Where(t => t.Active).OrderBy(t => t.Name).ToListAsync();

    // GET: api/MarketingTemplates/5
    [HttpGet("{id:int}")]
    public async Task<ActionResult<MarketingTemplate>> GetTemplate(int id)
    {
        var template = await _context.MarketingTemplates.FindAsync(id);
        return template == null ? NotFound() : template;
    }

    // POST: api/MarketingTemplates
    [HttpPost]
    public async Task<ActionResult<MarketingTemplate>> Create([FromBody] MarketingTemplate template)
    {
        // Resetting Id to 0 lets the database generate the key instead of using one sent in the
        // request body.
        template.Id = 0;
        // CreatedAt is stamped on the server, overwriting any client value; GetTemplates sorts by
        // it.
        template.CreatedAt = DateTimeHelper.Now;
        _context.MarketingTemplates.Add(template);
        await _context.SaveChangesAsync();
        // After SaveChangesAsync the generated Id is on the entity, so the Location header can
        // point to GetTemplate.
        return CreatedAtAction(nameof(GetTemplate), new { id = template.Id }, template);
    }

    // PUT: api/MarketingTemplates/5
    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] MarketingTemplate template)
    {
        // A route id that differs from the body Id gives 400 before any database read.
        if (id != template.Id) return BadRequest();
        var existente = await _context.MarketingTemplates.FindAsync(id);
        if (existente == null) return NotFound();
        // Only these fields are copied onto the tracked row, so Id and CreatedAt keep their stored
        // values.
        existente.Name = template.Name;
        existente.TemplateType = template.TemplateType;
        existente.Subject = template.Subject;
        existente.BodyContent = template.BodyContent;
        existente.ActionText = template.ActionText;
        existente.ActionUrl = template.ActionUrl;
        existente.Active = template.Active;
        await _context.SaveChangesAsync();
        return NoContent();
    }

    // DELETE: api/MarketingTemplates/5
    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        var template = await _context.MarketingTemplates.FindAsync(id);
        if (template == null) return NotFound();
        // The row is removed outright; no flag marks it as deleted.
        _context.MarketingTemplates.Remove(template);
        await _context.SaveChangesAsync();
        return NoContent();
    }
}
