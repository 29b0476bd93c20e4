using System.Diagnostics;
using System.Net.Http.Headers;
using NorsaRo.API.Services.Desktop;
using NorsaRo.Web.Models;
using Microsoft.AspNetCore.Mvc;

namespace NorsaRo.Web.Controllers;

public class HomeController : Controller
{
    // SetUiMode persiste a preferencia de UI na API.
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IEditionService _edition;

    public HomeController(IEditionService edition, IHttpClientFactory? httpClientFactory = null)
    {
        // The factory is optional; when absent SetUiMode skips the API and changes only cookies.
        _httpClientFactory = httpClientFactory!;
        _edition = edition;
    }

    public IActionResult Index()
    {
        // Signed-in users never see the landing page; admins go to their own area first.
        if (User.Identity?.IsAuthenticated == true)
        {
            if (User.IsInRole("Admin"))
            {
                return RedirectToAction("Index", "Admin");
            }
            return RedirectToAction("Index", "Dashboard");
        }

        // Na edicao Local o site nao dispoe de home publica: a conta e o acesso sao feitos no app desktop.
        // A landingpage so' faz sentido na edicao Server.
        if (_edition.IsLocal)
        {
            return RedirectToAction("Login", "Account");
        }

        // Permanent redirect, so browsers may cache it and keep skipping this action.
        return RedirectPermanent("https://www.landing.example/");
    }

    [HttpGet]
    public async System.Threading.Tasks.Task<IActionResult> SetUiMode(string mode, string? returnUrl = null)
    {
        try
        {
            var jwt = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (!string.IsNullOrEmpty(jwt) && _httpClientFactory != null)
            {
                var client = _httpClientFactory.CreateClient("API");
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
                // "v2" grava o flag; qualquer outro valor o remove.
                if (mode == "v2")
                {
                    // The API result is not checked; the cookie below is still set even if saving
                    // the preference fails.
                    await client.PostAsync("api/DriverPreferences/ui_pref_v2", content: null);
                }
                else
                {
                    await client.DeleteAsync("api/DriverPreferences/ui_pref_v2");
                }
            }
        }
        catch { /* falha de API nao deve impedir a troca de UI */ }

        // v2: grava o cookie de modo. Qualquer outro modo: remove o cookie.
        if (mode == "v2")
        {
            // One-year persistent cookie; Lax lets it travel on top-level links coming back to the
            // site.
            Response.Cookies.Append("mz_ui", "v2", new CookieOptions
            {
                Expires = DateTimeOffset.UtcNow.AddYears(1),
                IsEssential = true,
                SameSite = SameSiteMode.Lax
            });
        }
        else
        {
            Response.Cookies.Delete("mz_ui");
        }

        // Recomeca a animacao de entrada do v2.
        Response.Cookies.Append("mz_ui_intro", "1", new CookieOptions
        {
            Expires = DateTimeOffset.UtcNow.AddYears(1),
            IsEssential = true,
            SameSite = SameSiteMode.Lax
        });

        // Only local URLs are followed, so the returnUrl query value cannot send the user to
        // another site.
        if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
        {
            return Redirect(returnUrl);
        }
        return RedirectToAction("Index", "Dashboard");
    }

    public IActionResult Privacy()
    {
        // Removed so the page renders inline in the browser rather than as a download.
        Response.Headers.Remove("Content-Disposition");
        Response.ContentType = "text/html; charset=utf-8";
        return View();
    }

    public IActionResult Terms()
    {
        Response.ContentType = "text/html; charset=utf-8";
        return View();
    }

    public IActionResult Cookies()
    {
        Response.ContentType = "text/html; charset=utf-8";
        return View();
    }

    [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
    public IActionResult Error()
    {
        return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
    }
}
