/*
 * Assembles one admin snapshot of a single user's Pluggy Open Finance link and returns it as one
 * DTO. The method loads the user and plan, then fetches connections, account mappings, accounts
 * and transaction counts with a fixed set of batched queries. It builds in-memory dictionaries to
 * fill in bank names, account names and connector kinds without a query per row. From that data it
 * tags each connection and mapping with issue codes. Only after everything is assembled does it
 * derive the suggested actions, because those rules read the Issues lists and Pendencies already
 * stored on the DTO.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.DTOs;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using System.Linq;
using System.Security.Claims;
namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        // -----------------------------------------------------------
        // Open Finance (Pluggy) — visão admin do link de UM usuário.
        //
        // O backend monta TUDO em um único endpoint (GET
        // /api/Pluggy/admin/user/{userId}/open-finance) e devolve o pacote
        // pronto pro front:
        //   - User: id, nome, email mascarado, versão do app, auto-sync,
        //     limite de bancos, se é premium (plano diferente de TRIAL/NONE).
        //   - Connections: cada conexão com nome do banco, quando
        //     sincronizou, ItemId mascarado, estado do hash e os problemas
        //     da conexão.
        //   - Mappings: cada conta do banco vinculada + issues (UNMAPPED,
        //     LIMITE_CONTA/LIMITE_CARTAO + bloqueioTexto) + contaId/contaDes.
        //   - Contas: contas NorsaRo do usuário + se está linkada ao
        //     Pluggy.
        //   - Pendencies: txs PENDING/DISCARDED e quantas o auto-sync converte.
        //   - SuggestedActions: dicas/próximos passos legíveis no front.
        // -----------------------------------------------------------

        [IsAdmin]
        [HttpGet("admin/user/{userId}/open-finance")]
        [ProducesResponseType(typeof(AdminOpenFinanceOverviewDTO), 200)]
        [ProducesResponseType(404)]
        public async Task<ActionResult<AdminOpenFinanceOverviewDTO>> GetAdminOpenFinanceOverview(int userId)
        {
            // Soft-deleted users are filtered out here, so the endpoint answers 404 for them
            // exactly as for an id that does not exist.
            var usr = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioId == userId && !u.IsDeleted);
            if (usr == null)
                return NotFound("Usuario nao encontrado");

            // Plano do usuario: premium e qualquer plano que nao seja TRIAL/NONE.
            var (_, planName, _, _) = await CheckPluggyAccessAsync((short)userId);
            // The comparison is exact and case-sensitive, so any plan name other than the two
            // literals counts as premium. This flag and planName also drive the plan-limit checks
            // on mappings further down.
            var isPremium = planName != "TRIAL" && planName != "NONE";

            // Nome keeps only the text before the first space, e.g. "Ana Maria Souza" becomes
            // "Ana". A null name becomes "", and splitting "" yields one empty element, so
            // FirstOrDefault never returns null here.
            var overview = new AdminOpenFinanceOverviewDTO
            {
                User = new AdminOfUserInfoDTO
                {
                    UsuarioId = usr.UsuarioId,
                    Nome = (usr.UsuarioNome ?? "").Split(' ').FirstOrDefault() ?? "",
                    EmailMasked = SecurityHelper.MaskEmail(usr.UsuarioEmail),
                    Platform = usr.Platform,
                    AppVersion = usr.AppVersion,
                    PluggyAutoCategorizeTx = usr.PluggyAutoCategorizeTx,
                    MaxPluggyBancos = usr.MaxPluggyBancos,
                    IsPremium = isPremium,
                    UsuarioDataCriacao = usr.UsuarioDataCriacao
                }
            };

            // Ordering by id keeps the Connections array in a stable order across calls.
            var connections = await _context.PluggyConnections
                .Where(c => c.UsuarioId == userId)
                .OrderBy(c => c.PluggyConnectionId)
                .ToListAsync();

            // Distinct non-null bank ids let the next query resolve every bank in a single round
            // trip instead of one lookup per connection.
            var bancoIds = connections
                .Where(c => c.BancoId != null)
                .Select(c => c.BancoId!.Value)
                .Distinct()
                .ToList();

            Dictionary<short, BancoConnectorInfo> bancosMap;
            // When no connection has a bank, the query is skipped and an empty map is used, so the
            // later TryGetValue calls still work.
            if (bancoIds.Count > 0)
            {
                bancosMap = await _context.Bancos
                    .Where(b => bancoIds.Contains(b.BancoId))
                    .ToDictionaryAsync(b => b.BancoId, b =>
                        new BancoConnectorInfo(b.BancoNome, b.PluggyConnectorId, b.PluggyConnectorIdPJ));
            }
            else
            {
                bancosMap = new Dictionary<short, BancoConnectorInfo>();
            }

            // Ordering by connection and then by mapping id keeps each connection's accounts
            // together in the response.
            var mappings = await _context.PluggyAccountMappings
                .Where(m => m.UsuarioId == userId)
                .OrderBy(m => m.PluggyConnectionId)
                .ThenBy(m => m.PluggyAccountMappingId)
                .ToListAsync();

            // ContaIds referenciados pelos mappings — pra resolver contaDes.
            var contaIdsFromMappings = mappings
                .Where(m => m.ContaId != null)
                .Select(m => m.ContaId!.Value)
                .Distinct()
                .ToList();

            // This lookup has no IsDeleted filter, so a mapping that points at a soft-deleted
            // account still shows that account's description. The UsuarioId filter keeps out
            // accounts that belong to other users.
            Dictionary<short, string> contaDesMap;
            if (contaIdsFromMappings.Count > 0)
            {
                contaDesMap = await _context.Conta
                    .Where(c => c.UsuarioId == userId && contaIdsFromMappings.Contains(c.ContaId))
                    .ToDictionaryAsync(c => c.ContaId, c => c.ContaDes);
            }
            else
            {
                contaDesMap = new Dictionary<short, string>();
            }

            // Unlike contaDesMap, this list excludes soft-deleted accounts. It feeds only the
            // Contas array.
            var allContas = await _context.Conta
                .Where(c => c.UsuarioId == userId && !c.IsDeleted)
                .OrderBy(c => c.ContaId)
                .ToListAsync();

            // Pra resolver BancoNome das Contas (entry de contas[])
            var allContaBancoIds = allContas.Select(c => c.BancoId).Distinct().ToList();
            // Conta.BancoId is used as a non-null key, so every active account adds its bank to
            // this one batched lookup.
            Dictionary<short, string> contaBancoNomes;
            if (allContaBancoIds.Count > 0)
            {
                contaBancoNomes = await _context.Bancos
                    .Where(b => allContaBancoIds.Contains(b.BancoId))
                    .ToDictionaryAsync(b => b.BancoId, b => b.BancoNome);
            }
            else
            {
                contaBancoNomes = new Dictionary<short, string>();
            }

            // -------- Pendencies (queries em bloco) -------------------------
            var txStatusCounts = await _context.PluggyTransactions
                .Where(t => t.UsuarioId == userId)
                .GroupBy(t => t.Status)
                .Select(g => new { Status = g.Key, Qtd = g.Count() })
                .ToListAsync();

            // Soft-deleted movements are excluded from the total.
            var movsTotal = await _context.Movimentacaos
                .CountAsync(m => m.UsuarioId == userId && !m.IsDeleted);

            // A status with no rows has no group, so the `?? 0` yields zero. Example: PENDING 5,
            // DISCARDED 2, CONFIRMED 10 gives TxTotal 17, TxPending 5 and TxDiscarded 2.
            // AutoConfirmWouldCreate is 5 only when the user's auto-categorize flag is on,
            // otherwise 0.
            overview.Pendencies = new AdminOfPendenciesDTO
            {
                TxTotal = txStatusCounts.Sum(x => x.Qtd),
                TxPending = txStatusCounts.FirstOrDefault(x => x.Status == "PENDING")?.Qtd ?? 0,
                TxDiscarded = txStatusCounts.FirstOrDefault(x => x.Status == "DISCARDED")?.Qtd ?? 0,
                MovsTotal = movsTotal,
                AutoConfirmWouldCreate = usr.PluggyAutoCategorizeTx
                    ? txStatusCounts.FirstOrDefault(x => x.Status == "PENDING")?.Qtd ?? 0
                    : 0
            };

            // -------- Monta conexoes ----------------------------------------
            var now = DateTime.UtcNow;
            // Each connection gets its own issue list, which the SuggestedActions rules inspect
            // later.
            foreach (var c in connections)
            {
                var issues = new List<string>();
                // A null or empty hash both count as missing, and HashState below applies the same
                // test.
                if (string.IsNullOrEmpty(c.PluggyItemIdHash))
                    issues.Add("HASH_NULL");
                // Connections that were never synced (null LastSyncAt) are not flagged. Example: a
                // last sync 3.5 days ago is flagged, while one exactly 3 days ago is not.
                if (c.LastSyncAt != null &&
                    (now - c.LastSyncAt.Value).TotalDays > 3)
                    issues.Add("LAST_SYNC_STALE");
                // Every non-ACTIVE status becomes its own tag, e.g. "ERROR" gives "STATUS_ERROR".
                // A null status gives "STATUS_".
                if (c.Status != "ACTIVE")
                    issues.Add("STATUS_" + c.Status);

                // Both values stay null when the connection has no bank or the bank was not found
                // in bancosMap.
                string? bancoNome = null;
                string? kind = null;
                if (c.BancoId != null && bancosMap.TryGetValue(c.BancoId.Value, out var bInfo))
                {
                    bancoNome = bInfo.Nome;
                    // The kind is PF when the connection's connector id equals the bank's PF
                    // connector, and PJ when it equals the PJ one. With no match it stays null.
                    if (bInfo.PfId == c.PluggyConnectorId) kind = "PF";
                    else if (bInfo.PjId == c.PluggyConnectorId) kind = "PJ";
                }

                // Nullable text fields are coerced to "", but BancoNome and ConnectorKind are left
                // null so the front can tell "unknown" apart from empty.
                overview.Connections.Add(new AdminOfConnectionDTO
                {
                    PluggyConnectionId = c.PluggyConnectionId,
                    ConnectorName = c.ConnectorName ?? "",
                    Status = c.Status ?? "",
                    LastSyncAt = c.LastSyncAt,
                    PluggyConnectorId = c.PluggyConnectorId,
                    BancoId = c.BancoId,
                    BancoNome = bancoNome,
                    ItemIdMasked = SecurityHelper.MaskToken(c.PluggyItemId),
                    HashState = string.IsNullOrEmpty(c.PluggyItemIdHash) ? "NULL" : "OK",
                    ConnectorKind = kind,
                    Issues = issues
                });
            }

            // Nome da conexão por PluggyConnectionId (usado pelos mappings)
            var connNameById = connections.ToDictionary(c => c.PluggyConnectionId, c => c.ConnectorName ?? "");

            // Contas ativas do usuario: as do tipo "R" contam pro teto de cartoes,
            // as demais pro teto de contas.
            var contasOutros = await _context.Conta
                .Where(c => c.UsuarioId == userId && !c.IsDeleted && c.ContaTipo != "R")
                .CountAsync();

            // Both counts are taken once, before the mapping loop, and never change inside it.
            // Every unmapped mapping of the same kind therefore gets the same verdict, even when
            // several would compete for the same free slot.
            var contasCartao = await _context.Conta
                .Where(c => c.UsuarioId == userId && !c.IsDeleted && c.ContaTipo == "R")
                .CountAsync();

            // -------- Monta mappings ----------------------------------------
            foreach (var mp in mappings)
            {
                var issues = new List<string>();
                short? mappingContaId = mp.ContaId;
                string? mapBloqueioTexto = null;
                // A ContaId of 0 is treated the same as null, so the mapping counts as unmapped.
                // Plan limits are evaluated only for unmapped mappings.
                if (mappingContaId == null || mappingContaId == 0)
                {
                    issues.Add("UNMAPPED");

                    // Sem plano: no maximo 1 cartao e 2 contas ativas.
                    var tipo = mp.PluggyAccountType;
                    // Only the exact type "CREDIT" counts as a card. Every other type is checked
                    // against the account limit.
                    var mpIsCartao = tipo == "CREDIT";
                    // A non-premium user may have at most 1 card and 2 other accounts. Example: a
                    // free user with one type "R" account and an unmapped CREDIT mapping gets
                    // LIMITE_CARTAO and the text "Teto do plano: 1/1 …". Premium users never
                    // receive either tag.
                    if (!isPremium && mpIsCartao && contasCartao >= 1)
                    {
                        issues.Add("LIMITE_CARTAO");
                        mapBloqueioTexto = $"Teto do plano: {contasCartao}/{1} cartão(ões) — '+ Criar Conta' vai recusar ({planName}).";
                    }
                    else if (!isPremium && !mpIsCartao && contasOutros >= 2)
                    {
                        issues.Add("LIMITE_CONTA");
                        mapBloqueioTexto = $"Teto do plano: {contasOutros}/{2} contas — '+ Criar Conta' vai recusar ({planName}).";
                    }
                }

                string? ultimos4 = null;
                // The last four characters are exposed only when at least four exist, e.g.
                // "12345678" gives "5678". Shorter or empty numbers give null.
                if (!string.IsNullOrEmpty(mp.PluggyAccountNumber) && mp.PluggyAccountNumber.Length >= 4)
                    ultimos4 = mp.PluggyAccountNumber[^4..];

                // ConnectorName falls back to "" when the mapping's connection is not in the list.
                // ContaDes is null for unmapped rows and for accounts missing from contaDesMap.
                overview.Mappings.Add(new AdminOfMappingDTO
                {
                    PluggyAccountMappingId = mp.PluggyAccountMappingId,
                    PluggyConnectionId = mp.PluggyConnectionId,
                    ConnectorName = connNameById.TryGetValue(mp.PluggyConnectionId, out var n) ? n : "",
                    AccountName = mp.PluggyAccountName ?? "",
                    AccountType = mp.PluggyAccountType ?? "",
                    AccountSubtype = mp.PluggyAccountSubtype ?? "",
                    AccountNumberLast4 = ultimos4,
                    PluggyBalance = mp.PluggyBalance,
                    ContaId = mp.ContaId,
                    ContaDes = mp.ContaId is short cId && contaDesMap.TryGetValue(cId, out var des) ? des : null,
                    Issues = issues,
                    BloqueioTexto = mapBloqueioTexto
                });
            }

            // -------- contas[] (contas NorsaRo como entidades diretas) ----
            foreach (var ct in allContas)
            {
                // Each active account is listed whether or not it is linked to Pluggy. BancoNome
                // is null when the bank row was not found.
                overview.Contas.Add(new AdminOfContaDTO
                {
                    ContaId = ct.ContaId,
                    ContaDes = ct.ContaDes,
                    ContaTipo = ct.ContaTipo,
                    BancoId = ct.BancoId,
                    BancoNome = contaBancoNomes.TryGetValue(ct.BancoId, out var bn) ? bn : null,
                    ContaSaldoAtual = ct.ContaSaldoAtual,
                    ContaPluggySts = (int?)ct.ContaPluggySts,
                    ContaPluggyUltimaAtualizacao = ct.ContaPluggyUltimaAtualizacao,
                    // Linkada ao Pluggy = tem status Pluggy ou id de conta Pluggy.
                    IsLinkedToPluggy = ct.ContaPluggySts != null || !string.IsNullOrEmpty(ct.ContaPluggyId)
                });
            }

            // -------- SuggestedActions --------------------------------------
            // Dicas legíveis no topo do card. Cada regra inspeciona o
            // que já foi montado acima e cospe uma dica curta, em PT-BR,
            // com o que fazer. Ficou como string LISTA pra não exigir
            // template no front — exibe direto.
            if (overview.Connections.Any(c => c.Issues.Contains("HASH_NULL")))
                overview.SuggestedActions.Add("Backfill hash: webhooks estao sendo rejeitados");
            // This count is already zero when auto-categorize is off, so the hint appears only for
            // users with the flag on and pending transactions.
            if (overview.Pendencies.AutoConfirmWouldCreate > 0)
                overview.SuggestedActions.Add($"Rodar auto-confirm ({overview.Pendencies.AutoConfirmWouldCreate} PENDING viram Movimentacao)");

            // Mappings bloqueados pelo teto do plano — worklist do suporte. Avisa sem mexer.
            var bloqueados = overview.Mappings
                .Where(m => m.Issues.Contains("LIMITE_CARTAO") || m.Issues.Contains("LIMITE_CONTA"))
                .ToList();
            // One aggregated hint covers all limit-blocked mappings, with the count and plan name
            // filled in.
            if (bloqueados.Count > 0)
                overview.SuggestedActions.Add(
                    $"{bloqueados.Count} conta(s) do banco fora do teto do plano ({planName}) — os lançamentos delas NÃO entram. " +
                    "Saídas: assinar, subir o teto, ou o usuário escolher qual acompanhar.");

            // Orphans are unmapped mappings whose balance is present and non-zero. Negative
            // balances qualify, while null or zero balances are ignored.
            var orfaos = overview.Mappings
                .Where(m => m.Issues.Contains("UNMAPPED") && m.PluggyBalance is not null && m.PluggyBalance != 0)
                .ToList();
            if (orfaos.Any())
            {
                // If any orphan is a credit account, the hint offers both mapping to an existing
                // account and creating one. Otherwise it suggests only creating a new account.
                var havemCards = orfaos.Any(o => o.AccountType == "CREDIT");
                if (havemCards)
                    overview.SuggestedActions.Add("Ha mappings soltos com saldo — usar 'Mapear para Conta existente' ou '+ Criar Conta'");
                else
                    overview.SuggestedActions.Add("Ha mappings soltos com saldo — usar '+ Criar Conta' pra criar conta NorsaRo");
            }

            // -------- Resposta ----------------------------------------------
            return Ok(overview);
        }
    }
}
