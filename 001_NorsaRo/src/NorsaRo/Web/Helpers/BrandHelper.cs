using Microsoft.AspNetCore.Http;

namespace NorsaRo.Web.Helpers;

/// <summary>
/// Resolves the active branding for the request, also reading the `?brand=wellavik`
/// query string. The default brand is WellaVik. Result is cached in
/// HttpContext.Items so all callers in a request share the same value.
/// </summary>
public static class BrandHelper
{
    private const string WellaVikKey = "wellavik";
    private const string DefaultName   = "WellaVik";
    private const string WellaVikName = "WellaVik";
    /// <summary>
    /// The Items key gives one resolution per request; a non-string value under it is ignored and
    /// resolved again.
    /// </summary>
    private const string CacheKey      = "__brand_resolved";

    private const string WellaVikBaseUrl = "https://wellavik.example";

    /// <summary>Public brand display name for the request.</summary>
    public static string GetBrandName(this HttpContext ctx)
    {
        // A null context gives the default brand and nothing is cached.
        if (ctx == null) return DefaultName;
        if (ctx.Items.TryGetValue(CacheKey, out var cached) && cached is string s) return s;

        var name = DefaultName;
        try
        {
            // A query with "brand" repeated turns into a comma-joined string that will not match
            // the key.
            var raw = ctx.Request?.Query["brand"].ToString();
            if (string.Equals(raw, WellaVikKey, StringComparison.OrdinalIgnoreCase))
                name = WellaVikName;
        }
        catch
        {
            // Defensive: any access error falls through to the default brand.
        }

        ctx.Items[CacheKey] = name;
        return name;
    }

    /// <summary>Returns the `?brand=&lt;key&gt;` query suffix to thread the active brand into links.</summary>
    public static string GetBrandQuery(this HttpContext ctx)
    {
        // DefaultName and WellaVikName are the same text, so this compares equal for every
        // non-null context, even without the query.
        return ctx?.GetBrandName() == WellaVikName ? $"?brand={WellaVikKey}" : string.Empty;
    }

    /// <summary>Brand-aware Terms of Service URL.</summary>
    public static string GetTermsUrl(this HttpContext ctx)
    {
        // Same comparison as above: every non-null context gets the external URL.
        return ctx?.GetBrandName() == WellaVikName
            ? $"{WellaVikBaseUrl}/terms"
            : "/Home/Terms";
    }

    /// <summary>Brand-aware Privacy Policy URL.</summary>
    public static string GetPrivacyUrl(this HttpContext ctx)
    {
        return ctx?.GetBrandName() == WellaVikName
            ? $"{WellaVikBaseUrl}/privacy"
            : "/Home/Privacy";
    }
}
