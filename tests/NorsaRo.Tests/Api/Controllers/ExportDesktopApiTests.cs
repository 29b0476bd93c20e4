using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Tests.Api;

/// <summary>The API as its own host joins it: the cloud registers DeviceCodeStore and VinculoDesktopService only when the entry assembly is NorsaRo.API.</summary>
public class ExportDesktopApiFactory : ApiFactory
{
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
        var pedido = await (await _api.CreateClient().PostAsJsonAsync("/api/Export/device/code", new { Dispositivo = "PC-teste" })).ReadJsonAsync();
        var code = pedido.GetProperty("userCode").GetString()!;

        // ExportarController (Web) lê "encontrado" e envia { code, senha }.
        var pendente = await (await c.GetAsync($"/api/Export/device/pendente?code={Uri.EscapeDataString(code)}")).ReadJsonAsync();
        Assert.True(pendente.GetProperty("encontrado").GetBoolean());
        (await c.PostAsJsonAsync("/api/Export/device/aprovar", new { code, senha = "Senha123abc" })).EnsureSuccessStatusCode();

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
        var pedido = await (await anonimo.PostAsJsonAsync("/api/Desktop/vinculo/device/code",
            new { Dispositivo = "PC-teste", So = "Linux", AppVersao = "1.0", InstalacaoPerfilId = Guid.NewGuid(), MachineSeed = "semente" })).ReadJsonAsync();
        var code = pedido.GetProperty("userCode").GetString()!;

        // VincularController (Web) lê "encontrado"/"so" e envia { code, senha, copiarDados, apelido }.
        var pendente = await (await c.GetAsync($"/api/Desktop/vinculo/device/pendente?code={Uri.EscapeDataString(code)}")).ReadJsonAsync();
        Assert.True(pendente.GetProperty("encontrado").GetBoolean());
        Assert.Equal("Linux", pendente.GetProperty("so").GetString());
        (await c.PostAsJsonAsync("/api/Desktop/vinculo/device/aprovar", new { code, senha = "Senha123abc", copiarDados = false, apelido = (string?)null })).EnsureSuccessStatusCode();

        var deviceCode = Uri.EscapeDataString(pedido.GetProperty("deviceCode").GetString()!);
        var token = await (await anonimo.PostAsJsonAsync($"/api/Desktop/vinculo/device/token?deviceCode={deviceCode}", new { })).ReadJsonAsync();
        Assert.Equal("approved", token.GetProperty("status").GetString());
        var renovado = await (await anonimo.PostAsJsonAsync("/api/Desktop/vinculo/token", new { refreshToken = token.GetProperty("refreshToken").GetString() })).ReadJsonAsync();
        Assert.False(string.IsNullOrEmpty(renovado.GetProperty("token").GetString()));
    }
}
