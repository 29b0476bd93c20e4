extern alias web;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.Desktop;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

/// <summary>A tela Perfis da edição local, com a lista de perfis que a API do desktop devolve.</summary>
[Collection(WebAppCollection.Name)]
public class PerfisPagesTests
{
    private readonly WebAppFixture _web;
    public PerfisPagesTests(WebAppFixture web) => _web = web;

    /// <summary>Responde os endpoints api/Desktop/* como a API do desktop; o resto segue para a API em memória.</summary>
    private sealed class ApiDesktop(HttpMessageHandler resto, List<string>? vinculo = null) : DelegatingHandler(resto)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct) =>
            vinculo != null && req.RequestUri!.AbsolutePath.StartsWith("/api/Desktop/vinculo/")
                ? Guardar(req, vinculo)
            : req.RequestUri!.AbsolutePath == "/api/Desktop/profile/list"
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent("""{"ativoId":2,"perfis":[{"usuarioId":1,"nome":"Ana","criadoEm":"2026-01-01T00:00:00Z"},{"usuarioId":2,"nome":"Bruno","criadoEm":"2026-01-01T00:00:00Z"}]}""", Encoding.UTF8, "application/json")
                })
                : req.RequestUri.AbsolutePath == "/api/Desktop/profile/32000"
                    ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("""{"mensagem":"Digite o nome do perfil exatamente como aparece."}""", Encoding.UTF8, "application/json") })
                : req.RequestUri.AbsolutePath.StartsWith("/api/Desktop/")
                    ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound))
                    : base.SendAsync(req, ct);
    }

    private static async Task<HttpResponseMessage> Guardar(HttpRequestMessage req, List<string> corpos)
    {
        corpos.Add(await req.Content!.ReadAsStringAsync());
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"status":"pendente"}""", Encoding.UTF8, "application/json") };
    }

    private WebApplicationFactory<web::Program> Local(List<string>? vinculo = null) =>
        _web.Local(s => s.AddHttpClient("API").ConfigurePrimaryHttpMessageHandler(() => new ApiDesktop(_web.Api.Server.CreateHandler(), vinculo)));

    [Fact]
    public async Task Perfil_em_uso_aparece_marcado_e_sem_Entrar()
    {
        using var local = Local();
        var c = await _web.NovoUsuarioEmAsync(local);

        // Sem a barra de menus do macOS (Trocar de perfil…), a tela se abre pelo menu do usuário.
        Assert.Contains("href=\"/Perfis\"", await PaginaAsync(c, "/Settings"));
        var html = await PaginaAsync(c, "/Perfis");
        Assert.Matches(new Regex("Bruno</strong>\\s*<span class=\"badge bg-success ms-1\">Em uso"), html);
        // Só o outro perfil tem "Entrar" (o formulário oculto do fluxo de vínculo é o outro Trocar).
        Assert.Single(Regex.Matches(html, "name=\"id\" value=\"1\" />\\s*<button type=\"submit\" class=\"btn btn-sm btn-dark\">Entrar"));
        Assert.DoesNotMatch(new Regex("name=\"id\" value=\"2\" />\\s*<button type=\"submit\" class=\"btn btn-sm btn-dark\">Entrar"), html);
    }

    [Fact]
    public async Task Apagar_recusado_mostra_a_mensagem_da_API()
    {
        using var local = Local();
        var c = await _web.NovoUsuarioEmAsync(local);
        var r = await SeguirAsync(c, await EnviarAsync(c, "/Perfis", "/Perfis/Apagar", new() { ["id"] = "32000", ["confirmarNome"] = "Outro" }));
        Assert.Contains("Digite o nome do perfil exatamente como aparece.", WebUtility.HtmlDecode(await r.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task Vincular_liga_o_perfil_ativo_sem_criar_outro()
    {
        var corpos = new List<string>();
        using var local = Local(corpos);
        var c = await _web.NovoUsuarioEmAsync(local);
        await EnviarAsync(c, "/Perfis", "/Perfis/VincularStart", new());
        await EnviarAsync(c, "/Perfis", "/Perfis/VincularPoll", new() { ["codigo"] = "ABCD-EFGH" });
        Assert.Equal(2, corpos.Count);
        // The API reads VincularRequest (CriarPerfil defaults to true: a new profile from the cloud).
        Assert.All(corpos, b => Assert.False(System.Text.Json.JsonSerializer.Deserialize<NorsaRo.API.Controllers.VincularRequest>(b, System.Text.Json.JsonSerializerOptions.Web)!.CriarPerfil));
    }

    [Fact]
    public async Task VincularLocal_le_a_resposta_do_poll_com_os_nomes_da_API()
    {
        // VincularLocal is Local-only: the controller convention reads the edition from the settings, as the desktop starts the Web.
        using var local = _web.Web.WithWebHostBuilder(b => b.UseEnvironment("Desktop").UseSetting("Edition", "Local"));
        string html;
        try { html = await PaginaAsync(_web.NovoNavegador(local), "/VincularLocal"); }
        finally { web::NorsaRo.Web.Helpers.PremiumHelper.IsLocalEdition = false; }
        // DesktopVinculoController's poll answers status ("vinculado"/"erro"), apagouDados, linhasGravadas and erro.
        Assert.Contains("if (d.status === 'vinculado') {", html);
        Assert.Contains("d.apagouDados", html);
        Assert.Contains("(d.linhasGravadas || 0)", html);
        Assert.Contains("diz(d.erro ||", html);
        Assert.DoesNotContain("d.situacao", html);
    }

    /// <summary>The desktop API's vinculo/disponivel and vinculo/estado of a linked profile.</summary>
    private sealed class Vinculado(HttpMessageHandler resto) : DelegatingHandler(resto)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct) =>
            req.RequestUri!.AbsolutePath switch
            {
                "/api/Desktop/vinculo/disponivel" => Json("""{"configurado":true}"""),
                "/api/Desktop/vinculo/estado" => Json("""{"vinculado":true,"email":"ana@exemplo.com.br","direitos":{"plano":"TRIAL","openFinanceMax":1},"direitosAtualizadosEm":"2026-12-14T04:00:00Z"}"""),
                _ => base.SendAsync(req, ct)
            };

        private static Task<HttpResponseMessage> Json(string corpo) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(corpo, Encoding.UTF8, "application/json") });
    }

    [Fact]
    public async Task Configuracoes_mostram_o_dia_dos_direitos_no_fuso_do_app()
    {
        using var local = _web.Local(s => s.AddHttpClient("API").ConfigurePrimaryHttpMessageHandler(() => new Vinculado(_web.Api.Server.CreateHandler())));
        var c = await _web.NovoUsuarioEmAsync(local);
        web::NorsaRo.Web.Helpers.PremiumHelper.IsLocalEdition = true;
        string html;
        try { html = await PaginaAsync(c, "/Settings"); }
        finally { web::NorsaRo.Web.Helpers.PremiumHelper.IsLocalEdition = false; }
        // 04:00 UTC on the 14th is 01:00 in Brasília (the app's zone, TZ in the README), still the 14th.
        Assert.Contains("atualizado em 14/12/2026", html);
    }
}
