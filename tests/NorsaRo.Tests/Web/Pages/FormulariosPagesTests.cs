/*
 * Checks what the form pages hand to the browser. Edit buttons must carry a record as JSON, the
 * empty validation summary on the transaction forms must stay hidden, and the investment
 * comparator's script must format currency with two decimals. Editaveis turns every data-editar
 * attribute into a JsonElement, so tests can read fields by their camel-case names.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

/// <summary>O que os formulários entregam ao navegador: botões de editar, resumo de validação, valores em reais.</summary>
[Collection(WebAppCollection.Name)]
public class FormulariosPagesTests
{
    private readonly WebAppFixture _web;
    public FormulariosPagesTests(WebAppFixture web) => _web = web;

    /// <summary>Os atributos data-editar como o navegador os lê (dataset), já como JSON.</summary>
    private static List<JsonElement> Editaveis(string html) =>
        Regex.Matches(html, "data-editar=\"([^\"]*)\"").Select(m => JsonDocument.Parse(WebUtility.HtmlDecode(m.Groups[1].Value)).RootElement).ToList();

    [Fact]
    public async Task Botao_de_editar_categoria_leva_a_categoria_em_JSON()
    {
        var c = await NovoUsuarioAsync(_web);
        // The name holds double quotes, so the attribute needs HTML escaping. It parses back to
        // the exact name only if the page encoded it and Editaveis decoded it.
        var nome = Unico("Casa \"nova\"");
        await CriarCategoriaAsync(_web, c, nome);

        // A new user has only this category, so exactly one edit button is expected.
        var item = Assert.Single(Editaveis(await PaginaAsync(c, "/Categorias")));
        Assert.Equal(nome, item.GetProperty("categoriaDes").GetString());
    }

    [Fact]
    public async Task Botao_de_editar_taxa_de_referencia_leva_a_taxa_em_JSON()
    {
        var a = await _web.AdminAsync();
        (await a.PostAsJsonAsync("/Admin/CreateTaxa", new { TaxaIndexador = "CDI", TaxaMesAno = 202612, TaxaAnual = 14.9m })).EnsureSuccessStatusCode();

        var taxas = Editaveis(await PaginaAsync(a, "/Admin/TaxasReferencia"));
        // Several rates may already exist from other tests, so this only requires one entry
        // matching the indexer and month posted above.
        Assert.Contains(taxas, t => t.GetProperty("taxaIndexador").GetString() == "CDI" && t.GetProperty("taxaMesAno").GetInt32() == 202612);
    }

    [Theory]
    [InlineData("/Movimentacoes/Create")]
    [InlineData("/Movimentacoes/Transferencia")]
    public async Task Resumo_de_validacao_vazio_fica_escondido(string url)
    {
        var c = await _web.UsuarioAsync();
        // The empty summary renders with the validation-summary-valid class, and the site
        // stylesheet must set that class to display none.
        Assert.Contains("validation-summary-valid", await PaginaAsync(c, url));
        Assert.Matches(@"\.validation-summary-valid\s*\{\s*display:\s*none", await c.GetStringAsync("/css/site.css"));
    }

    [Fact]
    public async Task Comparador_de_investimentos_mostra_reais_com_duas_casas()
    {
        var c = await _web.UsuarioAsync();
        // Captures the options object passed to toLocaleString in each R$ template literal on the
        // page. Exactly three such spots are expected, and each must cap fraction digits at two.
        var formatos = Regex.Matches(await PaginaAsync(c, "/Investimentos/Comparar"), @"R\$ \$\{[^}]*toLocaleString\('pt-BR', (\{[^}]*\})\)").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(3, formatos.Count);
        Assert.All(formatos, f => Assert.Contains("maximumFractionDigits: 2", f));
    }
}
