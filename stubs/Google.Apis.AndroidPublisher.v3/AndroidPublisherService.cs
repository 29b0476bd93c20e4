// Stand-in for Google Play's Android Publisher API (package Google.Apis.AndroidPublisher.v3, not
// served here). Only what NorsaRo's GooglePlayPurchaseValidator calls: Purchases.Subscriptions.Get
// (...).ExecuteAsync. Google Play is never reached: every purchase token is unknown (404, as Google
// answers for a token it doesn't have), so no purchase is ever valid. Only a test's own call to
// RegistrarCompraParaTeste can make one token answer with a purchase.
using System.Collections.Concurrent;
using System.Net;
using Google.Apis.AndroidPublisher.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.AndroidPublisher.v3
{
    public class AndroidPublisherService
    {
        public static class Scope
        {
            public const string Androidpublisher = "https://www.googleapis.com/auth/androidpublisher";
        }

        private static readonly ConcurrentDictionary<(string Pacote, string Produto, string Token), SubscriptionPurchase> Compras = new();

        /// <summary>Só para testes: faz este token responder com a compra dada.</summary>
        public static void RegistrarCompraParaTeste(string packageName, string subscriptionId, string token, SubscriptionPurchase compra)
            => Compras[(packageName, subscriptionId, token)] = compra;

        public AndroidPublisherService(BaseClientService.Initializer initializer)
        {
            Purchases = new PurchasesResource();
        }

        public virtual PurchasesResource Purchases { get; }

        public class PurchasesResource
        {
            public virtual SubscriptionsResource Subscriptions { get; } = new();
        }

        public class SubscriptionsResource
        {
            public virtual GetRequest Get(string packageName, string subscriptionId, string token)
                => new(packageName, subscriptionId, token);

            public class GetRequest
            {
                private readonly string _packageName, _subscriptionId, _token;

                public GetRequest(string packageName, string subscriptionId, string token)
                {
                    _packageName = packageName;
                    _subscriptionId = subscriptionId;
                    _token = token;
                }

                public Task<SubscriptionPurchase> ExecuteAsync(CancellationToken cancellationToken = default)
                {
                    if (Compras.TryGetValue((_packageName, _subscriptionId, _token), out var compra))
                        return Task.FromResult(compra);
                    throw new GoogleApiException("androidpublisher", "The purchase token was not found.")
                    {
                        HttpStatusCode = HttpStatusCode.NotFound
                    };
                }
            }
        }
    }
}

namespace Google.Apis.AndroidPublisher.v3.Data
{
    public class SubscriptionPurchase
    {
        public long? ExpiryTimeMillis { get; set; }
        public int? PaymentState { get; set; }
        public bool? AutoRenewing { get; set; }
        public string? OrderId { get; set; }
    }
}
