/*
 * Checks the desktop-edition screens on a local web instance. The license screen must handle the
 * statuses that polling and pasting return, and the updates screen must send the right message for
 * each update state. The activation page must show the device code and price, reject an unknown
 * key, and start a purchase that stays pending. The purchase test runs its own API and Web hosts
 * over a fake Mercado Pago, with the sales service and commercial settings set on the API host.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.Desktop;
using NorsaRo.Tests.Api;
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
        // The instance from Local is disposed at the end of the test, and the user is created on
        // it.
        using var local = _web.Local();
        var c = await _web.NovoUsuarioEmAsync(local);

        // api/Desktop/license/device/poll e colar respondem { status, detalhe } (DesktopActivationApiTests), que Licenca repassa.
        // Sem a barra de menus do macOS, a tela se abre pelo menu do usuário.
        Assert.Contains("href=\"/Licenca\"", await PaginaAsync(c, "/Settings"));
        var html = await PaginaAsync(c, "/Licenca");
        Assert.Contains("d.status === 'expirado' || d.status === 'negado' || d.status === 'erro'", html);
        // The licensed branch must appear exactly twice in the script. The count is the number of
        // split pieces minus one.
        Assert.Equal(2, html.Split("if (d.status === 'licenciado')").Length - 1);
    }

    [Fact]
    public async Task Atualizacoes_no_app_pede_a_casca_o_passo_de_cada_estado()
    {
        using var local = _web.Local();
        var c = await _web.NovoUsuarioEmAsync(local);

        // Program.cs atende estas mensagens; os estados são os de EstadoUpdate que a ponte publica.
        var html = await PaginaAsync(c, "/Atualizacoes");
        foreach (var (estado, msg) in new[] { ("PrecisaConsentir", "consentir"), ("PrecisaConsentir", "recusar"), ("EmDia", "verificar"),
                     ("EmDia", "nao-avisar"), ("Disponivel", "baixar"), ("Pronto", "aplicar") })
            Assert.Matches($@"{estado}: \[[^\n]*'atualizar-{msg}'", html);
        Assert.Contains("window.external.sendMessage(b.dataset.msg)", html);
    }

    [Fact]
    public async Task Ativar_mostra_codigo_e_preco_abre_o_pagamento_pendente_e_recusa_chave_inventada()
    {
        // A venda só se registra com a API como seu próprio processo; aqui, com o MP do teste (tudo fica pendente).
        var mp = new MercadoPagoNoTeste();
        using var api = _web.ApiComMercadoPago(mp, b =>
        {
            b.UseSetting("MercadoPago:WebReturnBaseUrl", "https://norsaro.example");
            b.UseSetting("Comercial:Produto:Nome", "MoneyGenie Local");
            b.UseSetting("Comercial:Produto:Preco", "199.90");
            b.UseSetting("Comercial:Produto:ParcelasMax", "10");
            // Registers DesktopSalesService as the sales service on this API host.
            b.ConfigureTestServices(s => s.AddScoped<IDesktopSalesService, DesktopSalesService>());
        });
        using var web = _web.WebSobre(api);
        // Requests a device code for a machine seed, as the desktop app would, and keeps the
        // userCode that the activation URL carries.
        var code = (await (await api.CreateClient().PostAsJsonAsync("/licenca/device/code", new { MachineSeed = "pc-teste" })).ReadJsonAsync())
            .GetProperty("userCode").GetString()!;
        var c = _web.NovoNavegador(web);
        var pagina = "/ativar?code=" + code;

        var html = WebUtility.HtmlDecode(await PaginaAsync(c, pagina));
        Assert.Contains($"<strong>{code}</strong>", html);
        Assert.Contains("MoneyGenie Local", html);
        // 199.90 over at most 10 installments is 19.99 each, and the page must show both the full
        // price and the installment.
        Assert.Matches(@"R\$\s199,90</div>\s*<div[^>]*>ou até 10x de R\$\s19,99", html);

        // An invented key is refused, and the answer page offers the purchase instead.
        var ativar = await EnviarAsync(c, pagina, "/ativar", new() { ["code"] = code, ["licenseKey"] = "MG-AAAA-BBBB-CCCC" });
        var recusada = WebUtility.HtmlDecode(await ativar.Content.ReadAsStringAsync());
        Assert.Contains("Licença não encontrada.", recusada);
        Assert.Contains("Comprar a licença", recusada);

        var comprar = await EnviarAsync(c, pagina, "/ativar/comprar", new() { ["code"] = code, ["email"] = "comprador@teste.com.br", ["nome"] = "Comprador" });
        Assert.StartsWith("https://mp.local/sandbox/checkout", comprar.Headers.Location?.ToString());
        // Opening the checkout on the fake leaves the payment pending. The device code stays
        // PENDING with no license attached, and the page still offers the purchase.
        mp.AbrirCheckout(mp.Preferencias.Keys.Single());
        var pedido = await _web.ComBancoAsync(db => db.DesktopDeviceCodes.AsNoTracking().SingleAsync(p => p.UserCode == code));
        Assert.Equal(("PENDING", null), (pedido.Status, pedido.DesktopLicenseId));
        Assert.Contains("Comprar a licença", WebUtility.HtmlDecode(await PaginaAsync(c, pagina)));
    }
}
