/*
 * Launches a pending expense, then posts Baixar and Reabrir for it as the list page does. After
 * each action the list must offer the opposite action for the same id.
 */
using System.Net;
using System.Text.RegularExpressions;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class MovimentacoesBaixaPagesTests
{
    private readonly WebAppFixture _web;
    public MovimentacoesBaixaPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Dar_baixa_na_lista_efetiva_a_pendente_e_reabrir_a_volta()
    {
        var c = await NovoUsuarioAsync(_web);
        var conta = await CriarContaAsync(_web, c, Unico("Corrente"));
        var categoria = await CriarCategoriaAsync(_web, c, Unico("Casa"));
        var lista = await LancarDespesaAsync(c, conta, categoria, Unico("Luz"), "150,00");

        var html = await PaginaAsync(c, lista);
        // The id is taken from the list's Baixar button, which is expected here because the new
        // expense is still pending.
        var id = Regex.Match(html, "data-acao=\"Baixar\" data-id=\"([^\"]+)\"").Groups[1].Value;
        Assert.NotEmpty(id);
        var token = Token(html);
        // Both actions post only the page's antiforgery token as a form field, to a path that
        // carries the id.
        async Task<HttpStatusCode> AcaoAsync(string acao) => (await c.PostAsync($"/Movimentacoes/{acao}/{id}",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["__RequestVerificationToken"] = token }))).StatusCode;

        Assert.Equal(HttpStatusCode.OK, await AcaoAsync("Baixar"));
        Assert.Contains($"data-acao=\"Reabrir\" data-id=\"{id}\"", await PaginaAsync(c, lista));
        Assert.Equal(HttpStatusCode.OK, await AcaoAsync("Reabrir"));
        Assert.Contains($"data-acao=\"Baixar\" data-id=\"{id}\"", await PaginaAsync(c, lista));
    }
}
