/*
 * Wraps another IEmailProvider so that each send writes one audit entry (masked recipient, subject
 * cut to 160 chars, template code, CC count, duration, status) and then returns the inner result
 * unchanged. If the inner send throws, the exception is logged, audited as ERROR with its message
 * and stack trace, and rethrown. SafeAudit catches its own failures and only logs a warning, so
 * auditing never changes what a send returns or throws.
 */
using System.Diagnostics;
using System.Text.Json;
using NorsaRo.API.Helpers;
using NorsaRo.API.Services.Email;

namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Auditoria de cada envio de e-mail: o audit log registra o envio
/// (destinatário mascarado, sem conteúdo nem credenciais). Decorator do
/// IEmailProvider com toda a cadeia já registrada por trás.
/// </summary>
public class AuditingEmailProvider : IEmailProvider
{
    private readonly IEmailProvider _inner;
    private readonly IAppAuditLogger _audit;
    private readonly ILogger<AuditingEmailProvider> _logger;

    public AuditingEmailProvider(IEmailProvider inner, IAppAuditLogger audit,
        ILogger<AuditingEmailProvider> logger)
    {
        _inner = inner;
        _audit = audit;
        _logger = logger;
    }

    public async Task<bool> SendAsync(EmailMessage message, CancellationToken cancellationToken = default)
    {
        // Measures only the inner send; the exception path reads the elapsed time without stopping
        // the watch.
        var sw = Stopwatch.StartNew();
        bool ok = false;
        string? erro = null;
        try
        {
            ok = await _inner.SendAsync(message, cancellationToken);
        }
        catch (Exception ex)
        {
            erro = ex.Message;
            _logger.LogError(ex, "[EMAIL] Envio lançou exceção para {Dest}.",
                SecurityHelper.MaskEmail(message.ToEmail));
            await SafeAudit(message, sw.ElapsedMilliseconds, "ERROR", ex.Message, ex);
            // Bare throw keeps the original stack trace for callers once the audit has run.
            throw;
        }
        sw.Stop();
        // Only reached when the inner call returned, so erro is still null here; a false return is
        // recorded as ERROR with no message.
        await SafeAudit(message, sw.ElapsedMilliseconds, ok ? "OK" : "ERROR", erro, null);
        return ok;
    }

    /// <summary>
    /// ex is non-null only on the exception path, which is the only case where StackTrace gets
    /// filled.
    /// </summary>
    private async Task SafeAudit(EmailMessage message, long ms, string status, string? erro, Exception? ex)
    {
        try
        {
            var detail = JsonSerializer.Serialize(new
            {
                destinatario = SecurityHelper.MaskEmail(message.ToEmail),
                assunto = Truncar(message.Subject, 160),
                template = message.TemplateCode,
                inline = string.IsNullOrEmpty(message.TemplateCode),
                cc = message.CcEmails?.Count ?? 0,
            });
            await _audit.LogAsync(new AppAuditEntry
            {
                Source = "EMAIL",
                Operation = "SEND",
                Status = status,
                Action = message.TemplateCode ?? "INLINE",
                DurationMs = (int)ms,
                DetailJson = detail,
                ErrorMessage = erro,
                StackTrace = ex?.StackTrace,
            });
        }
        catch (Exception auditEx)
        {
            _logger.LogWarning(auditEx, "[EMAIL] Falha ao auditar envio (não-fatal).");
        }
    }

    /// <summary>
    /// Null or empty gives "", so the serialized detail never holds null. A 200-char subject with
    /// max 160 keeps chars 0–159.
    /// </summary>
    private static string Truncar(string s, int max) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s[..max]);
}
