/*
 * Exercises the /Ofx JSON actions (upload, quick reconcile, discard, invoice payment) and the
 * reversal of an invoice payment on the card invoice page. Each test signs in a fresh user and
 * creates a current account with an account number. It reads an antiforgery token from the
 * Reconciliation page and uploads a hand-built OFX statement through EnviarOfxAsync. Ids from the
 * JSON replies go back to the reconcile actions through PostarJsonAsync. Results are checked in
 * later replies and in the API database through the fixture's ComBancoAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.Tests.Api;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

/// <summary>As ações /Ofx/* (importação e conciliação pela API) e a reversão do pagamento de fatura.</summary>
[Collection(WebAppCollection.Name)]
public class OfxPagesTests
{
    /// <summary>
    /// Collection fixture shared by every class in WebAppCollection; it hosts the Web and API apps
    /// and gives database access.
    /// </summary>
    private readonly WebAppFixture _web;
    public OfxPagesTests(WebAppFixture web) => _web = web;

    /// <summary>
    /// Creates a current ("C") account with the given number through the Contas/Create form, then
    /// reads its id back by its description. Only a redirect counts as success; anything else fails
    /// before the lookup.
    /// </summary>
    private async Task<short> ContaComNumeroAsync(HttpClient c, string numero)
    {
        // Unico appends eight hex digits of a new Guid, so SingleAsync finds exactly this account
        // in the shared database.
        var nome = Unico("Corrente");
        var r = await EnviarAsync(c, "/Contas/Create", "/Contas/Create", new()
        {
            ["ContaTipo"] = "C", ["ContaDes"] = nome, ["BancoId"] = ApiFactory.BancoId.ToString(), ["ContaSaldoInicial"] = "0", ["ContaNum"] = numero,
        });
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        // SingleAsync throws on zero or several matches, so a duplicate description fails the test
        // here.
        return await _web.ComBancoAsync(db => db.Conta.Where(x => x.ContaDes == nome).Select(x => x.ContaId).SingleAsync());
    }

    /// <summary>
    /// Builds a minimal SGML OFX statement with one DEBIT entry per (valor, memo) pair, all dated
    /// today, and uploads it as multipart. It returns the parsed JSON reply.
    /// </summary>
    private static async Task<JsonElement> EnviarOfxAsync(HttpClient c, string token, string acctId, params (decimal valor, string memo)[] linhas)
    {
        var hoje = DateTime.Today.ToString("yyyyMMdd");
        // ACCTID is the account number with the dash removed: the first test sends 123456 and
        // expects the import on account 12345-6. Amounts use the invariant culture so -42.5 keeps
        // its dot on any machine, and each FITID is a new Guid.
        var ofx = "OFXHEADER:100\nDATA:OFXSGML\nVERSION:102\n\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>BRL" +
                  $"<BANKACCTFROM><BANKID>001<ACCTID>{acctId}<ACCTTYPE>CHECKING</BANKACCTFROM><BANKTRANLIST>" +
                  string.Concat(linhas.Select(l => $"<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>{hoje}<TRNAMT>{l.valor.ToString(System.Globalization.CultureInfo.InvariantCulture)}<FITID>{Guid.NewGuid():N}<MEMO>{l.memo}</STMTTRN>")) +
                  "</BANKTRANLIST></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>";
        var arquivo = new ByteArrayContent(Encoding.Latin1.GetBytes(ofx));
        arquivo.Headers.ContentType = new MediaTypeHeaderValue("application/x-ofx");
        // The token travels as the __RequestVerificationToken form field and the file under the
        // field name ofxFile.
        var form = new MultipartFormDataContent { { new StringContent(token), "__RequestVerificationToken" }, { arquivo, "ofxFile", "extrato.ofx" } };
        var r = await c.PostAsync("/Ofx/Upload", form);
        var corpo = await r.Content.ReadAsStringAsync();
        // The body is the assertion message, so a failed upload shows the server's reply.
        Assert.True(r.StatusCode == HttpStatusCode.OK, corpo);
        return JsonDocument.Parse(corpo).RootElement;
    }

    /// <summary>
    /// Posts an object as JSON with the antiforgery token in the RequestVerificationToken header,
    /// because a JSON body carries no form field. It requires 200 and returns the parsed reply.
    /// </summary>
    private static async Task<JsonElement> PostarJsonAsync(HttpClient c, string token, string url, object corpo)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(corpo) };
        req.Headers.Add("RequestVerificationToken", token);
        req.Headers.Accept.ParseAdd("application/json");
        var r = await c.SendAsync(req);
        var texto = await r.Content.ReadAsStringAsync();
        Assert.True(r.StatusCode == HttpStatusCode.OK, texto);
        return JsonDocument.Parse(texto).RootElement;
    }

    [Fact]
    public async Task Extrato_vai_para_a_conta_do_seu_numero_e_sai_da_caixa_lancado_ou_descartado()
    {
        var c = await NovoUsuarioAsync(_web);
        var conta = await ContaComNumeroAsync(c, "12345-6");
        var categoria = await CriarCategoriaAsync(_web, c, Unico("Mercado"));
        // One token, read once, serves every post in this test.
        var token = Token(await PaginaAsync(c, "/Reconciliation"));

        // Two debits go to ACCTID 123456, which matches account 12345-6 created above.
        var imp = await EnviarOfxAsync(c, token, "123456", (-42.5m, "PADARIA"), (-10m, "TARIFA"));
        Assert.Equal(2, imp.GetProperty("totalTransactions").GetInt32());
        var importId = imp.GetProperty("ofxImportId").GetInt32();
        // The import's ContaId must be the account whose number matches the statement.
        Assert.Equal(conta, await _web.ComBancoAsync(db => db.OfxImports.Where(i => i.OfxImportId == importId).Select(i => i.ContaId).SingleAsync()));

        // Inbox entries are keyed by memo, falling back to description when the memo is empty, so
        // they can be fetched as caixa["PADARIA"] and caixa["TARIFA"]; ToDictionary throws on a
        // repeated key.
        var caixa = (await JsonDocument.ParseAsync(await c.GetStreamAsync("/Ofx/Inbox"))).RootElement.EnumerateArray()
            .ToDictionary(t => t.GetProperty("memo").GetString() is { Length: > 0 } m ? m : t.GetProperty("description").GetString()!, t => t.GetProperty("ofxTransactionPk").GetInt32());
        Assert.Equal(2, caixa.Count);

        // Quick reconcile with a category turns the PADARIA entry into a movement, and discard
        // removes TARIFA with a reason.
        Assert.True((await PostarJsonAsync(c, token, "/Ofx/QuickReconcile", new { ofxTransactionId = caixa["PADARIA"], categoriaId = categoria })).GetProperty("success").GetBoolean());
        Assert.True((await PostarJsonAsync(c, token, "/Ofx/Discard", new { ofxTransactionId = caixa["TARIFA"], reason = "estorno" })).GetProperty("success").GetBoolean());

        // Once both entries are handled, the inbox returns an empty JSON array.
        Assert.Equal("[]", await c.GetStringAsync("/Ofx/Inbox"));
        // The reconciled -42.50 becomes exactly one movement on the account, and its
        // MovimentacaoPosicao is "C".
        Assert.Equal("C", await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.ContaId == conta && m.MovimentacaoValor == -42.5m)
            .Select(m => m.MovimentacaoPosicao).SingleAsync()));
    }

    [Fact]
    public async Task Fatura_paga_pelo_extrato_e_revertida_na_pagina_da_fatura()
    {
        var c = await NovoUsuarioAsync(_web);
        // Account 55555-1 matches the ACCTID 555551 sent below.
        await ContaComNumeroAsync(c, "55555-1");
        var cartaoNome = Unico("Visa");
        // Card account (type "R") with closing day 10, due day 20 and a limit of 5000.
        await EnviarAsync(c, "/Contas/Create?tipo=R", "/Contas/Create", new()
        {
            ["ContaTipo"] = "R", ["ContaDes"] = cartaoNome, ["BancoId"] = ApiFactory.BancoId.ToString(), ["ContaSaldoInicial"] = "0",
            ["ContaFechamentoFatura"] = "10", ["ContaVencimentoFatura"] = "20", ["ContaLimite"] = "5000", ["ContaCartaoFinalnum"] = "4321",
        });
        var cartao = await _web.ComBancoAsync(db => db.Conta.Where(x => x.ContaDes == cartaoNome).Select(x => x.ContaId).SingleAsync());
        var categoria = await CriarCategoriaAsync(_web, c, Unico("Restaurante"));
        var jantar = Unico("Jantar");
        // "90,00" is the pt-BR form of 90.00; the expense lands on the card.
        await LancarDespesaAsync(c, cartao, categoria, jantar, "90,00");
        // Account ids count from 1 for each user: the purchase is found by its description.
        var mesAno = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.MovimentacaoDesc == jantar).Select(m => m.MovimentacaoFaturaMesano!.Value).SingleAsync());

        var token = Token(await PaginaAsync(c, "/Reconciliation"));
        // The upload reply lists the new transactions, and the only one is the -90 payment.
        var ofx = (await EnviarOfxAsync(c, token, "555551", (-90m, "PAGTO CARTAO"))).GetProperty("transactions")[0].GetProperty("ofxTransactionPk").GetInt32();
        // Marks the statement debit as payment of the card's invoice for the month the purchase
        // fell into.
        var pago = await PostarJsonAsync(c, token, "/Ofx/ReconcileAsInvoicePayment", new { ofxTransactionId = ofx, cartaoId = cartao, faturaMesAno = mesAno });
        Assert.True(pago.GetProperty("success").GetBoolean(), pago.ToString());

        var fatura = $"/Cartoes/Fatura/{cartao}?mesAno={mesAno}";
        // The revert button shows only while the invoice is paid.
        Assert.Contains("Reverter pagamento", await PaginaAsync(c, fatura));
        // Posts the revert form as the invoice page does; the reply text starts with SUCCESS.
        var r = await EnviarAsync(c, fatura, $"/Cartoes/Reverter?id={cartao}&mesAno={mesAno}", new());
        Assert.StartsWith("SUCCESS", await r.Content.ReadAsStringAsync());
        Assert.DoesNotContain("Reverter pagamento", await PaginaAsync(c, fatura));

        // O resumo do cartão vem da rota pluggy-insight da API.
        var insight = JsonDocument.Parse(await c.GetStringAsync($"/api/cartoes/{cartao}/insight")).RootElement;
        // After the reversal, the card's total debt in the app is back to the 90.00 purchase.
        Assert.Equal(90m, insight.GetProperty("valorAppDividaTotal").GetDecimal());
    }
}
