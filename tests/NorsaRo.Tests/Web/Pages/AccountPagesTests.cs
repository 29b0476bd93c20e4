/*
 * Tests drive the account pages with clients from the shared WebAppFixture, which do not follow
 * redirects, so each step can assert the 302 and its Location. Registration redirects to a
 * confirmation page, and the PIN read back through the fixture signs the user in; after logout,
 * protected pages send the client to login. A wrong password re-renders the form. The two-factor
 * test enables TOTP through the profile JSON endpoints using the secret the API returns. A fresh
 * client must then pass the code page, and disabling with a current code clears the flag in the
 * database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

/// <summary>
/// The xUnit collection gives every class in it the same WebAppFixture instance, so apps and
/// database are shared across these test classes.
/// </summary>
[Collection(WebAppCollection.Name)]
public class AccountPagesTests
{
    private readonly WebAppFixture _web;
    public AccountPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Cadastro_confirmacao_e_login_pelas_paginas_abrem_a_area_logada()
    {
        // A Guid in the address keeps this user apart from others created in the same shared
        // database.
        var email = $"cad{Guid.NewGuid():N}@teste.com.br";
        // The same client is reused for every later step, so the session opened by the PIN is what
        // the later page reads see.
        var c = _web.NovoNavegador();

        var cadastro = await EnviarAsync(c, "/Account/Register", "/Account/Register",
            new() { ["nome"] = "Maria", ["sobrenome"] = "Teste", ["email"] = email, ["password"] = "Senha123abc" });
        Assert.Equal(HttpStatusCode.Redirect, cadastro.StatusCode);
        // The redirect target is the confirmation page, and it carries the e-mail in its
        // URL-encoded query, hence the UrlDecode below.
        var confirmar = cadastro.Headers.Location!.ToString();
        Assert.Contains(email, WebUtility.UrlDecode(confirmar));

        // O PIN confirma o e-mail e já abre a sessão.
        var pin = await EnviarAsync(c, confirmar, "/Account/VerifyPin", new() { ["email"] = email, ["pin"] = await _web.PinAsync(email) });
        Assert.Equal(HttpStatusCode.Redirect, pin.StatusCode);
        // The logged-in layout prints the user's e-mail, so finding it on /Contas proves the
        // session is open.
        Assert.Contains(email, await PaginaAsync(c, "/Contas"));   // o menu mostra quem entrou

        await SeguirAsync(c, await c.GetAsync("/Account/Logout"));
        // After logout the protected page answers with a redirect whose Location points to the
        // login page.
        Assert.Contains("/Account/Login", (await c.GetAsync("/Contas")).Headers.Location!.ToString());

        var login = await EnviarAsync(c, "/Account/Login", "/Account/Login", new() { ["email"] = email, ["password"] = "Senha123abc" });
        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        Assert.Contains(email, await PaginaAsync(c, "/Contas"));
    }

    [Fact]
    public async Task Login_com_senha_errada_volta_ao_formulario_com_o_erro()
    {
        var c = _web.NovoNavegador();
        // No user has this e-mail, so the login must fail.
        var r = await EnviarAsync(c, "/Account/Login", "/Account/Login", new() { ["email"] = "ninguem@teste.com.br", ["password"] = "errada123" });
        // Failure gives 200 with the page, not a redirect, so the form is shown again.
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var html = await r.Content.ReadAsStringAsync();
        // The error box and the password field must both be in the returned HTML.
        Assert.Contains("alert-danger", html);
        Assert.Contains("name=\"password\"", html);
    }

    [Fact]
    public async Task Verificacao_em_duas_etapas_pede_o_codigo_no_login_e_desativa_com_o_codigo()
    {
        var email = $"dois{Guid.NewGuid():N}@teste.com.br";
        await _web.CriarUsuarioAsync(email, "Senha123abc");
        var c = await _web.EntrarAsync(email, "Senha123abc");
        // The setup endpoint answers JSON whose secret is Base32, as the decoding on the next line
        // requires.
        var secret = (await c.GetFromJsonAsync<JsonElement>("/Profile/GetTwoFactorSetup")).GetProperty("secret").GetString()!;
        // Each call computes the code for the current time step, so a code is taken fresh at every
        // point where one is sent.
        string Codigo() => new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(secret)).ComputeTotp();
        var ativar = await c.PostAsJsonAsync("/Profile/VerifyTwoFactor", new { secret, code = Codigo() });
        Assert.True((await ativar.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());

        // Login with 2FA on: the user id waits in TempData for the code page (was a 500: a short in TempData).
        var n = _web.NovoNavegador();
        // A new client starts without the first client's cookies, so this login really goes
        // through the two-factor step.
        var login = await EnviarAsync(n, "/Account/Login", "/Account/Login", new() { ["email"] = email, ["password"] = "Senha123abc" });
        // With two-factor on, the password alone only leads to the code page.
        Assert.Equal("/Account/Verify2FA", login.Headers.Location!.ToString());
        var codigo = await EnviarAsync(n, "/Account/Verify2FA", "/Account/Verify2FA", new() { ["code"] = Codigo() });
        Assert.Equal(HttpStatusCode.Redirect, codigo.StatusCode);
        Assert.Contains(email, await PaginaAsync(n, "/Contas"));

        // Disabling sends the authenticator code the API asks for (it sent no body: 415).
        var desativar = new HttpRequestMessage(HttpMethod.Post, "/Profile/DisableTwoFactor") { Content = JsonContent.Create(new { code = Codigo() }) };
        // The JSON POST carries the antiforgery token scraped from the Profile page in the
        // RequestVerificationToken header.
        desativar.Headers.Add("RequestVerificationToken", Token(await PaginaAsync(n, "/Profile")));
        var r = await (await n.SendAsync(desativar)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(r.GetProperty("success").GetBoolean(), r.ToString());
        // The flag is read straight from the database to confirm the API stored the change.
        Assert.False(await _web.ComBancoAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email).Select(u => u.TwoFactorEnabled).FirstAsync()));
    }
}
