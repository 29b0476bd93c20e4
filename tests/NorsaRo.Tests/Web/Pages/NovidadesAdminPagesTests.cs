using System.Net;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class NovidadesAdminPagesTests
{
    private readonly WebAppFixture _web;
    public NovidadesAdminPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Anuncio_criado_pelo_admin_aparece_na_lista()
    {
        var admin = await _web.AdminAsync();
        var titulo = Unico("Novidade");

        var r = await EnviarAsync(admin, "/NovidadesAdmin/Create", "/NovidadesAdmin/Create", new()
        {
            ["Titulo"] = titulo,
            ["DescricaoCurta"] = "Resumo",
            ["Ordem"] = "1",
            ["Ativo"] = "true",
            ["ExibirWeb"] = "true",
            ["ExibirParaTodos"] = "true",
        });
        Assert.True(r.StatusCode == HttpStatusCode.Redirect, await r.Content.ReadAsStringAsync());

        var lista = await TextoAsync(admin, r.Headers.Location!.ToString());
        Assert.Contains("Anúncio criado com sucesso", lista);
        Assert.Contains(titulo, lista);
    }
}
