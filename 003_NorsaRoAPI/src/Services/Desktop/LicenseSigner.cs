using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using NorsaRo.API.Models;
using NorsaRo.Licensing;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Assina <b>somente o Payload canonico</b> da licenca com a chave ECDSA — assim a API nunca precisa
/// conhecer quais campos derivados (Status, ExpiresAt…) entraram na assinatura.
/// </summary>
public sealed class LicenseSigner : ILicenseSigner
{
    private readonly IConfiguration _config;
    private readonly ILogger<LicenseSigner> _logger;

    public LicenseSigner(IConfiguration config, ILogger<LicenseSigner> logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// The key is read on each access, so a configuration reload applies without a restart.
    /// </summary>
    private string? Material => _config["Desktop:License:PrivateKeyPem"];

    public bool PodeAssinar => !string.IsNullOrWhiteSpace(Material);

    public string? Assinar(DesktopLicense licenca)
    {
        // The value is read once so the check and the import use the same material.
        var material = Material;
        if (string.IsNullOrWhiteSpace(material))
        {
            _logger.LogError("[LICENSE] Desktop:License:PrivateKeyPem nao configurada — nao e possivel assinar. Configurar via Secret Manager.");
            return null;
        }

        try
        {
            using var ecdsa = Importar(material);
            // Owner falls back to the email when no name is set, so the payload always carries an
            // owner if the email exists.
            var payload = new DesktopLicensePayload
            {
                Key = licenca.LicenseKey,
                Owner = licenca.OwnerName ?? licenca.OwnerEmail,
                PurchaseDate = licenca.PurchaseDate,
                UpdatesUntil = licenca.UpdatesUntil,
                MaxDevices = licenca.MaxDevices,
                Major = licenca.Major,
            };
            // Any import or signing failure is logged and returns null, so callers must treat null
            // as "not signed".
            return DesktopLicenseValidator.Sign(payload, ecdsa);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[LICENSE] falha ao assinar a licenca");
            return null;
        }
    }

    /// <summary>PEM (se tem cabeçalho) ou PKCS#8 DER em Base64; a curva sai do material, não é fixa.</summary>
    private static ECDsa Importar(string material)
    {
        var m = material.Trim();
        var ecdsa = ECDsa.Create();
        try
        {
            // The BEGIN marker decides the format; text without it must be Base64 PKCS#8 or the
            // import throws.
            if (m.Contains("-----BEGIN", StringComparison.Ordinal))
                ecdsa.ImportFromPem(m.AsSpan());
            else
                ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(m), out _);
            return ecdsa;
        }
        catch
        {
            // The key object is disposed on failure because the caller never receives it.
            ecdsa.Dispose();
            throw;
        }
    }
}
