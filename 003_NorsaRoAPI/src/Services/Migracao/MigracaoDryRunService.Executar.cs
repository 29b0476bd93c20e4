using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

public sealed partial class MigracaoDryRunService
{
    /// <summary>
    /// Simulação sem gravar nada no financeiro: resolve contas e categorias do plano, aplica às
    /// linhas estagiadas (em blocos), marca as que já existem na conta e recontabiliza o job.
    /// </summary>
    public async Task<MigracaoDryRunResultDTO> ExecutarAsync(MigracaoImportacao job, PlanoImportacao plano, CancellationToken ct = default)
    {
        var usuarioId = job.UsuarioId;
        var perfil = await _perfis.ObterAsync(job.PerfilKey ?? plano.PerfilKey, ct);

        var resContas = await _contas.ResolverAsync(usuarioId, plano.ContasDetectadas, ct);
        var resCats = await _categorias.ResolverAsync(usuarioId, plano.CategoriasDetectadas, perfil, ct);

        foreach (var c in plano.ContasDetectadas)
            if (resContas.TryGetValue(MigracaoParsers.Normalizar(c.Nome), out var rc) && rc.ContaId != null && c.Acao != "ignorar")
                c.ContaId = rc.ContaId;

        foreach (var c in plano.CategoriasDetectadas)
        {
            var tipo = (c.Tipo ?? "S").Trim().ToUpperInvariant() == "E" ? "E" : "S";
            if (!resCats.TryGetValue(ICategoriaResolver.Chave(c.Nome, c.Subcategoria, tipo), out var r)) continue;
            c.Origem = r.Origem;
            c.CategoriaId = r.CategoriaId ?? c.CategoriaId;
            c.SubcategoriaId = r.SubcategoriaId ?? c.SubcategoriaId;
            c.SugestaoConsolidacao ??= r.SugestaoConsolidacao;
        }

        await SugerirConsolidacaoPorIaAsync(usuarioId, plano, resCats, ct);

        // Conta padrão: a única conta do arquivo já resolvida, senão a primeira conta do usuário.
        var resolvidas = resContas.Values.Where(r => r.ContaId != null).Select(r => r.ContaId).Distinct().ToList();
        var contaPadrao = resolvidas.Count == 1 && resContas.Count == 1
            ? resolvidas[0]
            : await _context.Conta.AsNoTracking()
                .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted)
                .OrderBy(c => c.ContaId)
                .Select(c => (short?)c.ContaId)
                .FirstOrDefaultAsync(ct);

        long ultimoId = 0;
        while (true)
        {
            var bloco = await _context.MigracaoLinhas
                .Where(l => l.MigracaoImportacaoId == job.MigracaoImportacaoId && l.UsuarioId == usuarioId
                         && l.MigracaoLinhaId > ultimoId
                         && (l.Situacao == MigracaoLinhaSituacao.Pendente || l.Situacao == MigracaoLinhaSituacao.Valida
                             || l.Situacao == MigracaoLinhaSituacao.Duplicada))
                .OrderBy(l => l.MigracaoLinhaId)
                .Take(TamanhoChunk)
                .ToListAsync(ct);
            if (bloco.Count == 0) break;

            foreach (var linha in bloco)
                AplicarResolucao(linha, plano, resContas, resCats, contaPadrao);
            await MarcarDuplicatasAsync(usuarioId, bloco, ct);
            await _context.SaveChangesAsync(ct);
            _context.Detach<MigracaoLinha>();

            ultimoId = bloco[^1].MigracaoLinhaId;
        }

        await RecontarAsync(job, ct);
        job.Status = MigracaoStatus.DryRunOk;
        job.AtualizadoEm = DateTime.UtcNow;
        await _context.SaveChangesAsync(ct);

        var amostra = await _context.MigracaoLinhas.AsNoTracking()
            .Where(l => l.MigracaoImportacaoId == job.MigracaoImportacaoId && l.UsuarioId == usuarioId)
            .OrderBy(l => l.MigracaoLinhaId)
            .Take(20)
            .Select(l => new MigracaoLinhaDTO
            {
                MigracaoLinhaId = l.MigracaoLinhaId,
                AbaOrigem = l.AbaOrigem,
                LinhaOrigem = l.LinhaOrigem,
                Data = l.Data,
                Descricao = l.Descricao,
                Valor = l.Valor,
                CategoriaTexto = l.CategoriaTexto,
                SubcategoriaTexto = l.SubcategoriaTexto,
                ContaTexto = l.ContaTexto,
                ContaId = l.ContaId,
                CategoriaId = l.CategoriaId,
                SubcategoriaId = l.SubcategoriaId,
                Situacao = l.Situacao,
                Motivo = l.Motivo,
                MovimentacaoIdCriada = l.MovimentacaoIdCriada,
                TransferenciaGrupo = l.TransferenciaGrupo,
                TransferenciaPapel = l.TransferenciaPapel,
                ContaDestinoTexto = l.ContaDestinoTexto,
                Sintetizada = l.Sintetizada,
            })
            .ToListAsync(ct);

        var criarCats = resCats.Values.Where(r => r.PrecisaCriar).ToList();
        _logger.LogInformation("[MIGRACAO] dry run job {Job}: {Validas} válidas, {Dup} duplicadas",
            job.MigracaoImportacaoId, job.LinhasValidas, job.LinhasDuplicadas);

        return new MigracaoDryRunResultDTO
        {
            MigracaoImportacaoId = job.MigracaoImportacaoId,
            Status = job.Status,
            TotalLinhas = job.TotalLinhas,
            LinhasValidas = job.LinhasValidas,
            LinhasIgnoradas = job.LinhasIgnoradas,
            LinhasDuplicadas = job.LinhasDuplicadas,
            LinhasComErro = job.LinhasComErro,
            PeriodoInicio = job.PeriodoInicio,
            PeriodoFim = job.PeriodoFim,
            TotalReceitas = job.TotalReceitas,
            TotalDespesas = job.TotalDespesas,
            QtdReceitas = job.QtdReceitas,
            QtdDespesas = job.QtdDespesas,
            ContasACriar = resContas.Values.Count(r => r.PrecisaCriar),
            CategoriasACriar = criarCats.Select(r => MigracaoParsers.Normalizar(r.NomeLegado) + "|" + r.Tipo).Distinct().Count(),
            SubcategoriasACriar = resCats.Values.Count(r => r.Origem != "ignorar" && r.Origem != "limite"
                                                           && !string.IsNullOrWhiteSpace(r.SubcategoriaLegada) && r.SubcategoriaId == null),
            TransferenciasDetectadas = plano.Transferencias?.ParesDetectados ?? 0,
            PernasSintetizadas = plano.Transferencias?.PernasSintetizadas ?? 0,
            Avisos = plano.Avisos.ToList(),
            RequerPremium = job.LinhasValidas > LimiteGratuito,
            LimiteGratuito = LimiteGratuito,
            Amostra = amostra,
        };
    }
}
