/*
 * Creates a goal through the JSON the goals page script sends and finds it by name in the GetMetas
 * list. It then deposits 250 and checks the goal's current value through GetMeta.
 */
using System.Net.Http.Json;
using System.Text.Json;
using static NorsaRo.Tests.Web.Pages.PaginasDados;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class MetasPagesTests
{
    private readonly WebAppFixture _web;
    public MetasPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Meta_criada_pela_pagina_aparece_na_lista_e_o_deposito_soma()
    {
        var c = await NovoUsuarioAsync(_web);
        // The page must reference the GetMetas endpoint that its script loads the list from.
        Assert.Contains("/Metas/GetMetas", await TextoAsync(c, "/Metas"));

        var nome = Unico("Viagem");
        // O script da página envia estes JSONs.
        var r = await c.PostAsJsonAsync("/Metas/Create", new { metaNome = nome, metaValorAlvo = 1000m, metaIcone = "trophy", metaCor = "#8b5cf6" });
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        var meta = (await c.GetFromJsonAsync<JsonElement>("/Metas/GetMetas")).EnumerateArray()
            .Single(m => m.GetProperty("metaNome").GetString() == nome);
        var id = meta.GetProperty("metaId").GetInt32();

        r = await c.PostAsJsonAsync($"/Metas/Depositar?id={id}", new { valor = 250m, obs = (string?)null });
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        var detalhe = await c.GetFromJsonAsync<JsonElement>($"/Metas/GetMeta?id={id}");
        // A new goal holds nothing, so after one deposit of 250 its current value is 250.
        Assert.Equal(250m, detalhe.GetProperty("metaValorAtual").GetDecimal());
    }
}
