using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;
using NorsaRo.API.Services.Security;

namespace NorsaRo.API.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public partial class PluggyController : ControllerBase
    {
        private readonly AlvaVanContext _context;
        private readonly IPluggyApiClient _pluggyClient;
        private readonly ILogger<PluggyController> _logger;
        private readonly PluggyWebhookQueue _webhookQueue;
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private readonly PluggyAutoConfirmService _autoConfirmService;
        private readonly ISensitiveDataProtector _sensitiveDataProtector;
        private readonly IAdminAlertService _adminAlerts;
        private readonly ITransferDetectionService _transferDetection;
        private readonly IAppAuditLogger _audit;
        private readonly IInvoicePaymentTransferHelper _invoicePaymentHelper;
        private readonly IPluggyBillPaymentDetector _billPaymentDetector;
        private readonly IPluggyHistoryImporter _historyImporter;
        private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _env;
        // GAP 1 - Gatekeeping por entitlement/cota.
        private readonly IEntitlementService _entitlements;
        private readonly IPluggyQuotaGuard _quotaGuard;
        private readonly IFaturaEscritaGuard _faturaGuard;

        public const string MotivoImportadoNoDesktop = "IMPORTADO_NO_MONEYGENIE_DESKTOP";

        public PluggyController(
            AlvaVanContext context,
            IPluggyApiClient pluggyClient,
            ILogger<PluggyController> logger,
            PluggyWebhookQueue webhookQueue,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            PluggyAutoConfirmService autoConfirmService,
            ISensitiveDataProtector sensitiveDataProtector,
            IAdminAlertService adminAlerts,
            ITransferDetectionService transferDetection,
            IAppAuditLogger audit,
            IInvoicePaymentTransferHelper invoicePaymentHelper,
            IPluggyBillPaymentDetector billPaymentDetector,
            IPluggyHistoryImporter historyImporter,
            Microsoft.AspNetCore.Hosting.IWebHostEnvironment env,
            IEntitlementService entitlements,
            IPluggyQuotaGuard quotaGuard,
            IFaturaEscritaGuard faturaGuard)
        {
            _context = context;
            _pluggyClient = pluggyClient;
            _logger = logger;
            _webhookQueue = webhookQueue;
            _configuration = configuration;
            _autoConfirmService = autoConfirmService;
            _sensitiveDataProtector = sensitiveDataProtector;
            _adminAlerts = adminAlerts;
            _transferDetection = transferDetection;
            _audit = audit;
            _invoicePaymentHelper = invoicePaymentHelper;
            _billPaymentDetector = billPaymentDetector;
            _historyImporter = historyImporter;
            _env = env;
            _entitlements = entitlements;
            _quotaGuard = quotaGuard;
            _faturaGuard = faturaGuard;
        }

        /// <summary>
        /// Falls back through several claim names and finally to "?", so this never returns null.
        /// </summary>
        private string GetAdminEmail() =>
            User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value
            ?? User.FindFirst("email")?.Value
            ?? User.FindFirst("sub")?.Value
            ?? User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value
            ?? "?";

        private short GetUsuarioId()
        {
            var claim = User.FindFirst("UsuarioId")?.Value
                     ?? User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
            // A missing or non-numeric claim, or one outside the short range, yields 0; every
            // endpoint treats 0 as unauthenticated.
            return short.TryParse(claim, out var id) ? id : (short)0;
        }

        /// <summary>
        /// Get Pluggy connection status for current user
        /// </summary>
        [HttpGet("status")]
        public async Task<ActionResult<PluggyStatusResponseDTO>> GetStatus()
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                // The user's connections as stored here (the Pluggy item list is per client, not per user).
                var connections = await _context.PluggyConnections
                    .Where(c => c.UsuarioId == usuarioId)
                    .OrderByDescending(c => c.CreatedAt)
                    .Select(c => new PluggyConnectionDTO
                    {
                        ConnectionId = c.PluggyConnectionId,
                        PluggyConnectorId = c.PluggyConnectorId,
                        BancoId = c.BancoId,
                        BancoNome = c.Banco != null ? c.Banco.BancoNome : c.ConnectorName ?? "",
                        StatusDetail = c.StatusDetail,
                        Status = c.Status,
                        LastSyncAt = c.LastSyncAt
                    })
                    .ToListAsync();
                var (hasAccess, accessType, maxConnections, trialDias) = await CheckPluggyAccessAsync(usuarioId);

                return Ok(new PluggyStatusResponseDTO
                {
                    HasAccess = hasAccess,
                    AccessType = accessType,
                    MaxConnections = maxConnections,
                    TrialDaysRemaining = trialDias,
                    ActiveConnections = connections.Count(c => string.Equals(c.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase)),
                    TotalConnections = connections.Count,
                    PendingTransactions = await _context.PluggyTransactions.CountAsync(t => t.UsuarioId == usuarioId && t.Status == "PENDING"),
                    Connections = connections
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error getting status for user {UserId}", usuarioId);
                return StatusCode(500, "Erro ao buscar status da conexão");
            }
        }

        /// <summary>
        /// Generate Connect Token to open Pluggy widget
        /// </summary>
        [HttpPost("connect-token")]
        public async Task<ActionResult<PluggyConnectTokenResponseDTO>> CreateConnectToken()
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                // === TRIAL 24h / PREMIUM ONLY ===
                var (hasAccess, accessType, maxConnections, trialDaysLeft) = await CheckPluggyAccessAsync(usuarioId);
                if (!hasAccess)
                    return Forbid(); // 403 -> frontend abre modal de upgrade

                // === LIMITE DE CONEXOES ===

                var connectionCount = await CountOccupyingConnectionsAsync(usuarioId);

                // The count is taken before the token is issued, so a user already at
                // maxConnections gets 400 without spending a token; a maxConnections of 0 blocks
                // every connection.
                if (connectionCount >= maxConnections)
                {
                    return BadRequest(new
                    {
                        code = "CONNECTION_LIMIT",
                        message = $"Voce atingiu o limite de {maxConnections} instituicoes bancarias. " +
                                  $"Para conectar outro banco, remova uma conexao existente na tela de Open Finance.",
                        contactSupport = "https://wa.me/5500000000000?text=" +
                                         Uri.EscapeDataString("Ola! Sou usuario Premium do NorsaRo e preciso aumentar meu limite de instituicoes bancarias.")
                    });
                }

                // === GAP 1: guardas de quota global ===
                // Roda DEPOIS dos checks de plano/limite e ANTES de criar o connect token,
                // pra que nenhum token seja desperdicado em uma conexao que ja sabemos que nao cabe.
                var quotaDecision = await _quotaGuard.CanConnectAsync(usuarioId, isTrial: accessType == "TRIAL");
                if (!quotaDecision.Allowed)
                {
                    return StatusCode(503, new
                    {
                        code = quotaDecision.Reason,
                        message = quotaDecision.Message,
                        upgradeUrl = quotaDecision.Reason == "TRIAL_POOL_FULL" ? "/Premium" : null,
                    });
                }

                var connectToken = await _pluggyClient.CreateConnectTokenAsync(usuarioId);

                await LogUsageAsync(usuarioId, "CONNECT_TOKEN", $"Token gerado. Acesso: {accessType}", null);

                return Ok(new PluggyConnectTokenResponseDTO { ConnectToken = connectToken });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error creating connect token for user {UserId}", usuarioId);
                return StatusCode(500, "Erro ao gerar token de conexão");
            }
        }

        /// <summary>
        /// Get list of Pluggy categories
        /// </summary>
        [HttpGet("categories")]
        public async Task<IActionResult> GetPluggyCategories()
        {
            try
            {
                var categories = await _context.PluggyCategories.ToListAsync();

                var parentCategories = categories
                    .Where(c => c.ParentId == null)
                    .OrderBy(c => c.DescriptionTranslated ?? c.Description)
                    .Select(c => new
                    {
                        pluggyCategoryId = c.PluggyCategoryId,
                        description = c.Description,
                        descriptionTranslated = c.DescriptionTranslated,
                        parentId = c.ParentId,
                        parentDescription = c.ParentDescription
                    })
                    .ToList();

                var subcategories = categories
                    .Where(c => c.ParentId != null)
                    .OrderBy(c => c.DescriptionTranslated ?? c.Description)
                    .Select(c => new
                    {
                        pluggyCategoryId = c.PluggyCategoryId,
                        description = c.Description,
                        descriptionTranslated = c.DescriptionTranslated,
                        parentId = c.ParentId,
                        parentDescription = c.ParentDescription
                    })
                    .ToList();

                return Ok(new
                {
                    categories = parentCategories,
                    subcategories = subcategories,
                    total = categories.Count
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error fetching categories from local table");
                return StatusCode(500, "Erro ao buscar categorias do Pluggy");
            }
        }

#if NR_LEFT_OUT // another data model (StatusParaMigrar, PluggyTransaction.NeverClaims/MigratedToDesktopAt, ConnectionAccountMappings, UnprotectPluggyTransaction, PluggyTransaction.ToDTO)
        /// <summary>
        /// Migrador: ponte usada pelo app desktop para buscar na nuvem os
        /// lancamentos que vieram do Pluggy e ainda estao abertos (PENDING/PREVIEW).
        /// So libera lancamentos que ainda NAO foram marcados como importados no desktop
        /// (idempotente: trocar de maquina nao duplica).
        /// </summary>
        [HttpGet("export")]
        public async Task<ActionResult<object>> ExportarParaDesktop(
            [FromQuery] DateTime? desde = null,
            [FromQuery] string status = "PENDING",
            [FromQuery] int limite = 2000)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            var statusList = StatusParaMigrar(status);

            // Query crua com dois campos: o do MIGRADOR (roda uma vez, idempotente direto do Pluggy) e o
            // do CLASSIFICADOR (marca NeverClaims=true para nao reimportar apos o desktop demitir/deletar -
            // sem isso, a cada download da versao com o flag de uma nova classificacao a API recriava os lancamentos).
            var rawQuery = (from t in _context.PluggyTransactions
                            where t.UsuarioId == usuarioId
                               && statusList.Contains(t.Status)
                               && t.DiscardReason != MotivoImportadoNoDesktop
                               && (!t.NeverClaims || t.MigratedToDesktopAt == null)
                            orderby t.TransactionDate descending
                            select new { t, sc = t.SuggestedCategory })
                           .AsNoTracking();

            if (desde.HasValue)
                rawQuery = rawQuery.Where(x => x.t.TransactionDate >= desde.Value);

            // The filter runs before Take, so limite caps the rows returned after excluding ones
            // already claimed by the desktop; a limite of 0 returns an empty list and a negative
            // value is passed to Take unchanged.
            var raws = await rawQuery.Take(limite).ToListAsync();

            // PERF: 1 query batch da conta local em vez de N queries dentro do Select.
            // Sem isso, um lote de 2000 transacoes do mesmo banco gerava 2001 queries
            // sequenciais — agora sao 2.
            var connectionIds = raws.Select(x => x.t.PluggyConnectionId).Distinct().ToList();
            // ToDictionaryAsync throws if one connection has more than one mapping with a ContaId
            // for this user, so the export depends on at most one mapped account per connection.
            var contasPorConnection = await _context.ConnectionAccountMappings
                .Where(m => m.UsuarioId == usuarioId && connectionIds.Contains(m.PluggyConnectionId) && m.ContaId != null)
                .Select(m => new { m.PluggyConnectionId, m.ContaId })
                .ToDictionaryAsync(x => x.PluggyConnectionId, x => x.ContaId!.Value);

            // Decrypt sensitive fields in the fetched list to prevent exposing
            // ciphertext blobs to the desktop/API consumers (data-protection).
            var dtos = raws.Select(x =>
            {
                // Each row is unprotected before conversion so the DTO carries readable fields;
                // the query used AsNoTracking, so these rows are not written back by a later
                // SaveChanges.
                var txRow = _sensitiveDataProtector.UnprotectPluggyTransaction(x.t);
                // A connection with no mapped account leaves contaId at its default, and the DTO
                // is built with that default rather than being skipped.
                contasPorConnection.TryGetValue(txRow.PluggyConnectionId, out var contaId);
                return PluggyTransaction.ToDTO(txRow, x.sc, contaId);
            }).ToList();

            return Ok(dtos);
        }
#endif

        /// <summary>
        /// O DESKTOP confirma que migrou localmente estas transacoes. So aqui
        /// arquivamos o espelho do Pluggy (DISCARDED com o motivo "importado no desktop").
        /// Enquanto isto nao acontece, o espelho fica PENDING/PREVIEW: se o usuario desconectar
        /// antes da migracao rodar, nada se perde e a migracao acontece no proximo sync.
        /// </summary>
        [HttpPost("claim")]
        public async Task<ActionResult<object>> ReivindicarParaDesktop([FromBody] ClaimDesktopRequest req)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            // Duplicate ids are collapsed before the 2000 cap, so a request that repeats one id
            // counts it once in "recebidas"; ids beyond the first 2000 distinct ones are ignored
            // without error.
            var ids = (req?.PluggyTransactionIds ?? new List<long>()).Distinct().Take(2000).ToList();
            if (ids.Count == 0)
                return Ok(new { arquivadas = 0 });

            var rows = await _context.PluggyTransactions
                .Where(t => t.UsuarioId == usuarioId && ids.Contains(t.PluggyTransactionId))
                .ToListAsync();

            var agora = DateTime.UtcNow;
            int arquivadas = 0;
            foreach (var t in rows)
            {
                // Lancamento ja aceito/vinculado nao e espelho e nao e arquivado aqui.
                if (t.Status != "ACCEPTED" && t.Status != "LINKED" &&
                    t.DiscardReason != MotivoImportadoNoDesktop)
                {
                    t.Status = "DISCARDED";
                    t.DiscardReason = MotivoImportadoNoDesktop;
                    t.ProcessedAt = agora;
                    arquivadas++;
                }
            }
            // SaveChanges runs only when at least one row changed, so a claim of already-archived
            // ids performs no write.
            if (arquivadas > 0)
                await _context.SaveChangesAsync();

            return Ok(new { arquivadas, recebidas = ids.Count });
        }

        /// <summary>
        /// Discard a single Pluggy transaction
        /// </summary>
        [HttpPost("discard")]
        public async Task<IActionResult> DiscardTransaction([FromBody] DiscardPluggyTransactionDTO request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                var pluggyTx = await _context.PluggyTransactions
                    .FirstOrDefaultAsync(t => t.PluggyTransactionId == request.PluggyTransactionId && t.UsuarioId == usuarioId && t.Status == "PENDING");
                if (pluggyTx == null)
                    return NotFound();

                pluggyTx.Status = "DISCARDED";
                // Only PENDING rows can be discarded, so PREVIEW rows return 404 here.
                pluggyTx.DiscardReason = request.DiscardReason ?? "Descartado pelo usuário";
                pluggyTx.ProcessedAt = DateTimeHelper.Now;

                await _context.SaveChangesAsync();
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error discarding transaction");
                return StatusCode(500, "Erro ao descartar transação");
            }
        }

        /// <summary>
        /// Discard multiple Pluggy transactions at once (batch discard)
        /// </summary>
        [HttpPost("discard-batch")]
        public async Task<IActionResult> DiscardBatch([FromBody] DiscardPluggyBatchDTO request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                var reason = request.DiscardReason ?? "Descartado pelo usuário";
                var now = DateTimeHelper.Now;
                int discarded = 0;

                // DiscardAllPending takes priority over TransactionIds; when neither is given,
                // nothing changes and the endpoint returns discarded = 0.
                if (request.DiscardAllPending)
                {
                    var PendingTxs = await _context.PluggyTransactions
                        .Where(t => t.UsuarioId == usuarioId && t.Status == "PENDING")
                        .ToListAsync();

                    foreach (var tx in PendingTxs)
                    {
                        tx.Status = "DISCARDED";
                        tx.DiscardReason = reason;
                        tx.ProcessedAt = now;
                    }
                    discarded = PendingTxs.Count;
                }
                else if (request.TransactionIds != null && request.TransactionIds.Count > 0)
                {
                    var notNeededTxs = await _context.PluggyTransactions
                        .Where(t => t.UsuarioId == usuarioId && t.Status == "PENDING" && request.TransactionIds.Contains(t.PluggyTransactionId))
                        .ToListAsync();

                    foreach (var tx in notNeededTxs)
                    {
                        tx.Status = "DISCARDED";
                        tx.DiscardReason = reason;
                        tx.ProcessedAt = now;
                    }
                    discarded = notNeededTxs.Count;
                }

                // The save runs even when nothing changed; with no tracked changes it writes
                // nothing.
                await _context.SaveChangesAsync();

                _logger.LogInformation("[PLUGGY] Batch discarded {Count} transactions for user {UserId}, reason: {Reason}", discarded, usuarioId, reason);
                return Ok(new { success = true, discarded });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error in batch discard");
                return StatusCode(500, "Erro ao descartar em lote");
            }
        }

        /// <summary>
        /// Restore a discarded Pluggy transaction back to PENDING status
        /// </summary>
        [HttpPost("restore-transaction")]
        public async Task<IActionResult> RestoreTransaction([FromBody] DiscardPluggyTransactionDTO request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                // Any DISCARDED row can be restored, including ones archived with the desktop
                // reason; clearing DiscardReason makes such a row eligible for export again.
                var pluggyTx = await _context.PluggyTransactions
                    .FirstOrDefaultAsync(t => t.PluggyTransactionId == request.PluggyTransactionId && t.UsuarioId == usuarioId && t.Status == "DISCARDED");
                if (pluggyTx == null)
                    return NotFound("Transação descartada não encontrada");

                pluggyTx.Status = "PENDING";
                pluggyTx.DiscardReason = null;
                pluggyTx.ProcessedAt = null;

                await _context.SaveChangesAsync();
                _logger.LogInformation("[PLUGGY] Transaction {TxId} restored to PENDING for user {UserId}", request.PluggyTransactionId, usuarioId);
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error restoring transaction");
                return StatusCode(500, "Erro ao restaurar transação");
            }
        }

        /// <summary>
        /// Edit description of a PENDING Pluggy transaction before confirming
        /// </summary>
        [HttpPost("edit-description")]
        public async Task<IActionResult> EditDescription([FromBody] EditPluggyDescriptionDTO request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                var pluggyTx = await _context.PluggyTransactions
                    .FirstOrDefaultAsync(t => t.PluggyTransactionId == request.PluggyTransactionId && t.UsuarioId == usuarioId && t.Status == "PENDING");

                if (pluggyTx == null)
                    return NotFound();

                pluggyTx.Description = request.Description;
                // ResolvedName is overwritten together with Description, so the list shows the
                // edited text in both fields.
                pluggyTx.ResolvedName = request.Description;
                await _context.SaveChangesAsync();

                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error editing description");
                return StatusCode(500, "Erro ao editar descrição");
            }
        }

#if NR_LEFT_OUT // another data model (PluggyTransaction.TransferenciaTipo/HasConta/VinculadaContaId); the suggested pairs stand in PluggyController.DetectTransfers (transferencias/detectar)
        /// <summary>
        /// Returns pending Pluggy transfer events with full details
        /// </summary>
        [HttpGet("suggested-transfers")]
        public async Task<IActionResult> GetSuggestedTransfers()
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                // TransferenciaTipo 0 is read as the debit side and 1 as the credit side; only
                // PENDING rows with an account are included, and the lists are not paired or
                // limited.
                var debitos = await _context.PluggyTransactions
                    .Where(t => t.UsuarioId == usuarioId && t.Status == "PENDING" &&
                        t.TransferenciaTipo == 0 && t.HasConta)
                    .Select(t => new
                    {
                        t.PluggyTransactionId,
                        t.Amount,
                        t.TransactionDate,
                        t.Description,
                        t.ResolvedName,
                        t.VinculadaContaId,
                        t.TransferenciaTipo
                    })
                    .ToListAsync();

                var creditos = await _context.PluggyTransactions
                    .Where(t => t.UsuarioId == usuarioId && t.Status == "PENDING" &&
                        t.TransferenciaTipo == 1 && t.HasConta)
                    .Select(t => new
                    {
                        t.PluggyTransactionId,
                        t.Amount,
                        t.TransactionDate,
                        t.Description,
                        t.ResolvedName,
                        t.VinculadaContaId,
                        t.TransferenciaTipo
                    })
                    .ToListAsync();

                return Ok(new { debitos, creditos });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error getting suggested transfers");
                return StatusCode(500, "Erro ao buscar transferências sugeridas");
            }
        }
#endif
    }
}
