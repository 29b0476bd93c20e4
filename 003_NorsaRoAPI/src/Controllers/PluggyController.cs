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
                var connections = await _pluggyClient.GetItemsAsync(usuarioId);

                return Ok(new PluggyStatusResponseDTO
                {
                    IsConnected = connections.Any(c => string.Equals(c.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase)),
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

        /// <summary>
        /// Process connection after Pluggy widget conclusion
        /// </summary>
        [HttpPost("process-connection")]
        public async Task<ActionResult<PluggyProcessConnectionResponseDTO>> ProcessConnection([FromBody] PluggyProcessConnectionDTO request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                _logger.LogInformation("[PLUGGY] Processing connection {ItemId} for user {UserId}", request.PluggyItemId, usuarioId);

                var item = await _pluggyClient.GetItemAsync(request.PluggyItemId);

                var connection = await _pluggyClient.CreateConnectionAsync(usuarioId, item);

                // Check if account matches Pluggy account ID
                // IMPORTANT: Only link via Pluggy ID - NEVER auto-link by name!
                NorsaRo.API.Models.ContaBancaria? detectedAccount = null;
                if (!request.SkipAccountSelection)
                {
                    // If account ID was selected manually, use it
                    if (request.ContaId.HasValue)
                    {
                        detectedAccount = await _context.ContaBancaria
                            .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == request.ContaId.Value);
                    }
                    // Otherwise, only check by Pluggy ID (never by name!)
                    else
                    {
                        // First try by Pluggy ID (item ID)
                        detectedAccount = await _context.ContaBancaria
                            .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId &&
                                c.PluggyAccountId == request.PluggyItemId);

                        // If not found, try by bank code
                        if (detectedAccount == null)
                        {
                            // With no bank code given, StartsWith("") matches every account that
                            // has a PluggyAccountId, so the user's first such account is picked.
                            detectedAccount = await _context.ContaBancaria
                                .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId &&
                                    c.PluggyAccountId != null &&
                                    c.PluggyAccountId.StartsWith(request.ConnectorDetalheBancoId ?? ""));
                        }
                    }

                    if (detectedAccount != null)
                    {
                        // The item id is written into PluggyAccountId and saved before the
                        // connection itself is saved, so a later failure leaves the account
                        // already re-pointed.
                        detectedAccount.PluggyAccountId = request.PluggyItemId;
                        await _context.SaveChangesAsync();
                    }
                }

                var saved = await _pluggyClient.SaveConnectionAsync(connection);

                // Sync contas SOMENTE se achou uma conta vinculada
                List<PluggyAccount> accounts = new();
                int transactionsSynced = 0;

                // Accounts and transactions are synced only when an account was resolved;
                // otherwise the response asks the client to pick one.
                if (detectedAccount != null)
                {
                    // Sync accounts
                    accounts = await _pluggyClient.SyncAccountsAsync(usuarioId, request.PluggyItemId);

                    // Sync transactions using account mapping (Pluggy account IDs)
                    transactionsSynced = await _pluggyClient.UpdateTransactionsAsync(usuarioId, request.PluggyItemId);
                }
                else
                {
                    _logger.LogInformation("[PLUGGY] No account selected for connection {ItemId}, skipping sync. User needs to select account.", request.PluggyItemId);
                }

                await LogUsageAsync(usuarioId, "CONNECTION_PROCESSED", $"Account: {accounts.Count}, Tx: {transactionsSynced}, DetectedAccount: {detectedAccount?.Nome ?? "none"}", accounts.Count);

                return Ok(new PluggyProcessConnectionResponseDTO
                {
                    Success = true,
                    Message = "Conexão processada com sucesso",
                    AccountsSynced = accounts.Count,
                    TransactionsImported = transactionsSynced,
                    DetectedAccountId = detectedAccount?.ContaId,
                    DetectedAccountName = detectedAccount?.Nome,
                    RequiresAccountSelection = detectedAccount == null,
                    BankName = item.Connector?.Name ?? item.Connector?.Institution,
                    ConnectorImageUrl = item.Connector?.ImageUrl,
                    ConnectorPrimaryColor = item.Connector?.PrimaryColor
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error processing connection {ItemId}", request.PluggyItemId);
                return StatusCode(500, "Erro ao processar conexão");
            }
        }

        /// <summary>
        /// FASE 3 do migrador: ponte usada pelo app desktop para buscar na nuvem os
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

        /// <summary>
        /// FASE 3: o DESKTOP confirma que migrou localmente estas transacoes. So aqui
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
        /// Get Pluggy transactions for current user
        /// </summary>
        [HttpGet("transactions")]
        public async Task<ActionResult<PluggyTransactionsListDTO>> GetTransactions(
            [FromQuery] string status = "PENDING",
            [FromQuery] short? contaId = null,
            [FromQuery] int? connectionId = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 30)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                // FASE 3 (migrador): a Triagem do Pluggy agora passa status=PENDING,PREVIEW — os
                // lancamentos importados na pre-visualizacao local sao a MESMA entidade do espelho
                // PENDING (que e re-arquivada para a nuvem quando o desktop confirma a importacao).
                var statusList = status.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).ToList();
                var query = _context.PluggyTransactions
                    .Where(t => t.UsuarioId == usuarioId && statusList.Contains(t.Status!));

                if (contaId.HasValue)
                    query = query.Where(t => t.VinculadaContaId == contaId.Value);
                if (connectionId.HasValue)
                    query = query.Where(t => t.PluggyConnectionId == connectionId.Value);

                query = query.OrderByDescending(t => t.TransactionDate)
                    .ThenByDescending(t => t.CreatedAt);

                // The count is taken on the filtered query before paging, so TotalCount reflects
                // every matching row, not just the current page.
                var totalCount = await query.CountAsync();

                var transactionsRaw = await query
                    .Skip((page - 1) * pageSize)
                    .Take(pageSize)
                    .Select(t => new
                    {
                        Transaction = t,
                        Suggested = t.SuggestedCategory
                    })
                    .AsNoTracking()
                    .ToListAsync();

                // Resolve account names
                var contaIds = transactionsRaw
                    .Where(t => t.Transaction.VinculadaContaId.HasValue)
                    .Select(t => t.Transaction.VinculadaContaId!.Value)
                    .Distinct()
                    .ToList();

                var contaNames = contaIds.Count > 0
                    ? await _context.ContaBancaria
                        .Where(c => contaIds.Contains(c.ContaId))
                        .Select(c => new { c.ContaId, c.Nome })
                        .ToDictionaryAsync(c => c.ContaId, c => c.Nome)
                    : new Dictionary<short, string>();

                // Resolve Pluggy connection names → bank branding
                var connIds = transactionsRaw.Select(t => t.Transaction.PluggyConnectionId).Distinct().ToList();
                var connections = await _context.PluggyConnections
                        .Where(c => connIds.Contains(c.PluggyConnectionId))
                        .Select(c => new { c.PluggyConnectionId, c.ConnectorName })
                        .ToListAsync();
                // Get bank details from connection_metadata per-connection
                // Uses the same logic as the Pluggy widget modal:
                // metadata.connectionDetails.bank.url from mPluggyConnect.cjs
                var metaPerConn = connIds.Count > 0
                    ? await _context.ConnectionMetadatas
                        .Where(m => connIds.Contains(m.PluggyConnectionId))
                        .ToDictionaryAsync(m => m.PluggyConnectionId, m => m.BankLogoUrl)
                    : new Dictionary<int, string?>();

                var connNames = connections.ToDictionary(c => c.PluggyConnectionId, c => (string?)(c.ConnectorName ?? ""));

                var dtos = transactionsRaw.Select(t => new PluggyTransactionListItemDTO
                {
                    PluggyTransactionId = t.Transaction.PluggyTransactionId,
                    PluggyConnectionId = t.Transaction.PluggyConnectionId,
                    Amount = t.Transaction.Amount,
                    TransactionDate = t.Transaction.TransactionDate,
                    Description = LimparDescricao(t.Transaction.Description),
                    HasConta = t.Transaction.HasConta,
                    Type = t.Transaction.Type,
                    IsCardPayment = t.Transaction.IsCardPayment,
                    SuggestedCategory = t.Suggested?.Name,
                    SuggestedCategoryIcon = t.Suggested?.Icon,
                    SuggestedCategoryColor = t.Suggested?.Color,
                    PaymentType = t.Transaction.PaymentData?.PaymentMethod,
                    ResolvedName = t.Transaction.ResolvedName,
                    CategoryId = t.Transaction.CategoryId,
                    Recorrencia = t.Transaction.Recorrencia,
                    PluggyCategoryId = t.Transaction.PluggyCategoryId,
                    CategoryName = t.Transaction.PluggyCategoryName,
                    VinculadaContaId = t.Transaction.VinculadaContaId,
                    VinculadaContaName = t.Transaction.VinculadaContaId.HasValue && contaNames.ContainsKey(t.Transaction.VinculadaContaId.Value)
                        ? contaNames[t.Transaction.VinculadaContaId.Value]
                        : null,
                    ConnectionName = connNames.ContainsKey(t.Transaction.PluggyConnectionId)
                        ? (string.IsNullOrEmpty(connNames[t.Transaction.PluggyConnectionId]) ? "Banco Pluggy" : connNames[t.Transaction.PluggyConnectionId])
                        : "Banco Pluggy",
                    BankLogoUrl = metaPerConn.ContainsKey(t.Transaction.PluggyConnectionId) ? metaPerConn[t.Transaction.PluggyConnectionId] : null,
                    ConnectorPrimaryColor = null
                }).ToList();

                return Ok(new PluggyTransactionsListDTO
                {
                    Transactions = dtos,
                    TotalCount = totalCount,
                    Page = page,
                    PageSize = pageSize
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error fetching transactions for user {UserId}", usuarioId);
                return StatusCode(500, "Erro ao buscar transações");
            }
        }

        /// <summary>
        /// Confirm a Pluggy transaction (accept/create in NorsaRo)
        /// </summary>
        [HttpPost("confirm")]
        public async Task<IActionResult> ConfirmTransaction([FromBody] ConfirmPluggyTransactionDTO request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                var email = User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value ?? "?";
                _logger.LogInformation("[PLUGGY] CONFIRM: txId={TxId}, contaId={ContaId}, desc='{Desc}', user={User}", request.PluggyTransactionId, request.ContaId, request.Description ?? "NULL", email);

                // === MOVIMENTOS FISCAIS (Fase C) - guarda defesa em profundidade ===
                // Pluggy muda ownership via webhooks (TRANSFERRED no `Link`), entao o
                // guarda rodado em tempo do request cobre tanto transacao importada
                // antes da flag entrar quanto evento transferido depois da migration
                // (transacoes em PENDING/PREVIEW trafegam contra uma conta que virou
                // fiscal por ter recebido uma transferencia depois).
                //
                // Ordem aqui: request.ContaId (destino) PRIMEIRO, depois BuscarContaNoEscopo (origem).
                // Motivo: o guarda do conflito MOVIMENTOS vs AMBIENTES (FiscalScopeService.Guard)
                // le ObterAlvoConta (FiscalAlvo no HttpContext.Items, escrito pelo middleware).
                // Se BuscarContaNoEscopo rodar antes de SetContaAlvoEscopo, o alvo de ambiente
                // eh perdido em requests que migraram de tenant entre Items e Alvo (ex: reassign
                // FIS->PF), retornando 403 Forbidden silencioso. Validar destino primeiro e reusar
                // o escopo dele como referencia para a origem evita essa race e ainda pega caso
                // misto (origem PF -> destino FIS, que ConfirmarConta bloqueia depois tambem).
                //
                // Validacao tambem feita em ConfirmarConta() (defesa em camada de servico) -
                // rede de seguranca caso outro caminho futuro (LinkPluggyTransaction, webhook)
                // regrave ContaId sem passar por aqui.
                NorsaRo.API.Models.ContaBancaria? contaDestino = null;
                // The destination is resolved and the environment target is set before any origin
                // lookup, following the ordering rule in the comment above; moving
                // SetContaAlvoEscopoAsync after the origin lookup changes which scope that lookup
                // sees.
                if (request.ContaId.HasValue)
                {
                    contaDestino = await BuscarContaNoEscopoAsync(usuarioId, request.ContaId.Value);
                    if (contaDestino == null)
                        return BadRequest(new { error = "Conta destino não encontrada." });
                    // Destino muda → alvo do ambiente acompanha (preserva reassign FIS↔PF).
                    await SetContaAlvoEscopoAsync(contaDestino.ContaId, contaDestino.IsFiscal == true);
                }

                var pluggyTx = await _context.PluggyTransactions
                    .FirstOrDefaultAsync(t => t.PluggyTransactionId == request.PluggyTransactionId && t.UsuarioId == usuarioId && (t.Status == "PENDING" || t.Status == "PREVIEW"));

                if (pluggyTx == null)
                    return NotFound("Transação Pluggy não encontrada.");

                // Origem (lancamento migrado/importado carrega a data de entrega do desktop).
                // Sem MigratedToDesktopAt: BuscarContaNoEscopoAsync sem esperado = escopo atual.
                // Com MigratedToDesktopAt: tenant de origem deduzido pelo momento da entrega.
                NorsaRo.API.Models.ContaBancaria? contaOrigem;
                // Rows delivered to the desktop resolve their origin by delivery time; other rows
                // resolve it from the destination or the currently linked account.
                if (pluggyTx.MigratedToDesktopAt.HasValue)
                {
                    contaOrigem = await BuscarContaNoEscopoAsync(
                        usuarioId,
                        pluggyTx.MigratedToDesktopAt.Value);
                    // Without a destination, a missing origin for a migrated row is tolerated and
                    // the confirm continues.
                    if (contaDestino != null && contaOrigem == null)
                        return BadRequest(new { error = "Conta de origem (lançamento importado) não encontrada no ambiente atual." });
                    // Valida que origem e destino pertencem ao mesmo escopo (mesma política do conflito FIS vs PF).
                    if (contaDestino != null && contaOrigem != null
                        && contaOrigem.IsFiscal != contaDestino.IsFiscal)
                    {
                        return
                            StatusCode(StatusCodes.Status409Conflict, new
                            {
                                error = contaOrigem.IsFiscal == true
                                    ? "Não é possível mover um lançamento PF (importado) para conta Fiscal."
                                    : "Não é possível mover um lançamento Fiscal (importado) para conta Pessoal.",
                            });
                    }
                }
                else
                {
                    // Lancamento recente (PENDING/PREVIEW batendo o webhook): ambiente atual.
                    contaOrigem = await BuscarContaNoEscopoAsync(usuarioId, contaDestino?.ContaId ?? pluggyTx.VinculadaContaId);
                }

                _logger.LogInformation("[PLUGGY] Before update - HasConta: {HasConta}, Description: '{Description}', ContaId: {ContaId}",
                    pluggyTx.HasConta, pluggyTx.Description, pluggyTx.VinculadaContaId);

                string? standardDescription = null;

                if (request.ContaId.HasValue)
                {
                    pluggyTx.VinculadaContaId = request.ContaId;
                    pluggyTx.DescriptionOverride = request.Description;

                    // VinculadaContaId agora pode ser ContaBancaria ou CartaoCredito - mantem HasConta para compatibilidade.
                    pluggyTx.HasConta = true;
                    pluggyTx.PluggyType = "DEBIT";
                }

                if (!string.IsNullOrEmpty(request.Description))
                {
                    pluggyTx.Description = request.Description;
                    standardDescription = request.Description;
                }
                else if (pluggyTx.HasConta == true)
                {
                    // Generate standardized Description from Pluggy data
                    pluggyTx.Description = OpenFinanceDescriptionMapper.MapToStandardDescription(pluggyTx) ?? pluggyTx.Description;
                    standardDescription = pluggyTx.Description;
                    _logger.LogInformation("[PLUGGY_TX] Standardized description generated: {TxId} -> '{Description}'", pluggyTx.PluggyTransactionId, standardDescription);
                }

                // Persist the chosen category (nullable by request shape), mirroring bulk-link
                // which persists request.CategoryId unconditionally. Without this single confirm
                // dropped the category the user picked.
                pluggyTx.CategoryId = request.CategoryId;

                // The row is saved before linking, so if the linking step throws below, the
                // confirm still stands and the endpoint still answers 200, with no warnings
                // reported.
                await _context.SaveChangesAsync();

                _logger.LogInformation("[PLUGGY] Confirmed transaction {TxId} by user {UserId} - After update: HasConta: {HasConta}, Description: '{Description}'",
                    request.PluggyTransactionId, usuarioId, pluggyTx.HasConta, pluggyTx.Description);

                // Actually create/link the NorsaRo transaction if a ContaId was provided.
                Dictionary<string, bool>? linkWarnings = null;
                Dictionary<string, string>? linkDiagnostics = null;
                // Linking runs only when the request named an account; HasConta was set just above
                // in that case, so the second condition does not filter further here.
                if (request.ContaId.HasValue && pluggyTx.HasConta == true)
                {
                    try
                    {
                        var (warnings, diagnostics) = await ExecutarVinculacaoDuplicataAsync(
                            usuarioId, pluggyTx, request.ContaId.Value, standardDescription);
                        if (warnings.Count > 0)
                            linkWarnings = warnings;
                        if (diagnostics.Count > 0)
                            linkDiagnostics = diagnostics;
                    }
                    catch (Exception bridgeEx)
                    {
                        _logger.LogError(bridgeEx, "[PLUGGY] Failed creating NorsaRo transaction for Pluggy tx {TxId}", request.PluggyTransactionId);
                    }
                }

                // FASE 0.2: RE-VERIFY TransferDetection.
                //
                // Pre-fix: o /confirm introduzia a CONTA do usuario em uma transacao que era
                // HasConta=false no momento do import (entry de cartao de credito, etc) mas o
                // webhook (item/updated) re-fetchou DESCRIPTION e CATEGORY do Pluggy, mandando
                // dados corretos pra MZ. Como o re-fetch vem ANTES do link (user nao tem conta
                // ainda), TransferDetection.DetectarAsync rodava o early-exit GATE-A (se HasConta
                // == false: return null) e o evento ficava sem vincular. Depois da ARQUITETURA
                // POSITIVA (BUG 5), TransferenciaTipo determina o par - evento orfao = par nunca
                // criado = "Outros" no relatorio por categoria = PreSalvarGate apresenta como
                // INCONSISTENTE mesmo com cache do cliente.
                //
                // Fix: abrir uma janela de 60s onde TransferDetection re-roda na proxima chamada
                // de SaveAsync (que ocorre inevitavelmente quando o app faz GET /transactions).
                // Pattern reutilizado de ReconcileTransferAsync - forca re-run sem criar nova
                // categoria, e a deteccao fatura via CategoryId (passo 2.6).
                short? transferAccountForDetection = contaDestino?.ContaId
                    ?? await _context.ContaBancaria
                        .AsNoTracking()
                        .Where(c => c.UsuarioId == usuarioId && c.Ativo && c.PluggyAccountId != null && c.PluggyAccountId == pluggyTx.PluggyAccountId)
                        .Select(c => c.ContaId)
                        .FirstOrDefaultAsync();

                // A failure to open the 60-second re-detection window is only logged as a warning
                // and does not fail the confirm that has already been saved.
                if (transferAccountForDetection.HasValue)
                {
                    try
                    {
                        await _transferDetection.ForceReprocessTransactionIdsAsync(
                            usuarioId,
                            new[] { request.PluggyTransactionId },
                            default(short?),
                            60    // 60 segundos - tempo suficiente pro app rebuscar /transactions
                        );
                        _logger.LogInformation(
                            "[PLUGGY] Transfer re-detection window opened for txId={TxId}, contaId={ContaId}",
                            request.PluggyTransactionId, transferAccountForDetection.Value);
                    }
                    catch (Exception transferEx)
                    {
                        _logger.LogWarning(transferEx, "[PLUGGY] Failed to open transfer re-detection window for txId={TxId}", request.PluggyTransactionId);
                    }
                }

                return Ok(new
                {
                    success = true,
                    humanMessage = TraduzirMensagemLancamento(linkWarnings, standardDescription),
                    warnings = linkWarnings,
                    diagnostics = linkDiagnostics
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error confirming transaction {TxId}", request.PluggyTransactionId);
                return StatusCode(500, "Erro ao confirmar transação");
            }
        }

        /// <summary>
        /// Confirm multiple Pluggy transactions at once (accept/create in NorsaRo)
        /// </summary>
        [HttpPost("confirm-batch")]
        public async Task<IActionResult> ConfirmBatch([FromBody] ConfirmPluggyBatchDTO request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                var email = User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value ?? "?";
                _logger.LogInformation("[PLUGGY] CONFIRM_BATCH: {Count} transactions, contaId={ContaId}, suggest={Suggest}, user={User}", request.TransactionIds.Count, request.ContaId, request.SuggestRules, email);

                // === MOVIMENTOS FISCAIS (Fase C) - guarda defesa em profundidade ===
                // Antes do loop - escolha do usuario tem que ser coerente o tempo todo de uma
                // vez, nao faz sentido aplicar pra parte do lote e falhar no meio.
                // Validacao de escopo tambem em ConfirmarConta() (defesa em camada de servico).
                if (request.ContaId.HasValue)
                {
                    var escopo = await BuscarContaNoEscopoAsync(usuarioId, request.ContaId.Value);
                    if (escopo == null)
                        return BadRequest(new { error = "Conta destino não encontrada." });
                    // Mesmo padrao do /confirm novo: reescreve alvo do ambiente com base IsFiscal da conta destino.
                    // Evita reservar lock de escrita cego entre execucoes sequenciais em ambientes diferentes.
                    await SetContaAlvoEscopoAsync(escopo.ContaId, escopo.IsFiscal == true);
                }

                // Ids that do not belong to the user or are no longer PENDING/PREVIEW are dropped
                // without error, so "confirmed" can be lower than the number of ids sent.
                var pluggyTxs = await _context.PluggyTransactions
                    .Where(t => request.TransactionIds.Contains(t.PluggyTransactionId) && t.UsuarioId == usuarioId && (t.Status == "PENDING" || t.Status == "PREVIEW"))
                    .ToListAsync();

                int confirmed = 0;
                int bridged = 0;
                // FASE 0.2: acumular IDs confirmados para disparar TransferDetection no fim.
                var confirmedTxIds = new List<long>();
                // Each row is saved on its own, so a failure on one row is logged and the loop
                // continues; rows saved before the failure stay confirmed.
                foreach (var pluggyTx in pluggyTxs)
                {
                    try
                    {
                        string? standardDescription = null;

                        if (request.ContaId.HasValue)
                        {
                            pluggyTx.VinculadaContaId = request.ContaId;
                            pluggyTx.DescriptionOverride = request.Description;
                            pluggyTx.HasConta = true;
                            pluggyTx.PluggyType = "DEBIT";
                        }

                        if (!string.IsNullOrEmpty(request.Description))
                        {
                            pluggyTx.Description = request.Description;
                            standardDescription = request.Description;
                        }
                        else if (pluggyTx.HasConta == true)
                        {
                            pluggyTx.Description = OpenFinanceDescriptionMapper.MapToStandardDescription(pluggyTx) ?? pluggyTx.Description;
                            standardDescription = pluggyTx.Description;
                        }

                        pluggyTx.CategoryId = request.CategoryId;

                        // The save runs inside the per-row try, so a row whose SaveChanges throws
                        // is not counted or queued for re-detection, but its tracked changes stay
                        // in the context and go out with the next row's save.
                        await _context.SaveChangesAsync();
                        confirmed++;
                        confirmedTxIds.Add(pluggyTx.PluggyTransactionId);

                        // Sync_v3-aware bridging: a confirmacao SEMPRE linka via o fluxo
                        // canonico (AtualizarFaturaEFezerEVinculo, mesmo da timeline nativa),
                        // que skipa o Pluggy e e idempotente. O bridge antigo criava uma
                        // MZ-tx avulsa e ignorava a flag UsarSincronizadorV3 - reintroduzia
                        // a fatura parcial (so o lancamento ligado) que o motor atual evita.
                        if (request.ContaId.HasValue && pluggyTx.HasConta == true)
                        {
                            try
                            {
                                await ExecutarVinculacaoDuplicataAsync(
                                    usuarioId, pluggyTx, request.ContaId.Value, standardDescription);
                                bridged++;
                            }
                            catch (Exception bridgeEx)
                            {
                                _logger.LogError(bridgeEx, "[PLUGGY] Failed linking Pluggy tx {TxId} via AtualizarFatura flow", pluggyTx.PluggyTransactionId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[PLUGGY] Error confirming transaction {TxId} in batch", pluggyTx.PluggyTransactionId);
                    }
                }

                // FASE 0.2: RE-VERIFY TransferDetection apos confirmacao em lote (mesma rationale
                // do endpoint /confirm singular: transacoes importadas sem conta recebem conta no
                // /confirm, mas o webhook faz re-write de DESCRIPTION/CATEGORY por cima. Sem essa
                // janela, eventos orfaos nunca chegam no GATE-A positivo).
                if (confirmedTxIds.Count > 0)
                {
                    // Resolver conta do par: pluggyTx.VinculadaContaId (ja setado no confirm acima)
                    // pode ser null se o lote nao tinha ContaId - custo de DB read aqui e trivial
                    // vs custo de evento orfao. ForceReprocess reutiliza o payload Pluggy ja armazenado.
                    try
                    {
                        // One read per confirmed id; re-detection is opened only for rows that now
                        // have a linked account, so a batch sent without ContaId usually opens no
                        // window.
                        foreach (var txId in confirmedTxIds)
                        {
                            var acc = await _context.PluggyTransactions
                                .AsNoTracking()
                                .Where(t => t.PluggyTransactionId == txId)
                                .Select(t => t.VinculadaContaId)
                                .FirstOrDefaultAsync();

                            if (acc.HasValue)
                            {
                                await _transferDetection.ForceReprocessTransactionIdsAsync(
                                    usuarioId,
                                    new[] { txId },
                                    default(short?),
                                    60    // 60 segundos - tempo suficiente pro app rebuscar /transactions
                                );
                            }
                        }
                        _logger.LogInformation(
                            "[PLUGGY] Transfer re-detection window opened for {Count} confirmed txs",
                            confirmedTxIds.Count);
                    }
                    catch (Exception transferEx)
                    {
                        _logger.LogWarning(transferEx, "[PLUGGY] Failed to open transfer re-detection window for batch confirm");
                    }
                }

                // "count" repeats "confirmed" in the response; "bridged" counts only rows whose
                // linking step finished without throwing.
                return Ok(new { success = true, confirmed, bridged, count = confirmed });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error confirming batch");
                return StatusCode(500, "Erro ao confirmar em lote");
            }
        }

        /// <summary>
        /// Link a Pluggy transaction to an existing NorsaRo account (Fintacy-style)
        /// This links the Pluggy viewer to an existing account and marks it as verified
        /// </summary>
        [HttpPost("link")]
        public async Task<IActionResult> LinkTransaction([FromBody] LinkPluggyTransactionDTO request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                var email = User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value ?? "?";
                _logger.LogInformation("[PLUGGY] LINK: txId={TxId}, contaId={ContaId}, categoriaId={CategoriaId}, desc='{Desc}', user={User}, verify={Verify}", request.PluggyTransactionId, request.ContaId, request.CategoriaId ?? 0, request.Description ?? "NULL", email, request.VerifyAccount);

                // === MOVIMENTOS FISCAIS (Fase C) - guarda defesa em profundidade ===
                // Mesmo problema de ContaId silencioso que ConfirmarConta la embaixo tambem guarda
                // poderia vir errado (request hostil ou bug futuro do caller). Esse endpoint
                // regrava VinculadaContaId direto e seta HasConta=true - tem que passar no
                // mesmo escopo que a confirmacao normal.
                var escopoDestino = await BuscarContaNoEscopoAsync(usuarioId, request.ContaId);
                if (escopoDestino == null)
                    return NotFound(new { error = "Conta não encontrada." });
                // Alinha alvo do ambiente com IsFiscal real da conta antes do proximo guard.
                await SetContaAlvoEscopoAsync(escopoDestino.ContaId, escopoDestino.IsFiscal == true);

                // Linking accepts only PENDING rows, unlike confirm, which also accepts PREVIEW.
                var pluggyTx = await _context.PluggyTransactions
                    .FirstOrDefaultAsync(t => t.PluggyTransactionId == request.PluggyTransactionId && t.UsuarioId == usuarioId && t.Status == "PENDING");

                if (pluggyTx == null)
                    return NotFound("Transação Pluggy não encontrada.");

                // Origem via entrega do desktop (mesma lógica do /confirm - protege optimistic).
                NorsaRo.API.Models.ContaBancaria? escopoOrigem;
                // For a migrated row, a missing origin is rejected here even though the
                // destination is always known, which is stricter than /confirm.
                if (pluggyTx.MigratedToDesktopAt.HasValue)
                {
                    escopoOrigem = await BuscarContaNoEscopoAsync(
                        usuarioId,
                        pluggyTx.MigratedToDesktopAt.Value);
                    if (escopoOrigem == null)
                        return BadRequest(new { error = "Conta de origem (lançamento importado) não encontrada no ambiente atual." });
                    if (escopoOrigem.IsFiscal != escopoDestino.IsFiscal)
                    {
                        return
                            StatusCode(StatusCodes.Status409Conflict, new
                            {
                                error = escopoOrigem.IsFiscal == true
                                    ? "Não é possível mover um lançamento PF (importado) para conta Fiscal."
                                    : "Não é possível mover um lançamento Fiscal (importado) para conta Pessoal.",
                            });
                    }
                }

                // Update PluggyTransaction fields
                pluggyTx.VinculadaContaId = request.ContaId;
                pluggyTx.DescriptionOverride = request.Description;
                pluggyTx.HasConta = true;
                pluggyTx.PluggyType = "DEBIT";

                // Reconhecimento de padrão por categoria. NÃO sobrescrever:
                //  - CategoryId: a category cadastrada do usuário (vira padrão p/ o relatório)
                //  - PluggyCategoryId: a categoria nativa Pluggy — continua sendo atualizada em
                //    SyncTransactionAsync p/ replicar no cartão quando o Pluggy reclassifica.

                try {
                // A category is stored only if it belongs to this user; an unknown id or one from
                // another user is ignored without error, leaving the previous CategoryId in place.
                if (request.CategoriaId > 0)
                {
                    var CategoryExists = await _context.Categorias.AnyAsync(c => c.CategoriaId == request.CategoriaId && c.UsuarioId == usuarioId);
                    if (CategoryExists)
                        pluggyTx.CategoryId = request.CategoriaId;
                }

                // Set standardized Description from mapping
                var descPadronizada = OpenFinanceDescriptionMapper.MapToStandardDescription(pluggyTx);
                if (!string.IsNullOrEmpty(descPadronizada))
                    pluggyTx.Description = descPadronizada;
                } catch (Exception exCatch) {
                    _logger.LogError(exCatch, "[PLUGGY_TX] FAIL STEP1b (category match)");
                    throw;
                }

                // Create the NorsaRo transaction + maybe verify the separate account.
                Dictionary<string, bool>? linkWarnings = null;
                Dictionary<string, string>? linkDiagnostics = null;
                try
                {
                    var (warnings, diagnostics) = await ExecutarVinculacaoDuplicataAsync(
                        usuarioId, pluggyTx, request.ContaId, pluggyTx.Description, alsoVerifyAccount: request.VerifyAccount);
                    if (warnings.Count > 0)
                        linkWarnings = warnings;
                    if (diagnostics.Count > 0)
                        linkDiagnostics = diagnostics;
                }
                catch (Exception bridgeEx)
                {
                    _logger.LogError(bridgeEx, "[PLUGGY] Failed creating NorsaRo tx bridge for tx {TxId}", request.PluggyTransactionId);
                    // Unlike /confirm, a linking failure is rethrown and reaches the outer handler
                    // as a 500.
                    throw;
                }

                return Ok(new { success = true, humanMessage = TraduzirMensagemLancamento(linkWarnings, null), verified = request.VerifyAccount, warnings = linkWarnings, diagnostics = linkDiagnostics });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error linking transaction {TxId} to account {AccountId}", request.PluggyTransactionId, request.ContaId);
                return StatusCode(500, "Erro ao vincular transação à conta");
            }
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

        /// <summary>
        /// Retroactively reconcile a transaction as a bank transfer (user visual action).
        /// Doesn't perform bank-level checking. Just pure UI matching with "Reconciled" category.
        /// </summary>
        [HttpPost("reconcile-transfer")]
        public async Task<IActionResult> ReconcileTransfer([FromBody] PluggyReconcileTransferDTO request)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId == 0)
                return Unauthorized();

            try
            {
                _logger.LogInformation(
                    "[PLUGGY] RECONCILE: txId={TxId}, targetAccount={Target}, allowCreate={AllowCreate}, user={UserId}",
                    request.PluggyTransactionId,
                    request.TargetAccountId?.ToString() ?? "NULL",
                    request.AllowCreate,
                    usuarioId);

                var (success, message, details, createdTxId, conflict) = await _transferDetection.ReconcileManualAsync(
                    usuarioId,
                    request.PluggyTransactionId,
                    request.TargetAccountId,
                    request.AllowCreate);

                if (conflict)
                    return Conflict(new { success = false, message, createCandidate = details });

                if (!success)
                    return NotFound(new { success = false, message });

                return Ok(new
                {
                    success = true,
                    message,
                    accountName = details?.AccountName,
                    pairTransactionId = details?.MatchedTransaction.PluggyTransactionId,
                    createdTransactionId = createdTxId
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[PLUGGY] Error reconciling transaction {TxId}", request.PluggyTransactionId);
                return StatusCode(500, "Erro ao conciliar transação");
            }
        }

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
    }
}
