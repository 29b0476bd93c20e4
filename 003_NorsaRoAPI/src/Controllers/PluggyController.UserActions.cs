using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// Dispensa a sugestão de transferência interna para esse par de transações.
    /// Marca AMBAS as pernas como NotTransferSuggestion — débito e crédito de uma
    /// transferência entre contas próprias são aceitos como um atomo (mesma decisão,
    /// mesma resposta visual no banner).
    /// </summary>
    [HttpPost("dismiss-transfer-suggestion")]
    public async Task<IActionResult> DismissTransferSuggestion([FromBody] DismissTransferSuggestionRequest request)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        // Both legs are filtered by UsuarioId, so ids belonging to another user are silently
        // ignored instead of dismissed.
        var txs = await _context.PluggyTransactions
            .Where(t => t.UsuarioId == usuarioId
                && (t.PluggyTransactionId == request.DebitTransactionId
                    || t.PluggyTransactionId == request.CreditTransactionId))
            .ToListAsync();

        // NotFound only when neither leg exists; if only one leg is found, that single leg is
        // still dismissed and dismissedCount reports 1.
        if (txs.Count == 0) return NotFound();

        foreach (var tx in txs) tx.NotTransferSuggestion = true;
        await _context.SaveChangesAsync();

        return Ok(new { success = true, dismissedCount = txs.Count });
    }

    /// <summary>
    /// Dispensa a sugestão de pagamento de fatura para uma transação DEBIT única.
    /// Diferente de transferência (que dispensa o par), fatura é decisão por transação:
    /// o usuário pode aceitar a fatura A mas dispensar a fatura B em outro card, e a
    /// transferência TAB→Itaú entre as duas contas continua sugerida normalmente.
    /// </summary>
    [HttpPost("dismiss-bill-payment-suggestion")]
    public async Task<IActionResult> DismissBillPaymentSuggestion([FromBody] DismissBillPaymentSuggestionRequest request)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        // Filtering by UsuarioId means another user's transaction id returns NotFound rather than
        // revealing that it exists.
        var tx = await _context.PluggyTransactions
            .FirstOrDefaultAsync(t => t.UsuarioId == usuarioId
                && t.PluggyTransactionId == request.PluggyTransactionId);

        if (tx == null) return NotFound();

        tx.NotBillPayment = true;
        await _context.SaveChangesAsync();

        return Ok(new { success = true });
    }

    /// <summary>
    /// Cria automaticamente uma conta para um mapeamento de conta específico.
    /// Mapeia o tipo de conta do Pluggy para o tipo de conta do NorsaRo.
    /// Usa o banco da conexão Pluggy (preenchido automaticamente via ConnectorName).
    /// </summary>
    [HttpPost("auto-create-account")]
    public async Task<IActionResult> AutoCreateAccount([FromBody] PluggyAutoCreateAccountDTO request)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        try
        {
            var mapping = await _context.PluggyAccountMappings
                .Include(m => m.PluggyConnection)
                .FirstOrDefaultAsync(m => m.PluggyAccountMappingId == request.PluggyAccountMappingId
                    && m.UsuarioId == usuarioId);

            if (mapping == null)
                return NotFound("Mapeamento não encontrado");

            var connection = mapping.PluggyConnection;
            if (connection == null)
                return BadRequest("Conexão não encontrada para este mapeamento");

            // A null BancoId is treated like 0, meaning "bank not yet known", so both cases go
            // through the connector lookup below.
            var bancoId = connection.BancoId ?? (short)0;

            if (bancoId == 0)
            {
                // Tentar descobrir BancoId pelo connectorId de CONTA primeiro.
                var banco = await _context.Bancos
                    .FirstOrDefaultAsync(b => b.PluggyConnectorId == connection.PluggyConnectorId
                                           || b.PluggyConnectorIdPJ == connection.PluggyConnectorId);
                if (banco != null)
                {
                    bancoId = banco.BancoId;
                    // This only changes the tracked entity; it is persisted when something later
                    // in the request calls SaveChangesAsync, and otherwise the lookup runs again
                    // next time.
                    connection.BancoId = bancoId; // Salva para próximas vezes
                }
                else
                {
                    return BadRequest("Banco não mapeado. Conecte o banco novamente ou mapeie manualmente.");
                }
            }

            // The fallback "Banco" covers a BancoId that no longer has a row, so the created
            // account still gets a display name.
            var bancoNome = await _context.Bancos
                .Where(b => b.BancoId == bancoId)
                .Select(b => b.BancoNome)
                .FirstOrDefaultAsync() ?? "Banco";

            // Checar acesso Pluggy (trial vs premium)
            // Premium requires an active BillUsuario, an active Bill, and an expiration that is
            // either absent or still in the future; a null ExpirationDate counts as no expiry.
            var (accessType, limits, isPremium) = await PlanoETetosAsync(usuarioId);

            // The internal call decides creation against the trial/premium access type and the
            // limits; on failure, error is non-null and contaCriada is null, which the
            // null-forgiving operators below depend on.
            var (created, error, contaCriada, currentCount) = await AutoCreateAccountInternalAsync(mapping, usuarioId, bancoId, bancoNome, isPremium, accessType, limits);

            if (!created)
            {
                // FASE E (Coverage Hub): BadRequest enriquecido com bloqueio estruturado
                // (status, trialEndsAt, recovery sugerido) para FE renderizar CallbackCard
                // tipado sem parser de strings exóticas.
                var blocked = DescreverBloqueio(mapping, error!, accessType);
                // The plan hint is appended only when the block can be lifted by subscribing, so
                // trial-limit blocks tell the user that subscribers have no cap.
                var fullMessage = blocked.MotivoTexto +
                    (blocked.ResolvePorPlano ? " Assinantes acompanham quantas quiserem." : "");
                // message keeps the raw internal error code for the client, while fullMessage is
                // the readable text and blocked is the structured object the frontend renders.
                return BadRequest(new { message = error, fullMessage, blocked });
            }

            return Ok(new
            {
                success = true,
                conta = new
                {
                    contaId = contaCriada!.ContaId,
                    contaDes = contaCriada.ContaDes,
                    contaTipo = contaCriada.ContaTipo,
                    bancoId = contaCriada.BancoId,
                    bancoNome,
                    contaNum = contaCriada.ContaNum,
                    contaSaldoAtual = contaCriada.ContaSaldoAtual
                },
                pluggyAccountMappingId = mapping.PluggyAccountMappingId,
                currentAccountCount = currentCount
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY] Error auto-creating account for mapping {MappingId}", request.PluggyAccountMappingId);
            return StatusCode(500, "Erro ao criar conta automaticamente");
        }
    }

    /// <summary>
    /// Kept as a private wrapper so the endpoint and other controller code share the service's
    /// mapping logic.
    /// </summary>
    private Task<PluggyCategoryMappingResultDTO> AutoCreateCategoryMappingsInternalAsync(short usuarioId)
        => _autoConfirmService.AutoCreateCategoryMappingsInternalAsync(usuarioId);

    [HttpPost("auto-create-category-mappings")]
    public async Task<IActionResult> AutoCreateCategoryMappings()
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();
        try
        {
            var result = await AutoCreateCategoryMappingsInternalAsync(usuarioId);
            _logger.LogInformation(
                "[PLUGGY] Auto-created category mappings for user {UserId}: Mapped={Mapped}, Created={Created}, Skipped={Skipped}",
                usuarioId,
                result.Mapped,
                result.Created,
                result.Skipped);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY] Error auto-creating category mappings for user {UserId}", usuarioId);
            return StatusCode(500, "Erro ao criar mapeamentos de categorias");
        }
    }

    [HttpPost("auto-confirm-transactions")]
    public async Task<IActionResult> AutoConfirmTransactions()
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        try
        {
            var result = await _autoConfirmService.AutoConfirmAllPendingAsync(usuarioId);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY] Error auto-confirming transactions for user {UserId}", usuarioId);
            return StatusCode(500, "Erro ao auto-confirmar transações");
        }
    }

    [HttpGet("preferences")]
    public async Task<IActionResult> GetPreferences()
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        var user = await _context.Usuarios.FindAsync(usuarioId);
        if (user == null) return NotFound();

        return Ok(new PluggyPreferencesDTO
        {
            AutoCreateAccounts = user.PluggyAutoCreateAccounts,
            AutoCategorizeTx = user.PluggyAutoCategorizeTx
        });
    }

    [HttpPost("preferences")]
    public async Task<IActionResult> SavePreferences([FromBody] PluggyPreferencesDTO request)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        var user = await _context.Usuarios.FindAsync(usuarioId);
        if (user == null) return NotFound();

        user.PluggyAutoCreateAccounts = request.AutoCreateAccounts;
        user.PluggyAutoCategorizeTx = request.AutoCategorizeTx;
        await _context.SaveChangesAsync();

        return Ok(new { success = true });
    }

    [HttpPost("disconnect")]
    public async Task<IActionResult> Disconnect(
        [FromBody] PluggyDisconnectDTO request,
        [FromServices] IPluggyConnectionCleaner cleaner,
        CancellationToken ct)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        // The null-conditional makes a null body compare as false, so it passes this check and the
        // query below dereferences request directly; only a non-null body with an id of zero or
        // less is rejected here.
        if (request?.PluggyConnectionId <= 0)
            return BadRequest("PluggyConnectionId invalido");

        try
        {
            // Ownership is checked before the cleaner runs because the cleaner receives the
            // connection id directly and could otherwise act on another user's connection.
            var belongsToUser = await _context.PluggyConnections
                .AnyAsync(c => c.PluggyConnectionId == request.PluggyConnectionId &&
                              c.UsuarioId == usuarioId, ct);

            if (!belongsToUser)
                return NotFound();

            var result = await cleaner.CleanupConnectionAsync(
                usuarioId,
                request.PluggyConnectionId,
                "USER_DISCONNECT",
                ct);

            // Only one Pluggy item is deleted per connection, so the log reads "1/1" on success
            // and "0/1" when the remote delete failed even though local rows were removed.
            await LogUsageAsync(
                usuarioId,
                "DISCONNECT",
                $"Conexao {request.PluggyConnectionId} removida (Pluggy DELETE: {result.DeletedPluggyItems}/1, " +
                $"maps: {result.LocalAccountMappingsRemoved}, tx: {result.LocalTransactionsRemoved}, " +
                $"contas zeradas: {result.ContasReferencesCleared})");

            return Ok(new
            {
                success = true,
                pluggyDeleted = result.DeletedPluggyItems == 1,
                pluggyFailedItemIds = result.FailedPluggyItemIds
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[PLUGGY] Error disconnecting (user={UsuarioId}, conn={ConnId})",
                usuarioId, request?.PluggyConnectionId);
            return StatusCode(500, "Erro ao remover conexao");
        }
    }

    [HttpPost("sync")]
    public async Task<IActionResult> ForceSync([FromBody] PluggySyncRequestDTO request)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        try
        {
            // Only ACTIVE connections can be force-synced; a connection in any other status
            // returns NotFound, the same as a foreign or missing one.
            var conn = await _context.PluggyConnections
                .FirstOrDefaultAsync(c => c.PluggyConnectionId == request.PluggyConnectionId &&
                                         c.UsuarioId == usuarioId && c.Status == "ACTIVE");
            if (conn == null) return NotFound();

            var imported = await SyncTransactionsInternalAsync(conn);

            // Auto-confirm default: forcar sync deve
            // terminar com categorias prontas, nao com nomes brutos esperando revisao.
            // NotCategorized continua opcional (usuario abre aba e deleta se quiser) —
            // mas o que ja bate os mapeamentos vira transacao final sem qualquer clique.
            int autoConfirmed = 0;
            // Auto-confirm is skipped when nothing new was imported, which also avoids loading the
            // user on empty syncs.
            if (imported > 0)
            {
                var user = await _context.Usuarios.FindAsync(usuarioId);
                // Comparing with true treats a missing user the same as a disabled preference.
                if (user?.PluggyAutoCategorizeTx == true)
                {
                    // An auto-confirm failure is only logged, so the sync still returns success
                    // and autoConfirmed stays 0.
                    try
                    {
                        var result = await _autoConfirmService.AutoConfirmAllPendingAsync(usuarioId);
                        autoConfirmed = result.Confirmed;
                        _logger.LogInformation(
                            "[PLUGGY] ForceSync auto-confirmed {Confirmed} for user {UserId}",
                            autoConfirmed, usuarioId);
                    }
                    catch (Exception acEx)
                    {
                        _logger.LogError(acEx,
                            "[PLUGGY] ForceSync auto-confirm failed for user {UserId}", usuarioId);
                    }
                }
            }

            if (_audit.IsEnabled)
            {
                // The details JSON is built by interpolation; this works because every value
                // inserted is numeric.
                await _audit.LogBatchAsync(
                    source: "PLUGGY",
                    operation: "FORCE_SYNC",
                    usuarioId: usuarioId,
                    itemCount: imported,
                    status: "OK",
                    detailJson: $"{{\"connId\":{request.PluggyConnectionId},\"imported\":{imported},\"autoConfirmed\":{autoConfirmed}}}");
            }

            return Ok(new { success = true, imported, autoConfirmed });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY] Error forcing sync");
            if (_audit.IsEnabled)
            {
                await _audit.LogErrorAsync(
                    source: "PLUGGY",
                    operation: "FORCE_SYNC",
                    ex: ex,
                    usuarioId: usuarioId,
                    entityType: "PluggyConnection",
                    entityId: request?.PluggyConnectionId,
                    detailJson: $"{{\"connId\":{request?.PluggyConnectionId}}}");
            }
            return StatusCode(500, "Erro ao sincronizar");
        }
    }

    /// <summary>
    /// Prévia do import de histórico (Fase 1) — chama a Pluggy, mapeia para Transacoes,
    /// classifica recorrências mas NÃO persiste nada. Frontend mostra itens com
    /// checkbox de recorrências + lista de transações individuais para que o
    /// usuário defina antes de Fase 2 efetivar o import.
    /// </summary>
    [HttpPost("preview-history")]
    public async Task<IActionResult> PreviewHistory([FromBody] PluggyHistoryRequestDTO request)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        try
        {
            var result = await _historyImporter.PreviewAsync(usuarioId, request.ConnectionId, request.Days);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (ArgumentOutOfRangeException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY-HIST] PreviewHistory falhou conn={ConnId} days={Days}",
                request?.ConnectionId, request?.Days);
            return StatusCode(500, new { message = "Erro ao gerar prévia do histórico" });
        }
    }

    /// <summary>
    /// Efetiva o import de histórico de uma conexão Pluggy. Primeiro sync do
    /// usuário que vai puxar até <paramref name="request.Days"/> de transações
    /// passadas (default 365). Cada Transacoes criada carrega IsHistoric=true para
    /// que o frontend filtre e o empty-state não confunda novos sync de janela
    /// curta com import pesado.
    /// </summary>
    [HttpPost("import-history")]
    public async Task<IActionResult> ImportHistory([FromBody] PluggyHistoryRequestDTO request)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        try
        {
            // Import is meant as a one-time operation; a connection that already has transactions
            // makes the importer throw InvalidOperationException, which is mapped to 409 below.
            var result = await _historyImporter.ImportAsync(usuarioId, request.ConnectionId, request.Days);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            // Conexão já tem transações (já foi sincronizada). Conflict semântico
            // ao invés de BadRequest porque o problema é estado, não request.
            return Conflict(new { message = ex.Message });
        }
        catch (ArgumentOutOfRangeException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (Exception ex)
        {
            // The null-conditionals keep the log call from throwing when the body was null and the
            // importer failed on it.
            _logger.LogError(ex, "[PLUGGY-HIST] ImportHistory falhou conn={ConnId} days={Days}",
                request?.ConnectionId, request?.Days);
            return StatusCode(500, new { message = "Erro ao importar histórico" });
        }
    }


    /// <summary>
    /// Loga em AppLog/AppLogVolume quando o frontend detecta que alguma parte do
    /// fluxo Pluggy API caiu e teve que cair no fallback de WebView (caso típico:
    /// desktop, onde hooks.initiate não consegue abrir termos do consent na mesma
    /// window por X-Frame-Options). Métrica reusa AppLog como Warn — agrupa por
    /// ConnectorName + Stage para analytics de qual banco/ponto pega vs qual falha.
    ///
    /// Best-effort, swallow. Backend incluso no log o connectorName que o cliente
    /// passar e dados suficientes para rastrear por usuário.
    /// </summary>
    [HttpPost("log-client-issue")]
    public async Task<IActionResult> LogClientIssue([FromBody] PluggyClientIssueRequestDTO request)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        try
        {
            // When audit is disabled, nothing is recorded and the endpoint still answers ok, so
            // clients never see whether logging happened.
            if (_audit.IsEnabled)
            {
                // The User-Agent comes from the request header rather than the body, so it
                // reflects the actual caller regardless of what the client reports.
                var detalhes = JsonSerializer.Serialize(new
                {
                    connectionId = request?.ConnectionId,
                    bankName = request?.BankName,
                    stage = request?.Stage,
                    httpStatus = request?.HttpStatus,
                    durationMs = request?.DurationMs,
                    clientUserAgent = Request.Headers.UserAgent.ToString(),
                });
                await _audit.LogWarnAsync(
                    source: "PLUGGY",
                    operation: "CLIENT_SYNC_FALLBACK",
                    message: request?.Message ?? "client reported sync issue",
                    usuarioId: usuarioId,
                    detailJson: detalhes);
            }
        }
        catch (Exception ex)
        {
            // Audit nunca pode derrubar o caller — log local apenas.
            _logger.LogWarning(ex, "[PLUGGY] LogClientIssue swallowed audit failure");
        }

        // This always returns 200 so the client's fallback flow never depends on the report
        // succeeding.
        return Ok(new { ok = true });
    }
}
