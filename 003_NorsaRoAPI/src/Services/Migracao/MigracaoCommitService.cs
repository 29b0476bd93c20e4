/*
 * Writes an import job's VALIDA staged rows into the user's finances inside one database
 * transaction, then generates rules and closes the job. CommitarAsync resolves accounts first,
 * including names that appear only as transfer destinations, and creates the missing ones from a
 * reserved id block. Next it creates missing categories and subcategories, writing each new id
 * back into the resolution objects so later row lookups see it. It then pages through the rows in
 * chunks of 500, building one Movimentacao per row and pairing transfer legs by group.
 * DesfazerAsync marks the movements recorded on the rows as IsDeleted and returns those rows to
 * VALIDA.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

/// <summary>
/// Grava o job no financeiro do usuário: cria as contas, categorias e subcategorias que o dry run
/// marcou como novas, um lançamento por linha VALIDA (cada perna de uma transferência leva em
/// MovimentacaoTrfContaOrigemId a conta da outra perna) e marca cada linha COMMITADA com o id
/// criado. Desfazer apaga (soft delete) exatamente esses lançamentos.
/// </summary>
public sealed class MigracaoCommitService : IMigracaoCommitService
{
    /// <summary>
    /// Rows are read and saved 500 at a time, and undo queries movement ids in groups of the same
    /// size.
    /// </summary>
    private const int TamanhoChunk = 500;

    private readonly AlvaVanContext _context;
    private readonly IContaResolver _contas;
    private readonly ICategoriaResolver _categorias;
    private readonly IImportProfileRegistry _perfis;
    private readonly IUserIdAllocator _ids;
    private readonly IMigracaoRegraGenerator _regras;
    private readonly ILogger<MigracaoCommitService> _logger;

    public MigracaoCommitService(AlvaVanContext context, IContaResolver contas, ICategoriaResolver categorias,
        IImportProfileRegistry perfis, IUserIdAllocator ids, IMigracaoRegraGenerator regras, ILogger<MigracaoCommitService> logger)
    {
        _context = context;
        _contas = contas;
        _categorias = categorias;
        _perfis = perfis;
        _ids = ids;
        _regras = regras;
        _logger = logger;
    }

    public async Task<MigracaoCommitResultDTO> CommitarAsync(MigracaoImportacao job, PlanoImportacao plano, CancellationToken ct = default)
    {
        var usuarioId = job.UsuarioId;
        var resultado = new MigracaoCommitResultDTO { MigracaoImportacaoId = job.MigracaoImportacaoId };

        // Everything up to CommitAsync below shares this transaction. An exception before that
        // point disposes it uncommitted, so the new accounts, categories and movements are rolled
        // back together.
        await using var tx = await _context.Database.BeginTransactionAsync(ct);

        // Contas: as do plano que precisam nascer, mais as que aparecem só como destino de transferência.
        var detectadas = plano.ContasDetectadas.ToList();
        // Distinct destination names from the job's valid rows. Any that match no detected account
        // by normalized name are added with Acao "criar", so the resolver either finds or creates
        // them.
        var destinos = await _context.MigracaoLinhas.AsNoTracking()
            .Where(l => l.MigracaoImportacaoId == job.MigracaoImportacaoId && l.UsuarioId == usuarioId
                     && l.Situacao == MigracaoLinhaSituacao.Valida && l.ContaDestinoTexto != null)
            .Select(l => l.ContaDestinoTexto!).Distinct().ToListAsync(ct);
        foreach (var d in destinos.Where(d => !detectadas.Any(c => MigracaoParsers.Normalizar(c.Nome) == MigracaoParsers.Normalizar(d))))
            detectadas.Add(new PlanoContaDetectada { Nome = d, Acao = "criar" });

        // Keyed by normalized account name. The movement loop looks rows up by ContaTexto in this
        // same dictionary.
        var resContas = await _contas.ResolverAsync(usuarioId, detectadas, ct);
        var novasContas = resContas.Values.Where(r => r.PrecisaCriar).ToList();
        if (novasContas.Count > 0)
        {
            // New accounts get the lowest BancoId, or 0 when the table is empty.
            var bancoId = await _context.Bancos.AsNoTracking().OrderBy(b => b.BancoId).Select(b => (short?)b.BancoId).FirstOrDefaultAsync(ct) ?? 0;
            // The returned value is used as the first of Count consecutive ids: with 3 new
            // accounts and a start of 41, they get 41, 42 and 43.
            var proximo = await _ids.ReservarContaAsync(usuarioId, novasContas.Count, ct);
            foreach (var r in novasContas)
            {
                _context.Conta.Add(new Conta
                {
                    UsuarioId = usuarioId,
                    ContaId = proximo,
                    ContaDes = Truncar(r.NomeLegado, 50),
                    ContaTipo = r.TipoSugerido ?? "C",
                    BancoId = bancoId,
                    ContaAg = "",
                    ContaNum = "",
                    ContaCartaoFinalnum = "",
                });
                // Writing the id back into the resolution lets rows naming this account find it in
                // the movement loop.
                r.ContaId = proximo++;
                r.PrecisaCriar = false;
            }
            resultado.ContasCriadas = novasContas.Count;
            await _context.SaveChangesAsync(ct);
        }

        // Categorias e subcategorias novas.
        var perfil = await _perfis.ObterAsync(job.PerfilKey ?? plano.PerfilKey, ct);
        var resCats = await _categorias.ResolverAsync(usuarioId, plano.CategoriasDetectadas, perfil, ct);
        // Resolutions with the same normalized name and type share one new category, and every
        // resolution in the group receives its id.
        var novasCats = resCats.Values.Where(r => r.PrecisaCriar && !string.IsNullOrWhiteSpace(r.NomeLegado))
            .GroupBy(r => MigracaoParsers.Normalizar(r.NomeLegado) + "|" + r.Tipo).ToList();
        if (novasCats.Count > 0)
        {
            var proximo = await _ids.ReservarCategoriaAsync(usuarioId, novasCats.Count, ct);
            foreach (var g in novasCats)
            {
                var primeira = g.First();
                _context.Categoria.Add(new Categoria
                {
                    UsuarioId = usuarioId,
                    CategoriaId = proximo,
                    CategoriaDes = Truncar(primeira.NomeLegado, 50),
                    CategoriaTipo = primeira.Tipo,
                    CategoriaIco = Array.Empty<byte>(),
                    CategoriaIcoGxi = "",
                });
                foreach (var r in g) { r.CategoriaId = proximo; r.PrecisaCriar = false; }
                proximo++;
            }
            resultado.CategoriasCriadas = novasCats.Count;
            await _context.SaveChangesAsync(ct);
        }
        // Creates one subcategory per category and normalized name. This covers resolutions that
        // have a category and a subcategory name but no subcategory id, skipping those marked
        // "ignorar". Each group reserves a single id under its category and saves at once.
        foreach (var g in resCats.Values.Where(r => r.CategoriaId != null && r.SubcategoriaId == null
                                                   && r.Origem != "ignorar" && !string.IsNullOrWhiteSpace(r.SubcategoriaLegada))
                     .GroupBy(r => (r.CategoriaId!.Value, MigracaoParsers.Normalizar(r.SubcategoriaLegada))))
        {
            var subId = await _ids.ReservarSubcategoriaAsync(usuarioId, g.Key.Item1, 1, ct);
            _context.Subcategoria.Add(new SubCategoria
            {
                UsuarioId = usuarioId,
                CategoriaId = g.Key.Item1,
                SubcategoriaId = subId,
                SubcategoriaDes = Truncar(g.First().SubcategoriaLegada, 50),
            });
            foreach (var r in g) r.SubcategoriaId = subId;
            resultado.SubcategoriasCriadas++;
            await _context.SaveChangesAsync(ct);
        }

        // Subcategorias do usuário por (categoria, nome): a coluna Subcategoria de cada linha casa com
        // uma delas ou nasce aqui.
        var subsPorNome = (await _context.Subcategoria.AsNoTracking()
                .Where(s => s.UsuarioId == usuarioId && !s.IsDeleted)
                .Select(s => new { s.CategoriaId, s.SubcategoriaId, s.SubcategoriaDes }).ToListAsync(ct))
            .GroupBy(s => (s.CategoriaId, MigracaoParsers.Normalizar(s.SubcategoriaDes)))
            .ToDictionary(g => g.Key, g => g.First().SubcategoriaId);

        // Lançamentos, em blocos.
        long ultimoId = 0;
        // Holds the first leg seen of each transfer group until its partner arrives. It lives
        // outside the loop, so the two legs can come from different chunks.
        var pernas = new Dictionary<int, Movimentacao>();
        while (true)
        {
            var bloco = await _context.MigracaoLinhas
                .Where(l => l.MigracaoImportacaoId == job.MigracaoImportacaoId && l.UsuarioId == usuarioId
                         && l.Situacao == MigracaoLinhaSituacao.Valida && l.MigracaoLinhaId > ultimoId)
                .OrderBy(l => l.MigracaoLinhaId).Take(TamanhoChunk).ToListAsync(ct);
            if (bloco.Count == 0) break;
            ultimoId = bloco[^1].MigracaoLinhaId;

            // Ids are reserved for the whole chunk, but proximo advances only when a movement is
            // built.
            var proximo = await _ids.ReservarMovimentacaoAsync(usuarioId, bloco.Count, ct);
            foreach (var linha in bloco)
            {
                // The row's own ContaId wins; otherwise its ContaTexto is looked up in the account
                // resolutions. An account resolved as "ignorar" carries no ContaId, so its rows
                // become errors.
                var contaId = linha.ContaId
                    ?? (linha.ContaTexto != null && resContas.TryGetValue(MigracaoParsers.Normalizar(linha.ContaTexto), out var rc) ? rc.ContaId : null);
                // A row with no date or no account becomes Erro. The missing-account reason is
                // reported when both are absent.
                if (linha.Data is not { } data || contaId is null)
                {
                    linha.Situacao = MigracaoLinhaSituacao.Erro;
                    linha.Motivo = contaId is null ? "Sem conta de destino" : "Sem data válida";
                    resultado.LinhasComErro++;
                    continue;
                }

                // The sign picks the category type: -50 gives "S", while 0 or any positive value
                // gives "E".
                var tipo = linha.Valor < 0 ? "S" : "E";
                // Only non-transfer rows without a category id use the category resolutions, keyed
                // by normalized name and type. The subcategory plays no part in the key.
                if (linha.TransferenciaGrupo == null && linha.CategoriaId == null && !string.IsNullOrWhiteSpace(linha.CategoriaTexto)
                    && resCats.TryGetValue(ICategoriaResolver.Chave(linha.CategoriaTexto, linha.SubcategoriaTexto, tipo), out var cat))
                {
                    linha.CategoriaId = cat.CategoriaId;
                    linha.SubcategoriaId = cat.SubcategoriaId;
                }
                // A subcategory name still unresolved is matched within the row's category, or
                // created and cached in subsPorNome so later rows reuse it.
                if (linha.TransferenciaGrupo == null && linha.CategoriaId is { } catId && linha.SubcategoriaId == null
                    && !string.IsNullOrWhiteSpace(linha.SubcategoriaTexto))
                {
                    var chaveSub = (catId, MigracaoParsers.Normalizar(linha.SubcategoriaTexto));
                    if (!subsPorNome.TryGetValue(chaveSub, out var subId))
                    {
                        subId = await _ids.ReservarSubcategoriaAsync(usuarioId, catId, 1, ct);
                        _context.Subcategoria.Add(new SubCategoria
                        {
                            UsuarioId = usuarioId,
                            CategoriaId = catId,
                            SubcategoriaId = subId,
                            SubcategoriaDes = Truncar(linha.SubcategoriaTexto, 50),
                        });
                        await _context.SaveChangesAsync(ct);
                        subsPorNome[chaveSub] = subId;
                        resultado.SubcategoriasCriadas++;
                    }
                    linha.SubcategoriaId = subId;
                }

                var mov = new Movimentacao
                {
                    UsuarioId = usuarioId,
                    MovimentacaoId = proximo++,
                    MovimentacaoData = data,
                    MovimentacaoDataGasto = data,
                    MovimentacaoDataPagto = data,
                    MovimentacaoDataOriginal = data,
                    MovimentacaoDesc = Truncar(linha.Descricao, 200),
                    MovimentacaoDescOriginal = Truncar(linha.Descricao, 200),
                    MovimentacaoValor = linha.Valor,
                    MovimentacaoValorImport = linha.Valor,
                    // Lançamento já realizado, como a Web grava um pago: conta no saldo.
                    MovimentacaoPosicao = "C",
                    ContaId = contaId,
                    CategoriaId = linha.TransferenciaGrupo == null ? linha.CategoriaId : null,
                    SubcategoriaId = linha.TransferenciaGrupo == null ? linha.SubcategoriaId : null,
                    MovimentacaoImpId = $"MIG{job.MigracaoImportacaoId}",
                    TransactionHash = linha.TransactionHash
                                      ?? TransactionHashHelper.Generate(data, linha.Valor, linha.Descricao, contaId.Value),
                };
                _context.Movimentacaos.Add(mov);

                if (linha.TransferenciaGrupo is { } grupo)
                {
                    // When the second leg of a group arrives, each leg gets the other's account in
                    // MovimentacaoTrfContaOrigemId, and one transfer is counted. A group that only
                    // ever has one leg stays unlinked.
                    if (pernas.Remove(grupo, out var outra))
                    {
                        mov.MovimentacaoTrfContaOrigemId = outra.ContaId ?? 0;
                        outra.MovimentacaoTrfContaOrigemId = mov.ContaId ?? 0;
                        resultado.TransferenciasCriadas++;
                    }
                    else pernas[grupo] = mov;
                }

                // DesfazerAsync later relies on this id to find the movement.
                linha.MovimentacaoIdCriada = mov.MovimentacaoId;
                linha.Situacao = MigracaoLinhaSituacao.Commitada;
                resultado.MovimentacoesCriadas++;
            }
            // Saves the chunk's movements and row updates together before the next page is read.
            await _context.SaveChangesAsync(ct);
            _context.Detach<MigracaoLinha>();
        }

        await tx.CommitAsync(ct);

        // Rules are generated after the transaction commits. A failure is logged and leaves the
        // imported movements in place.
        try { resultado.RegrasCriadas = await _regras.GerarAsync(usuarioId, job.MigracaoImportacaoId, ct); }
        catch (Exception ex) { _logger.LogWarning(ex, "[MIGRACAO] regras não geradas no job {Job}", job.MigracaoImportacaoId); }

        job.Status = MigracaoStatus.Done;
        // Counted from the database rather than from this run's counter, so it covers every
        // Commitada row of the job.
        job.LinhasCommitadas = await _context.MigracaoLinhas.CountAsync(l => l.MigracaoImportacaoId == job.MigracaoImportacaoId
                                                                           && l.UsuarioId == usuarioId && l.Situacao == MigracaoLinhaSituacao.Commitada, ct);
        // Adds this run's errors to the job's existing total.
        job.LinhasComErro += resultado.LinhasComErro;
        job.CommitadoEm = DateTime.UtcNow;
        job.AtualizadoEm = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);

        resultado.Status = job.Status;
        _logger.LogInformation("[MIGRACAO] job {Job} commitado: {Movs} lançamentos, {Trf} transferências",
            job.MigracaoImportacaoId, resultado.MovimentacoesCriadas, resultado.TransferenciasCriadas);
        return resultado;
    }

    public async Task<MigracaoUndoResultDTO> DesfazerAsync(MigracaoImportacao job, CancellationToken ct = default)
    {
        var usuarioId = job.UsuarioId;
        // Every row with a created movement id, whatever its Situacao.
        var ids = await _context.MigracaoLinhas
            .Where(l => l.MigracaoImportacaoId == job.MigracaoImportacaoId && l.UsuarioId == usuarioId && l.MovimentacaoIdCriada != null)
            .Select(l => l.MovimentacaoIdCriada!.Value)
            .ToListAsync(ct);

        var removidas = 0;
        foreach (var chunk in ids.Chunk(TamanhoChunk))
        {
            // Only the user's movements not already deleted are matched, so repeating undo does
            // not count them again.
            var movs = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && chunk.Contains(m.MovimentacaoId))
                .ToListAsync(ct);
            foreach (var m in movs) m.IsDeleted = true;
            removidas += movs.Count;
        }

        // ExecuteUpdateAsync applies directly in the database. Commitada rows go back to Valida
        // with no movement id, so a later commit can recreate them.
        await _context.MigracaoLinhas
            .Where(l => l.MigracaoImportacaoId == job.MigracaoImportacaoId && l.UsuarioId == usuarioId
                     && l.Situacao == MigracaoLinhaSituacao.Commitada)
            .ExecuteUpdateAsync(s => s
                .SetProperty(l => l.Situacao, MigracaoLinhaSituacao.Valida)
                .SetProperty(l => l.MovimentacaoIdCriada, (decimal?)null), ct);

        job.Status = MigracaoStatus.Undone;
        job.LinhasCommitadas = 0;
        job.DesfeitoEm = DateTime.UtcNow;
        job.AtualizadoEm = DateTime.UtcNow;

        return new MigracaoUndoResultDTO
        {
            MigracaoImportacaoId = job.MigracaoImportacaoId,
            Status = job.Status,
            MovimentacoesRemovidas = removidas,
        };
    }

    /// <summary>
    /// Trims, then cuts to max: "  abc  " with max 2 gives "ab", and null gives "".
    /// </summary>
    private static string Truncar(string? s, int max)
    {
        s = (s ?? string.Empty).Trim();
        return s.Length <= max ? s : s[..max];
    }
}
