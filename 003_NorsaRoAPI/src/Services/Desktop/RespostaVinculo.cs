/*
 * Link response carrying access and refresh tokens, with account and entitlements kept as raw
 * JSON.
 */
using System.Text.Json;

namespace NorsaRo.API.Services.Desktop;

public sealed class RespostaVinculo
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }

    public JsonElement Conta { get; set; }

    public JsonElement Direitos { get; set; }
}
