using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services;

/// <summary>
/// Casa um lançamento do extrato (OFX) com lançamentos já lançados, e um template de despesa
/// fixa com os lançamentos reais que o explicam. Pontuação: valor (até 50), proximidade de data
/// (até 30) e palavras da descrição em comum (até 20); abaixo de <see cref="ScoreMinimo"/> não é
/// sugestão.
/// </summary>
public class TransactionMatchingService : ITransactionMatchingService
{
    private const int ScoreMinimo = 50;
    private const int JanelaDias = 7;
    private const int MaxSugestoes = 5;

    private readonly AlvaVanContext _context;

    public TransactionMatchingService(AlvaVanContext context)
    {
        _context = context;
    }

    public List<MovimentacaoMatchDTO> FindMatches(OfxTransactionDTO ofxTrans, short usuarioId, short? contaId = null)
    {
        var ini = ofxTrans.Date.Date.AddDays(-JanelaDias);
        var fim = ofxTrans.Date.Date.AddDays(JanelaDias + 1);
        var q = Reais(usuarioId).Where(m => m.MovimentacaoData >= ini && m.MovimentacaoData < fim);
        if (contaId != null) q = q.Where(m => m.ContaId == contaId);

        return Pontuar(q.ToList(), ofxTrans.Amount, ofxTrans.Date, ofxTrans.Description, JanelaDias);
    }

    public List<MovimentacaoMatchDTO> FindReverseMatches(decimal templateId, short usuarioId, int? year = null, int? month = null)
    {
        var template = _context.Movimentacaos.AsNoTracking()
            .FirstOrDefault(m => m.UsuarioId == usuarioId && m.MovimentacaoId == templateId && !m.IsDeleted);
        if (template == null) return new List<MovimentacaoMatchDTO>();

        DateTime referencia, ini, fim;
        int janela;
        if (year is { } a && month is { } mes && mes is >= 1 and <= 12)
        {
            ini = new DateTime(a, mes, 1).AddDays(-JanelaDias);
            fim = new DateTime(a, mes, 1).AddMonths(1).AddDays(JanelaDias);
            referencia = new DateTime(a, mes, Math.Min(template.MovimentacaoData.Day, DateTime.DaysInMonth(a, mes)));
            janela = (int)(fim - ini).TotalDays / 2;
        }
        else
        {
            referencia = template.MovimentacaoData.Date;
            janela = 14;
            ini = referencia.AddDays(-janela);
            fim = referencia.AddDays(janela + 1);
        }

        var candidatos = Reais(usuarioId)
            .Where(m => m.MovimentacaoId != templateId && m.MovimentacaoData >= ini && m.MovimentacaoData < fim)
            .ToList();
        return Pontuar(candidatos, template.MovimentacaoValor, referencia, template.MovimentacaoDesc ?? "", janela);
    }

    /// <summary>Lançamentos reais: sem excluídos, sem templates de despesa fixa e sem o ajuste de saldo da âncora.</summary>
    private IQueryable<Movimentacao> Reais(short usuarioId) =>
        _context.Movimentacaos.AsNoTracking()
            .Include(m => m.Conta)
            .Include(m => m.Categoria)
            .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && !m.MovimentacaoDespfixa && m.MovimentacaoTag != "AJUSTE");

    private static List<MovimentacaoMatchDTO> Pontuar(List<Movimentacao> candidatos, decimal valor, DateTime data, string descricao, int janelaDias)
    {
        var palavras = Palavras(descricao);
        var resultado = new List<MovimentacaoMatchDTO>();
        foreach (var m in candidatos)
        {
            var motivos = new List<string>();
            var score = 0;

            var diferenca = Math.Abs(Math.Abs(m.MovimentacaoValor) - Math.Abs(valor));
            if (Math.Sign(m.MovimentacaoValor) != Math.Sign(valor) && valor != 0) continue;
            if (diferenca == 0) { score += 50; motivos.Add("Mesmo valor"); }
            else if (valor != 0 && diferenca / Math.Abs(valor) <= 0.05m) { score += 30; motivos.Add("Valor próximo"); }

            var dias = Math.Abs((m.MovimentacaoData.Date - data.Date).TotalDays);
            if (dias == 0) { score += 30; motivos.Add("Mesma data"); }
            else if (dias <= janelaDias) { score += (int)Math.Round(30 * (1 - dias / (janelaDias + 1))); motivos.Add($"{dias:0} dia(s) de diferença"); }

            var comuns = palavras.Intersect(Palavras(m.MovimentacaoDesc ?? "")).Count();
            if (palavras.Count > 0 && comuns > 0)
            {
                score += (int)Math.Round(20.0 * comuns / palavras.Count);
                motivos.Add("Descrição parecida");
            }

            if (score < ScoreMinimo) continue;
            resultado.Add(new MovimentacaoMatchDTO
            {
                MovimentacaoId = m.MovimentacaoId,
                MovimentacaoData = m.MovimentacaoData,
                MovimentacaoValor = m.MovimentacaoValor,
                MovimentacaoDesc = m.MovimentacaoDesc ?? "",
                ContaDes = m.Conta?.ContaDes?.Trim(),
                CategoriaDes = m.Categoria?.CategoriaDes?.Trim(),
                MatchScore = Math.Min(100, score),
                MatchReason = string.Join(", ", motivos),
            });
        }
        return resultado.OrderByDescending(r => r.MatchScore).ThenBy(r => Math.Abs((r.MovimentacaoData - data).TotalDays))
            .Take(MaxSugestoes).ToList();
    }

    private static HashSet<string> Palavras(string texto) =>
        Migracao.MigracaoParsers.Normalizar(texto)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Length >= 3 && !p.All(char.IsDigit))
            .ToHashSet(StringComparer.Ordinal);
}
