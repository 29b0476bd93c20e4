using System.Net.Http.Json;
using System.Net.Mail;
using Microsoft.Extensions.Options;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Services
{
    public interface IEmailService
    {

        /// <summary>
        /// The verification and reset methods take tokens; the Pin variants take a pin instead.
        /// </summary>
        Task SendEmailVerificationAsync(string toEmail, string toName, string verificationToken);
        Task SendPasswordResetAsync(string toEmail, string toName, string resetToken);
        /// <summary>
        /// This one takes no recipient name.
        /// </summary>
        Task SendPinValidation(string toEmail, string pin);
        Task SendPasswordResetPinAsync(string toEmail, string toName, string pin);

        /// <summary>
        /// unsubscribeUrl is optional for mails that need no unsubscribe link.
        /// </summary>
        Task SendHtmlEmailAsync(string toEmail, string toName, string subject, string htmlContent, string? unsubscribeUrl = null);

        // Notificações de Premium canceladas/criadas
        Task SendUserPremiumCancelledAsync(string toEmail, string userName, string planName, DateTime? expirationDate);
        Task SendUserPremiumWelcomeAsync(string toEmail, string userName, string planName);

        /// <summary>
        /// linkAcao is optional.
        /// </summary>
        Task SendAlertaEmailAsync(string toEmail, string toName, string titulo, string mensagem, string? linkAcao = null);

        // Convite de compartilhamento / contas de terceiro.
        // jaTemConta = true quando o convidado já possui cadastro (vinculação direta);
        //              false quando precisa criar conta pra aceitar (envia link de ativação).
        // isLoan    = true quando o convite é de um empréstimo — texto fica centrado no
        //             compromisso pessoal "te emprestou" em vez da visibilidade do dashboard.
        Task SendShareInviteAsync(string toEmail, string ownerNome, string contaDes, bool jaTemConta, bool isLoan = false);

        // Lembrete de vencimento de empréstimo (te emprestou → recebe; você emprestou → paga).
        Task SendLoanPaymentReminderAsync(string toEmail, string toName, string contraparteNome, string contaDes, decimal valor, DateTime vencimento, bool euDevo);

        // ── Mobile ↔ Web cross-sell ──
        // Premium IAP (Apple/Google) cancelado mas você assinou no Web em outro email
        // — duplicação de cobrança silenciosa (mesma persona de push já enviado pelo BE).
        Task SendIapSupersededByMpAsync(string toEmail, string userName, string storeName, DateTime? iapExpiresAt, string mpPlanName, string cancelUrl);
        // Premium Web (MP) cancelado depois de você assinar IAP — deep link pra Apple/Google.
        Task SendMpCanceledByIapAsync(string toEmail, string userName, string storeName, string iapPlanName);
        // Lembrete de dupla cobrança — você abriu o app, mas tem outra assinatura Web ativa em outro email.
        Task SendIapDoubleChargeReminderAsync(string toEmail, string userName, string storeName, string cancelUrl);
        // Notifica os admins listados em SuperAdmins.Ids. Falhas individuais são logadas,
        // não interrompem os demais envios (best-effort).
        Task SendToAdminsAsync(string subject, string htmlBody);
    }
}
