// A stand-in for the Pluggy Open Finance API (a sandbox bank), for local runs and tries of the
// API's Open Finance jobs. It answers only the calls the repo makes (003_NorsaRoAPI
// Services/PluggyApiClient.cs and Controllers/PluggyController.WebhooksAndConnectors.cs), in the shapes they parse:
// POST /auth, POST /connect_token, GET /connectors, POST/GET/PATCH/DELETE /items, GET /accounts,
// GET /transactions, POST/GET/DELETE /webhooks. Its clients, banks, accounts and transactions come
// from sandbox-data.json; items, keys and webhooks live in memory until it stops. POST /items is
// the call the Connect widget makes when the user signs in to the bank (with the connect token).
//   dotnet run --project stubs/pluggy-sandbox --urls http://127.0.0.1:5305
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

// Serves the sandbox bank as minimal-API handlers that share one Banco instance and the parsed
// sandbox-data.json, and every read or write of Banco happens under the single gate lock because
// requests can run at the same time. Each handler except /auth first calls Negado, which returns
// either an error result or null. The widget's routes also accept a connect token, and POST /items
// then takes that token's client user id over the one in the body. Items are built from a
// connector's account templates: their transactions post when the item is created, dated from the
// Brasília day, and afterRefresh ones wait in APostar until a PATCH posts them.
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
    o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});
var app = builder.Build();

var dataPath = Path.Combine(AppContext.BaseDirectory, "sandbox-data.json");
var data = JsonNode.Parse(File.ReadAllText(dataPath))!;
var banco = new Banco();
var gate = new object();

// Every call but /auth carries X-API-KEY: an API key from /auth, or (for the widget's calls) a connect token.
IResult? Negado(HttpContext ctx, bool aceitaConnectToken, out string? clientUserId)
{
    clientUserId = null;
    var chave = ctx.Request.Headers["X-API-KEY"].FirstOrDefault() ?? "";
    lock (gate)
    {
        if (banco.ApiKeys.TryGetValue(chave, out var expira) && expira > DateTime.UtcNow) return null;
        if (aceitaConnectToken && banco.ConnectTokens.TryGetValue(chave, out var ct) && ct.Expira > DateTime.UtcNow)
        {
            clientUserId = ct.ClientUserId;
            return null;
        }
    }
    return Erro(401, "Missing or invalid API key");
}

static IResult Erro(int code, string message) => Results.Json(new { code, message }, statusCode: code);

static object Pagina<T>(IReadOnlyList<T> todos, int page, int pageSize)
{
    pageSize = pageSize <= 0 ? 20 : pageSize;
    page = page <= 0 ? 1 : page;
    return new
    {
        total = todos.Count,
        totalPages = (todos.Count + pageSize - 1) / pageSize,
        page,
        results = todos.Skip((page - 1) * pageSize).Take(pageSize).ToList()
    };
}

app.MapPost("/auth", (AuthBody body) =>
{
    var ok = data["clients"]!.AsArray().Any(c =>
        (string?)c!["clientId"] == body.ClientId && (string?)c["clientSecret"] == body.ClientSecret);
    if (!ok) return Erro(401, "Invalid client credentials");
    var apiKey = "sbx-key-" + Guid.NewGuid().ToString("N");
    lock (gate) banco.ApiKeys[apiKey] = DateTime.UtcNow.AddHours(2);
    return Results.Json(new { apiKey });
});

app.MapPost("/connect_token", (HttpContext ctx, ConnectTokenBody? body) =>
{
    if (Negado(ctx, false, out _) is { } n) return n;
    var accessToken = "sbx-connect-" + Guid.NewGuid().ToString("N");
    lock (gate) banco.ConnectTokens[accessToken] = (body?.ClientUserId, DateTime.UtcNow.AddMinutes(30));
    return Results.Json(new { accessToken });
});

app.MapGet("/connectors", (HttpContext ctx, int? page, int? pageSize, string? sandbox) =>
{
    if (Negado(ctx, true, out _) is { } n) return n;
    var comSandbox = string.Equals(sandbox, "true", StringComparison.OrdinalIgnoreCase);
    var lista = data["connectors"]!.AsArray()
        .Where(c => comSandbox || (bool?)c!["isSandbox"] != true)
        .Select(c => Banco.Conector(c!, completo: true))
        .ToList();
    return Results.Json(Pagina(lista, page ?? 1, pageSize ?? 100));
});

app.MapPost("/items", (HttpContext ctx, ItemBody body) =>
{
    if (Negado(ctx, true, out var doToken) is { } n) return n;
    var conector = data["connectors"]!.AsArray().FirstOrDefault(c => (int?)c!["id"] == body.ConnectorId);
    if (conector is null) return Erro(400, $"Connector {body.ConnectorId} not found");
    lock (gate)
    {
        var item = banco.CriarItem(conector, doToken ?? body.ClientUserId);
        return Results.Json(banco.ItemJson(item));
    }
});

app.MapGet("/items", (HttpContext ctx, int? page, int? pageSize) =>
{
    if (Negado(ctx, false, out _) is { } n) return n;
    lock (gate)
        return Results.Json(Pagina(banco.Items.Values.OrderBy(i => i.CriadoEm).Select(banco.ItemJson).ToList(), page ?? 1, pageSize ?? 100));
});

app.MapGet("/items/{id}", (HttpContext ctx, string id) =>
{
    if (Negado(ctx, true, out _) is { } n) return n;
    lock (gate)
        return banco.Items.TryGetValue(id, out var item) ? Results.Json(banco.ItemJson(item)) : Erro(404, $"Item {id} not found");
});

// Refresh: the bank is read again; transactions it had not posted yet ("afterRefresh") post now.
app.MapMethods("/items/{id}", ["PATCH"], (HttpContext ctx, string id) =>
{
    if (Negado(ctx, false, out _) is { } n) return n;
    lock (gate)
    {
        if (!banco.Items.TryGetValue(id, out var item)) return Erro(404, $"Item {id} not found");
        // The refresh completes inside this call and the item comes back UPDATED at once, whereas
        // Pluggy starts the update in the background and returns the item while it is still
        // UPDATING.
        banco.Atualizar(item);
        return Results.Json(banco.ItemJson(item));
    }
});

app.MapDelete("/items/{id}", (HttpContext ctx, string id) =>
{
    if (Negado(ctx, false, out _) is { } n) return n;
    lock (gate)
    {
        if (!banco.Items.Remove(id, out var item)) return Erro(404, $"Item {id} not found");
        return Results.Json(banco.ItemJson(item));
    }
});

app.MapGet("/accounts", (HttpContext ctx, string? itemId) =>
{
    if (Negado(ctx, false, out _) is { } n) return n;
    lock (gate)
    {
        if (itemId is null || !banco.Items.TryGetValue(itemId, out var item)) return Erro(404, $"Item {itemId} not found");
        var contas = item.Contas.Select(c => Banco.ContaJson(item, c)).ToList();
        return Results.Json(Pagina(contas, 1, Math.Max(1, contas.Count)));
    }
});

app.MapGet("/transactions", (HttpContext ctx, string? accountId, DateTime? from, DateTime? to, int? page, int? pageSize) =>
{
    if (Negado(ctx, false, out _) is { } n) return n;
    lock (gate)
    {
        var conta = banco.Items.Values.SelectMany(i => i.Contas).FirstOrDefault(c => c.Id == accountId);
        if (conta is null) return Erro(404, $"Account {accountId} not found");
        var lista = conta.Transacoes
            .Where(t => (from is null || t.Data.Date >= from.Value.Date) && (to is null || t.Data.Date <= to.Value.Date))
            .OrderByDescending(t => t.Data)
            .Select(t => new
            {
                id = t.Id, accountId = conta.Id, date = t.Data, description = t.Descricao, descriptionRaw = t.Descricao,
                amount = t.Valor, currencyCode = "BRL", type = t.Tipo, categoryId = t.CategoriaId, category = t.Categoria
            })
            .ToList();
        return Results.Json(Pagina(lista, page ?? 1, pageSize ?? 20));
    }
});

app.MapPost("/webhooks", (HttpContext ctx, WebhookBody body) =>
{
    if (Negado(ctx, false, out _) is { } n) return n;
    if (string.IsNullOrWhiteSpace(body.Event) || string.IsNullOrWhiteSpace(body.Url)) return Erro(400, "event and url are required");
    var agora = DateTime.UtcNow;
    var hook = new { id = Guid.NewGuid().ToString(), @event = body.Event, url = body.Url, headers = body.Headers, createdAt = agora, updatedAt = agora };
    // The hook is kept only for listing and deleting, and nothing here ever sends it an event,
    // unlike Pluggy, which posts item and transaction events to registered webhook URLs.
    lock (gate) banco.Webhooks[hook.id] = hook;
    return Results.Json(hook);
});

app.MapGet("/webhooks", (HttpContext ctx) =>
{
    if (Negado(ctx, false, out _) is { } n) return n;
    lock (gate) return Results.Json(Pagina(banco.Webhooks.Values.ToList(), 1, Math.Max(1, banco.Webhooks.Count)));
});

app.MapDelete("/webhooks/{id}", (HttpContext ctx, string id) =>
{
    if (Negado(ctx, false, out _) is { } n) return n;
    lock (gate) return banco.Webhooks.Remove(id) ? Results.Ok(new { id }) : Erro(404, $"Webhook {id} not found");
});

app.Run();

record AuthBody(string? ClientId, string? ClientSecret);
record ConnectTokenBody(string? ClientUserId);
record ItemBody(int ConnectorId, string? ClientUserId, JsonObject? Parameters);
record WebhookBody(string? Event, string? Url, Dictionary<string, string>? Headers);

class Transacao
{
    public string Id = Guid.NewGuid().ToString();
    public DateTime Data;
    public string Descricao = "";
    public decimal Valor;
    public string Tipo = "DEBIT";
    public string? CategoriaId;
    public string? Categoria;
}

class Conta
{
    public string Id = Guid.NewGuid().ToString();
    public JsonNode Modelo = null!;
    public List<Transacao> Transacoes = new();
    public List<JsonNode> APostar = new();
}

class Item
{
    public string Id = Guid.NewGuid().ToString();
    public JsonNode Conector = null!;
    public string? ClientUserId;
    public string Status = "UPDATED";
    public DateTime CriadoEm = DateTime.UtcNow;
    public DateTime AtualizadoEm = DateTime.UtcNow;
    public List<Conta> Contas = new();
}

class Banco
{
    public readonly Dictionary<string, DateTime> ApiKeys = new();
    public readonly Dictionary<string, (string? ClientUserId, DateTime Expira)> ConnectTokens = new();
    public readonly Dictionary<string, Item> Items = new();
    public readonly Dictionary<string, object> Webhooks = new();
    /// <summary>The bank's day (Brasília, UTC-3).</summary>
    public static DateTime Hoje => DateTime.UtcNow.AddHours(-3).Date;

    public static object Conector(JsonNode c, bool completo) => completo
        ? new
        {
            id = (int)c["id"]!, name = (string?)c["name"], institutionUrl = (string?)c["institutionUrl"], imageUrl = (string?)c["imageUrl"],
            primaryColor = (string?)c["primaryColor"], country = (string?)c["country"], type = (string?)c["type"],
            isSandbox = (bool?)c["isSandbox"], isOpenFinance = (bool?)c["isOpenFinance"]
        }
        : new { id = (int)c["id"]!, name = (string?)c["name"], type = (string?)c["type"], institutionUrl = (string?)c["institutionUrl"], imageUrl = (string?)c["imageUrl"] };

    static Transacao Postar(JsonNode t, DateTime hoje) => new()
    {
        Data = hoje.AddDays(-(int)(t["daysAgo"] ?? 0)).AddHours(12),
        Descricao = (string?)t["description"] ?? "",
        Valor = (decimal)t["amount"]!,
        Tipo = (string?)t["type"] ?? "DEBIT",
        CategoriaId = (string?)t["categoryId"],
        Categoria = (string?)t["category"]
    };

    public Item CriarItem(JsonNode conector, string? clientUserId)
    {
        var hoje = Banco.Hoje;
        var item = new Item { Conector = conector, ClientUserId = clientUserId };
        foreach (var modelo in conector["accounts"]!.AsArray())
        {
            var conta = new Conta { Modelo = modelo! };
            conta.Transacoes.AddRange(modelo!["transactions"]?.AsArray().Select(t => Postar(t!, hoje)) ?? []);
            conta.APostar.AddRange(modelo["afterRefresh"]?.AsArray().Select(t => t!) ?? []);
            item.Contas.Add(conta);
        }
        Items[item.Id] = item;
        return item;
    }

    public void Atualizar(Item item)
    {
        var hoje = Banco.Hoje;
        foreach (var conta in item.Contas)
        {
            conta.Transacoes.AddRange(conta.APostar.Select(t => Postar(t, hoje)));
            conta.APostar.Clear();
        }
        item.Status = "UPDATED";
        item.AtualizadoEm = DateTime.UtcNow;
    }

    public object ItemJson(Item i) => new
    {
        id = i.Id, connectorId = (int)i.Conector["id"]!, status = i.Status, statusDetail = (string?)null,
        createdAt = i.CriadoEm, lastUpdatedAt = i.AtualizadoEm, clientUserId = i.ClientUserId, connector = Conector(i.Conector, completo: false)
    };

    // Bank balance = opening balance plus every posted transaction; card balance = the purchases
    // of the open bill (amounts as posted), and the available limit what is left of the limit.
    public static object ContaJson(Item item, Conta c)
    {
        var m = c.Modelo;
        var soma = c.Transacoes.Sum(t => t.Valor);
        var ehCartao = (string?)m["type"] == "CREDIT";
        object? creditData = null;
        if (ehCartao)
        {
            var hoje = Banco.Hoje;
            var fecha = new DateTime(hoje.Year, hoje.Month, (int)m["balanceCloseDay"]!, 0, 0, 0, DateTimeKind.Utc);
            if (fecha < hoje) fecha = fecha.AddMonths(1);
            var vence = new DateTime(fecha.Year, fecha.Month, (int)m["balanceDueDay"]!, 0, 0, 0, DateTimeKind.Utc);
            if (vence < fecha) vence = vence.AddMonths(1);
            var limite = (decimal)m["creditLimit"]!;
            creditData = new
            {
                brand = (string?)m["brand"], balanceCloseDate = fecha, balanceDueDate = vence, creditLimit = limite,
                availableCreditLimit = limite - soma, status = "ACTIVE"
            };
        }
        var saldo = ehCartao ? soma : (decimal)(m["openingBalance"] ?? 0) + soma;
        return new
        {
            id = c.Id, itemId = item.Id, type = (string?)m["type"], subtype = (string?)m["subtype"], name = (string?)m["name"],
            number = (string?)m["number"], balance = saldo, currencyCode = "BRL",
            bankData = ehCartao ? null : new { closingBalance = saldo },
            creditData
        };
    }
}
