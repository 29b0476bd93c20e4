using System.Net;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class MovimentacoesPagesTests
{
    private readonly WebAppFixture _web;
    public MovimentacoesPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Lancamento_e_transferencia_pelos_formularios_aparecem_na_lista()
    {
        var c = await NovoUsuarioAsync(_web);
        var corrente = await CriarContaAsync(_web, c, Unico("Corrente"));
        var poupanca = await CriarContaAsync(_web, c, Unico("Poupança"));
        var mercado = await CriarCategoriaAsync(_web, c, Unico("Mercado"));

        var feira = Unico("Feira");
        var destino = await LancarDespesaAsync(c, corrente, mercado, feira, "45,90");
        var lista = await TextoAsync(c, destino);
        Assert.Contains(feira, lista);
        Assert.Contains("-45,90", lista);

        var reserva = Unico("Reserva");
        var r = await EnviarAsync(c, "/Movimentacoes/Transferencia", "/Movimentacoes/Transferencia", new()
        {
            ["ContaOrigemId"] = corrente.ToString(),
            ["ContaDestinoId"] = poupanca.ToString(),
            ["Valor"] = "300.00",
            ["DataTransferencia"] = DateTime.Today.ToString("yyyy-MM-dd"),
            ["Descricao"] = reserva,
            ["NumeroParcelas"] = "1",
        });
        Assert.True(r.StatusCode == HttpStatusCode.Redirect, await r.Content.ReadAsStringAsync());
        lista = await TextoAsync(c, r.Headers.Location!.ToString());
        Assert.Contains(reserva, lista);
        Assert.Contains("Transferência criada com sucesso", lista);
    }
}
