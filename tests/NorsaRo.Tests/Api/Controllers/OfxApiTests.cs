/*
 * Integration tests for OFX statement import: a multipart upload against one account, then a
 * review that lists each line with suggested matches, then launching a line as a new entry or
 * reconciling it with an existing one. EnviarAsync is shared with the second class, which runs the
 * declared-balance case on its own host.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace NorsaRo.Tests.Api;

public class OfxApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public OfxApiTests(ApiFactory api) => _api = api;

    /// <summary>
    /// Posts the content under the form field file and the account id as the text field contaId;
    /// the response is returned unread so callers can check its status.
    /// </summary>
    internal static Task<HttpResponseMessage> EnviarAsync(HttpClient c, short contaId, string nome, string conteudo)
    {
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(Encoding.UTF8.GetBytes(conteudo)), "file", nome },
            { new StringContent(contaId.ToString()), "contaId" }
        };
        return c.PostAsync("/api/OFX/Upload", form);
    }

    /// <summary>
    /// Single throws if no line, or more than one, has that amount, so each test keeps its amounts
    /// distinct.
    /// </summary>
    private static JsonElement Linha(JsonElement review, decimal valor) =>
        review.GetProperty("transactions").EnumerateArray().Single(t => t.GetProperty("amount").GetDecimal() == valor);

    [Fact]
    public async Task Extrato_OFX_importado_e_revisado_vira_lancamento_ou_concilia_com_existente()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var mercado = await ApiData.CriarCategoriaAsync(c, "Mercado");
        var hoje = DateTimeHelper.Today;
        // An open salary entry of 1000 exists for today before the upload, so the statement's 1000
        // credit can be offered as a match.
        var salario = await ApiData.LancarAsync(c, conta, null, 1000m, hoje, "Salário");

        // The debit's DTPOSTED carries a time and a bracketed timezone while the credit's has only
        // the date; both lines must be read.
        var ofx = $"""
            OFXHEADER:100
            DATA:OFXSGML
            VERSION:102

            <OFX>
            <BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>BRL
            <BANKTRANLIST>
            <STMTTRN><TRNTYPE>DEBIT<DTPOSTED>{hoje:yyyyMMdd}120000[-3:BRT]<TRNAMT>-50.00<FITID>F1<MEMO>SUPERMERCADO BOM PRECO
            </STMTTRN>
            <STMTTRN><TRNTYPE>CREDIT<DTPOSTED>{hoje:yyyyMMdd}<TRNAMT>1000.00<FITID>F2<MEMO>SALARIO EMPRESA
            </STMTTRN>
            </BANKTRANLIST>
            </STMTRS></STMTTRNRS></BANKMSGSRSV1>
            </OFX>
            """;
        var upload = await (await EnviarAsync(c, conta, "extrato.ofx", ofx)).ReadJsonAsync();
        var importId = upload.GetProperty("ofxImportId").GetInt32();
        Assert.Equal(2, upload.GetProperty("totalTransactions").GetInt32());

        // Revisão: as duas linhas pendentes; o salário já lançado aparece como sugestão.
        var review = await (await c.GetAsync($"/api/OFX/Review/{importId}")).ReadJsonAsync();
        // Both lines count as pending even though the salary already has a suggested match.
        Assert.Equal(2, review.GetProperty("pendingReconciliation").GetInt32());
        var compra = Linha(review, -50m);
        Assert.Equal("SUPERMERCADO BOM PRECO", compra.GetProperty("description").GetString());
        var linhaSalario = Linha(review, 1000m);
        Assert.Contains(linhaSalario.GetProperty("suggestedMatches").EnumerateArray(),
            m => m.GetProperty("movimentacaoId").GetDecimal() == salario.GetProperty("movimentacaoId").GetDecimal());

        // Lançar a compra na categoria escolhida.
        (await c.PostAsJsonAsync("/api/OFX/QuickReconcile", new { OfxTransactionId = compra.GetProperty("ofxTransactionPk").GetInt32(), CategoriaId = mercado })).EnsureSuccessStatusCode();
        var inicio = new DateTime(hoje.Year, hoje.Month, 1);
        // The filter covers the current month: AddMonths(1).AddDays(-1) from the 1st gives the
        // month's last day, for example the 30th in a 30-day month.
        var mes = await (await c.GetAsync($"/api/Movimentacoes/filtro?DataInicio={inicio:yyyy-MM-dd}&DataFim={inicio.AddMonths(1).AddDays(-1):yyyy-MM-dd}")).ReadJsonAsync();
        Assert.Contains(mes.EnumerateArray(), m => m.GetProperty("movimentacaoDesc").GetString() == "SUPERMERCADO BOM PRECO"
            && m.GetProperty("movimentacaoValor").GetDecimal() == -50m && m.GetProperty("movimentacaoCategoria").GetString() == "Mercado");

        // Conciliar o salário com o lançamento em aberto que já existia.
        var pendentes = await (await c.PostAsJsonAsync("/api/OFX/FindPendingMatches", new { ContaId = conta, ValorMin = 950m, ValorMax = 1050m, DateMin = hoje.AddDays(-3), DateMax = hoje.AddDays(3) })).ReadJsonAsync();
        Assert.Equal("Salário", Assert.Single(pendentes.EnumerateArray()).GetProperty("movimentacaoDesc").GetString());
        (await c.PostAsJsonAsync("/api/OFX/Reconcile", new { OfxTransactionId = linhaSalario.GetProperty("ofxTransactionPk").GetInt32(), MovimentacaoId = salario.GetProperty("movimentacaoId").GetDecimal() })).EnsureSuccessStatusCode();

        var imports = await (await c.GetAsync("/api/OFX/Imports")).ReadJsonAsync();
        var import = Assert.Single(imports.EnumerateArray());
        // Two lines are reconciled: one launched through QuickReconcile and one matched through
        // Reconcile.
        Assert.Equal(2, import.GetProperty("reconciledCount").GetInt32());
        Assert.Equal("Corrente", import.GetProperty("contaNome").GetString());

        // O mesmo extrato de novo não repete linhas já importadas.
        var repetido = await (await EnviarAsync(c, conta, "extrato.ofx", ofx)).ReadJsonAsync();
        Assert.Equal(0, repetido.GetProperty("totalTransactions").GetInt32());
    }

    [Fact]
    public async Task Arquivo_que_nao_e_OFX_e_recusado_sem_gravar_importacao()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");

        // Content that isn't OFX is refused with 400 despite the .ofx name, and the empty import
        // list shows that nothing was saved.
        var resp = await EnviarAsync(c, conta, "extrato.ofx", "MZ isto não é um extrato");
        Assert.Equal(HttpStatusCode.BadRequest, resp.StatusCode);
        var imports = await (await c.GetAsync("/api/OFX/Imports")).ReadJsonAsync();
        Assert.Empty(imports.EnumerateArray());
    }
}

/// <summary>In a class of its own: each API factory allows a few sign-ups and logins a minute.</summary>
public class OfxSaldoDeclaradoApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public OfxSaldoDeclaradoApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Ultima_linha_lancada_no_dia_do_saldo_declarado_vira_lancamento_e_nao_o_ajuste()
    {
        var c = await _api.CreateUserClientAsync();
        var conta = await ApiData.CriarContaAsync(c, "Corrente");
        var transporte = await ApiData.CriarCategoriaAsync(c, "Transporte");
        var hoje = DateTimeHelper.Today;
        var ofx = $"""
            OFXHEADER:100
            DATA:OFXSGML
            VERSION:102

            <OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>BRL<BANKTRANLIST>
            <STMTTRN><TRNTYPE>DEBIT<DTPOSTED>{hoje:yyyyMMdd}<TRNAMT>-32.50<FITID>U1<MEMO>UBER DO BRASIL</STMTTRN>
            </BANKTRANLIST><LEDGERBAL><BALAMT>-32.50<DTASOF>{hoje:yyyyMMdd}</LEDGERBAL>
            </STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>
            """;
        // The upload response lists the imported lines, and [0] is the only one.
        var linha = (await (await OfxApiTests.EnviarAsync(c, conta, "extrato.ofx", ofx)).ReadJsonAsync()).GetProperty("transactions")[0];

        // The declared balance left a -32,50 "Ajuste de Saldo" on that day; launching the line must not reconcile with it.
        var r = await (await c.PostAsJsonAsync("/api/OFX/QuickReconcile", new { OfxTransactionId = linha.GetProperty("ofxTransactionPk").GetInt32(), CategoriaId = transporte })).ReadJsonAsync();
        // The entry returned must carry the statement's description, not the adjustment's.
        var mov = await (await c.GetAsync($"/api/Movimentacoes/{r.GetProperty("movimentacaoId").GetDecimal()}")).ReadJsonAsync();
        Assert.Equal("UBER DO BRASIL", mov.GetProperty("movimentacaoDesc").GetString());
        // The balance stays at the declared -32.50, not -65.00, so the line and the adjustment are
        // not both counted.
        Assert.Equal(-32.50m, (await (await c.GetAsync($"/api/Contas/{conta}/saldo-atual")).ReadJsonAsync()).GetDecimal());
    }
}
