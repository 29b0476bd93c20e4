namespace NorsaRo.API.Services.Billing;

public sealed class PurchaseValidationOptions
{
    /// <summary>
    /// Configuration section these options are bound from.
    /// </summary>
    public const string SectionName = "Billing";

    /// <summary>Valida com Google Play Developer API v3 (via service account JSON).</summary>
    public bool GoogleRealVerificationEnabled { get; set; } = false;

    /// <summary>Valida com App Store Server API v2 (CreateJWT + VerifyAppStorePurchase).</summary>
    public bool AppleRealVerificationEnabled { get; set; } = false;

    /// <summary>Caminho para o arquivo do service account JSON (Google Play Developer API).</summary>
    public string? GoogleServiceAccountJsonPath { get; set; }

    /// <summary>JSON inline do service account (preferível em containers com secrets).</summary>
    public string? GoogleServiceAccountJson { get; set; }

    /// <summary>
    /// The Apple settings are not read by the Google validator.
    /// </summary>
    public string? AppleKeyId { get; set; }
    public string? AppleIssuerId { get; set; }
    public string? ApplePrivateKeyPem { get; set; }
    public string? AppleBundleId { get; set; }
    public bool AppleUseSandbox { get; set; } = false;
    /// <summary>Base do App Store Server API; vazio = o host de produção ou de sandbox da Apple.</summary>
    public string? AppleStoreKitBaseUrl { get; set; }
}
