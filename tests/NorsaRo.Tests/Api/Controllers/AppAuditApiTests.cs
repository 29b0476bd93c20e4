/*
 * Runs the API with the audit trail at Normal and checks that a rejected store purchase appears in
 * the admin audit endpoints. AuditApiFactory adds the setting on top of ApiFactory's host, and
 * AdminClient gives a client signed in as an admin. The test seeds a billable product, posts an
 * invented purchase as an ordinary user, then reads the summary and the errors as admin.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.Tests.Api;

/// <summary>The API with the audit trail on (APP_AUDIT_LEVEL), as the README's settings give it.</summary>
public class AuditApiFactory : ApiFactory
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // Set after base.ConfigureWebHost, so it is added on top of whatever the base factory
        // configures.
        builder.UseSetting("APP_AUDIT_LEVEL", "Normal");
    }
}

public static class AdminClient
{
    /// <summary>A client signed in as an admin (UsuarioRole 'Admin').</summary>
    public static async Task<HttpClient> CreateAdminClientAsync(this ApiFactory api)
    {
        var email = $"adm{Guid.NewGuid():N}@teste.com.br";
        var c = await api.CreateUserClientAsync(email);
        // The role is written straight to the user's row, and the login that follows yields a
        // token issued after that change.
        await api.WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email).ExecuteUpdateAsync(s => s.SetProperty(u => u.UsuarioRole, "Admin")));
        var login = await (await c.PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = "Senha123abc" })).ReadJsonAsync();
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());
        return c;
    }
}

public class AppAuditApiTests : IClassFixture<AuditApiFactory>
{
    private readonly AuditApiFactory _api;
    public AppAuditApiTests(AuditApiFactory api) => _api = api;

    [Fact]
    public async Task Recusa_de_compra_aparece_no_resumo_e_nos_erros_das_ultimas_24h()
    {
        await _api.WithDbAsync(async db =>
        {
            // Seeds the premium_monthly product that the purchase below names.
            db.Bills.Add(new NorsaRo.API.Models.Bill { BillNombre = "Premium", BillStatus = true, GoogleProductId = "premium_monthly" });
            return await db.SaveChangesAsync();
        });
        var c = await _api.CreateUserClientAsync();
        // The response is not checked; the assertions read what the rejection left in the audit
        // trail.
        await c.PostAsJsonAsync("/api/Billing/VerifyPurchase", new
        {
            ProductId = "premium_monthly", PurchaseToken = "token-inventado-0123456789", OrderId = "GPA.3312-4567-8901-23456",
        });

        var adm = await _api.CreateAdminClientAsync();
        var resumo = await (await adm.GetAsync("/api/admin/audit/summary")).ReadJsonAsync();
        Assert.Contains(resumo.GetProperty("bySource").EnumerateArray(), s => s.GetProperty("source").GetString() == "BILLING");
        // The whole errors payload is turned into text, so the event name matches wherever it
        // appears in it.
        var erros = (await (await adm.GetAsync("/api/admin/audit/errors")).ReadJsonAsync()).ToString();
        Assert.Contains("VERIFY_PURCHASE_REJECTED", erros);
    }
}
