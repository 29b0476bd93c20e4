using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorsaRo.Licensing;

/// <summary>
/// Chaves das licenças do desktop. A chave pública de produção (Base64) vem estampada no assembly via
/// AssemblyMetadata. Sem chave estampada, usa-se um par de teste local gravado em license-test-keys.json
/// no diretório de dados.
/// </summary>
public static class DesktopLicenseKeys
{
    private const string TestKeyFile = "license-test-keys.json";

    /// <summary>
    /// Read once per process in the type initializer; an empty value means no production key is
    /// stamped.
    /// </summary>
    public static readonly string ProductionPublicKeyBase64 = LerMetadado("MoneyGenieLicensePublicKey");

    /// <summary>Chave pública efetiva: a de produção (estampada); na falta, a do par de teste local; senão vazia.</summary>
    public static string PublicKey(string dataDirectory)
    {
        // The stamped production key always wins, so a test pair on disk is ignored in production
        // builds.
        if (!string.IsNullOrWhiteSpace(ProductionPublicKeyBase64)) return ProductionPublicKeyBase64;
        return LerTeste(dataDirectory)?.Publica ?? "";
    }

    /// <summary>True quando não há chave de produção e existe o par de teste local.</summary>
    public static bool UsandoParDeTeste(string dataDirectory)
        => string.IsNullOrWhiteSpace(ProductionPublicKeyBase64) && LerTeste(dataDirectory) != null;

    /// <summary>Chave privada do par de TESTE local, criando-o no primeiro uso.</summary>
    public static string TestPrivateKeyCreatingIfNeeded(string dataDirectory)
    {
        var par = LerTeste(dataDirectory);
        // An existing pair is reused, so keys signed earlier with it stay valid.
        if (par != null) return par.Privada;
        // P-256 is used here; the validator itself accepts whatever curve the SPKI names.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        par = new ParDeTeste
        {
            Publica = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()),
            Privada = Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()),
        };
        Directory.CreateDirectory(dataDirectory);
        // Overwrites any unreadable or blank-key file at the same path with a new pair.
        File.WriteAllText(Path.Combine(dataDirectory, TestKeyFile),
            JsonSerializer.Serialize(par, new JsonSerializerOptions { WriteIndented = true }));
        return par.Privada;
    }

    private static ParDeTeste? LerTeste(string dataDirectory)
    {
        try
        {
            var arq = Path.Combine(dataDirectory, TestKeyFile);
            if (!File.Exists(arq)) return null;
            var par = JsonSerializer.Deserialize<ParDeTeste>(File.ReadAllText(arq));
            // A file without a public key counts as absent.
            return string.IsNullOrWhiteSpace(par?.Publica) ? null : par;
        }
        catch { return null; }
    }

    private static string LerMetadado(string chave)
    {
        try
        {
            // Takes the first matching attribute, ignoring case, and trims the value.
            return typeof(DesktopLicenseKeys).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => string.Equals(a.Key, chave, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? "";
        }
        catch { return ""; }
    }

    private sealed class ParDeTeste
    {
        public string Publica { get; set; } = "";
        public string Privada { get; set; } = "";
    }
}
