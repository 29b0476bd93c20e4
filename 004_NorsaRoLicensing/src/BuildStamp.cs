using System.Reflection;

namespace NorsaRo.Licensing;

/// <summary>
/// Lê os metadados de build estampados no assembly (<c>AssemblyMetadata</c>). Sem estampa, valem os padrões.
/// </summary>
public static class BuildStamp
{
    public static string Version { get; }

    public static DateTime Utc { get; }

    public static bool Estampada { get; }

    public static int Major { get; }

    public static string FeedUrl { get; }

    /// <summary>Endereço base da API da Nuvem — SEM barra final.</summary>
    public static string NuvemApiUrl { get; }

    /// <summary>Endereço base do site institucional da Nuvem — SEM barra final.</summary>
    public static string NuvemWebUrl { get; }

    static BuildStamp()
    {
        // Duplicate metadata keys keep the first value, and lookups ignore case, so
        // "moneygeniemajor" and "MoneyGenieMajor" are the same key.
        var meta = typeof(BuildStamp).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .GroupBy(a => a.Key).ToDictionary(g => g.Key, g => g.First().Value ?? "",
                StringComparer.OrdinalIgnoreCase);
        Version = Ler(meta, "MoneyGenieVersion", "0.0.0");
        // A missing or non-numeric major falls back to 1, the same default as
        // DesktopLicensePayload.Major.
        Major = int.TryParse(Ler(meta, "MoneyGenieMajor", "1"), out var m) ? m : 1;
        FeedUrl = Ler(meta, "MoneyGenieFeedUrl", "");
        NuvemApiUrl = Ler(meta, "MoneyGenieNuvemApiUrl", "").TrimEnd('/');
        NuvemWebUrl = Ler(meta, "MoneyGenieNuvemWebUrl", "").TrimEnd('/');
        string dataMeta = Ler(meta, "MoneyGenieBuildDateUtc", "");
        // Só aceita a data vinda do ambiente quando NÃO há chave pública estampada (a chave pública é o que
        // distingue build de produção).
        if (string.IsNullOrWhiteSpace(Ler(meta, "MoneyGenieLicensePublicKey", "")))
        {
            // The environment override is read once, in the static constructor; changing the
            // variable later has no effect in the running process.
            var env = Environment.GetEnvironmentVariable("MZ_BUILD_DATE_UTC");
            if (!string.IsNullOrWhiteSpace(env)) dataMeta = env;
        }
        // AssumeUniversal with AdjustToUniversal yields a UTC Kind even when the text has no zone,
        // e.g. "2024-05-01" parses as midnight UTC.
        Estampada = DateTime.TryParse(dataMeta,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var data);
        // Without a parseable date Utc is MinValue, which never exceeds any updatesUntil in the
        // validator's date check.
        Utc = Estampada ? data : DateTime.MinValue;
    }

    /// <summary>
    /// Blank values count as missing and fall back to the default; other values are trimmed.
    /// </summary>
    private static string Ler(Dictionary<string, string> meta, string chave, string padrao)
        => meta.TryGetValue(chave, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : padrao;
}
