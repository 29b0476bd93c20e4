/*
 * Posts a contribution and then a full withdrawal to the investment endpoints as JSON. It then
 * reads back the investment account's live movements, in id order, to check their amounts, dates
 * and position. The local Postar helper fails the test, with the response body as the message,
 * whenever success is false.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using static NorsaRo.Tests.Web.Pages.PaginasDados;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class InvestimentosAporteResgatePagesTests
{
    private readonly WebAppFixture _web;
    public InvestimentosAporteResgatePagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Aporte_e_resgate_total_ficam_na_data_informada_e_zeram_o_investimento()
    {
        var c = await NovoUsuarioAsync(_web);
        var nomeCdb = Unico("CDB");
        // Gives the checking account a balance that the contribution is drawn from.
        var corrente = await CriarContaAsync(_web, c, Unico("Corrente"), saldo: "5.000,00");
        var cdb = await CriarContaAsync(_web, c, nomeCdb, tipo: "I");

        // As the investment detail page posts them (Views/Investimentos/V2/Detalhe.cshtml).
        async Task Postar(string acao, object corpo)
        {
            var r = await (await c.PostAsJsonAsync("/Investimentos/" + acao, corpo)).Content.ReadFromJsonAsync<JsonElement>();
            Assert.True(r.GetProperty("success").GetBoolean(), r.ToString());
        }
        await Postar("ProcessarAporte", new { contaOrigemId = corrente, contaDestinoId = cdb, valor = 1000m, data = "2026-03-10", descricao = "Aporte" });
        // The withdrawal figures fit together: gross 1100 is principal 1000 plus yield 100, and
        // net 1080 is gross 1100 minus IR 20 and IOF 0.
        await Postar("ProcessarResgate", new
        {
            contaOrigemId = cdb, contaDestinoId = corrente, valorBrutoSaida = 1100m, valorLiquidoDeposito = 1080m, irDesconto = 20m,
            iofDesconto = 0m, rendimentoBruto = 100m, valorPrincipal = 1000m, data = "2026-06-15", descricao = "Resgate total", isTotal = true
        });

        var movs = await _web.ComBancoAsync(async db =>
        {
            // The owner is looked up through the investment account's name, so the query sees only
            // this user's movements.
            var dono = await db.Conta.Where(x => x.ContaDes == nomeCdb).Select(x => x.UsuarioId).SingleAsync();
            return await db.Movimentacaos.Where(m => m.UsuarioId == dono && m.ContaId == cdb && !m.IsDeleted)
                .OrderBy(m => m.MovimentacaoId).Select(m => new { m.MovimentacaoData, m.MovimentacaoValor, m.MovimentacaoPosicao }).ToListAsync();
        });
        // Contribution, withdrawal leg, gross yield and IR: dated as entered, realized, the investment back to zero.
        Assert.Equal(new[] { 1000m, -1080m, 100m, -20m }, movs.Select(m => m.MovimentacaoValor));
        // The contribution keeps its own posted date, and the three withdrawal rows all take the
        // withdrawal's posted date.
        Assert.Equal(new[] { new DateTime(2026, 3, 10), new DateTime(2026, 6, 15), new DateTime(2026, 6, 15), new DateTime(2026, 6, 15) }, movs.Select(m => m.MovimentacaoData));
        Assert.All(movs, m => Assert.Equal("C", m.MovimentacaoPosicao));
    }
}
