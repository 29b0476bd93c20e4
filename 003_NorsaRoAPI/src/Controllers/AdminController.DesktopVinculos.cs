/*
 * Serves an admin report on desktop app links. It reads the newest link rows up to a cap and loads
 * the users who own them. It then folds the rows into one entry per machine, profile and user, and
 * returns totals, breakdowns by OS, version and install month, and the full entry list.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers
{
    public partial class AdminController : ControllerBase
    {
        /// <summary>
        /// Rows are ordered by VinculoId descending and grouping keeps that order, so each group's
        /// First() is its highest-id row; apelido, so, appVersao, status and revogadoMotivo
        /// therefore come from that row.
        /// </summary>
        [HttpGet("vinculos-desktop")]
        public async Task<IActionResult> GetDesktopVinculos(CancellationToken ct)
        {
            // One row beyond the cap is fetched only to detect that more exist; for a cap of 3,
            // four rows returning means truncado is true.
            var brutos = await _context.DesktopVinculos
                .OrderByDescending(v => v.VinculoId)
                .Take(DesktopVinculosTeto + 1)
                .Select(v => new
                {
                    v.VinculoId, v.UsuarioId, v.InstalacaoPerfilId, v.Apelido,
                    v.SistemaOperacional, v.AppVersao, v.MachineSeedHash, v.Geracao,
                    v.Status, v.CriadoEm, v.UltimoUsoEm, v.RevogadoEm, v.RevogadoMotivo
                })
                .ToListAsync(ct);

            var truncado = brutos.Count > DesktopVinculosTeto;
            // The extra row is dropped, so every later count, linhas included, covers at most the
            // cap.
            if (truncado)
                brutos = brutos.Take(DesktopVinculosTeto).ToList();

            // A user id with no matching row here gets no dictionary entry, which later marks its
            // group orfao and leaves usuarioNome and usuarioEmail null.
            var donos = await _context.Usuarios
                .Where(u => brutos.Select(b => b.UsuarioId).Contains(u.UsuarioId))
                .Select(u => new { u.UsuarioId, u.UsuarioNome, u.UsuarioSobrenome, u.UsuarioEmail })
                .ToListAsync(ct);
            // ToDictionary throws if two returned users share a UsuarioId.
            var donoPorId = donos.ToDictionary(d => d.UsuarioId);

            // Entries with the same machine identity and profile but different users stay
            // separate. ultimoUsoEm is null only when every row in the group has a null
            // UltimoUsoEm, matching voltouAFalar being false.
            var vinculos = brutos
                .GroupBy(v => new {
                    id = MachineIdentity(v.MachineSeedHash, v.InstalacaoPerfilId),
                    chave = v.InstalacaoPerfilId,
                    usuario = v.UsuarioId
                })
                .Select(g => new
                {
                    maquina = g.Key.id,
                    maquinaCurta = g.Key.id.Length > 12 ? g.Key.id[..12] : g.Key.id,
                    perfilId = g.Key.chave,
                    usuarioId = g.Key.usuario,
                    usuarioNome = donoPorId.GetValueOrDefault(g.Key.usuario)?.UsuarioNome,
                    usuarioEmail = donoPorId.GetValueOrDefault(g.Key.usuario)?.UsuarioEmail,
                    apelido = g.First().Apelido,
                    so = g.First().SistemaOperacional,
                    appVersao = g.First().AppVersao,
                    orfao = !donoPorId.ContainsKey(g.Key.usuario),
                    geracao = g.Max(x => x.Geracao),
                    status = g.First().Status,
                    revogadoMotivo = g.First().RevogadoMotivo,
                    tentativas = g.Count(),
                    operacoesAtivas = g.Count(x => x.Status == DesktopVinculo.StatusAtivo),
                    instaladoEm = g.Min(x => x.CriadoEm),
                    ultimoUsoEm = g.Max(x => x.UltimoUsoEm),
                    vivo = g.Any(x => x.Status == DesktopVinculo.StatusAtivo),
                    voltouAFalar = g.Any(x => x.UltimoUsoEm != null)
                })
                .OrderByDescending(x => x.instaladoEm)
                .ToList();

            // Every count in resumo, porSo, porVersao and porMes uses owned installations only;
            // orphans feed just orfaos and orfaosComputadores, while the computadores list keeps both.
            var validas = vinculos.Where(v => !v.orfao).ToList();
            // Orphans are split off after grouping, so one machine can count in both computadores
            // and orfaosComputadores.
            var orfaos_ = vinculos.Where(v => v.orfao).ToList();

            // porMes keys are "yyyy-MM" strings, so ordinal sorting is also chronological, for
            // example "2023-12" before "2024-01".
            return Ok(new
            {
                medidoEm = DateTime.UtcNow,
                truncado,
                teto = DesktopVinculosTeto,
                resumo = new
                {
                    pessoas       = validas.Select(v => v.usuarioId).Distinct().Count(),
                    computadores  = validas.Select(v => v.maquina).Distinct().Count(),
                    perfis        = validas.Count,
                    vivos         = validas.Count(v => v.vivo),
                    encerrados    = validas.Count(v => !v.vivo),
                    voltaramAFalar= validas.Count(v => v.voltouAFalar),
                    soInstalaram  = validas.Count(v => !v.voltouAFalar),
                    orfaos        = orfaos_.Count,
                    orfaosComputadores = orfaos_.Select(v => v.maquina).Distinct().Count(),
                    linhas        = brutos.Count
                },
                porSo    = CountByValue(validas.Select(v => v.so)),
                porVersao = CountByValue(validas.Select(v => v.appVersao)),
                porMes   = validas
                    .GroupBy(v => v.instaladoEm.ToString("yyyy-MM"))
                    .OrderBy(g => g.Key)
                    .Select(g => new { mes = g.Key, total = g.Count() })
                    .ToArray(),
                computadores = vinculos
            });
        }
    }
}
