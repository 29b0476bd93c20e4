extern alias web;
using System.Net;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Data;
using NorsaRo.API.Services.Desktop;
using NorsaRo.API.Services.MercadoPago;
using NorsaRo.Tests.Api;

namespace NorsaRo.Tests.Web.Pages;

[CollectionDefinition(Name)]
public class WebAppCollection : ICollectionFixture<WebAppFixture>
{
    public const string Name = "WebApp";
}

/// <summary>
/// The Web app as its Program builds it (pipeline, middlewares, controllers, views), cloud edition,
/// with its named HttpClient "API" pointed at the API running in memory (<see cref="ApiFactory"/>).
/// Pages are driven like a browser: cookies kept, redirects followed by hand, forms posted with the
/// antiforgery token the page carries.
/// </summary>
public sealed class WebAppFixture : IDisposable
{
    private static readonly string DataProtectionDir = Path.Combine(Path.GetTempPath(), "norsaro-web-tests-" + Environment.ProcessId);
    private readonly ApiFactory _apiFactory = new();
    private readonly SemaphoreSlim _lock = new(1, 1);
    private HttpClient? _usuario, _admin;

    static WebAppFixture()
    {
        // Program reads the API address while building, so it goes in as the README's run command gives it.
        Environment.SetEnvironmentVariable("ApiSettings__BaseUrl", "http://localhost/");
    }

    // The API's admin endpoints also require the e-mail on its allowlist; with none configured (the
    // settings are process-wide, shared with the API tests) only this default address passes.
    private static readonly string AdminEmail = "admin@finance-app.example";

    public WebAppFixture()
    {
        // The API limits logins and sign-ups per client IP; in memory every request has none, so each
        // one gets its own address and the few users these tests make are not throttled.
        Api = _apiFactory.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<IStartupFilter, UmIpPorRequisicao>()));
        Web = new WebApplicationFactory<web::Program>().WithWebHostBuilder(b =>
        {
            b.UseEnvironment("Development");
            b.ConfigureTestServices(s =>
            {
                s.AddHttpClient("API").ConfigurePrimaryHttpMessageHandler(() => Api.Server.CreateHandler());
                s.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(DataProtectionDir));
            });
        });
    }

    public WebApplicationFactory<Program> Api { get; }
    public WebApplicationFactory<web::Program> Web { get; }

    /// <summary>A browser with no session (on the given host, else the cloud Web).</summary>
    public HttpClient NovoNavegador(WebApplicationFactory<web::Program>? host = null) => (host ?? Web).CreateClient(new WebApplicationFactoryClientOptions
    {
        BaseAddress = new Uri("https://localhost"),
        AllowAutoRedirect = false,
    });

    /// <summary>A user (created once per run) logged in through the Web's login page.</summary>
    public Task<HttpClient> UsuarioAsync() => UmaVezAsync(() => _usuario, c => _usuario = c, admin: false);

    /// <summary>E-mail of the user <see cref="UsuarioAsync"/> logs in.</summary>
    public string? UsuarioEmail { get; private set; }

    /// <summary>A user with the Admin role, logged in through the Web's login page.</summary>
    public Task<HttpClient> AdminAsync() => UmaVezAsync(() => _admin, c => _admin = c, admin: true);

    private async Task<HttpClient> UmaVezAsync(Func<HttpClient?> atual, Action<HttpClient> guardar, bool admin)
    {
        await _lock.WaitAsync();
        try
        {
            if (atual() is { } pronto) return pronto;
            var email = admin ? AdminEmail : $"w{Guid.NewGuid():N}@teste.com.br";
            await CriarUsuarioAsync(email, "Senha123abc", admin);
            var c = await EntrarAsync(email, "Senha123abc");
            // Only a user's first access accepts the terms by itself; the admin accepts them on the page.
            if (admin)
                await SeguirAsync(c, await EnviarAsync(c, "/Termos/Aceitar", "/Termos/Aceitar",
                    new() { ["aceitoTermos"] = "true", ["aceitoPrivacidade"] = "true", ["returnUrl"] = "/Admin" }));
            else UsuarioEmail = email;
            guardar(c);
            return c;
        }
        finally { _lock.Release(); }
    }

    /// <summary>Signs a user up at the API and confirms the e-mail with the PIN it stored.</summary>
    public async Task CriarUsuarioAsync(string email, string senha, bool admin = false)
    {
        var api = Api.CreateClient();
        (await api.PostAsJsonAsync("/api/Auth/register", new { UsuarioNome = "Teste", UsuarioSobrenome = "Web", UsuarioEmail = email, UsuarioSenha = senha })).EnsureSuccessStatusCode();
        (await api.PostAsJsonAsync("/api/Auth/validate-pin", new { Email = email, Pin = await PinAsync(email) })).EnsureSuccessStatusCode();
        if (admin)
            await ComBancoAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email)
                .ExecuteUpdateAsync(u => u.SetProperty(x => x.UsuarioRole, "Admin")));
    }

    /// <summary>Logs in through /Account/Login and returns the browser holding the auth cookie.</summary>
    public async Task<HttpClient> EntrarAsync(string email, string senha, WebApplicationFactory<web::Program>? host = null)
    {
        var c = NovoNavegador(host);
        var r = await EnviarAsync(c, "/Account/Login", "/Account/Login", new() { ["email"] = email, ["password"] = senha });
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        await SeguirAsync(c, r);
        return c;
    }

    /// <summary>The Web in the Local edition (its views and menu read the edition from IEditionService), plus any test services.</summary>
    public WebApplicationFactory<web::Program> Local(Action<IServiceCollection>? servicos = null)
    {
        var edicao = new EditionService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Edition"] = "Local" }).Build(), new CloudAiModeStore());
        return Web.WithWebHostBuilder(b => b.ConfigureTestServices(s => { s.AddSingleton<IEditionService>(edicao); servicos?.Invoke(s); }));
    }

    /// <summary>The cloud Web with its named HttpClient "API" pointed at another API host (one with test settings or services).</summary>
    public WebApplicationFactory<web::Program> WebSobre(WebApplicationFactory<Program> api) =>
        Web.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddHttpClient("API").ConfigurePrimaryHttpMessageHandler(() => api.Server.CreateHandler())));

    /// <summary>The API with Mercado Pago on, answered by the in-test <paramref name="mp"/> (payments stay pending), plus any other settings.</summary>
    public WebApplicationFactory<Program> ApiComMercadoPago(MercadoPagoNoTeste mp, Action<IWebHostBuilder>? mais = null) => Api.WithWebHostBuilder(b =>
    {
        b.UseSetting("MercadoPago:Enabled", "true");
        b.UseSetting("MercadoPago:AccessToken", "TEST-token-de-teste");
        b.ConfigureTestServices(s => s.AddHttpClient(nameof(IMercadoPagoClient)).ConfigurePrimaryHttpMessageHandler(() => mp));
        mais?.Invoke(b);
    });

    /// <summary>A new user, signed up at the API and logged in on the given host.</summary>
    public async Task<HttpClient> NovoUsuarioEmAsync(WebApplicationFactory<web::Program> host)
    {
        var email = $"l{Guid.NewGuid():N}@teste.com.br";
        await CriarUsuarioAsync(email, "Senha123abc");
        return await EntrarAsync(email, "Senha123abc", host);
    }

    public async Task<string> PinAsync(string email) =>
        await ComBancoAsync(db => db.Usuarios.AsNoTracking().Where(u => u.UsuarioEmail == email).Select(u => u.ValidationPin!).FirstAsync());

    /// <summary>Runs a query against the API's own database.</summary>
    public async Task<T> ComBancoAsync<T>(Func<AlvaVanContext, Task<T>> consulta)
    {
        using var scope = Api.Services.CreateScope();
        return await consulta(scope.ServiceProvider.GetRequiredService<AlvaVanContext>());
    }

    /// <summary>GETs a page, following redirects; fails unless it ends in 200. Returns the HTML.</summary>
    public static async Task<string> PaginaAsync(HttpClient c, string url)
    {
        var r = await SeguirAsync(c, await c.GetAsync(url));
        var html = await r.Content.ReadAsStringAsync();
        Assert.True(r.StatusCode == HttpStatusCode.OK, $"{url} -> {(int)r.StatusCode} {r.RequestMessage?.RequestUri}\n{html}");
        return html;
    }

    /// <summary>Follows 3xx answers with GETs, as a browser does.</summary>
    public static async Task<HttpResponseMessage> SeguirAsync(HttpClient c, HttpResponseMessage r)
    {
        for (var i = 0; i < 10 && (int)r.StatusCode is >= 300 and < 400 && r.Headers.Location != null; i++)
            r = await c.GetAsync(r.Headers.Location);
        return r;
    }

    /// <summary>Opens <paramref name="pagina"/>, takes its antiforgery token and posts the fields to <paramref name="acao"/> (redirect not followed).</summary>
    public static async Task<HttpResponseMessage> EnviarAsync(HttpClient c, string pagina, string acao, Dictionary<string, string> campos)
    {
        campos["__RequestVerificationToken"] = Token(await PaginaAsync(c, pagina));
        return await c.PostAsync(acao, new FormUrlEncodedContent(campos));
    }

    public static string Token(string html)
    {
        var m = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
        Assert.True(m.Success, "página sem token antiforgery");
        return m.Groups[1].Value;
    }

    public void Dispose()
    {
        Web.Dispose();
        Api.Dispose();
        _apiFactory.Dispose();
    }

    private sealed class UmIpPorRequisicao : IStartupFilter
    {
        private static int _n;

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((ctx, proximo) =>
            {
                var n = Interlocked.Increment(ref _n);
                ctx.Connection.RemoteIpAddress = new IPAddress(new byte[] { 10, (byte)(n >> 16), (byte)(n >> 8), (byte)n });
                return proximo(ctx);
            });
            next(app);
        };
    }
}
