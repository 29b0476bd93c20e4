/*
 * Runs the API's open-finance endpoints against an in-memory fake of the Pluggy service.
 * PluggyNoTeste is an HttpMessageHandler that keeps items in a dictionary and answers by HTTP
 * method and path. OpenFinanceApiFactory installs it as the primary handler of the API's Pluggy
 * HTTP client and sets matching credentials, so every outgoing call ends in SendAsync. A test
 * creates a user, asks for a connect token, lets the fake create an item as the bank widget would,
 * and processes the connection. It then syncs or disconnects, checking both the API's database and
 * the fake's Itens, which persist for the whole class fixture.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services;

namespace NorsaRo.Tests.Api;

/// <summary>
/// The Pluggy stand-in's behaviour (stubs/pluggy-sandbox) inside the test, behind the API's own
/// PluggyApiClient: auth with the client id/secret, connect token, items read, refreshed (a refresh
/// posts one more transaction) and deleted, accounts and transactions of an item.
/// </summary>
public sealed class PluggyNoTeste : HttpMessageHandler
{
    /// <summary>
    /// The factory copies these values into the Pluggy settings, so the API's auth call matches the
    /// first switch arm.
    /// </summary>
    public const string ClientId = "cliente-teste", ClientSecret = "segredo-teste";
    private const string Chave = "chave-api";
    /// <summary>
    /// Maps item id to its accounts, each holding its own transactions. CriarItem adds an entry,
    /// PATCH appends to one and DELETE removes one.
    /// </summary>
    public readonly Dictionary<string, List<(string Id, string Tipo, string Nome, List<(string Id, DateTime Data, string Desc, decimal Valor, string Tipo)> Txs)>> Itens = new();

    /// <summary>What the Connect widget does when the user signs in to the bank: the item and its accounts.</summary>
    public string CriarItem()
    {
        // Dates are offsets from today's UTC date, so they stay recent. The bank account nets 3000
        // − 120 = 2880, the balance the first test expects.
        var hoje = DateTime.UtcNow.Date;
        var id = Guid.NewGuid().ToString();
        Itens[id] =
        [
            (Guid.NewGuid().ToString(), "BANK", "Conta Corrente", [(Guid.NewGuid().ToString(), hoje.AddDays(-10), "SALARIO", 3000m, "CREDIT"), (Guid.NewGuid().ToString(), hoje.AddDays(-5), "SUPERMERCADO", -120m, "DEBIT")]),
            (Guid.NewGuid().ToString(), "CREDIT", "Cartao Visa", [(Guid.NewGuid().ToString(), hoje.AddDays(-3), "RESTAURANTE", 80m, "DEBIT")]),
        ];
        return id;
    }

    /// <summary>
    /// Every item reports the same connector 601 and status UPDATED, whatever its state.
    /// </summary>
    private static object Item(string id) => new { id, connectorId = 601, status = "UPDATED", connector = new { id = 601, name = "Banco de Teste" } };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // The query values are read only by the accounts and transactions routes.
        var q = HttpUtility.ParseQueryString(req.RequestUri!.Query);
        // "/items/abc" becomes ["items", "abc"], which the list patterns below match.
        var partes = req.RequestUri.AbsolutePath.Trim('/').Split('/');
        // A request is authorized only when the X-API-KEY header has exactly one value equal to
        // Chave. Single throws if it carries several.
        var autorizado = req.Headers.TryGetValues("X-API-KEY", out var k) && k.Single() == Chave;
        // Bodiless requests get a default JsonElement, so only the arms that read the body may
        // touch it.
        var corpo = req.Content is null ? default : await req.Content.ReadFromJsonAsync<JsonElement>(ct);
        // Arm order matters. Auth comes first because it needs no key, and the `!autorizado` arm
        // then turns every other keyless request into null. A refresh (PATCH) posts a 250 PIX to
        // the item's first account. Account balances are sums of their transactions. The
        // transactions route searches every item's accounts for accountId and keeps dates inside
        // from..to inclusive.
        object? resposta = (req.Method.Method, partes) switch
        {
            ("POST", ["auth"]) when corpo.GetProperty("clientId").GetString() == ClientId && corpo.GetProperty("clientSecret").GetString() == ClientSecret
                => new { apiKey = Chave },
            _ when !autorizado => null,
            ("POST", ["connect_token"]) => new { accessToken = "connect-" + corpo.GetProperty("clientUserId").GetString() },
            ("GET", ["items"]) => new { totalPages = 1, results = Itens.Keys.Select(Item) },
            ("GET", ["items", var id]) when Itens.ContainsKey(id) => Item(id),
            ("PATCH", ["items", var id]) when Itens.TryGetValue(id, out var contas) =>
                Postar(contas[0].Txs, (Guid.NewGuid().ToString(), DateTime.UtcNow.Date.AddDays(-1), "PIX RECEBIDO", 250m, "CREDIT"), Item(id)),
            ("DELETE", ["items", var id]) when Itens.Remove(id) => Item(id),
            ("GET", ["accounts"]) when Itens.TryGetValue(q["itemId"]!, out var contas) => new
            {
                results = contas.Select(c => new { id = c.Id, type = c.Tipo, subtype = c.Tipo == "BANK" ? "CHECKING_ACCOUNT" : "CREDIT_CARD", name = c.Nome, balance = c.Txs.Sum(t => t.Valor) })
            },
            ("GET", ["transactions"]) => new
            {
                totalPages = 1,
                results = Itens.Values.SelectMany(c => c).Single(c => c.Id == q["accountId"]).Txs
                    .Where(t => t.Data >= DateTime.Parse(q["from"]!) && t.Data <= DateTime.Parse(q["to"]!))
                    .Select(t => new { id = t.Id, date = t.Data, description = t.Desc, amount = t.Valor, type = t.Tipo })
            },
            _ => null
        };
        // Null becomes 401 without a key, or 404 with one, which covers unknown routes and failed
        // guards such as a missing item id.
        return resposta is null
            ? new HttpResponseMessage(autorizado ? HttpStatusCode.NotFound : HttpStatusCode.Unauthorized)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(resposta) };
    }

    /// <summary>
    /// Adds the transaction and returns the item, so the insertion can run inside a
    /// switch-expression arm.
    /// </summary>
    private static object Postar<T>(List<T> txs, T nova, object item) { txs.Add(nova); return item; }
}

/// <summary>The API with its Pluggy client on <see cref="PluggyNoTeste"/> and Pluggy credentials set.</summary>
public class OpenFinanceApiFactory : ApiFactory
{
    /// <summary>
    /// Placed first in the admin allowlist. The disconnect test signs up with it to reach the admin
    /// endpoints.
    /// </summary>
    public const string AdminEmail = "admin-of@teste.com.br";
    /// <summary>
    /// One fake per factory, and the handler lambda hands back this same instance, so tests read
    /// and change the state the API sees.
    /// </summary>
    public PluggyNoTeste Pluggy { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.UseSetting("Pluggy:ClientId", PluggyNoTeste.ClientId);
        builder.UseSetting("Pluggy:ClientSecret", PluggyNoTeste.ClientSecret);
        builder.UseSetting("AdminAllowlist:Emails:0", AdminEmail);
        // The primary handler of the client named after IPluggyApiClient becomes the fake, so no
        // request leaves the process.
        builder.ConfigureTestServices(s => s.AddHttpClient(nameof(IPluggyApiClient)).ConfigurePrimaryHttpMessageHandler(() => Pluggy));
    }
}

public class OpenFinanceApiTests : IClassFixture<OpenFinanceApiFactory>
{
    private readonly OpenFinanceApiFactory _api;
    public OpenFinanceApiTests(OpenFinanceApiFactory api) => _api = api;

    /// <summary>connect-token, then the item the widget made goes through process-connection.</summary>
    private async Task<(string itemId, int conexao)> ConectarAsync(HttpClient c, short uid)
    {
        // The fake echoes clientUserId in its token, so the expected "connect-" + uid shows the
        // API sent the signed-in user's id.
        var token = await (await c.PostAsync("/api/Pluggy/connect-token", null)).ReadJsonAsync();
        Assert.Equal("connect-" + uid, token.GetProperty("connectToken").GetString());
        // The item is created straight in the fake, standing in for the bank widget, which the API
        // never calls.
        var itemId = _api.Pluggy.CriarItem();
        var proc = await (await c.PostAsJsonAsync("/api/Pluggy/process-connection", new { ItemId = itemId })).ReadJsonAsync();
        return (itemId, proc.GetProperty("connectionId").GetInt32());
    }

    [Fact]
    public async Task Conexao_em_trial_cria_as_contas_do_banco_com_as_transacoes_e_sincronizar_traz_as_novas()
    {
        var c = await _api.CreateUserClientAsync();
        var uid = _api.UltimoUsuarioId;
        var (_, conexao) = await ConectarAsync(c, uid);

        // Accounts are ordered by ContaId, so the bank account comes before the card. ContaTipo is
        // trimmed before comparing.
        var contas = await _api.WithDbAsync(db => db.Conta.Where(x => x.UsuarioId == uid).OrderBy(x => x.ContaId).Select(x => new { x.ContaTipo, x.ContaSaldoAtual }).ToListAsync());
        Assert.Equal(["C", "R"], contas.Select(x => x.ContaTipo.Trim()));
        Assert.Equal(2880m, contas[0].ContaSaldoAtual);
        // Counts only pending transactions whose Pluggy account is mapped to a local account.
        async Task<List<string>> TransacoesAsync() => await _api.WithDbAsync(db => db.PluggyTransactions
            .Where(t => t.UsuarioId == uid && t.Status == "PENDING" && t.PluggyAccountMapping.ContaId != null).Select(t => t.Description).ToListAsync());
        Assert.Equal(["RESTAURANTE", "SALARIO", "SUPERMERCADO"], (await TransacoesAsync()).Order());

        // Sync triggers the fake's refresh, which adds exactly one new transaction.
        var sync = await (await c.PostAsJsonAsync("/api/Pluggy/sync", new { PluggyConnectionId = conexao })).ReadJsonAsync();

        // One import means the three transactions brought in on connection are not imported again.
        Assert.Equal(1, sync.GetProperty("imported").GetInt32());
        Assert.Contains("PIX RECEBIDO", await TransacoesAsync());
    }

    [Fact]
    public async Task Desvincular_apaga_o_item_no_banco_e_sem_plano_nem_trial_nao_se_conecta_de_novo()
    {
        var c = await _api.CreateUserClientAsync(OpenFinanceApiFactory.AdminEmail);
        var uid = _api.UltimoUsuarioId;
        // The role is set in the database before login, so the token issued next carries Admin.
        await _api.WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioId == uid).ExecuteUpdateAsync(s => s.SetProperty(u => u.UsuarioRole, "Admin")));
        var login = await (await c.PostAsJsonAsync("/api/Auth/login", new { Email = OpenFinanceApiFactory.AdminEmail, Password = "Senha123abc" })).ReadJsonAsync();
        c.DefaultRequestHeaders.Authorization = new("Bearer", login.GetProperty("token").GetString());
        var (itemId, conexao) = await ConectarAsync(c, uid);
        // The admin listing checks this item id against both the fake and the local database.
        var antes = await (await c.GetAsync($"/api/Pluggy/admin/all-items?checkItemId={itemId}")).ReadJsonAsync();
        Assert.True(antes.GetProperty("check").GetProperty("existsInPluggy").GetBoolean());

        var fim = await (await c.PostAsJsonAsync("/api/Pluggy/disconnect", new { PluggyConnectionId = conexao })).ReadJsonAsync();

        Assert.True(fim.GetProperty("pluggyDeleted").GetBoolean());
        // The API's delete reached the fake, whose DELETE removed the item from Itens.
        Assert.DoesNotContain(itemId, _api.Pluggy.Itens.Keys);
        var depois = await (await c.GetAsync($"/api/Pluggy/admin/all-items?checkItemId={itemId}")).ReadJsonAsync();
        Assert.False(depois.GetProperty("check").GetProperty("existsInLocalDb").GetBoolean());

        // Trial over and no plan: the gate stays shut, whatever the bank would answer.
        await _api.WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioId == uid)
            .ExecuteUpdateAsync(s => s.SetProperty(u => u.UsuarioDataCriacao, DateTime.UtcNow.AddDays(-30))));
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsync("/api/Pluggy/connect-token", null)).StatusCode);
    }
}
