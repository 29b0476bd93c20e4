using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services;

/// <summary>
/// Projeção das despesas fixas (templates com MovimentacaoDespfixa): ocorrências mensais, no dia
/// do template, que ainda não viraram Movimentacao real no mês.
/// </summary>
public class FixedExpenseProjectionService
{
    private readonly AlvaVanContext _context;

    public FixedExpenseProjectionService(AlvaVanContext context) => _context = context;

    /// <summary>Ocorrência virtual de um template; ValorDefault é o valor do template (com sinal).</summary>
    public sealed class TemplateProjetado
    {
        public Movimentacao Template { get; init; } = null!;
        public DateTime Data { get; init; }
        public decimal ValorDefault { get; init; }
    }

    /// <summary>Templates da conta com ocorrência em [inicio, fim] ainda não materializada.</summary>
    public async Task<List<TemplateProjetado>> GetTemplatesForFaturaPeriodAsync(short usuarioId, short contaId, DateTime inicio, DateTime fim)
    {
        var templates = await _context.Movimentacaos.AsNoTracking()
            .Where(m => m.UsuarioId == usuarioId && m.ContaId == contaId && m.MovimentacaoDespfixa && !m.IsDeleted
                        && m.MovimentacaoData <= fim)
            .ToListAsync();

        var resultado = new List<TemplateProjetado>();
        foreach (var t in templates)
        {
            for (var mes = new DateTime(inicio.Year, inicio.Month, 1); mes <= fim; mes = mes.AddMonths(1))
            {
                var data = new DateTime(mes.Year, mes.Month, Math.Min(t.MovimentacaoData.Day, DateTime.DaysInMonth(mes.Year, mes.Month)));
                if (data < inicio || data > fim || data < t.MovimentacaoData.Date) continue;
                // Data final 1753-01-01 = sem data final.
                var dataFinal = t.MovimentacaoDataFinalDespFixa;
                if (dataFinal.HasValue && dataFinal.Value.Year > 1753 && data > dataFinal.Value) continue;

                bool materializada = await _context.Movimentacaos.AnyAsync(m => m.UsuarioId == usuarioId && !m.IsDeleted
                    && (m.MovimentacaoOrigemTemplateId == t.MovimentacaoId
                        || (m.MovimentacaoOrigemTemplateId == null && m.MovimentacaoOrigemId == t.MovimentacaoId))
                    && m.MovimentacaoData.Year == data.Year && m.MovimentacaoData.Month == data.Month);
                if (!materializada)
                    resultado.Add(new TemplateProjetado { Template = t, Data = data, ValorDefault = t.MovimentacaoValor });
            }
        }
        return resultado;
    }
}
