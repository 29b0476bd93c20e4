/*
 * Runs the Open Finance routes against the API with its Pluggy HTTP client answered in memory,
 * seeding connections, account mappings and transactions straight into the database. Fabrica sets
 * the Pluggy credentials, swaps the client's primary handler for PluggyFalso and adds a startup
 * filter that gives each request a new client IP. Its helpers create a user, an admin client
 * shared by the class, connections with one mapping per account, extra transactions, and a copy of
 * a card account. Tests call the routes with the user's client and then check both the JSON and
 * the rows left in the database.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.Tests.Api;

/// <summary>The Open Finance (Pluggy) routes the Web calls: the user's and the admin's.</summary>
public class PluggyApiTests : IClassFixture<PluggyApiTests.Fabrica>
{
    private readonly Fabrica _api;
    public PluggyApiTests(Fabrica api) => _api = api;

    [Fact]
    public async Task Status_traz_as_conexoes_e_pendencias_do_usuario()
    {
        // UsuarioAsync pairs the new client with UltimoUsuarioId read right after it, the id used
        // to seed rows for that user.
        var (c, uid) = await _api.UsuarioAsync();
        // A checking account as the first mapping makes ConexaoAsync add one pending transaction,
        // hence pendingTransactions 1 below.
        await _api.ConexaoAsync(uid, ("acc-1", "BANK", "CHECKING_ACCOUNT", null));
        var s = await (await c.GetAsync("/api/pluggy/status")).ReadJsonAsync();
        var con = Assert.Single(s.GetProperty("connections").EnumerateArray());
        // Banco de Teste is the ConnectorName ConexaoAsync writes on every connection.
        Assert.Equal("Banco de Teste", con.GetProperty("bancoNome").GetString());
        Assert.Equal(1, s.GetProperty("activeConnections").GetInt32());
        Assert.Equal(1, s.GetProperty("pendingTransactions").GetInt32());
    }

    [Fact]
    public async Task Transferencia_entre_dois_cartoes_vira_par_sugerido()
    {
        var (c, uid) = await _api.UsuarioAsync();
        // A card account (type R), closing on day 5 and due on day 12, as the named arguments in
        // the fixed-expense tests show.
        var visa = await ApiData.CriarContaAsync(c, "Visa", "R", 5, 12);
        var master = await _api.CopiaDaContaAsync(uid, visa, "Master");
        // m[0] is the Visa mapping and m[1] the Master one; the first subtype is CREDIT_CARD, so
        // ConexaoAsync seeds no pending transaction here.
        var (_, m) = await _api.ConexaoAsync(uid, ("v", "CREDIT", "CREDIT_CARD", visa), ("m", "CREDIT", "CREDIT_CARD", master));
        // An outgoing -500 on one card and an incoming 500 on the other are the equal, opposite
        // pair the detector must match.
        await _api.TransacaoAsync(uid, m[0], -500m, "PIX ENVIADO", "DEBIT");
        await _api.TransacaoAsync(uid, m[1], 500m, "PIX RECEBIDO", "CREDIT");

        var par = Assert.Single((await (await c.GetAsync("/api/pluggy/transferencias/detectar")).ReadJsonAsync()).EnumerateArray());
        // The pair reports the debit side as the Visa account, the credit side as Master and the
        // amount as a positive 500.
        Assert.Equal(visa, par.GetProperty("debitContaId").GetInt16());
        Assert.Equal(master, par.GetProperty("creditConta").GetProperty("id").GetInt16());
        Assert.Equal(500m, par.GetProperty("valor").GetDecimal());
    }

    [Fact]
    public async Task Debito_do_banco_quita_a_fatura_do_cartao()
    {
        var (c, uid) = await _api.UsuarioAsync();
        var cc = await ApiData.CriarContaAsync(c, "Corrente");
        var cartao = await ApiData.CriarContaAsync(c, "Cartao", "R", 5, 12);
        var (_, m) = await _api.ConexaoAsync(uid, ("cc", "BANK", "CHECKING_ACCOUNT", cc));
        // The -320.40 debit on the checking account is what pays the card's invoice for month
        // 202612 (yyyyMM).
        var tx = await _api.TransacaoAsync(uid, m[0], -320.40m, "PAGTO FATURA", "DEBIT");
        var pedido = new { PluggyTransactionId = tx, ContaId = cc, CartaoContaId = cartao, FaturaMesAno = "202612" };

        await (await c.PostAsJsonAsync("/api/pluggy/reconcile-invoice", pedido)).ReadJsonAsync();
        var fatura = await (await c.GetAsync($"/api/Cartoes/{cartao}/faturas/202612")).ReadJsonAsync();
        Assert.Equal("Paga", fatura.GetProperty("status").GetString());
        // The invoice's paid value is the debit's amount without its sign, and the paying account
        // is the checking account.
        Assert.Equal(320.40m, fatura.GetProperty("valorPago").GetDecimal());
        Assert.Equal(cc, fatura.GetProperty("contaPagamentoId").GetInt16());
        // The import is accepted, so the same debit can't pay twice.
        Assert.Equal(HttpStatusCode.NotFound, (await c.PostAsJsonAsync("/api/pluggy/reconcile-invoice", pedido)).StatusCode);
    }

    [Fact]
    public async Task Contas_sem_vinculo_sao_criadas_com_o_extrato()
    {
        var (c, uid) = await _api.UsuarioAsync();
        // An unlinked savings mapping: ContaId null, and a non-checking subtype, so ConexaoAsync
        // seeds no transaction.
        await _api.ConexaoAsync(uid, ("poup-1", "BANK", "SAVINGS_ACCOUNT", null));
        var r = await (await c.PostAsync("/api/pluggy/auto-create-all-unmapped", null)).ReadJsonAsync();
        var criada = Assert.Single(r.GetProperty("autoCreatedAccounts").EnumerateArray());
        // The account created for a savings mapping has type P.
        Assert.Equal("P", criada.GetProperty("contaTipo").GetString());
        // With nothing seeded, the one imported transaction matches the single purchase
        // PluggyFalso's /transactions returns.
        Assert.Equal(1, r.GetProperty("transactionsImported").GetInt32());
        var contaId = criada.GetProperty("contaId").GetInt16();
        // The mapping now points at the created account, so later imports land there.
        Assert.Equal(contaId, await _api.WithDbAsync(db => db.PluggyAccountMappings.Where(x => x.UsuarioId == uid).Select(x => x.ContaId).SingleAsync()));
    }

    [Fact]
    public async Task Troca_de_vaga_que_nao_cria_a_conta_nova_deixa_a_escolhida_como_estava()
    {
        var (c, uid) = await _api.UsuarioAsync();
        var a = await ApiData.CriarContaAsync(c, "Corrente A");
        var b = await ApiData.CriarContaAsync(c, "Corrente B");
        // m[0] is linked to A, m[1] to B, and m[2] is the unlinked savings account the replacement
        // would create.
        var (_, m) = await _api.ConexaoAsync(uid, ("a", "BANK", "CHECKING_ACCOUNT", a), ("b", "BANK", "CHECKING_ACCOUNT", b), ("nova", "BANK", "SAVINGS_ACCOUNT", null));
        // The admin's Open Finance quota of one linked bank account on the free and trial plans refuses the new one.
        await _api.WithDbAsync(db => { db.Parametros.Add(new Parametro { ParametroId = "PLUGGY_LMT_BK_FREE", ParametroValor = "1" }); return db.SaveChangesAsync(); });
        // Confirmar true asks to archive A and create the new account; the quota above must refuse
        // it.
        var r = await c.PostAsJsonAsync("/api/pluggy/replace-account", new { PluggyAccountMappingId = m[2], ContaIdParaArquivar = a, Confirmar = true });
        // The parameter is removed right after the call, as every test in the class shares this
        // factory's database and would otherwise meet the quota.
        await _api.WithDbAsync(db => db.Parametros.Where(p => p.ParametroId == "PLUGGY_LMT_BK_FREE").ExecuteDeleteAsync());

        Assert.Equal(HttpStatusCode.BadRequest, r.StatusCode);
        // A is not soft-deleted, so a refused replacement archives nothing.
        Assert.False(await _api.WithDbAsync(db => db.Conta.Where(x => x.UsuarioId == uid && x.ContaId == a).Select(x => x.IsDeleted).SingleAsync()));
        // m[0] still points at A: the refusal leaves the old link as it was.
        Assert.Equal(a, await _api.WithDbAsync(db => db.PluggyAccountMappings.Where(x => x.PluggyAccountMappingId == m[0]).Select(x => x.ContaId).SingleAsync()));
    }

    [Fact]
    public async Task Pagar_fatura_com_extrato_de_outro_usuario_nao_acha_a_transacao()
    {
        var (c, _) = await _api.UsuarioAsync();
        await ApiData.CriarContaAsync(c, "Corrente");
        var cartao = await ApiData.CriarContaAsync(c, "Cartao", "R", 5, 12);
        // A second user in the same test; each request's own IP keeps the two sign-ups apart.
        var (outro, outroId) = await _api.UsuarioAsync();
        var contaOutro = await ApiData.CriarContaAsync(outro, "Corrente");
        var ofx = await _api.WithDbAsync(async db =>
        {
            // The OFX import and its -320.40 line belong to the other user and the other user's
            // account.
            var imp = new OfxImport { UsuarioId = outroId, ContaId = contaOutro, DataImportacao = DateTime.Now, NomeArquivo = "extrato.ofx", TotalTransacoes = 1 };
            imp.Transactions.Add(new OfxTransaction { TransactionId = "1", Data = DateTimeHelper.Today, Valor = -320.40m, Descricao = "PAGTO FATURA", Memo = "", DiscardReason = "", Tipo = "D" });
            db.OfxImports.Add(imp);
            await db.SaveChangesAsync();
            return imp.Transactions.Single().OfxTransactionId;
        });

        // This route takes MesAno as a number, while the route path carries it as 202612.
        var r = await c.PostAsJsonAsync($"/api/Cartoes/{cartao}/Faturas/202612/PagarComOFX", new { ContaCartaoId = cartao, MesAno = 202612, OfxTransactionId = ofx });
        Assert.Equal(HttpStatusCode.NotFound, r.StatusCode);
        // Conciliado stays false, so the other user's line is not marked as used.
        Assert.False(await _api.WithDbAsync(db => db.OfxTransactions.Where(t => t.OfxTransactionId == ofx).Select(t => t.Conciliado).SingleAsync()));
    }

    [Fact]
    public async Task Admin_ve_conexoes_do_usuario_e_itens_orfaos_e_preenche_o_conector()
    {
        var (c, uid) = await _api.UsuarioAsync();
        // conector 0 makes ConexaoAsync store a null BancoId, leaving both for the backfill to
        // fill in.
        var (conn, _) = await _api.ConexaoAsync(uid, ("x", "BANK", "CHECKING_ACCOUNT", null), conector: 0);
        var admin = await _api.AdminAsync();
        // The same admin route given to the plain user's client answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync($"/api/pluggy/admin/user-connections?userId={uid}")).StatusCode);

        var lista = await (await admin.GetAsync($"/api/pluggy/admin/user-connections?userId={uid}")).ReadJsonAsync();
        Assert.Equal(conn, Assert.Single(lista.EnumerateArray()).GetProperty("pluggyConnectionId").GetInt32());

        var itens = await (await admin.GetAsync("/api/pluggy/admin/all-items")).ReadJsonAsync();
        // ItemOrfao comes only from PluggyFalso's /items and has no stored connection, so it must
        // show among the orphan items.
        Assert.Contains(itens.GetProperty("orphanPluggyItemsSample").EnumerateArray(), i => i.GetProperty("id").GetString() == PluggyFalso.ItemOrfao);

        var b = await (await admin.PostAsync($"/api/pluggy/admin/backfill-connector/{conn}?userId={uid}", null)).ReadJsonAsync();
        Assert.True(b.GetProperty("success").GetBoolean());
        var salvo = await _api.WithDbAsync(db => db.PluggyConnections.SingleAsync(x => x.PluggyConnectionId == conn));
        // After the backfill the connection carries PluggyFalso.Conector and the factory's bank,
        // whose PluggyConnectorId ConexaoAsync set to that same value.
        Assert.Equal((PluggyFalso.Conector, ApiFactory.BancoId), (salvo.PluggyConnectorId, salvo.BancoId));
    }

    [Fact]
    public async Task Usuario_comum_recebe_403_nas_rotas_admin()
    {
        var (c, uid) = await _api.UsuarioAsync();
        var (conn, _) = await _api.ConexaoAsync(uid, ("y", "BANK", "CHECKING_ACCOUNT", null), conector: 0);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsync($"/api/pluggy/admin/backfill-connector/{conn}?userId={uid}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.PostAsJsonAsync("/api/pluggy/admin/cleanup-expired", new { DryRun = true })).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync($"/api/pluggy/admin/reveal-item-ids/{uid}")).StatusCode);
    }

    [Fact]
    public async Task Export_seguinte_traz_o_resto_dos_lancamentos_do_mesmo_instante()
    {
        var (c, uid) = await _api.UsuarioAsync();
        var (_, m) = await _api.ConexaoAsync(uid, ("e", "BANK", "SAVINGS_ACCOUNT", null));
        // Three transactions on a savings mapping, so ConexaoAsync seeded none besides these.
        var ids = new[] { await _api.TransacaoAsync(uid, m[0], -1m, "A", "DEBIT"), await _api.TransacaoAsync(uid, m[0], -2m, "B", "DEBIT"), await _api.TransacaoAsync(uid, m[0], -3m, "C", "DEBIT") };
        var instante = new DateTime(2026, 1, 5, 10, 0, 0);
        // The second and third share one CreatedAt; the first is set a minute earlier just below,
        // so a page of 2 ends inside the tie.
        await _api.WithDbAsync(db => db.PluggyTransactions.Where(t => t.PluggyTransactionId != ids[0] && ids.Contains(t.PluggyTransactionId)).ExecuteUpdateAsync(s => s.SetProperty(t => t.CreatedAt, instante)));
        await _api.WithDbAsync(db => db.PluggyTransactions.Where(t => t.PluggyTransactionId == ids[0]).ExecuteUpdateAsync(s => s.SetProperty(t => t.CreatedAt, instante.AddMinutes(-1))));

        var p1 = await (await c.GetAsync("/api/pluggy/export?limite=2")).ReadJsonAsync();
        // The ISO round-trip form (O) keeps the full timestamp; escaping makes it fit in the query
        // string.
        var desde = Uri.EscapeDataString(p1.GetProperty("mostRecentTs").GetDateTime().ToString("O"));
        var p2 = await (await c.GetAsync($"/api/pluggy/export?limite=2&desde={desde}")).ReadJsonAsync();
        var vistos = p1.GetProperty("lancamentos").EnumerateArray().Concat(p2.GetProperty("lancamentos").EnumerateArray())
            .Select(t => t.GetProperty("pluggyTransactionId").GetInt64());
        // Distinct lets page 2 repeat a tied row; the check is that all three ids appear across
        // both pages.
        Assert.Equal(ids, vistos.Distinct().Order());
    }

    /// <summary>
    /// The API with its Pluggy client answering from <see cref="PluggyFalso"/>, the credentials set as
    /// the README's environment gives them; each request has its own client IP (the sign-up and login
    /// limits are per IP) so every test makes its own user.
    /// </summary>
    public class Fabrica : ApiFactory
    {
        /// <summary>
        /// Caching the Task means the admin is signed up, promoted and logged in once per factory,
        /// and later calls reuse that client.
        /// </summary>
        private Task<HttpClient>? _admin;
        /// <summary>
        /// Counter for unique PluggyItemId values across connections made by this factory.
        /// </summary>
        private int _item;

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // The base setup runs first, then the Pluggy settings and test services are layered on
            // it.
            base.ConfigureWebHost(builder);
            builder.UseSetting("Pluggy:ClientId", "cliente");
            builder.UseSetting("Pluggy:ClientSecret", "segredo");
            builder.ConfigureTestServices(s =>
            {
                // The typed client gets PluggyFalso as its primary handler, so its calls are
                // answered in-process.
                s.AddHttpClient<IPluggyApiClient, PluggyApiClient>().ConfigurePrimaryHttpMessageHandler(() => new PluggyFalso());
                // A startup filter runs its Configure ahead of the app's own pipeline, so the IP
                // is set before the app's middleware sees the request.
                s.AddSingleton<IStartupFilter, UmIpPorRequisicao>();
            });
        }

        public async Task<(HttpClient, short)> UsuarioAsync()
        {
            var c = await CreateUserClientAsync();
            return (c, UltimoUsuarioId);
        }

        /// <summary>Admin: role in the database and the allowlist's default address (none configured).</summary>
        public Task<HttpClient> AdminAsync() => _admin ??= Task.Run(async () =>
        {
            const string email = "admin@finance-app.example";
            var c = await CreateUserClientAsync(email);
            // The role is set in the database after sign-up; the login below comes after it, so
            // the token is issued once the user is Admin.
            await WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email).ExecuteUpdateAsync(s => s.SetProperty(u => u.UsuarioRole, "Admin")));
            var login = await (await c.PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = "Senha123abc" })).ReadJsonAsync();
            // The bearer token goes on the client's default headers, so every later admin request
            // carries it.
            c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());
            return c;
        });

        /// <summary>A Pluggy connection as process-connection leaves it, one mapping per account given; one pending import on the first.</summary>
        public Task<(int, int[])> ConexaoAsync(short uid, params (string Conta, string Tipo, string Subtipo, short? ContaId)[] contas)
            => ConexaoAsync(uid, contas, PluggyFalso.Conector);

        /// <summary>
        /// Single-account form with an explicit connector, such as 0 for a connection with no
        /// connector and no bank.
        /// </summary>
        public async Task<(int, int[])> ConexaoAsync(short uid, (string Conta, string Tipo, string Subtipo, short? ContaId) conta, int conector)
            => await ConexaoAsync(uid, new[] { conta }, conector);

        private Task<(int, int[])> ConexaoAsync(short uid, (string Conta, string Tipo, string Subtipo, short? ContaId)[] contas, int conector) => WithDbAsync(async db =>
        {
            // The factory's bank gets PluggyFalso.Conector, the value the backfill test expects
            // next to BancoId.
            await db.Bancos.Where(b => b.BancoId == ApiFactory.BancoId).ExecuteUpdateAsync(s => s.SetProperty(b => b.PluggyConnectorId, PluggyFalso.Conector));
            var con = new PluggyConnection
            {
                UsuarioId = uid, PluggyItemId = $"item-{Interlocked.Increment(ref _item)}", PluggyConnectorId = conector,
                BancoId = conector == 0 ? null : ApiFactory.BancoId, ConnectorName = "Banco de Teste", Status = "ACTIVE",
                CreatedAt = DateTime.Now, UpdatedAt = DateTime.Now,
            };
            // Each tuple becomes one mapping; the account id is suffixed with the user id, so the
            // same names stay distinct across users.
            foreach (var (id, tipo, subtipo, contaId) in contas)
                con.AccountMappings.Add(new PluggyAccountMapping
                {
                    UsuarioId = uid, PluggyAccountId = $"{id}-{uid}", PluggyAccountType = tipo, PluggyAccountSubtype = subtipo,
                    PluggyAccountName = id, ContaId = contaId, PluggyBalance = 100m, CreatedAt = DateTime.Now,
                });
            db.PluggyConnections.Add(con);
            await db.SaveChangesAsync();
            // The ids are read back after saving; tests index them by the position of their tuple
            // in contas.
            var ids = con.AccountMappings.Select(m => m.PluggyAccountMappingId).ToArray();
            // Only a checking account as the first tuple gets a -10 pending purchase.
            if (contas[0].Subtipo == "CHECKING_ACCOUNT") await TransacaoAsync(uid, ids[0], -10m, "COMPRA", "DEBIT");
            return (con.PluggyConnectionId, ids);
        });

        /// <summary>
        /// Adds one PENDING transaction dated yesterday to a mapping and returns its generated id.
        /// </summary>
        public Task<long> TransacaoAsync(short uid, int mapping, decimal valor, string desc, string tipo) => WithDbAsync(async db =>
        {
            var t = new PluggyTransaction
            {
                UsuarioId = uid, PluggyAccountMappingId = mapping, PluggyExternalId = Guid.NewGuid().ToString(), TransactionDate = DateTimeHelper.Today.AddDays(-1),
                Description = desc, Amount = valor, Type = tipo, PaymentMethod = "PIX", Status = "PENDING", CreatedAt = DateTime.Now,
            };
            db.PluggyTransactions.Add(t);
            await db.SaveChangesAsync();
            return t.PluggyTransactionId;
        });

        /// <summary>A second card beside one made through the API (the trial plan's limit is one).</summary>
        public Task<short> CopiaDaContaAsync(short uid, short contaId, string nome) => WithDbAsync(async db =>
        {
            // AsNoTracking lets the loaded row be added again as a new entity once its key
            // changes.
            var copia = await db.Conta.AsNoTracking().SingleAsync(x => x.UsuarioId == uid && x.ContaId == contaId);
            // The copy takes the user's highest ContaId plus one; with accounts 1 and 2, the copy
            // becomes 3.
            copia.ContaId = (short)(await db.Conta.Where(x => x.UsuarioId == uid).MaxAsync(x => x.ContaId) + 1);
            copia.ContaDes = nome;
            copia.SyncId = Guid.NewGuid();
            db.Conta.Add(copia);
            await db.SaveChangesAsync();
            return copia.ContaId;
        });
    }

    /// <summary>
    /// Pluggy as the API's client calls it: /auth gives a key, /items lists the client's items (the
    /// ones stored here plus <see cref="ItemOrfao"/>), /items/{id} answers with its connector, and an
    /// account's /transactions holds one purchase.
    /// </summary>
    public sealed class PluggyFalso : HttpMessageHandler
    {
        /// <summary>
        /// Connector id returned by /items and /items/{id}, and written on seeded connections.
        /// </summary>
        public const int Conector = 612;
        public const string ItemOrfao = "item-sem-conexao";

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            // Only the path is matched: the method and query string are ignored, so
            // /transactions?accountId=… still hits its case.
            var path = req.RequestUri!.AbsolutePath;
            object? corpo = path switch
            {
                "/auth" => new { apiKey = "chave" },
                "/items" => new { results = new[] { new { id = ItemOrfao, connectorId = Conector, status = "UPDATED" } }, totalPages = 1 },
                "/transactions" => new { results = new[] { new { id = Guid.NewGuid().ToString(), date = DateTimeHelper.Today, description = "MERCADO", amount = -42.5m, type = "DEBIT" } }, totalPages = 1 },
                _ when path.StartsWith("/items/") => new { id = path[7..], status = "UPDATED", connector = new { id = Conector, name = "Banco de Teste" } },
                _ => null,
            };
            return Task.FromResult(corpo == null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Middleware that gives every request a new address 10.9.x.y from a shared counter, so per-IP
    /// limits never pile up across tests.
    /// </summary>
    private sealed class UmIpPorRequisicao : IStartupFilter
    {
        /// <summary>
        /// Static, so the counter runs across every factory and request in the process.
        /// </summary>
        private static int _n;

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((ctx, proximo) =>
            {
                var n = Interlocked.Increment(ref _n);
                ctx.Connection.RemoteIpAddress = new IPAddress(new byte[] { 10, 9, (byte)(n >> 8), (byte)n });
                return proximo(ctx);
            });
            // next(app) comes after Use, so this middleware sits ahead of the app's own.
            next(app);
        };
    }
}
