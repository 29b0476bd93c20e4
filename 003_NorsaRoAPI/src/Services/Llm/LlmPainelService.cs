/*
 * Builds the admin dashboard of AI usage from the usage logs for a date range, optionally limited
 * to one context. It loads the matching rows once, then groups them in memory into a summary,
 * daily totals, per-resource, per-model, per-user and per-plan slices, each ordered by cost.
 * Separately it sums the current calendar month without any filter, to project the month's cost
 * and compare it with a configured cap. Alerts come from that cap and from users whose cost is far
 * above the median per-user cost.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services.Conversao;

namespace NorsaRo.API.Services.Llm;

/// <summary>
/// Painel administrativo do consumo de IA: <c>llmUsageLogs</c> agregado, com o custo em <b>US$</b>
/// e a cotação para o equivalente em <b>R$</b>,
/// tabela de preços, por dia, por recurso, por modelo e por usuário.
/// </summary>
public sealed class LlmPainelService : ILlmPainelService
{
    /// <summary>
    /// Only reads go through this context; every query uses AsNoTracking.
    /// </summary>
    private readonly AlvaVanContext _db;
    private readonly ILlmPricing _pricing;
    private readonly IEntitlementService _entitlements;
    private readonly IConfiguration _config;

    public LlmPainelService(
        AlvaVanContext db, ILlmPricing pricing, IEntitlementService entitlements, IConfiguration config)
    {
        _db = db;
        _pricing = pricing;
        _entitlements = entitlements;
        _config = config;
    }

    /// <summary>
    /// Both bounds are optional; the range defaults to the last 30 days ending today, and a blank
    /// recurso means all contexts.
    /// </summary>
    public async Task<AdminLlmPainelDTO> MontarAsync(
        DateTime? de, DateTime? ate, string? recurso, CancellationToken ct = default)
    {
        // The end date is made inclusive by moving to the last tick of that day, so a date of the
        // 10th becomes 23:59:59.9999999 on the 10th.
        var fim = (ate ?? DateTimeHelper.Now).Date.AddDays(1).AddTicks(-1);
        // Today minus 29 days gives a 30-day window that includes today.
        var ini = (de ?? DateTimeHelper.Today.AddDays(-29)).Date;

        var query = _db.LlmUsageLogs.AsNoTracking()
            .Where(l => l.Timestamp >= ini && l.Timestamp <= fim);
        if (!string.IsNullOrWhiteSpace(recurso))
        {
            // Exact match on Context, so once a filter is set, logs with a null or different
            // context drop out.
            query = query.Where(l => l.Context == recurso);
        }

        // Only the needed columns are loaded; from here on all grouping runs in memory over this
        // list.
        var logs = await query.Select(l => new
        {
            l.UsuarioId, l.Provider, l.Model, l.Context,
            l.InputTokens, l.OutputTokens, l.TotalCost, l.Timestamp,
        }).ToListAsync(ct);

        var painel = new AdminLlmPainelDTO
        {
            De = ini,
            Ate = fim,
            UsdBrl = _pricing.UsdBrl,
            Precos = _pricing.Vigentes().Select(p => new AdminLlmPrecoDTO
            {
                Modelo = p.Modelo,
                InputPor1M = p.InputPor1M,
                OutputPor1M = p.OutputPor1M,
                DeConfig = p.DeConfig,
            }).ToList(),
        };

        // Per-user cost totals; the median is taken over these totals, not over single calls.
        var porUsuario = logs.GroupBy(l => l.UsuarioId).ToDictionary(g => g.Key, g => g.Sum(x => x.TotalCost));
        var mediana = Mediana(porUsuario.Values.ToList());

        painel.Resumo = new AdminLlmResumoDTO
        {
            Chamadas = logs.Count,
            UsuariosDistintos = porUsuario.Count,
            TokensEntrada = logs.Sum(l => (long)l.InputTokens),
            TokensSaida = logs.Sum(l => (long)l.OutputTokens),
            CustoUsd = logs.Sum(l => l.TotalCost),
            MedianaPorUsuarioUsd = mediana,
            CustoMedioPorChamadaUsd = logs.Count == 0 ? 0 : logs.Sum(l => l.TotalCost) / logs.Count,
            TetoMensalUsd = LerDecimal("Llm:TetoMensalUsd", 0m),
        };

        // O mês atual é à parte: é ele que entra na projeção e no teto,
        // não o período que o admin escolheu no filtro.
        var inicioMes = new DateTime(DateTimeHelper.Today.Year, DateTimeHelper.Today.Month, 1);
        // This month sum ignores both the period and the recurso filter; the nullable cast makes
        // an empty month sum to 0 instead of failing.
        var custoMes = await _db.LlmUsageLogs.AsNoTracking()
            .Where(l => l.Timestamp >= inicioMes)
            .SumAsync(l => (decimal?)l.TotalCost, ct) ?? 0m;
        painel.Resumo.CustoMesUsd = custoMes;
        // Days elapsed count today, so on the 10th of a 30-day month with US$ 20 spent, the
        // projection is 20 / 10 * 30 = 60.
        var diasCorridos = Math.Max(1, (DateTimeHelper.Today - inicioMes).Days + 1);
        var diasNoMes = DateTime.DaysInMonth(inicioMes.Year, inicioMes.Month);
        painel.Resumo.ProjecaoMesUsd = custoMes / diasCorridos * diasNoMes;

        // ---- Dia a dia (dias SEM chamada não aparecem: o admin vê a intensidade real de uso).
        painel.PorDia = logs.GroupBy(l => l.Timestamp.Date)
            .Select(g => new AdminLlmDiaDTO
            {
                Dia = g.Key,
                Chamadas = g.Count(),
                CustoUsd = g.Sum(x => x.TotalCost),
            })
            .OrderBy(d => d.Dia)
            .ToList();

        // ---- Fatias.
        painel.PorRecurso = Fatiar(logs.Select(l => (
            string.IsNullOrWhiteSpace(l.Context) ? "(sem contexto)" : l.Context,
            l.InputTokens, l.OutputTokens, l.TotalCost)));
        // Provider and model are joined into one label, so the same model name under two providers
        // stays in two slices.
        painel.PorModelo = Fatiar(logs.Select(l => (
            l.Provider + " · " + l.Model, l.InputTokens, l.OutputTokens, l.TotalCost)));

        // Only users with at least one log in the period appear, so an empty period skips the
        // entitlement lookup.
        var ids = porUsuario.Keys.ToList();

        // Plano efetivo de cada um — para o admin entender o gasto por tipo de conta.
        var planos = ids.Count == 0
            ? new Dictionary<short, Entitlements>()
            : (await _entitlements.GetManyAsync(ids, ct)).ToDictionary(k => k.Key, v => v.Value);

        // ---- Usuários: identidade + plano (painel: quanto CADA conta custou no período).
        var usuarios = await _db.Usuarios.AsNoTracking()
            .Where(u => ids.Contains(u.UsuarioId))
            .Select(u => new { u.UsuarioId, u.UsuarioNome, u.UsuarioSobrenome, u.UsuarioEmail })
            .ToListAsync(ct);
        // Users missing from the table get no entry here and are shown by id further down.
        var mapaUsuarios = usuarios.ToDictionary(u => u.UsuarioId);

        painel.TopUsuarios = logs.GroupBy(l => l.UsuarioId)
            .Select(g =>
            {
                var custo = g.Sum(x => x.TotalCost);
                // On a miss u stays null, which selects the fallback name and an empty email.
                mapaUsuarios.TryGetValue(g.Key, out var u);
                return new AdminLlmUsuarioDTO
                {
                    UsuarioId = g.Key,
                    UsuarioNome = u is null ? $"(usuário {g.Key})" : $"{u.UsuarioNome} {u.UsuarioSobrenome}".Trim(),
                    UsuarioEmail = u?.UsuarioEmail?.Trim() ?? "",
                    Plano = RotuloPlano(planos.TryGetValue(g.Key, out var e) ? e : null),
                    Chamadas = g.Count(),
                    TokensEntrada = g.Sum(x => (long)x.InputTokens),
                    TokensSaida = g.Sum(x => (long)x.OutputTokens),
                    CustoUsd = custo,
                    UltimoUso = g.Max(x => x.Timestamp),
                    RecursoPrincipal = g.GroupBy(x => x.Context ?? "")
                        .OrderByDescending(c => c.Sum(x => x.TotalCost))
                        .Select(c => string.IsNullOrWhiteSpace(c.Key) ? "(sem contexto)" : c.Key)
                        .FirstOrDefault() ?? "",
                    // "5x a mediana" só quando é gasto de verdade (evita marcar US$ 0,001 como anomalia).
                    Outlier = mediana > 0 && custo > mediana * FatorOutlier && custo >= PisoOutlierUsd,
                };
            })
            .OrderByDescending(u => u.CustoUsd)
            .ToList();

        // ---- Quanto do gasto é de cada plano.
        painel.PorPlano = painel.TopUsuarios
            .GroupBy(u => u.Plano)
            .Select(g => new AdminLlmFatiaDTO
            {
                Rotulo = g.Key,
                Chamadas = g.Sum(x => x.Chamadas),
                TokensEntrada = g.Sum(x => x.TokensEntrada),
                TokensSaida = g.Sum(x => x.TokensSaida),
                CustoUsd = g.Sum(x => x.CustoUsd),
            })
            .OrderByDescending(f => f.CustoUsd)
            .ToList();

        // ---- Alertas.
        if (painel.Resumo.TetoMensalUsd > 0)
        {
            if (custoMes > painel.Resumo.TetoMensalUsd)
            {
                painel.Alertas.Add($"O mês já custou US$ {custoMes:N4}, acima do teto de "
                                 + $"US$ {painel.Resumo.TetoMensalUsd:N2}.");
            }
            else if (painel.Resumo.ProjecaoMesUsd > painel.Resumo.TetoMensalUsd)
            {
                painel.Alertas.Add($"No ritmo atual o mês fecha em US$ {painel.Resumo.ProjecaoMesUsd:N4}, "
                                 + $"acima do teto de US$ {painel.Resumo.TetoMensalUsd:N2}.");
            }
        }

        // With a median of 0.20, a user at 1.20 passes both 5× (1.00) and the 0.50 floor; with a
        // median of 0.05, a user at 0.40 passes 5× but stays below the floor and is not counted.
        var outliers = painel.TopUsuarios.Count(u => u.Outlier);
        if (outliers > 0)
        {
            painel.Alertas.Add($"{outliers} usuário(s) gastando mais de "
                             + $"{FatorOutlier:N0}× a mediana do período.");
        }

        // Alertas is filled only by the cap and outlier checks above, so a quiet period returns an
        // empty alert list.
        return painel;
    }

    /// <summary>Agrupa por um rótulo (recurso ou modelo) somando tokens e custo.</summary>
    private static List<AdminLlmFatiaDTO> Fatiar(
        IEnumerable<(string Rotulo, int Input, int Output, decimal Custo)> fonte) =>
        fonte.GroupBy(x => x.Rotulo)
            .Select(g => new AdminLlmFatiaDTO
            {
                Rotulo = g.Key,
                Chamadas = g.Count(),
                TokensEntrada = g.Sum(x => (long)x.Input),
                TokensSaida = g.Sum(x => (long)x.Output),
                CustoUsd = g.Sum(x => x.Custo),
            })
            .OrderByDescending(f => f.CustoUsd)
            .ToList();

    /// <summary>
    /// Empty input gives 0, which also turns the outlier check off because it requires a median
    /// above zero.
    /// </summary>
    private static decimal Mediana(List<decimal> valores)
    {
        if (valores.Count == 0)
        {
            return 0m;
        }

        var ord = valores.OrderBy(v => v).ToList();
        // For an even count the two middle values are averaged: [1, 3, 5, 7] gives (3 + 5) / 2 =
        // 4.
        var meio = ord.Count / 2;
        return ord.Count % 2 == 1 ? ord[meio] : (ord[meio - 1] + ord[meio]) / 2m;
    }

    /// <summary>Rótulo do plano efetivo no painel.</summary>
    private static string RotuloPlano(Entitlements? e)
    {
        // A user without an entry in the entitlement map is labeled DESCONHECIDO, and any plan
        // other than Free or Trial counts as PAGANTE.
        return e is null ? "DESCONHECIDO"
            : e.Plano == PlanoEfetivo.Free ? "GRATUITO"
            : e.Plano == PlanoEfetivo.Trial ? "EM TESTE"
            : "PAGANTE";
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "1.5" reads as one and a half; a missing or
    /// unparseable key yields the default, and a cap of 0 turns the cap alerts off.
    /// </summary>
    private decimal LerDecimal(string chave, decimal padrao) =>
        decimal.TryParse(_config[chave], System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v
            : padrao;

    /// <summary>Fator de "5x a mediana" para marcar outlier.</summary>
    private static readonly decimal FatorOutlier = 5m;

    /// <summary>Piso abaixo do qual não há anomalia digna de alerta (ruído do período).</summary>
    private static readonly decimal PisoOutlierUsd = 0.50m;
}
