using System.Reflection;
using Microsoft.AspNetCore.DataProtection;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Configuração do host no ambiente "Desktop": banco SQLite, chave JWT e chaves do DataProtection
/// na pasta de dados do instalado (<see cref="DesktopEnvironment.DataDirectory"/>). Fora do
/// Desktop nada muda.
/// </summary>
public static class DesktopConfigurationExtensions
{
    public static WebApplicationBuilder AddDesktopConfiguration(this WebApplicationBuilder builder)
    {
        if (!builder.Environment.IsDesktop()) return builder;

        var banco = DesktopEnvironment.DatabasePath;
        var valores = new Dictionary<string, string?>
        {
            ["Database:Provider"] = "Sqlite",
            ["ConnectionStrings:SqliteConnection"] = $"Data Source={banco}",
            ["Jwt:Key"] = DesktopSecrets.GetOrCreateJwtKey(),
        };
        // O Desktop é a edição Local, salvo quando a configuração diz outra coisa.
        if (string.IsNullOrWhiteSpace(builder.Configuration["Edition"]))
            valores["Edition"] = "Local";
        builder.Configuration.AddInMemoryCollection(valores);

        // Só o host da API cuida do banco: cria do semente no primeiro uso e põe em dia o esquema.
        if (Assembly.GetEntryAssembly()?.GetName().Name == "NorsaRo.API")
        {
            var raizDoApp = AppContext.BaseDirectory;
            DesktopDatabaseBootstrap.Garantir(banco, raizDoApp);
            DesktopDatabaseBootstrap.ReconciliarSchemaAditivo(banco, raizDoApp);
            DesktopDatabaseBootstrap.GarantirTabelaDeAnexos(banco);
        }

        Console.WriteLine($"[DESKTOP] dados em {DesktopEnvironment.DataDirectory}");
        return builder;
    }

    /// <summary>Chaves do DataProtection guardadas em <see cref="DesktopEnvironment.DataProtectionKeysPath"/>.</summary>
    public static IDataProtectionBuilder PersistKeysForDesktop(this IDataProtectionBuilder builder) =>
        builder.PersistKeysToFileSystem(new DirectoryInfo(DesktopEnvironment.DataProtectionKeysPath));
}
