/*
 * Runs the API as the Desktop edition and tests its local-only endpoints: licence state and a
 * forged key, the cloud link state, profile rename and profile deletion. DesktopApiFactory sets
 * the data folder and the local token once per process, builds the database from the seed, and
 * puts a middleware first in the pipeline that makes each request look local. Every test adds the
 * X-MZ-Local header. Tests that call ordinary API routes also add a profile's bearer token.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Tests.Api;

/// <summary>
/// The API in the Desktop edition (environment "Desktop", data folder from MONEYGENIE_DATA_DIR).
/// The in-memory test server has no socket, so requests are given the loopback address the
/// desktop shell's calls come from; the shell's boot token is fixed through Desktop:LocalToken.
/// </summary>
public class DesktopApiFactory : ApiFactory
{
    /// <summary>
    /// The value tests send in the X-MZ-Local header; the static constructor puts it into the
    /// environment.
    /// </summary>
    public const string LocalToken = "token-local-de-teste";

    /// <summary>
    /// Runs once, before the first factory of this type or a derived one is made, so the
    /// environment variables are in place before any host reads its configuration. They are
    /// process-wide, so every host in the process sees them.
    /// </summary>
    static DesktopApiFactory()
    {
        // The folder name carries the process id, so separate test processes get separate folders
        // and database files.
        var dados = Path.Combine(Path.GetTempPath(), "norsaro-desktop-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dados);
        Environment.SetEnvironmentVariable("MONEYGENIE_DATA_DIR", dados);
        // The double underscore maps this variable to the Desktop:LocalToken configuration key.
        Environment.SetEnvironmentVariable("Desktop__LocalToken", LocalToken);
        // The database is made from the seed beside the executable (reference.db), as the API's own host does at start.
        NorsaRo.API.Services.Desktop.DesktopDatabaseBootstrap.Garantir(Path.Combine(dados, "moneygenie.db"), AppContext.BaseDirectory);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Unlike the other factories in these tests, it does not call the base ConfigureWebHost.
        // The host gets only the Desktop environment and the loopback filter.
        builder.UseEnvironment("Desktop");
        // Registered as a startup filter, so its middleware wraps the app's own pipeline and runs
        // first.
        builder.ConfigureServices(s => s.AddSingleton<IStartupFilter, Loopback>());
    }

    private sealed class Loopback : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            // The test server has no socket, so the remote address is set to loopback before the
            // next middleware runs.
            app.Use(async (ctx, proximo) => { ctx.Connection.RemoteIpAddress = IPAddress.Loopback; await proximo(); });
            next(app);
        };
    }
}

public class DesktopApiTests : IClassFixture<DesktopApiFactory>
{
    private readonly DesktopApiFactory _api;
    public DesktopApiTests(DesktopApiFactory api) => _api = api;

    [Fact]
    public async Task Licenca_comeca_em_avaliacao_e_recusa_chave_forjada_so_para_o_app_local()
    {
        var c = _api.CreateClient();
        // Without the X-MZ-Local header the licence endpoint answers 403, even though the request
        // already looks local.
        Assert.Equal(HttpStatusCode.Forbidden, (await c.GetAsync("/api/Desktop/license/estado")).StatusCode);

        c.DefaultRequestHeaders.Add("X-MZ-Local", DesktopApiFactory.LocalToken);
        var estado = await (await c.GetAsync("/api/Desktop/license/estado")).ReadJsonAsync();
        Assert.Equal("trial", estado.GetProperty("situacao").GetString());
        Assert.True(estado.GetProperty("podeUsar").GetBoolean());

        // A key in the licence's JSON form but not signed by the product's key is refused, and the
        // state stays trial.
        var colar = await (await c.PostAsJsonAsync("/api/Desktop/license/colar", new { LicenseKey = "{\"key\":\"FALSA\",\"owner\":\"x\"}" })).ReadJsonAsync();
        Assert.Equal("erro", colar.GetProperty("status").GetString());
        Assert.Equal("trial", (await (await c.GetAsync("/api/Desktop/license/estado")).ReadJsonAsync()).GetProperty("situacao").GetString());

        var menu = await (await c.GetAsync("/api/Desktop/menu")).ReadJsonAsync();
        Assert.True(menu.GetProperty("menus").GetArrayLength() > 0);
    }

    [Fact]
    public async Task Vinculo_estado_da_o_email_e_a_data_dos_direitos_com_os_nomes_que_a_Web_le()
    {
        var c = _api.CreateClient();
        c.DefaultRequestHeaders.Add("X-MZ-Local", DesktopApiFactory.LocalToken);
        (await c.PostAsync("/api/Desktop/profile/signin", null)).EnsureSuccessStatusCode();
        // The signin above makes a profile active, and its id keys both stores written below.
        var ativo = _api.Services.GetRequiredService<IProfileRegistry>().ActiveId!.Value;
        var contas = _api.Services.GetRequiredService<IContaNuvemStore>();
        contas.Gravar(ativo, new ContaNuvem { Email = "ana@exemplo.com.br", VinculadoEm = DateTime.UtcNow });
        // With rights stored, the state is expected to carry direitosAtualizadosEm as a JSON
        // string.
        _api.Services.GetRequiredService<IDireitoNuvemStore>().Gravar(ativo, """{"plano":"Premium"}""", "http://127.0.0.1", 7);
        // The finally removes the stored link, because the stores belong to the fixture that this
        // class's tests share.
        try
        {
            var estado = await (await c.GetAsync("/api/Desktop/vinculo/estado")).ReadJsonAsync();
            Assert.Equal("ana@exemplo.com.br", estado.GetProperty("email").GetString());
            Assert.Equal(JsonValueKind.String, estado.GetProperty("direitosAtualizadosEm").ValueKind);
        }
        finally { contas.Apagar(ativo); }
    }

    [Fact]
    public async Task Perfil_renomeado_vai_para_a_lista_de_perfis_com_o_nome_que_apagar_pede()
    {
        var c = _api.CreateClient();
        c.DefaultRequestHeaders.Add("X-MZ-Local", DesktopApiFactory.LocalToken);
        var perfil = await (await c.PostAsJsonAsync("/api/Desktop/profile/create", new { Nome = "Eu" })).ReadJsonAsync();
        var id = perfil.GetProperty("usuarioId").GetInt16();
        // The profile's token lets the client call ordinary routes such as Usuarios as that
        // profile.
        c.DefaultRequestHeaders.Authorization = new("Bearer", perfil.GetProperty("token").GetString());

        (await c.PutAsJsonAsync($"/api/Usuarios/{id}", new { UsuarioId = id, UsuarioNome = "Ana" })).EnsureSuccessStatusCode();

        // The rename went through the general Usuarios route, and the Desktop profile list has to
        // show the new name for that id.
        var lista = await (await c.GetAsync("/api/Desktop/profile/list")).ReadJsonAsync();
        Assert.Equal("Ana", lista.GetProperty("perfis").EnumerateArray().Single(p => p.GetProperty("usuarioId").GetInt16() == id).GetProperty("nome").GetString());
    }

    [Fact]
    public async Task Apagar_perfil_com_lancamentos_remove_todos_os_dados_dele()
    {
        var c = _api.CreateClient();
        c.DefaultRequestHeaders.Add("X-MZ-Local", DesktopApiFactory.LocalToken);
        var alvo = await (await c.PostAsJsonAsync("/api/Desktop/profile/create", new { Nome = "Alvo" })).ReadJsonAsync();
        var id = alvo.GetProperty("usuarioId").GetInt16();
        c.DefaultRequestHeaders.Authorization = new("Bearer", alvo.GetProperty("token").GetString());
        // Gives the profile three records: an account, a category, and one transaction on them.
        await ApiData.LancarAsync(c, await ApiData.CriarContaAsync(c, "Corrente"), await ApiData.CriarCategoriaAsync(c, "Mercado"), -10m, DateTime.Today, "Pão");
        (await c.PostAsJsonAsync("/api/Desktop/profile/create", new { Nome = "Outro" })).EnsureSuccessStatusCode();

        // Built as a request message because HttpClient's DeleteAsync sends no body. ConfirmarNome
        // carries the profile's name.
        var apagar = new HttpRequestMessage(HttpMethod.Delete, $"/api/Desktop/profile/{id}") { Content = JsonContent.Create(new { ConfirmarNome = "Alvo" }) };
        // Expects 3 removed rows, against the three records made above.
        Assert.Equal(3, (await (await c.SendAsync(apagar)).ReadJsonAsync()).GetProperty("linhasRemovidas").GetInt32());
    }
}
