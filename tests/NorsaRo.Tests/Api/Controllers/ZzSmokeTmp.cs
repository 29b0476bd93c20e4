using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Xunit.Abstractions;
namespace NorsaRo.Tests.Api;
public class DeskFactoryTmp : ApiFactory
{
    static DeskFactoryTmp() { var d = Path.Combine(Path.GetTempPath(), "ctrl1-desk-" + Environment.ProcessId); Directory.CreateDirectory(d); Environment.SetEnvironmentVariable("MONEYGENIE_DATA_DIR", d); Environment.SetEnvironmentVariable("Desktop__LocalToken", "tok"); }
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        Microsoft.AspNetCore.Hosting.HostingAbstractionsWebHostBuilderExtensions.UseEnvironment(builder, "Desktop");
        builder.ConfigureServices(s => Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<Microsoft.AspNetCore.Hosting.IStartupFilter, LoopTmp>(s));
    }
}
public class LoopTmp : Microsoft.AspNetCore.Hosting.IStartupFilter
{
    public Action<Microsoft.AspNetCore.Builder.IApplicationBuilder> Configure(Action<Microsoft.AspNetCore.Builder.IApplicationBuilder> next) => app =>
    {
        Microsoft.AspNetCore.Builder.UseExtensions.Use(app, async (ctx, n) => { ctx.Connection.RemoteIpAddress = System.Net.IPAddress.Loopback; ctx.Connection.LocalIpAddress = System.Net.IPAddress.Loopback; await n(); });
        next(app);
    };
}
public class ZzSmokeDeskTmp : IClassFixture<DeskFactoryTmp>
{
    private readonly ApiFactory _api; private readonly ITestOutputHelper _o;
    public ZzSmokeDeskTmp(DeskFactoryTmp api, ITestOutputHelper o) { _api = api; _o = o; }
    [Fact]
    public async Task SmokeDesk()
    {
        var c = _api.CreateClient();
        c.DefaultRequestHeaders.Add("X-MZ-Local", "tok");
        foreach (var r in new[] { "/api/Desktop/menu", "/api/Desktop/license/estado", "/api/Desktop/diagnostics", "/api/Desktop/ai-config", "/api/Desktop/update/estado", "/api/Desktop/vinculo/estado", "/api/Desktop/notifications", "/api/Desktop/import/disponivel", "/api/Health", "/swagger/v1/swagger.json" })
        {
            try { var resp = await c.GetAsync(r); var b = await resp.Content.ReadAsStringAsync();
              _o.WriteLine($"DESK {(int)resp.StatusCode} {r} {b.Replace("\n"," ")[..Math.Min(300,b.Length)]}"); }
            catch (Exception ex) { _o.WriteLine($"DESK EXC {r} {ex.GetType().Name}: {ex.Message[..Math.Min(300,ex.Message.Length)]}"); }
        }
    }
}
public class ZzSmokeTmp : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api; private readonly ITestOutputHelper _o;
    public ZzSmokeTmp(ApiFactory api, ITestOutputHelper o) { _api = api; _o = o; }
    [Fact]
    public async Task Smoke()
    {
        var email = $"sm{Guid.NewGuid():N}@teste.com.br";
        var c = await _api.CreateUserClientAsync(email, "Senha123abc");
        await _api.WithDbAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email).ExecuteUpdateAsync(s => s.SetProperty(u => u.UsuarioRole, "Admin")));
        var login = await (await c.PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = "Senha123abc" })).ReadJsonAsync();
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());
        foreach (var r in new[] { "/api/Admin/Investimentos/Produtos",
"/api/Admin/Investimentos/RedutorIR",
"/api/Admin/Investimentos/TabelaIR",
"/api/Admin/Investimentos/TaxasReferencia",
"/api/Admin/anonymization-candidates",
"/api/Admin/anonymize/eligible-count",
"/api/Admin/bank-analytics",
"/api/Admin/dashboard",
"/api/Admin/devices-usuarios",
"/api/Admin/llm-usage/painel",
"/api/Admin/marketing-unsubscribed",
"/api/Admin/marketing/analytics",
"/api/Admin/marketing/campaigns",
"/api/Admin/marketing/segments",
"/api/Admin/premium-conversion",
"/api/Admin/retention-analytics",
"/api/Admin/stats/llm-usage",
"/api/Admin/users/summary",
"/api/Admin/vinculos-desktop",
"/api/Admin/webhook-log/cleanup-preview",
"/api/AiAssistant/config",
"/api/AiAssistant/models",
"/api/AiAssistant/trial-status",
"/api/Alertas",
"/api/Alertas/configuracao",
"/api/Alertas/count",
"/api/Alertas/diagnostico",
"/api/Auth/check-onboarding",
"/api/Auth/onboarding-status",
"/api/Auth/verify-email",
"/api/Bancos",
"/api/Billing/Ofertas",
"/api/Billing/PluggyLimit",
"/api/Billing/Products",
"/api/Billing/SubscriptionStatus",
"/api/CarneLeo/Config",
"/api/CarneLeo/History",
"/api/CarneLeo/Summary",
"/api/CategoriaBase",
"/api/Categorias",
"/api/Categorization/Rules",
"/api/Categorization/Stats",
"/api/Compartilhamentos/given",
"/api/Compartilhamentos/pix-sugestoes",
"/api/Compartilhamentos/received",
"/api/Desktop/ai-config",
"/api/Desktop/diagnostics",
"/api/Desktop/import/disponivel",
"/api/Desktop/license/estado",
"/api/Desktop/menu",
"/api/Desktop/notifications",
"/api/Desktop/update/estado",
"/api/Desktop/vinculo/disponivel",
"/api/Desktop/vinculo/estado",
"/api/DesktopLicense/latest-version",
"/api/DesktopLicense/verify",
"/api/DriverPreferences",
"/api/Entitlements/status",
"/api/Health",
"/api/Investimentos/Comparar",
"/api/Investimentos/IRPFReport",
"/api/Investimentos/ProdutoRegras",
"/api/Investimentos/RedutorIR",
"/api/Investimentos/Simular",
"/api/Investimentos/Summary",
"/api/Investimentos/TabelaIRProgressiva",
"/api/Investimentos/TaxasReferencia",
"/api/Onboarding/banks",
"/api/Onboarding/base-categories",
"/api/Pluggy/MerchantInsights",
"/api/Pluggy/accounts",
"/api/Pluggy/admin/all-items",
"/api/Pluggy/admin/bancos-mapping",
"/api/Pluggy/admin/limits",
"/api/Pluggy/admin/list-webhooks",
"/api/Pluggy/admin/stats",
"/api/Pluggy/admin/verify-connections",
"/api/Pluggy/bancos",
"/api/Pluggy/categories",
"/api/Pluggy/connectors",
"/api/Pluggy/export",
"/api/Pluggy/preferences",
"/api/Pluggy/transactions",
"/api/admin/audit/errors",
"/api/admin/audit/summary",
"/api/admin/conversao/onda",
"/api/admin/conversao/quota",
"/licenca/device/situacao",
"/licenca/produto", "/swagger/v1/swagger.json" })
        {
            try { var resp = await c.GetAsync(r); var b = await resp.Content.ReadAsStringAsync();
              _o.WriteLine($"SMOKE {(int)resp.StatusCode} {r} {(((int)resp.StatusCode)>=500 ? b.Replace("\n"," ")[..Math.Min(400,b.Length)] : "")}"); }
            catch (Exception ex) { _o.WriteLine($"SMOKE EXC {r} {ex.GetType().Name}: {ex.Message[..Math.Min(300,ex.Message.Length)]}"); }
        }
    }
}
