/*
 * Checks two Profile and Settings behaviours for freshly created users. A name saved through the
 * profile form shows on the profile and on Settings. A credit card does not count toward the
 * plan's account quota shown on Settings.
 */
using System.Net;
using NorsaRo.Tests.Api;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class PerfilPagesTests
{
    private readonly WebAppFixture _web;
    public PerfilPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Nome_alterado_no_perfil_aparece_no_perfil_e_nas_configuracoes()
    {
        var email = $"p{Guid.NewGuid():N}@teste.com.br";
        await _web.CriarUsuarioAsync(email, "Senha123abc");
        var c = await _web.EntrarAsync(email, "Senha123abc");
        var nome = Unico("Marina");

        // A redirect means the update was accepted; its Location leads back to the profile with
        // the success message.
        var r = await EnviarAsync(c, "/Profile", "/Profile/Update",
            new() { ["Nome"] = nome, ["Sobrenome"] = "Souza", ["Email"] = email });
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);

        var perfil = await TextoAsync(c, r.Headers.Location!.ToString());
        Assert.Contains("Perfil atualizado com sucesso", perfil);
        Assert.Contains(nome, perfil);
        // Settings shows the same saved name and the sign-in email.
        var config = await TextoAsync(c, "/Settings");
        Assert.Contains(nome, config);
        Assert.Contains(email, config);
    }

    [Fact]
    public async Task Configuracoes_contam_as_contas_como_o_limite_do_plano()
    {
        var c = await NovoUsuarioAsync(_web);
        await CriarContaAsync(_web, c, Unico("Corrente"));
        // A card (type "R") needs closing and due days; the redirect confirms it was created.
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, "/Contas/Create", "/Contas/Create", new()
            { ["ContaTipo"] = "R", ["ContaDes"] = Unico("Cartão"), ["BancoId"] = ApiFactory.BancoId.ToString(), ["ContaFechamentoFatura"] = "5", ["ContaVencimentoFatura"] = "12" })).StatusCode);

        // The card counts against CartoesMax, not ContasMax (it read "2 de 2" with one bank account left).
        Assert.Matches(@"<dt[^>]*>Contas</dt>\s*<dd[^>]*>1 de ", await PaginaAsync(c, "/Settings"));
    }
}
