/*
 * Checks that a webhook notification was signed with the configured secret. It parses ts and v1
 * from the header, rebuilds the manifest from the data id, request id and ts, and compares the
 * recomputed HMAC in fixed time.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;

namespace NorsaRo.API.Services.MercadoPago;

/// <summary>
/// x-signature = "ts=...,v1=...": v1 é o HMAC-SHA256 (hex) do manifesto
/// "id:{data.id};request-id:{x-request-id};ts:{ts};" com o segredo do webhook. Sem segredo
/// configurado a assinatura não é conferida.
/// </summary>
public class MercadoPagoSignatureValidator : IMercadoPagoSignatureValidator
{
    private readonly MercadoPagoOptions _opts;

    public MercadoPagoSignatureValidator(IOptions<MercadoPagoOptions> opts)
    {
        _opts = opts.Value;
    }

    public bool Validate(string? xSignature, string? xRequestId, string? dataId, out string reason)
    {
        var secret = _opts.WebhookSecret?.Trim();
        // Without a secret, every call passes, and the reason is recorded as
        // secret_not_configured.
        if (string.IsNullOrEmpty(secret))
        {
            reason = "secret_not_configured";
            return true;
        }
        if (string.IsNullOrWhiteSpace(xSignature))
        {
            reason = "missing_signature";
            return false;
        }

        string? ts = null, v1 = null;
        // Parts without '=' are ignored, and a later duplicate key overwrites an earlier one. For
        // "ts=1,v1=ab", ts is 1 and v1 is ab.
        foreach (var parte in xSignature.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = parte.Split('=', 2, StringSplitOptions.TrimEntries);
            if (kv.Length != 2) continue;
            if (kv[0] == "ts") ts = kv[1];
            else if (kv[0] == "v1") v1 = kv[1];
        }
        if (ts is null || v1 is null)
        {
            reason = "malformed_signature";
            return false;
        }

        var manifesto = new StringBuilder();
        // Only the data id is lowercased. A missing id or request id drops its segment entirely
        // instead of writing an empty one.
        if (!string.IsNullOrEmpty(dataId)) manifesto.Append($"id:{dataId.ToLowerInvariant()};");
        if (!string.IsNullOrEmpty(xRequestId)) manifesto.Append($"request-id:{xRequestId};");
        manifesto.Append($"ts:{ts};");

        var esperado = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(manifesto.ToString())));
        // The received hex is lowercased so letter case does not matter. Inputs of different
        // lengths compare as unequal.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(esperado), Encoding.ASCII.GetBytes(v1.ToLowerInvariant())))
        {
            reason = "signature_mismatch";
            return false;
        }
        reason = "ok";
        return true;
    }
}
