using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Data;

namespace NorsaRo.Tests.Api;

/// <summary>
/// The API as Program builds it (its own registrations), cloud edition settings on a temporary
/// SQLite database. Program reads its settings while building, so they go in as environment
/// variables, the way the README's run command gives them; the schema is created from the model
/// as the code does for a new SQLite database (EnsureCreated).
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    public const string McpApiKey = "test-mcp-key";
    public const short BancoId = 1;
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "norsaro-api-tests-" + Environment.ProcessId);
    /// <summary>Each factory (test class) gets its own database file.</summary>
    public string DbPath { get; } = Path.Combine(DataDir, $"api-{Guid.NewGuid():N}.db");

    static ApiFactory()
    {
        Directory.CreateDirectory(DataDir);
        var settings = new Dictionary<string, string>
        {
            ["ASPNETCORE_ENVIRONMENT"] = "Development",
            ["Database__Provider"] = "Sqlite",
            ["Jwt__Key"] = "chave-de-teste-com-mais-de-32-caracteres-0123456789",
            ["OpenTelemetry__Enabled"] = "false",
            ["Mcp__ApiKey"] = McpApiKey,
        };
        foreach (var (k, v) in settings) Environment.SetEnvironmentVariable(k, v);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting("ConnectionStrings:SqliteConnection", $"Data Source={DbPath}");
        // Sign-ups post an admin notice; tests that check it answer it in-process (ApiComServidoresExternos).
        builder.UseSetting("Discord:WebhookUrl", "");
    }

    protected override Microsoft.Extensions.Hosting.IHost CreateHost(Microsoft.Extensions.Hosting.IHostBuilder builder)
    {
        var host = base.CreateHost(builder);
        using (var scope = host.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AlvaVanContext>();
            db.Database.EnsureCreated();
            // Reference data the product ships in its seed database: one bank for the accounts (the Desktop
            // edition's database is made from the seed and has it).
            if (db.Bancos.Find(BancoId) == null)
                db.Bancos.Add(new NorsaRo.API.Models.Banco { BancoId = BancoId, BancoNome = "Banco de Teste", BancoStatus = true });
            db.SaveChanges();
        }
        return host;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        foreach (var f in new[] { DbPath, DbPath + "-wal", DbPath + "-shm" })
            try { File.Delete(f); } catch (IOException) { }
    }

    /// <summary>
    /// Registers a new user, confirms the e-mail with the PIN the API stored, logs in and returns
    /// a client carrying the JWT.
    /// </summary>
    public async Task<HttpClient> CreateUserClientAsync(string? email = null, string senha = "Senha123abc")
    {
        email ??= $"u{Guid.NewGuid():N}@teste.com.br";
        var client = CreateClient();
        var reg = await client.PostAsJsonAsync("/api/Auth/register", new { UsuarioNome = "Teste", UsuarioSobrenome = "Api", UsuarioEmail = email, UsuarioSenha = senha });
        reg.EnsureSuccessStatusCode();

        string pin;
        using (var scope = Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AlvaVanContext>();
            pin = (await db.Usuarios.AsNoTracking().FirstAsync(u => u.UsuarioEmail == email)).ValidationPin!;
        }
        (await client.PostAsJsonAsync("/api/Auth/validate-pin", new { Email = email, Pin = pin })).EnsureSuccessStatusCode();

        var login = await client.PostAsJsonAsync("/api/Auth/login", new { Email = email, Password = senha });
        login.EnsureSuccessStatusCode();
        var json = await login.Content.ReadFromJsonAsync<JsonElement>();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", json.GetProperty("token").GetString());
        UltimoUsuarioId = json.GetProperty("userId").GetInt16();
        return client;
    }

    /// <summary>UsuarioId of the last user made by <see cref="CreateUserClientAsync"/>.</summary>
    public short UltimoUsuarioId { get; private set; }

    /// <summary>Runs a query against the API's own database.</summary>
    public async Task<T> WithDbAsync<T>(Func<AlvaVanContext, Task<T>> query)
    {
        using var scope = Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<AlvaVanContext>());
    }
}
