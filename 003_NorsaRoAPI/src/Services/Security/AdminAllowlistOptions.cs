namespace NorsaRo.API.Services.Security;

/// <summary>
/// Allowlist de acesso do grupo <c>[Authorize(Policy = "AdminEmail")]</c>. Env var <c>ADMIN_EMAILS_CSV</c>
/// eh comma-separada lowercase. Um fallback hardcoded mantem o admin legado
/// caso o env nao seja configurado. Ips sao opcionais e usados apenas pelo audit/logs (admin IP filter
/// fica no IpWhitelistFilter global).
/// </summary>
public class AdminAllowlistOptions
{
    /// <summary>
    /// Configuration section this class binds from.
    /// </summary>
    public const string SectionName = "AdminAllowlist";

    /// <summary>
    /// Entries are trimmed when compared and matched case-insensitively. When the list is empty,
    /// the handler uses its hardcoded fallback address.
    /// </summary>
    public List<string> Emails { get; set; } = new();
    public List<string> Ips { get; set; } = new();
    /// <summary>
    /// Segredo que reverse-proxies (Nginx/Cloudflare) precisam enviar em <c>X-Internal-Auth</c>
    /// para confiarem em <c>X-Forwarded-For</c>. Sem isso, o .NET ignora XFF (ForwardedHeadersOptions
    /// default nao confia em nenhum proxy) e usa o IP do proxy como RemoteIP — o que faz
    /// RestringirLoginAdminPorIp deitar. Hoje o Nginx injeta este header via
    /// <c>add_header X-Internal-Auth $internal_auth always;</c> no bloco admin.
    /// </summary>
    public string ProxySecret { get; set; } = "";
    /// <summary>
    /// Ativa o gate de IP nas rotas /api/zone/login (admins) e /api/zone/Login/VerifyTotp.
    /// Desativado em emergencia quando um admin viaja ou usa CGNAT: setar env var
    /// <c>RESTRINGIR_LOGIN_ADMIN_POR_IP=false</c> e restart da API (leva ~45s).
    /// Para reativar, remover o override ou setar <c>true</c>.
    /// </summary>
    public bool RestringirLoginAdminPorIp { get; set; } = true;
    /// <summary>
    /// Emails (separados por virgula ou ponto-e-virgula) que recebem alerta de login admin,
    /// 2FA habilitado/desabilitado e match de IP em novo dispositivo. Deixar vazio desativa
    /// o dispatch. Env var <c>ADMIN_ALERT_RECIPIENT_EMAIL</c> ou <c>AdminAllowlist:AlertRecipientEmail</c>.
    /// </summary>
    public string AlertRecipientEmail { get; set; } = "alerts@ops.example";

    /// <summary>Lista normalizada dos destinatarios de alerta (trim, vazios removidos).</summary>
    public List<string> GetAlertRecipients()
    {
        // A null or blank value means no recipients, which turns off alert dispatch.
        if (string.IsNullOrWhiteSpace(AlertRecipientEmail))
            return new List<string>();
        return AlertRecipientEmail
            .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(e => e.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
