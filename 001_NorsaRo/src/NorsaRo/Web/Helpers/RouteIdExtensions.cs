/*
 * Formats numeric ids as culture-invariant strings for URLs, so decimals never use a comma
 * separator or carry trailing zeros.
 */
using System.Globalization;

namespace NorsaRo.Web.Helpers;

public static class RouteIdExtensions
{
    /// <summary>
    /// 12.500m gives "12.5" and 42.0m gives "42"; beyond eleven decimal places the value is
    /// rounded.
    /// </summary>
    public static string RouteId(this decimal id) =>
        id.ToString("0.###########", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null id gives an empty string.
    /// </summary>
    public static string RouteId(this decimal? id) =>
        id.HasValue ? id.Value.RouteId() : string.Empty;

    public static string RouteId(this int id) =>
        id.ToString(CultureInfo.InvariantCulture);

    public static string RouteId(this short id) =>
        id.ToString(CultureInfo.InvariantCulture);

    public static string RouteId(this long id) =>
        id.ToString(CultureInfo.InvariantCulture);
}
