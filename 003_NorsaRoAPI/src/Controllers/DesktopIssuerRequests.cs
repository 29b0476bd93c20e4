/*
 * Holds only the data shapes for a device-code exchange: requests that start it, approve or buy
 * with a code, and trade a device code in. None of them hold logic or checks.
 */
using System;

namespace NorsaRo.API.Controllers;

public sealed class DeviceCodeRequest
{
    public string MachineSeed { get; set; }
    public DateTime? BuildDate { get; set; }
}

public sealed class DeviceCodeResponse
{
    /// <summary>
    /// The empty-string defaults keep these from being null when a response is built without
    /// setting them.
    /// </summary>
    public string DeviceCode { get; set; } = "";
    public string UserCode { get; set; } = "";
    public string VerificationUri { get; set; } = "";
    public string VerificationUriComplete { get; set; } = "";
    /// <summary>
    /// These stay 0 unless set. The desktop importer reads 0 as missing and falls back to the
    /// DeviceCodeStore values.
    /// </summary>
    public int Interval { get; set; }
    public int ExpiresIn { get; set; }
}

public sealed class DeviceTokenRequest
{
    public string DeviceCode { get; set; }
}

public sealed class AprovarPorChaveRequest
{
    public string Code { get; set; }
    public string LicenseKey { get; set; }
}

public sealed class ComprarRequest
{
    public string Code { get; set; }
    public string Email { get; set; }
    public string Nome { get; set; }
}
