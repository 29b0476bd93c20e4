/*
 * Checks that a user's category refuses a duplicate name, accepts a subcategory, and stays hidden
 * from a second user.
 */
using System.Net;
using System.Net.Http.Json;

namespace NorsaRo.Tests.Api;

public class CategoriasApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public CategoriasApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Categoria_com_subcategoria_fica_so_com_o_dono_e_nao_repete_nome()
    {
        var c = await _api.CreateUserClientAsync();
        var cat = await ApiData.CriarCategoriaAsync(c, "Moradia");
        // Same description as the category just made, sent with empty icon bytes and empty icon
        // text.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await c.PostAsJsonAsync("/api/Categorias", new { CategoriaDes = "Moradia", CategoriaTipo = "D", CategoriaIco = Array.Empty<byte>(), CategoriaIcoGxi = "" })).StatusCode);

        (await c.PostAsJsonAsync("/api/Subcategorias", new { CategoriaId = cat, SubcategoriaDes = "Aluguel", SubcategoriaIco = Array.Empty<byte>(), SubcategoriaIcoGxi = "" })).EnsureSuccessStatusCode();
        var subs = await (await c.GetAsync($"/api/Subcategorias/ByCategoria/{cat}")).ReadJsonAsync();
        // Matched on each element's whole JSON text, so any field holding Aluguel passes.
        Assert.Contains(subs.EnumerateArray(), s => s.ToString().Contains("Aluguel"));

        var lista = await (await c.GetAsync("/api/Categorias")).ReadJsonAsync();
        Assert.Contains(lista.EnumerateArray(), x => x.GetProperty("categoriaDes").GetString() == "Moradia");

        // A second, fresh user, whose category list must not contain Moradia.
        var outro = await _api.CreateUserClientAsync();
        var listaOutro = await (await outro.GetAsync("/api/Categorias")).ReadJsonAsync();
        Assert.DoesNotContain(listaOutro.EnumerateArray(), x => x.GetProperty("categoriaDes").GetString() == "Moradia");
    }
}
