using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.Desktop;
using NorsaRo.Tests.Api;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

/// <summary>As páginas "Como funciona esta tela" que o link de ajuda das telas abre na edição desktop.</summary>
[Collection(WebAppCollection.Name)]
public class AjudaPagesTests
{
    private readonly WebAppFixture _web;
    public AjudaPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Link_de_ajuda_da_tela_no_desktop_abre_a_pagina_dela_que_volta_para_a_tela()
    {
        // A tela como a edição local a mostra: as views leem a edição do IEditionService do pedido.
        using var local = _web.Local();
        var c = await _web.NovoUsuarioEmAsync(local);
        var href = Regex.Match(await PaginaAsync(c, "/Metas"), "class=\"mz-help-link\" href=\"([^\"]+)\"").Groups[1].Value;
        Assert.Equal("/ajuda/metas", href);

        // /ajuda/{slug} só é servido no ambiente Desktop, que grava na pasta de dados do processo: ela volta no fim.
        var pasta = Environment.GetEnvironmentVariable(DesktopEnvironment.DataDirOverrideVar);
        Environment.SetEnvironmentVariable(DesktopEnvironment.DataDirOverrideVar, Path.Combine(ApiFactory.DataDir, "desktop"));
        try
        {
            using var desktop = _web.Web.WithWebHostBuilder(b => b.UseEnvironment("Desktop"));
            var ajuda = await PaginaAsync(desktop.CreateClient(), href);
            Assert.Contains("Nova meta", ajuda);
            var volta = Regex.Match(ajuda, "class=\"voltar\"><a href=\"([^\"]+)\"").Groups[1].Value;
            Assert.Equal("/Metas", volta);
            Assert.Contains(href, await PaginaAsync(c, volta));
        }
        finally { Environment.SetEnvironmentVariable(DesktopEnvironment.DataDirOverrideVar, pasta); }
    }

    [Fact]
    public async Task Link_de_ajuda_da_tela_na_nuvem_abre_a_mesma_pagina()
    {
        var c = await _web.UsuarioAsync();
        var href = Regex.Match(await PaginaAsync(c, "/Metas"), "class=\"mz-help-link\" href=\"([^\"]+)\"").Groups[1].Value;
        Assert.Contains("Nova meta", await PaginaAsync(c, href));
    }
}
