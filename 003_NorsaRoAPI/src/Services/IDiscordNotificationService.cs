using System.Net.Http.Json;

namespace NorsaRo.API.Services
{
    public interface IDiscordNotificationService
    {
        /// <summary>
        /// platform defaults to null.
        /// </summary>
        Task SendNewUserNotificationAsync(string userName, string userEmail, string platform = null);
        Task SendNewPremiumNotificationAsync(string userName, string userEmail, string planName, string origin);
        Task SendPremiumCancelledNotificationAsync(string userName, string userEmail, string planName, string platform, DateTime? expirationDate);
        Task SendUserDeletedNotificationAsync(string userName, string userEmail, string reason);
        /// <summary>
        /// Notifica conflito de billing — assinatura ativa em duas plataformas
        /// (IAP versus MP) pro mesmo usuário. Requer revogação administrativa
        /// fora da plataforma.
        /// </summary>
        Task SendBillingConflictNotificationAsync(string userName, string userEmail, string direction, string detail);
        /// <summary>
        /// Aviso pro admin (mesmo canal dos outros eventos de staff) de que a quota de connections Pluggy
        /// está apertada (Alerta) ou estourada (Critico). O detalhe completo (ocupadas/teto/pool) vai no
        /// log de sistema (SERVICO/PLUGGY/QUOTA_CONNECTIONS); aqui é o ping.
        /// </summary>
        Task SendPluggyQuotaAlertAsync(string nivel, int ocupadas, int teto, int trialOcupadas, int trialPool);
        /// <summary>
        /// The order and product ids are passed so the rejected purchase can be identified.
        /// </summary>
        Task SendPurchaseRejectedNotificationAsync(string userName, string userEmail, string store, string reason, string productId, string orderId);
    }
}
