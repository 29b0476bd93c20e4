/*
 * Holds a login outcome as plain settable properties: an optional token, a second-factor flag and
 * a user id.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using OpenTelemetry.Trace;

namespace NorsaRo.Web.Controllers;

public class LoginResult
{
    public string? Token { get; set; }
    public bool Requires2FA { get; set; }
    /// <summary>
    /// Typed as short, so values range from -32768 to 32767.
    /// </summary>
    public short UserId { get; set; }
}
