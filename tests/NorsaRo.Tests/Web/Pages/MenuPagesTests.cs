/*
 * Collects every nav and dropdown link from the dashboard and opens each one, following redirects,
 * to catch any area that fails to load. It does this for a user in v2 mode, the same user in
 * classic mode, and the admin. AbrirMenuAsync records each failure with its status, final path and
 * any exception text, so one run reports every broken link at once.
 */
using System.Net;
using System.Text.RegularExpressions;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

/// <summary>Each area linked from the layout's menu opens (V2 and classic mode; the admin's menu too).</summary>
[Collection(WebAppCollection.Name)]
public class MenuPagesTests
{
    private readonly WebAppFixture _web;
    public MenuPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Cada_area_do_menu_abre_em_v2_e_no_modo_classico()
    {
        var c = await PaginasDados.NovoUsuarioAsync(_web); // o primeiro acesso entra no modo v2
        var falhas = await AbrirMenuAsync(c, "v2");
        // Switching to classic changes which links the dashboard lists before the second pass.
        await SeguirAsync(c, await c.GetAsync("/Home/SetUiMode?mode=classic"));
        falhas.AddRange(await AbrirMenuAsync(c, "classic"));
        Assert.True(falhas.Count == 0, string.Join("\n", falhas));
    }

    [Fact]
    public async Task Cada_area_do_menu_do_admin_abre()
    {
        var falhas = await AbrirMenuAsync(await _web.AdminAsync(), "admin");
        Assert.True(falhas.Count == 0, string.Join("\n", falhas));
    }

    private static async Task<List<string>> AbrirMenuAsync(HttpClient c, string modo)
    {
        var menu = Regex.Matches(await PaginaAsync(c, "/Dashboard"), "<a class=\"(?:nav-link|dropdown-item)[^\"]*\" href=\"(/[^\"]*)\"")
            .Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).Where(u => !u.Contains("Logout")).Distinct()
            .OrderBy(u => u.Contains("SetUiMode")).ToList(); // a troca para o v2 por último: o resto abre no modo pedido
        var falhas = new List<string>();
        // Fewer than ten links counts as a failure, so a pass cannot succeed with almost nothing
        // to open.
        if (menu.Count < 10) falhas.Add($"{modo}: menu com {menu.Count} links");
        foreach (var url in menu)
        {
            var r = await SeguirAsync(c, await c.GetAsync(url));
            var html = await r.Content.ReadAsStringAsync();
            // An error page can still answer 200, so the body is also searched for the
            // unhandled-exception text.
            if (r.StatusCode != HttpStatusCode.OK || html.Contains("An unhandled exception occurred"))
                falhas.Add($"{modo} {url} -> {(int)r.StatusCode} {r.RequestMessage?.RequestUri?.PathAndQuery} "
                    + Regex.Match(WebUtility.HtmlDecode(html), "(?s)(InvalidOperationException|Exception)[^<]{0,300}").Value);
        }
        // Opening the SetUiMode links last can leave the user in v2, so every pass except the v2
        // one resets the mode to classic.
        if (modo != "v2") await SeguirAsync(c, await c.GetAsync("/Home/SetUiMode?mode=classic"));
        return falhas;
    }
}
