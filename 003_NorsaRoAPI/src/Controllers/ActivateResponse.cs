/*
 * Plain data classes for a license activation request, its result with device counts, and a
 * description of the latest app build, with no logic of their own.
 */
namespace NorsaRo.API.Controllers;

using System;

public sealed class ActivateRequest
{
    /// <summary>
    /// Defaults to an empty string, so a body that leaves this field out still gives a non-null
    /// value.
    /// </summary>
    public string LicenseKey { get; set; } = "";

    public string DeviceHash { get; set; } = "";

    public string? DeviceLabel { get; set; }
    public string? Os { get; set; }
    public string? AppVersion { get; set; }
}

public sealed class ActivateResponse
{
    public bool Ok { get; set; }
    public string? SignedLicense { get; set; }
    public int DevicesUsed { get; set; }
    public int MaxDevices { get; set; }
    public string? Error { get; set; }
}

public sealed class LatestVersionResponse
{
    public int Major { get; set; }

    public string Version { get; set; } = "";

    public DateTime BuildDate { get; set; }

    public string? Notes { get; set; }

    public string? DownloadUrl { get; set; }
}
