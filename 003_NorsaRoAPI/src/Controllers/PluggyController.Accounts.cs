/*
 * Lists the caller's bank account mappings, optionally for one connection, and prepares them for
 * display and linking. Each mapping is joined with its connection, then the names of the linked
 * account and the bank are filled in from two lookup dictionaries. The plan status and the limits
 * are loaded next, and the user's already linked accounts are counted by type. Each unlinked
 * mapping that cannot be linked gets a block description with its reason.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        [HttpGet("accounts")]
        public async Task<ActionResult<List<PluggyAccountMappingDTO>>> GetPluggyAccounts([FromQuery] int? connectionId)
        {
            var usuarioId = GetUsuarioId();
            // A user id of 0 means there is no authenticated user, so the request returns 401
            // before any query runs.
            if (usuarioId == 0) return Unauthorized();

            var query = _context.PluggyAccountMappings
                .Where(m => m.UsuarioId == usuarioId);

            if (connectionId.HasValue)
                query = query.Where(m => m.PluggyConnectionId == connectionId.Value);

            // This is an inner join, so a mapping with no matching connection row is left out of
            // the result.
            var mappings = await query
                .Join(_context.PluggyConnections,
                    m => m.PluggyConnectionId,
                    c => c.PluggyConnectionId,
                    (m, c) => new { m, c })
                .Select(x => new PluggyAccountMappingDTO
                {
                    PluggyAccountMappingId = x.m.PluggyAccountMappingId,
                    PluggyAccountId = x.m.PluggyAccountId,
                    PluggyAccountType = x.m.PluggyAccountType,
                    PluggyAccountSubtype = x.m.PluggyAccountSubtype,
                    PluggyAccountName = x.m.PluggyAccountName,
                    PluggyAccountNumber = x.m.PluggyAccountNumber,
                    ContaId = x.m.ContaId,
                    AutoMatched = x.m.AutoMatched,
                    PluggyBalance = x.m.PluggyBalance,
                    PluggyCurrencyCode = x.m.PluggyCurrencyCode,
                    PluggyBalanceUpdatedAt = x.m.PluggyBalanceUpdatedAt,
                    BancoId = x.c.BancoId,
                    BancoNome = x.c.ConnectorName
                })
                .ToListAsync();

            // The lookup only matches accounts owned by the same user, so a ContaId that points at
            // another user's account gets no ContaNome.
            var contaIds = mappings.Where(m => m.ContaId.HasValue).Select(m => m.ContaId!.Value).Distinct().ToList();
            Dictionary<short, string> contaNomes;
            // When no mapping is linked, the lookup query is skipped and an empty dictionary is
            // used.
            if (contaIds.Count > 0)
            {
                contaNomes = await _context.Conta
                    .Where(c => contaIds.Contains(c.ContaId) && c.UsuarioId == (int)usuarioId)
                    .ToDictionaryAsync(c => c.ContaId, c => c.ContaDes);
            }
            else
            {
                contaNomes = new Dictionary<short, string>();
            }

            // Busca nomes dos bancos pelos BancoIds
            var bancoIds = mappings.Where(m => m.BancoId != null && m.BancoId > 0).Select(m => m.BancoId!.Value).Distinct().ToList();
            Dictionary<short, string> bancoNomes;
            if (bancoIds.Count > 0)
            {
                bancoNomes = await _context.Bancos
                    .Where(b => bancoIds.Contains(b.BancoId))
                    .ToDictionaryAsync(b => b.BancoId, b => b.BancoNome);
            }
            else
            {
                bancoNomes = new Dictionary<short, string>();
            }

            foreach (var m in mappings)
            {
                if (m.ContaId.HasValue && contaNomes.TryGetValue(m.ContaId.Value, out var nome))
                    m.ContaNome = nome;

                // BancoNome starts as the connector name and is replaced only when the bank id is
                // found in Bancos.
                if (m.BancoId.HasValue && bancoNomes.TryGetValue(m.BancoId.Value, out var bancoNome))
                    m.BancoNome = bancoNome;
            }

            // Server-side enforcement: marca contas bloqueadas por limite/banco
            // Plano vem da policy (PluggyLimits), não do client. Já que o accounts list aqui é
            // processado server-side (sem filtro de origem), incluímos breakdown CC/banco-cartão
            // para aplicar limites separados no backend.
            var (_, authPlanoStatus, _, _) = await CheckPluggyAccessAsync(usuarioId);
            var limits = await GetPluggyLimitsAsync();
            // Only TRIAL and NONE use the free limits; every other status, including any unknown
            // one, uses the premium limits.
            bool isFreePlan = authPlanoStatus == "TRIAL" || authPlanoStatus == "NONE";
            // Lista todos os AccountTipos desse user (sem filtro de origem) pra contar por tipo
            var contaTiposAll = await _context.PluggyAccountMappings
                .Where(m => m.UsuarioId == usuarioId && m.ContaId != null && m.ContaId > 0)
                .Join(_context.Conta.Where(c => c.UsuarioId == (int)usuarioId && !c.IsDeleted),
                    m => m.ContaId!.Value,
                    c => c.ContaId,
                    (m, c) => c.ContaTipo)
                .ToListAsync();
            // The counts cover all linked mappings of the user, even when connectionId narrows the
            // list, and skip soft-deleted accounts. A trimmed ContaTipo of "R" counts as a credit
            // card, and any other value, including null, counts as a bank account.
            int connectedCC = contaTiposAll.Count(t => t?.Trim() == "R");
            int connectedBank = contaTiposAll.Count(t => t?.Trim() != "R");
            int limitCC = TetoEfetivo(isFreePlan ? limits.CcFree : limits.CcPremium, tetoEstrutural: 1, isFreePlan);
            int limitBank = TetoEfetivo(isFreePlan ? limits.BankFree : limits.BankPremium, tetoEstrutural: 2, isFreePlan);

            // Only unlinked mappings (ContaId null or 0) are checked, so linked accounts never get
            // a block.
            foreach (var m in mappings.Where(m => m.ContaId == null || m.ContaId == 0))
            {
                bool isCC = m.PluggyAccountType == "CREDIT";
                // The checks run in order: an unknown bank comes first, then the limit for the
                // mapping's kind. The kind comes from PluggyAccountType here, not from ContaTipo
                // as in the counts. A limit of 0 or less is never enforced. For example, with
                // limitCC 1 and connectedCC 1, an unlinked CREDIT account with a known bank gets
                // CC_LIMIT.
                string? blockedReason =
                    (m.BancoId == null || m.BancoId == 0) ? "BANCO_NAO_RECONHECIDO" :
                    (isCC && limitCC > 0 && connectedCC >= limitCC) ? "CC_LIMIT" :
                    (!isCC && limitBank > 0 && connectedBank >= limitBank) ? "ACCOUNT_LIMIT" :
                    null;
                if (blockedReason != null)
                {
                    m.Bloqueio = DescreverBloqueio(m.PluggyAccountMappingId, m.PluggyAccountName,
                        m.PluggyAccountNumber, isCC, blockedReason, authPlanoStatus);
                }
            }

            // Mappings that are not blocked keep Bloqueio unset.
            return Ok(mappings);
        }
    }
}
