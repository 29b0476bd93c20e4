/*
 * Tests cover admin pages through an admin client. The user list shows a registered user with an
 * edit link. Base categories and banks created through their forms show up in their lists. The
 * bank edit page reflects import formats and a CSV layout stored directly in the database. The
 * settings link to smart categorization is shown only to admins. Training answers with the period
 * posted from the form.
 */
using System.Net;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class AdminPagesTests
{
    private readonly WebAppFixture _web;
    public AdminPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Admin_ve_o_usuario_cadastrado_na_lista_de_usuarios()
    {
        var admin = await _web.AdminAsync();
        await _web.UsuarioAsync();
        var lista = await PaginaAsync(admin, "/Admin/Users");
        // The list must show the e-mail the fixture holds after UsuarioAsync, plus links to the
        // edit page.
        Assert.Contains(_web.UsuarioEmail!, lista);
        Assert.Contains("/Admin/EditUser/", lista);
    }

    [Fact]
    public async Task Categoria_base_criada_pelo_admin_aparece_na_lista()
    {
        var admin = await _web.AdminAsync();
        // Eight hex characters of a Guid make the name unique in the shared list.
        var nome = "Base " + Guid.NewGuid().ToString("N")[..8];
        var r = await EnviarAsync(admin, "/CategoriasBase/Create", "/CategoriasBase/Create",
            new() { ["CategoriaBaseDes"] = nome, ["CategoriaBaseTipo"] = "S", ["Icone"] = "bi-cart", ["CategoriaBaseStatus"] = "true" });
        // A redirect after posting is the sign the create succeeded; a failed form would come back
        // as a page.
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Contains(nome, await PaginaAsync(admin, "/CategoriasBase"));
    }

    [Fact]
    public async Task Banco_criado_pelo_admin_aparece_na_lista()
    {
        var admin = await _web.AdminAsync();
        var nome = "Banco " + Guid.NewGuid().ToString("N")[..8];
        var r = await EnviarAsync(admin, "/Bancos/Create", "/Bancos/Create",
            new() { ["BancoNome"] = nome, ["BancoStatus"] = "true", ["BancoLlmProvider"] = "LOCAL" });
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Contains(nome, await PaginaAsync(admin, "/Bancos"));
    }

    [Fact]
    public async Task Edicao_do_banco_mostra_os_formatos_e_o_layout_csv_gravados()
    {
        // The bank is written directly, and its generated BancoId is read after SaveChangesAsync
        // to open the edit page.
        var bancoId = await _web.ComBancoAsync(async db =>
        {
            var b = new NorsaRo.API.Models.Banco { BancoNome = "Banco " + Guid.NewGuid().ToString("N")[..8], BancoStatus = true };
            // The stored format list "OFX,CSV" should show as the CSV checkbox checked on the edit
            // form.
            b.BancoImportacaos.Add(new NorsaRo.API.Models.BancoImportacao { ContaTipo = "C", Formatos = "OFX,CSV", CsvLayout = "Data;Descrição;Valor" });
            db.Bancos.Add(b);
            await db.SaveChangesAsync();
            return b.BancoId;
        });
        // Razor encodes accented characters as entities, so the HTML is decoded before matching
        // the layout text.
        var html = System.Net.WebUtility.HtmlDecode(await PaginaAsync(await _web.AdminAsync(), $"/Bancos/Edit/{bancoId}"));
        Assert.Contains("id=\"cc_CSV\" checked=\"checked\"", html);
        Assert.Contains("Data;Descrição;Valor</textarea>", html);
    }

    [Fact]
    public async Task Configuracoes_so_levam_o_admin_a_categorizacao_inteligente()
    {
        // As regras e estatísticas que a página lê são só do admin na API.
        Assert.DoesNotContain("/SmartCategorization", await PaginaAsync(await _web.UsuarioAsync(), "/Settings"));
        // The admin's settings page does link to it.
        Assert.Contains("href=\"/SmartCategorization\"", await PaginaAsync(await _web.AdminAsync(), "/Settings"));
    }

    [Fact]
    public async Task Treinar_a_categorizacao_usa_o_periodo_escolhido_na_pagina()
    {
        var r = await EnviarAsync(await _web.AdminAsync(), "/SmartCategorization", "/SmartCategorization/Train", new Dictionary<string, string>
            { ["dataInicio"] = "2025-01-01", ["dataFim"] = "2025-03-31", ["minOccurrences"] = "2" });
        // Dates go in as yyyy-MM-dd and come back as dd/MM/yyyy; Regex.Unescape turns escaped
        // characters in the body back into letters so "Período" can match.
        Assert.Contains("Período: 01/01/2025 a 31/03/2025", System.Text.RegularExpressions.Regex.Unescape(await r.Content.ReadAsStringAsync()));
    }
}
