/*
 * Seeds the premium_monthly product when it is absent and posts invented Google Play and App Store
 * receipts. It checks the 400 answer and its message, and that both the subscription and the
 * entitlement status stay unpaid. A second test posts a Google Play notification to the webhook
 * with no signed token and expects 401.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;

namespace NorsaRo.Tests.Api;

/// <summary>
/// Store purchases with the shipped settings (appsettings.json: real verification on, Google
/// notifications must carry a signed token): the Google Play stand-in knows no purchase and the
/// App Store is not reachable, so an invented receipt leaves the user unpaid.
/// </summary>
public class BillingApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public BillingApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Recibo_inventado_e_recusado_pela_loja_e_o_usuario_segue_sem_plano_pago()
    {
        await _api.WithDbAsync(async db =>
        {
            // Guarded with AnyAsync so an existing premium_monthly row in the fixture's database
            // is not added twice.
            if (!await db.Bills.AnyAsync(b => b.GoogleProductId == "premium_monthly"))
                db.Bills.Add(new Bill { BillNombre = "Premium", BillStatus = true, GoogleProductId = "premium_monthly" });
            return await db.SaveChangesAsync();
        });
        var c = await _api.CreateUserClientAsync();

        // Google Play (orderId "GPA.") and App Store receipts.
        foreach (var orderId in new[] { "GPA.3312-4567-8901-23456", "2000000812345678" })
        {
            // The same invented token goes with each order id; only the order id changes between
            // the two stores.
            var r = await c.PostAsJsonAsync("/api/Billing/VerifyPurchase", new
            {
                ProductId = "premium_monthly", PurchaseToken = "token-inventado-0123456789", OrderId = orderId, PackageName = "com.exemplo.app",
            });
            Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
            Assert.Equal("Compra não foi validada pela loja", (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        }

        // Both status endpoints are checked, so neither the billing view nor the entitlement view
        // may report premium after the refusals.
        Assert.False((await (await c.GetAsync("/api/Billing/SubscriptionStatus")).ReadJsonAsync()).GetProperty("isPremium").GetBoolean());
        Assert.False((await (await c.GetAsync("/api/Entitlements/status")).ReadJsonAsync()).GetProperty("isPremium").GetBoolean());
    }

    [Fact]
    public async Task Aviso_do_Google_Play_sem_token_assinado_e_recusado()
    {
        // A subscription notification built as raw JSON, carrying the product and the invented
        // token used above.
        var aviso = "{\"version\":\"1.0\",\"packageName\":\"com.exemplo.app\",\"eventTimeMillis\":\"1700000000000\"," +
                    "\"subscriptionNotification\":{\"version\":\"1.0\",\"notificationType\":2,\"purchaseToken\":\"token-inventado-0123456789\",\"subscriptionId\":\"premium_monthly\"}}";
        // The notification travels base64-encoded in message.data, the Pub/Sub push shape. The
        // request carries no Authorization header, so the webhook gets no signed token and answers
        // 401.
        var r = await _api.CreateClient().PostAsJsonAsync("/api/Webhook/GooglePlay", new
        {
            message = new { data = Convert.ToBase64String(Encoding.UTF8.GetBytes(aviso)), messageId = "1" },
            subscription = "projects/x/subscriptions/y",
        });
        Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode);
    }
}
