using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Tests.Api;

/// <summary>The API as its own host joins it: the cloud registers DeviceCodeStore only when the entry assembly is NorsaRo.API.</summary>
public class ExportDesktopApiFactory : ApiFactory
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.ConfigureTestServices(s => s.AddScoped<DeviceCodeStore>());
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
