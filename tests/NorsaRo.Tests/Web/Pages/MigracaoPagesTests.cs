/*
 * Uploads a small semicolon-separated CSV statement through the migration page's multipart form,
 * then checks that the file name shows in the page's import list.
 */
using System.Net.Http.Headers;
using System.Text;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class MigracaoPagesTests
{
    private readonly WebAppFixture _web;
    public MigracaoPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Planilha_enviada_pela_pagina_aparece_entre_as_importacoes()
    {
        var c = await _web.UsuarioAsync();
        // The antiforgery token is read from the page and added as a form field, because the
        // multipart body is built by hand.
        var token = Token(await PaginaAsync(c, "/Migracao"));
        // A unique file name means the list check can only match this upload.
        var arquivo = $"extrato-{Guid.NewGuid():N}.csv";

        var form = new MultipartFormDataContent
        {
            { new StringContent(token), "__RequestVerificationToken" },
        };
        var csv = new ByteArrayContent(Encoding.UTF8.GetBytes("Data;Descrição;Valor;Conta;Categoria\n05/01/2026;Padaria;-12,50;Carteira;Alimentação\n"));
        csv.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
        form.Add(csv, "file", arquivo);
        var r = await c.PostAsync("/Migracao/Upload", form);
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode} {await r.Content.ReadAsStringAsync()}");

        Assert.Contains(arquivo, await TextoAsync(c, "/Migracao"));
    }
}
