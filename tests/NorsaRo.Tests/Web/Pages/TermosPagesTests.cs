using System.Net;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class TermosPagesTests
{
    private readonly WebAppFixture _web;
    public TermosPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Aceite_exige_os_dois_documentos_e_depois_volta_ao_destino()
    {
        var c = await _web.UsuarioAsync();

        var r = await EnviarAsync(c, "/Termos/Aceitar", "/Termos/Aceitar",
            new() { ["aceitoTermos"] = "true", ["returnUrl"] = "/Settings" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Contains("É necessário aceitar ambos os documentos", WebUtility.HtmlDecode(await r.Content.ReadAsStringAsync()));

        r = await EnviarAsync(c, "/Termos/Aceitar", "/Termos/Aceitar",
            new() { ["aceitoTermos"] = "true", ["aceitoPrivacidade"] = "true", ["returnUrl"] = "/Settings" });
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Equal("/Settings", r.Headers.Location!.ToString());
    }
}
