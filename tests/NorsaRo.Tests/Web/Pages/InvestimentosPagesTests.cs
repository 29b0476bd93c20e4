using Microsoft.EntityFrameworkCore;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class InvestimentosPagesTests
{
    private readonly WebAppFixture _web;
    public InvestimentosPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Carteira_vazia_e_depois_com_o_investimento_cadastrado()
    {
        var c = await NovoUsuarioAsync(_web);
        Assert.Contains("ainda não tem investimentos", await TextoAsync(c, "/InvestimentosV2"));

        var cdb = Unico("CDB");
        var id = await CriarContaAsync(_web, c, cdb, tipo: "I", saldo: "1.000,00");

        var carteira = await TextoAsync(c, "/InvestimentosV2");
        Assert.Contains(cdb, carteira);
        Assert.Contains("1.000,00", carteira);
        Assert.Contains(cdb, await TextoAsync(c, $"/InvestimentosV2/Detalhe/{id}"));
    }
}
