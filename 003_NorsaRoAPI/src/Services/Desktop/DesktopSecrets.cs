using System.Collections.Concurrent;
using NorsaRo.API.Data;
using NorsaRo.API.Services.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Segredos operacionais persistidos em local privado e restrito do dispositivo.
/// An operational secret persisted in a device's private, restricted area.
/// </summary>
/// <remarks>
/// <para>Os segredos ficam em <c>secrets.dat</c>, na pasta de dados do usuário. No Windows, o arquivo
/// é cifrado com o DPAPI do usuário logado; nos demais sistemas, é JSON puro restrito ao dono
/// (rw-------). É proteção em repouso, não segurança absoluta.</para>
/// </remarks>
public static class DesktopSecrets
{
    private const string JwtKeyName = "Jwt:Key";

    /// <summary>
    /// Devolve a chave JWT deste instalado, criando-a no primeiro boot e reaproveitando daí em diante.
    /// At the first boot, you get a JWT key for this install, creating it and reusing it afterward.
    /// </summary>
    /// <remarks>
    /// No single-user a rotação periódica viraria apenas logout surpresa sem benefício. Portanto, aqui
    /// fica uma chave estável desde a primeira utilização.
    /// </remarks>
    public static string GetOrCreateJwtKey()
    {
        // If the file cannot be read, Read returns an empty set, so a new key is made and saved
        // over the old file, and tokens signed with the old key stop being valid.
        var values = Read();
        if (values.TryGetValue(JwtKeyName, out var existing) && !string.IsNullOrWhiteSpace(existing))
            return existing;

        // 64 random bytes (512 bits), 88 characters in Base64, enough for HMAC-SHA512.
        var generated = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(64));
        values[JwtKeyName] = generated;
        Write(values);
        return generated;
    }

    private static Dictionary<string, string> Read()
    {
        var path = DesktopEnvironment.SecretsPath;
        if (!File.Exists(path)) return new Dictionary<string, string>(StringComparer.Ordinal);

        try
        {
            var bytes = File.ReadAllBytes(path);
            var json = OperatingSystem.IsWindows() ? // Windows: DPAPI do usuário logado; Mac/Linux: JSON puro
                System.Text.Encoding.UTF8.GetString(Unprotect(bytes))
                : System.Text.Encoding.UTF8.GetString(bytes);

            // A file holding JSON null gives an empty set. The deserialized dictionary compares
            // keys case-sensitively, the same as the empty ones.
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string,string>>(json)
                   ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (Exception ex){
            // Written to stderr only; the caller goes on with an empty set and never sees the
            // exception.
            Console.Error.WriteLine($"[DESKTOP] secrets.dat ilegível ({ex.GetType().Name}); gerando novo. As sessões abertas neste dispositivo vão precisar de novo login.");
            // Arquivo corrompido/indecifrável vira nova chave.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    private static void Write(Dictionary<string, string> values)
    {
        var path = DesktopEnvironment.SecretsPath;
        var json = System.Text.Json.JsonSerializer.Serialize(values);
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);

        if (OperatingSystem.IsWindows())
        {
            // On Windows the file is DPAPI-protected for the current user only, so another user
            // account or another machine cannot read it.
            File.WriteAllBytes(path, Protect(bytes));
            return;
        }

        // The file is written before its mode is changed, so for a short time it has the default
        // permissions.
        File.WriteAllBytes(path, bytes);
        // Restringe ao dono (rw-------): o diretório já é do usuário, isto é só defesa em profundidade
        try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
        catch (Exception ex) { Console.Error.WriteLine($"[DESKTOP] não consegui restringir permissão de secrets.dat: {ex.Message}"); }
    }

    /// <summary>
    /// Sela um texto para guardar em disco neste instalado (DPAPI no Windows; texto puro nos demais).
    /// </summary>
    public static byte[] SealText(string text) => SealText(text, null);

    /// <summary>Inversa de <see cref="SealText(string)"/>.</summary>
    public static string UnsealText(byte[] sealed_) => UnsealText(sealed_, null);

    /// <summary>
    /// Mesma proteção de <see cref="SealText(string)"/>, com <paramref name="rotulo"/> como
    /// entropia adicional opcional.
    /// </summary>
    public static byte[] SealText(string text, string? rotulo)
    {
        var plain = System.Text.Encoding.UTF8.GetBytes(text);

        // Only on Windows is the text actually protected; elsewhere the bytes are plain UTF-8, and
        // the label is ignored.
        return OperatingSystem.IsWindows() ? Protect(plain, Entropia(rotulo)) : plain;
    }

    /// <summary>
    /// Inversa de <see cref="SealText(string,string)"/>: exige o mesmo <paramref name="rotulo"/> usado
    /// ao selar, porque no Windows a cifragem varia por rótulo.
    /// </summary>
    public static string UnsealText(byte[] sealed_, string? rotulo) =>
        System.Text.Encoding.UTF8.GetString(OperatingSystem.IsWindows() ? Unprotect(sealed_, Entropia(rotulo)) : sealed_);

    /// <summary>Rótulo -> entropia (nulo sem rótulo, mesmo contrato antigo de <see cref="SealText(string)"/>).</summary>
    private static byte[]? Entropia(string? rotulo) =>
        string.IsNullOrEmpty(rotulo) ? null : System.Text.Encoding.UTF8.GetBytes(rotulo);

    /// <summary>
    /// The attribute marks these as Windows-only for the platform analyzer; every caller checks
    /// IsWindows first.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static byte[] Protect(byte[] plain, byte[]? entropia = null)
        => System.Security.Cryptography.ProtectedData.Protect(plain, entropia, System.Security.Cryptography.DataProtectionScope.CurrentUser);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static byte[] Unprotect(byte[] sealed_, byte[]? entropia = null)
        => System.Security.Cryptography.ProtectedData.Unprotect(sealed_, entropia, System.Security.Cryptography.DataProtectionScope.CurrentUser);
}
