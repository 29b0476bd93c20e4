/*
 * Fixes the shared-account flag once at construction: a non-blank environment variable decides
 * outright, otherwise the configuration key is used, defaulting to false.
 */
using Microsoft.Extensions.Configuration;

namespace NorsaRo.API.Services.SharedAccount;

/// <summary>
/// Feature flag centralizada de "Conta Compartilhada".
/// Leitura: env FEAT_CONTA_COMPART (0/1/false/true/...) > appsettings Features:ContaCompartilhada.
/// </summary>
public sealed class ContaCompartilhadaFeature
{
    public bool Enabled { get; }

    public ContaCompartilhadaFeature(IConfiguration cfg)
    {
        var env = Environment.GetEnvironmentVariable("FEAT_CONTA_COMPART");
        if (!string.IsNullOrWhiteSpace(env))
        {
            var raw = env.Trim().ToLowerInvariant();
            // Any other non-blank value, such as "maybe", yields false and never falls back to
            // configuration.
            Enabled = raw is "1" or "true" or "on" or "yes";
            return;
        }

        Enabled = cfg.GetValue<bool>("Features:ContaCompartilhada", defaultValue: false);
    }
}
