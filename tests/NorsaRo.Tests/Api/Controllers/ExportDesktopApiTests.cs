/*
 * Tests of the device-code flows that let a computer copy data from, or link itself to, a
 * signed-in web account, run against in-memory hosts. An anonymous client asks for a code pair,
 * the signed-in client finds the pending request by the user code and approves it with the
 * password, and the anonymous side then polls with the device code. The last two classes pair a
 * desktop host with a cloud host and route the desktop's outgoing HTTP into the cloud's test
 * server, so the desktop endpoints really run the cloud side of the flow.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.Conversao;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Tests.Api;

/// <summary>The API as its own host joins it: the cloud registers DeviceCodeStore and VinculoDesktopService only when the entry assembly is NorsaRo.API.</summary>
public class ExportDesktopApiFactory : ApiFactory
{
    /// <summary>
    /// The base runs first so the ApiFactory settings stay in place; both services are then
    /// registered as scoped test services on top of the host's own.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.ConfigureTestServices(s => s.AddScoped<DeviceCodeStore>().AddScoped<VinculoDesktopService>());
    }
}

public class ExportDesktopApiTests : IClassFixture<ExportDesktopApiFactory>
{
    private readonly ExportDesktopApiFactory _api;
    public ExportDesktopApiTests(ExportDesktopApiFactory api) => _api = api;

    [Fact]
    public async Task Copia_para_o_computador_e_achada_e_aprovada_como_a_Web_pede()
    {
        var c = await _api.CreateUserClientAsync();
        // The code pair is requested without a user: the user code is what the web page searches
        // for, while the device code is kept back for polling.
        var pedido = await (await _api.CreateClient().PostAsJsonAsync("/api/Export/device/code", new { Dispositivo = "PC-teste" })).ReadJsonAsync();
        var code = pedido.GetProperty("userCode").GetString()!;

        // ExportarController (Web) lê "encontrado" e envia { code, senha }.
        var pendente = await (await c.GetAsync($"/api/Export/device/pendente?code={Uri.EscapeDataString(code)}")).ReadJsonAsync();
        Assert.True(pendente.GetProperty("encontrado").GetBoolean());
        (await c.PostAsJsonAsync("/api/Export/device/aprovar", new { code, senha = "Senha123abc" })).EnsureSuccessStatusCode();

        // Here the device code goes in the JSON body, unlike the link flow, which passes it in the
        // query string with an empty body.
        var token = await (await _api.CreateClient().PostAsJsonAsync("/api/Export/device/token", new { deviceCode = pedido.GetProperty("deviceCode").GetString() })).ReadJsonAsync();
        Assert.Equal("approved", token.GetProperty("status").GetString());
    }
}

public class VinculoDesktopApiTests : IClassFixture<ExportDesktopApiFactory>
{
    private readonly ExportDesktopApiFactory _api;
    public VinculoDesktopApiTests(ExportDesktopApiFactory api) => _api = api;

    [Fact]
    public async Task Vinculo_aprovado_pela_Web_da_refresh_token_que_renova()
    {
        var c = await _api.CreateUserClientAsync();
        var anonimo = _api.CreateClient();
        // Besides the device name, the link request carries the operating system, app version, a
        // profile installation id and a machine seed; only the operating system is read back on
        // the pending lookup.
        var pedido = await (await anonimo.PostAsJsonAsync("/api/Desktop/vinculo/device/code",
            new { Dispositivo = "PC-teste", So = "Linux", AppVersao = "1.0", InstalacaoPerfilId = Guid.NewGuid(), MachineSeed = "semente" })).ReadJsonAsync();
        var code = pedido.GetProperty("userCode").GetString()!;

        // VincularController (Web) lê "encontrado"/"so" e envia { code, senha, copiarDados, apelido }.
        var pendente = await (await c.GetAsync($"/api/Desktop/vinculo/device/pendente?code={Uri.EscapeDataString(code)}")).ReadJsonAsync();
        Assert.True(pendente.GetProperty("encontrado").GetBoolean());
        Assert.Equal("Linux", pendente.GetProperty("so").GetString());
        (await c.PostAsJsonAsync("/api/Desktop/vinculo/device/aprovar", new { code, senha = "Senha123abc", copiarDados = false, apelido = (string?)null })).EnsureSuccessStatusCode();

        var deviceCode = Uri.EscapeDataString(pedido.GetProperty("deviceCode").GetString()!);
        // An approved link answers with a refresh token, which is next exchanged for a new access
        // token without any signed-in user.
        var token = await (await anonimo.PostAsJsonAsync($"/api/Desktop/vinculo/device/token?deviceCode={deviceCode}", new { })).ReadJsonAsync();
        Assert.Equal("approved", token.GetProperty("status").GetString());
        var renovado = await (await anonimo.PostAsJsonAsync("/api/Desktop/vinculo/token", new { refreshToken = token.GetProperty("refreshToken").GetString() })).ReadJsonAsync();
        Assert.False(string.IsNullOrEmpty(renovado.GetProperty("token").GetString()));
    }
}

/// <summary>The desktop's API (Nuvem:ApiUrl) talking to the cloud's API in memory, as DesktopVinculoController calls it.</summary>
public class DesktopVinculoNaNuvemTests : IClassFixture<ExportDesktopApiFactory>, IClassFixture<DesktopApiFactory>
{
    private readonly ExportDesktopApiFactory _nuvem;
    private readonly DesktopApiFactory _desktop;
    public DesktopVinculoNaNuvemTests(ExportDesktopApiFactory nuvem, DesktopApiFactory desktop) => (_nuvem, _desktop) = (nuvem, desktop);

    /// <summary>
    /// Each call builds a new derived desktop host, and the caller owns it and must dispose it, as
    /// the test's using does.
    /// </summary>
    private WebApplicationFactory<Program> NaNuvem() => NaNuvem(_desktop, _nuvem);

    /// <summary>Each test class has its own cloud: the cloud's "auth" rate limit (5 a minute) counts every call of a class.</summary>
    internal static WebApplicationFactory<Program> NaNuvem(DesktopApiFactory desktop, ExportDesktopApiFactory nuvem) => desktop.WithWebHostBuilder(b => b
        .UseSetting("Nuvem:ApiUrl", "http://nuvem").UseSetting("Nuvem:WebUrl", "http://nuvem").UseSetting("Importacao:AbrirNavegador", "false")
        .ConfigureTestServices(s => s.ConfigureHttpClientDefaults(h => h.ConfigurePrimaryHttpMessageHandler(() => nuvem.Server.CreateHandler()))));

    /// <summary>
    /// The local token goes on the client's default headers, so every request from this client
    /// carries it.
    /// </summary>
    internal static HttpClient Cliente(WebApplicationFactory<Program> desktop)
    {
        var c = desktop.CreateClient();
        c.DefaultRequestHeaders.Add("X-MZ-Local", DesktopApiFactory.LocalToken);
        return c;
    }

    [Fact]
    public async Task Perfil_em_uso_fica_ligado_a_conta_que_aprovou_na_nuvem()
    {
        var email = $"u{Guid.NewGuid():N}@teste.com.br";
        var web = await _nuvem.CreateUserClientAsync(email);
        // The profile in use, made as a desktop without Nuvem settings signs in (with them, signin waits for the link).
        (await Cliente(_desktop).PostAsync("/api/Desktop/profile/signin", null)).EnsureSuccessStatusCode();
        // Both cloud URLs name a host that is never resolved: every client built from the
        // HttpClient defaults uses the cloud test server's handler, so its requests land in the
        // cloud in memory.
        using var desktop = NaNuvem();
        var c = Cliente(desktop);
        // With criarPerfil false the link targets the profile already in use; the answer's
        // codigoUsuario is the code the web user looks up.
        var code = (await (await c.PostAsJsonAsync("/api/Desktop/vinculo/start", new { criarPerfil = false })).ReadJsonAsync()).GetProperty("codigoUsuario").GetString();

        var pendente = await (await web.GetAsync($"/api/Desktop/vinculo/device/pendente?code={code}")).ReadJsonAsync();
        // The cloud records the desktop's machine name as the device, and the requested scopes
        // include dados.
        Assert.Equal(Environment.MachineName, pendente.GetProperty("dispositivo").GetString());
        Assert.Contains("dados", pendente.GetProperty("escopos").EnumerateArray().Select(e => e.GetString()));
        (await web.PostAsJsonAsync("/api/Desktop/vinculo/device/aprovar", new { code, senha = "Senha123abc", copiarDados = false })).EnsureSuccessStatusCode();

        // ActiveId is read in the derived host before polling; .Value throws if no profile is
        // active there, so the earlier signin must have taken effect.
        var ativo = desktop.Services.GetRequiredService<IProfileRegistry>().ActiveId!.Value;
        // The finally block deletes the stored cloud account for the profile, so the profile ends
        // unlinked even when an assertion fails.
        try
        {
            var poll = await (await c.PostAsJsonAsync("/api/Desktop/vinculo/poll", new { codigo = code, criarPerfil = false })).ReadJsonAsync();
            Assert.Equal("vinculado", poll.GetProperty("status").GetString());
            // The linked user id that the poll reports is the local profile id, read as a short.
            Assert.Equal(ativo, poll.GetProperty("usuarioId").GetInt16());
            Assert.Equal(email, (await (await c.GetAsync("/api/Desktop/vinculo/estado")).ReadJsonAsync()).GetProperty("email").GetString());
            // LocalEntitlementService reads the snapshot the cloud sent by the names plano, isTrial, aiEnabled...
            using var nuvem = _nuvem.Services.CreateScope();
            // The cloud's own entitlement for the last user it created must name the same plan
            // that the desktop stored under the plano key for that profile.
            var naNuvem = await nuvem.ServiceProvider.GetRequiredService<IEntitlementService>().GetAsync(_nuvem.UltimoUsuarioId);
            Assert.Equal(naNuvem.PlanoNome, desktop.Services.GetRequiredService<IDireitoNuvemStore>().Ler(ativo)!.Campo<string>("plano", null));
        }
        finally { desktop.Services.GetRequiredService<IContaNuvemStore>().Apagar(ativo); }
    }
}

public class DesktopImportNaNuvemTests : IClassFixture<ExportDesktopApiFactory>, IClassFixture<DesktopApiFactory>
{
    private readonly ExportDesktopApiFactory _nuvem;
    private readonly DesktopApiFactory _desktop;
    public DesktopImportNaNuvemTests(ExportDesktopApiFactory nuvem, DesktopApiFactory desktop) => (_nuvem, _desktop) = (nuvem, desktop);

    [Fact]
    public async Task Copia_pedida_pelo_computador_mostra_o_nome_dele_na_pagina_Exportar()
    {
        var web = await _nuvem.CreateUserClientAsync();
        using var desktop = DesktopVinculoNaNuvemTests.NaNuvem(_desktop, _nuvem);
        // The import start goes through the derived host with the local token, and its user code
        // is then looked up on the cloud's export endpoint rather than the link endpoint.
        var code = (await (await DesktopVinculoNaNuvemTests.Cliente(desktop).PostAsync("/api/Desktop/import/start", null)).ReadJsonAsync()).GetProperty("codigoUsuario").GetString();
        // ExportarController (Web) shows "O computador <dispositivo> pediu uma cópia dos seus dados".
        var pendente = await (await web.GetAsync($"/api/Export/device/pendente?code={code}")).ReadJsonAsync();
        // The cloud stores the desktop's machine name as the device that the web page names.
        Assert.Equal(Environment.MachineName, pendente.GetProperty("dispositivo").GetString());
    }
}
