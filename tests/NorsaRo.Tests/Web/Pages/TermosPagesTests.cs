using System.Net;
using Microsoft.EntityFrameworkCore;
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

        // Only the terms are accepted, so the page is shown again with 200 and an error, not a
        // redirect.
        var r = await EnviarAsync(c, "/Termos/Aceitar", "/Termos/Aceitar",
            new() { ["aceitoTermos"] = "true", ["returnUrl"] = "/Settings" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // Decoded because the accented message may be HTML-encoded in the page.
        Assert.Contains("É necessário aceitar ambos os documentos", WebUtility.HtmlDecode(await r.Content.ReadAsStringAsync()));

        r = await EnviarAsync(c, "/Termos/Aceitar", "/Termos/Aceitar",
            new() { ["aceitoTermos"] = "true", ["aceitoPrivacidade"] = "true", ["returnUrl"] = "/Settings" });
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        // Once both documents are accepted, the returnUrl is followed as given.
        Assert.Equal("/Settings", r.Headers.Location!.ToString());
    }

    [Fact]
    public async Task Aceite_automatico_e_pela_pagina_registram_a_plataforma_Web()
    {
        var email = $"t{Guid.NewGuid():N}@teste.com.br";
        await _web.CriarUsuarioAsync(email, "Senha123abc");
        var c = await _web.EntrarAsync(email, "Senha123abc");   // first access: accepted by itself
        Task<string?> Plataforma() => _web.ComBancoAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email).Select(u => u.TermosAceitoPlataforma).FirstAsync());
        Assert.Equal("Web", await Plataforma());

        // Sets an old accepted version and clears the platform, so only accepting through the page
        // can set it again.
        await _web.ComBancoAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email)
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.TermosVersaoAceita, "2000-01-01").SetProperty(x => x.TermosAceitoPlataforma, (string?)null)));
        await EnviarAsync(c, "/Termos/Aceitar", "/Termos/Aceitar", new() { ["aceitoTermos"] = "true", ["aceitoPrivacidade"] = "true" });
        Assert.Equal("Web", await Plataforma());   // was sent as origem / canal_origem, which the API doesn't read
    }
}
