/*
 * Builds and sends the application's transactional emails: verification and password-reset links,
 * PIN codes, premium subscription notices, alerts, share and loan invitations, loan payment
 * reminders, notices about overlapping store and payment-provider subscriptions, and admin
 * messages. Most public methods build an HTML body from verbatim interpolated strings and
 * HTML-encode the user names they show. Each method then awaits at most one SendAsync call on the
 * injected IEmailProvider, and nothing catches its exceptions, so provider failures reach the
 * caller. Most messages carry, besides the finished body, a template code and a dictionary of the
 * raw, unencoded values. Configuration is read on each call: App:BaseUrl for links and the admin
 * allowlist options for admin recipients, so the service keeps no mutable state between sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NorsaRo.API.Services.Email;
using NorsaRo.API.Services.Security;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// Implements IEmailService. No method here has a try/catch around a send, so an exception
    /// thrown by the provider leaves the awaiting public method unchanged. Each caller decides
    /// whether a failed email should abort its own operation.
    /// </summary>
    public class EmailService : IEmailService
    {
        /// <summary>
        /// Delivery backend. Every public method ends in exactly one awaited SendAsync on it,
        /// except SendToAdminsAsync when it finds no recipient.
        /// </summary>
        private readonly IEmailProvider _provider;
        /// <summary>
        /// Queried on each call for App:BaseUrl rather than cached. If the configuration source
        /// reloads, a changed base URL reaches the next link built.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly ILogger<EmailService> _logger;
        /// <summary>
        /// An options monitor, not a snapshot. CurrentValue is read on every admin send, so the
        /// recipient list follows configuration reloads without rebuilding this service.
        /// </summary>
        private readonly IOptionsMonitor<AdminAllowlistOptions> _adminOptions;

        /// <summary>
        /// Only stores the injected services. No argument is checked here, so a missing dependency
        /// shows up only when a method first uses it.
        /// </summary>
        public EmailService(
            IEmailProvider provider,
            IConfiguration configuration,
            ILogger<EmailService> logger,
            IOptionsMonitor<AdminAllowlistOptions> adminOptions)
        {
            _provider = provider;
            _configuration = configuration;
            _logger = logger;
            _adminOptions = adminOptions;
        }

        /// <summary>
        /// Splits the configured alert recipients into one To address plus the rest as Cc, because
        /// an EmailMessage takes a single ToEmail. Example: [a, b, c] gives To a and Cc [b, c], and
        /// a single entry gives an empty Cc. An empty list logs a warning and returns a null To
        /// with an empty Cc, which SendToAdminsAsync treats as nothing to send.
        /// </summary>
        private (string? To, List<string> Cc) GetAdminRecipients()
        {
            // The list order decides who becomes To. This method neither filters nor reorders the
            // entries it gets.
            var all = _adminOptions.CurrentValue.GetAlertRecipients();
            // The Cc list returned in this case is an empty list, not null, so callers never have
            // to null-check it.
            if (all.Count == 0)
            {
                _logger.LogWarning("Nenhum destinatário admin configurado em AdminAllowlist:AlertRecipientEmail");
                return (null, new List<string>());
            }
            // Skip(1) on a one-element list yields an empty sequence, so a lone admin gets the
            // mail as To with no Cc.
            return (all[0], all.Skip(1).ToList());
        }

        /// <summary>
        /// Sends the account verification mail with a link built from App:BaseUrl and the given
        /// token. The encoded name goes into the body, while the raw name goes to ToName and the
        /// to_name variable.
        /// </summary>
        public async Task SendEmailVerificationAsync(string toEmail, string toName, string verificationToken)
        {
            // Falls back to a local development address when App:BaseUrl is missing. Unlike the
            // share and loan methods, the value is not trimmed of a trailing slash before the path
            // is appended.
            var baseUrl = _configuration["App:BaseUrl"] ?? "http://localhost:5000";
            // The token is appended after token= as passed in. The same string is used for the
            // button href and for the verification_link variable, so both always carry the same
            // URL.
            var verificationLink = $"{baseUrl}/Account/VerifyEmail?token={verificationToken}";
            // Encoding before interpolation stops characters such as < or & in a name from being
            // read as markup. For example, a name containing & is rendered from &amp;.
            var nome = WebUtility.HtmlEncode(toName);

            // In this verbatim interpolated string the CSS braces are doubled ({{ }}) so they come
            // out literal, and only {nome} and {verificationLink} are substituted. The 24-hour
            // expiry is wording only; nothing in this method sets or checks it.
            var htmlBody = $@"
                <!DOCTYPE html>
                <html>
                <head>
                    <style>
                        body {{ font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; background-color: #f4f4f4; margin: 0; padding: 0; }}
                        .container {{ max-width: 600px; margin: 40px auto; background: white; border-radius: 10px; overflow: hidden; box-shadow: 0 4px 6px rgba(0,0,0,0.1); }}
                        .header {{ background: linear-gradient(135deg, #667eea 0%, #764ba2 100%); color: white; padding: 40px 20px; text-align: center; }}
                        .header h1 {{ margin: 0; font-size: 28px; }}
                        .content {{ padding: 40px 30px; }}
                        .content h2 {{ color: #333; margin-top: 0; }}
                        .content p {{ color: #666; line-height: 1.6; }}
                        .button {{ display: inline-block; background: #28a745; color: white; padding: 15px 40px; text-decoration: none; border-radius: 5px; font-weight: bold; margin: 20px 0; }}
                        .button:hover {{ background: #218838; }}
                        .footer {{ background: #f8f9fa; padding: 20px; text-align: center; color: #999; font-size: 12px; }}
                        .warning {{ background: #fff3cd; border-left: 4px solid #ffc107; padding: 15px; margin: 20px 0; }}
                    </style>
                </head>
                <body>
                    <div class='container'>
                        <div class='header'>
                            <h1>🎉 Bem-vindo ao WellaVik!</h1>
                        </div>
                        <div class='content'>
                            <h2>Olá, {nome}!</h2>
                            <p>Obrigado por se cadastrar no <strong>WellaVik</strong>, seu assistente financeiro inteligente.</p>
                            <p>Para começar a usar sua conta, precisamos confirmar seu endereço de email. Clique no botão abaixo:</p>
                            <div style='text-align: center;'>
                                <a href='{verificationLink}' class='button'>Confirmar Meu Email</a>
                            </div>
                            <div class='warning'>
                                <strong>⏰ Importante:</strong> Este link expira em 24 horas.
                            </div>
                            <p style='font-size: 12px; color: #999; margin-top: 30px;'>
                                Se você não criou uma conta no WellaVik, pode ignorar este email com segurança.
                            </p>
                         </div>
                        <div class='footer'>
                            <p>&copy; 2026 WellaVik. Todos os direitos reservados.</p>
                            <p>Este é um email automático, por favor não responda.</p>
                        </div>
                    </div>
                </body>
                </html>";

            // Sends the prebuilt HTML together with the template code email-verification and the
            // raw name and link. A provider that renders by template code therefore gets unencoded
            // values, not the encoded nome.
            await _provider.SendAsync(new EmailMessage(
                ToEmail: toEmail,
                ToName: toName,
                Subject: "Confirme seu email - WellaVik",
                HtmlBody: htmlBody,
                TemplateCode: "email-verification",
                Variables: new Dictionary<string, object?>
                {
                    ["to_name"] = toName,
                    ["verification_link"] = verificationLink
                }));
        }

        /// <summary>
        /// Same flow as SendEmailVerificationAsync, but the link points to /Account/ResetPassword
        /// and the message uses the password-reset template code.
        /// </summary>
        public async Task SendPasswordResetAsync(string toEmail, string toName, string resetToken)
        {
            // Same fallback rule as in the verification mail: the local address is used only when
            // the key is missing, and no trailing slash is trimmed.
            var baseUrl = _configuration["App:BaseUrl"] ?? "http://localhost:5000";
            // The reset token is appended as passed. The resulting link feeds both the button and
            // the reset_link variable.
            var resetLink = $"{baseUrl}/Account/ResetPassword?token={resetToken}";
            // Encoded copy for the greeting only. The raw toName is kept for ToName and the
            // variables below.
            var nome = WebUtility.HtmlEncode(toName);

            // Substitutes just the encoded name and the reset link. The one-hour validity stated
            // in the body is text; nothing here enforces it.
            var htmlBody = $@"
                <!DOCTYPE html>
                <html>
                <head>
                    <style>
                        body {{ font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; background-color: #f4f4f4; margin: 0; padding: 0; }}
                        .container {{ max-width: 600px; margin: 40px auto; background: white; border-radius: 10px; overflow: hidden; box-shadow: 0 4px 6px rgba(0,0,0,0.1); }}
                        .header {{ background: linear-gradient(135deg, #4facfe 0%, #00f2fe 100%); color: white; padding: 40px 20px; text-align: center; }}
                        .header h1 {{ margin: 0; font-size: 28px; }}
                        .content {{ padding: 40px 30px; }}
                        .content p {{ color: #666; line-height: 1.6; }}
                        .button {{ display: inline-block; background: #007bff; color: white; padding: 15px 40px; text-decoration: none; border-radius: 5px; font-weight: bold; margin: 20px 0; }}
                        .warning {{ background: #fff3cd; border-left: 4px solid #ffc107; padding: 15px; margin: 20px 0; }}
                        .footer {{ background: #f8f9fa; padding: 20px; text-align: center; color: #999; font-size: 12px; }}
                    </style>
                </head>
                <body>
                    <div class='container'>
                        <div class='header'>
                            <h1>🔑 Recuperação de Senha</h1>
                        </div>
                        <div class='content'>
                            <h2>Olá, {nome}!</h2>
                            <p>Recebemos uma solicitação para redefinir a senha da sua conta no <strong>WellaVik</strong>.</p>
                            <p>Se você fez esta solicitação, clique no botão abaixo para criar uma nova senha:</p>
                            <div style='text-align: center;'>
                                <a href='{resetLink}' class='button'>Redefinir Minha Senha</a>
                            </div>
                            <div class='warning'>
                                <strong>⏰ Atenção:</strong> Este link é válido por apenas 1 hora.
                            </div>
                            <p style='font-size: 12px; color: #999; margin-top: 30px;'>
                                Se você não solicitou a redefinição de senha, ignore este email. Sua senha permanecerá a mesma.
                            </p>
                        </div>
                        <div class='footer'>
                            <p>&copy; 2026 WellaVik. Todos os direitos reservados.</p>
                        </div>
                    </div>
                </body>
                </html>";

            // Carries the raw name and link under to_name and reset_link, next to the finished
            // HTML body.
            await _provider.SendAsync(new EmailMessage(
                ToEmail: toEmail,
                ToName: toName,
                Subject: "Recuperação de Senha - WellaVik",
                HtmlBody: htmlBody,
                TemplateCode: "password-reset",
                Variables: new Dictionary<string, object?>
                {
                    ["to_name"] = toName,
                    ["reset_link"] = resetLink
                }));
        }

        /// <summary>
        /// Sends a bare numeric or textual PIN for sign-up validation. There is no name parameter,
        /// so the body has no greeting and ToName is null.
        /// </summary>
        public async Task SendPinValidation(string toEmail, string pin)
        {
             // The pin is placed in the highlighted block exactly as passed. The 15-minute expiry
             // text is not tied to any value in this method.
             var htmlBody = $@"
                <!DOCTYPE html>
                <html>
                <head>
                    <style>
                        body {{ font-family: 'Segoe UI', sans-serif; background-color: #f4f4f4; padding: 20px; }}
                        .container {{ max-width: 500px; margin: 0 auto; background: white; border-radius: 10px; padding: 40px; text-align: center; box-shadow: 0 4px 6px rgba(0,0,0,0.1); }}
                        .pin {{ font-size: 32px; letter-spacing: 5px; font-weight: bold; color: #2563EB; background: #EFF6FF; padding: 20px; border-radius: 8px; margin: 20px 0; display: inline-block; }}
                        h1 {{ color: #1E293B; margin-top: 0; }}
                        p {{ color: #64748B; }}
                    </style>
                </head>
                <body>
                    <div class='container'>
                        <h1>Seu Código de Verificação</h1>
                        <p>Use o código abaixo para validar seu cadastro no aplicativo WellaVik:</p>
                        <div class='pin'>{pin}</div>
                        <p>Este código expira em 15 minutos.</p>
                        <p style='font-size: 12px; margin-top: 30px;'>Se você não solicitou este código, ignore este email.</p>
                    </div>
                </body>
                </html>";

            // No display name is given. The only variable is the pin, the same value shown in the
            // body.
            await _provider.SendAsync(new EmailMessage(
                ToEmail: toEmail,
                ToName: null,
                Subject: "Seu Código de Acesso - WellaVik",
                HtmlBody: htmlBody,
                TemplateCode: "pin-validation",
                Variables: new Dictionary<string, object?>
                {
                    ["pin"] = pin
                }));
        }

         /// <summary>
         /// PIN variant of password recovery. It shares the compact layout of SendPinValidation,
         /// adds an encoded greeting and a warning box, and uses the template code
         /// password-reset-pin.
         /// </summary>
         public async Task SendPasswordResetPinAsync(string toEmail, string toName, string pin)
        {
            // Only the name is encoded; the pin is inserted into the body unchanged, as in
            // SendPinValidation.
            var nome = WebUtility.HtmlEncode(toName);
            var htmlBody = $@"
                <!DOCTYPE html>
                <html>
                <head>
                    <style>
                        body {{ font-family: 'Segoe UI', sans-serif; background-color: #f4f4f4; padding: 20px; }}
                        .container {{ max-width: 500px; margin: 0 auto; background: white; border-radius: 10px; padding: 40px; text-align: center; box-shadow: 0 4px 6px rgba(0,0,0,0.1); }}
                        .pin {{ font-size: 32px; letter-spacing: 5px; font-weight: bold; color: #D4AF37; background: #FEF3C7; padding: 20px; border-radius: 8px; margin: 20px 0; display: inline-block; }}
                        h1 {{ color: #1E293B; margin-top: 0; }}
                        p {{ color: #64748B; }}
                        .warning {{ background: #FEE2E2; padding: 15px; border-radius: 8px; color: #991B1B; margin-top: 20px; }}
                    </style>
                </head>
                <body>
                    <div class='container'>
                        <h1>🔐 Recuperação de Senha</h1>
                        <p>Olá, {nome}!</p>
                        <p>Você solicitou a recuperação de senha. Use o código abaixo no aplicativo:</p>
                        <div class='pin'>{pin}</div>
                        <p>Este código expira em <strong>15 minutos</strong>.</p>
                        <div class='warning'>
                            <strong>⚠️ Atenção:</strong> Se você não solicitou esta recuperação, ignore este email e sua senha permanecerá inalterada.
                        </div>
                    </div>
                </body>
                </html>";

            // Both to_name and pin go into the variables raw, next to the HTML that holds the
            // encoded name.
            await _provider.SendAsync(new EmailMessage(
                ToEmail: toEmail,
                ToName: toName,
                Subject: "Recuperação de Senha - WellaVik",
                HtmlBody: htmlBody,
                TemplateCode: "password-reset-pin",
                Variables: new Dictionary<string, object?>
                {
                    ["to_name"] = toName,
                    ["pin"] = pin
                }));
        }

        /// <summary>
        /// Pass-through for callers that build their own HTML. Subject and htmlContent are
        /// forwarded unchanged, with no template code or variables. The optional unsubscribeUrl is
        /// forwarded as is, and stays null when omitted.
        /// </summary>
        public async Task SendHtmlEmailAsync(string toEmail, string toName, string subject, string htmlContent, string? unsubscribeUrl = null)
        {
            await _provider.SendAsync(new EmailMessage(
                ToEmail: toEmail,
                ToName: toName,
                Subject: subject,
                HtmlBody: htmlContent,
                UnsubscribeUrl: unsubscribeUrl));
        }

        /// <summary>
        /// Confirms a premium cancellation and shows how many days of access remain before
        /// expirationDate, plus the date itself.
        /// </summary>
        public async Task SendUserPremiumCancelledAsync(string toEmail, string userName, string planName, DateTime? expirationDate)
        {
            // A null date prints the fallback text em breve. Otherwise the date is written
            // day/month/year, where the slashes follow the current culture's date separator.
            var expirationStr = expirationDate.HasValue
                ? expirationDate.Value.ToString("dd/MM/yyyy")
                : "em breve";

            // TimeSpan.Days keeps whole days and drops the fraction, and Math.Max turns past dates
            // into zero. Example: an expiry 10 days 20 hours after UtcNow gives 10, and one 3 days
            // in the past gives -3, shown as 0. The subtraction ignores DateTimeKind, so
            // expirationDate must be in UTC for the count to match. A null date gives 0 days.
            var remainDays = expirationDate.HasValue
                ? Math.Max(0, (expirationDate.Value - DateTime.UtcNow).Days)
                : 0;

            // Name and plan are both encoded for the body. The raw values are kept for ToName and
            // the variables.
            var nome = WebUtility.HtmlEncode(userName);
            var plano = WebUtility.HtmlEncode(planName);

            // Doubled quotes inside this verbatim string emit the literal quotation marks around
            // the quote. The only substitutions are plano, remainDays, nome and expirationStr; the
            // call-to-action link and the list of lost features are fixed text.
            var htmlBody = $@"
                <!DOCTYPE html>
                <html>
                <head>
                    <style>
                        body {{ font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; background-color: #f4f4f4; margin: 0; padding: 0; }}
                        .container {{ max-width: 600px; margin: 40px auto; background: white; border-radius: 10px; overflow: hidden; box-shadow: 0 4px 20px rgba(0,0,0,0.1); }}
                        .header {{ background: linear-gradient(135deg, #1a1a2e 0%, #16213e 50%, #0f3460 100%); color: white; padding: 50px 30px; text-align: center; }}
                        .header h1 {{ margin: 0; font-size: 26px; font-weight: 300; letter-spacing: 1px; }}
                        .header .subtitle {{ margin: 15px 0 0; font-size: 16px; opacity: 0.8; }}
                        .countdown {{ background: linear-gradient(135deg, #D4AF37 0%, #F5D769 50%, #D4AF37 100%); padding: 25px; text-align: center; }}
                        .countdown .days {{ font-size: 48px; font-weight: bold; color: #1a1a2e; margin: 0; }}
                        .countdown .label {{ font-size: 14px; color: #1a1a2e; text-transform: uppercase; letter-spacing: 2px; opacity: 0.8; }}
                        .content {{ padding: 40px 30px; }}
                        .content p {{ color: #555; line-height: 1.7; font-size: 15px; margin: 15px 0; }}
                        .greeting {{ color: #1a1a2e; font-size: 20px; font-weight: 600; margin-bottom: 20px; }}
                        .losing-box {{ background: #fff8f0; border: 1px solid #ffe0b2; border-radius: 8px; padding: 20px; margin: 25px 0; }}
                        .losing-box h3 {{ color: #e65100; margin: 0 0 12px; font-size: 15px; }}
                        .losing-box ul {{ margin: 0; padding-left: 20px; color: #666; }}
                        .losing-box li {{ margin: 5px 0; font-size: 14px; }}
                        .cta-section {{ text-align: center; margin: 35px 0 10px; }}
                        .cta-button {{ display: inline-block; background: linear-gradient(135deg, #D4AF37 0%, #C5A028 100%); color: #1a1a2e; padding: 16px 50px; text-decoration: none; border-radius: 50px; font-weight: bold; font-size: 16px; letter-spacing: 0.5px; box-shadow: 0 4px 15px rgba(212,175,55,0.3); }}
                        .cta-sub {{ font-size: 12px; color: #999; margin-top: 10px; }}
                        .divider {{ height: 1px; background: linear-gradient(to right, transparent, #ddd, transparent); margin: 30px 0; }}
                        .quote {{ font-style: italic; color: #888; text-align: center; font-size: 14px; padding: 0 20px; }}
                        .footer {{ background: #1a1a2e; padding: 25px; text-align: center; color: #D4AF37; font-size: 12px; }}
                        .footer a {{ color: #D4AF37; text-decoration: none; }}
                    </style>
                </head>
                <body>
                    <div class='container'>
                        <div class='header'>
                            <h1>Sentiremos sua falta</h1>
                            <p class='subtitle'>Sua assinatura {plano} foi cancelada</p>
                        </div>

                        <div class='countdown'>
                            <p class='days'>{remainDays}</p>
                            <p class='label'>dias restantes de Premium</p>
                        </div>

                        <div class='content'>
                            <p class='greeting'>Oi, {nome}!</p>

                            <p>
                                Recebemos seu pedido de cancelamento. Respeitamos sua decisão,
                                mas queremos que saiba: <strong>até {expirationStr}</strong>,
                                você ainda tem acesso completo a todos os recursos premium.
                            </p>

                            <div class='losing-box'>
                                <h3>Ao final do período, você perderá acesso a:</h3>
                                <ul>
                                    <li>Open Finance — sincronização automática com seus bancos</li>
                                    <li>Importação automática de transações bancárias</li>
                                    <li>Conexão com múltiplas instituições financeiras</li>
                                </ul>
                            </div>

                            <div class='divider'></div>

                            <p class='quote'>
                                ""O controle financeiro não é sobre restringir — é sobre dar liberdade para escolher.""
                            </p>

                            <div class='divider'></div>

                            <p style='text-align: center; color: #666;'>
                                Mudou de ideia? Você pode reativar a qualquer momento
                                diretamente pelo app.
                            </p>

                            <div class='cta-section'>
                                <a href='https://financas-app.example' class='cta-button'>
                                    Manter meu Premium
                                </a>
                                <p class='cta-sub'>Reative pelo app na seção Premium</p>
                            </div>
                        </div>

                        <div class='footer'>
                            <p>WellaVik — Suas finanças, seu controle.</p>
                            <p style='margin-top: 10px; opacity: 0.7;'>
                                Este é um email automático. Dúvidas? <a href='mailto:contato@financas-app.example'>Fale conosco</a>
                            </p>
                        </div>
                    </div>
                </body>
                </html>";

            // Variables hold the raw names, the same expiration text shown in the body, and
            // days_remaining as an int rather than a string.
            await _provider.SendAsync(new EmailMessage(
                ToEmail: toEmail,
                ToName: userName,
                Subject: "Sentiremos sua falta — WellaVik Premium",
                HtmlBody: htmlBody,
                TemplateCode: "premium-cancelled",
                Variables: new Dictionary<string, object?>
                {
                    ["user_name"] = userName,
                    ["plan_name"] = planName,
                    ["expiration_text"] = expirationStr,
                    ["days_remaining"] = remainDays
                }));
        }

        /// <summary>
        /// Premium activation welcome. Only the user and plan names vary and both are encoded; the
        /// benefit list, quote and button link are fixed text in the body.
        /// </summary>
        public async Task SendUserPremiumWelcomeAsync(string toEmail, string userName, string planName)
        {
            // Encoded copies are used only inside the HTML. userName and planName go to ToName and
            // the variables unencoded.
            var nome = WebUtility.HtmlEncode(userName);
            var plano = WebUtility.HtmlEncode(planName);
            var htmlBody = $@"
                <!DOCTYPE html>
                <html>
                <head>
                    <style>
                        body {{ font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; background-color: #f4f4f4; margin: 0; padding: 0; }}
                        .container {{ max-width: 600px; margin: 40px auto; background: white; border-radius: 10px; overflow: hidden; box-shadow: 0 4px 20px rgba(0,0,0,0.1); }}
                        .header {{ background: linear-gradient(135deg, #D4AF37 0%, #F5D769 50%, #D4AF37 100%); color: #1a1a2e; padding: 50px 30px; text-align: center; }}
                        .header h1 {{ margin: 0; font-size: 28px; font-weight: bold; }}
                        .header .subtitle {{ margin: 15px 0 0; font-size: 16px; opacity: 0.8; }}
                        .header .crown {{ font-size: 60px; margin-bottom: 15px; }}
                        .content {{ padding: 40px 30px; }}
                        .content p {{ color: #555; line-height: 1.7; font-size: 15px; margin: 15px 0; }}
                        .greeting {{ color: #1a1a2e; font-size: 22px; font-weight: 600; margin-bottom: 5px; }}
                        .benefit {{ display: table; width: 100%; margin: 12px 0; }}
                        .benefit-icon {{ display: table-cell; width: 50px; vertical-align: top; font-size: 28px; padding-top: 2px; }}
                        .benefit-text {{ display: table-cell; vertical-align: top; }}
                        .benefit-text h4 {{ margin: 0 0 4px; color: #1a1a2e; font-size: 16px; }}
                        .benefit-text p {{ margin: 0; color: #666; font-size: 14px; line-height: 1.5; }}
                        .benefits-section {{ background: #fafafa; border-radius: 10px; padding: 25px; margin: 25px 0; }}
                        .benefits-title {{ text-align: center; color: #1a1a2e; font-size: 18px; font-weight: 600; margin: 0 0 20px; }}
                        .divider {{ height: 1px; background: linear-gradient(to right, transparent, #D4AF37, transparent); margin: 30px 0; }}
                        .cta-section {{ text-align: center; margin: 30px 0 10px; }}
                        .cta-button {{ display: inline-block; background: linear-gradient(135deg, #D4AF37 0%, #C5A028 100%); color: #1a1a2e; padding: 16px 50px; text-decoration: none; border-radius: 50px; font-weight: bold; font-size: 16px; letter-spacing: 0.5px; box-shadow: 0 4px 15px rgba(212,175,55,0.3); }}
                        .footer {{ background: #1a1a2e; padding: 25px; text-align: center; color: #D4AF37; font-size: 12px; }}
                        .footer a {{ color: #D4AF37; text-decoration: none; }}
                    </style>
                </head>
                <body>
                    <div class='container'>
                        <div class='header'>
                            <div class='crown'>👑</div>
                            <h1>Bem-vindo ao Premium!</h1>
                            <p class='subtitle'>Plano {plano} ativado com sucesso</p>
                        </div>

                        <div class='content'>
                            <p class='greeting'>Parabéns, {nome}!</p>
                            <p>
                                Você acaba de desbloquear todo o potencial do WellaVik.
                                Agora suas finanças estão nas melhores mãos — as suas, com as ferramentas certas.
                            </p>

                            <div class='benefits-section'>
                                <p class='benefits-title'>✨ Seus novos superpoderes</p>

                                <div class='benefit'>
                                    <div class='benefit-icon'>🏦</div>
                                    <div class='benefit-text'>
                                        <h4>Open Finance</h4>
                                        <p>Conecte até 2 instituições bancárias e importe transações automaticamente. Chega de digitar tudo na mão!</p>
                                    </div>
                                </div>

                                <div class='benefit'>
                                    <div class='benefit-icon'>💳</div>
                                    <div class='benefit-text'>
                                        <h4>Contas Ilimitadas</h4>
                                        <p>Crie quantas contas bancárias, cartões de crédito e investimentos precisar, sem restrições.</p>
                                    </div>
                                </div>

                                <div class='benefit'>
                                    <div class='benefit-icon'>📁</div>
                                    <div class='benefit-text'>
                                        <h4>Categorias Ilimitadas</h4>
                                        <p>Organize suas finanças do seu jeito, criando categorias personalizadas sem limites.</p>
                                    </div>
                                </div>

                                <div class='benefit'>
                                    <div class='benefit-icon'>📊</div>
                                    <div class='benefit-text'>
                                        <h4>Exportações Ilimitadas</h4>
                                        <p>Exporte seus relatórios e dados sempre que precisar, em qualquer período.</p>
                                    </div>
                                </div>

                                <div class='benefit'>
                                    <div class='benefit-icon'>🔄</div>
                                    <div class='benefit-text'>
                                        <h4>Sincronização Avançada</h4>
                                        <p>Seus dados sempre atualizados em todos os dispositivos — celular, tablet e computador.</p>
                                    </div>
                                </div>

                                <div class='benefit'>
                                    <div class='benefit-icon'>🎯</div>
                                    <div class='benefit-text'>
                                        <h4>Suporte Prioritário</h4>
                                        <p>Atendimento preferencial para tirar suas dúvidas e resolver qualquer questão.</p>
                                    </div>
                                </div>
                            </div>

                            <div class='divider'></div>

                            <p style='text-align: center; color: #666; font-style: italic;'>
                                ""O primeiro passo para a liberdade financeira é saber exatamente para onde vai cada centavo.""
                            </p>

                            <div class='divider'></div>

                            <p style='text-align: center; color: #555;'>
                                Comece agora mesmo explorando os recursos Premium. Estamos juntos nessa jornada!
                            </p>

                            <div class='cta-section'>
                                <a href='https://financas-app.example' class='cta-button'>
                                    Explorar meu Premium
                                </a>
                            </div>
                        </div>

                        <div class='footer'>
                            <p>💎 WellaVik Premium — Suas finanças, sem limites.</p>
                            <p style='margin-top: 10px; opacity: 0.7;'>
                                Dúvidas? <a href='mailto:contato@financas-app.example'>Fale conosco</a>
                            </p>
                        </div>
                    </div>
                </body>
                </html>";

            // The subject is fixed and includes an emoji. Only the two raw names are passed as
            // variables.
            await _provider.SendAsync(new EmailMessage(
                ToEmail: toEmail,
                ToName: userName,
                Subject: "🎉 Bem-vindo ao WellaVik Premium!",
                HtmlBody: htmlBody,
                TemplateCode: "premium-welcome",
                Variables: new Dictionary<string, object?>
                {
                    ["user_name"] = userName,
                    ["plan_name"] = planName
                }));
        }

        /// <summary>
        /// Generic alert with a title, a message and an optional action link. Only toName is
        /// encoded here. titulo and mensagem are inserted into the body and subject as given, so
        /// any markup they carry is rendered as markup.
        /// </summary>
        public async Task SendAlertaEmailAsync(string toEmail, string toName, string titulo, string mensagem, string? linkAcao = null)
        {
            // Encoded for the greeting only. ToName and to_name receive the raw toName.
            var nome = WebUtility.HtmlEncode(toName);
            // IsNullOrEmpty means a null or an empty link drops the whole button block and leaves
            // the {linkAcaoHtml} slot empty. Any other value, including whitespace, produces a Ver
            // Detalhes button whose href is that value.
            var linkAcaoHtml = string.IsNullOrEmpty(linkAcao)
                ? ""
                : $@"<div style='text-align: center; margin: 30px 0;'>
                        <a href='{linkAcao}' class='button'>Ver Detalhes</a>
                     </div>";

            // The optional button fragment is already HTML, so it is spliced in as is between the
            // alert box and the footer note.
            var htmlBody = $@"
                <!DOCTYPE html>
                <html>
                <head>
                    <style>
                        body {{ font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; background-color: #f4f4f4; margin: 0; padding: 0; }}
                        .container {{ max-width: 600px; margin: 40px auto; background: white; border-radius: 10px; overflow: hidden; box-shadow: 0 4px 6px rgba(0,0,0,0.1); }}
                        .header {{ background: linear-gradient(135deg, #667eea 0%, #764ba2 100%); color: white; padding: 40px 20px; text-align: center; }}
                        .header h1 {{ margin: 0; font-size: 28px; }}
                        .content {{ padding: 40px 30px; }}
                        .content h2 {{ color: #333; margin-top: 0; }}
                        .content p {{ color: #666; line-height: 1.6; }}
                        .button {{ display: inline-block; background: #667eea; color: white; padding: 15px 40px; text-decoration: none; border-radius: 5px; font-weight: bold; margin: 20px 0; }}
                        .button:hover {{ background: #5568d3; }}
                        .alert-box {{ background: #f0f4ff; border-left: 4px solid #667eea; padding: 20px; margin: 20px 0; border-radius: 5px; }}
                        .footer {{ background: #f8f9fa; padding: 20px; text-align: center; color: #999; font-size: 12px; }}
                    </style>
                </head>
                <body>
                    <div class='container'>
                        <div class='header'>
                            <h1>🔔 Alerta WellaVik</h1>
                        </div>
                        <div class='content'>
                            <h2>Olá, {nome}!</h2>
                            <div class='alert-box'>
                                <h3 style='margin-top: 0; color: #667eea;'>{titulo}</h3>
                                <p style='margin-bottom: 0;'>{mensagem}</p>
                            </div>
                            {linkAcaoHtml}
                            <p style='font-size: 12px; color: #999; margin-top: 30px;'>
                                Você está recebendo este alerta porque ativou notificações por email no WellaVik.
                                <br/>Para alterar suas preferências, acesse Configurações → Alertas.
                            </p>
                        </div>
                        <div class='footer'>
                            <p>&copy; 2026 WellaVik. Todos os direitos reservados.</p>
                            <p>Este é um email automático, por favor não responda.</p>
                        </div>
                    </div>
                </body>
                </html>";

            // The subject wraps titulo between a bell prefix and the app suffix. link_acao is null
            // in the variables when no link was given.
            await _provider.SendAsync(new EmailMessage(
                ToEmail: toEmail,
                ToName: toName,
                Subject: $"🔔 {titulo} - WellaVik",
                HtmlBody: htmlBody,
                TemplateCode: "alerta",
                Variables: new Dictionary<string, object?>
                {
                    ["to_name"] = toName,
                    ["titulo"] = titulo,
                    ["mensagem"] = mensagem,
                    ["link_acao"] = linkAcao
                }));
        }

        /// <summary>
        /// Invitation mail for a shared account or, when isLoan is true, for following a loan.
        /// jaTemConta chooses a login path for existing users or a registration path for new ones.
        /// Together the two flags pick one of four template codes, with matching titles,
        /// call-to-action text and step lists.
        /// </summary>
        public async Task SendShareInviteAsync(string toEmail, string ownerNome, string contaDes, bool jaTemConta, bool isLoan = false)
        {
            // A blank or whitespace owner name falls back to a generic label before encoding. That
            // same label is reused in the owner_nome variable.
            var owner = System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(ownerNome) ? "Um usuário" : ownerNome);
            // A null contaDes becomes an empty string so HtmlEncode always gets text. The
            // variables further down still receive the original, possibly null, value.
            var conta = System.Net.WebUtility.HtmlEncode(contaDes ?? "");
            // Encoded address, used only in the new-user step that says which address to register
            // with.
            var email = System.Net.WebUtility.HtmlEncode(toEmail ?? "");
            // TrimEnd('/') removes trailing slashes so the paths below, which start with a slash,
            // join with exactly one. For example, a base ending in / plus /Account/Login still
            // gives a single separator.
            var baseUrl = (_configuration["App:BaseUrl"] ?? "http://localhost:5000").TrimEnd('/');

            // Becomes the H1 heading inside the body. The Subject line itself comes from titulo.
            var subjectVerbo = isLoan
                ? "🤝 Convite para acompanhar um empréstimo"
                : "🤝 Convite de conta compartilhada";
            // Page the invitee should reach after signing in. It is used only in the
            // existing-account branch, as the returnUrl.
            var aceitarPath = isLoan
                ? "/EntreAmigos"
                : "/Compartilhamentos?tab=recebidos";
            // Human-readable navigation path shown inside the steps. It must describe the same
            // page as aceitarPath, since both steer the invitee to accept.
            var aceitarVia = isLoan
                ? "Entre amigos"
                : "Contas › Compartilhamento › Recebidos";

            // Declared without values. Both branches assign all six, and the compiler's
            // definite-assignment check forces that before htmlBody reads them.
            string titulo;
            string template;
            string cta;
            string actionUrl;
            string intro;
            string passos;

            // Existing-account branch: the link logs the user in and returns them to the
            // acceptance page.
            if (jaTemConta)
            {
                // The title uses the raw ownerNome, not the encoded owner, because it becomes the
                // plain-text Subject. Its blank-name fallback is Alguém, not the Um usuário used
                // in the body and variables.
                titulo = isLoan
                    ? $"{(string.IsNullOrWhiteSpace(ownerNome) ? "Alguém" : ownerNome)} quer que você acompanhe um empréstimo no WellaVik"
                    : $"{(string.IsNullOrWhiteSpace(ownerNome) ? "Alguém" : ownerNome)} compartilhou uma conta com você no WellaVik";
                // Codes end in -existing here and -new in the other branch, giving four
                // combinations with the loan or share prefix.
                template = isLoan ? "loan-invite-existing" : "share-invite-existing";
                // The target page is escaped into returnUrl so its ? and = stay inside that one
                // parameter. For example, /Compartilhamentos?tab=recebidos becomes
                // %2FCompartilhamentos%3Ftab%3Drecebidos and does not split the login query.
                actionUrl = $"{baseUrl}/Account/Login?returnUrl={Uri.EscapeDataString(aceitarPath)}";
                cta = isLoan ? "Entrar e acompanhar" : "Entrar e aceitar";

                // intro and passos are HTML fragments built from the encoded owner and conta. They
                // go into htmlBody with no further encoding.
                intro = isLoan
                    ? $"<strong>{owner}</strong> quer que você acompanhe o empréstimo <strong>{conta}</strong> no <strong>WellaVik</strong>. Você vai ver o saldo e o cronograma de pagamento — <strong>só para acompanhar</strong>, sem lançar nada."
                    : $"<strong>{owner}</strong> compartilhou a conta <strong>{conta}</strong> com você no <strong>WellaVik</strong>, o app de gestão financeira que você já usa.";
                // Closing clause of the third step. It differs only by what the invitee sees after
                // accepting.
                var usoFinal = isLoan
                    ? "o empréstimo aparece em <strong>Entre amigos</strong> e você acompanha o que falta pagar."
                    : "a conta aparece na sua lista e nos seus relatórios.";

                // Three numbered steps with inline styles, because the body below has no style
                // block.
                passos = $"<ol style='color:#475569;line-height:1.7;padding-left:18px;margin:0;'><li>Clique no botão abaixo e <strong>entre</strong> na sua conta WellaVik.</li><li>Abra <strong>{aceitarVia}</strong>.</li><li>Toque em <strong>Aceitar</strong> — {usoFinal}</li></ol>";
            }
            else
            {
                // New-user branch. The loan title is the same as in the existing-account branch;
                // only the share title changes, into an invitation to the app itself.
                titulo = isLoan
                    ? $"{(string.IsNullOrWhiteSpace(ownerNome) ? "Alguém" : ownerNome)} quer que você acompanhe um empréstimo no WellaVik"
                    : $"{(string.IsNullOrWhiteSpace(ownerNome) ? "Alguém" : ownerNome)} te convidou para o WellaVik";
                // New users get the -new codes. A provider choosing by template code can therefore
                // tell the registration invite from the login invite.
                template = isLoan ? "loan-invite-new" : "share-invite-new";
                // The invitee address is escaped into the email query parameter so registration
                // can start from it. For example, + and @ become %2B and %40, and a null toEmail
                // gives an empty parameter.
                actionUrl = $"{baseUrl}/Account/Register?email={Uri.EscapeDataString(toEmail ?? "")}";
                // Same call-to-action text for loans and shares, since in both cases the first
                // action is creating an account.
                cta = "Criar minha conta grátis";

                // Both intro variants describe the app to someone who does not use it yet, with
                // the encoded owner and account or loan name.
                intro = isLoan
                    ? $"<strong>{owner}</strong> quer que você acompanhe um empréstimo (<strong>{conta}</strong>) no <strong>WellaVik</strong> — um app gratuito onde dá para ver o saldo e o cronograma de pagamento entre vocês."
                    : $"<strong>{owner}</strong> quer compartilhar a conta <strong>{conta}</strong> com você no <strong>WellaVik</strong> — um app gratuito de gestão financeira pessoal (controle de gastos, contas, cartões, metas e relatórios).";
                // Third list item for new users, who must first register and confirm their address
                // before they reach the acceptance page.
                var uso = isLoan
                    ? $"<li>Abra <strong>{aceitarVia}</strong> e toque em <strong>Aceitar</strong> — o empréstimo de {owner} estará te esperando.</li>"
                    : $"<li>Abra <strong>{aceitarVia}</strong> e toque em <strong>Aceitar</strong> — a conta aparecerá na sua lista.</li>";

                // Registration, address confirmation, then the uso item. Accepting therefore comes
                // only after the account exists.
                passos = $"<ol style='color:#475569;line-height:1.7;padding-left:18px;margin:0;'><li>Clique no botão abaixo e crie sua conta gratuita usando <strong>{email}</strong> (já vem preenchido).</li><li>Confirme seu e-mail.</li>{uso}</ol>";
            }

            // Only inline styles, so the single braces here are all interpolation holes.
            // subjectVerbo, intro and passos are already HTML, while actionUrl and cta fill the
            // button.
            var htmlBody = $@"
                <!DOCTYPE html><html lang='pt-br'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'></head>
                <body style='font-family:Segoe UI,Tahoma,Geneva,Verdana,sans-serif;background:#f4f4f7;margin:0;padding:0;'>
                  <div style='max-width:600px;margin:32px auto;background:#fff;border-radius:14px;overflow:hidden;box-shadow:0 6px 18px rgba(0,0,0,.08);'>
                    <div style='background:linear-gradient(135deg,#6366f1 0%,#8b5cf6 100%);color:#fff;padding:28px 24px;text-align:center;'>
                      <div style='font-size:13px;letter-spacing:1px;opacity:.85;text-transform:uppercase;'>WellaVik</div>
                      <h1 style='margin:6px 0 0;font-size:23px;'>{subjectVerbo}</h1>
                    </div>
                    <div style='padding:30px 28px;color:#0f172a;'>
                      <p style='font-size:16px;line-height:1.6;margin:0 0 18px;'>{intro}</p>
                      <p style='font-weight:600;margin:0 0 8px;'>Como aceitar:</p>
                      {passos}
                      <div style='text-align:center;margin:28px 0 8px;'>
                        <a href='{actionUrl}' style='display:inline-block;background:#6366f1;color:#fff;padding:14px 34px;border-radius:8px;text-decoration:none;font-weight:600;font-size:15px;'>{cta}</a>
                      </div>
                      <p style='font-size:12px;color:#94a3b8;text-align:center;margin-top:18px;'>
                        O WellaVik é um app de finanças pessoais. Se você não reconhece este convite, pode ignorar este e-mail com segurança.
                      </p>
                    </div>
                    <div style='background:#fafafa;color:#94a3b8;padding:16px;text-align:center;font-size:12px;'>
                      &copy; 2026 WellaVik · Este é um e-mail automático, por favor não responda.
                    </div>
                  </div>
                </body></html>";

            // ToName is set to the address because no invitee name is known. owner_nome repeats
            // the body's blank-name fallback, while conta_des and convidado_email stay raw and may
            // be null.
            await _provider.SendAsync(new EmailMessage(
                ToEmail: toEmail,
                ToName: toEmail,
                Subject: titulo,
                HtmlBody: htmlBody,
                TemplateCode: template,
                Variables: new Dictionary<string, object?>
                {
                    ["owner_nome"] = string.IsNullOrWhiteSpace(ownerNome) ? "Um usuário" : ownerNome,
                    ["conta_des"] = contaDes,
                    ["cta_text"] = cta,
                    ["cta_url"] = actionUrl,
                    ["convidado_email"] = toEmail
                }));
        }

        /// <summary>
        /// Loan installment reminder. euDevo switches the wording between the recipient owing the
        /// installment and the counterpart owing it to the recipient. The amount and date are
        /// formatted once and reused in the title, body and variables.
        /// </summary>
        public async Task SendLoanPaymentReminderAsync(string toEmail, string toName, string contraparteNome, string contaDes, decimal valor, DateTime vencimento, bool euDevo)
        {
            // A blank toName falls back to the greeting word itself, so the body opens with that
            // word followed by a comma instead of a name.
            var nome = System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(toName) ? "Olá" : toName);
            // A blank counterpart name becomes a generic friend label, encoded like a real name.
            var contra = System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(contraparteNome) ? "seu amigo" : contraparteNome);
            // A null loan description becomes an empty string, so the strong tags in intro can end
            // up empty.
            var conta = System.Net.WebUtility.HtmlEncode(contaDes ?? "");
            // Trimmed for the same single-slash join as in the invite mail.
            var baseUrl = (_configuration["App:BaseUrl"] ?? "http://localhost:5000").TrimEnd('/');
            // Formats the amount as Brazilian currency whatever the server culture. For example,
            // 1234.5 becomes R$ 1.234,50, with the separator after the symbol as pt-BR defines it.
            var valorStr = valor.ToString("C", new System.Globalization.CultureInfo("pt-BR"));
            // Unlike the amount, the date is formatted with the current culture, whose date
            // separator replaces the slashes.
            var dataStr = vencimento.ToString("dd/MM/yyyy");
            // Fixed loans page. Unlike the invite login link, it has no returnUrl, so how sign-in
            // is handled is left to that page.
            var actionUrl = baseUrl + "/EntreAmigos";

            // Subject text chosen by euDevo. Both forms include the formatted amount and date; an
            // amount of 250 shows as R$ 250,00.
            var titulo = euDevo
                ? $"Lembrete: parcela de {valorStr} vence em {dataStr}"
                : $"{contra} tem uma parcela de {valorStr} vencendo em {dataStr}";

            // Body sentence for the same two cases. The loan name appears in both, in a different
            // position.
            var intro = euDevo
                ? $"Passando para lembrar: a parcela de <strong>{valorStr}</strong> do empréstimo <strong>{conta}</strong> com {contra} vence em <strong>{dataStr}</strong>."
                : $"Passando para avisar: a parcela de <strong>{valorStr}</strong> que {contra} te deve (<strong>{conta}</strong>) vence em <strong>{dataStr}</strong>.";

            // Inline-styled layout like the invite mail. nome opens the body, and intro and
            // actionUrl fill the rest.
            var htmlBody = $@"
                <!DOCTYPE html><html lang='pt-br'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'></head>
                <body style='font-family:Segoe UI,Tahoma,Geneva,Verdana,sans-serif;background:#f4f4f7;margin:0;padding:0;'>
                  <div style='max-width:600px;margin:32px auto;background:#fff;border-radius:14px;overflow:hidden;box-shadow:0 6px 18px rgba(0,0,0,.08);'>
                    <div style='background:linear-gradient(135deg,#6366f1 0%,#8b5cf6 100%);color:#fff;padding:28px 24px;text-align:center;'>
                      <div style='font-size:13px;letter-spacing:1px;opacity:.85;text-transform:uppercase;'>WellaVik · Entre amigos</div>
                      <h1 style='margin:6px 0 0;font-size:22px;'>📅 Lembrete de pagamento</h1>
                    </div>
                    <div style='padding:30px 28px;color:#0f172a;'>
                      <p style='font-size:16px;line-height:1.6;margin:0 0 14px;'>{nome},</p>
                      <p style='font-size:16px;line-height:1.6;margin:0 0 18px;'>{intro}</p>
                      <div style='text-align:center;margin:24px 0 8px;'>
                        <a href='{actionUrl}' style='display:inline-block;background:#6366f1;color:#fff;padding:14px 34px;border-radius:8px;text-decoration:none;font-weight:600;font-size:15px;'>Ver no WellaVik</a>
                      </div>
                      <p style='font-size:12px;color:#94a3b8;text-align:center;margin-top:18px;'>Você recebe este lembrete porque acompanha este empréstimo no WellaVik.</p>
                    </div>
                    <div style='background:#fafafa;color:#94a3b8;padding:16px;text-align:center;font-size:12px;'>
                      &copy; 2026 WellaVik · Este é um e-mail automático, por favor não responda.
                    </div>
                  </div>
                </body></html>";

            // The display name falls back to the address when toName is blank. The to_name
            // variable keeps the original value even when it is blank.
            await _provider.SendAsync(new EmailMessage(
                ToEmail: toEmail,
                ToName: string.IsNullOrWhiteSpace(toName) ? toEmail : toName,
                Subject: titulo,
                HtmlBody: htmlBody,
                TemplateCode: "loan-payment-reminder",
                Variables: new Dictionary<string, object?>
                {
                    ["to_name"] = toName,
                    ["contraparte_nome"] = contraparteNome,
                    ["conta_des"] = contaDes,
                    ["valor"] = valorStr,
                    ["vencimento"] = dataStr,
                    ["cta_url"] = actionUrl
                }));
        }

        /// <summary>
        /// Tells the user that a new subscription is active while the earlier store subscription
        /// runs until iapExpiresAt, and gives the store's cancel link. A null expiry prints em
        /// breve.
        /// </summary>
        public async Task SendIapSupersededByMpAsync(
            string toEmail,
            string userName,
            string storeName,
            DateTime? iapExpiresAt,
            string mpPlanName,
            string cancelUrl)
        {
            // The null-conditional call yields null for a missing date, which ?? replaces with the
            // fallback text. The same string feeds the body and iap_expires_at.
            var expDate = iapExpiresAt?.ToString("dd/MM/yyyy") ?? "em breve";
            // Only the user name is encoded for this minimal body.
            var nome = WebUtility.HtmlEncode(userName);
            // A minimal body without layout or styles. mpPlanName, storeName and cancelUrl are
            // inserted as passed, and the URL appears twice: as the href and as the visible text.
            var htmlBody = $@"<p>Olá {nome},</p><p>Sua nova assinatura <b>{mpPlanName}</b> pelo Mercado Pago está ativa.</p>
<p><b>Atenção:</b> você ainda tem assinatura ativa na {storeName} até <b>{expDate}</b>. Cancele lá pra evitar cobrança dupla: <a href='{cancelUrl}'>{cancelUrl}</a></p>";

            // The subject is fixed. All five variables are the raw inputs, with the expiry already
            // formatted.
            await _provider.SendAsync(new EmailMessage(
                ToEmail: toEmail,
                ToName: userName,
                Subject: "Sua nova assinatura está ativa — atenção à anterior",
                HtmlBody: htmlBody,
                TemplateCode: "iap-superseded-by-mp",
                Variables: new Dictionary<string, object?>
                {
                    ["user_name"] = userName,
                    ["store_name"] = storeName,
                    ["iap_expires_at"] = expDate,
                    ["mp_plan_name"] = mpPlanName,
                    ["cancel_url"] = cancelUrl
                }));
        }

        /// <summary>
        /// Tells the user that the earlier subscription was cancelled because a store subscription
        /// is now active. It only reports; nothing in this method cancels anything.
        /// </summary>
        public async Task SendMpCanceledByIapAsync(
            string toEmail,
            string userName,
            string storeName,
            string iapPlanName)
        {
            // Encoded for the greeting; the plan and store names below go in as passed.
            var nome = WebUtility.HtmlEncode(userName);
            // The store name appears twice, once for the active plan and once for the future
            // billing notice.
            var htmlBody = $@"<p>Olá {nome},</p><p>Sua assinatura <b>{iapPlanName}</b> via {storeName} está ativa.</p>
<p>Sua assinatura anterior no Mercado Pago foi cancelada automaticamente para evitar cobrança dupla. Você só será cobrado pela {storeName} daqui pra frente.</p>";

            // Variables carry the raw user, store and plan names under template code
            // mp-canceled-by-iap.
            await _provider.SendAsync(new EmailMessage(
                ToEmail: toEmail,
                ToName: userName,
                Subject: "Sua nova assinatura está ativa — Mercado Pago cancelado",
                HtmlBody: htmlBody,
                TemplateCode: "mp-canceled-by-iap",
                Variables: new Dictionary<string, object?>
                {
                    ["user_name"] = userName,
                    ["store_name"] = storeName,
                    ["iap_plan_name"] = iapPlanName
                }));
        }

        /// <summary>
        /// Warns that the store charged again while another subscription was already active, and
        /// gives the store cancel link.
        /// </summary>
        public async Task SendIapDoubleChargeReminderAsync(
            string toEmail,
            string userName,
            string storeName,
            string cancelUrl)
        {
            // Only the name is encoded; the store name and cancel URL are interpolated as passed.
            var nome = WebUtility.HtmlEncode(userName);
            // Unlike several other mails here, which say not to reply, this body asks the user to
            // reply to request a refund.
            var htmlBody = $@"<p>Olá {nome},</p><p><b>A {storeName} acabou de cobrar você de novo</b> apesar de você já ter assinatura ativa no Mercado Pago. Cobrança duplicada.</p>
<p>Cancele agora pra parar: <a href='{cancelUrl}'>{cancelUrl}</a></p>
<p>Se quiser solicitar reembolso da cobrança duplicada, responda este email.</p>";

            // A fixed warning subject. The variables repeat the three raw inputs used in the body.
            await _provider.SendAsync(new EmailMessage(
                ToEmail: toEmail,
                ToName: userName,
                Subject: "⚠️ Cobrança duplicada detectada — cancele sua assinatura antiga",
                HtmlBody: htmlBody,
                TemplateCode: "iap-double-charge-reminder",
                Variables: new Dictionary<string, object?>
                {
                    ["user_name"] = userName,
                    ["store_name"] = storeName,
                    ["cancel_url"] = cancelUrl
                }));
        }

        /// <summary>
        /// Sends one message to the configured admins, with the first recipient as To and the rest
        /// as Cc. With no recipient it logs a second warning and returns without calling the
        /// provider, so the task completes normally and nothing is sent.
        /// </summary>
        public async Task SendToAdminsAsync(string subject, string htmlBody)
        {
            // Recipients are resolved on every call through the options monitor, so an allowlist
            // change applies to the next admin mail.
            var (to, cc) = GetAdminRecipients();
            // IsNullOrWhiteSpace covers the null To from an empty list and also a blank first
            // entry.
            if (string.IsNullOrWhiteSpace(to))
            {
                _logger.LogWarning("SendToAdminsAsync ignorado: nenhum destinatário admin configurado.");
                return;
            }
            // Subject and body are passed through unchanged, ToName is the fixed label Admin, and
            // no template code or variables are sent.
            await _provider.SendAsync(new EmailMessage(ToEmail: to, ToName: "Admin", Subject: subject, HtmlBody: htmlBody, CcEmails: cc));
        }
    }
}
