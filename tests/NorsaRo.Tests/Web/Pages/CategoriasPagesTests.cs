/*
 * Checks the categories page end to end through the web app. A category saved as JSON through the
 * Web's /api path must show up in the rendered list next to the modal. An Open Finance category
 * written straight into the database must appear as an option inside that modal. Random suffixes
 * on names keep each test's rows apart from those other tests leave in the shared collection.
 */
using System.Net.Http.Json;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class CategoriasPagesTests
{
    private readonly WebAppFixture _web;
    public CategoriasPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Categoria_salva_pelo_modal_aparece_na_lista()
    {
        var c = await _web.UsuarioAsync();
        var nome = "Feira " + Guid.NewGuid().ToString("N")[..8];

        // O modal da página envia este JSON ao proxy da Web.
        var r = await c.PostAsJsonAsync("/api/Categorias", new { CategoriaDes = nome, CategoriaTipo = "S", IsDeleted = false, CategoriaIcoGxi = "bi-basket" });
        r.EnsureSuccessStatusCode();

        var pagina = await PaginaAsync(c, "/Categorias");
        Assert.Contains(nome, pagina);
        Assert.Contains("modalCategoria", pagina);
    }

    [Fact]
    public async Task Modal_lista_as_categorias_do_Open_Finance()
    {
        var c = await _web.UsuarioAsync();
        var id = "x16-" + Guid.NewGuid().ToString("N")[..8];
        // The row is added through the database context with no API call, so the page has to read
        // it from that same database.
        await _web.ComBancoAsync(db => { db.PluggyCategories.Add(new NorsaRo.API.Models.PluggyCategory { PluggyCategoryId = id, Description = "Groceries", DescriptionTranslated = "Mercado " + id }); return db.SaveChangesAsync(); });

        var pagina = await PaginaAsync(c, "/Categorias");
        // The option's value is the Open Finance id, and its text is the translated description
        // rather than the English one.
        Assert.Contains($"<option value=\"{id}\">Mercado {id}</option>", pagina);
    }
}
