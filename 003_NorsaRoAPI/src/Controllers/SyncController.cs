using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Diagnostics;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;
using NorsaRo.API.Services.Conversao;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public partial class SyncController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly ILogger<SyncController> _logger;
    private readonly JsonSerializerOptions _jsonOptions;
    // Observabilidade: captura falhas de push/pull como AppLog → aparecem na tela Logs (BI).
    private readonly IAppAuditLogger _audit;
    // Contas compartilhadas (v1.0.6): resolve quais ContaIds o usuario enxerga (owner+membros aceitos)
    // e filtra contas/lancamentos do PULL por essa lista.
    private readonly ISharedAccountResolver _sharedResolver;
    private readonly IEntitlementService _entitlements;
    private readonly IFaturaEscritaGuard _faturaGuard;

    // Range do DATETIME do SQL Server: datas anteriores ao minimo viram fallback (ou null).
    private static readonly DateTime SqlDateTimeMin = new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
    /// <summary>
    /// Dates before 1753-01-01 fall outside SQL Server DATETIME and would make the insert fail.
    /// They are replaced by the fallback, or by the current time when there is no fallback.
    /// </summary>
    private static DateTime SqlSafeDate(DateTime dt, DateTime? fallback = null)
        => dt < SqlDateTimeMin ? (fallback ?? DateTimeHelper.Now) : dt;
    /// <summary>
    /// Out-of-range dates become null instead of a substitute date.
    /// </summary>
    private static DateTime? SqlSafeDateNullable(DateTime? dt)
        => dt.HasValue && dt.Value < SqlDateTimeMin ? null : dt;

    public SyncController(AlvaVanContext context, ILogger<SyncController> logger, IAppAuditLogger audit, ISharedAccountResolver sharedResolver, IEntitlementService entitlements, IFaturaEscritaGuard faturaGuard)
    {
        _context = context;
        _logger = logger;
        _audit = audit;
        _sharedResolver = sharedResolver;
        _entitlements = entitlements;
        _faturaGuard = faturaGuard;
        // Clients may send numbers as strings and dates in several formats. These options and
        // converters let both bind without a 400.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
        };
        _jsonOptions.Converters.Add(new FlexibleDateTimeConverter());
        _jsonOptions.Converters.Add(new FlexibleNullableDateTimeConverter());
    }

    /// <summary>
    /// Lê headers de metadados do cliente que podem não estar no body do request.
    /// Cliente manda X-App-Platform/X-Platform + X-App-Version em todo request.
    /// </summary>
    private (string? platform, string? clientVersion) ReadClientHeaders()
    {
        string? platform = null;
        // X-App-Platform takes precedence. X-Platform is read only when the first header is
        // absent.
        if (Request.Headers.TryGetValue("X-App-Platform", out var appPlatformHeader)) platform = appPlatformHeader.ToString();
        else if (Request.Headers.TryGetValue("X-Platform", out var platformHeader)) platform = platformHeader.ToString();
        string? clientVersion = Request.Headers.TryGetValue("X-App-Version", out var v) ? v.ToString() : null;
        return (platform, clientVersion);
    }

    /// <summary>
    /// Pega o UsuarioId do JWT (claim emitida por AuthService.GenerateJwtToken).
    /// Retorna 0 se claim ausente — caller deve responder 401.
    /// </summary>
    private short GetJwtUsuarioId()
    {
        var claim = User?.FindFirst("UsuarioId")?.Value;
        return short.TryParse(claim, out var id) ? id : (short)0;
    }

    [HttpPost("push")]
    public async Task<ActionResult<SyncPushResponse>> PushChanges([FromBody] SyncPushRequest request)
    {
        var pushStarted = Stopwatch.StartNew();
        var (platform, clientVersion) = ReadClientHeaders();

        // SEC: UsuarioId do body DEVE bater com o do JWT. Sem isso, qualquer cliente
        // autenticado podia impersonar outro usuário passando UsuarioId na rota.
        var jwtUsuarioId = GetJwtUsuarioId();
        // A missing claim, or one that isn't a short, gives 0. So 0 can never be a valid user id
        // here.
        if (jwtUsuarioId == 0)
            return Unauthorized("Missing UsuarioId claim");
        // The body's UsuarioId must match the token's. Every later read and write is scoped to
        // this id.
        if (request.UsuarioId != jwtUsuarioId)
        {
            _logger.LogWarning(
                "[SYNC PUSH] UsuarioId mismatch: body={Body}, jwt={Jwt}",
                request.UsuarioId, jwtUsuarioId);
            return Forbid();
        }

        var response = new SyncPushResponse
        {
            Success = true,
            ProcessedCount = 0,
            FailedCount = 0,
            Errors = new List<SyncError>(),
            ServerTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        // This dereferences request.Changes, so a null Changes list throws before any processing
        // happens.
        _logger.LogInformation($"[SYNC PUSH] Receiving {request.Changes.Count} changes from user {request.UsuarioId}");

        // Verify user exists
        var usuario = await _context.Usuarios.FindAsync(request.UsuarioId);
        if (usuario == null)
            return Unauthorized("User not found");

        // Telemetria de versão (headers preferencialmente; fallback body legado).
        await UpdateUserTelemetry(usuario);
        // DESDUP: rajadas (bulk / undo curto / replay offline) mandam várias versões
        // do MESMO par (EntityType, EntityId). Mantém só a de timestamp MAIS RECENTE
        // (last-write-wins), reduzindo I/O sem mudar o estado final.
        var latestChanges = request.Changes
            .GroupBy(c => (c.EntityType, c.EntityId))
            .Select(g => g.OrderByDescending(c => c.Timestamp).First())
            .ToList();

        // Definir prioridade de processamento de entidades para respeitar FKs
        // Catálogos (Categoria, SubCategoria, Conta, Banco) devem ser processados ANTES das suas dependentes
        var entityPriority = new Dictionary<string, int>
        {
            { "Categoria", 1 },              // ⬅️ Catálogo base
            { "SubCategoria", 2 },           // ⬅️ Depende de Categoria
            { "Conta", 1 },                  // ⬅️ Catálogo base
            { "Planejamento", 3 },           // ⬅️ Depende de Categoria/SubCategoria
            { "PlanejamentoCategoria", 4 },  // ⬅️ Depende de Planejamento/Categoria
            { "PlanejamentoSubCategoria", 5 },// ⬅️ Depende de PlanejamentoCategoria
            { "Movimentacao", 3 },           // ⬅️ Depende de Categoria/SubCategoria/Conta
            { "Meta", 3 },                   // ⬅️ Depende de Banco
            { "MetaDeposito", 4 },           // ⬅️ Depende de Meta
            { "CarneLeoMensal", 3 },         // ⬅️ Carnê-Leão mensal -- deps: Conta (opcional)
            { "CarneLeoDeducaoVinculo", 4 }  // ⬅️ Vínculo -- deps: CarneLeoMensal + Movimentacao
        };

        // Order is: every insert and update first, then the deletes. Inserts and updates go by
        // ascending priority so parents exist before children. Deletes negate the priority so
        // children go before parents. For example, MetaDeposito (4) is deleted before Meta (3),
        // because -4 sorts before -3. A type missing from the dictionary gets 10: last among
        // inserts and first among deletes.
        var orderedChanges = latestChanges
            .OrderBy(c => c.Action == "DELETE" ? 1 : 0)  // ⬅️ INSERT/UPDATE sempre antes de DELETE!
            .ThenBy(c => c.Action == "DELETE" ?
                -entityPriority.GetValueOrDefault(c.EntityType, 10) :  // ⬅️ Deletes em ordem reversa
                entityPriority.GetValueOrDefault(c.EntityType, 10))    // ⬅️ Inserts/Updates em ordem direta
            .ToList();

        _logger.LogInformation($"[SYNC PUSH] Grouped {request.Changes.Count} changes into {orderedChanges.Count} unique entities");

        // ProcessChange and its helpers share these per-request collections through
        // HttpContext.Items, so they must be created before the loop. SyncDiscarded is read back
        // after the loop to fill response.Discarded.
        HttpContext.Items["SyncCatIdMap"] = new Dictionary<int, short>();
        HttpContext.Items["SyncDiscarded"] = new List<DiscardedEntity>();

        // Captura falhas de cada item (exceção anterior não era logada em lugar nenhum).
        foreach (var change in orderedChanges)
        {
            try
            {
                // Each item is saved on its own. A failure rolls back only that item, and the rest
                // of the batch still runs. Items that succeeded earlier stay committed even when a
                // later one fails.
                await ProcessChange(change, request.UsuarioId);
                await _context.SaveChangesAsync();
                // Sucesso POR item nao grava AppLog (a aba Logs mostra so autenticacao).
                // So falha -> envio continua, mas os pendentes aparecem no BI.
                response.ProcessedCount++;
            }
            catch (Exception ex)
            {
                // Clearing the tracker drops the failed item's pending entities. Without this, the
                // next item's SaveChangesAsync would try to write them again and fail as well. Any
                // entity loaded earlier and still tracked, such as the Usuario, is detached here
                // too.
                _context.ChangeTracker.Clear();    // ⬅️ Clear ALWAYS

                // Retry do cliente: entidade já gravada com o mesmo SyncId.
                // Se for um retry idempotente, confirma como sucesso em vez de falhar.
                var isBenignRetry = await IsBenignDuplicateRetryAsync(ex, change, request.UsuarioId);
                if (isBenignRetry) {
                    response.ProcessedCount++;
                    _logger.LogDebug(
                        "[SYNC PUSH] Silenced idempotent retry for {Type}#{Id} (already saved with same SyncId)",
                        change.EntityType, change.EntityId);
                    continue;
                }

                // A single real failure marks the whole response as Success = false. The other
                // items are still processed and counted.
                response.Success = false;
                response.FailedCount++;
                var msg = ex.Message;
                // The whole InnerException chain is joined into the message, because EF wraps
                // database errors and the outer message alone rarely names the constraint. For
                // example, "outer | inner | innermost".
                for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                    msg += " | " + inner.Message;
                response.Errors.Add(new SyncError
                {
                    EntityType = change.EntityType,
                    EntityId = change.EntityId,
                    ErrorMessage = msg,
                });
                _logger.LogError(ex, "[SYNC PUSH] Error processing/saving " + change.EntityType + " ID=" + change.EntityId);

                // Captura de stack/payload → aparece nos Logs do BI (antes
                // so ia pro response do item).
                if (_audit.IsEnabled)
                {
                    // EntityId is a string. Ids that don't parse as long are logged with a null
                    // entity id instead of failing the audit call.
                    long? logEntityId = long.TryParse(change.EntityId, out var parsedEntityId) ? parsedEntityId : null;
                    await _audit.LogErrorAsync("SYNC", "PUSH_ITEM", ex, request.UsuarioId,
                        change.EntityType, logEntityId,
                        change.Action, change.Payload, GetCorrelationId());
                }
            }
        }

        // Entidades descartadas durante o processamento voltam ao cliente para limpeza local.
        if (HttpContext.Items["SyncDiscarded"] is List<DiscardedEntity> discarded && discarded.Count > 0)
        {
            response.Discarded = discarded;
            _logger.LogInformation($"[SYNC PUSH] Returning {discarded.Count} discarded entities for client cleanup");
        }

        _logger.LogInformation($"[SYNC PUSH] Processed: {response.ProcessedCount}, Failed: {response.FailedCount}");

        // Um sumário de 1 linha por batch (volume controlado): ok / total / tempo.
        pushStarted.Stop();
        if (_audit.IsEnabled)
        {
            await _audit.LogBatchAsync(
                source: "SYNC",
                operation: "PUSH_BATCH",
                usuarioId: request.UsuarioId,
                durationMs: (int)pushStarted.ElapsedMilliseconds,
                itemCount: orderedChanges.Count,
                status: response.Success ? "OK" : "ERROR",
                serverTimestampOut: response.ServerTimestamp,
                platform: platform,
                clientVersion: clientVersion,
                detailJson: $"{{\"received\":{request.Changes.Count},\"unique\":{orderedChanges.Count},\"processed\":{response.ProcessedCount},\"failed\":{response.FailedCount}}}",
                errorMessage: response.Errors.Count > 0 ? string.Join(" | ", response.Errors.Select(e => $"{e.EntityType}#{e.EntityId}: {e.ErrorMessage}")) : null,
                correlationId: GetCorrelationId());
        }

        return Ok(response);
    }

    [HttpPost("pull")]
    public async Task<ActionResult<SyncPullResponse>> PullChanges([FromBody] SyncPullRequest request)
    {
        var pullStarted = Stopwatch.StartNew();
        var (platform, clientVersion) = ReadClientHeaders();
        var jwtUsuarioId = GetJwtUsuarioId();
        if (jwtUsuarioId == 0)
            return Unauthorized("Missing UsuarioId claim");
        if (request.UsuarioId != jwtUsuarioId)
        {
            _logger.LogWarning("[SYNC PULL] UsuarioId mismatch: body={Body}, jwt={Jwt}", request.UsuarioId, jwtUsuarioId);
            return Forbid();
        }

        // A missing timestamp counts as 0, which means a full sync (IsFullSync).
        var lastSync = request.LastSyncTimestamp ?? 0;
        var usuarioId = request.UsuarioId;

        // Validar usuário. Antes de query de contas/categorias — usuário sem row aqui
        // (conta excluída) faz GetContasChanges retornar vazio; client finaliza PULL como
        // sucesso e o usuário nunca vê feedback. Retornar 401 para o client deslogar e
        // mostrar a LoginScreen com a mensagem.
        var usuario = await _context.Usuarios.FindAsync(usuarioId);
        if (usuario == null)
        {
            _logger.LogWarning($"[SYNC PULL] User {usuarioId} not found (account deleted). Returning 401.");
            return Unauthorized(new { message = "Conta não encontrada. Sua sessão foi encerrada." });
        }

        // Telemetria de versão do app — preferencialmente via headers, que são
        // lidos corretamente sem depender do model binder do PullChanges (que
        // antes engolia X-App-Version e gravava NULL no banco).
        if (Request.Headers.ContainsKey("X-App-Version"))
        {
            // Usuarios.FindAsync returns the already-tracked instance, so this is the same object
            // as usuario.
            var usuarioUpd = await _context.Usuarios.FindAsync(usuarioId);
            if (usuarioUpd != null) await UpdateUserTelemetry(usuarioUpd);
        }

        _logger.LogInformation($"[SYNC PULL] User {usuarioId} requesting changes since {lastSync}");

        // ServerTimestamp is taken before any queries run. If the client stores it as its next
        // lastSync, rows changed during this pull are sent again next time rather than missed.
        var response = new SyncPullResponse
        {
            ServerTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            IsFullSync = lastSync == 0
        };

        // Contas compartilhadas: ContaIds visiveis ao usuario (owner + membro aceito).
        // O filtro de contas/filhas so e aplicado para clientes que suportam.
        var shareOn = request.SupportsSharedAccounts && _sharedResolver.Enabled;
        var sharedKeys = shareOn
            ? (await _sharedResolver.GetSharedKeysAsync(usuarioId, false)).ToList()
            : new List<long>();

        // Fetch data based on lastSync timestamp (or all if lastSync=0) + shared accounts
        response.Usuarios = await GetUsuarioServerChanges(usuarioId);
        response.Bancos = await GetAll(lastSync);
        response.Contas = await GetContasChanges(usuarioId, lastSync, sharedKeys);
        response.Categorias = await GetCategoriasChanges(usuarioId, lastSync);
        response.SubCategorias = await GetSubCategoriasChanges(usuarioId, lastSync);
        response.Movimentacoes = await GetMovimentacoesChanges(lastSync, usuarioId, sharedKeys);
        response.Planejamentos = await GetPlanejamentoServerChanges(usuarioId, lastSync);
        response.PlanejamentoCategorias = await GetPlanejamentoCategoriasAsync(usuarioId);
        response.PlanejamentoSubCategorias = await GetPlanejamentoSubCategoriasAsync(usuarioId);
        response.ContasCredito = await GetContasCreditoChanges(usuarioId, lastSync);
        response.Alertas = await GetAlertasChanges(usuarioId, lastSync);
        response.ConfiguracoesAlerta = await GetConfiguracoesAlertaChanges(usuarioId, lastSync);
        response.Metas = await GetMetasAfter(usuarioId, lastSync);
        response.MetaDepositos = await GetMetaDepositosChanges(usuarioId, lastSync);
        response.CategorizacaoRegras = await GetCategorizacaoRegrasChanges(usuarioId, lastSync);
        response.InvestimentoProdutoRegras = await GetInvestimentoProdutoRegrasChanges(lastSync);
        response.InvestimentoTaxasReferencia = await GetInvestimentoTaxasReferenciaChanges(lastSync);
        response.IRPFTabelaProgressiva = await GetIRPFTabelaProgressivaChanges(lastSync);
        response.CarneLeoMensal = await GetCarneLeoMensalChanges(usuarioId, lastSync);
        response.CarneLeoDeducaoVinculos = await GetCarneLeoDeducaoVinculo(usuarioId, lastSync);

        // Contas compartilhadas: compartilhamentos e Movimentacao_Autoria (quem lancou)
        // so trafegam para clientes que trazem o flag.
        if (shareOn)
        {
            response.ContaCompartilhamentos = await DownloadContaCompartilhamentosAsync(usuarioId, lastSync);
            response.MovimentacaoAutorias = await GetAutoriasCompartilhadas(lastSync, sharedKeys);
        }

        _logger.LogInformation($"[SYNC PULL] Sending {response.Categorias?.Count ?? 0} categorias, {response.Movimentacoes?.Count ?? 0} movimentacoes, {response.Alertas?.Count ?? 0} alertas, {response.CategorizacaoRegras?.Count ?? 0} regras");

        // Sumário de 1 linha do PULL — quanto foi enviado na resposta.
        pullStarted.Stop();
        if (_audit.IsEnabled)
        {
            // This total covers only seven of the collections in the response. The reference
            // tables and the other lists are not included.
            var totalItems = (response.Movimentacoes?.Count ?? 0) + (response.Categorias?.Count ?? 0)
                + (response.SubCategorias?.Count ?? 0) + (response.Contas?.Count ?? 0)
                + (response.Planejamentos?.Count ?? 0) + (response.Metas?.Count ?? 0)
                + (response.Alertas?.Count ?? 0);
            await _audit.LogBatchAsync(
                source: "SYNC",
                operation: "PULL",
                usuarioId: usuarioId,
                durationMs: (int)pullStarted.ElapsedMilliseconds,
                itemCount: totalItems,
                status: "OK",
                lastSyncIn: lastSync,
                serverTimestampOut: response.ServerTimestamp,
                platform: platform,
                clientVersion: clientVersion,
                detailJson: $"{{\"movs\":{response.Movimentacoes?.Count ?? 0},\"cats\":{response.Categorias?.Count ?? 0},\"subs\":{response.SubCategorias?.Count ?? 0},\"contas\":{response.Contas?.Count ?? 0},\"plans\":{response.Planejamentos?.Count ?? 0},\"metas\":{response.Metas?.Count ?? 0},\"alertas\":{response.Alertas?.Count ?? 0},\"isFull\":{response.IsFullSync.ToString().ToLower()}}}",
                correlationId: GetCorrelationId());
        }

        return Ok(response);
    }

    /// <summary>
    /// Atualiza app_version/platform/last_app_login do usuário a partir dos
    /// headers do request. Catch interno para nunca falhar o sync.
    /// </summary>
    private async Task UpdateUserTelemetry(Usuario usuario)
    {
        try
        {
            // With no version header, nothing is updated, including platform and LastAppLogin.
            if (!Request.Headers.TryGetValue("X-App-Version", out var versionHeader)) return;
            var version = versionHeader.ToString();
            var changed = false;
            if (usuario.AppVersion != version)
            {
                usuario.AppVersion = version;
                changed = true;
                _logger.LogInformation($"[TELEMETRY] Updated user {usuario.UsuarioId} version to {version}");
            }

            var platform = Request.Headers.TryGetValue("X-App-Platform", out var appPlatformHeader) ? appPlatformHeader.ToString()
                : Request.Headers.TryGetValue("X-Platform", out var platformHeader) ? platformHeader.ToString()
                : "Android"; // legado: clients antigos não enviavam platform

            if (usuario.Platform != platform)
            {
                usuario.Platform = platform;
                changed = true;
                _logger.LogInformation($"[TELEMETRY] Updated user {usuario.UsuarioId} platform to {platform}");
            }

            // LastAppLogin: heartbeat throttled (1x a cada 10 min) para não
            // explodir o banco em sync contínuo. Força no primeiro request.
            var now = DateTimeHelper.Now;
            // This writes at most once every 10 minutes per user. A null value always triggers a
            // write.
            if (!usuario.LastAppLogin.HasValue ||
                (now - usuario.LastAppLogin.Value).TotalMinutes > 10)
            {
                usuario.LastAppLogin = now;
                changed = true;
            }

            // Errors here are only logged, so telemetry can never fail a push or a pull.
            if (changed) await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[TELEMETRY] Error updating user telemetry");
        }
    }
}
