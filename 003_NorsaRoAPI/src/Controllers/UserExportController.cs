using System.Text.Json;
using System.Text.Json.Serialization;
using BCrypt.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Desktop;
using Microsoft.EntityFrameworkCore.Storage;

namespace NorsaRo.API.Controllers;

/// <summary>Pedido de aprovação que o computador abre e a pessoa responde no celular.</summary>
public sealed class ExportDeviceCodeRequest
{
    public string? Dispositivo { get; set; }
}

public sealed class ExportDeviceCodeResponse
{
    [JsonPropertyName("deviceCode")] public string DeviceCode { get; set; } = "";
    [JsonPropertyName("userCode")] public string UserCode { get; set; } = "";
    [JsonPropertyName("verificationUri")] public string VerificationUri { get; set; } = "";
    [JsonPropertyName("verificationUriComplete")] public string VerificationUriComplete { get; set; } = "";
    [JsonPropertyName("interval")] public int Interval { get; set; } = 5;
    [JsonPropertyName("expiresIn")] public int ExpiresIn { get; set; } = 600;
}

/// <summary>O celular devolve o código; o backend confere a sessão e a senha.</summary>
public sealed class ExportAprovarRequest
{
    public string? Code { get; set; }
    public string? Senha { get; set; }
}

/// <summary>
/// Copia os dados de uma conta para o computador. Quem AUTORIZA é o dono dos dados,
/// de dentro da sessão dele, confirmando a senha.
/// </summary>
[ApiController]
[Route("api/Export")]
public class UserExportController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly IEditionService _edition;
    private readonly IConfiguration _config;
    private readonly IAppAuditLogger _audit;
    private readonly ILogger<UserExportController> _logger;
    private const string AuditSource = "EXPORT_DESKTOP";
    private readonly DeviceCodeStore _codigos;

    public UserExportController(
        AlvaVanContext context,
        IEditionService edition,
        IConfiguration config,
        DeviceCodeStore codigos,
        IAppAuditLogger audit,
        ILogger<UserExportController> logger)
    {
        _context = context;
        _edition = edition;
        _config = config;
        _codigos = codigos;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// In the local edition, every endpoint answers 404.
    /// </summary>
    private bool Indisponivel => _edition.IsLocal;

    // ═══════════════════════════════════════════════════════════
    // PEDIDO E APROVAÇÃO
    // ═══════════════════════════════════════════════════════════

    [HttpPost("device/code")]
    [AllowAnonymous]
    [EnableRateLimiting("auth")]
    public async Task<ActionResult<ExportDeviceCodeResponse>> Codigo([FromBody] ExportDeviceCodeRequest req)
    {
        if (Indisponivel) return NotFound();

        var pedido = await _codigos.CriarAsync("EXPORT", req?.Dispositivo, null, null, null, null, null, "dados");

        // The trailing slash is trimmed so "/Exportar" isn't joined with a double slash. If
        // neither setting exists, both URLs become the relative "/Exportar".
        var baseUrl = (_config["Desktop:ImportacaoBaseUrl"]
                       ?? _config["App:BaseUrl"]
                       ?? "").TrimEnd('/');
        var urlAprovacao = $"{baseUrl}/Exportar";

        return Ok(new ExportDeviceCodeResponse
        {
            DeviceCode = pedido.DeviceCode,
            UserCode = pedido.Linha.UserCode,
            VerificationUri = urlAprovacao,
            VerificationUriComplete = urlAprovacao + "?code=" + Uri.EscapeDataString(pedido.Linha.UserCode),
            Interval = DeviceCodeStore.IntervaloSegundos,
            ExpiresIn = DeviceCodeStore.ExpiraSegundos,
        });
    }

    /// <summary>O código vale alguma coisa agora? A tela da Exportar consulta isto ao abrir,
    /// então quando o pedido foi aberto pelo computador não é preciso chutar o que digitar.</summary>
    [HttpGet("device/pendente")]
    [Authorize]
    public async Task<ActionResult<object>> ConsultarPendencia([FromQuery] string? code)
    {
        if (Indisponivel) return NotFound();

        var linha = await _codigos.AcharPendentePorUserCodeAsync(code, "EXPORT");
        if (linha == null)
            return Ok(new { encontrado = false });

        return Ok(new
        {
            encontrado = true,
            dispositivo = linha.Dispositivo,
            expiraEm = linha.ExpiresAt,
            jaAprovado = linha.AprovadoPorUsuarioId.HasValue,
        });
    }

    [HttpPost("device/aprovar")]
    [Authorize]
    [EnableRateLimiting("auth")]
    public async Task<ActionResult<object>> Aprovar([FromBody] ExportAprovarRequest req)
    {
        if (Indisponivel) return NotFound();

        var usuarioId = UsuarioIdDaSessao();
        if (usuarioId == null) return Unauthorized();

        var linha = await _codigos.AcharPendentePorUserCodeAsync(req?.Code, "EXPORT");
        if (linha == null)
            return BadRequest(new { error = "Código não encontrado ou expirado. Gere outro no aplicativo." });

        // Confere a senha do dono. A sessão comprova QUEM é, não a intenção: a pessoa
        // diz "sou eu" de novo antes de os dados saírem.
        var usuario = await _context.Usuarios
            .FirstOrDefaultAsync(u => u.UsuarioId == usuarioId.Value && !u.IsDeleted);
        if (usuario == null) return Unauthorized();

        // Conta que nunca definiu senha não tem como confirmar.
        if (string.IsNullOrEmpty(usuario.SenhaHash))
            return BadRequest(new { error = "Esta conta não tem senha definida. Defina uma senha antes de copiar seus dados." });

        if (string.IsNullOrWhiteSpace(req.Senha) ||
            !BCrypt.Net.BCrypt.Verify(req.Senha, usuario.SenhaHash, false, HashType.SHA384))
        {
            await _audit.LogWarnAsync(AuditSource, "aprovar", "senha incorreta no step-up",
                usuarioId: usuarioId, detailJson: Json(new { dispositivo = linha.Dispositivo }));
            return BadRequest(new { error = "Senha incorreta." });
        }

        // Status APPROVED is what ConsultarPendencia reports as jaAprovado, and what lets Token
        // issue the export token.
        linha.AprovadoPorUsuarioId = usuarioId.Value;
        linha.AprovadoEm = DateTime.UtcNow;
        linha.Status = "APPROVED";
        linha.EscoposConcedidos = "dados"; // cópia da conta, não um perfil de transferência
        await _context.SaveChangesAsync();

        await _audit.LogAsync(new AppAuditEntry
        {
            Source = AuditSource,
            Operation = "aprovar",
            Status = "OK",
            UsuarioId = usuarioId,
            Action = "consentimento",
            DetailJson = Json(new { dispositivo = linha.Dispositivo, ip = Ip() }),
        });

        // Deixa um aviso na conta do dono sobre a cópia.
        await AvisarAsync(usuarioId.Value, linha.Dispositivo);
        return Ok(new { sucesso = true });
    }

    /// <summary>O Desktop faz polling aqui a cada 5 s até o status virar approved.</summary>
    [HttpPost("device/token")]
    [AllowAnonymous]
    public async Task<ActionResult<object>> Token([FromBody] System.Text.Json.JsonElement corpo)
    {
        if (Indisponivel) return NotFound();

        var deviceCode = corpo.TryGetProperty("deviceCode", out var dc) ? dc.GetString() : null;
        var linha = await _codigos.AcharPorDeviceCodeAsync(deviceCode, "EXPORT");

        // An unknown or already consumed code gets the same "pending" answer as one still waiting.
        // The desktop keeps polling until its own expiry.
        if (linha == null || linha.Status == "CONSUMED")
            return Ok(new { status = "pending" });

        // The polling-speed check runs before the approval check. A poll that comes too fast gets
        // slow_down even when the request is already approved.
        if (await _codigos.RegistrarConsultaEDevolverSeApressadoAsync(linha))
            return Ok(new { status = "slow_down" });

        if (linha.AprovadoPorUsuarioId == null)
            return Ok(new { status = "pending" });

        // Token de exportação de uso único: o Desktop puxa os dados com ele, sem
        // receber o JWT da pessoa.
        //
        // Emite ANTES de consumir: queimar o pedido e perder o token no caminho obriga
        // a pessoa a refazer o consentimento.
        var exportToken = _codigos.EmitirExportToken(linha, 10);
        // This returns false when another poll already claimed the request. The token issued just
        // above is then not handed out, and this caller only sees "pending".
        var reivindicado = await _codigos.ConsumirAsync(linha);
        if (!reivindicado)
        {
            return Ok(new { status = "pending" });
        }

        return Ok(new
        {
            status = "approved",
            exportToken,
            // Só para o Desktop mostrar de qual conta está puxando os dados.
            usuarioId = linha.AprovadoPorUsuarioId,
        });
    }

    /// <summary>O dump completo da conta, uma tabela por vez.</summary>
    [HttpGet("conta-completa")]
    [AllowAnonymous]
    [EnableRateLimiting("auth")]
    public async Task<IActionResult> ContaCompleta([FromHeader(Name = "X-MG-Export-Token")] string? token)
    {
        if (Indisponivel) return NotFound();

        // O token já carrega o usuario (uso único) - não dá pra OUTRA conta entrar.
        var usuarioId = await _codigos.ConsumirExportTokenAsync(token);
        if (usuarioId == null)
            return Unauthorized(new { error = "Autorização de cópia inválida ou expirada." });

        var inicio = DateTime.UtcNow;
        var doc = await MontarDocumentoAsync(usuarioId.Value);

        await _audit.LogAsync(new AppAuditEntry
        {
            Source = AuditSource,
            Operation = "download",
            Status = "OK",
            UsuarioId = usuarioId,
            ItemCount = doc.TotalLinhas,
            DurationMs = (int)(DateTime.UtcNow - inicio).TotalMilliseconds,
            DetailJson = Json(new { tabelas = doc.Tabelas.Count, ip = Ip() }),
        });
        _logger.LogInformation("[EXPORT] conta {Id} exportada: {Linhas} linhas em {Tabelas} tabelas",
            usuarioId, doc.TotalLinhas, doc.Tabelas.Count);

        return Ok(doc);
    }

    /// <summary>
    /// Varre TODO o modelo de uma conta, de uma vez.
    ///
    /// Isto NÃO é uma lista de tabelas - é o que o EF sabe sobre o próprio banco,
    /// então uma tabela criada depois entra na cópia sem ninguém lembrar dela.
    /// O texto sai sem os brancos de enchimento do fim.
    /// </summary>
    private async Task<ExportDocumento> MontarDocumentoAsync(short usuarioId)
    {
        var doc = new ExportDocumento
        {
            SchemaVersion = 1,
            ExportadoEm = DateTime.UtcNow,
            UsuarioIdOrigem = usuarioId,
        };

        // O método genérico Set<T>() está sobrecarregado (com e sem nome). Por isso pego
        // a versão de 0 argumentos UMA vez e fecho o tipo em cada entidade.
        var metodoSet = typeof(DbContext).GetMethods()
            .First(m => m.Name == "Set" && m.IsGenericMethod && m.GetParameters().Length == 0);

        // Tabelas com coluna de dono não reconhecida ficam fora da cópia; registra quais.
        var donosNaoReconhecidos = UserExportScope.DonosNaoReconhecidos(_context.Model.GetEntityTypes());
        if (donosNaoReconhecidos.Count > 0)
        {
            _logger.LogWarning("[EXPORT] {N} tabela(s) com coluna de dono NAO RECONHECIDA ficaram fora da copia: {Tabelas}",
                donosNaoReconhecidos.Count, string.Join(" · ", donosNaoReconhecidos));
        }

        // Sorting by table name keeps tables and warnings in a repeatable order from one export to
        // the next.
        foreach (var entidade in _context.Model.GetEntityTypes().OrderBy(e => e.GetTableName()))
        {
            if (!UserExportScope.Exportavel(entidade, out var colunaDono)) continue;

            var tabela = entidade.GetTableName();
            var propriedades = entidade.GetProperties()
                .Where(p => p.PropertyInfo is not null) // pula sombra/indexer
                .ToList();

            var linhas = new List<Dictionary<string, object?>>();
            try
            {
                var clr = entidade.ClrType;
                var set = metodoSet.MakeGenericMethod(clr).Invoke(_context, null);

                // O valor do dono vai como parâmetro, não dentro do texto da consulta.
                var sql = $"SELECT * FROM \"dbo\".\"{tabela}\" WHERE \"{colunaDono.GetColumnName()}\" = {{0}}";

                var fromSql = typeof(RelationalQueryableExtensions).GetMethods()
                    .First(m => m.Name == nameof(RelationalQueryableExtensions.FromSqlRaw))
                    .MakeGenericMethod(clr);

                // Invoke maps its array onto (source, sql, parameters), so the owner id is wrapped
                // in its own object[] for the params argument.
                var consulta = fromSql.Invoke(null, [set!, sql, new object[] { usuarioId }]);

                // Enumerating runs the query. The materialized entities are tracked, which is why
                // the tracker is cleared after each table.
                foreach (var item in (System.Collections.IEnumerable)consulta!)
                {
                    var linha = new Dictionary<string, object?>(propriedades.Count);
                    foreach (var prop in propriedades)
                    {
                        var valor = prop.PropertyInfo!.GetValue(item);
                        // char(n) guarda brancos à direita; sai sem eles.
                        if (valor is string s) valor = s.TrimEnd();
                        linha[prop.Name] = valor;
                    }
                    linhas.Add(linha);
                }
            }
            catch (Exception ex)
            {
                // Uma tabela ausente não derruba a cópia inteira: registra e segue,
                // e o aviso chega no documento para ninguém se perguntar onde ela foi.
                doc.Avisos.Add($"{tabela}: {ex.GetBaseException().Message.Split('\n')[0]}");
                continue;
            }
            finally
            {
                // This runs after every table, including failed ones, so tracked rows don't pile
                // up across the whole model.
                _context.ChangeTracker.Clear();
            }

            // A table with no rows for this account is left out of Tabelas. A missing table
            // therefore means zero rows; failures show up in Avisos.
            if (linhas.Count > 0)
                doc.Tabelas[tabela] = linhas;
        }

        return doc;
    }

    private short? UsuarioIdDaSessao()
    {
        var claim = User.FindFirst("UsuarioId")?.Value;
        return short.TryParse(claim, out var id) ? id : null;
    }

    private string? Ip() => HttpContext.Connection.RemoteIpAddress?.ToString();

    private static string Json(object o) => System.Text.Json.JsonSerializer.Serialize(o);

    /// <summary>
    /// Grava o aviso da cópia no caixa de alertas da conta.
    ///
    /// AlertaUsuario é Synced, tem que carregar SyncId/UpdatedAt/IsDeleted.
    ///
    /// AlertaId é a coluna identity: o banco dá o número.
    /// </summary>
    private async Task AvisarAsync(short usuarioId, string? dispositivo)
    {
        try
        {
            var alerta = new AlertaUsuario
            {
                UsuarioId = usuarioId,
                AlertaTipo = "SEGURANCA",
                AlertaTitulo = "Sua conta foi copiada para um computador",
                AlertaMensagem = "Os seus dados foram copiados para o WellaVik instalado em "
                    + (dispositivo ?? "um computador") + ". Se não foi você, troque a sua senha agora.",
                AlertaData = DateTime.UtcNow,
                AlertaLido = false,
                SyncId = Guid.NewGuid(),
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                IsDeleted = false,
            };
            _context.Set<AlertaUsuario>().Add(alerta);
            await _context.SaveChangesAsync();
        }
        catch (Exception e)
        {
            // Falhar em AVISAR não pode derrubar uma exportação que acabou de dar certo.
            _logger.LogWarning("[EXPORT] não consegui gravar o aviso de cópia: {Erro}",
                e.GetBaseException().Message);
        }
    }
}

/// <summary>
/// O dump completo de uma conta.
/// </summary>
public sealed class ExportDocumento
{
    public int SchemaVersion { get; set; }
    public DateTime ExportadoEm { get; set; }
    public short UsuarioIdOrigem { get; set; }
    /// <summary>
    /// This is excluded from the JSON. It only feeds the audit entry and the log.
    /// </summary>
    [JsonIgnore] public int TotalLinhas => Tabelas.Sum(t => t.Value.Count);
    public Dictionary<string, List<Dictionary<string, object?>>> Tabelas { get; set; } = [];

    /// <summary>
    /// O que NAO entra na copia, no mesmo documento.
    /// </summary>
    public List<string> NaoIncluido { get; set; } =
        [.. UserExportScope.TodasExcluidas.OrderBy(x => x)];

    public List<string> Avisos { get; set; } = [];
}
