namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Tudo que nasce da decisão de ser um app desktop de um cliente só, em vez de um serviço
/// hospedado compartilhado por tenants.
/// </summary>
public static class DesktopEnvironment
{
    /// <summary>
    /// Nome do ambiente do ASP.NET (env.EnvironmentName / ASPNETCORE_ENVIRONMENT).
    /// </summary>
    public const string EnvironmentName = "Desktop";

    private const string AppFolder = "MoneyGenie";

    /// <summary>
    /// Variável de ambiente que sobrescreve o diretório de dados do aplicativo.
    /// </summary>
    /// <remarks>
    /// O override é opcional: permite um diretório novo e em branco para ensaiar o boot do zero, sem
    /// sujar o moneygenie.db de quem já usa o app.
    /// </remarks>
    public const string DataDirOverrideVar = "MONEYGENIE_DATA_DIR";

    /// <summary>O ambiente atual é o do Desktop?</summary>
    public static bool IsDesktop(this Microsoft.Extensions.Hosting.IHostEnvironment env) =>
        env.IsEnvironment(EnvironmentName);

    /// <summary>
    /// Onde vivem o banco, as chaves de proteção e o overlay de segredos.
    /// </summary>
    /// <remarks>
    /// Fora do diretório do app, porque atualizar o app não pode apagar o moneygenie.db nem as
    /// chaves de proteção. A pasta é criada se ainda não existir.
    /// </remarks>
    public static string DataDirectory
    {
        get
        {
            // O override por env var tem prioridade sobre a pasta padrão.
            var sobrePositor = Environment.GetEnvironmentVariable(DataDirOverrideVar);
            // A blank or whitespace-only value counts as unset and falls back to the default
            // folder.
            if (!string.IsNullOrWhiteSpace(sobrePositor))
            {
                // The folder is created on every read of the property; CreateDirectory does
                // nothing if it already exists.
                Directory.CreateDirectory(sobrePositor);
                return sobrePositor;
            }

            // macOS usa ~/Library/Application Support/<app>; Windows usa %LOCALAPPDATA%.
            var baseDir = OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            var caminho = Path.Combine(baseDir, AppFolder);
            Directory.CreateDirectory(caminho);
            return caminho;
        }
    }

    public static string DatabasePath => Path.Combine(DataDirectory, "moneygenie.db");

    // Chaves do DataProtection
    public static string DataProtectionKeysPath => Path.Combine(DataDirectory, "dp-keys");

    // Segredos persistidos (ex.: chave JWT)
    public static string SecretsPath => Path.Combine(DataDirectory, "secrets.dat");

    // Um arquivo por conta local.
    public static string ContaNuvemPath(short usuarioId) => Path.Combine(DataDirectory, $"conta-{usuarioId}.dat");

    /// <summary>
    /// Arquivo dos direitos de um usuário neste instalado.
    /// </summary>
    /// <remarks>
    /// Um por conta neste mesmo computador, como <see cref="ContaNuvemPath"/>.
    /// </remarks>
    public static string DireitosPath(short usuarioId) => Path.Combine(DataDirectory, $"direitos-{usuarioId}.dat");


}
