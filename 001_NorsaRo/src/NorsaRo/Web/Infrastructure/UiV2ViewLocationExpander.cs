using Microsoft.AspNetCore.Mvc.Razor;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.Web.Infrastructure;

/// <summary>
/// Locates Views/{Controller}/V2/{View}.cshtml when the v2 UI is active
/// (local edition OR cookie mz_ui=v2). Falls back to Views/Shared/V2/{View}.cshtml,
/// then to the default view locations. In classic mode the default locations come first and the V2 ones
/// after them.
/// </summary>
public class UiV2ViewLocationExpander : IViewLocationExpander
{
    public const string CookieName = "mz_ui";
    public const string V2 = "v2";

    /// <summary>
    /// Cookie name for the new interface intro.
    /// </summary>
    public const string IntroCookieName = "mz_ui_intro";

    /// <summary>
    /// The local edition always uses v2, whatever the cookie says.
    /// </summary>
    public static bool IsV2(Microsoft.AspNetCore.Http.HttpContext ctx)
    {
        var edition = ctx.RequestServices?.GetService<IEditionService>();
        if (edition?.IsLocal == true) return true;
        return ctx.Request.Cookies[CookieName] == V2;
    }

    public void PopulateValues(ViewLocationExpanderContext context)
    {
        // The value goes into the view cache key; without it a view found in one mode would be
        // reused in the other.
        context.Values["uimode"] = IsV2(context.ActionContext.HttpContext) ? V2 : "classic";
    }

    public IEnumerable<string> ExpandViewLocations(
        ViewLocationExpanderContext context,
        IEnumerable<string> viewLocations)
    {
        // The V2 locations come before the defaults, so a V2 view wins and a missing one falls
        // back to the normal view; in classic mode they come after, so areas with only V2 views
        // (Metas, Investimentos, IRPF...) still render.
        var v2 = context.Values.TryGetValue("uimode", out var mode) && mode == V2;
        var locais = new[] { "/Views/{1}/V2/{0}.cshtml", "/Views/Shared/V2/{0}.cshtml" };
        return v2 ? locais.Concat(viewLocations) : viewLocations.Concat(locais);
    }
}
