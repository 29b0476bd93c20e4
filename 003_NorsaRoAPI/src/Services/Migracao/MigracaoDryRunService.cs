/*
 * Prepares an import job for review without touching real movements, by resolving staged rows
 * against account and category mappings, flagging rows already present as movements, and
 * recomputing the job's counters. AplicarResolucao sets each row's ContaId, category and
 * TransactionHash. MarcarDuplicatasAsync relies on that hash and looks only at VALIDA rows, so it
 * must run after resolution. SugerirConsolidacaoPorIaAsync adds merge hints to the plan for
 * categories that would otherwise be created. RecontarAsync queries the database directly, so its
 * counts reflect stored rows, not unsaved changes in the context.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

public sealed partial class MigracaoDryRunService : IMigracaoDryRunService
{
    public const int LimiteGratuito = 500;

    private const int TamanhoChunk = 500;

    private readonly AlvaVanContext _context;
    private readonly ICategoriaResolver _categorias;
    private readonly IContaResolver _contas;
    private readonly IImportProfileRegistry _perfis;
    private readonly IAiPlanoRefiner _refiner;
    private readonly ILogger<MigracaoDryRunService> _logger;

    public MigracaoDryRunService(AlvaVanContext context, ICategoriaResolver categorias,
        IContaResolver contas, IImportProfileRegistry perfis, IAiPlanoRefiner refiner,
        ILogger<MigracaoDryRunService> logger)
    {
        _context = context;
        _categorias = categorias;
        _contas = contas;
        _perfis = perfis;
        _refiner = refiner;
        _logger = logger;
    }

    // Uma chamada a IA para tudo que ficou sem par por nome exato.
    // Nunca cria categoria, nunca mexe em lancamento.
    private async Task SugerirConsolidacaoPorIaAsync(short usuarioId, PlanoImportacao plano,
        Dictionary<string, ResolucaoCategoria> resCats, CancellationToken ct)
    {
        // When the refiner is unavailable the flag stays false, so a later call can still try.
        // Once the flag is set, the AI is never called again for this plan.
        if (!_refiner.Disponivel || plano.CategoriasMapeadasPorIa)
            return;

        // Names are deduplicated ignoring case, so "Mercado" and "mercado" are sent once.
        var semVinculo = resCats.Values
            .Where(r => r.PrecisaCriar && !string.IsNullOrWhiteSpace(r.NomeLegado))
            .Select(r => r.NomeLegado!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (semVinculo.Count == 0)
        {
            // Marking the plan as done even with nothing to send avoids repeating this scan.
            plano.CategoriasMapeadasPorIa = true;
            return;
        }

        var existentes = await _context.Categoria.AsNoTracking()
            .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted)
            .Select(c => c.CategoriaDes)
            .ToListAsync(ct);

        // The catalog is the user's non-deleted category names, trimmed, with null or blank names
        // dropped.
        var catalogo = existentes
            .Select(n => (n ?? string.Empty).Trim())
            .Where(n => n.Length > 0)
            .ToList();

        var mapa = await _refiner.MapearCategoriasAsync(semVinculo, catalogo, ct);
        // The flag is set before the result is checked, so an empty answer still counts as done
        // and is not retried.
        plano.CategoriasMapeadasPorIa = true;

        if (mapa.Count == 0)
            return;

        // Only entries that would be created get a suggestion, and it is just stored as a hint.
        foreach (var c in plano.CategoriasDetectadas)
        {
            if (c.Acao != "criar") continue;
            if (mapa.TryGetValue(c.Nome, out var destino))
                c.SugestaoConsolidacao = destino;
        }

        // The count in the message is the size of the returned map, not how many plan entries
        // matched.
        plano.Avisos.Add(
            $"{mapa.Count} categoria(s) trazida(s) parecem ser as mesmas que você já tem. " +
            "Elas estão marcadas no passo de categorias — junte se quiser.");
    }

    private static void AplicarResolucao(MigracaoLinha linha, PlanoImportacao plano,
        Dictionary<string, ResolucaoConta> resContas, Dictionary<string, ResolucaoCategoria> resCats,
        short? contaPadrao)
    {
        // A previous duplicate mark is cleared so the duplicate check can judge the row again
        // after resolution.
        if (linha.Situacao == "DUPLICADA") { linha.Situacao = "VALIDA"; linha.Motivo = null; }

        if (!string.IsNullOrWhiteSpace(linha.ContaTexto) &&
            resContas.TryGetValue(MigracaoParsers.Normalizar(linha.ContaTexto), out var conta))
        {
            // Returning early leaves the row's category and hash as they were before this call.
            if (conta.Origem == "ignorar")
            {
                linha.Situacao = "IGNORADA";
                linha.Motivo = $"Conta \"{linha.ContaTexto}\" marcada para ignorar";
                return;
            }
            linha.ContaId = conta.ContaId;
        }
        else
            linha.ContaId = contaPadrao; // sem conta base: vai pra conta padrao, nao some

        // The sign sets the type: -50 gives "S", while 0 or 120 give "E".
        var tipoLinha = linha.Valor < 0 ? "S" : "E";
        if (linha.TransferenciaGrupo != null)
            linha.CategoriaId = linha.SubcategoriaId = null;

        if (linha.TransferenciaGrupo == null &&
            !string.IsNullOrWhiteSpace(linha.CategoriaTexto))
        {
            // The type is part of the key, so the same category name used for income and for
            // expense resolves separately.
            var chave = ICategoriaResolver.Chave(linha.CategoriaTexto, linha.SubcategoriaTexto, tipoLinha);

            // With no matching entry, the row keeps whatever category ids it already had.
            if (resCats.TryGetValue(chave, out var cat))
            {
                if (cat.Origem == "ignorar")
                {
                    linha.Situacao = "IGNORADA";
                    linha.Motivo = $"Categoria \"{linha.CategoriaTexto}\" marcada para ignorar";
                    return;
                }
                linha.CategoriaId = cat.CategoriaId;
                linha.SubcategoriaId = cat.SubcategoriaId;
            }
        }

        // Without both a date and an account the hash is null, which leaves the row out of the
        // duplicate check.
        if (linha.Data is { } d && linha.ContaId is { } c)
            linha.TransactionHash = TransactionHashHelper.Generate(d, linha.Valor, linha.Descricao, c);
        else
            linha.TransactionHash = null;

        // Only PENDENTE is promoted, so rows in ERRO keep their state.
        if (linha.Situacao == "PENDENTE")
            linha.Situacao = "VALIDA";
    }

    /// <summary>
    /// Rows are matched against the user's non-deleted movements, excluding those with
    /// MovimentacaoDespfixa set. Both hash variants go into a single query, and a match on either
    /// one marks the row.
    /// </summary>
    private async Task MarcarDuplicatasAsync(short usuarioId, List<MigracaoLinha> linhas, CancellationToken ct)
    {
        var comHash = linhas.Where(l => l.TransactionHash != null && l.Situacao == "VALIDA").ToList();
        if (comHash.Count == 0) return;

        var hashes = comHash.Select(l => l.TransactionHash!).Distinct().ToList();
        var hashesAbs = comHash
            .Where(l => l.Data != null && l.ContaId != null)
            .Select(l => TransactionHashHelper.GenerateAbsolute(l.Data!.Value, l.Valor, l.Descricao, l.ContaId!.Value))
            .Distinct().ToList();

        var procurar = hashes.Concat(hashesAbs).Distinct().ToList();
        var jaExistem = await _context.Movimentacaos.AsNoTracking()
            .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && !m.MovimentacaoDespfixa
                     && m.TransactionHash != null && procurar.Contains(m.TransactionHash))
            .Select(m => m.TransactionHash)
            .ToListAsync(ct);

        if (jaExistem.Count == 0) return;
        var existe = jaExistem.ToHashSet(StringComparer.Ordinal);

        foreach (var l in comHash)
        {
            var hashAbs = l.Data is null || l.ContaId is null ? null
                : TransactionHashHelper.GenerateAbsolute(l.Data.Value, l.Valor, l.Descricao, l.ContaId.Value);
            if (existe.Contains(l.TransactionHash!) || (hashAbs != null && existe.Contains(hashAbs)))
            {
                l.Situacao = "DUPLICADA";
                l.Motivo = "Este lançamento já existe na sua conta";
            }
        }
    }

    /// <summary>
    /// TotalLinhas sums every group, so states not listed below, such as PENDENTE, still count
    /// toward the total.
    /// </summary>
    private async Task RecontarAsync(MigracaoImportacao job, CancellationToken ct)
    {
        var linhas = _context.MigracaoLinhas.AsNoTracking()
            .Where(l => l.MigracaoImportacaoId == job.MigracaoImportacaoId && l.UsuarioId == job.UsuarioId);

        var porSituacao = await linhas
            .GroupBy(l => l.Situacao)
            .Select(g => new { Situacao = g.Key, Qtd = g.Count() })
            .ToListAsync(ct);

        job.TotalLinhas = porSituacao.Sum(x => x.Qtd);
        job.LinhasValidas = porSituacao.FirstOrDefault(x => x.Situacao == "VALIDA")?.Qtd ?? 0;
        job.LinhasIgnoradas = porSituacao.FirstOrDefault(x => x.Situacao == "IGNORADA")?.Qtd ?? 0;
        job.LinhasDuplicadas = porSituacao.FirstOrDefault(x => x.Situacao == "DUPLICADA")?.Qtd ?? 0;
        job.LinhasComErro = porSituacao.FirstOrDefault(x => x.Situacao == "ERRO")?.Qtd ?? 0;
        job.LinhasCommitadas = porSituacao.FirstOrDefault(x => x.Situacao == "COMMITADA")?.Qtd ?? 0;

        // These are unexecuted queries, so each await below makes its own database round trip.
        var validas = linhas.Where(l => l.Situacao == "VALIDA");
        var semTransferencia = validas.Where(l => l.TransferenciaGrupo == null);
        if (job.LinhasValidas > 0)
        {
            // The nullable cast makes Min and Max return null rather than throw when no row has a
            // value.
            job.PeriodoInicio = await validas.MinAsync(l => (DateTime?)l.Data, ct);
            job.PeriodoFim = await validas.MaxAsync(l => (DateTime?)l.Data, ct);

            // Transfers are left out of income and expense. Rows of zero value count in neither.
            // Debits of -30 and -20 sum to -50, and Abs stores 50.
            job.TotalReceitas = await semTransferencia.Where(l => l.Valor > 0).SumAsync(l => (decimal?)l.Valor, ct) ?? 0;
            job.TotalDespesas = Math.Abs(await semTransferencia.Where(l => l.Valor < 0).SumAsync(l => (decimal?)l.Valor, ct) ?? 0);
            job.QtdReceitas = await semTransferencia.CountAsync(l => l.Valor > 0, ct);
            job.QtdDespesas = await semTransferencia.CountAsync(l => l.Valor < 0, ct);
        }
        else
        {
            // This branch zeroes the totals but leaves PeriodoInicio and PeriodoFim unchanged.
            job.TotalDespesas = job.TotalReceitas = 0;
            job.QtdReceitas = job.QtdDespesas = 0;
        }
    }
}
