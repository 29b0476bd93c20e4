/*
 * Exercises the middleware that gates web requests: pending terms, a required link between the
 * local install and the cloud, a session profile no longer in the registry, and an admin IP
 * allowlist. Each test builds an HttpContext with Requisicao.Criar and only the services that
 * middleware needs. It passes a next delegate that records whether the pipeline continued, then
 * reads the redirect, status, headers or session.
 */
extern alias web;
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorsaRo.API.Services.Desktop;
using web::NorsaRo.Web.Middleware;

namespace NorsaRo.Tests.Web;

/// <summary>
/// The cloud endpoints always report as configured and point both URLs at a test host. Only whether
/// the link is required varies.
/// </summary>
internal sealed class NuvemFixa(bool vinculoObrigatorio) : INuvemEndpoints
{
    public string ApiUrl => "http://nuvem.test";
    public string WebUrl => "http://nuvem.test";
    public bool Configurado => true;
    public bool VinculoObrigatorio => vinculoObrigatorio;
}

/// <summary>
/// A profile registry over a fixed list of ids. The first id is active, an empty list has no active
/// profile, writes do nothing, and IsRegistered checks membership.
/// </summary>
internal sealed class PerfisFixos(params short[] ids) : IProfileRegistry
{
    public IReadOnlyList<ProfileEntry> List() => ids.Select(i => new ProfileEntry { UsuarioId = i, Nome = "P" + i }).ToList();
    public short? ActiveId => ids.Length > 0 ? ids[0] : null;
    public void Register(short usuarioId, string nome) { }
    public void Register(short usuarioId, string nome, Guid? instalacaoPerfilId, string? contaEmail) { }
    public void SetActive(short usuarioId) { }
    public void Remove(short usuarioId) { }
    public bool IsRegistered(short usuarioId) => ids.Contains(usuarioId);
    public void TouchAccess(short usuarioId) { }
}

public class TermosAceiteMiddlewareTests
{
    private static async Task<(HttpContext ctx, bool seguiu)> Rodar(string caminho, bool precisaAceitar)
    {
        // The $$ raw string lets single braces stay JSON while the doubled braces interpolate. The
        // reply has v1 accepted and v2 current.
        var api = new ApiFalsa(new() { ["api/Termos/Status"] = $$"""{"versaoAtual":"v2","versaoAceita":"v1","precisaAceitar":{{(precisaAceitar ? "true" : "false")}}}""" });
        // The request belongs to a signed-in user who carries an AccessToken claim.
        var ctx = Requisicao.Criar(caminho, new ServiceCollection().BuildServiceProvider(), new Claim("AccessToken", "jwt"));
        var seguiu = false;
        // The next delegate only records that the pipeline continued, and ApiFalsa is passed as
        // the InvokeAsync argument.
        await new TermosAceiteMiddleware(_ => { seguiu = true; return Task.CompletedTask; }, NullLogger<TermosAceiteMiddleware>.Instance)
            .InvokeAsync(ctx, api);
        return (ctx, seguiu);
    }

    [Fact]
    public async Task Termos_pendentes_levam_ao_aceite_com_retorno()
    {
        var (ctx, seguiu) = await Rodar("/Contas", precisaAceitar: true);
        Assert.False(seguiu);
        // The current path becomes returnUrl, URL-encoded so "/" turns into %2F.
        Assert.Equal("/Termos/Aceitar?returnUrl=%2FContas", ctx.Response.Headers.Location.ToString());
    }

    [Fact]
    public async Task Termos_aceitos_seguem_e_ficam_na_sessao()
    {
        var (ctx, seguiu) = await Rodar("/Contas", precisaAceitar: false);
        Assert.True(seguiu);
        Assert.Equal("1", ctx.Session.GetString("TermosAceiteOk"));
    }

    [Fact]
    public async Task Paginas_de_conta_nao_sao_barradas()
        => Assert.True((await Rodar("/Account/Logout", precisaAceitar: true)).seguiu);
}

public class VinculoObrigatorioMiddlewareTests
{
    private static async Task<(HttpContext ctx, bool seguiu)> Rodar(string caminho, bool xhr, params short[] perfis)
    {
        // The setup is the local edition with the link required and a registry holding the given
        // ids.
        var servicos = new ServiceCollection()
            .AddSingleton<IEditionService>(new EdicaoFixa(true))
            .AddSingleton<INuvemEndpoints>(new NuvemFixa(true))
            .AddSingleton<IProfileRegistry>(new PerfisFixos(perfis))
            .BuildServiceProvider();
        var ctx = Requisicao.Criar(caminho, servicos);
        // The header marks the request as AJAX.
        if (xhr) ctx.Request.Headers["X-Requested-With"] = "XMLHttpRequest";
        var seguiu = false;
        await new VinculoObrigatorioMiddleware(_ => { seguiu = true; return Task.CompletedTask; }).Invoke(ctx);
        return (ctx, seguiu);
    }

    [Fact]
    public async Task Sem_perfil_vinculado_vai_para_VincularLocal()
        => Assert.Equal("/VincularLocal", (await Rodar("/Dashboard", false)).ctx.Response.Headers.Location.ToString());

    [Fact]
    public async Task Chamada_ajax_sem_vinculo_recebe_409()
    {
        var (ctx, seguiu) = await Rodar("/Dashboard", true);
        Assert.False(seguiu);
        Assert.Equal(StatusCodes.Status409Conflict, ctx.Response.StatusCode);
        // An AJAX call gets a 409 plus this header flag instead of the redirect that a page load
        // receives.
        Assert.Equal("1", ctx.Response.Headers["X-MZ-Precisa-Vincular"].ToString());
    }

    [Fact]
    public async Task Com_perfil_vinculado_segue()
        => Assert.True((await Rodar("/Dashboard", false, 7)).seguiu);
}

public class PerfilDaSessaoMiddlewareTests
{
    [Fact]
    public async Task Perfil_fora_do_registro_sai_e_vai_ao_login()
    {
        // Cookie authentication is registered so that the sign-out has a handler, and logging is
        // added for the authentication services.
        var servicos = new ServiceCollection().AddLogging()
            .AddSingleton<IProfileRegistry>(new PerfisFixos(1))
            .AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie().Services
            .BuildServiceProvider();
        // The session claims user 2 while the registry holds only 1.
        var ctx = Requisicao.Criar("/Dashboard", servicos, new Claim("UsuarioId", "2"));
        var seguiu = false;
        await new PerfilDaSessaoMiddleware(_ => { seguiu = true; return Task.CompletedTask; }, NullLogger<PerfilDaSessaoMiddleware>.Instance)
            .Invoke(ctx, new EdicaoFixa(true));
        Assert.False(seguiu);
        // The return target /Perfis?perfilRemovido=1 is encoded once, with %2F, %3F and %3D.
        Assert.Equal("/Account/Login?returnUrl=%2FPerfis%3FperfilRemovido%3D1", ctx.Response.Headers.Location.ToString());
    }
}

public class AdminIpAllowlistMiddlewareTests
{
    private static async Task<(HttpContext ctx, bool seguiu)> Rodar(string caminho, string ip)
    {
        // The ":0" key is the configuration array syntax, giving a list with the single entry
        // 10.0.0.1.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["AdminAllowlist:Ips:0"] = "10.0.0.1" }).Build();
        var ctx = Requisicao.Criar(caminho, new ServiceCollection().BuildServiceProvider());
        // The test sets the remote address directly because there is no real connection.
        ctx.Connection.RemoteIpAddress = IPAddress.Parse(ip);
        var seguiu = false;
        await new AdminIpAllowlistMiddleware(_ => { seguiu = true; return Task.CompletedTask; }, config, NullLogger<AdminIpAllowlistMiddleware>.Instance)
            .InvokeAsync(ctx);
        return (ctx, seguiu);
    }

    [Fact]
    public async Task Admin_de_ip_fora_da_lista_recebe_403()
    {
        var (ctx, seguiu) = await Rodar("/Admin/Users", "10.0.0.2");
        Assert.False(seguiu);
        Assert.Equal(StatusCodes.Status403Forbidden, ctx.Response.StatusCode);
    }

    [Fact]
    public async Task Admin_de_ip_da_lista_segue_mesmo_mapeado_em_ipv6()
        => Assert.True((await Rodar("/Admin/Users", "::ffff:10.0.0.1")).seguiu);

    [Fact]
    public async Task Caminho_parecido_com_admin_nao_e_filtrado()
        => Assert.True((await Rodar("/AdministradorGeral", "10.0.0.2")).seguiu);
}
