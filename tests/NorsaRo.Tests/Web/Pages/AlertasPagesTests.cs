/*
 * Tests check that the alert pages need the antiforgery token, read from the settings page and
 * sent in the RequestVerificationToken header. Settings saved as JSON must appear again as input
 * values. Posts to delete or mark alerts read without the token are refused with 400.
 */
using System.Net.Http.Json;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class AlertasPagesTests
{
    private readonly WebAppFixture _web;
    public AlertasPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Configuracao_de_alertas_salva_volta_na_pagina()
    {
        var c = await _web.UsuarioAsync();
        // The token scraped from the settings page is the one the JSON POST below must carry.
        var token = Token(await PaginaAsync(c, "/Alertas/Configuracoes"));

        var req = new HttpRequestMessage(HttpMethod.Post, "/Alertas/SalvarConfiguracoes")
        {
            Content = JsonContent.Create(new { AlertaSaldoBaixoAtivo = true, AlertaSaldoBaixoValor = 321.5m, AlertaVencimentoDiasAntecedencia = 7, CanalEmailAtivo = true })
        };
        req.Headers.Add("RequestVerificationToken", token);
        var salvo = await (await c.SendAsync(req)).Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        Assert.True(salvo.GetProperty("success").GetBoolean(), salvo.ToString());

        var pagina = await PaginaAsync(c, "/Alertas/Configuracoes");
        // The check stops before the closing quote, so the value may be rendered with more
        // decimals, such as 321.50.
        Assert.Contains("value=\"321.5", pagina);
        Assert.Contains("value=\"7\"", pagina);
    }

    [Fact]
    public async Task Excluir_e_marcar_lido_pedem_o_token_da_pagina()
    {
        var c = await _web.UsuarioAsync();
        // Each action is posted with no body and no token, and each must be refused with 400.
        foreach (var acao in new[] { "/Alertas/Excluir/1", "/Alertas/MarcarLido/1", "/Alertas/MarcarTodosLidos" })
            Assert.Equal(System.Net.HttpStatusCode.BadRequest, (await c.PostAsync(acao, null)).StatusCode);

        var req = new HttpRequestMessage(HttpMethod.Post, "/Alertas/MarcarTodosLidos");
        req.Headers.Add("RequestVerificationToken", Token(await PaginaAsync(c, "/Alertas/Configuracoes")));
        var marcado = await (await c.SendAsync(req)).Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        Assert.True(marcado.GetProperty("success").GetBoolean(), marcado.ToString());
    }
}
