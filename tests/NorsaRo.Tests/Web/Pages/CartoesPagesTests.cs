/*
 * Tests cover credit cards, created as accounts of type R through the account form. A new card
 * shows on /Cartoes, and its invoice opens and shows a category name when only the category id is
 * stored. A payment typed with a decimal comma records that amount. The Local edition, wired to an
 * API copy that also runs as Local, accepts a second card. A card without a closing day gets the
 * API's message back in both the full form and the quick launch. Links and form actions are
 * scraped from the rendered HTML with regexes.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.Desktop;
using NorsaRo.Tests.Api;
using System.Net;
using System.Text.RegularExpressions;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class CartoesPagesTests
{
    private readonly WebAppFixture _web;
    public CartoesPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Cartao_criado_aparece_em_cartoes_e_abre_a_fatura()
    {
        var c = await _web.UsuarioAsync();
        var nome = "Visa " + Guid.NewGuid().ToString("N")[..8];

        var r = await EnviarAsync(c, "/Contas/Create?tipo=R", "/Contas/Create", new()
        {
            ["ContaTipo"] = "R", ["ContaDes"] = nome, ["BancoId"] = ApiFactory.BancoId.ToString(), ["ContaSaldoInicial"] = "0",
            ["ContaFechamentoFatura"] = "10", ["ContaVencimentoFatura"] = "20", ["ContaLimite"] = "5000", ["ContaCartaoFinalnum"] = "4321",
        });
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);

        var cartoes = await PaginaAsync(c, "/Cartoes");
        Assert.Contains(nome, cartoes);

        // Takes the href of the "Ver fatura" link; the invoice path starts with the card's id.
        var link = Regex.Match(cartoes, "href=\"(/Cartoes/Fatura/[^\"]+)\"[^>]*>Ver fatura").Groups[1].Value;
        // Uma compra de hoje com só o id da categoria (como o app e a API a gravam) aparece com o nome dela.
        var categoria = Unico("Restaurantes");
        var jantar = Unico("Jantar");
        // The card id is parsed from the digits after /Cartoes/Fatura/ to launch a 90,00 expense
        // on that card.
        await LancarDespesaAsync(c, short.Parse(Regex.Match(link, @"/Cartoes/Fatura/(\d+)").Groups[1].Value), await CriarCategoriaAsync(_web, c, categoria), jantar, "90,00");
        // Blanking the category text leaves only the category id on the row, yet the invoice must
        // still show the category's name.
        await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.MovimentacaoDesc == jantar).ExecuteUpdateAsync(u => u.SetProperty(m => m.MovimentacaoCategoria, "")));
        // The link is HTML-decoded because its query ampersands are rendered as entities.
        var fatura = await TextoAsync(c, WebUtility.HtmlDecode(link));
        Assert.Contains("Pagar fatura", fatura);
        Assert.Contains($"<td>{categoria}</td>", fatura);
    }
    [Fact]
    public async Task Pagamento_da_fatura_digitado_com_virgula_registra_o_valor_digitado()
    {
        var c = await NovoUsuarioAsync(_web);
        var nome = Unico("Master");
        // A checking account with balance is created so the payment form has an origin account to
        // choose.
        await CriarContaAsync(_web, c, Unico("Corrente"), saldo: "1000");
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, "/Contas/Create?tipo=R", "/Contas/Create", new()
        {
            ["ContaTipo"] = "R", ["ContaDes"] = nome, ["BancoId"] = ApiFactory.BancoId.ToString(), ["ContaSaldoInicial"] = "0",
            ["ContaFechamentoFatura"] = "10", ["ContaVencimentoFatura"] = "20", ["ContaLimite"] = "5000",
        })).StatusCode);
        var cartoes = await PaginaAsync(c, "/Cartoes");
        var link = WebUtility.HtmlDecode(Regex.Match(cartoes, "href=\"(/Cartoes/Fatura/[^\"]+)\"[^>]*>Ver fatura").Groups[1].Value);
        var fatura = await PaginaAsync(c, link);
        // The payment form's action is scraped from the invoice page and decoded like the link.
        var acao = WebUtility.HtmlDecode(Regex.Match(fatura, "<form[^>]*action=\"(/Cartoes/Pagar[^\"]+)\"").Groups[1].Value);
        // The value of the first option in the origin-account list is used.
        var origem = Regex.Match(fatura, "<select[^>]*name=\"ContaOrigemId\"[^>]*>\\s*<option value=\"(\\d+)\"").Groups[1].Value;
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, link, acao, new()
        {
            ["ContaOrigemId"] = origem, ["DataPagamento"] = DateTime.Today.ToString("yyyy-MM-dd"), ["ValorPagamento"] = "90,00", ["OwnerUsuarioId"] = "0",
        })).StatusCode);
        var paga = WebUtility.HtmlDecode(await PaginaAsync(c, link));
        Assert.Matches("Paga em [^<]*90,00", paga);
        // 9.000,00 is what 90,00 would become if the comma were read as a group separator.
        Assert.DoesNotContain("9.000,00", paga);
    }

    [Fact]
    public async Task Na_edicao_local_o_segundo_cartao_e_criado()
    {
        // A edição Local não tem a área Premium: cartões sem limite, como a API do desktop (edição Local) os aceita.
        var edicao = new EditionService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Edition"] = "Local" }).Build(), new CloudAiModeStore());
        // A copy of the API whose edition service says Local.
        using var api = _web.Api.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<IEditionService>(edicao)));
        // The Local Web app's "API" HttpClient goes to that in-memory API through its test server
        // handler.
        using var local = _web.Local(s => s.AddHttpClient("API").ConfigurePrimaryHttpMessageHandler(() => api.Server.CreateHandler()));
        var c = await _web.NovoUsuarioEmAsync(local);
        foreach (var nome in new[] { Unico("Visa"), Unico("Master") })
        {
            var r = await EnviarAsync(c, "/Contas/Create?tipo=R", "/Contas/Create", new()
            {
                ["ContaTipo"] = "R", ["ContaDes"] = nome, ["BancoId"] = ApiFactory.BancoId.ToString(), ["ContaSaldoInicial"] = "0",
                ["ContaFechamentoFatura"] = "10", ["ContaVencimentoFatura"] = "20", ["ContaLimite"] = "5000",
            });
            // Both cards must redirect to /Contas, so the second one is not refused.
            Assert.Equal("/Contas", r.Headers.Location?.ToString());
        }
    }

    [Fact]
    public async Task Lancar_em_cartao_sem_fechamento_mostra_a_mensagem_da_API()
    {
        var c = await NovoUsuarioAsync(_web);
        var cartao = Unico("Elo");
        // This card is created without closing or due days.
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, "/Contas/Create?tipo=R", "/Contas/Create", new()
            { ["ContaTipo"] = "R", ["ContaDes"] = cartao, ["BancoId"] = ApiFactory.BancoId.ToString(), ["ContaSaldoInicial"] = "0" })).StatusCode);
        var cartaoId = await _web.ComBancoAsync(db => db.Conta.Where(x => x.ContaDes == cartao).Select(x => x.ContaId).SingleAsync());
        var categoria = await CriarCategoriaAsync(_web, c, Unico("Livros"));
        var r = await EnviarAsync(c, "/Movimentacoes/Create?tipoForca=despesa", "/Movimentacoes/Create", new()
        {
            ["TipoMovimentacao"] = "S", ["MovimentacaoDesc"] = Unico("Livro"), ["MovimentacaoValor"] = "50,00", ["MovimentacaoData"] = DateTime.Today.ToString("yyyy-MM-dd"),
            ["ContaId"] = cartaoId.ToString(), ["CategoriaId"] = categoria.ToString(), ["MovimentacaoParcTot"] = "1", ["OwnerUsuarioId"] = "0",
        });
        // A API (428) diz qual cartão precisa do dia de fechamento, no formulário e no lançamento rápido.
        Assert.Contains($"Informe o dia de fechamento da fatura do cartão \"{cartao}\"", WebUtility.HtmlDecode(await r.Content.ReadAsStringAsync()));
        var rapido = new HttpRequestMessage(HttpMethod.Post, "/Movimentacoes/ArcadeLaunch")
        { Content = JsonContent.Create(new { Mode = "despesa", Valor = 50m, Data = DateTime.Today.ToString("yyyy-MM-dd"), ContaId = cartaoId, CategoriaId = categoria, Descricao = "Livro" }) };
        // The quick launch endpoint needs the antiforgery token from the Arcade page.
        rapido.Headers.Add("RequestVerificationToken", Token(await PaginaAsync(c, "/Movimentacoes/Arcade")));
        // The quick launch answer must name the card as well.
        Assert.Contains(cartao, await (await c.SendAsync(rapido)).Content.ReadAsStringAsync());
    }
}
