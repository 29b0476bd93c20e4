/*
 * Counts the menu badges for the signed-in user in one GET: active unfinished goals, current plans
 * whose spending has reached their warning percentage, active announcements the user has not yet
 * viewed, and unread alerts as the alert service counts them. The user id comes from the UsuarioId
 * claim. Plans are loaded with their non-deleted categories, and then each plan runs its own
 * spending query, so the number of queries grows with the number of current plans.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Contadores do menu: alertas não lidos, metas ativas, planejamentos vigentes que passaram do
/// percentual de aviso e novidades ainda não vistas.
/// </summary>
[Route("api/badges")]
[ApiController]
[Authorize]
public class BadgesController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly IAlertaService _alertaService;

    public BadgesController(AlvaVanContext context, IAlertaService alertaService)
    {
        _context = context;
        _alertaService = alertaService;
    }

    // GET: api/badges
    [HttpGet]
    public async Task<IActionResult> GetBadges()
    {
        var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        // A missing claim, or one that does not parse as a short, returns 401 before any query
        // runs.
        if (!short.TryParse(claim?.Value, out var me)) return Unauthorized();
        var agora = DateTimeHelper.Now;

        var metas = await _context.Metas.CountAsync(m => m.UsuarioId == me && !m.IsDeleted && m.MetaStatus && !m.MetaConcluida);

        var orcamentos = 0;
        // A plan is current when its start is on or before now and its end is on or after now, so
        // both boundary instants count.
        var planos = await _context.Planejamentos.AsNoTracking().Include(p => p.PlanejamentoCategoria.Where(c => !c.IsDeleted))
            .Where(p => p.UsuarioId == me && !p.IsDeleted && p.PlanejamentoDataini <= agora && p.PlanejamentoDataFim >= agora)
            .ToListAsync();
        foreach (var p in planos)
        {
            var orcamento = p.PlanejamentoCategoria.Sum(c => c.PlanejamentoCategoriaValor ?? 0);
            var catIds = p.PlanejamentoCategoria.Select(c => (short?)c.CategoriaId).ToList();
            // Spending is the sum of negative entries in the plan's categories and date range,
            // leaving out transfers, fixed-expense templates and control entries. It is negated to
            // a positive amount, and an empty set sums to null, which becomes 0.
            var gasto = -(await _context.Movimentacaos.Where(m => m.UsuarioId == me && !m.IsDeleted && m.MovimentacaoValor < 0
                    && m.MovimentacaoTag != "TRANSFERENCIA" && m.MovimentacaoTrfContaOrigemId == 0 && !m.MovimentacaoDespfixa && !m.MovimentacaoControle
                    && m.MovimentacaoData >= p.PlanejamentoDataini && m.MovimentacaoData <= p.PlanejamentoDataFim && catIds.Contains(m.CategoriaId))
                .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0m);
            // The comparison is done by multiplying, so there is no division. With a warning of
            // 80, a budget of 500 and spending of 400, 400*100 = 40000 >= 500*80 = 40000, so the
            // plan counts. A warning of 0 or less falls back to 100, and a budget of 0 never
            // counts.
            if (orcamento > 0 && gasto * 100 >= orcamento * (p.PlanejamentoPercentualAviso > 0 ? p.PlanejamentoPercentualAviso : 100)) orcamentos++;
        }

        // An announcement is live when it is active and inside its date window, where a missing
        // start or end leaves that side open. It counts only while this user has no view record
        // for it.
        var campanhas = await _context.NovidadeAnuncios.CountAsync(a => a.Ativo
            && (!a.DataInicio.HasValue || a.DataInicio.Value <= agora) && (!a.DataFim.HasValue || a.DataFim.Value >= agora)
            && !_context.NovidadeVisualizacoes.Any(v => v.UsuarioId == me && v.NovidadeAnuncioId == a.NovidadeAnuncioId));

        return Ok(new { alertas = await _alertaService.ContarNaoLidosAsync(me), metas, orcamentos, campanhas });
    }
}
