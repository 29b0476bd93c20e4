/*
 * Exercises the password, reset and 2FA routes over HTTP. The tests change the password with the
 * body the Web sends, refuse the app's reset PIN on the link-based reset route, and ask for a TOTP
 * code on reactivation and login. GravarUsuarioAsync writes a confirmed, active user with a BCrypt
 * hash straight to the database, so a test can set the status and 2FA fields without the sign-up
 * route. The 2FA login test gets its own class, and with it its own ApiFactory fixture.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;

namespace NorsaRo.Tests.Api;

public class AuthSenhaApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public AuthSenhaApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Troca_de_senha_le_a_senha_atual_como_a_Web_envia()
    {
        // A Guid in the e-mail keeps each run's user distinct, since every test in the class
        // shares one factory and its database.
        var email = $"s{Guid.NewGuid():N}@teste.com.br";
        // The change-password call below succeeds with Senha123abc, so the test relies on the user
        // this client signs in as having that password.
        var c = await _api.CreateUserClientAsync(email);

        // ProfileController (Web) envia { CurrentPassword, NewPassword }.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/Auth/change-password", new { CurrentPassword = "errada123X", NewPassword = "Nova1234abc" })).StatusCode);
        (await c.PostAsJsonAsync("/api/Auth/change-password", new { CurrentPassword = "Senha123abc", NewPassword = "Nova1234abc" })).EnsureSuccessStatusCode();

        // A new, unauthenticated client logs in with the new password, which shows the stored hash
        // changed, not just the session.
        var login = await _api.CreateClient().PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = "Nova1234abc" });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
    }

    /// <summary>A confirmed user with the password Senha123abc, written straight to the database (no sign-up).</summary>
    internal static Task<int> GravarUsuarioAsync(ApiFactory api, string email, Action<Usuario>? ajuste = null) => api.WithDbAsync(db =>
    {
        // UsuarioStatus and EmailVerificado are set to true, so the user can log in at once
        // without the e-mail confirmation step.
        var u = new Usuario { UsuarioNome = "Ana", UsuarioSobrenome = "", UsuarioEmail = email, UsuarioStatus = true, EmailVerificado = true,
            SenhaHash = BCrypt.Net.BCrypt.HashPassword("Senha123abc") };
        // The adjustment runs before Add, so a change such as UsuarioStatus = false or 2FA fields
        // goes into the same insert.
        ajuste?.Invoke(u);
        db.Usuarios.Add(u);
        // The Task<int> is SaveChangesAsync's count of written entries, not the new user's id; the
        // callers here ignore it.
        return db.SaveChangesAsync();
    });

    [Fact]
    public async Task Redefinir_pelo_link_nao_aceita_o_PIN_pedido_pelo_app()
    {
        var email = $"p{Guid.NewGuid():N}@teste.com.br";
        await GravarUsuarioAsync(_api, email);
        var c = _api.CreateClient();
        (await c.PostAsJsonAsync("/api/Auth/forgot-password-mobile", new { Email = email })).EnsureSuccessStatusCode();
        // forgot-password-mobile stores the app's PIN in PasswordResetToken, which the test reads
        // back to send to the Web's route.
        var pin = await _api.WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email).Select(u => u.PasswordResetToken).FirstAsync());

        // The app's PIN goes to reset-password-mobile, which counts the tries; the Web's link carries a Guid.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/Auth/reset-password", new { Token = pin, NewPassword = "Nova1234abc" })).StatusCode);
    }

    [Fact]
    public async Task Reativar_conta_com_2FA_pede_o_codigo_como_o_login()
    {
        var email = $"r{Guid.NewGuid():N}@teste.com.br";
        // The user is inactive with 2FA on; the secret is a random 20-byte key in Base32, the form
        // OtpNet's Totp is built from.
        await GravarUsuarioAsync(_api, email, u => { u.UsuarioStatus = false; u.TwoFactorEnabled = true; u.TwoFactorSecret = OtpNet.Base32Encoding.ToString(OtpNet.KeyGeneration.GenerateRandomKey(20)); });

        var r = await (await _api.CreateClient().PostAsJsonAsync("/api/Auth/reactivate", new { Email = email, Password = "Senha123abc" })).ReadJsonAsync();
        Assert.True(r.GetProperty("requires2FA").GetBoolean());
        // While the code is still owed, the reactivation answer carries no token at all.
        Assert.False(r.TryGetProperty("token", out _));
    }
}

/// <summary>Login with 2FA (a class of its own: the "auth" rate limit allows 5 calls a minute).</summary>
public class AuthDoisFatoresApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public AuthDoisFatoresApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Codigo_2FA_so_vale_depois_da_senha()
    {
        var email = $"f{Guid.NewGuid():N}@teste.com.br";
        // The raw key is kept so the test computes the same codes the API checks against the
        // Base32 copy it stores.
        var segredo = OtpNet.KeyGeneration.GenerateRandomKey(20);
        await AuthSenhaApiTests.GravarUsuarioAsync(_api, email, u => { u.TwoFactorEnabled = true; u.TwoFactorSecret = OtpNet.Base32Encoding.ToString(segredo); });
        var id = await _api.WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email).Select(u => u.UsuarioId).FirstAsync());
        var c = _api.CreateClient();
        // Codigo builds a fresh TOTP on each call, so the second login-2fa gets a code computed
        // after the password step.
        object Codigo() => new { UserId = id, Code = new OtpNet.Totp(segredo).ComputeTotp() };

        // A valid code sent before any password login gets 401: the code alone does not sign the
        // user in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.PostAsJsonAsync("/api/Auth/login-2fa", Codigo())).StatusCode);

        var login = await (await c.PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = "Senha123abc" })).ReadJsonAsync();
        Assert.True(login.GetProperty("requires2FA").GetBoolean());
        var r = await (await c.PostAsJsonAsync("/api/Auth/login-2fa", Codigo())).ReadJsonAsync();
        Assert.False(string.IsNullOrEmpty(r.GetProperty("token").GetString()));
    }
}
