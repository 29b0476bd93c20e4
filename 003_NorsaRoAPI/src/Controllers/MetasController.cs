/*
 * Serves HTTP endpoints to list, read, create, update and soft-delete savings goals (Meta), and to
 * record deposits and withdrawals against them, all scoped to the user id read from the token's
 * UsuarioId claim. Every goal lookup filters by that id and skips rows flagged IsDeleted, so
 * another user's goal or a deleted one answers 404. A goal's balance MetaValorAtual is never
 * incremented in place. After each deposit or withdrawal row is saved, the balance is recomputed
 * as the database sum of the goal's active rows, with withdrawals stored as negative rows, and
 * MetaConcluida follows from comparing that sum with the target. Create and update keep a linked
 * transfer template in step through MetaTransferTemplateHelper, and two static mappers build
 * responses that include the derived percentage, days left and deposit count.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Helpers;
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Controller para Metas Financeiras — Porquinhos do AlvaVan
/// Cria, acompanha e deposita em metas de economia
/// </summary>
[Authorize]
[RequirePremiumFeature("As metas")]
[ApiController]
[Route("api/[controller]")]
public class MetasController : ControllerBase
{
    /// <summary>
    /// Entity Framework context used for every read and save in each action; the same instance is
    /// passed to the template helper.
    /// </summary>
    private readonly AlvaVanContext _context;
    private readonly ILogger<MetasController> _logger;

    public MetasController(AlvaVanContext context, ILogger<MetasController> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Throws UnauthorizedAccessException when the claim is missing or empty, logging every claim
    /// present for diagnosis. short.Parse throws FormatException for non-numeric text and
    /// OverflowException above 32767, so each action fails before touching data when the token
    /// lacks a usable id.
    /// </summary>
    private short GetUsuarioId()
    {
        var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(usuarioIdClaim))
        {
            _logger.LogWarning("UsuarioId claim not found. Available claims: {Claims}",
                string.Join(", ", User.Claims.Select(c => $"{c.Type}={c.Value}")));
            throw new UnauthorizedAccessException("UsuarioId não encontrado no token JWT");
        }
        return short.Parse(usuarioIdClaim);
    }

    // ═══════════════════════════════════════
    // GET: /api/metas
    // ═══════════════════════════════════════

    /// <summary>
    /// GET /api/metas — Lista metas do usuário (ativas e inativas)
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<IEnumerable<MetaResponseDTO>>> GetMetas()
    {
        var usuarioId = GetUsuarioId();

        // Active goals come first because OrderByDescending on the bool MetaStatus puts true
        // before false; within each group the newest start date leads. The filtered Include loads
        // only deposits not flagged IsDeleted.
        var metas = await _context.Metas
            .Include(m => m.MetaDepositos.Where(d => !d.IsDeleted))
            .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted)
            .OrderByDescending(m => m.MetaStatus)
            .ThenByDescending(m => m.MetaDataInicio)
            .ToListAsync();

        // Each goal is mapped with MapToDetailDTO, so every entry in the list carries its deposit
        // history, not only the summary fields.
        var result = metas.Select(m => MapToDetailDTO(m)).ToList();

        return Ok(result);
    }

    // ═══════════════════════════════════════
    // GET: /api/metas/{id}
    // ═══════════════════════════════════════

    /// <summary>
    /// GET /api/metas/{id} — Detalhe de uma meta específica com depósitos
    /// </summary>
    [HttpGet("{id}")]
    public async Task<ActionResult<MetaDetailDTO>> GetMeta(int id)
    {
        var usuarioId = GetUsuarioId();

        // Matching on both MetaId and UsuarioId makes a goal owned by someone else
        // indistinguishable from a missing one.
        var meta = await _context.Metas
            .Include(m => m.MetaDepositos.Where(d => !d.IsDeleted).OrderByDescending(d => d.DepositoData))
            .FirstOrDefaultAsync(m => m.MetaId == id && m.UsuarioId == usuarioId && !m.IsDeleted);

        if (meta == null)
        {
            return NotFound();
        }

        return Ok(MapToDetailDTO(meta));
    }

    // ═══════════════════════════════════════
    // POST: /api/metas
    // ═══════════════════════════════════════

    /// <summary>
    /// POST /api/metas — Cria nova meta financeira
    /// </summary>
    [HttpPost]
    public async Task<ActionResult<MetaResponseDTO>> CreateMeta([FromBody] MetaCreateDTO dto)
    {
        var usuarioId = GetUsuarioId();

        // New goals start with a zero balance, active and not concluded; the start date falls back
        // to DateTimeHelper.Now when the client omits it, and a fresh SyncId is assigned.
        var meta = new Meta
        {
            UsuarioId = usuarioId,
            MetaNome = dto.MetaNome,
            MetaValorAlvo = dto.MetaValorAlvo,
            MetaValorAtual = 0,
            MetaDataInicio = dto.MetaDataInicio ?? DateTimeHelper.Now,
            MetaDataMeta = dto.MetaDataMeta,
            MetaIcone = dto.MetaIcone,
            MetaCor = dto.MetaCor,
            MetaStatus = true,
            MetaConcluida = false,
            MetaObs = dto.MetaObs,
            MetaContaDestinoId = dto.MetaContaDestinoId,
            MetaContaOrigemId = dto.MetaContaOrigemId,
            MetaValorMensal = dto.MetaValorMensal,
            SyncId = Guid.NewGuid()
        };

        _context.Metas.Add(meta);
        // Saving before the template step gives the new row its MetaId, which the log, the
        // template helper and the Location header all use.
        await _context.SaveChangesAsync();

        _logger.LogInformation("[METAS] Created goal '{Nome}' (ID: {Id}) for user {UserId}",
            meta.MetaNome, meta.MetaId, usuarioId);

        // Auto-create/update linked transfer template if depositar fields provided
        if (dto.MetaContaOrigemId.HasValue && dto.MetaContaDestinoId.HasValue && dto.MetaValorMensal is > 0)
        {
            // Runs only when origin account, destination account and a monthly amount above zero
            // are all present; `is > 0` is false for null, so a MetaValorMensal of 0 or null
            // creates no template.
            await MetaTransferTemplateHelper.CreateOrUpdateLinkedTransferTemplate(
                _context, usuarioId, meta.MetaId, meta.MetaNome,
                dto.MetaContaOrigemId.Value, dto.MetaContaDestinoId.Value,
                dto.MetaValorMensal.Value, meta.MetaDataInicio, meta.MetaDataMeta);
        }

        // Returns 201 with a Location pointing at GetMeta for the new id and a summary body from
        // MapToDTO; no deposits are loaded on the new entity, so TotalDepositos comes out as 0.
        return CreatedAtAction(nameof(GetMeta), new { id = meta.MetaId }, MapToDTO(meta));
    }

    // ═══════════════════════════════════════
    // PUT: /api/metas/{id}
    // ═══════════════════════════════════════

    /// <summary>
    /// PUT /api/metas/{id} — Atualiza meta existente
    /// </summary>
    [HttpPut("{id}")]
    public async Task<IActionResult> UpdateMeta(int id, [FromBody] MetaUpdateDTO dto)
    {
        var usuarioId = GetUsuarioId();

        var meta = await _context.Metas
            .FirstOrDefaultAsync(m => m.MetaId == id && m.UsuarioId == usuarioId && !m.IsDeleted);

        if (meta == null)
        {
            return NotFound();
        }

        // A null field means keep the current value, so this endpoint cannot set a field back to
        // null; sending a MetaValorMensal of 0 or less is what routes the request to template
        // deactivation below.
        meta.MetaNome = dto.MetaNome ?? meta.MetaNome;
        meta.MetaValorAlvo = dto.MetaValorAlvo ?? meta.MetaValorAlvo;
        meta.MetaDataMeta = dto.MetaDataMeta ?? meta.MetaDataMeta;
        meta.MetaIcone = dto.MetaIcone ?? meta.MetaIcone;
        meta.MetaCor = dto.MetaCor ?? meta.MetaCor;
        meta.MetaObs = dto.MetaObs ?? meta.MetaObs;
        meta.MetaContaDestinoId = dto.MetaContaDestinoId ?? meta.MetaContaDestinoId;
        meta.MetaContaOrigemId = dto.MetaContaOrigemId ?? meta.MetaContaOrigemId;
        meta.MetaValorMensal = dto.MetaValorMensal ?? meta.MetaValorMensal;

        if (dto.MetaStatus.HasValue)
        {
            meta.MetaStatus = dto.MetaStatus.Value;
        }

        // Re-check completion status if target changed
        if (meta.MetaValorAtual >= meta.MetaValorAlvo && !meta.MetaConcluida)
        {
            // Completion is re-derived in both directions after the edits. Example: with a balance
            // of 500, raising the target from 400 to 600 clears MetaConcluida, and lowering a
            // target of 600 to 450 sets it.
            meta.MetaConcluida = true;
        }
        else if (meta.MetaValorAtual < meta.MetaValorAlvo && meta.MetaConcluida)
        {
            meta.MetaConcluida = false;
        }

        // The goal is saved before the template helper runs, and the helper receives the merged
        // entity values rather than the DTO, so a PUT that only renames still re-syncs or
        // deactivates the template.
        await _context.SaveChangesAsync();

        _logger.LogInformation("[METAS] Updated goal {Id} for user {UserId}", id, usuarioId);

        // Auto-create/update linked transfer template if depositar fields set
        if (meta.MetaContaOrigemId.HasValue && meta.MetaContaDestinoId.HasValue && meta.MetaValorMensal is > 0)
        {
            await MetaTransferTemplateHelper.CreateOrUpdateLinkedTransferTemplate(
                _context, usuarioId, meta.MetaId, meta.MetaNome,
                meta.MetaContaOrigemId.Value, meta.MetaContaDestinoId.Value,
                meta.MetaValorMensal.Value, meta.MetaDataInicio, meta.MetaDataMeta);
        }
        else
        {
            // Clear linked template if depositar fields removed
            await MetaTransferTemplateHelper.DeactivateLinkedTransferTemplate(_context, usuarioId, meta.MetaId);
        }

        return NoContent();
    }

    // ═══════════════════════════════════════
    // DELETE: /api/metas/{id}
    // ═══════════════════════════════════════

    /// <summary>
    /// DELETE /api/metas/{id} — Soft-deleta meta e depósitos vinculados
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteMeta(int id)
    {
        var usuarioId = GetUsuarioId();

        // This Include is unfiltered, so deposits already soft-deleted are loaded too and get
        // their UpdatedAt refreshed along with the active ones.
        var meta = await _context.Metas
            .Include(m => m.MetaDepositos)
            .FirstOrDefaultAsync(m => m.MetaId == id && m.UsuarioId == usuarioId && !m.IsDeleted);

        if (meta == null)
        {
            return NotFound();
        }

        // UpdatedAt is stored as UTC Unix time in milliseconds, unlike the goal and deposit dates,
        // which come from DateTimeHelper.Now; the goal and its deposits share this one timestamp.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Soft-delete
        meta.IsDeleted = true;
        meta.UpdatedAt = now;

        foreach (var deposito in meta.MetaDepositos)
        {
            deposito.IsDeleted = true;
            deposito.UpdatedAt = now;
        }

        // Rows are only flagged, never removed; each goal query in this controller filters on
        // IsDeleted, so after this save the goal drops out of every endpoint.
        await _context.SaveChangesAsync();

        // Deactivate linked transfer template
        await MetaTransferTemplateHelper.DeactivateLinkedTransferTemplate(_context, usuarioId, meta.MetaId);

        // DepCount is the size of the loaded collection, which includes deposits deleted earlier.
        _logger.LogInformation("[METAS] Soft-deleted goal {Id} and {DepCount} deposits for user {UserId}",
            id, meta.MetaDepositos.Count, usuarioId);

        return NoContent();
    }

    // ═══════════════════════════════════════
    // POST: /api/metas/{id}/depositar
    // ═══════════════════════════════════════

    /// <summary>
    /// POST /api/metas/{id}/depositar — Registra depósito e recalcula saldo da meta
    /// </summary>
    [HttpPost("{id}/depositar")]
    public async Task<ActionResult<MetaDetailDTO>> Depositar(int id, [FromBody] DepositoDTO dto)
    {
        var usuarioId = GetUsuarioId();

        var meta = await _context.Metas
            .Include(m => m.MetaDepositos.Where(d => !d.IsDeleted))
            .FirstOrDefaultAsync(m => m.MetaId == id && m.UsuarioId == usuarioId && !m.IsDeleted);

        if (meta == null)
        {
            return NotFound();
        }

        // The amount is checked after the lookup, so an unknown id answers 404 even when the value
        // is invalid; zero and negative amounts give 400.
        if (dto.Valor <= 0)
        {
            return BadRequest("Valor do depósito deve ser positivo.");
        }

        var deposito = new MetaDeposito
        {
            MetaId = meta.MetaId,
            UsuarioId = usuarioId,
            DepositoValor = dto.Valor,
            DepositoData = dto.Data ?? DateTimeHelper.Now,
            DepositoObs = dto.Obs,
            SyncId = Guid.NewGuid()
        };

        // The row must be saved before summing, because SumAsync queries the database and would
        // not see an unsaved deposit.
        _context.MetaDepositos.Add(deposito);

        // Recalculate from active deposits
        await _context.SaveChangesAsync();

        // Casting to decimal? makes an empty match return null instead of throwing, and the ?? 0
        // below turns that into a zero balance. Example: active rows of 200, 150 and -50 give 300.
        var totalDepositos = await _context.MetaDepositos
            .Where(d => d.UsuarioId == usuarioId && d.MetaId == meta.MetaId && !d.IsDeleted)
            .SumAsync(d => (decimal?)d.DepositoValor);

        meta.MetaValorAtual = totalDepositos ?? 0;

        // Check completion
        if (meta.MetaValorAtual >= meta.MetaValorAlvo && !meta.MetaConcluida)
        {
            // A deposit can only raise the balance, so this path sets the flag but never clears
            // it; Retirar handles the reverse.
            meta.MetaConcluida = true;
            _logger.LogInformation("[METAS] 🎉 Goal '{Nome}' completed! User {UserId}",
                meta.MetaNome, usuarioId);
        }

        // The second save persists the recomputed balance and flag; the deposit row itself was
        // stored by the first save.
        await _context.SaveChangesAsync();

        _logger.LogInformation("[METAS] Deposit R$ {Valor:N2} on goal '{Nome}' (now R$ {Atual:N2}/{Alvo:N2}) for user {UserId}",
            dto.Valor, meta.MetaNome, meta.MetaValorAtual, meta.MetaValorAlvo, usuarioId);

        // Reload with deposits
        await _context.Entry(meta).Collection(m => m.MetaDepositos)
            .Query()
            .Where(d => !d.IsDeleted)
            .OrderByDescending(d => d.DepositoData)
            .LoadAsync();

        // The collection was just reloaded from the database with only active deposits, newest
        // first, so the response includes the deposit saved above.
        return Ok(MapToDetailDTO(meta));
    }

    // ═══════════════════════════════════════
    // POST: /api/metas/{id}/retirar
    // ═══════════════════════════════════════

    /// <summary>
    /// POST /api/metas/{id}/retirar — Registra retirada e recalcula saldo da meta
    /// </summary>
    [HttpPost("{id}/retirar")]
    public async Task<ActionResult<MetaDetailDTO>> Retirar(int id, [FromBody] DepositoDTO dto)
    {
        var usuarioId = GetUsuarioId();

        var meta = await _context.Metas
            .Include(m => m.MetaDepositos.Where(d => !d.IsDeleted))
            .FirstOrDefaultAsync(m => m.MetaId == id && m.UsuarioId == usuarioId && !m.IsDeleted);

        if (meta == null)
        {
            return NotFound();
        }

        if (dto.Valor <= 0)
        {
            return BadRequest("Valor da retirada deve ser positivo.");
        }

        // Create withdrawal as negative deposit, limited to the current balance
        var saldoAtual = Math.Max(0m, meta.MetaDepositos.Sum(d => d.DepositoValor));
        // The withdrawal is capped at the balance of the loaded active rows, floored at 0.
        // Example: a balance of 300 and a request of 500 store -300, and a balance of 0 stores a
        // row worth 0.
        var retirada = new MetaDeposito
        {
            MetaId = meta.MetaId,
            UsuarioId = usuarioId,
            DepositoValor = -Math.Min(dto.Valor, saldoAtual),
            DepositoData = dto.Data ?? DateTimeHelper.Now,
            DepositoObs = dto.Obs ?? "Retirada",
            SyncId = Guid.NewGuid()
        };

        _context.MetaDepositos.Add(retirada);
        // As in Depositar, saving first lets the database sum include the new negative row.
        await _context.SaveChangesAsync();

        // Recalculate from all active deposits (withdrawals count as negative values)
        var totalDepositos = await _context.MetaDepositos
            .Where(d => d.UsuarioId == usuarioId && d.MetaId == meta.MetaId && !d.IsDeleted)
            .SumAsync(d => (decimal?)d.DepositoValor);

        meta.MetaValorAtual = totalDepositos ?? 0;

        // Clamp minimum to 0
        if (meta.MetaValorAtual < 0)
        {
            // Keeps the stored balance at 0 or above when the active rows already net below zero.
            meta.MetaValorAtual = 0;
        }

        // Reset completed status if now below target
        if (meta.MetaValorAtual < meta.MetaValorAlvo && meta.MetaConcluida)
        {
            // This path only clears the flag, because a withdrawal cannot complete a goal.
            meta.MetaConcluida = false;
        }

        await _context.SaveChangesAsync();

        // The log shows the requested dto.Valor, which can exceed the capped amount actually
        // stored.
        _logger.LogInformation("[METAS] Withdrawal R$ {Valor:N2} from goal '{Nome}' (now R$ {Atual:N2}/{Alvo:N2}) for user {UserId}",
            dto.Valor, meta.MetaNome, meta.MetaValorAtual, meta.MetaValorAlvo, usuarioId);

        // Reload with deposits
        await _context.Entry(meta).Collection(m => m.MetaDepositos)
            .Query()
            .Where(d => !d.IsDeleted)
            .OrderByDescending(d => d.DepositoData)
            .LoadAsync();

        // Mapped after the same filtered, date-ordered reload as Depositar, so the withdrawal
        // appears in the list as a negative value.
        return Ok(MapToDetailDTO(meta));
    }

    // ═══════════════════════════════════════
    // MAPPING HELPERS
    // ═══════════════════════════════════════

    private static MetaResponseDTO MapToDTO(Meta m) => new()
    {
        MetaId = m.MetaId,
        MetaNome = m.MetaNome,
        MetaValorAlvo = m.MetaValorAlvo,
        MetaValorAtual = m.MetaValorAtual,
        MetaDataInicio = m.MetaDataInicio,
        MetaDataMeta = m.MetaDataMeta,
        MetaIcone = m.MetaIcone,
        MetaCor = m.MetaCor,
        MetaStatus = m.MetaStatus,
        MetaConcluida = m.MetaConcluida,
        MetaObs = m.MetaObs,
        Percentual = m.MetaValorAlvo > 0
            ? Math.Min(100, (m.MetaValorAtual / m.MetaValorAlvo) * 100)
            : 0,
        DiasRestantes = m.MetaDataMeta.HasValue
            ? (int?)(m.MetaDataMeta.Value - DateTimeHelper.Now).TotalDays
            : null,
        TotalDepositos = m.MetaDepositos?.Count(d => !d.IsDeleted) ?? 0,
        MetaContaDestinoId = m.MetaContaDestinoId,
        MetaContaOrigemId = m.MetaContaOrigemId,
        MetaValorMensal = m.MetaValorMensal
    };

    /// <summary>
    /// Repeats MapToDTO's fields and adds the deposit list. Percentual is capped at 100 and is 0
    /// when the target is 0 or less, which avoids dividing by zero: 150 of 200 gives 75, and 250 of
    /// 200 gives 100. DiasRestantes casts TotalDays to int, which truncates toward zero, so 2.9
    /// days gives 2 and a date passed by half a day gives 0. TotalDepositos counts withdrawal rows
    /// too. Depositos lists active rows newest first, or is empty when the collection is null.
    /// </summary>
    private static MetaDetailDTO MapToDetailDTO(Meta m) => new()
    {
        MetaId = m.MetaId,
        MetaNome = m.MetaNome,
        MetaValorAlvo = m.MetaValorAlvo,
        MetaValorAtual = m.MetaValorAtual,
        MetaDataInicio = m.MetaDataInicio,
        MetaDataMeta = m.MetaDataMeta,
        MetaIcone = m.MetaIcone,
        MetaCor = m.MetaCor,
        MetaStatus = m.MetaStatus,
        MetaConcluida = m.MetaConcluida,
        MetaObs = m.MetaObs,
        Percentual = m.MetaValorAlvo > 0
            ? Math.Min(100, (m.MetaValorAtual / m.MetaValorAlvo) * 100)
            : 0,
        DiasRestantes = m.MetaDataMeta.HasValue
            ? (int?)(m.MetaDataMeta.Value - DateTimeHelper.Now).TotalDays
            : null,
        TotalDepositos = m.MetaDepositos?.Count(d => !d.IsDeleted) ?? 0,
        MetaContaDestinoId = m.MetaContaDestinoId,
        MetaContaOrigemId = m.MetaContaOrigemId,
        MetaValorMensal = m.MetaValorMensal,
        Depositos = m.MetaDepositos?
            .Where(d => !d.IsDeleted)
            .OrderByDescending(d => d.DepositoData)
            .Select(d => new DepositoResponseDTO
            {
                MetaDepositoId = d.MetaDepositoId,
                Valor = d.DepositoValor,
                Data = d.DepositoData,
                Obs = d.DepositoObs
            })
            .ToList() ?? []
    };
}
