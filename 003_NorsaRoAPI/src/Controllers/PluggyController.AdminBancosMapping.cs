using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using System.Security.Claims;
using System.Text.Json;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    [HttpGet("admin/bancos-mapping")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<IActionResult> GetAdminBancosForMapping()
    {
        try
        {
            var bancos = await _context.Bancos
                .Where(b => b.BancoStatus)
                .OrderBy(b => b.BancoNome)
                .Select(b => new
                {
                    b.BancoId,
                    b.BancoNome,
                    b.PluggyConnectorId,
                    b.BancoPluggyHabilitado,
                    b.LogoUrl
                })
                .ToListAsync();

            return Ok(bancos);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY] Error fetching bancos for mapping");
            return StatusCode(500, new { error = "Erro ao buscar bancos" });
        }
    }

#if NR_LEFT_OUT // another data model (_pluggyService, EncryptionHelper, Usuario.UsuarioLogin, Contas, AdminOpenFinance*ItemDTO); the overview stands in PluggyController.AdminOpenFinanceOverview
    [HttpGet("admin/open-finance-overview")]
    [Authorize(Policy = "AdminOnly")]
    public async Task<ActionResult<AdminOpenFinanceOverviewDTO>> GetAdminOpenFinanceOverview(
        [FromQuery] short userId)
    {
        try
        {
            var usuario = await _context.Usuarios
                .AsNoTracking()
                .FirstOrDefaultAsync(u => u.UsuarioId == userId);

            if (usuario == null)
            {
                return NotFound(new { error = "Usuario nao encontrado" });
            }

            var externalId = EncryptionHelper.GenerateHash(usuario.UsuarioLogin);
            var hasApiKey = await _pluggyService.EnsureApiKeyAsync();

            string? planType = null;
            bool hasLifetimeAccess = false;

            if (hasApiKey)
            {
                var planInfo = await _pluggyService.GetPlanInfoAsync(externalId);
                planType = planInfo.PlanType;
                hasLifetimeAccess = planInfo.HasLifetimeAccess;
            }

            var connections = await _context.PluggyConnections
                .AsNoTracking()
                .Where(p => p.UsuarioId == userId)
                .OrderByDescending(p => p.ConnectedAt)
                .ThenByDescending(p => p.CreatedAt)
                .ToListAsync();

            var activeConnections = connections.Where(p => p.Status == "active").ToList();
            var inactiveConnections = connections.Where(p => p.Status != "active").ToList();

            var connectorIds = activeConnections
                .Where(p => p.ConnectorId.HasValue)
                .Select(p => p.ConnectorId!.Value)
                .Distinct()
                .ToList();

            var bancosByConnector = connectorIds.Count == 0
                ? new Dictionary<short, BancoConnectorInfo>()
                : await _context.Bancos
                    .AsNoTracking()
                    .Where(b => b.BancoStatus && b.PluggyConnectorId != null && connectorIds.Contains(b.PluggyConnectorId.Value))
                    .GroupBy(b => b.PluggyConnectorId!.Value)
                    .Select(group => new BancoConnectorInfo
                    {
                        PluggyConnectorId = group.Key,
                        BancoNome = group.OrderByDescending(b => b.BancoPluggyHabilitado ? 1 : 0)
                            .ThenBy(b => b.BancoNome)
                            .Select(b => b.BancoNome)
                            .First(),
                        LogoUrl = group.OrderByDescending(b => !string.IsNullOrWhiteSpace(b.LogoUrl))
                            .ThenBy(b => b.BancoNome)
                            .Select(b => b.LogoUrl)
                            .First()
                    })
                    .ToDictionaryAsync(b => (short)b.PluggyConnectorId, b => b);

            var connectionItemIds = connections
                .Where(p => !string.IsNullOrWhiteSpace(p.PluggyItemId))
                .Select(p => p.PluggyItemId!)
                .Distinct()
                .ToList();

            var mappings = connectionItemIds.Count == 0
                ? new List<PluggyAccountMapping>()
                : await _context.PluggyAccountMappings
                    .AsNoTracking()
                    .Where(m => m.UsuarioId == userId && connectionItemIds.Contains(m.PluggyItemId))
                    .OrderByDescending(m => m.UpdatedAt)
                    .ToListAsync();

            var accountNamesByMappingAccountId = mappings
                .Where(m => m.ContaId != null)
                .Select(m => m.ContaId!.Value)
                .Distinct()
                .ToList() switch
                {
                    var ids when ids.Count == 0 => new Dictionary<short, string>(),
                    var ids => await _context.Contas
                        .AsNoTracking()
                        .Where(c => c.UsuarioId == userId && ids.Contains(c.ContaId))
                        .Select(c => new { c.ContaId, c.ContaNome })
                        .ToDictionaryAsync(c => c.ContaId, c => c.ContaNome)
                };

            var legacyConnectionAccounts = await _context.Contas
                .AsNoTracking()
                .Where(c => c.UsuarioId == userId
                    && c.ContaPluggyItemId != null
                    && connectionItemIds.Contains(c.ContaPluggyItemId))
                .OrderBy(c => c.ContaNome)
                .ToListAsync();

            var connectionItemIdsWithMappings = mappings
                .Select(m => m.PluggyItemId)
                .Distinct(StringComparer.Ordinal)
                .ToHashSet(StringComparer.Ordinal);

            var syncStatsByConnectionId = await _pluggyService.GetAdminOpenFinanceSyncStatsAsync(userId);
            var orphanConnectionIds = syncStatsByConnectionId.Keys
                .Where(connectionId => !connections.Any(connection => connection.ConnectionId == connectionId))
                .Distinct()
                .ToList();

            var adminItems = new List<AdminOpenFinanceConnectionItemDTO>();

            foreach (var conn in activeConnections)
            {
                var item = new AdminOpenFinanceConnectionItemDTO
                {
                    ConnectionId = conn.ConnectionId,
                    ConnectorId = conn.ConnectorId,
                    ConnectorName = conn.ConnectorName,
                    BancoNome = conn.ConnectorId.HasValue && bancosByConnector.TryGetValue((short)conn.ConnectorId.Value, out var banco)
                        ? banco.BancoNome
                        : conn.ConnectorName,
                    LogoUrl = conn.ConnectorId.HasValue && bancosByConnector.TryGetValue((short)conn.ConnectorId.Value, out var logoBanco)
                        ? logoBanco.LogoUrl
                        : null,
                    PluggyItemId = conn.PluggyItemId,
                    Status = conn.Status,
                    ExecutionStatus = conn.ExecutionStatus,
                    LastUpdatedAt = conn.LastUpdatedAt,
                    NextAutoSyncAt = conn.NextAutoSyncAt,
                    ErrorMessage = conn.ErrorMessage,
                    IsManaged = conn.IsManaged,
                    IsMappedToOblalia = false,
                    IsOrphanedConnection = false
                };

                if (syncStatsByConnectionId.TryGetValue(conn.ConnectionId, out var syncStats))
                {
                    item.SyncedAccountsCount = syncStats.SyncedAccountsCount;
                    item.AutoSyncRunsCount = syncStats.AutoSyncRunsCount;
                    item.DeferredTransactionsCount = syncStats.DeferredTransactionsCount;
                }

                adminItems.Add(item);
            }

            foreach (var conn in inactiveConnections)
            {
                var item = new AdminOpenFinanceConnectionItemDTO
                {
                    ConnectionId = conn.ConnectionId,
                    ConnectorId = conn.ConnectorId,
                    ConnectorName = conn.ConnectorName,
                    BancoNome = conn.ConnectorId.HasValue && bancosByConnector.TryGetValue((short)conn.ConnectorId.Value, out var banco)
                        ? banco.BancoNome
                        : conn.ConnectorName,
                    LogoUrl = conn.ConnectorId.HasValue && bancosByConnector.TryGetValue((short)conn.ConnectorId.Value, out var logoBanco)
                        ? logoBanco.LogoUrl
                        : null,
                    PluggyItemId = conn.PluggyItemId,
                    Status = conn.Status,
                    ExecutionStatus = conn.ExecutionStatus,
                    LastUpdatedAt = conn.LastUpdatedAt,
                    NextAutoSyncAt = conn.NextAutoSyncAt,
                    ErrorMessage = conn.ErrorMessage,
                    IsManaged = conn.IsManaged,
                    IsMappedToOblalia = false,
                    IsOrphanedConnection = false
                };

                if (syncStatsByConnectionId.TryGetValue(conn.ConnectionId, out var syncStats))
                {
                    item.SyncedAccountsCount = syncStats.SyncedAccountsCount;
                    item.AutoSyncRunsCount = syncStats.AutoSyncRunsCount;
                    item.DeferredTransactionsCount = syncStats.DeferredTransactionsCount;
                }

                adminItems.Add(item);
            }

            foreach (var connectionId in orphanConnectionIds)
            {
                if (!syncStatsByConnectionId.TryGetValue(connectionId, out var syncStats))
                    continue;

                adminItems.Add(new AdminOpenFinanceConnectionItemDTO
                {
                    ConnectionId = connectionId,
                    ConnectorId = null,
                    ConnectorName = null,
                    BancoNome = "Conexao legada",
                    LogoUrl = null,
                    PluggyItemId = null,
                    Status = "inactive",
                    ExecutionStatus = "WAITING_REVIEW",
                    LastUpdatedAt = DateTime.UtcNow,
                    NextAutoSyncAt = null,
                    ErrorMessage = "Concilicao pendente",
                    IsManaged = false,
                    IsMappedToOblalia = false,
                    IsOrphanedConnection = true,
                    SyncedAccountsCount = syncStats.SyncedAccountsCount,
                    AutoSyncRunsCount = syncStats.AutoSyncRunsCount,
                    DeferredTransactionsCount = syncStats.DeferredTransactionsCount
                });
            }

            var mapPendingConnections = activeConnections
                .Where(conn => !string.IsNullOrWhiteSpace(conn.PluggyItemId)
                    && !connectionItemIdsWithMappings.Contains(conn.PluggyItemId!))
                .ToDictionary(conn => conn.PluggyItemId!, conn => conn, StringComparer.Ordinal);

            foreach (var legacyAccount in legacyConnectionAccounts)
            {
                var pluggyItemId = legacyAccount.ContaPluggyItemId;
                if (string.IsNullOrWhiteSpace(pluggyItemId) || !mapPendingConnections.TryGetValue(pluggyItemId, out var connection))
                {
                    continue;
                }

                var pluggyAccountId = legacyAccount.ContaPluggyAccountIdOriginal
                    ?? legacyAccount.ContaPluggyAccountId;

                if (string.IsNullOrWhiteSpace(pluggyAccountId))
                {
                    continue;
                }

                var mapping = new PluggyAccountMapping
                {
                    UsuarioId = userId,
                    PluggyItemId = pluggyItemId,
                    PluggyAccountId = pluggyAccountId,
                    PluggyAccountName = legacyAccount.ContaNome,
                    PluggyAccountType = legacyAccount.ContaPluggyAccountType,
                    PluggyAccountSubtype = legacyAccount.ContaPluggyAccountSubtype,
                    ContaId = legacyAccount.ContaId,
                    PluggyContaBalance = legacyAccount.ContaPluggyBalance,
                    PluggyContaCurrencyCode = legacyAccount.ContaPluggyCurrencyCode,
                    PluggyLastSyncedAt = legacyAccount.ContaPluggyLastSync,
                    IsAutoSyncEnabled = legacyAccount.ContaPluggyAutoSync,
                    CreatedAt = legacyAccount.CreatedAt,
                    UpdatedAt = legacyAccount.UpdatedAt ?? legacyAccount.ContaPluggyLastSync ?? legacyAccount.CreatedAt,
                    Conta = legacyAccount
                };

                mappings.Add(mapping);
                connectionItemIdsWithMappings.Add(pluggyItemId);
                mapPendingConnections.Remove(pluggyItemId);
            }

            if (mapPendingConnections.Count > 0)
            {
                foreach (var conn in mapPendingConnections.Values)
                {
                    var pendingSyncStats = syncStatsByConnectionId.TryGetValue(conn.ConnectionId, out var pendingStats)
                        ? pendingStats
                        : new PluggyOpenFinanceSyncStats();

                    var bancoNome = conn.ConnectorId.HasValue && bancosByConnector.TryGetValue((short)conn.ConnectorId.Value, out var connectorBanco)
                        ? connectorBanco.BancoNome
                        : conn.ConnectorName;
                    var logoUrl = conn.ConnectorId.HasValue && bancosByConnector.TryGetValue((short)conn.ConnectorId.Value, out var connectorLogo)
                        ? connectorLogo.LogoUrl
                        : null;

                    adminItems.Add(new AdminOpenFinanceConnectionItemDTO
                    {
                        ConnectionId = conn.ConnectionId,
                        ConnectorId = conn.ConnectorId,
                        ConnectorName = conn.ConnectorName,
                        BancoNome = bancoNome,
                        LogoUrl = logoUrl,
                        PluggyItemId = conn.PluggyItemId,
                        Status = conn.Status,
                        ExecutionStatus = conn.ExecutionStatus,
                        LastUpdatedAt = conn.LastUpdatedAt,
                        NextAutoSyncAt = conn.NextAutoSyncAt,
                        ErrorMessage = conn.ErrorMessage,
                        IsManaged = conn.IsManaged,
                        IsMappedToOblalia = false,
                        IsOrphanedConnection = false,
                        SyncedAccountsCount = pendingSyncStats.SyncedAccountsCount,
                        AutoSyncRunsCount = pendingSyncStats.AutoSyncRunsCount,
                        DeferredTransactionsCount = pendingSyncStats.DeferredTransactionsCount
                    });
                }
            }

            var mappedAccounts = mappings.Select((mapping, index) => new AdminOpenFinanceMappedAccountItemDTO
            {
                MappingId = $"{mapping.PluggyItemId}-{mapping.PluggyAccountId}",
                ConnectionId = connections.FirstOrDefault(conn => conn.PluggyItemId == mapping.PluggyItemId)?.ConnectionId ?? 0,
                ConnectorId = connections.FirstOrDefault(conn => conn.PluggyItemId == mapping.PluggyItemId)?.ConnectorId,
                BancoNome = connections.FirstOrDefault(conn => conn.PluggyItemId == mapping.PluggyItemId)?.ConnectorId is { } connectorId
                    && bancosByConnector.TryGetValue((short)connectorId, out var logoBancoMapping)
                        ? logoBancoMapping.BancoNome
                        : null,
                LogoUrl = connections.FirstOrDefault(conn => conn.PluggyItemId == mapping.PluggyItemId)?.ConnectorId is { } logoConnectorId
                    && bancosByConnector.TryGetValue((short)logoConnectorId, out var logoUrlMapping)
                        ? logoUrlMapping.LogoUrl
                        : null,
                PluggyItemId = mapping.PluggyItemId,
                PluggyAccountId = mapping.PluggyAccountId,
                PluggyAccountName = mapping.PluggyAccountName,
                PluggyAccountType = mapping.PluggyAccountType,
                PluggyAccountSubtype = mapping.PluggyAccountSubtype,
                ContaId = mapping.ContaId,
                ContaNome = mapping.ContaId != null && accountNamesByMappingAccountId.TryGetValue(mapping.ContaId.Value, out var accountName)
                    ? accountName
                    : mapping.PluggyAccountName,
                IsIgnored = mapping.IsIgnored,
                PluggyContaBalance = mapping.PluggyContaBalance,
                PluggyContaCurrencyCode = mapping.PluggyContaCurrencyCode,
                PluggyLastSyncedAt = mapping.PluggyLastSyncedAt,
                IsAutoSyncEnabled = mapping.IsAutoSyncEnabled,
                SortOrder = index,
                CreatedAt = mapping.CreatedAt,
                UpdatedAt = mapping.UpdatedAt
            }).ToList();

            return Ok(new AdminOpenFinanceOverviewDTO
            {
                UserId = userId,
                UserLogin = usuario.UsuarioLogin,
                UserName = usuario.UsuarioNome,
                PlanType = planType,
                HasLifetimeAccess = hasLifetimeAccess,
                HasApiKey = hasApiKey,
                Connections = adminItems,
                MappedAccounts = mappedAccounts
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY] Error fetching admin Open Finance overview for user {UserId}", userId);
            return StatusCode(500, new { error = "Erro ao buscar resumo admin Open Finance" });
        }
    }
#endif
}
