using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Billing;
using System.Text.Json;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// DTO simplificado do webhook do Mercado Pago.
    /// MP envia: https://www.mercadopago.com.br/developers/pt/docs/your-integrations/notifications/webhooks
    /// </summary>
    public class MpWebhookPayload
    {
        /// <summary>
        /// Every field is nullable or a reference, so a partial body still binds; handlers must
        /// check for null before use.
        /// </summary>
        public long? Id { get; set; }
        public bool? LiveMode { get; set; }
        public string Type { get; set; }
        public string Action { get; set; }
        public DateTime? DateCreated { get; set; }
        public long? UserId { get; set; }
        public string ApiVersion { get; set; }
        /// <summary>
        /// Data.Id is a string while the top-level Id is a long, so the two identifiers are not
        /// interchangeable.
        /// </summary>
        public MpWebhookData Data { get; set; }
    }

    public class MpWebhookData
    {
        public string Id { get; set; }
    }

    // ─── Google Play Developer Notifications (RTDN) ─────────────────────────

    /// <summary>
    /// Envelope do Pub/Sub para Google Play RTDN. Google Cloud Pub/Sub entrega
    /// JSON assim: { message: { data: &lt;base64 do JSON do RTDN&gt;, ... } }
    /// </summary>
    public class GooglePlayNotification
    {
        /// <summary>
        /// A null Message means the body was not a Pub/Sub envelope.
        /// </summary>
        public PubSubMessage Message { get; set; }
    }

    public class PubSubMessage
    {
        /// <summary>Payload RTDN do Google, codificado em base64. Decodificar para obter o JSON real.</summary>
        public string Data { get; set; }
        public string MessageId { get; set; }
        /// <summary>
        /// PublishTime is not nullable, so a missing value binds as DateTime.MinValue instead of
        /// null.
        /// </summary>
        public DateTime PublishTime { get; set; }
    }

    /// <summary>
    /// Estrutura do JSON que fica DENTRO de message.data (depois de base64 decode).
    /// Tanto SubscriptionNotification quanto TestNotification são populados; a presença dos dois
    /// determina o tipo.
    /// </summary>
    public class DeveloperNotification
    {
        public string Version { get; set; }
        public string PackageName { get; set; }
        /// <summary>
        /// Milliseconds since the Unix epoch, so 1500 means one and a half seconds after it.
        /// </summary>
        public long EventTimeMillis { get; set; }
        /// <summary>
        /// This and TestNotification are both nullable; which one is non-null tells the kind, and
        /// both null matches neither.
        /// </summary>
        public SubscriptionNotification SubscriptionNotification { get; set; }
        public TestNotification TestNotification { get; set; }
    }

    public class SubscriptionNotification
    {
        public string Version { get; set; }
        /// <summary>
        /// Tipos: 1=RECOVERED, 2=RENEWED, 3=CANCELED, 4=PURCHASED, 5=ON_HOLD, 6=IN_GRACE, 7=RESTARTED,
        /// 8=PRICE_CHANGE_CONFIRMED, 9=DEFERRED, 10=PAUSED, 11=PAUSE_SCHEDULE_CHANGED, 12=REVOKED, 13=EXPIRED.
        /// Hoje só tratamos 3 (CANCELED) e 13 (EXPIRED) — os quais realmente querem desativar premium.
        /// 4 (PURCHASED) é o caminho normal de confirmação após app open, não duplica esforço.
        /// </summary>
        public int NotificationType { get; set; }
        /// <summary>
        /// The token, not SubscriptionId, identifies the specific purchase.
        /// </summary>
        public string PurchaseToken { get; set; }
        public string SubscriptionId { get; set; }
    }

    public class TestNotification
    {
        public string Version { get; set; }
    }

    // ─── Apple App Store Server Notifications (ASSN v2) ─────────────────

    /// <summary>
    /// Envelope HTTP-body do Apple ASSN v2: { "signedPayload": &lt;JWT&gt; }.
    /// </summary>
    public class AppleNotificationPayload
    {
        /// <summary>
        /// This envelope exposes the JWT as Payload, while AppleSubscriptionPayload exposes it as
        /// SignedPayload.
        /// </summary>
        public string Payload { get; set; }
    }

    /// <summary>
    /// Payload decodificado (camada 1) do JWT assinado.
    /// Camada 2 (signedTransactionInfo) tem outro JWS assinado, e camada 3
    /// (signedRenewalInfo) idem — decodificadas em serviços separados.
    /// </summary>
    public class AppleSubscriptionPayload
    {
        public string SignedPayload { get; set; }
    }

    public class AppleV2Notification
    {
        /// <summary>
        /// Tipos principais relevantes para Premium.
        /// Ver doc em developer.apple.com/documentation/appstoreservernotifications
        /// INITIAL_BUY, RENEW, DID_CHANGE_RENEWAL_PREF, DID_CHANGE_RENEWAL_STATUS (cancelamento/reativação),
        /// EXPIRED (expirada), REFUND, REVOKE, GRACE_PERIOD_EXPIRED
        /// </summary>
        public string NotificationType { get; set; }
        public string Subtype { get; set; }
        public string NotificationUUID { get; set; }
        /// <summary>
        /// Nullable, so an absent date stays null instead of becoming zero.
        /// </summary>
        public long? SignedDate { get; set; }
        public AppleV2NotificationData Data { get; set; }
    }

    public class AppleV2NotificationData
    {
        /// <summary>"Sandbox" ou "Production"</summary>
        public string Environment { get; set; }
        public string BundleId { get; set; }
        /// <summary>JWS com info de transação da assinatura (AppleTransactionInfo)</summary>
        public string SignedTransactionInfo { get; set; }
        /// <summary>JWS com info de renewal (AppleRenewalInfo)</summary>
        public string SignedRenewalInfo { get; set; }
    }

    public class AppleTransactionInfo
    {
        /// <summary>ID da assinatura original (mantido em renewals)</summary>
        public string OriginalTransactionId { get; set; }
        public string TransactionId { get; set; }
        public string ProductId { get; set; }
        /// <summary>ms UNIX</summary>
        public long? ExpiresDate { get; set; }
        /// <summary>ms UNIX</summary>
        public long? PurchaseDate { get; set; }
        /// <summary>"Auto-Renewable Subscription" típico</summary>
        public string Type { get; set; }
        /// <summary>Em milésimos da moeda</summary>
        public long? Price { get; set; }
        /// <summary>
        /// Price is in thousandths of this currency, so 9990 with "BRL" means 9.99.
        /// </summary>
        public string Currency { get; set; }
    }

    public class AppleRenewalInfo
    {
        /// <summary>0 = desligado, 1 = ligado</summary>
        public int? AutoRenewStatus { get; set; }
        public string AutoRenewProductId { get; set; }
        /// <summary>Quando inscrito resolve upgrade/downgrade via UI</summary>
        public int? ExpirationIntent { get; set; }
    }

    /// <summary>
    /// The IP is kept as its own property so handlers can log it without parsing the message.
    /// </summary>
    public sealed class AdminLoginIpNegadoException : Exception
    {
        public string IpVisto { get; }

        /// <summary>
        /// ipVisto is interpolated as given, so a null leaves a blank in the message.
        /// </summary>
        public AdminLoginIpNegadoException(string ipVisto)
            : base($"Login administrativo bloqueado para o IP {ipVisto}.")
        {
            IpVisto = ipVisto;
        }
    }
}
