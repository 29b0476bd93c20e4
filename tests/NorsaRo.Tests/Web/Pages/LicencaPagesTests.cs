using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.Desktop;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class LicencaPagesTests
{
    private readonly WebAppFixture _web;
    public LicencaPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Tela_da_licenca_le_o_status_que_a_consulta_e_o_colar_devolvem()
    {
        var email = $"l{Guid.NewGuid():N}@teste.com.br";
        await _web.CriarUsuarioAsync(email, "Senha123abc");
        var edicao = new EditionService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Edition"] = "Local" }).Build(), new CloudAiModeStore());
        using var local = _web.Web.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<IEditionService>(edicao)));
        var c = local.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });
        await SeguirAsync(c, await EnviarAsync(c, "/Account/Login", "/Account/Login", new() { ["email"] = email, ["password"] = "Senha123abc" }));

        // api/Desktop/license/device/poll e colar respondem { status, detalhe } (DesktopActivationApiTests), que Licenca repassa.
        var html = await PaginaAsync(c, "/Licenca");
        Assert.Contains("d.status === 'expirado' || d.status === 'negado' || d.status === 'erro'", html);
        Assert.Equal(2, html.Split("if (d.status === 'licenciado')").Length - 1);
    }
}
