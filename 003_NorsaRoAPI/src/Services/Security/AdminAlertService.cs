using Microsoft.Extensions.Logging;

namespace NorsaRo.API.Services.Security;

/// <summary>
/// Notificacao por email para eventos de acesso admin. Best-effort: se o SMTP falhar ou
/// nao estiver configurado, apenas loga e segue (o audit JSON e o AdminAuditService ja
/// tem o registro). O email complementa para alertar o operador em tempo real do painel.
/// </summary>
public class AdminAlertService : IAdminAlertService
{
    private readonly IEmailService _email;
    private readonly ILogger<AdminAlertService> _logger;

    public AdminAlertService(IEmailService email, ILogger<AdminAlertService> logger)
    {
        _email = email;
        _logger = logger;
    }

    /// <summary>
    /// Never throws. Every failure, including in building the body, is logged and swallowed, so
    /// callers need not guard the call.
    /// </summary>
    public async Task NotifyAsync(string eventName, string adminEmail, string? details, Microsoft.AspNetCore.Http.HttpContext? ctx = null)
    {
        try
        {
            // Without an HttpContext, IP and User-Agent show as "-".
            var ip = ctx?.Connection?.RemoteIpAddress?.ToString() ?? "-";
            var ua = ctx?.Request?.Headers["User-Agent"].ToString() ?? "-";
            var when = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
            // Each value coming from the caller or the request is HTML-encoded before it goes into
            // the HTML body.
            var body = new System.Text.StringBuilder()
                .AppendLine($"<p><strong>Evento admin NorsaRo:</strong> {System.Net.WebUtility.HtmlEncode(eventName)}</p>")
                .AppendLine($"<p><strong>Quando:</strong> {when}</p>")
                .AppendLine($"<p><strong>Admin:</strong> {System.Net.WebUtility.HtmlEncode(adminEmail)}</p>")
                .AppendLine($"<p><strong>IP:</strong> {System.Net.WebUtility.HtmlEncode(ip)}</p>")
                .AppendLine($"<p><strong>User-Agent:</strong> {System.Net.WebUtility.HtmlEncode(ua)}</p>")
                .AppendLine($"<hr><p><strong>Detalhes:</strong></p><pre style=\"font-size:.8rem;white-space:pre-wrap\">{System.Net.WebUtility.HtmlEncode(details)}</pre>")
                .AppendLine("<p style=\"color:#888;font-size:.8rem\">Se voce nao reconhece essa acao, revogue a sessao do admin imediatamente e revise PluggyUsageLog WHERE Action LIKE 'ADMIN_%'.</p>")
                .ToString();

            // Who receives the mail is decided by IEmailService, not here.
            await _email.SendToAdminsAsync("[MZ admin] " + eventName, body);
            _logger.LogInformation("[ADMIN ALERT] Sent {Event} to configured admins", eventName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ADMIN ALERT] Failed to send {Event}", eventName);
        }
    }
}
