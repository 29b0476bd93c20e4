// A stand-in for the Mercado Pago REST API (billing), for local runs and tries of the API's
// checkout jobs. It answers only the calls the repo makes (003_NorsaRoAPI
// Services/MercadoPago/MercadoPagoClient.cs): POST checkout/preferences, POST/GET/PUT preapproval,
// GET v1/payments/{id}, GET authorized_payments/{id}, POST v1/payments/{id}/refunds, in the shapes
// MpModels.cs parses. Opening a checkout's init_point (the payer's page) makes its payment, and
// every payment it makes stays pending: nothing here is ever paid, approved or authorized, so no
// answer of it makes a user premium. Everything lives in memory until it stops.
//   dotnet run --project stubs/mercadopago-sandbox --urls http://127.0.0.1:5306
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var gate = new object();
var preferencias = new Dictionary<string, JsonObject>();
var assinaturas = new Dictionary<string, JsonObject>();
var pagamentos = new Dictionary<long, JsonObject>();
var cobrancas = new Dictionary<long, JsonObject>();
var porChave = new Dictionary<string, JsonObject>();
long proximoId = 1_000_000_001;

static IResult Erro(int status, string error, string message) =>
    Results.Json(new { message, error, status, cause = Array.Empty<object>() }, statusCode: status);

// Every call carries "Authorization: Bearer <access token>".
static IResult? SemToken(HttpContext ctx) =>
    (ctx.Request.Headers.Authorization.FirstOrDefault() ?? "") is var a && a.StartsWith("Bearer ") && a.Length > 7
        ? null : Erro(401, "unauthorized", "invalid access token");

static string Agora() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
static string Base(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
static JsonObject Copia(JsonObject o) => JsonNode.Parse(o.ToJsonString())!.AsObject();

// A repeated X-Idempotency-Key answers what the first call made.
JsonObject? JaFeito(HttpContext ctx, string tipo) =>
    ctx.Request.Headers["X-Idempotency-Key"].FirstOrDefault() is { Length: > 0 } k && porChave.TryGetValue(tipo + k, out var o) ? o : null;
void Lembrar(HttpContext ctx, string tipo, JsonObject o)
{
    if (ctx.Request.Headers["X-Idempotency-Key"].FirstOrDefault() is { Length: > 0 } k) porChave[tipo + k] = o;
}

app.MapPost("/checkout/preferences", async (HttpContext ctx) =>
{
    if (SemToken(ctx) is { } n) return n;
    var req = (await JsonNode.ParseAsync(ctx.Request.Body))?.AsObject();
    if (req?["items"] is not JsonArray itens || itens.Count == 0) return Erro(400, "bad_request", "items needed");
    lock (gate)
    {
        if (JaFeito(ctx, "pref") is { } feito) return Results.Json(feito);
        var id = $"100000001-{Guid.NewGuid()}";
        var pref = Copia(req);
        pref["id"] = id;
        pref["date_created"] = Agora();
        pref["init_point"] = $"{Base(ctx)}/checkout/v1/redirect?pref_id={id}";
        pref["sandbox_init_point"] = $"{Base(ctx)}/sandbox/checkout/v1/redirect?pref_id={id}";
        preferencias[id] = pref;
        Lembrar(ctx, "pref", pref);
        return Results.Json(pref, statusCode: 201);
    }
});

// The payer's checkout page: choosing PIX/boleto makes the payment, which waits (pending) for a
// transfer that never comes.
IResult AbrirCheckout(string? pref_id)
{
    lock (gate)
    {
        if (pref_id is null || !preferencias.TryGetValue(pref_id, out var pref)) return Erro(404, "not_found", "preference not found");
        var excluidos = (pref["payment_methods"]?["excluded_payment_types"] as JsonArray)?.Select(e => (string?)e?["id"]).ToHashSet() ?? [];
        var (tipo, metodo, detalhe) = !excluidos.Contains("bank_transfer") ? ("bank_transfer", "pix", "pending_waiting_transfer")
            : !excluidos.Contains("ticket") ? ("ticket", "bolbradesco", "pending_waiting_payment")
            : ("credit_card", "visa", "pending_contingency");
        var valor = pref["items"]!.AsArray().Sum(i => (decimal)i!["unit_price"]! * (int)i["quantity"]!);
        var pid = proximoId++;
        var pag = new JsonObject
        {
            ["id"] = pid, ["status"] = "pending", ["status_detail"] = detalhe, ["external_reference"] = (string?)pref["external_reference"],
            ["transaction_amount"] = valor, ["currency_id"] = (string?)pref["items"]![0]!["currency_id"] ?? "BRL",
            ["payment_method_id"] = metodo, ["payment_type_id"] = tipo, ["date_created"] = Agora(), ["date_approved"] = null,
            ["fee_details"] = new JsonArray(), ["payer"] = pref["payer"]?.DeepClone(), ["preference_id"] = pref_id
        };
        pagamentos[pid] = pag;
        return Results.Json(pag);
    }
}
app.MapGet("/checkout/v1/redirect", (string? pref_id) => AbrirCheckout(pref_id));
app.MapGet("/sandbox/checkout/v1/redirect", (string? pref_id) => AbrirCheckout(pref_id));

app.MapPost("/preapproval", async (HttpContext ctx) =>
{
    if (SemToken(ctx) is { } n) return n;
    var req = (await JsonNode.ParseAsync(ctx.Request.Body))?.AsObject();
    if (string.IsNullOrWhiteSpace((string?)req?["payer_email"]) || req["auto_recurring"] is not JsonObject rec)
        return Erro(400, "bad_request", "payer_email and auto_recurring needed");
    lock (gate)
    {
        if (JaFeito(ctx, "pre") is { } feito) return Results.Json(feito);
        var id = Guid.NewGuid().ToString("N");
        var pre = Copia(req);
        pre["id"] = id;
        pre["status"] = "pending";
        pre["date_created"] = Agora();
        pre["next_payment_date"] = rec["start_date"]?.DeepClone() ?? Agora();
        pre["init_point"] = $"{Base(ctx)}/subscriptions/checkout?preapproval_id={id}";
        assinaturas[id] = pre;
        Lembrar(ctx, "pre", pre);
        return Results.Json(pre, statusCode: 201);
    }
});

// The payer's subscription page: the card charge it schedules stays pending, and the
// subscription is never authorized.
app.MapGet("/subscriptions/checkout", (string? preapproval_id) =>
{
    lock (gate)
    {
        if (preapproval_id is null || !assinaturas.TryGetValue(preapproval_id, out var pre)) return Erro(404, "not_found", "preapproval not found");
        if ((string?)pre["status"] == "cancelled") return Erro(400, "bad_request", "preapproval cancelled");
        var valor = (decimal)pre["auto_recurring"]!["transaction_amount"]!;
        var pid = proximoId++;
        pagamentos[pid] = new JsonObject
        {
            ["id"] = pid, ["status"] = "pending", ["status_detail"] = "pending_contingency", ["external_reference"] = (string?)pre["external_reference"],
            ["transaction_amount"] = valor, ["currency_id"] = "BRL", ["payment_method_id"] = "visa", ["payment_type_id"] = "credit_card",
            ["date_created"] = Agora(), ["date_approved"] = null, ["fee_details"] = new JsonArray(),
            ["payer"] = new JsonObject { ["email"] = (string?)pre["payer_email"] }
        };
        var cid = proximoId++;
        var cobranca = new JsonObject
        {
            ["id"] = cid, ["preapproval_id"] = preapproval_id, ["status"] = "pending", ["transaction_amount"] = valor,
            ["debit_date"] = pre["next_payment_date"]?.DeepClone(), ["payment"] = new JsonObject { ["id"] = pid, ["status"] = "pending" }
        };
        cobrancas[cid] = cobranca;
        return Results.Json(cobranca);
    }
});

app.MapGet("/preapproval/{id}", (HttpContext ctx, string id) =>
{
    if (SemToken(ctx) is { } n) return n;
    lock (gate) return assinaturas.TryGetValue(id, out var pre) ? Results.Json(pre) : Erro(404, "not_found", "preapproval not found");
});

// The payer's or seller's own changes: cancel or pause. Authorizing is the card holder's act at
// the bank and never happens here.
app.MapPut("/preapproval/{id}", async (HttpContext ctx, string id) =>
{
    if (SemToken(ctx) is { } n) return n;
    var status = (string?)(await JsonNode.ParseAsync(ctx.Request.Body))?["status"];
    if (status is not ("cancelled" or "paused")) return Erro(400, "bad_request", $"status '{status}' not allowed");
    lock (gate)
    {
        if (!assinaturas.TryGetValue(id, out var pre)) return Erro(404, "not_found", "preapproval not found");
        if ((string?)pre["status"] == "cancelled") return Erro(400, "bad_request", "preapproval already cancelled");
        pre["status"] = status;
        pre["last_modified"] = Agora();
        return Results.Json(pre);
    }
});

app.MapGet("/authorized_payments/{id:long}", (HttpContext ctx, long id) =>
{
    if (SemToken(ctx) is { } n) return n;
    lock (gate) return cobrancas.TryGetValue(id, out var c) ? Results.Json(c) : Erro(404, "not_found", "authorized payment not found");
});

app.MapGet("/v1/payments/{id:long}", (HttpContext ctx, long id) =>
{
    if (SemToken(ctx) is { } n) return n;
    lock (gate) return pagamentos.TryGetValue(id, out var p) ? Results.Json(p) : Erro(404, "not_found", "Payment not found");
});

// Refund: the whole remaining amount (empty body) or part of it. The refund answers; the payment
// keeps its status (it stays pending) and only counts what was refunded.
app.MapPost("/v1/payments/{id:long}/refunds", async (HttpContext ctx, long id) =>
{
    if (SemToken(ctx) is { } n) return n;
    var pedido = (decimal?)(await JsonNode.ParseAsync(ctx.Request.Body))?["amount"];
    lock (gate)
    {
        if (JaFeito(ctx, "ref") is { } feito) return Results.Json(feito);
        if (!pagamentos.TryGetValue(id, out var pag)) return Erro(404, "not_found", "Payment not found");
        var restante = (decimal)pag["transaction_amount"]! - (decimal)(pag["transaction_amount_refunded"] ?? 0m);
        var valor = pedido ?? restante;
        if (valor <= 0 || valor > restante) return Erro(400, "bad_request", "Invalid refund amount");
        var refund = new JsonObject
        {
            ["id"] = proximoId++, ["payment_id"] = id, ["amount"] = valor, ["status"] = "approved", ["date_created"] = Agora()
        };
        pag["transaction_amount_refunded"] = (decimal)pag["transaction_amount"]! - restante + valor;
        Lembrar(ctx, "ref", refund);
        return Results.Json(refund, statusCode: 201);
    }
});

app.Run();
