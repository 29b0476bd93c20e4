/*
 * Controls protected data exports with a one-time download token, and audits and announces each
 * export. RegistrarAsync creates an ExportAuditoria row that stores only the SHA-256 hash of a
 * fresh token, and returns the plain token once. ResgatarAsync checks a token against that row.
 * ConcluirAsync then stamps BaixadoEm, which makes any later redemption of the same token fail as
 * reuse, so callers must follow Registrar, Resgatar, Concluir in that order. NotificarAsync warns
 * the user by push and e-mail, and AuditarExportSimplesAsync only writes an audit entry for simple
 * exports.
 */
using System.Security.Cryptography;
using System.Text;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Email;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Services.Conversao;

/// <summary>Segurança dos exports: grant com token de download, auditoria e aviso ao usuário.</summary>
public interface IExportSecurityService
{
    /// <summary>Registra o grant. Devolve o resultado com o token em claro (só desta vez).</summary>
    Task<ExportGrant> RegistrarAsync(
        short usuarioId, string escopo, string formato,
        DateTime? periodoInicio, DateTime? periodoFim,
        string? stepUpMetodo, string? ip, string? userAgent,
        CancellationToken ct = default);

    /// <summary>Resgata o token de download. Null se inválido, expirado, já usado ou de outro usuário.</summary>
    Task<ExportAuditoria?> ResgatarAsync(short usuarioId, string token, CancellationToken ct = default);

    /// <summary>Marca como baixado e grava as linhas geradas.</summary>
    Task ConcluirAsync(int exportAuditoriaId, int linhas, CancellationToken ct = default);

    /// <summary>Avisa o usuário por push e por e-mail.</summary>
    Task NotificarAsync(short usuarioId, string escopo, string? ip, CancellationToken ct = default);

    /// <summary>Export simples (tabela atual, Excel) só audita, nunca bloqueia.</summary>
    Task AuditarExportSimplesAsync(
        short usuarioId, string formato, DateTime? inicio, DateTime? fim, int? linhas,
        string? ip, CancellationToken ct = default);
}

public class ExportSecurityService : IExportSecurityService
{
    /// <summary>Tempo que o link de download fica válido.</summary>
    private static readonly TimeSpan ValidadeLink = TimeSpan.FromMinutes(15);

    private readonly AlvaVanContext _context;
    private readonly IAppAuditLogger _audit;
    private readonly IOneSignalService _push;
    private readonly IEmailProvider _email;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly ILogger<ExportSecurityService> _logger;

    public ExportSecurityService(
        AlvaVanContext context,
        IAppAuditLogger audit,
        IOneSignalService push,
        IEmailProvider email,
        Microsoft.Extensions.Configuration.IConfiguration config,
        ILogger<ExportSecurityService> logger)
    {
        _context = context;
        _audit = audit;
        _push = push;
        _email = email;
        _config = config;
        _logger = logger;
    }

    public async Task<ExportGrant> RegistrarAsync(
        short usuarioId, string escopo, string formato,
        DateTime? periodoInicio, DateTime? periodoFim,
        string? stepUpMetodo, string? ip, string? userAgent,
        CancellationToken ct = default)
    {
        // 32 random bytes become a 64-character lowercase hex token; only its hash reaches the
        // database.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var agora = UtcDb.Now;

        // The IP is cut to 64 characters and the user agent to 255 before being stored.
        var linha = new ExportAuditoria
        {
            UsuarioId = usuarioId,
            Escopo = escopo,
            Formato = formato,
            PeriodoInicio = UtcDb.From(periodoInicio),
            PeriodoFim = UtcDb.From(periodoFim),
            Ip = Truncar(ip, 64),
            UserAgent = Truncar(userAgent, 255),
            StepUpMetodo = stepUpMetodo,
            TokenHash = Hash(token),
            TokenExpiraEm = agora.Add(ValidadeLink),
            CriadoEm = agora,
        };

        _context.ExportAuditorias.Add(linha);
        // Saving first assigns ExportAuditoriaId, which the audit entry and the returned grant
        // both use.
        await _context.SaveChangesAsync(ct);

        await _audit.LogAsync(new AppAuditEntry
        {
            Source = "EXPORT",
            Operation = "GRANT",
            Status = "OK",
            UsuarioId = usuarioId,
            Action = escopo,
            EntityType = "ExportAuditoria",
            EntityId = linha.ExportAuditoriaId,
            DetailJson = $@"{{""escopo"":""{escopo}"",""formato"":""{formato}""," +
                         $@"""stepUp"":""{stepUpMetodo}"",""ip"":""{Truncar(ip, 64)}""}}",
        });

        _logger.LogWarning(
            "[EXPORT] Export {Escopo} autorizado para usuario {UserId} (step-up: {Metodo}, ip: {Ip}).",
            escopo, usuarioId, stepUpMetodo, ip);

        // The plain token exists only in this return value; it cannot be recovered later from the
        // stored hash.
        return new ExportGrant
        {
            ExportAuditoriaId = linha.ExportAuditoriaId,
            Token = token,
            ExpiraEm = linha.TokenExpiraEm!.Value,
        };
    }

    public async Task<ExportAuditoria?> ResgatarAsync(
        short usuarioId, string token, CancellationToken ct = default)
    {
        // A blank or whitespace token returns null before any query or audit entry.
        if (string.IsNullOrWhiteSpace(token)) return null;

        // Hashing the same way as RegistrarAsync is what lets the stored TokenHash match.
        var hash = Hash(token);
        var agora = UtcDb.Now;

        // The query filters on both hash and user, so another user's valid token is treated as
        // nonexistent.
        var linha = await _context.ExportAuditorias
            .FirstOrDefaultAsync(e => e.TokenHash == hash && e.UsuarioId == usuarioId, ct);

        // Rejections are checked in order: unknown token, then expired or missing expiry, then
        // already downloaded. Each writes its own audit entry and returns null.
        if (linha is null)
        {
            await _audit.LogWarnAsync("EXPORT", "TOKEN_INVALIDO",
                "Tentativa de resgate com token inexistente ou de outro usuário.",
                usuarioId: usuarioId);
            return null;
        }

        if (linha.TokenExpiraEm is null || linha.TokenExpiraEm < agora)
        {
            await _audit.LogWarnAsync("EXPORT", "TOKEN_EXPIRADO",
                "Token de download expirado.",
                usuarioId: usuarioId, detailJson: $@"{{""exportId"":{linha.ExportAuditoriaId}}}");
            return null;
        }

        // A second redemption after ConcluirAsync lands here and is logged as an anomaly, not just
        // a warning.
        if (linha.BaixadoEm is not null)
        {
            await _audit.LogAnomalyAsync("EXPORT", "TOKEN_REUSO",
                $@"{{""exportId"":{linha.ExportAuditoriaId},""baixadoEm"":""{linha.BaixadoEm:O}""}}",
                usuarioId: usuarioId);
            return null;
        }

        // The row is returned without being changed; the token stays redeemable until
        // ConcluirAsync sets BaixadoEm.
        return linha;
    }

    public async Task ConcluirAsync(int exportAuditoriaId, int linhas, CancellationToken ct = default)
    {
        var linha = await _context.ExportAuditorias
            .FirstOrDefaultAsync(e => e.ExportAuditoriaId == exportAuditoriaId, ct);
        // An unknown id returns quietly, with no update and no audit entry.
        if (linha is null) return;

        // Setting BaixadoEm is what makes any later ResgatarAsync call with the same token fail as
        // reuse.
        linha.BaixadoEm = UtcDb.Now;
        linha.Linhas = linhas;
        await _context.SaveChangesAsync(ct);

        await _audit.LogAsync(new AppAuditEntry
        {
            Source = "EXPORT",
            Operation = "DOWNLOAD",
            Status = "OK",
            UsuarioId = linha.UsuarioId,
            Action = linha.Escopo,
            EntityType = "ExportAuditoria",
            EntityId = exportAuditoriaId,
            ItemCount = linhas
        });
    }

    public async Task NotificarAsync(
        short usuarioId, string escopo, string? ip, CancellationToken ct = default)
    {
        var quando = AgoraFormatado();
        var titulo = "Seus dados foram exportados";
        // The scope text is lowercased for the message, so escopo must not be null here.
        var mensagem = $"Um export {escopo.ToLowerInvariant()} foi gerado em {quando}. " +
                       "Se não foi você, troque sua senha agora.";

        // Push and e-mail run in separate try blocks, so a push failure does not stop the e-mail,
        // and neither failure reaches the caller.
        try
        {
            await _push.EnviarNotificacaoAsync(usuarioId, titulo, mensagem,
                new Dictionary<string, string>
                {
                    ["tipo"] = "SEGURANCA",
                    ["url"] = "/Settings",
                });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[EXPORT] Push de aviso de export falhou (não-fatal).");
        }

        // E-mail de aviso "acabou de ser exportado" (espelha o push). Resolve o e-mail e o
        // nome do usuário; se não houver e-mail OU o envio falhar, pula em silêncio.
        try
        {
            var dest = await _context.Usuarios.AsNoTracking()
                .Where(u => u.UsuarioId == usuarioId)
                .Select(u => new { u.UsuarioEmail, u.UsuarioNome })
                .FirstOrDefaultAsync(ct);
            // This return exits the whole method, which is safe only because the e-mail is the
            // last step.
            if (dest is null || string.IsNullOrWhiteSpace(dest.UsuarioEmail)) return;

            // The body is left empty and the message uses the "export-realizado" template with
            // these variables; a missing IP is shown as "desconhecido".
            await _email.SendAsync(new EmailMessage(
                ToEmail: dest.UsuarioEmail,
                ToName: dest.UsuarioNome,
                Subject: titulo,
                HtmlBody: "",
                TemplateCode: "export-realizado",
                Variables: new Dictionary<string, object>
                {
                    ["to_name"] = dest.UsuarioNome,
                    ["escopo"] = escopo,
                    ["quando"] = quando,
                    ["ip"] = ip ?? "desconhecido",
                }), ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[EXPORT] E-mail de aviso de export falhou (não-fatal).");
        }
    }

    public async Task AuditarExportSimplesAsync(
        short usuarioId, string formato, DateTime? inicio, DateTime? fim, int? linhas,
        string? ip, CancellationToken ct = default)
    {
        await _audit.LogAsync(new AppAuditEntry
        {
            Source = "EXPORT",
            Operation = "PERIODO",
            Status = "OK",
            UsuarioId = usuarioId,
            Action = formato,
            ItemCount = linhas,
            DetailJson = $@"{{""inicio"":""{inicio:yyyy-MM-dd}"",""fim"":""{fim:yyyy-MM-dd}""," +
                         $@"""ip"":""{Truncar(ip, 64)}""}}",
        });
    }

    /// <summary>
    /// Gives lowercase hex SHA-256 of the UTF-8 token, 64 characters, matching the token's own
    /// format.
    /// </summary>
    private static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    /// <summary>
    /// Null, empty or short input comes back unchanged; a 70-character value with max 64 keeps its
    /// first 64 characters.
    /// </summary>
    private static string? Truncar(string? s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max];

    /// <summary>
    /// This uses DateTimeHelper.Now rather than UtcDb.Now, so the text shown to the user follows
    /// that helper's clock.
    /// </summary>
    private static string AgoraFormatado() =>
        DateTimeHelper.Now.ToString("dd/MM/yyyy 'às' HH:mm");
}
