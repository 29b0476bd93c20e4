/*
 * Serves per-user budget plans, each with a date range, planned values per category and spending
 * goals per subcategory. The amounts spent are not stored: every read sums the user's expense
 * movements over the relevant period through Despesas. Reads load plans with CarregarAsync or
 * CarregarTodosAsync and turn them into DTOs with ParaDtoAsync. Writes go through
 * AplicarCategorias, which makes the DTO's lines replace the plan's lines. Clone and AutoRenew
 * build a DTO from an existing plan, shift its dates and hand it to PostPlanejamento, and deletion
 * only sets IsDeleted flags with an UpdatedAt stamp.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Planejamentos (orçamentos): valor planejado por categoria num período e quanto dele já foi
/// gasto (despesas do período nas categorias do plano, sem transferências).
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class PlanejamentosController : ControllerBase
{
    private readonly AlvaVanContext _context;

    public PlanejamentosController(AlvaVanContext context) => _context = context;

    private short GetUsuarioId()
    {
        // The user id comes only from the "UsuarioId" claim of the authenticated principal.
        var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        // Returns 0 when the claim is missing or not a valid short, and the endpoints that check
        // for it treat 0 as unauthenticated.
        return short.TryParse(claim?.Value, out short userId) ? userId : (short)0;
    }

    /// <summary>
    /// UpdatedAt stamps are UTC Unix milliseconds, and every change made in one request shares a
    /// single value.
    /// </summary>
    private static long Agora() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Despesas do usuário no período: sem transferências, templates de despesa fixa
    /// (só as instâncias contam) nem cabeçalhos de fatura.</summary>
    private IQueryable<Movimentacao> Despesas(short usuarioId, DateTime ini, DateTime fim) =>
        _context.Movimentacaos.AsNoTracking().Where(m => m.UsuarioId == usuarioId && !m.IsDeleted
            && m.MovimentacaoValor < 0 && m.MovimentacaoTag != "TRANSFERENCIA" && m.MovimentacaoTrfContaOrigemId == 0
            && !m.MovimentacaoDespfixa && !m.MovimentacaoControle
            && m.MovimentacaoData >= ini && m.MovimentacaoData <= fim);

    /// <summary>
    /// Returns null for a plan that is missing, soft-deleted or owned by another user. Categories
    /// and subcategories are loaded with their names, so ParaDtoAsync can fill names without
    /// further queries.
    /// </summary>
    private Task<Planejamento?> CarregarAsync(short usuarioId, short id) =>
        _context.Planejamentos
            .Include(p => p.PlanejamentoCategoria.Where(c => !c.IsDeleted)).ThenInclude(c => c.Categoria)
            .Include(p => p.PlanejamentoCategoria).ThenInclude(c => c.PlanejamentoSubCategoria.Where(s => !s.IsDeleted)).ThenInclude(s => s.SubCategoria)
            .FirstOrDefaultAsync(p => p.UsuarioId == usuarioId && p.PlanejamentoId == id && !p.IsDeleted);

    private async Task<PlanejamentoDTO> ParaDtoAsync(Planejamento p)
    {
        // Runs one query over the plan's whole date range, grouped by category and subcategory,
        // and negates the sums so spending is positive. For example, movements of -30 and -20 in
        // the same pair give a Total of 50.
        var gastos = await Despesas(p.UsuarioId, p.PlanejamentoDataini, p.PlanejamentoDataFim)
            .GroupBy(m => new { m.CategoriaId, m.SubcategoriaId })
            .Select(g => new { g.Key.CategoriaId, g.Key.SubcategoriaId, Total = -g.Sum(m => m.MovimentacaoValor) })
            .ToListAsync();
        // A category's TotalApurado sums every group with its CategoriaId, including expenses with
        // no subcategory or with subcategories outside the plan. A subcategory's total only counts
        // its exact pair, and expenses in categories absent from the plan count nowhere.
        var categorias = p.PlanejamentoCategoria.Where(c => !c.IsDeleted).Select(c => new PlanejamentoCategoriaDTO
        {
            CategoriaId = c.CategoriaId,
            CategoriaNome = c.Categoria?.CategoriaDes?.Trim() ?? "",
            ValorPlanejado = c.PlanejamentoCategoriaValor,
            TotalApurado = gastos.Where(g => g.CategoriaId == c.CategoriaId).Sum(g => g.Total),
            Percentual = c.PlanejamentoCategoriaPercentua,
            Subcategorias = c.PlanejamentoSubCategoria.Where(s => !s.IsDeleted).Select(s => new PlanejamentoSubCategoriaDTO
            {
                SubcategoriaId = s.SubcategoriaId,
                SubcategoriaNome = s.SubCategoria?.SubcategoriaDes?.Trim() ?? "",
                MetaGasto = s.PlanejamentoSubCategoriaMetaGa,
                TotalApurado = gastos.Where(g => g.CategoriaId == c.CategoriaId && g.SubcategoriaId == s.SubcategoriaId).Sum(g => g.Total)
            }).ToList()
        }).ToList();
        // The plan's TotalApurado is the sum of its category totals, so it only covers the plan's
        // categories, while PlanejamentoValorPlan is returned as stored.
        return new PlanejamentoDTO
        {
            PlanejamentoId = p.PlanejamentoId,
            PlanejamentoDesc = p.PlanejamentoDesc ?? "",
            PlanejamentoDataini = p.PlanejamentoDataini,
            PlanejamentoDataFim = p.PlanejamentoDataFim,
            PlanejamentoValorPlan = p.PlanejamentoValorPlan,
            PlanejamentoTipo = p.PlanejamentoTipo,
            PlanejamentoTotalApurado = categorias.Sum(c => c.TotalApurado ?? 0),
            PlanejamentoPercentualAviso = p.PlanejamentoPercentualAviso,
            PlanejamentoRecebeMes = p.PlanejamentoRecebeMes,
            Categorias = categorias
        };
    }

    /// <summary>Grava as categorias/subcategorias do DTO como as do plano (as ausentes são apagadas).</summary>
    private void AplicarCategorias(Planejamento p, PlanejamentoDTO dto)
    {
        // One timestamp for the whole call keeps all lines changed together stamped with the same
        // UpdatedAt.
        var agora = Agora();
        // Every existing line is first marked deleted. The loop below revives only the lines
        // present in the DTO, so lines absent from it stay deleted.
        foreach (var c in p.PlanejamentoCategoria)
        {
            c.IsDeleted = true; c.UpdatedAt = agora;
            foreach (var s in c.PlanejamentoSubCategoria) { s.IsDeleted = true; s.UpdatedAt = agora; }
        }
        // When the DTO repeats a CategoriaId, only its first entry is applied.
        foreach (var dc in dto.Categorias.GroupBy(c => c.CategoriaId).Select(g => g.First()))
        {
            // The lookup also sees soft-deleted rows when the caller loaded them. A previously
            // removed category is then revived instead of being added a second time under the same
            // keys.
            var c = p.PlanejamentoCategoria.FirstOrDefault(x => x.CategoriaId == dc.CategoriaId);
            if (c == null)
            {
                // A new line gets its own SyncId and copies the plan's user and id.
                c = new PlanejamentoCategoria { UsuarioId = p.UsuarioId, PlanejamentoId = p.PlanejamentoId, CategoriaId = dc.CategoriaId, SyncId = Guid.NewGuid() };
                p.PlanejamentoCategoria.Add(c);
            }
            c.IsDeleted = false; c.UpdatedAt = agora;
            c.PlanejamentoCategoriaValor = dc.ValorPlanejado;
            c.PlanejamentoCategoriaPercentua = dc.Percentual;
            // Duplicate subcategory ids inside one category are reduced the same way, first entry
            // wins.
            foreach (var ds in dc.Subcategorias.GroupBy(s => s.SubcategoriaId).Select(g => g.First()))
            {
                var s = c.PlanejamentoSubCategoria.FirstOrDefault(x => x.SubcategoriaId == ds.SubcategoriaId);
                if (s == null)
                {
                    // CategoriaId is copied onto the subcategory line so it stays tied to its
                    // parent category row.
                    s = new PlanejamentoSubCategoria { UsuarioId = p.UsuarioId, PlanejamentoId = p.PlanejamentoId, CategoriaId = dc.CategoriaId, SubcategoriaId = ds.SubcategoriaId, SyncId = Guid.NewGuid() };
                    c.PlanejamentoSubCategoria.Add(s);
                }
                s.IsDeleted = false; s.UpdatedAt = agora;
                s.PlanejamentoSubCategoriaMetaGa = ds.MetaGasto;
            }
        }
        // An explicit total in the DTO wins; otherwise the total is the sum of category values
        // with null as 0. For example, categories of 300 and null with no total give 300.
        p.PlanejamentoValorPlan = dto.PlanejamentoValorPlan ?? dto.Categorias.Sum(c => c.ValorPlanejado ?? 0);
    }

    // GET api/Planejamentos?activeOnly=true | ?dataInicio=&dataFim=&termo= (the Web's month list)
    [HttpGet]
    public async Task<ActionResult<List<PlanejamentoDTO>>> GetPlanejamentos([FromQuery] bool activeOnly = false,
        [FromQuery] DateTime? dataInicio = null, [FromQuery] DateTime? dataFim = null, [FromQuery] string? termo = null)
    {
        // Without a valid user the request stops here, before any query.
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();
        var hoje = DateTimeHelper.Today;
        // Only activeOnly is applied in the database, keeping plans whose range contains today.
        // The period and text filters then run in memory: a plan is kept when it starts on or
        // before dataFim and ends on or after dataInicio, and termo is a case-insensitive
        // substring of the description.
        var planos = (await CarregarTodosAsync(usuarioId, activeOnly ? hoje : null))
            .Where(p => (dataFim == null || p.PlanejamentoDataini <= dataFim) && (dataInicio == null || p.PlanejamentoDataFim >= dataInicio)
                        && (string.IsNullOrEmpty(termo) || (p.PlanejamentoDesc ?? "").Contains(termo, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        var lista = new List<PlanejamentoDTO>();
        // DTOs are built one after another because each one runs its own query on the shared
        // context, and EF Core does not allow concurrent operations on a single context.
        foreach (var p in planos) lista.Add(await ParaDtoAsync(p));
        return lista;
    }

    /// <summary>
    /// A null vigenteEm returns all of the user's live plans, ordered with the latest start first.
    /// </summary>
    private Task<List<Planejamento>> CarregarTodosAsync(short usuarioId, DateTime? vigenteEm) =>
        _context.Planejamentos
            .Include(p => p.PlanejamentoCategoria.Where(c => !c.IsDeleted)).ThenInclude(c => c.Categoria)
            .Include(p => p.PlanejamentoCategoria).ThenInclude(c => c.PlanejamentoSubCategoria.Where(s => !s.IsDeleted)).ThenInclude(s => s.SubCategoria)
            .Where(p => p.UsuarioId == usuarioId && !p.IsDeleted
                        && (vigenteEm == null || (p.PlanejamentoDataini <= vigenteEm && p.PlanejamentoDataFim >= vigenteEm)))
            .OrderByDescending(p => p.PlanejamentoDataini)
            .ToListAsync();

    // GET api/Planejamentos/{id}/details
    [HttpGet("{id}/details")]
    public async Task<ActionResult<PlanejamentoDTO>> GetDetails(short id)
    {
        // NotFound covers a plan that does not exist, is deleted or belongs to someone else.
        var p = await CarregarAsync(GetUsuarioId(), id);
        if (p == null) return NotFound();
        return await ParaDtoAsync(p);
    }

    // POST api/Planejamentos
    [HttpPost]
    public async Task<ActionResult<PlanejamentoDTO>> PostPlanejamento([FromBody] PlanejamentoDTO dto)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();
        // Equal start and end dates are accepted; only an end date before the start is rejected.
        if (dto.PlanejamentoDataFim < dto.PlanejamentoDataini)
            return BadRequest(new { message = "A data final deve ser posterior à inicial." });

        // Ids are numbered per user: one more than the highest id that user has, deleted plans
        // included. For example, ids 1, 2 and 5 (deleted) give 6, and no plans give 1.
        var proximoId = (short)((await _context.Planejamentos.Where(p => p.UsuarioId == usuarioId)
            .MaxAsync(p => (short?)p.PlanejamentoId) ?? 0) + 1);
        // When the DTO has no warning percentage, a new plan warns at 80.
        var plano = new Planejamento
        {
            UsuarioId = usuarioId,
            PlanejamentoId = proximoId,
            PlanejamentoDesc = dto.PlanejamentoDesc,
            PlanejamentoDataini = dto.PlanejamentoDataini,
            PlanejamentoDataFim = dto.PlanejamentoDataFim,
            PlanejamentoTipo = dto.PlanejamentoTipo,
            PlanejamentoPercentualAviso = dto.PlanejamentoPercentualAviso ?? 80,
            PlanejamentoRecebeMes = dto.PlanejamentoRecebeMes,
            SyncId = Guid.NewGuid(),
            UpdatedAt = Agora()
        };
        // The plan has no lines yet, so every DTO line is added as new, and PlanejamentoValorPlan
        // is set here.
        AplicarCategorias(plano, dto);
        _context.Planejamentos.Add(plano);
        await _context.SaveChangesAsync();
        // The plan is reloaded after saving, so the response carries category names and computed
        // spending.
        return CreatedAtAction(nameof(GetDetails), new { id = plano.PlanejamentoId }, await ParaDtoAsync((await CarregarAsync(usuarioId, plano.PlanejamentoId))!));
    }

    // PUT api/Planejamentos/{id}
    [HttpPut("{id}")]
    public async Task<IActionResult> PutPlanejamento(short id, [FromBody] PlanejamentoDTO dto)
    {
        // This Include has no filter, so soft-deleted lines are loaded too and AplicarCategorias
        // can revive them.
        var p = await _context.Planejamentos
            .Include(x => x.PlanejamentoCategoria).ThenInclude(c => c.PlanejamentoSubCategoria)
            .FirstOrDefaultAsync(x => x.UsuarioId == GetUsuarioId() && x.PlanejamentoId == id && !x.IsDeleted);
        if (p == null) return NotFound();
        if (dto.PlanejamentoDataFim < dto.PlanejamentoDataini)
            return BadRequest(new { message = "A data final deve ser posterior à inicial." });
        p.PlanejamentoDesc = dto.PlanejamentoDesc;
        p.PlanejamentoDataini = dto.PlanejamentoDataini;
        p.PlanejamentoDataFim = dto.PlanejamentoDataFim;
        p.PlanejamentoTipo = dto.PlanejamentoTipo;
        // A missing warning percentage keeps the current value here, unlike creation, which
        // defaults it to 80.
        p.PlanejamentoPercentualAviso = dto.PlanejamentoPercentualAviso ?? p.PlanejamentoPercentualAviso;
        p.PlanejamentoRecebeMes = dto.PlanejamentoRecebeMes;
        p.UpdatedAt = Agora();
        AplicarCategorias(p, dto);
        await _context.SaveChangesAsync();
        return NoContent();
    }

    // DELETE api/Planejamentos/{id} (soft delete, como o sync)
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeletePlanejamento(short id)
    {
        var p = await _context.Planejamentos.Include(x => x.PlanejamentoCategoria).ThenInclude(c => c.PlanejamentoSubCategoria)
            .FirstOrDefaultAsync(x => x.UsuarioId == GetUsuarioId() && x.PlanejamentoId == id && !x.IsDeleted);
        if (p == null) return NotFound();
        var agora = Agora();
        // The flag is set on the plan and also on every line under it, each with the same
        // timestamp.
        p.IsDeleted = true; p.UpdatedAt = agora;
        foreach (var c in p.PlanejamentoCategoria)
        {
            c.IsDeleted = true; c.UpdatedAt = agora;
            foreach (var s in c.PlanejamentoSubCategoria) { s.IsDeleted = true; s.UpdatedAt = agora; }
        }
        await _context.SaveChangesAsync();
        return NoContent();
    }

    // POST api/Planejamentos/{id}/clone — mesmo plano no período seguinte (mesma duração em meses).
    [HttpPost("{id}/clone")]
    public async Task<ActionResult<PlanejamentoDTO>> Clone(short id)
    {
        var p = await CarregarAsync(GetUsuarioId(), id);
        if (p == null) return NotFound();
        var dto = await ParaDtoAsync(p);
        // Counts calendar months, both ends included. For example, 1 Jan to 31 Mar gives 0*12 + 3
        // - 1 + 1 = 3, and the result is never below 1.
        var meses = Math.Max(1, (p.PlanejamentoDataFim.Year - p.PlanejamentoDataini.Year) * 12 + p.PlanejamentoDataFim.Month - p.PlanejamentoDataini.Month + 1);
        dto.PlanejamentoDataini = p.PlanejamentoDataini.AddMonths(meses);
        // The new end date is computed from the new start. With 3 months and a start of 1 Jan, the
        // clone runs from 1 Apr to 30 Jun.
        dto.PlanejamentoDataFim = dto.PlanejamentoDataini.AddMonths(meses).AddDays(-1);
        // Going through PostPlanejamento gives the clone a new id, the same date check and the
        // same 201 response, with the categories, values and goals taken from the DTO.
        return await PostPlanejamento(dto);
    }

    // POST api/Planejamentos/auto-renew?month=&year= — sem plano no mês, o último plano já
    // encerrado é renovado para ele (mesmas categorias e metas, mesma duração em meses).
    [HttpPost("auto-renew")]
    public async Task<IActionResult> AutoRenew([FromQuery] int? month, [FromQuery] int? year)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();
        var hoje = DateTimeHelper.Today;
        // A month outside 1 to 12 makes the DateTime constructor throw
        // ArgumentOutOfRangeException.
        var ini = new DateTime(year ?? hoje.Year, month ?? hoje.Month, 1);
        // fim is the month's last day at midnight.
        var fim = ini.AddMonths(1).AddDays(-1);
        // Future months are not filled in: a plan is renewed only once its month has come.
        if (ini > hoje || await _context.Planejamentos.AnyAsync(p => p.UsuarioId == usuarioId && !p.IsDeleted
                && p.PlanejamentoDataini <= fim && p.PlanejamentoDataFim >= ini))
            return Ok(new { renovados = 0 });

        // The source plan is the live plan with the latest end date before the month starts.
        var ultimoId = await _context.Planejamentos
            .Where(p => p.UsuarioId == usuarioId && !p.IsDeleted && p.PlanejamentoDataFim < ini)
            .OrderByDescending(p => p.PlanejamentoDataFim).Select(p => (short?)p.PlanejamentoId).FirstOrDefaultAsync();
        if (ultimoId == null) return Ok(new { renovados = 0 });

        // The plan was found by the query just above, so the reload is expected to succeed.
        var ultimo = (await CarregarAsync(usuarioId, ultimoId.Value))!;
        var dto = await ParaDtoAsync(ultimo);
        var meses = Math.Max(1, (ultimo.PlanejamentoDataFim.Year - ultimo.PlanejamentoDataini.Year) * 12 + ultimo.PlanejamentoDataFim.Month - ultimo.PlanejamentoDataini.Month + 1);
        // The renewed plan always starts on the first of the requested month, whatever day the old
        // plan started on.
        dto.PlanejamentoDataini = ini;
        dto.PlanejamentoDataFim = ini.AddMonths(meses).AddDays(-1);
        // On success PostPlanejamento returns a CreatedAtActionResult, an ObjectResult, whose
        // Value is the new plan's DTO.
        var criado = (await PostPlanejamento(dto)).Result as ObjectResult;
        return Ok(new { renovados = 1, planejamento = criado?.Value });
    }

    // GET api/Planejamentos/suggest?categoriaId=&months=6 — valor sugerido para a categoria: a
    // média do gasto nos últimos meses fechados (o mês corrente fica de fora).
    [HttpGet("suggest")]
    public async Task<IActionResult> Suggest([FromQuery] short categoriaId, [FromQuery] int months = 6)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();
        // Values outside the range are clamped, so 0 becomes 1 and 100 becomes 24.
        months = Math.Clamp(months, 1, 24);
        // The window ends one tick before the first of the current month. With months = 3 and a
        // date in June, it covers March through May.
        var fim = new DateTime(DateTimeHelper.Today.Year, DateTimeHelper.Today.Month, 1);
        var ini = fim.AddMonths(-months);
        var porMes = await Despesas(usuarioId, ini, fim.AddTicks(-1)).Where(m => m.CategoriaId == categoriaId)
            .GroupBy(m => new { m.MovimentacaoData.Year, m.MovimentacaoData.Month })
            .Select(g => new { g.Key.Year, g.Key.Month, Total = -g.Sum(m => m.MovimentacaoValor) })
            .ToListAsync();
        // Every month in the window gets an entry, with 0 when there was no spending. mesAno is
        // year * 100 + month.
        var historico = Enumerable.Range(0, months).Select(i => ini.AddMonths(i)).Select(d => new
        {
            mesAno = d.Year * 100 + d.Month,
            total = porMes.Where(x => x.Year == d.Year && x.Month == d.Month).Sum(x => x.Total)
        }).ToList();
        // The divisor is the full month count, so empty months lower the average. For example,
        // 300, 0 and 150 give 150.
        var media = Math.Round(historico.Sum(h => h.total) / months, 2);
        return Ok(new { categoriaId, months, valorSugerido = media, historico });
    }

    // GET api/Planejamentos/{id}/dashboard-detail?month=&year=
    [HttpGet("{id}/dashboard-detail")]
    public async Task<ActionResult<BudgetDetailResponseDTO>> GetDashboardDetail(short id, [FromQuery] int? month, [FromQuery] int? year)
    {
        var usuarioId = GetUsuarioId();
        var p = await CarregarAsync(usuarioId, id);
        if (p == null) return NotFound();
        var hoje = DateTimeHelper.Today;
        int m = month ?? hoje.Month, a = year ?? hoje.Year;
        // The detail covers the requested calendar month, not the plan's own date range.
        var ini = new DateTime(a, m, 1);
        // fim is the last tick of the month, so expenses at any time on the final day are
        // included.
        var fim = ini.AddMonths(1).AddTicks(-1);
        var dias = DateTime.DaysInMonth(a, m);
        // The current month uses today's day, a future month uses 0 and a past month uses all its
        // days.
        var diaAtual = (a == hoje.Year && m == hoje.Month) ? hoje.Day : (ini > hoje ? 0 : dias);

        // The ids are cast to short? so Contains can compare them with the movements' CategoriaId.
        var catIds = p.PlanejamentoCategoria.Where(c => !c.IsDeleted).Select(c => (short?)c.CategoriaId).ToList();
        // Only expenses in the plan's live categories are counted, loaded with category,
        // subcategory and account for the transaction list.
        var movs = await Despesas(usuarioId, ini, fim).Where(x => catIds.Contains(x.CategoriaId))
            .Include(x => x.Categoria).Include(x => x.SubCategoria).Include(x => x.Conta)
            .OrderBy(x => x.MovimentacaoData).ToListAsync();
        // The previous month's spending in the same categories is made positive, and it is 0 when
        // there is none.
        var anterior = -(await Despesas(usuarioId, ini.AddMonths(-1), ini.AddTicks(-1)).Where(x => catIds.Contains(x.CategoriaId))
            .SumAsync(x => (decimal?)x.MovimentacaoValor) ?? 0);

        // The budget is the sum of the category values, not the stored PlanejamentoValorPlan.
        var total = p.PlanejamentoCategoria.Where(c => !c.IsDeleted).Sum(c => c.PlanejamentoCategoriaValor ?? 0);
        var consumido = -movs.Sum(x => x.MovimentacaoValor);
        // The average is per elapsed day and the projection extends it over the month. For
        // example, 300 spent by day 10 of 30 gives 30 a day and 900 projected.
        var media = diaAtual > 0 ? consumido / diaAtual : 0;
        // MomPercent is 0 when the previous month had no spending, which avoids dividing by zero.
        var dto = new BudgetDetailResponseDTO
        {
            PlanId = p.PlanejamentoId,
            Month = m,
            Year = a,
            Description = p.PlanejamentoDesc ?? "",
            TotalBudget = total,
            TotalConsumed = consumido,
            Progress = total > 0 ? (double)(consumido / total * 100) : 0,
            DaysInMonth = dias,
            CurrentDay = diaAtual,
            DaysRemaining = dias - diaAtual,
            DailyAverage = Math.Round(media, 2),
            ProjectedValue = Math.Round(media * dias, 2),
            PreviousMonthConsumed = anterior,
            MomPercent = anterior > 0 ? (double)((consumido - anterior) / anterior * 100) : 0,
            Categories = p.PlanejamentoCategoria.Where(c => !c.IsDeleted).Select(c =>
            {
                // A category's spending is made positive, and its Progress is 0 when it has no
                // planned value.
                var gasto = -movs.Where(x => x.CategoriaId == c.CategoriaId).Sum(x => x.MovimentacaoValor);
                var orc = c.PlanejamentoCategoriaValor ?? 0;
                return new BudgetCategoryDetailDTO { CategoriaId = c.CategoriaId, CategoriaNome = c.Categoria?.CategoriaDes?.Trim() ?? "", Budget = orc, Consumed = gasto, Progress = orc > 0 ? (double)(gasto / orc * 100) : 0 };
            }).ToList(),
            Transactions = movs.Select(x => new BudgetTransactionDTO
            {
                Date = x.MovimentacaoData.ToString("yyyy-MM-dd"),
                Description = x.MovimentacaoDesc ?? "",
                Value = -x.MovimentacaoValor,
                CategoriaNome = x.Categoria?.CategoriaDes?.Trim() ?? "",
                SubcategoriaNome = x.SubCategoria?.SubcategoriaDes?.Trim(),
                ContaNome = x.Conta?.ContaDes?.Trim()
            }).ToList()
        };
        decimal acumulado = 0;
        for (var d = 1; d <= dias; d++)
        {
            // The ideal line grows evenly to the full budget. With 900 over 30 days, day 10 is
            // 300.
            dto.IdealLine.Add(new BudgetDailyPointDTO { Day = d, Value = Math.Round(total * d / dias, 2) });
            // The actual line stops at diaAtual while the ideal line covers the whole month, so a
            // future month has no actual points.
            if (d > diaAtual) continue;
            acumulado += -movs.Where(x => x.MovimentacaoData.Day == d).Sum(x => x.MovimentacaoValor);
            dto.DailyAccumulated.Add(new BudgetDailyPointDTO { Day = d, Value = acumulado });
        }
        // Os 5 meses antes deste (o gráfico "últimos 6 meses" soma o atual), nas mesmas categorias.
        for (var i = 5; i >= 1; i--)
        {
            // Months are added oldest first, from five months back to the month just before this
            // one.
            var mes = ini.AddMonths(-i);
            var gasto = await Despesas(usuarioId, mes, mes.AddMonths(1).AddTicks(-1)).Where(x => catIds.Contains(x.CategoriaId))
                .SumAsync(x => (decimal?)x.MovimentacaoValor) ?? 0;
            // Every past month uses the current plan's budget total.
            dto.PreviousMonths.Add(new BudgetHistoryPointDTO { Year = mes.Year, Month = mes.Month, Consumed = -gasto, Budget = total });
        }
        return dto;
    }

    // GET api/Planejamentos/check-budget?categoriaId=&date=&amount= — quanto sobra do plano da categoria com este gasto.
    [HttpGet("check-budget")]
    public async Task<ActionResult<BudgetCheckResultDTO>> CheckBudget([FromQuery] short categoriaId, [FromQuery] DateTime date, [FromQuery] decimal amount)
    {
        var usuarioId = GetUsuarioId();
        // Finds a live category line whose live plan covers the date. The query has no ordering,
        // so when several plans overlap, which one is used is not fixed.
        var pc = await _context.PlanejamentoCategoria.AsNoTracking().Include(c => c.Planejamento)
            .Where(c => c.UsuarioId == usuarioId && c.CategoriaId == categoriaId && !c.IsDeleted && !c.Planejamento.IsDeleted
                        && c.Planejamento.PlanejamentoDataini <= date && c.Planejamento.PlanejamentoDataFim >= date)
            .FirstOrDefaultAsync();
        // Without a matching plan only the amount is returned, made positive.
        if (pc == null) return new BudgetCheckResultDTO { HasBudget = false, CurrentAmount = Math.Abs(amount) };

        var planejado = pc.PlanejamentoCategoriaValor ?? 0;
        // Spending is summed over the plan's whole range, not just the month of the date.
        var gasto = -(await Despesas(usuarioId, pc.Planejamento.PlanejamentoDataini, pc.Planejamento.PlanejamentoDataFim)
            .Where(m => m.CategoriaId == categoriaId).SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0);
        // The sign of amount is ignored.
        var valor = Math.Abs(amount);
        // For example, planned 500, spent 420 and amount 100 give RemainingAfter -20,
        // PercentageAfter 104 and IsOverBudget true, with the excess formatted as currency in the
        // current culture.
        var depois = planejado - gasto - valor;
        var pct = planejado > 0 ? (double)((gasto + valor) / planejado * 100) : 0;
        return new BudgetCheckResultDTO
        {
            HasBudget = true,
            PlanName = pc.Planejamento.PlanejamentoDesc,
            TotalPlanned = planejado,
            TotalConsumed = gasto,
            CurrentAmount = valor,
            RemainingBefore = planejado - gasto,
            RemainingAfter = depois,
            PercentageAfter = pct,
            IsOverBudget = depois < 0,
            Message = depois < 0 ? $"Este gasto passa o planejado em {(-depois):C}." : null
        };
    }
}
