/*
 * Holds the license types: a verdict enum, the signed payload read from the license JSON, and the
 * status that the validator and trial marker return.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorsaRo.Licensing;

public enum LicenseVerdict
{
    Ok,
    Missing,
    Malformed,
    BadSignature,
    BuildNewerThanEntitlement,
    WrongMajor,
    TrialActive,
    TrialExpired,
}

public sealed class DesktopLicensePayload
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("owner")] public string Owner { get; set; } = "";
    [JsonPropertyName("purchaseDate")] public DateTime PurchaseDate { get; set; }
    [JsonPropertyName("updatesUntil")] public DateTime UpdatesUntil { get; set; }
    /// <summary>
    /// Defaults of 2 devices and major 1 apply when the JSON omits these fields; the signature
    /// covers every field below, so changing a value breaks existing licenses.
    /// </summary>
    [JsonPropertyName("maxDevices")] public int MaxDevices { get; set; } = 2;
    [JsonPropertyName("major")] public int Major { get; set; } = 1;
}

public sealed class LicenseStatus
{
    public LicenseVerdict Verdict { get; init; }
    /// <summary>
    /// Only Ok and TrialActive let the app run.
    /// </summary>
    public bool CanRun => Verdict is LicenseVerdict.Ok or LicenseVerdict.TrialActive;
    public DesktopLicensePayload? License { get; init; }
    /// <summary>
    /// Stays 0 unless the trial set it.
    /// </summary>
    public int TrialDaysLeft { get; init; }
    public string? Detail { get; init; }
}
