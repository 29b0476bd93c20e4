/*
 * Runs the checkout of a paid plan end to end, with the API's payment client routed to an
 * in-memory HttpMessageHandler that keeps preferences and payments in dictionaries. Webhook
 * notifications carry only the payment id, so the API reads the payment's status back through the
 * handler. The factory gives the API the same handler instance, so Aprovar in the test changes
 * what the API reads next.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.MercadoPago;

namespace NorsaRo.Tests.Api;

/// <summary>
/// The Mercado Pago stand-in's behaviour (stubs/mercadopago-sandbox) inside the test, behind the
/// API's own MercadoPagoClient: a preference is stored, opening it makes a payment, and every
/// payment stays pending. Only the test itself (<see cref="Aprovar"/>) marks one approved.
/// </summary>
public sealed class MercadoPagoNoTeste : HttpMessageHandler
{
    /// <summary>
    /// Keyed by the generated preference id, each stored object is the request body the API sent,
    /// with ids and checkout links added.
    /// </summary>
    public readonly Dictionary<string, JsonObject> Preferencias = new();
    public readonly Dictionary<long, JsonObject> Pagamentos = new();

    /// <summary>The payer opens the checkout: the PIX payment waits for a transfer.</summary>
    public long AbrirCheckout(string prefId)
    {
        var pref = Preferencias[prefId];
        // Ids are sequential: the first payment gets 1000000001 and the second 1000000002. An
        // unknown prefId throws from the dictionary lookup.
        var id = 1_000_000_001L + Pagamentos.Count;
        // The amount is the sum of unit_price times quantity over the items, so one item at 19.90
        // with quantity 1 gives 19.90; a missing field throws on the null-forgiving casts.
        Pagamentos[id] = new JsonObject
        {
            ["id"] = id, ["status"] = "pending", ["external_reference"] = (string?)pref["external_reference"],
            ["transaction_amount"] = pref["items"]!.AsArray().Sum(i => (decimal)i!["unit_price"]! * (int)i["quantity"]!),
            ["payment_type_id"] = "bank_transfer", ["payment_method_id"] = "pix"
        };
        return id;
    }

    /// <summary>
    /// Changes the stored object in place, so the next GET of that payment returns approved.
    /// </summary>
    public void Aprovar(long id) => Pagamentos[id]["status"] = "approved";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // Any request without a non-empty Authorization parameter gets 401 before routing.
        if (req.Headers.Authorization?.Parameter is not { Length: > 0 }) return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        // A path such as /v1/payments/1000000001 splits into v1, payments and the id, which the
        // list patterns below match; a non-numeric id makes long.Parse throw.
        var partes = req.RequestUri!.AbsolutePath.Trim('/').Split('/');
        JsonObject? resposta = (req.Method.Method, partes) switch
        {
            ("POST", ["checkout", "preferences"]) => Guardar((await req.Content!.ReadFromJsonAsync<JsonObject>(ct))!),
            ("GET", ["v1", "payments", var id]) when Pagamentos.TryGetValue(long.Parse(id), out var p) => p,
            _ => null
        };
        // Unknown payment ids and any other route get 404; found objects are serialized on each
        // request, so later changes show up.
        return resposta is null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(resposta.ToJsonString(), System.Text.Encoding.UTF8, "application/json") };
    }

    private JsonObject Guardar(JsonObject pref)
    {
        var id = "pref-" + Guid.NewGuid().ToString("N");
        pref["id"] = id;
        // Both checkout links end with the preference id, and the test expects the API to hand
        // back the sandbox one.
        pref["init_point"] = "https://mp.local/checkout?pref_id=" + id;
        pref["sandbox_init_point"] = "https://mp.local/sandbox/checkout?pref_id=" + id;
        Preferencias[id] = pref;
        return pref;
    }
}

/// <summary>The API with Mercado Pago on (sandbox token) and its client on <see cref="MercadoPagoNoTeste"/>.</summary>
public class MercadoPagoApiFactory : ApiFactory
{
    public MercadoPagoNoTeste MercadoPago { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("MercadoPago:Enabled", "true");
        builder.UseSetting("MercadoPago:AccessToken", "TEST-token-de-teste");
        builder.UseSetting("MercadoPago:WebReturnBaseUrl", "https://norsaro.example");
        // The named client for IMercadoPagoClient gets this factory's handler, so the API's calls
        // and the test's assertions share one set of dictionaries.
        builder.ConfigureTestServices(s => s.AddHttpClient(nameof(IMercadoPagoClient)).ConfigurePrimaryHttpMessageHandler(() => MercadoPago));
    }
}

public class MercadoPagoApiTests : IClassFixture<MercadoPagoApiFactory>
{
    private readonly MercadoPagoApiFactory _api;
    public MercadoPagoApiTests(MercadoPagoApiFactory api) => _api = api;

    [Fact]
    public async Task Checkout_pix_fica_pendente_sem_premium_ate_o_pagamento_ser_aprovado()
    {
        var c = await _api.CreateUserClientAsync();
        var uid = _api.UltimoUsuarioId;
        await _api.WithDbAsync(async db =>
        {
            // Plan 1 is seeded with an active price of 19.90, so the preference route below has
            // something to sell.
            db.Bills.Add(new NorsaRo.API.Models.Bill { BillId = 1, BillNombre = "Premium Mensal", BillStatus = true, PeriodMonths = 1 });
            db.BillValores.Add(new NorsaRo.API.Models.BillValor { BillId = 1, BillValorRs = 19.90m, BillValorData = DateTime.UtcNow, BillValorStatus = true });
            return await db.SaveChangesAsync();
        });

        var checkout = await (await c.PostAsJsonAsync("/api/MercadoPago/preference/1?metodo=pix", new { ConsentVersao = "2026-01" })).ReadJsonAsync();
        var prefId = checkout.GetProperty("providerRef").GetString()!;
        Assert.StartsWith("https://mp.local/sandbox/checkout", checkout.GetProperty("initPoint").GetString());
        Assert.Equal(19.90m, (decimal)_api.MercadoPago.Preferencias[prefId]["items"]![0]!["unit_price"]!);

        var pagamento = _api.MercadoPago.AbrirCheckout(prefId);
        async Task<JsonElement> NotificarAsync(string acao) => await (await _api.CreateClient().PostAsJsonAsync("/api/Webhook/MercadoPago",
            new { type = "payment", action = acao, data = new { id = pagamento.ToString() } })).ReadJsonAsync();
        async Task<bool> PremiumAsync() => (await (await c.GetAsync("/api/Billing/SubscriptionStatus")).ReadJsonAsync()).GetProperty("isPremium").GetBoolean();

        await NotificarAsync("payment.created");
        // After the created notification the payment is still pending: no premium, the
        // subscription row is PENDING and inactive, and a single payment row is recorded as
        // pending.
        Assert.False(await PremiumAsync());
        var sub = await _api.WithDbAsync(db => db.BillUsuarios.AsNoTracking().SingleAsync(b => b.UsuarioId == uid));
        Assert.Equal(("PENDING", false), (sub.LifecycleStatus, sub.BillUsuarioStatus));
        Assert.Equal("pending", await _api.WithDbAsync(db => db.BillPagamentos.Where(p => p.UsuarioId == uid).Select(p => p.Status).SingleAsync()));

        _api.MercadoPago.Aprovar(pagamento);
        // The updated notification makes the API read the payment again, now approved, and this
        // turns premium on.
        await NotificarAsync("payment.updated");
        Assert.True(await PremiumAsync());
    }
}
