/*
 * Serves the incremental account sync feed. The GET action takes the caller's id from the JWT and,
 * when the shared resolver is enabled, the keys of accounts shared with the caller, then passes
 * both to GetContasChanges. That method loads the caller's own and shared accounts changed after
 * lastSync and maps them to DTOs. It then overlays aggregated Pluggy credit fields onto type "R"
 * accounts. Owner-plus-account keys are always built as UsuarioId*100000 + ContaId, so the
 * resolver's keys and this file must use the same formula.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using System.Security.Claims;

namespace NorsaRo.API.Controllers
{
    public partial class SyncController : ControllerBase
    {
        // GET /api/sync/contas?lastSync=<epoch ms>
        // Retorna todas as contas do usuário modificadas após lastSync (incluindo deletadas)
        [HttpGet("contas")]
        public async Task<ActionResult<List<ContaSyncDTO>>> GetContasSync([FromQuery] long lastSync)
        {
            var usuarioId = GetJwtUsuarioId();
            // When the resolver is disabled, an empty list is passed, which makes hasShared false
            // so only the caller's own accounts come back.
            var sharedKeys = _sharedResolver.Enabled
                ? (await _sharedResolver.GetSharedKeysAsync(usuarioId, false)).ToList()
                : new List<long>();
            return Ok(await GetContasChanges(usuarioId, lastSync, sharedKeys));
        }

        /// <summary>
        /// Contas do usuário modificadas após lastSync (epoch ms, incluindo deletadas) mais as contas
        /// compartilhadas com ele (chaves owner*100000 + ContaId).
        /// </summary>
        private async Task<List<ContaSyncDTO>> GetContasChanges(short usuarioId, long lastSync, List<long> sharedKeys)
        {
            // Computed once so the query tests shared keys only when there are any; an empty list
            // short-circuits that branch.
            var hasShared = sharedKeys.Count > 0;

            // UpdatedAt must be strictly greater than lastSync, so a row stamped exactly at
            // lastSync is not resent. Passing 0 returns every row with a positive stamp. A shared
            // key for owner 7 and ContaId 42 is 7*100000 + 42 = 700042, and the cast to long keeps
            // the product from overflowing. Deleted rows are still returned, with ContaAtiva =
            // false. ContaSenhadesbloqueioExtrato is sent only for accounts the caller owns and is
            // null for shared ones.
            var contas = await _context.Conta
                .Include(c => c.Banco)
                .Where(c => c.UpdatedAt > lastSync &&
                       (c.UsuarioId == usuarioId ||
                        hasShared && sharedKeys.Contains((long)c.UsuarioId * 100000 + c.ContaId)))
                .Select(c => new ContaSyncDTO
                {
                    ContaId = c.ContaId,
                    UsuarioId = c.UsuarioId,
                    ContaNome = c.ContaDes,
                    ContaTipo = c.ContaTipo,
                    BancoId = (int)c.BancoId,
                    ContaSaldoInicial = c.ContaSaldoInicial,
                    ContaSaldoAlvo = c.ContaSaldoAlvo,
                    ContaSaldoAlvoData = c.ContaSaldoAlvoData,
                    ContaSaldoAlvoOrigem = c.ContaSaldoAlvoOrigem,
                    ContaAgencia = c.ContaAg,
                    ContaNumero = c.ContaNum,
                    ContaAtiva = !c.IsDeleted,
                    ContaCartaoFinalnum = c.ContaCartaoFinalnum,
                    ContaLimite = c.ContaLimite,
                    ContaPluggyId = c.ContaPluggyId,
                    ContaPluggyUltimaAtualizacao = c.ContaPluggyUltimaAtualizacao,
                    ContaPluggySts = c.ContaPluggySts,
                    ContaFaturaAtual = c.ContaFaturaAtual,
                    ContaSaldoAtual = c.ContaSaldoAtual,
                    ContaPluggyItemId = c.ContaPluggyItemId,
                    ContaSenhadesbloqueioExtrato = c.UsuarioId == usuarioId ? c.ContaSenhadesbloqueioExtrato : null,
                    ContaVencimentoFatura = c.ContaVencimentoFatura,
                    ContaFechamentofatura = c.ContaFechamentofatura,
                    InvestimentoIndexador = c.InvestimentoIndexador,
                    InvestimentoTaxaPct = c.InvestimentoTaxaPct,
                    InvestimentoTaxaPre = c.InvestimentoTaxaPre,
                    InvestimentoProduto = c.InvestimentoProduto,
                    InvestimentoIsentoIR = c.InvestimentoIsentoIR,
                    InvestimentoLiquidez = c.InvestimentoLiquidez,
                    InvestimentoVencimento = c.InvestimentoVencimento,
                    InvestimentoDataInicio = c.InvestimentoDataInicio,
                    UpdatedAt = c.UpdatedAt,
                    IsDeleted = c.IsDeleted,
                    SyncId = c.SyncId,
                    BancoSyncId = c.Banco != null ? c.Banco.SyncId : null,
                })
                .ToListAsync();

            // Overlay in-memory dos campos Pluggy vindos da tabela PluggyAccountMappings.
            // PluggyAccountMappings é por-owner: filtramos pelos donos das contas retornadas
            // e no overlay exigimos match exato de UsuarioId+ContaId.
            var ccKeys = contas
                .Where(c => c.ContaTipo?.Trim() == "R")
                .Select(c => (long)c.UsuarioId * 100000 + c.ContaId)
                .Distinct()
                .ToList();
            // If none of the returned accounts is type "R", the mapping query is skipped and the
            // DTOs are returned unchanged.
            if (ccKeys.Count > 0)
            {
                // Owner ids include the owners of shared accounts, because mappings are stored per
                // owner and not per viewer.
                var ownerIds = contas
                    .Where(c => c.ContaTipo?.Trim() == "R")
                    .Select(c => c.UsuarioId)
                    .Distinct()
                    .ToList();

                // Loads every CREDIT mapping with a ContaId for those owners. Narrowing down to
                // the exact returned accounts happens in memory afterwards.
                var overlays = await _context.PluggyAccountMappings
                    .Where(p => p.PluggyAccountType == "CREDIT" && p.ContaId != null &&
                                ownerIds.Contains(p.UsuarioId))
                    .Select(p => new
                    {
                        p.UsuarioId,
                        ContaId = p.ContaId!.Value,
                        p.PluggyBalance,
                        p.PluggyBalanceUpdatedAt,
                        p.PluggyCreditLimit,
                        p.PluggyAvailableLimit,
                        p.PluggyMinimumPayment,
                        p.PluggyBalanceCloseDate,
                        p.PluggyBalanceDueDate,
                    })
                    .ToListAsync();

                // Mappings are grouped per owner-plus-account key, and groups for accounts that
                // were not returned are dropped. When an account has several mappings, balance,
                // credit limit, available limit and minimum payment are summed. The latest update
                // time is kept, along with the earliest close and due dates. For example, balances
                // of 100 and 250 give 350.
                var agregados = overlays
                    .GroupBy(p => p.UsuarioId * 100000L + p.ContaId)
                    .Where(g => ccKeys.Contains(g.Key))
                    .ToDictionary(
                        g => g.Key,
                        g => new
                        {
                            PluggyBalance = g.Sum(x => x.PluggyBalance),
                            PluggyBalanceUpdatedAt = g.Max(x => x.PluggyBalanceUpdatedAt),
                            PluggyCreditLimit = g.Sum(x => x.PluggyCreditLimit),
                            PluggyAvailableLimit = g.Sum(x => x.PluggyAvailableLimit),
                            PluggyMinimumPayment = g.Sum(x => x.PluggyMinimumPayment),
                            PluggyBalanceCloseDate = g.Min(x => x.PluggyBalanceCloseDate),
                            PluggyBalanceDueDate = g.Min(x => x.PluggyBalanceDueDate),
                        }
                    );

                // Só contas tipo "R" recebem o overlay, pela chave UsuarioId*100000 + ContaId.
                foreach (var c in contas)
                {
                    // Trim so that a padded type such as "R " is treated the same as in the ccKeys
                    // filter.
                    if (c.ContaTipo?.Trim() != "R") continue;
                    // The 100000L literal forces long arithmetic, so the key matches the keys
                    // built in ccKeys and in the grouping.
                    if (agregados.TryGetValue(c.UsuarioId * 100000L + c.ContaId, out var agregado))
                    {
                        c.PluggyBalance = agregado.PluggyBalance;
                        c.PluggyBalanceUpdatedAt = agregado.PluggyBalanceUpdatedAt;
                        c.PluggyCreditLimit = agregado.PluggyCreditLimit;
                        c.PluggyAvailableLimit = agregado.PluggyAvailableLimit;
                        c.PluggyMinimumPayment = agregado.PluggyMinimumPayment;
                        // The date-only value becomes midnight of that day. A null date stays
                        // null.
                        c.PluggyBalanceCloseDate = agregado.PluggyBalanceCloseDate?.ToDateTime(TimeOnly.MinValue);
                        c.PluggyBalanceDueDate = agregado.PluggyBalanceDueDate?.ToDateTime(TimeOnly.MinValue);
                    }
                }
            }

            // Accounts without a matching mapping keep whatever Pluggy values the DTO held after
            // projection.
            return contas;
        }
    }
}
