using System.Net;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class AccountPagesTests
{
    private readonly WebAppFixture _web;
    public AccountPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Cadastro_confirmacao_e_login_pelas_paginas_abrem_a_area_logada()
    {
        var email = $"cad{Guid.NewGuid():N}@teste.com.br";
        var c = _web.NovoNavegador();

        var cadastro = await EnviarAsync(c, "/Account/Register", "/Account/Register",
            new() { ["nome"] = "Maria", ["sobrenome"] = "Teste", ["email"] = email, ["password"] = "Senha123abc" });
        Assert.Equal(HttpStatusCode.Redirect, cadastro.StatusCode);
        var confirmar = cadastro.Headers.Location!.ToString();
        Assert.Contains(email, WebUtility.UrlDecode(confirmar));

        // O PIN confirma o e-mail e já abre a sessão.
        var pin = await EnviarAsync(c, confirmar, "/Account/VerifyPin", new() { ["email"] = email, ["pin"] = await _web.PinAsync(email) });
        Assert.Equal(HttpStatusCode.Redirect, pin.StatusCode);
        Assert.Contains(email, await PaginaAsync(c, "/Contas"));   // o menu mostra quem entrou

        await SeguirAsync(c, await c.GetAsync("/Account/Logout"));
        Assert.Contains("/Account/Login", (await c.GetAsync("/Contas")).Headers.Location!.ToString());

        var login = await EnviarAsync(c, "/Account/Login", "/Account/Login", new() { ["email"] = email, ["password"] = "Senha123abc" });
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        Assert.Contains(email, await PaginaAsync(c, "/Contas"));
    }

    [Fact]
    public async Task Login_com_senha_errada_volta_ao_formulario_com_o_erro()
    {
        var c = _web.NovoNavegador();
        var r = await EnviarAsync(c, "/Account/Login", "/Account/Login", new() { ["email"] = "ninguem@teste.com.br", ["password"] = "errada123" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var html = await r.Content.ReadAsStringAsync();
        Assert.Contains("alert-danger", html);
        Assert.Contains("name=\"password\"", html);
    }
}
