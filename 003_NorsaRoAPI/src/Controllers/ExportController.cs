/*
 * Serves a user's transactions as semicolon-separated CSV files and builds a monthly summary
 * report, all scoped to the caller's "UsuarioId" claim plus any shared accounts. The quick export
 * GET transactions only serves date ranges up to a configurable number of days. Longer or
 * open-ended exports take two calls in order: POST request verifies a password or TOTP and
 * registers a token, then GET download/{token} redeems it and builds the CSV over the period
 * stored with the token. Every export is audited through the export security service, and GET
 * history reads those audit rows back. Shared-account rows are matched through keys built as owner
 * id times 100000 plus account id.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using System.Security.Claims;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Authorization is applied at class level, so every action needs an authenticated user; only the
/// three export actions use the "export" rate-limit policy, and history and monthly-report do not.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ExportController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly ILogger<ExportController> _logger;
    /// <summary>
    /// Supplies the set of owner-and-account keys for accounts shared with the caller, which the
    /// transaction queries match against.
    /// </summary>
    private readonly NorsaRo.API.Services.SharedAccount.ISharedAccountResolver _sharedResolver;
    private readonly NorsaRo.API.Services.Conversao.IStepUpVerifier _stepUp;
    /// <summary>
    /// Handles the export audit trail: the simple-export audit record, registering and redeeming
    /// download tokens, marking completion and notifying the user.
    /// </summary>
    private readonly NorsaRo.API.Services.Conversao.IExportSecurityService _exportSeguranca;
    private readonly IConfiguration _config;

    /// <summary>
    /// Export simples pros últimos N dias. Acima disso, exige re-autenticação (senha ou TOTP).
    ///
    /// Quem leva o histórico inteiro de transações pode ser alguém que já comprometeu a
    /// sessão atual e precisa provar que é a pessoa, não apenas o JWT vivo.
    /// </summary>
    private const int MaxDiasSemStepUpPadrao = 400;

    public ExportController(
        AlvaVanContext context,
        ILogger<ExportController> logger,
        Services.SharedAccount.ISharedAccountResolver sharedResolver,
        Services.Conversao.IStepUpVerifier stepUp,
        Services.Conversao.IExportSecurityService exportSeguranca,
        IConfiguration config)
    {
        _context = context;
        _logger = logger;
        _sharedResolver = sharedResolver;
        _stepUp = stepUp;
        _exportSeguranca = exportSeguranca;
        _config = config;
    }

    /// <summary>
    /// Reads "Export:MaxDiasSemStepUp" on each access; a missing, non-numeric, zero or negative
    /// value falls back to 400, so "90" gives 90 while "0" gives 400.
    /// </summary>
    private int MaxDiasSemStepUp =>
        int.TryParse(_config["Export:MaxDiasSemStepUp"], out var v) && v > 0
            ? v
            : MaxDiasSemStepUpPadrao;

    /// <summary>
    /// May be null when the connection has no remote address, and the null is passed on to auditing
    /// as is.
    /// </summary>
    private string? IpDoCliente() => HttpContext.Connection.RemoteIpAddress?.ToString();

    private string? UserAgentDoCliente() => Request.Headers.UserAgent.ToString();

    /// <summary>
    /// The claim must hold a number that fits a short: a missing claim logs every claim type and
    /// value and throws UnauthorizedAccessException, and a non-numeric or out-of-range value makes
    /// short.Parse throw, so callers' zero checks only catch a literal "0" claim.
    /// </summary>
    private short GetUsuarioId()
    {
        var userIdClaim = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(userIdClaim))
        {
            _logger.LogWarning("UsuarioId claim not found. Available claims: {Claims}",
                string.Join(", ", User.Claims.Select(c => $"{c.Type}={c.Value}")));
            throw new UnauthorizedAccessException("UsuarioId não encontrado no token JWT");
        }
        return short.Parse(userIdClaim);
    }

    /// <summary>
    /// Exporta transações para CSV — exclui cartão de crédito (ContaTipo = "R")
    /// </summary>
    [HttpGet("transactions")]
    [EnableRateLimiting("export")]
    public async Task<IActionResult> ExportTransactions(
        [FromQuery] DateTime? dataInicio,
        [FromQuery] DateTime? dataFim,
        [FromQuery] short? categoriaId,
        [FromQuery] short? contaId,
        [FromQuery] short? ownerUsuarioId,
        [FromQuery] bool? status,
        [FromQuery] bool? excluirTransferencias,
        [FromQuery] bool? somenteTransferencias,
        [FromQuery] string? descricao,
        [FromQuery] string? sortColumn,
        [FromQuery] string? sortDirection,
        [FromQuery] bool? incluirCompartilhadas,
        [FromQuery] string format = "csv")
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0)
            return Unauthorized();

        _logger.LogInformation("[EXPORT] ExportTransactions - User: {UserId}, Format: {Format}, DataInicio: {DataInicio}, DataFim: {DataFim}",
            usuarioId, format, dataInicio, dataFim);

        // ── Step-up: exports grandes exigem reautenticação ───────────────────
        // Calcula o range efetivo. Sem dataInicio, considera "todo o histórico"
        // (que pode ser anos) — exige step-up preventivamente.
        var inicioEfetivo = dataInicio;
        // The default end of today is used only to count the span and for the audit record; the
        // query below filters on dataFim only when the caller sent it.
        var fimEfetivo = dataFim ?? DateTimeHelper.Today;
        // Fractional days are truncated, so 2024-01-01 to 2024-12-31 gives 365 and passes the
        // default limit of 400; without a start date the span is int.MaxValue, which always
        // exceeds any limit. A start after the end gives a negative span, passes the check, and
        // the filters then match no rows.
        var diasDoExport = inicioEfetivo.HasValue
            ? (int)(fimEfetivo - inicioEfetivo.Value).TotalDays
            : int.MaxValue;

        if (diasDoExport > MaxDiasSemStepUp)
        {
            // Logs -1 instead of int.MaxValue when no start date was given.
            _logger.LogWarning("[EXPORT] User {UserId} pediu export de {Dias} dias (max sem step-up: {Max}). Exigindo reautenticação.",
                usuarioId, diasDoExport == int.MaxValue ? -1 : diasDoExport, MaxDiasSemStepUp);

            // Answers 403 with a machine-readable code and the path of the step-up endpoint, so a
            // client can switch to the POST request flow.
            return StatusCode(StatusCodes.Status403Forbidden, new
            {
                erro         = "STEP_UP_REQUIRED",
                mensagem     = "Para exportar todo o seu histórico, confirme sua identidade. É uma proteção sua: assim ninguém com acesso à sua sessão leva seus dados sem você saber.",
                diasMaximoSemStepUp = MaxDiasSemStepUp,
                acao         = "/api/Export/request"
            });
        }

        var sharedKeysExp = await _sharedResolver.GetSharedKeysAsync(usuarioId);
        // Shared rows are included only when the caller has shared keys and either leaves
        // incluirCompartilhadas unset or true, or targets a specific account.
        bool hasSharedExp = sharedKeysExp.Count > 0
            && ((incluirCompartilhadas ?? true) || contaId.HasValue);

        // The key expression must match the resolver's encoding: owner 7 with account 12 gives
        // 700012. Soft-deleted rows are always excluded here, before any optional filter.
        IQueryable<NorsaRo.API.Models.Movimentacao> query = _context.Movimentacaos
            .Include(m => m.Categoria)
            .Include(m => m.Conta)
            .Include(m => m.SubCategoria)
            .Where(m => !m.IsDeleted && (m.UsuarioId == usuarioId
                || (hasSharedExp && m.ContaId != null && sharedKeysExp.Contains(m.UsuarioId * 100000L + m.ContaId!.Value))));

        // Aplica filtros
        if (dataInicio.HasValue)
            query = query.Where(m => m.MovimentacaoData >= dataInicio.Value);

        if (dataFim.HasValue)
            query = query.Where(m => m.MovimentacaoData <= dataFim.Value);

        if (categoriaId.HasValue)
            query = query.Where(m => m.CategoriaId == categoriaId.Value);

        // A specific account is matched together with its owner, which defaults to the caller, so
        // a shared account needs ownerUsuarioId to return rows; without contaId, credit-card
        // accounts are dropped in both the "R" and padded "R " forms, while rows with no account
        // stay.
        var contaFilterOwnerExp = ownerUsuarioId ?? usuarioId;
        if (contaId.HasValue)
            query = query.Where(m => m.ContaId == contaId.Value && m.UsuarioId == contaFilterOwnerExp);
        else
            query = query.Where(m => m.Conta == null ||
                (m.Conta.ContaTipo != "R" && m.Conta.ContaTipo != "R "));

        // If both transfer flags are true, the filters combine, leaving only rows that match the
        // transfer text checks but neither the transfer tag nor a category of type "T".
        if (excluirTransferencias == true)
            query = query.Where(m => m.MovimentacaoTag != "TRANSFERENCIA" &&
                                     (m.Categoria == null || m.Categoria.CategoriaTipo != "T"));

        if (somenteTransferencias == true)
            query = query.Where(m => m.MovimentacaoTag == "TRANSFERENCIA" ||
                                     m.Categoria != null && m.Categoria.CategoriaTipo == "T" ||
                                     m.MovimentacaoDesc.Contains("Transferência") ||
                                     m.MovimentacaoCategoria == "Transferência");

        // When status is true only rows whose position is not "C", trimmed or not, remain; false
        // or null applies no filter.
        if (status == true)
            query = query.Where(m => m.MovimentacaoPosicao != "C" && m.MovimentacaoPosicao.Trim() != "C");

        if (!string.IsNullOrEmpty(descricao))
            query = query.Where(m => m.MovimentacaoDesc.Contains(descricao));

        // Exclui despesas fixas (já exportadas na página de despesas fixas)
        query = query.Where(m => m.MovimentacaoDespfixa != true);

        // Ordenação
        var column = sortColumn?.ToLower() ?? "data";
        // Unknown or missing columns sort by date, and any direction other than "asc", including a
        // missing one, sorts descending.
        var direction = sortDirection?.ToLower() ?? "desc";

        query = column switch
        {
            "descricao" => direction == "asc" ? query.OrderBy(m => m.MovimentacaoDesc) : query.OrderByDescending(m => m.MovimentacaoDesc),
            "valor" => direction == "asc" ? query.OrderBy(m => m.MovimentacaoValor) : query.OrderByDescending(m => m.MovimentacaoValor),
            "conta" => direction == "asc" ? query.OrderBy(m => m.Conta.ContaDes) : query.OrderByDescending(m => m.Conta.ContaDes),
            "categoria" => direction == "asc" ? query.OrderBy(m => m.Categoria.CategoriaDes) : query.OrderByDescending(m => m.Categoria.CategoriaDes),
            _ => direction == "asc" ? query.OrderBy(m => m.MovimentacaoData) : query.OrderByDescending(m => m.MovimentacaoData)
        };

        // The whole filtered result is loaded into memory before the CSV is built.
        var movimentacoes = await query.ToListAsync();

        _logger.LogInformation("[EXPORT] Found {Count} transactions to export for user {UserId}",
            movimentacoes.Count, usuarioId);

        // Gera CSV
        var sb = new System.Text.StringBuilder();
        // The header uses semicolons as separators, which is why Escape replaces semicolons inside
        // values.
        sb.AppendLine("Data;Descrição;Conta;Categoria;Subcategoria;Valor;Status;Observação");

        foreach (var m in movimentacoes)
        {
            // Only a trimmed "C" counts as confirmed; any other value, including null, is written
            // as pending.
            var statusDesc = m.MovimentacaoPosicao?.Trim() == "C" ? "Confirmado" : "Pendente";
            // When the related entity is missing, the text stored on the transaction row is used,
            // and then an empty string.
            var conta     = m.Conta?.ContaDes ?? m.MovimentacaoConta ?? "";
            var categoria = m.Categoria?.CategoriaDes ?? m.MovimentacaoCategoria ?? "";
            var subcat    = m.SubCategoria?.SubcategoriaDes ?? m.MovimentacaoSubcategoria ?? "";

            // Dates use dd/MM/yyyy, and the N2 amount follows the current thread culture, so its
            // decimal and group separators depend on the server's culture settings.
            sb.AppendLine($"{m.MovimentacaoData:dd/MM/yyyy};" +
                          $"{Escape(m.MovimentacaoDesc)};" +
                          $"{Escape(conta)};" +
                          $"{Escape(categoria)};" +
                          $"{Escape(subcat)};" +
                          $"{m.MovimentacaoValor:N2};" +
                          $"{statusDesc};" +
                          $"{Escape(m.MovimentacaoObs)}");
        }

        // BOM para UTF-8 (Excel brasileiro precisa)
        var bytes = System.Text.Encoding.UTF8.GetPreamble()
            .Concat(System.Text.Encoding.UTF8.GetBytes(sb.ToString()))
            .ToArray();

        // Both dates give "_20240101_20241231", a start date alone gives "_20240101_ate_hoje", and
        // an end date alone or no dates leave the suffix empty.
        var periodo = "";
        if (dataInicio.HasValue && dataFim.HasValue)
            periodo = $"_{dataInicio.Value:yyyyMMdd}_{dataFim.Value:yyyyMMdd}";
        else if (dataInicio.HasValue)
            periodo = $"_{dataInicio.Value:yyyyMMdd}_ate_hoje";

        // The timestamp comes from DateTime.Now, while the download action uses
        // DateTimeHelper.Now.
        var filename = $"norsaro_extrato{periodo}_{DateTime.Now:yyyyMMdd_HHmm}.csv";

        // Auditoria mesmo para export simples (sem step-up) — sempre registrada,
        // vira evidência em caso de incidente.
        await _exportSeguranca.AuditarExportSimplesAsync(
            usuarioId: usuarioId,
            formato: "CSV",
            inicio: inicioEfetivo,
            fim: fimEfetivo,
            linhas: movimentacoes.Count,
            ip: IpDoCliente());

        // The audit call above completes before the file is returned, so an exception thrown by
        // the audit call means the file is not sent.
        return File(bytes, "text/csv; charset=utf-8", filename);
    }

    /// <summary>
    /// Pede export completo de transações (qualquer período, inclusive todo o histórico).
    /// Requer re-autenticação (senha ou TOTP) — comodidade do export rápido (GET /transactions)
    /// não substitui quem leva TODAS as transações ao mesmo tempo.
    ///
    /// Gera um token temporário que pode ser usado para baixar via
    /// GET /api/Export/download/{token}. O usuário é notificado após a geração.
    /// </summary>
    [HttpPost("request")]
    [EnableRateLimiting("export")]
    public async Task<IActionResult> RequestFullExport([FromBody] ExportRequestDTO request, CancellationToken ct)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0)
            return Unauthorized();

        // Step-up obrigatório: aqui sempre passa por re-auth.
        var resultado = await _stepUp.VerifyAsync(usuarioId, request?.Senha, request?.Totp, ct);
        // A failed password or TOTP check returns 401 with the verifier's error code and message,
        // and no token is registered.
        if (!resultado.Ok)
            return Unauthorized(new { erro = resultado.Erro, mensagem = resultado.Mensagem });

        // The period is stored with the grant; leaving both dates null makes the later download
        // cover the whole history. The step-up method used is recorded for the audit history.
        var grant = await _exportSeguranca.RegistrarAsync(
            usuarioId: usuarioId,
            escopo: "COMPLETO",
            formato: "CSV",
            periodoInicio: request?.DataInicio,
            periodoFim: request?.DataFim,
            stepUpMetodo: resultado.Metodo,
            ip: IpDoCliente(),
            userAgent: UserAgentDoCliente(),
            ct: ct);

        // The notification is sent only after the grant is registered, carrying the IP of this
        // request.
        await _exportSeguranca.NotificarAsync(usuarioId, "completo", IpDoCliente(), ct);

        // The token is returned both bare and inside the download path, along with its expiry.
        return Ok(new
        {
            downloadUrl = $"/api/Export/download/{grant.Token}",
            token       = grant.Token,
            validoAte   = grant.ExpiraEm,
        });
    }

    /// <summary>
    /// Baixa o export completo via token gerado em <see cref="RequestFullExport"/>.
    /// </summary>
    [HttpGet("download/{token}")]
    [EnableRateLimiting("export")]
    public async Task<IActionResult> DownloadFullExport(string token, CancellationToken ct)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0)
            return Unauthorized();

        // The token is redeemed for this user; a null result is reported as an expired or
        // already-used link.
        var linha = await _exportSeguranca.ResgatarAsync(usuarioId, token, ct);
        if (linha == null)
            return NotFound(new { erro = "LINK_INVALIDO", mensagem = "Este link expirou ou já foi usado. Peça um novo export." });

        // Resolve shared account keys
        var sharedKeys = await _sharedResolver.GetSharedKeysAsync(usuarioId);
        // Unlike the quick export, shared rows are included whenever keys exist, and no
        // credit-card, fixed-expense, transfer or status filter is applied.
        bool hasShared = sharedKeys.Count > 0;

        IQueryable<NorsaRo.API.Models.Movimentacao> query = _context.Movimentacaos
            .Include(m => m.Categoria)
            .Include(m => m.Conta)
            .Include(m => m.SubCategoria)
            .Where(m => !m.IsDeleted && (m.UsuarioId == usuarioId
                || (hasShared && m.ContaId != null && sharedKeys.Contains(m.UsuarioId * 100000L + m.ContaId!.Value))));

        // The period comes from the stored grant, not from this request, so the range cannot be
        // widened at download time.
        if (linha.PeriodoInicio.HasValue) query = query.Where(m => m.MovimentacaoData >= linha.PeriodoInicio.Value);
        if (linha.PeriodoFim.HasValue)    query = query.Where(m => m.MovimentacaoData <= linha.PeriodoFim.Value);

        // Order is fixed newest-first, and the cancellation token is passed through to the query.
        var movimentacoes = await query.OrderByDescending(m => m.MovimentacaoData).ToListAsync(ct);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Data;Descrição;Conta;Categoria;Subcategoria;Valor;Status;Observação");

        foreach (var m in movimentacoes)
        {
            var statusDesc = m.MovimentacaoPosicao?.Trim() == "C" ? "Confirmado" : "Pendente";
            var conta     = m.Conta?.ContaDes ?? m.MovimentacaoConta ?? "";
            var categoria = m.Categoria?.CategoriaDes ?? m.MovimentacaoCategoria ?? "";
            var subcat    = m.SubCategoria?.SubcategoriaDes ?? m.MovimentacaoSubcategoria ?? "";

            // Rows use the same column layout and formatting as the quick export, so both files
            // open the same way.
            sb.AppendLine($"{m.MovimentacaoData:dd/MM/yyyy};" +
                          $"{Escape(m.MovimentacaoDesc!)};" +
                          $"{Escape(conta)};" +
                          $"{Escape(categoria)};" +
                          $"{Escape(subcat)};" +
                          $"{m.MovimentacaoValor:N2};" +
                          $"{statusDesc};" +
                          $"{Escape(m.MovimentacaoObs)}");
        }

        // The UTF-8 preamble is prepended to the encoded text, as in the quick export.
        var bytes = System.Text.Encoding.UTF8.GetPreamble()
            .Concat(System.Text.Encoding.UTF8.GetBytes(sb.ToString()))
            .ToArray();

        // Completion and the row count are recorded against the audit row linked to the token,
        // before the file is returned.
        await _exportSeguranca.ConcluirAsync(linha.ExportAuditoriaId, movimentacoes.Count, ct);

        var filename = $"norsaro_completo_{DateTimeHelper.Now:yyyyMMdd_HHmm}.csv";
        return File(bytes, "text/csv; charset=utf-8", filename);
    }

    /// <summary>
    /// Lista os últimos 50 exports registrados do usuário.
    /// </summary>
    [HttpGet("history")]
    public async Task<IActionResult> ExportHistory(CancellationToken ct)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0)
            return Unauthorized();

        // Untracked read of the caller's 50 newest audit rows, projected to the listed fields.
        var compras = await _context.ExportAuditorias.AsNoTracking()
            .Where(e => e.UsuarioId == usuarioId)
            .OrderByDescending(e => e.CriadoEm)
            .Take(50)
            .Select(e => new { e.ExportAuditoriaId, e.Escopo, e.Formato, e.Linhas, e.Ip, e.StepUpMetodo, e.CriadoEm, e.BaixadoEm })
            .ToListAsync(ct);

        return Ok(compras);
    }

    [HttpGet("monthly-report")]
    public async Task<ActionResult<MonthlyReportExportDTO>> ExportMonthlyReport(
        [FromQuery] int? ano,
        [FromQuery] int? mes)
    {
        var usuarioId = GetUsuarioId();

        // Both ano and mes are needed to pick a month; otherwise the current month is used. A
        // month outside 1 to 12 makes the DateTime constructor throw ArgumentOutOfRangeException.
        var dataRef = ano.HasValue && mes.HasValue
            ? new DateTime(ano.Value, mes.Value, 1)
            : new DateTime(DateTimeHelper.Now.Year, DateTimeHelper.Now.Month, 1);

        var primeiroDia = new DateTime(dataRef.Year, dataRef.Month, 1);
        // Last day of the month at midnight; for March 2024 this is 31/03/2024. The query below
        // compares against the first day of the next month, so transactions with a time of day on
        // that last day stay inside the range.
        var ultimoDia = primeiroDia.AddMonths(1).AddDays(-1);

        _logger.LogInformation("[EXPORT] MonthlyReport - User: {UserId}, Period: {Start} to {End}",
            usuarioId, primeiroDia, ultimoDia);

        // Buscar movimentações do mês
        var movimentacoesMes = await _context.Movimentacaos
            .Include(m => m.Categoria)
            .Include(m => m.Conta)
            .Include(m => m.SubCategoria)
            .Where(m => m.UsuarioId == usuarioId &&
                        m.MovimentacaoData >= primeiroDia &&
                        m.MovimentacaoData < primeiroDia.AddMonths(1) &&
                        !m.IsDeleted &&
                        m.MovimentacaoTag != "TRANSFERENCIA" &&
                        m.MovimentacaoTag != "AJUSTE" &&
                        m.MovimentacaoPosicao == "C")
            .OrderBy(m => m.MovimentacaoData)
            .ToListAsync();

        // Calcular totais (exclui transferências e ajustes de saldo)
        var entradas = movimentacoesMes.Where(m => m.MovimentacaoValor > 0).Sum(m => m.MovimentacaoValor);
        // Outflows are summed as negatives and turned positive, and only confirmed, non-deleted
        // rows that are neither transfers nor adjustments are counted.
        var saidas = Math.Abs(movimentacoesMes.Where(m => m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor));
        // With +5000, -1200 and -300 this gives 5000 in, 1500 out and a result of 3500; the
        // category percentages below divide by the same outflow total, so a category at -300 shows
        // 20, and they are 0 when there are no outflows.
        var resultado = entradas - saidas;

        // Despesas por categoria (exclui transferências e ajustes de saldo)
        var categorias = movimentacoesMes
            .Where(m => m.MovimentacaoValor < 0)
            .GroupBy(m => new { m.CategoriaId, CategoriaDes = m.Categoria?.CategoriaDes })
            .Select(g => new ReportCategoryDTO
            {
                CategoriaId = g.Key.CategoriaId ?? 0,
                CategoriaNome = g.Key.CategoriaDes ?? "Sem Categoria",
                Total = Math.Abs(g.Sum(m => m.MovimentacaoValor)),
                Percentual = saidas > 0 ? Math.Abs(g.Sum(m => m.MovimentacaoValor)) / saidas * 100 : 0,
                Transacoes = g.Count()
            })
            .OrderByDescending(c => c.Total)
            .ToList();

        // Saldo de todas as contas do usuário (não só do mês)
        var contas = await _context.Conta.Where(c => c.UsuarioId == usuarioId).ToListAsync();
        // Balances cover only accounts owned by the caller, for all time, not just the report
        // month.
        var saldos = new List<ReportAccountBalanceDTO>();
        // Each account without a usable connected balance issues its own sum query inside this
        // loop.
        foreach (var conta in contas)
        {
            decimal saldo;
            // An account counts as connected only when its status is at least 1 and a current
            // balance is present; otherwise the balance is computed.
            if (conta.ContaPluggySts.HasValue && conta.ContaPluggySts >= 1 && conta.ContaSaldoAtual.HasValue)
            {
                // Conectada: usa o saldo atual informado pela Pluggy
                saldo = conta.ContaSaldoAtual.Value;
            }
            else
            {
                // Não conectada: saldo inicial + soma das transações realizadas
                var somaTransacoes = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == usuarioId
                        && m.ContaId == conta.ContaId
                        && !m.IsDeleted
                        && m.MovimentacaoPosicao == "C")
                    .SumAsync(m => m.MovimentacaoValor);
                // Initial balance plus every confirmed, non-deleted transaction on the account:
                // 1000 with -250 in transactions gives 750.
                saldo = conta.ContaSaldoInicial + somaTransacoes;
            }

            // An account with no type is reported as "D".
            saldos.Add(new ReportAccountBalanceDTO
            {
                ContaId = conta.ContaId,
                ContaNome = conta.ContaDes,
                ContaTipo = conta.ContaTipo ?? "D",
                Saldo = saldo
            });
        }

        // Timeline diária (exclui transferências e ajustes de saldo)
        var timeline = movimentacoesMes
            .GroupBy(m => m.MovimentacaoData.Date)
            .Select(g => new ReportDailyDTO
            {
                Data = g.Key,
                Entradas = g.Where(m => m.MovimentacaoValor > 0).Sum(m => m.MovimentacaoValor),
                Saidas = Math.Abs(g.Where(m => m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor)),
                Transacoes = g.Count()
            })
            .OrderBy(d => d.Data)
            .ToList();

        // Transações (para gráfico de Income vs Expenses e resumo)
        var transacoes = movimentacoesMes.Select(m => new ReportTransactionDTO
        {
            Data = m.MovimentacaoData,
            Descricao = m.MovimentacaoDesc,
            Conta = m.Conta?.ContaDes ?? m.MovimentacaoConta ?? "",
            Categoria = m.Categoria?.CategoriaDes ?? m.MovimentacaoCategoria ?? "",
            Subcategoria = m.SubCategoria?.SubcategoriaDes ?? m.MovimentacaoSubcategoria ?? "",
            Valor = m.MovimentacaoValor
        }).ToList();

        // Nome do mês em português
        var mesPtBr = new System.Globalization.CultureInfo("pt-BR");
        // Formats the month with the pt-BR culture, so March 2024 comes out as "março 2024".
        var mesNome = dataRef.ToString("MMMM yyyy", mesPtBr);
        // Only the first character is capitalised, turning "março 2024" into "Março 2024".
        mesNome = char.ToUpper(mesNome[0]) + mesNome[1..];

        // PeriodoFim is the last day at midnight, while the query used the first day of the next
        // month as its exclusive bound.
        return new MonthlyReportExportDTO
        {
            Titulo = $"Relatório Mensal — {mesNome}",
            Ano = dataRef.Year,
            Mes = dataRef.Month,
            MesNome = mesNome,
            PeriodoInicio = primeiroDia,
            PeriodoFim = ultimoDia,
            GeradoEm = DateTimeHelper.Now,
            TotalEntradas = entradas,
            TotalSaidas = saidas,
            Resultado = resultado,
            TotalTransacoes = movimentacoesMes.Count,
            CategoriasDespesas = categorias,
            SaldosContas = saldos,
            TimelineDiaria = timeline,
            Transacoes = transacoes
        };
    }

    /// <summary>
    /// Null becomes an empty string; semicolons become commas so they cannot split a field, and CR
    /// and LF become spaces so each transaction stays on one CSV line, before trimming.
    /// </summary>
    private static string Escape(string? s) =>
        s?.Replace(";", ",").Replace("\r", " ").Replace("\n", " ").Trim() ?? "";
}
