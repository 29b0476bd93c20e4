using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorsaRo.Licensing;

/// <summary>
/// Valida a licença do desktop offline (assinatura ECDSA/SHA-256).
/// Formato: "MG1." + base64url(JSON) + "." + base64url(assinatura). A assinatura cobre a forma canônica do
/// payload (linhas chave=valor, ver <see cref="CanonicalBytes"/>), não o JSON.
/// </summary>
/// <param name="buildDate">Data UTC da build instalada; comparada com updatesUntil.</param>
public sealed class DesktopLicenseValidator(string publicKeyBase64, DateTime buildDate, int major = 1)
{
    private const string Prefix = "MG1";

    /// <summary>
    /// Line order and the "O" date format must stay identical between signer and verifier; any
    /// change invalidates all issued keys.
    /// </summary>
    public static byte[] CanonicalBytes(DesktopLicensePayload p)
    {
        var linhas = new[]
        {
            "key=" + p.Key, "owner=" + p.Owner, "purchaseDate=" + p.PurchaseDate.ToString("O"),
            "updatesUntil=" + p.UpdatesUntil.ToString("O"), "maxDevices=" + p.MaxDevices, "major=" + p.Major,
        };
        // Lines are joined with "\n" and there is no trailing newline.
        return Encoding.UTF8.GetBytes(string.Join("\n", linhas));
    }

    /// <summary>Assina um payload (cria a licença).</summary>
    public static string Sign(DesktopLicensePayload payload, ECDsa privateKey)
    {
        // The JSON only carries the values; the signature never covers it, so fields outside
        // CanonicalBytes can be altered freely.
        var json = JsonSerializer.SerializeToUtf8Bytes(payload);
        var sig = privateKey.SignData(CanonicalBytes(payload), HashAlgorithmName.SHA256);
        return $"{Prefix}.{Base64Url(json)}.{Base64Url(sig)}";
    }

    /// <summary>Verifica uma assinatura sobre bytes arbitrários com a mesma chave pública das licenças.</summary>
    public bool VerifyRaw(byte[] dados, byte[] assinatura)
    {
        // With no public key nothing verifies, so this returns false rather than throwing.
        if (string.IsNullOrWhiteSpace(publicKeyBase64)) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            // The key must be SubjectPublicKeyInfo in standard Base64, not base64url.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return ecdsa.VerifyData(dados, assinatura, HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    public LicenseStatus Validate(string licenseText)
    {
        if (string.IsNullOrWhiteSpace(licenseText))
            return new LicenseStatus { Verdict = LicenseVerdict.Missing };

        // Expects exactly three dot-separated parts; a fourth segment or a different prefix is
        // Malformed.
        var partes = licenseText.Trim().Split('.');
        if (partes.Length != 3 || partes[0] != Prefix)
            return new LicenseStatus { Verdict = LicenseVerdict.Malformed, Detail = "prefixo ou formato inválido" };

        DesktopLicensePayload lic;
        byte[] assin;
        try
        {
            // The JSON "null" deserializes to null, which is caught by the check that follows.
            lic = JsonSerializer.Deserialize<DesktopLicensePayload>(FromBase64Url(partes[1]))!;
            assin = FromBase64Url(partes[2]);
        }
        catch (Exception ex) { return new LicenseStatus { Verdict = LicenseVerdict.Malformed, Detail = ex.GetType().Name }; }
        if (lic == null) return new LicenseStatus { Verdict = LicenseVerdict.Malformed, Detail = "payload vazio" };

        // 1) Assinatura (sem chave pública na BUILD → tratado como inválida; licença nunca é saltada).
        if (string.IsNullOrWhiteSpace(publicKeyBase64))
            return new LicenseStatus { Verdict = LicenseVerdict.BadSignature, Detail = "chave pública ausente na build" };
        // A bad key or a wrong-length signature throws here and maps to BadSignature, never to Ok.
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            if (!ecdsa.VerifyData(CanonicalBytes(lic), assin, HashAlgorithmName.SHA256))
                return new LicenseStatus { Verdict = LicenseVerdict.BadSignature, License = lic };
        }
        catch (Exception ex) { return new LicenseStatus { Verdict = LicenseVerdict.BadSignature, Detail = ex.GetType().Name }; }

        // 2) Major de produto.
        if (lic.Major != major)
            return new LicenseStatus { Verdict = LicenseVerdict.WrongMajor, License = lic, Detail = $"licença do major {lic.Major}, build do major {major}" };

        // 3) Regra das atualizações: a licença só cobre builds até a data de updatesUntil.
        if (buildDate.Date > lic.UpdatesUntil.Date)
            return new LicenseStatus { Verdict = LicenseVerdict.BuildNewerThanEntitlement, License = lic, Detail = $"build de {buildDate:yyyy-MM-dd}, atualizações até {lic.UpdatesUntil:yyyy-MM-dd}" };

        // Ok is reached only after signature, major and date checks all pass, in that order, so a
        // forged key never gets WrongMajor.
        return new LicenseStatus { Verdict = LicenseVerdict.Ok, License = lic };
    }

    private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static byte[] FromBase64Url(string s)
    {
        var b = s.Replace('-', '+').Replace('_', '/');
        // Restores '=' padding, e.g. length 6 gets 2 characters and length 8 gets none.
        return Convert.FromBase64String(b.PadRight(b.Length + ((4 - b.Length % 4) % 4), '='));
    }
}
