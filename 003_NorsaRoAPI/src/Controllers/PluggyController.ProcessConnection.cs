/*
 * Handles the step after a user links a bank through Pluggy: it identifies the caller and, for an
 * item not yet stored for that user, enforces a global quota and the plan's connection limit
 * before anything is saved. It then fetches the item from the Pluggy client, resolves the local
 * Banco by connector id or by name, and creates or reactivates the PluggyConnection. One mapping
 * per returned account is created or has its balance refreshed, with auto-matching to existing
 * accounts when a Banco is known. If the user's setting allows, unmapped accounts become tracked
 * accounts within plan limits, category mappings follow when transactions were imported, and a
 * summary DTO is returned.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;
using System.Security.Claims;

namespace NorsaRo.API.Controllers
{
    public partial class PluggyController : ControllerBase
    {
        /// <summary>
        /// Processa uma conexão Open Finance recém-criada: valida limites do plano e a cota global,
        /// registra (ou reativa) a conexão, mapeia as contas e cria automaticamente as contas acompanhadas.
        /// </summary>
        [HttpPost("process-connection")]
        public async Task<ActionResult<PluggyProcessConnectionResponseDTO>> ProcessConnection([FromBody] PluggyProcessConnectionDTO request)
        {
            // A zero id is treated as having no authenticated user, and the request is rejected
            // before any database or Pluggy call.
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                _logger.LogInformation("[PLUGGY] Processing connection for user {UserId}, itemId: {ItemId}", usuarioId, request.ItemId);

                // The item is looked up by its hash together with the user id, so only an item
                // that is new for this user counts against the limits; reconnecting a stored item
                // skips both gates.
                var itemIdHashCheck = _sensitiveDataProtector.ComputeTokenHash(request.ItemId);
                var alreadyConnected = await _context.PluggyConnections
                    .AnyAsync(c => c.PluggyItemIdHash == itemIdHashCheck && c.UsuarioId == usuarioId);

                if (!alreadyConnected)
                {
                    var (hasAccess, plano, maxConnections, _) = await CheckPluggyAccessAsync(usuarioId);
                    var currentConnections = await CountOccupyingConnectionsAsync(usuarioId);

                    // The global quota is checked before the plan limit, so when both would fail
                    // the caller gets 503 rather than 402; the TRIAL flag is passed so the quota
                    // guard can treat trial users differently.
                    var quota = await _quotaGuard.CanConnectAsync(usuarioId, plano == "TRIAL");
                    if (!quota.Allowed)
                    {
                        _logger.LogError("[PLUGGY] User {UserId} blocked by GLOBAL quota gate: {Reason} ({Ocupadas}/{Teto}).",
                            usuarioId, quota.Reason, quota.Snapshot.Ocupadas, quota.Snapshot.TetoGlobal);
                        return StatusCode(503, new { error = quota.Reason, message = quota.Message });
                    }

                    // With maxConnections = 3 and currentConnections = 3, 3 >= 3 blocks with 402;
                    // when maxConnections is 0 the message says the plan has no Open Finance at
                    // all instead of naming a limit.
                    if (!hasAccess || currentConnections >= maxConnections)
                    {
                        _logger.LogWarning("[PLUGGY] User {UserId} blocked from connecting new bank: {Current}/{Max} (plan limit).",
                            usuarioId, currentConnections, maxConnections);
                        return StatusCode(402, new
                        {
                            error = "OPEN_FINANCE_LIMIT_REACHED",
                            message = maxConnections == 0
                                ? "Seu plano não permite Open Finance. Assine um plano para conectar bancos."
                                : $"Você atingiu o limite de {maxConnections} bancos do seu plano. Faça upgrade pra conectar mais.",
                            current = currentConnections,
                            max = maxConnections,
                            upgradeUrl = "/Premium/UpgradeOpenFinance"
                        });
                    }
                }

                var item = await _pluggyClient.GetItemAsync(request.ItemId);
                // An item without a connector yields 0, which skips the id lookup below and leaves
                // only the name fallback.
                var connectorId = item.Connector?.Id ?? 0;

                // A connector id may match either the personal column or the PJ column of a Banco.
                var banco = connectorId > 0
                    ? await _context.Bancos.FirstOrDefaultAsync(b => b.PluggyConnectorId == connectorId || b.PluggyConnectorIdPJ == connectorId)
                    : null;

                // The name fallback loads the whole Bancos table into memory and matches there; a
                // hit is logged as a warning but onboarding continues with that Banco.
                if (banco == null && !string.IsNullOrEmpty(item.Connector?.Name))
                {
                    var bancos = await _context.Bancos.ToListAsync();
                    banco = TryMatchBancoByName(bancos, item.Connector.Name);
                    if (banco != null)
                    {
                        _logger.LogWarning("[PLUGGY] Catalog drift: Pluggy connector {ConnectorId} ({ConnectorName}) resolvido via nome para Banco {BancoId} '{BancoNome}' (Banco.PluggyConnectorId={LocalId}, PluggyConnectorIdPJ={LocalIdPJ}). Onboarding prossegue; admin pode remapear via ferramenta de suporte.",
                            connectorId, item.Connector.Name, banco.BancoId, banco.BancoNome, banco.PluggyConnectorId, banco.PluggyConnectorIdPJ);
                    }
                }

                // The item hash is computed again for this lookup; a row found here means a
                // reconnect, and no row means a new connection is inserted.
                var itemIdHash = _sensitiveDataProtector.ComputeTokenHash(request.ItemId);
                var existing = await _context.PluggyConnections
                    .FirstOrDefaultAsync(c => c.PluggyItemIdHash == itemIdHash && c.UsuarioId == usuarioId);

                PluggyConnection connection;
                // On reconnect, status is reset to ACTIVE and the detail is cleared; connector
                // name and image keep their stored values when the item lacks them, while BancoId
                // and PluggyConnectorId are left unchanged.
                if (existing != null)
                {
                    existing.Status = "ACTIVE";
                    existing.StatusDetail = null;
                    existing.ConnectorName = item.Connector?.Name ?? existing.ConnectorName;
                    existing.ConnectorImageUrl = item.Connector?.ImageUrl ?? existing.ConnectorImageUrl;
                    existing.UpdatedAt = DateTimeHelper.Now;
                    if (string.IsNullOrEmpty(existing.PluggyItemIdHash))
                        existing.PluggyItemIdHash = itemIdHash;
                    connection = existing;
                    _logger.LogInformation("[PLUGGY] Reconnected existing item {ItemId}", request.ItemId);
                }
                else
                {
                    connection = new PluggyConnection
                    {
                        UsuarioId = usuarioId,
                        PluggyItemId = request.ItemId,
                        PluggyItemIdHash = itemIdHash,
                        PluggyConnectorId = connectorId,
                        BancoId = banco?.BancoId,
                        ConnectorName = item.Connector?.Name,
                        ConnectorImageUrl = item.Connector?.ImageUrl,
                        Status = "ACTIVE",
                        CreatedAt = DateTimeHelper.Now,
                        UpdatedAt = DateTimeHelper.Now
                    };
                    // The connection is saved at once so that it receives its generated
                    // PluggyConnectionId, which every new mapping below stores as its foreign key.
                    _context.PluggyConnections.Add(connection);
                    await _context.SaveChangesAsync();
                }

                var accounts = await _pluggyClient.GetAccountsAsync(request.ItemId);
                int autoMatched = 0;

                foreach (var account in accounts)
                {
                    var accountIdHash = _sensitiveDataProtector.ComputeTokenHash(account.Id);
                    // The mapping lookup uses only the account hash, not the user or the
                    // connection. An existing mapping has its balance, currency and credit data
                    // refreshed and is then skipped: its ContaId is left as it is and it does not
                    // count toward autoMatched.
                    var existingMapping = await _context.PluggyAccountMappings
                        .FirstOrDefaultAsync(m => m.PluggyAccountIdHash == accountIdHash);

                    if (existingMapping != null)
                    {
                        existingMapping.PluggyBalance = account.GetEffectiveBalance();
                        existingMapping.PluggyCurrencyCode = account.CurrencyCode;
                        existingMapping.PluggyBalanceUpdatedAt = DateTimeHelper.Now;
                        if (string.IsNullOrEmpty(existingMapping.PluggyAccountIdHash))
                            existingMapping.PluggyAccountIdHash = accountIdHash;
                        MapCreditDataToMapping(existingMapping, account);
                        continue;
                    }

                    short? contaId = null;
                    bool wasAutoMatched = false;
                    // Auto-matching runs only when a Banco was resolved, so with no Banco every
                    // new mapping starts with a null ContaId and AutoMatched false.
                    if (banco != null)
                    {
                        contaId = await TryAutoMatchAccount(usuarioId, banco.BancoId, account);
                        wasAutoMatched = contaId.HasValue;
                        if (wasAutoMatched)
                            autoMatched++;
                    }

                    var mapping = new PluggyAccountMapping
                    {
                        PluggyConnectionId = connection.PluggyConnectionId,
                        PluggyAccountId = account.Id,
                        PluggyAccountIdHash = accountIdHash,
                        PluggyAccountType = account.Type,
                        PluggyAccountSubtype = account.Subtype,
                        PluggyAccountName = account.Name,
                        PluggyAccountNumber = account.Number,
                        ContaId = contaId,
                        UsuarioId = usuarioId,
                        AutoMatched = wasAutoMatched,
                        PluggyBalance = account.GetEffectiveBalance(),
                        PluggyCurrencyCode = account.CurrencyCode,
                        PluggyBalanceUpdatedAt = DateTimeHelper.Now,
                        CreatedAt = DateTimeHelper.Now
                    };
                    MapCreditDataToMapping(mapping, account);
                    _context.PluggyAccountMappings.Add(mapping);
                }

                // A single save persists all mapping inserts and updates, so the balance update
                // that follows can read them for this connection.
                await _context.SaveChangesAsync();
                await UpdateAccountBalancesFromPluggyAsync(usuarioId, connection.PluggyConnectionId);

                int autoCreated = 0;
                int limitBlocked = 0;
                int transactionsImported = 0;
                var autoCreatedAccounts = new List<PluggyAutoCreatedAccountDTO>();
                var blockedAccounts = new List<PluggyBlockedAccountDTO>();

                var usuario = await _context.Usuarios.FindAsync(usuarioId);
                // A user row that cannot be found defaults to auto-create enabled.
                var autoCreate = usuario?.PluggyAutoCreateAccounts ?? true;

                if (autoCreate)
                {
                    // Unmapped mappings are queried again from the database for this connection,
                    // so mappings from earlier runs that still lack a ContaId are included too;
                    // PorDisputaDeVaga then produces the candidate list.
                    var unmapped = await _context.PluggyAccountMappings
                        .Where(m => m.PluggyConnectionId == connection.PluggyConnectionId && m.ContaId == null)
                        .ToListAsync();
                    var candidatos = PorDisputaDeVaga(unmapped);

                    if (candidatos.Any())
                    {
                        short bancoId = banco?.BancoId ?? 0;
                        var bancoNome = banco?.BancoNome ?? "Banco";

                        // A bancoId of 0 means no Banco was resolved by id or by name; in that
                        // case every candidate is reported as blocked with BANCO_NAO_RECONHECIDO
                        // and no account is created.
                        if (bancoId > 0)
                        {
                            // Plan, limits and the active-bill flag are loaded once and shared by
                            // every candidate in the loop.
                            var (planoAtual, limits, hasActiveBill) = await PlanoETetosAsync(usuarioId);

                            foreach (var mapping in candidatos)
                            {
                                // Each candidate has its own try, so one failure does not stop the
                                // others; an exception is counted as blocked with reason ERRO.
                                try
                                {
                                    var (success, error, conta, imported) = await AutoCreateAccountInternalAsync(
                                        mapping, usuarioId, bancoId, bancoNome, hasActiveBill, planoAtual, limits);

                                    // A call that reports success but returns no account is still
                                    // counted as blocked, using the returned error.
                                    if (success && conta != null)
                                    {
                                        autoCreated++;
                                        transactionsImported += imported;
                                        autoCreatedAccounts.Add(new PluggyAutoCreatedAccountDTO
                                        {
                                            ContaId = conta.ContaId,
                                            ContaDes = conta.ContaDes,
                                            ContaTipo = conta.ContaTipo,
                                            BancoNome = bancoNome
                                        });
                                    }
                                    else
                                    {
                                        limitBlocked++;
                                        blockedAccounts.Add(DescreverBloqueio(mapping, error, planoAtual));
                                        _logger.LogInformation("[PLUGGY] User {UserId}: conta '{Nome}' ({Tipo}) NAO passou a ser acompanhada — {Error}.",
                                            usuarioId, mapping.PluggyAccountName, mapping.PluggyAccountType, error);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogWarning(ex, "[PLUGGY] Failed to auto-create account for mapping {MappingId}", mapping.PluggyAccountMappingId);
                                    limitBlocked++;
                                    blockedAccounts.Add(DescreverBloqueio(mapping, "ERRO", planoAtual));
                                }
                            }
                        }
                        else
                        {
                            // Only the plan name is needed here, to build the block descriptions.
                            var (_, planoAtual, _, _) = await CheckPluggyAccessAsync(usuarioId);
                            foreach (var mapping in candidatos)
                            {
                                limitBlocked++;
                                blockedAccounts.Add(DescreverBloqueio(mapping, "BANCO_NAO_RECONHECIDO", planoAtual));
                            }
                            _logger.LogWarning("[PLUGGY] User {UserId}: conexão {ConnId} sem Banco resolvido — {Count} conta(s) ficaram sem acompanhamento.",
                                usuarioId, connection.PluggyConnectionId, candidatos.Count);
                        }
                    }
                }

                int categoryMappingsCreated = 0;
                // Category mappings are attempted only when at least one transaction was imported;
                // a failure is logged, the count stays 0, and the request still succeeds.
                if (transactionsImported > 0)
                {
                    try
                    {
                        var categoryResult = await AutoCreateCategoryMappingsInternalAsync(usuarioId);
                        categoryMappingsCreated = categoryResult.Mapped + categoryResult.Created;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[PLUGGY] Failed to auto-create category mappings for user {UserId}", usuarioId);
                    }
                }

                // A last save persists whatever the auto-create and category steps left tracked
                // but unsaved.
                await _context.SaveChangesAsync();

                // The usage record stores the Banco name, or "?", together with the account,
                // match, creation and transaction counts for this connection.
                await LogUsageAsync(usuarioId, "CONNECT",
                    $"Banco: {banco?.BancoNome ?? "?"}, Contas: {accounts.Count}, " +
                    $"Auto-match: {autoMatched}, Auto-created: {autoCreated}, Transações: {transactionsImported}",
                    connection.PluggyConnectionId);

                // This is true when any mapping of the connection still has no ContaId after
                // auto-create, which includes blocked candidates and mappings left unmatched while
                // auto-create is off.
                var needsMapping = await _context.PluggyAccountMappings
                    .AnyAsync(m => m.PluggyConnectionId == connection.PluggyConnectionId && m.ContaId == null);

                // Empty lists are sent as null, and the grouped Open Finance accounts are fetched
                // only when something was blocked, to build the block message; ImportWindowDays is
                // fixed at 30.
                var response = new PluggyProcessConnectionResponseDTO
                {
                    Success = true,
                    ConnectionId = connection.PluggyConnectionId,
                    BancoNome = banco?.BancoNome ?? "Banco",
                    AccountsFound = accounts.Count,
                    AccountsAutoMatched = autoMatched,
                    TransactionsImported = transactionsImported,
                    NeedsAccountMapping = needsMapping,
                    AccountsAutoCreated = autoCreated,
                    AccountsLimitBlocked = limitBlocked,
                    AutoCreatedAccounts = autoCreatedAccounts.Any() ? autoCreatedAccounts : null,
                    BlockedAccounts = blockedAccounts.Any() ? blockedAccounts : null,
                    BlockedMessage = ComporMensagemBloqueio(blockedAccounts,
                        blockedAccounts.Any() ? await GetOpenFinanceAccountsGroupedAsync(usuarioId) : null),
                    CategoryMappingsCreated = categoryMappingsCreated,
                    ImportWindowDays = 30
                };

                return Ok(response);
            }
            catch (Exception ex)
            {
                // Any exception in the flow returns a generic 500, and the audit entry is written
                // only when auditing is enabled. The connection and mappings already saved before
                // the failure remain stored.
                _logger.LogError(ex, "[PLUGGY] Error processing connection for user {UserId}", usuarioId);
                if (_audit.IsEnabled)
                    await _audit.LogErrorAsync("PLUGGY", "PROCESS_CONNECTION", ex, usuarioId);
                return StatusCode(500, "Erro ao processar conexão");
            }
        }
    }
}
