namespace NorsaRo.API.Services.Email;

/// <summary>
/// Rede de segurança para ambientes de teste/staging.
/// 
/// Quando a configuração <c>Email:ForceRecipient</c> está definida, todo e-mail
/// destinado a um endereço diferente é redirecionado para o endereço configurado.
/// E-mails já destinados a esse endereço passam normalmente (porém sem CC, para
/// não fazer spam duplo na sua caixa).
///
/// Sem a configuração, o provider apenas repassa ao inner sem alterar nada.
/// </summary>
public class SafetyNetEmailProvider : IEmailProvider
{
    private readonly IEmailProvider _inner;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly Microsoft.Extensions.Logging.ILogger<SafetyNetEmailProvider> _logger;

    public SafetyNetEmailProvider(
        IEmailProvider inner,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        Microsoft.Extensions.Logging.ILogger<SafetyNetEmailProvider> logger)
    {
        _inner = inner;
        _configuration = configuration;
        _logger = logger;
    }

    public Task<bool> SendAsync(EmailMessage message, CancellationToken cancellationToken = default)
    {
        // Whitespace-only or absent setting means no redirect; trimming keeps a padded address
        // from failing the comparison below.
        var forced = _configuration["Email:ForceRecipient"]?.Trim();

        if (string.IsNullOrEmpty(forced))
            return _inner.SendAsync(message, cancellationToken);

        // Only an exact case-insensitive match with no CC skips the rewrite; a matching recipient
        // with CC still falls through and loses its CC.
        if (string.Equals(forced, message.ToEmail, StringComparison.OrdinalIgnoreCase))
        {
            // Redirecionamento desnecessário; remove CC para não duplicar para a mesma caixa
            if (message.CcEmails is null || message.CcEmails.Count == 0)
                return _inner.SendAsync(message, cancellationToken);
        }

        // The original recipient is masked in the log, while the forced address is logged in full.
        _logger.LogWarning(
            "[SafetyNet] Email redirecionado: {OriginalMasked} -> {Forced}. Subject: {Subject}",
            NorsaRo.API.Helpers.SecurityHelper.MaskEmail(message.ToEmail),
            forced,
            message.Subject);

        // CC removido intencionalmente: na safety-net o CC não é honrado
        // (o original não recebe cópia se o endereço foi forçado).
        var rewritten = message with { ToEmail = forced, CcEmails = null };
        // The record copy leaves the caller's message untouched; only the copy carries the forced
        // recipient.
        return _inner.SendAsync(rewritten, cancellationToken);
    }
}
