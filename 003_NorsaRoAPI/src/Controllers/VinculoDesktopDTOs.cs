/*
 * Request and response bodies for a device-code flow with no logic of their own: a device sends
 * its details and receives a device code, a user code and verification URIs; a later body carries
 * a code, a secret and options; another carries a refresh token; and one describes an account.
 */
using System.Security.Claims;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Services;
using OtpNet;

namespace NorsaRo.API.Controllers;

// ────────────────────────────────────────────────────────────────────────────
// REQUESTS / RESPONSES
// ────────────────────────────────────────────────────────────────────────────

public sealed class VinculoCodigoRequest
{
    /// <summary>
    /// All request fields are nullable, so any omitted property binds as null, and Escopos stays
    /// null rather than empty when it is absent.
    /// </summary>
    public string? Dispositivo { get; set; }
    public Guid? InstalacaoPerfilId { get; set; }
    public string? So { get; set; }
    public string? AppVersao { get; set; }
    public string? MachineSeed { get; set; }
    public List<string>? Escopos { get; set; }
}

public sealed class VinculoCodigoResponse
{
    /// <summary>
    /// Explicit JSON names fix the camelCase wire format whatever naming policy the serializer
    /// uses.
    /// </summary>
    [JsonPropertyName("deviceCode")]
    public string DeviceCode { get; set; } = "";

    [JsonPropertyName("userCode")]
    public string UserCode { get; set; } = "";

    [JsonPropertyName("verificationUri")]
    public string VerificationUri { get; set; } = "";

    [JsonPropertyName("verificationUriComplete")]
    public string VerificationUriComplete { get; set; } = "";

    /// <summary>
    /// With these defaults, a client that polls every 5 seconds across the 600-second lifetime
    /// sends at most 120 requests.
    /// </summary>
    [JsonPropertyName("interval")]
    public int Interval { get; set; } = 5;      // segundos, sugestão de polling

    [JsonPropertyName("expiresIn")]
    public int ExpiresIn { get; set; } = 600;   // segundos
}

public sealed class VinculoAprovarRequest
{
    public string? Code { get; set; }
    public string? Senha { get; set; }
    /// <summary>
    /// An omitted value binds as false.
    /// </summary>
    public bool CopiarDados { get; set; }
    public string? Apelido { get; set; }
}

public sealed class VinculoTokenRequest
{
    public string? RefreshToken { get; set; }
}

public sealed class ContaVinculadaDTO
{
    /// <summary>
    /// As a short, the identifier can be at most 32767, and the string fields default to empty
    /// rather than null.
    /// </summary>
    public short UsuarioId { get; set; }
    public string Nome { get; set; } = "";
    public string Sobrenome { get; set; } = "";
    public string Email { get; set; } = "";
}
