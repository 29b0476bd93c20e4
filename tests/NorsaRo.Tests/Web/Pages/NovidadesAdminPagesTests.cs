/*
 * Admin tests for announcements. Creating one through the admin form must redirect to a list that
 * shows a success message and the new title. The stats page must count views and action clicks
 * that are seeded directly in the database.
 */
using Microsoft.EntityFrameworkCore;
using System.Net;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class NovidadesAdminPagesTests
{
    private readonly WebAppFixture _web;
    public NovidadesAdminPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Anuncio_criado_pelo_admin_aparece_na_lista()
    {
        var admin = await _web.AdminAsync();
        var titulo = Unico("Novidade");

        var r = await EnviarAsync(admin, "/NovidadesAdmin/Create", "/NovidadesAdmin/Create", new()
        {
            ["Titulo"] = titulo,
            ["DescricaoCurta"] = "Resumo",
            ["Ordem"] = "1",
            ["Ativo"] = "true",
            ["ExibirWeb"] = "true",
            ["ExibirParaTodos"] = "true",
        });
        // The response body is included in the message, so a validation failure that re-renders
        // the form shows why.
        Assert.True(r.StatusCode == HttpStatusCode.Redirect, await r.Content.ReadAsStringAsync());

        // The client returned the 302 instead of following it, so the Location header is requested
        // explicitly.
        var lista = await TextoAsync(admin, r.Headers.Location!.ToString());
        Assert.Contains("Anúncio criado com sucesso", lista);
        Assert.Contains(titulo, lista);
    }

    [Fact]
    public async Task Estatisticas_mostram_os_cliques_no_botao()
    {
        var admin = await _web.AdminAsync();
        // This makes sure at least two users exist, so Take(2) returns two ids and us[1] is valid.
        await _web.UsuarioAsync();
        var titulo = Unico("Novidade");
        await EnviarAsync(admin, "/NovidadesAdmin/Create", "/NovidadesAdmin/Create", new()
        {
            ["Titulo"] = titulo, ["DescricaoCurta"] = "Resumo", ["Ordem"] = "1",
            ["Ativo"] = "true", ["ExibirWeb"] = "true", ["ExibirParaTodos"] = "true",
        });
        var id = await _web.ComBancoAsync(async db =>
        {
            var a = await db.NovidadeAnuncios.Where(x => x.Titulo == titulo).Select(x => x.NovidadeAnuncioId).SingleAsync();
            var us = await db.Usuarios.Select(u => u.UsuarioId).Take(2).ToListAsync();
            db.NovidadeVisualizacoes.Add(new() { UsuarioId = us[0], NovidadeAnuncioId = a, DataVisualizacao = DateTime.Now, CliqueAcao = true });
            db.NovidadeVisualizacoes.Add(new() { UsuarioId = us[1], NovidadeAnuncioId = a, DataVisualizacao = DateTime.Now, CliqueAcao = false });
            await db.SaveChangesAsync();
            return a;
        });

        var html = await TextoAsync(admin, $"/NovidadesAdmin/Stats/{id}");
        // One card shows 2 (both views) and another shows 1 (the single view with CliqueAcao
        // true).
        Assert.Contains("fs-3 fw-bold\">2</div>", html);
        Assert.Contains("fs-3 fw-bold\">1</div>", html);
    }
}
