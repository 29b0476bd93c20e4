/*
 * Tests the premium pages. The Open Finance upgrade page offers add-ons with a checkout form. A
 * plan checkout sends the Web's own base address to the API so the Mercado Pago return pages point
 * back at the site. The second test builds its own API with MercadoPagoNoTeste and a Web over it,
 * then reads the preference the API created.
 */
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using NorsaRo.Tests.Api;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class PremiumPagesTests
{
    private readonly WebAppFixture _web;
    public PremiumPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Pagina_de_open_finance_oferece_os_add_ons_com_formulario_de_assinatura()
    {
        // A signed-in user supplied by the fixture.
        var c = await _web.UsuarioAsync();
        var pagina = await TextoAsync(c, "/Premium/UpgradeOpenFinance");
        Assert.Contains("Open Finance", pagina);
        Assert.Contains("/Premium/StartOpenFinanceCheckout", pagina);
        // The checkout form posts the chosen add-on as billId.
        Assert.Contains("name=\"billId\"", pagina);
    }

    [Fact]
    public async Task Checkout_do_plano_manda_o_endereco_do_site_para_as_paginas_de_retorno_do_mercado_pago()
    {
        // Sem MercadoPago:WebReturnBaseUrl a API usa o endereço que a Web lhe manda (BackUrlBase); o pagamento fica pendente.
        var mp = new MercadoPagoNoTeste();
        // An API wired to MercadoPagoNoTeste and a Web over it; both are disposed at the end of
        // the test.
        using var api = _web.ApiComMercadoPago(mp);
        using var web = _web.WebSobre(api);
        // Adds an active monthly plan with a 19.90 price. It takes two saves because the BillValor
        // row needs the BillId generated by the first save.
        var plano = await _web.ComBancoAsync(async db =>
        {
            var bill = new NorsaRo.API.Models.Bill { BillNombre = "Premium Mensal", BillStatus = true, PeriodMonths = 1 };
            db.Bills.Add(bill);
            await db.SaveChangesAsync();
            db.BillValores.Add(new NorsaRo.API.Models.BillValor { BillId = bill.BillId, BillValorRs = 19.90m, BillValorData = DateTime.UtcNow, BillValorStatus = true });
            await db.SaveChangesAsync();
            return bill.BillId;
        });
        var email = $"p{Guid.NewGuid():N}@teste.com.br";
        await _web.CriarUsuarioAsync(email, "Senha123abc");
        // The client's base address is the site address expected in the return URLs.
        // Auto-redirects are off so the checkout's Location header can be read.
        var c = web.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://norsaro.example"), AllowAutoRedirect = false });
        await SeguirAsync(c, await EnviarAsync(c, "/Account/Login", "/Account/Login", new() { ["email"] = email, ["password"] = "Senha123abc" }));

        // Checkout by boleto with consent given.
        var r = await EnviarAsync(c, $"/Premium/Checkout?planId={plano}", "/Premium/Checkout",
            new() { ["planId"] = plano.ToString(), ["consentVersao"] = "v1", ["metodo"] = "boleto", ["consent"] = "true" });
        // O plano sai da oferta de novo: a página de Open Finance dos outros testes usa a oferta padrão.
        await _web.ComBancoAsync(db => db.Bills.Where(b => b.BillId == plano).ExecuteUpdateAsync(u => u.SetProperty(b => b.BillStatus, false)));

        // The checkout redirects to the payment page the API received.
        Assert.StartsWith("https://mp.local/", r.Headers.Location?.ToString());
        // The success return URL is the client's base address plus /Premium/Success?ref=.
        Assert.StartsWith("https://norsaro.example/Premium/Success?ref=", (string?)mp.Preferencias.Values.Single()["back_urls"]!["success"]);
    }
}
