using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services.Migracao;

/// <summary>
/// APRENDIZADO + ORDENAÇÃO: deriva <see cref="CategorizacaoRegra"/>s das linhas JÁ VALIDADAS de um
/// <see cref="MigracaoImportacao"/>. O fluxo é: import → o usuário corrige o que está errado
/// (relatório / modo de correção em lote) → commit. Este gerador transforma essas correções em regras
/// KEYWORD determinísticas, de modo que os imports futuros do mesmo estilo sejam separados sem intervenção.
///
/// Integridade: só aprende com consenso ≥ 80% (<c>MinConsenso = 0.8</c>). A automação nunca
/// transforma 50/50 em regra — sob qualquer indefinição a decisão fica com o usuário (o fluxo
/// da migração já é humano). Limitado a <see cref="MaxRegrasPorMigracao"/> para não afogar o engine.
///
/// Validação: nada exceto linhas commitadas com categoria gera regra; padrões que o usuário já
/// possui não são duplicados.
///
/// Anti-memória-viva por construção: cada padrão é normalizado e truncado para conter <b>no
/// máximo 4 tokens de marca</b> — nunca a transação completa. <c>Padronizar</c> aplica o padrão normativo:
/// 1) remove o sufixo administrativo <c>(3/6)</c> / <c>3/6</c>;
/// 2) remove <c>parc N</c> residual;
/// 3) remove tokens puramente numéricos longos (≥4 dígitos: CNPJ, IP, agências, código da transação);
/// 4) normaliza espaços;
/// 5) truncado para ≤ 4 tokens (<c>Take(4)</c>) — nunca finge que trunca sem truncar.
///
/// Consenso é sobre o padrão resultante, não sobre a descrição bruta: o cluster é chaveado pelo PADRÃO
/// NORMATIVO (normalizado + ≤4 palavras). A escolha do cluster com melhor cobertura pode diferenciar pela
/// <c>SubcategoriaId</c>, mas o padrão emitido é apenas o normativo — prefixos de terceiros dentro da marca
/// (<c>MERCADOLIVRE*DISNEY</c>) são preservados enquanto os tails voláteis da transação são descartados.
/// </summary>
public interface IMigracaoRegraGenerator
{
    Task<int> GerarAsync(short usuarioId, int migracaoImportacaoId, CancellationToken ct = default);
}

public sealed class MigracaoRegraGenerator : IMigracaoRegraGenerator
{
    // Threshold de integridade: o gerador aprende APENAS quando um padrão aparece em pelo menos 3 linhas
    // JÁ commitadas e a categoria mais frequente tem consenso ≥ 80%. Sob indefinição a decisão fica com
    // o usuário — a automação nunca transforma 50/50 em regra "convicta".
    private const int MinOcorrencias = 3;
    private const double MinConsenso = 0.8;
    private const int MaxRegrasPorMigracao = 300;

    private readonly AlvaVanContext _context;
    private readonly ILogger<MigracaoRegraGenerator> _logger;

    public MigracaoRegraGenerator(AlvaVanContext context, ILogger<MigracaoRegraGenerator> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<int> GerarAsync(short usuarioId, int migracaoImportacaoId, CancellationToken ct = default)
    {
        try
        {
            var linhasValidadas = await _context.MigracaoLinhas
                .AsNoTracking()
                .Where(l => l.MigracaoImportacaoId == migracaoImportacaoId
                            && l.UsuarioId == usuarioId
                            && l.Situacao == "COMMITADA"
                            && l.CategoriaId != null
                            && l.Descricao != "")
                .Select(l => new { l.Descricao, l.CategoriaId, l.SubcategoriaId })
                .ToListAsync(ct);

            // An empty import returns before the existing rules are queried.
            if (linhasValidadas.Count == 0) return 0;

            var clusters = linhasValidadas
                .Select(l => new { Chave = Padronizar(l.Descricao), l.CategoriaId, l.SubcategoriaId })
                .Where(x => x.Chave.Length >= 4)
                .GroupBy(x => x.Chave)
                .Where(g => g.Count() >= MinOcorrencias)
                .Select(g =>
                {
                    // Ties go to the category seen first in the loaded rows, because
                    // OrderByDescending is a stable sort and First takes the leading group.
                    var melhorCategoria = g.GroupBy(x => x.CategoriaId)
                        .OrderByDescending(x => x.Count()).First();
                    // The subcategory is picked only among rows of the winning category, so it
                    // never pairs with a different category.
                    var melhorSub = melhorCategoria.GroupBy(x => x.SubcategoriaId)
                        .OrderByDescending(x => x.Count()).First();
                    return new
                    {
                        Padrao = g.Key,
                        CategoriaId = melhorCategoria.Key!.Value,
                        SubcategoriaId = melhorSub.Key,
                        Consenso = (double)melhorCategoria.Count() / g.Count(),
                        Ocorrencias = g.Count()
                    };
                })
                .Where(x => x.Consenso >= MinConsenso)
                .OrderByDescending(x => x.Ocorrencias)
                .Take(MaxRegrasPorMigracao)
                .ToList();

            if (clusters.Count == 0) return 0;

            var existentes = await _context.CategorizacaoRegras
                .AsNoTracking()
                .Where(r => r.UsuarioId == usuarioId)
                .Select(r => r.Padrao)
                .ToListAsync(ct);
            // Stored patterns are trimmed and lower-cased before comparison, and null becomes "".
            // The new key is compared as Padronizar returns it.
            var padroesExistentes = existentes
                .Select(p => (p ?? "").Trim().ToLowerInvariant())
                .ToHashSet(StringComparer.Ordinal);

            // Padrões que o usuário já possui não são duplicados.
            var novas = new List<CategorizacaoRegra>();
            foreach (var c in clusters)
            {
                // The comparison is ordinal and exact, so a stored pattern that differs only in
                // inner spacing still counts as new.
                if (padroesExistentes.Contains(c.Padrao)) continue;
                novas.Add(new CategorizacaoRegra
                {
                    UsuarioId = usuarioId,
                    Padrao = c.Padrao.Length > 500 ? c.Padrao[..500] : c.Padrao,
                    TipoPadrao = "KEYWORD",
                    CategoriaId = c.CategoriaId,
                    SubcategoriaId = c.SubcategoriaId,
                    Confianca = Math.Min(ConfiancaMax, (decimal)(c.Consenso * 100.0)),
                    Ativo = true,
                    Prioridade = 0,
                    TotalAplicacoes = 0,
                    SyncId = Guid.NewGuid()
                });
                // Recording the new pattern keeps the set consistent with what is about to be
                // saved.
                padroesExistentes.Add(c.Padrao);
            }
            if (novas.Count == 0) return 0;

            _context.CategorizacaoRegras.AddRange(novas);
            await _context.SaveChangesAsync(ct);
            // Runs only after a successful save. It releases the inserted entities from this
            // context.
            _context.Detach<CategorizacaoRegra>();

            _logger.LogInformation(
                "[MIGRACAO] {N} regras de categorização derivadas do job {Job}.",
                novas.Count, migracaoImportacaoId);
            return novas.Count;
        }
        catch (Exception ex)
        {
            // Every failure is logged and reported as zero rules, including cancellation and save
            // errors, so the caller's commit is not affected.
            _logger.LogWarning(ex, "[MIGRACAO] Não foi possível derivar regras do job {Job}.", migracaoImportacaoId);
            return 0;
        }
    }

    // Teto da confiança de uma regra inferida do import: é hint, não contrato.
    private const decimal ConfiancaMax = 70m;

    /// <summary>
    /// Padronização normativa: remove parcelas, ruído colado e limita a marca a no maximo 4 tokens,
    /// preservando apenas o prefixo que identifica o estabelecimento. Nunca emite descrições completas.
    /// Ex.: "MERCADOLIVRE*DISNEYRE 02/05" -> "mercadolivre*disneyre".
    /// </summary>
    private static string Padronizar(string descricao)
    {
        var d = MigracaoParsers.Normalizar(descricao);
        if (d.Length == 0) return string.Empty;

        // 1) Remove sufixo administrativo de parcelas (e.g. "(3/6)" ou simples "3/6")
        d = Regex.Replace(d, @"\b\d{1,2}\s*/\s*\d{1,2}\b", " ");
        //    Remove parcelas por extenso
        d = Regex.Replace(d, @"\bparc(ela)?\s*\d+\b", " ");

        // 2) Elimina tokens puramente numéricos longos (≥4 dígitos) — CNPJ ativo, IP, NFC-e,
        //    código da transação etc. (ruído identificador de transação, não marca estável).
        d = Regex.Replace(d, @"\b\d{4,}\b", " ");

        // 3) Normaliza múltiplos espaços em um único
        d = Regex.Replace(d, @"\s+", " ").Trim();

        // 4) Limita a marca a no MÁXIMO 4 tokens normativos — REGRA DE OURO: nunca o payload inteiro.
        //    Se a descrição já tem ≤ 4 tokens, ela fica intacta.
        var tokens = d.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Example: "padaria sao jorge filial norte" becomes "padaria sao jorge filial". This
        // truncation keeps every key at four words or fewer.
        return string.Join(' ', tokens.Take(4));
    }
}
