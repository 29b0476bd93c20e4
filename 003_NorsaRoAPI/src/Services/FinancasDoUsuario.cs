/*
 * Supplies the baseline numbers for simulations: each live account with its current balance, the
 * average monthly result, average monthly card spending and average spending per category. Every
 * average reads from Historico, which covers the last MesesDeHistorico whole months before the
 * current one. Each average always divides by that count, even when some months have no entries.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Controllers;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Services;

/// <summary>
/// Números de base das simulações (compra e meta): saldo das contas de movimento, resultado
/// mensal médio e gasto médio por categoria nos últimos meses fechados. Transferências e
/// templates de despesa fixa ficam de fora.
/// </summary>
internal static class FinancasDoUsuario
{
    public const int MesesDeHistorico = 3;

    public static async Task<List<(short ContaId, string Nome, string Tipo, decimal Saldo)>> ContasAsync(AlvaVanContext context, short usuarioId)
    {
        var contas = await context.Conta.AsNoTracking().Where(c => c.UsuarioId == usuarioId && !c.IsDeleted).ToListAsync();
        var lista = new List<(short ContaId, string Nome, string Tipo, decimal Saldo)>();
        foreach (var c in contas)
            lista.Add((c.ContaId, (c.ContaDes ?? "").Trim(), (c.ContaTipo ?? "").Trim(), await ContasController.SaldoAtualAsync(context, usuarioId, c)));
        return lista;
    }

    /// <summary>Movimentos de receita/despesa dos últimos meses fechados.</summary>
    private static IQueryable<NorsaRo.API.Models.Movimentacao> Historico(AlvaVanContext context, short usuarioId)
    {
        // The window runs from the first day of the month three months back up to, but not
        // including, the first day of this month. On 15 May, for example, it covers 1 Feb to 30
        // Apr.
        var fim = new DateTime(DateTimeHelper.Now.Year, DateTimeHelper.Now.Month, 1);
        var ini = fim.AddMonths(-MesesDeHistorico);
        return context.Movimentacaos.AsNoTracking()
            .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && !m.MovimentacaoDespfixa
                     && m.MovimentacaoTrfContaOrigemId == 0 && m.MovimentacaoData >= ini && m.MovimentacaoData < fim);
    }

    public static async Task<decimal> ResultadoMensalMedioAsync(AlvaVanContext context, short usuarioId) =>
        (await Historico(context, usuarioId).SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0) / MesesDeHistorico;

    public static async Task<decimal> GastoMensalMedioNoCartaoAsync(AlvaVanContext context, short usuarioId) =>
        -(await Historico(context, usuarioId).Where(m => m.MovimentacaoValor < 0 && m.Conta != null && m.Conta.ContaTipo == "R")
            .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0) / MesesDeHistorico;

    public static async Task<List<(short CategoriaId, string Nome, decimal MediaMensal)>> GastoPorCategoriaAsync(AlvaVanContext context, short usuarioId)
    {
        var grupos = await Historico(context, usuarioId)
            .Where(m => m.MovimentacaoValor < 0 && m.CategoriaId != null)
            .GroupBy(m => new { m.CategoriaId, m.Categoria.CategoriaDes })
            .Select(g => new { g.Key.CategoriaId, g.Key.CategoriaDes, Total = -g.Sum(m => m.MovimentacaoValor) })
            .ToListAsync();
        // The largest category comes first. Each average is rounded to 2 decimals, so 900 spent
        // over the window gives 300.00.
        return grupos.OrderByDescending(g => g.Total)
            .Select(g => (g.CategoriaId!.Value, (g.CategoriaDes ?? "").Trim(), Math.Round(g.Total / MesesDeHistorico, 2))).ToList();
    }
}
