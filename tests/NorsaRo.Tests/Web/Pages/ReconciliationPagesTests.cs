/*
 * Tests the Reconciliation upload form, where the account comes from a contaId field, and the
 * Review page it redirects to. Each test uploads an OFX statement with its antiforgery token,
 * follows the redirect and checks what the review shows or offers. Other tests check that no copy
 * of the upload stays in the temp folder and that the paste option is hidden while the AI is
 * disabled. Some tests host the API or Web over replaced services: ModeloFalso for the AI model,
 * or an EditionService built with IaDesligada.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.Desktop;
using NorsaRo.Tests.Api;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class ReconciliationPagesTests
{
    private readonly WebAppFixture _web;
    public ReconciliationPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Extrato_ofx_importado_abre_a_revisao_com_suas_transacoes()
    {
        var c = await NovoUsuarioAsync(_web);
        var conta = await CriarContaAsync(_web, c, Unico("Corrente"));
        // The token lives on the Reconciliation page and goes in the multipart form.
        var token = Token(await PaginaAsync(c, "/Reconciliation"));
        var memo = Unico("PADARIA");
        var hoje = DateTime.Today.ToString("yyyyMMdd");
        // Unlike the /Ofx upload, the statement has no BANKACCTFROM; the account comes from the
        // contaId form field.
        var ofx = $"OFXHEADER:100\nDATA:OFXSGML\nVERSION:102\n\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>BRL<BANKTRANLIST>" +
                  $"<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>{hoje}<TRNAMT>-12.50<FITID>{Guid.NewGuid():N}<MEMO>{memo}</STMTTRN>" +
                  "</BANKTRANLIST></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>";

        var form = new MultipartFormDataContent
        {
            { new StringContent(token), "__RequestVerificationToken" },
            { new StringContent(conta.ToString()), "contaId" },
        };
        var arquivo = new ByteArrayContent(Encoding.UTF8.GetBytes(ofx));
        arquivo.Headers.ContentType = new MediaTypeHeaderValue("application/x-ofx");
        // The file field here is named "file", not ofxFile as in /Ofx/Upload.
        form.Add(arquivo, "file", "extrato.ofx");
        var r = await c.PostAsync("/Reconciliation/Upload", form);
        // A successful upload redirects to the Review page of the import.
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Contains("/Reconciliation/Review", r.Headers.Location!.ToString());

        var revisao = await TextoAsync(c, r.Headers.Location!.ToString());
        Assert.Contains(memo, revisao);
        // The -12.50 amount renders as "-12,50".
        Assert.Contains("-12,50", revisao);
    }

    [Fact]
    public async Task Extrato_importado_nao_fica_copiado_na_pasta_temporaria()
    {
        var c = await NovoUsuarioAsync(_web);
        var conta = await CriarContaAsync(_web, c, Unico("Corrente"));
        var memo = Unico("MERCADO");
        var ofx = "OFXHEADER:100\nDATA:OFXSGML\nVERSION:102\n\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>BRL<BANKTRANLIST>" +
                  $"<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>{DateTime.Today:yyyyMMdd}<TRNAMT>-9.90<FITID>{Guid.NewGuid():N}<MEMO>{memo}</STMTTRN>" +
                  "</BANKTRANLIST></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>";
        var form = new MultipartFormDataContent { { new StringContent(Token(await PaginaAsync(c, "/Reconciliation"))), "__RequestVerificationToken" }, { new StringContent(conta.ToString()), "contaId" } };
        form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(ofx)), "file", "extrato.ofx");
        var r = await c.PostAsync("/Reconciliation/Upload", form);

        Assert.Contains("/Reconciliation/Review", r.Headers.Location!.ToString());
        // Other runs may delete their own copies while this one reads the folder.
        static bool Contem(string f, string texto) { try { return File.ReadAllText(f).Contains(texto); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; } }
        // Reads every *.ofx file in the temp folder, so the memo, unique to this run, identifies
        // any copy this upload left behind.
        Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath(), "*.ofx"), f => Contem(f, memo));
    }

    [Fact]
    public async Task Revisao_oferece_a_conciliacao_que_a_ia_sugere()
    {
        // The model answers prompts containing "CANDIDATE RECORDS" with a match on candidate 1 at
        // 85% confidence and returns an empty string for any other prompt.
        var modelo = new ModeloFalso { Responde = p => p.Contains("CANDIDATE RECORDS") ? "{\"match\": true, \"candidateIndex\": 1, \"confidence\": 85, \"reasoning\": \"mesma conta de luz\"}" : "" };
        // An API with that model plugged in, and a Web whose API calls go to it.
        var api = _web.Api.WithWebHostBuilder(b => modelo.Ligar(b));
        var web = _web.WebSobre(api);
        var c = await _web.NovoUsuarioEmAsync(web);
        var conta = await CriarContaAsync(_web, c, Unico("Corrente"));
        // A pending 180.00 expense dated today, which the -188.40 statement line should be matched
        // to.
        await LancarDespesaAsync(c, conta, await CriarCategoriaAsync(_web, c, Unico("Casa")), "Conta de luz", "180,00");
        var mov = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.ContaId == conta && m.MovimentacaoDesc == "Conta de luz").Select(m => m.MovimentacaoId).SingleAsync());
        // Ten days before the pending entry: past the rules' 7-day window, so only the model is asked.
        var ofx = "OFXHEADER:100\nDATA:OFXSGML\nVERSION:102\n\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>BRL<BANKTRANLIST>" +
                  $"<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>{DateTime.Today.AddDays(-10):yyyyMMdd}<TRNAMT>-188.40<FITID>{Guid.NewGuid():N}<MEMO>ENEL ENERGIA</STMTTRN>" +
                  "</BANKTRANLIST></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>";
        var form = new MultipartFormDataContent { { new StringContent(Token(await PaginaAsync(c, "/Reconciliation"))), "__RequestVerificationToken" }, { new StringContent(conta.ToString()), "contaId" } };
        form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(ofx)), "file", "extrato.ofx");
        var r = await c.PostAsync("/Reconciliation/Upload", form);

        var revisao = await TextoAsync(c, r.Headers.Location!.ToString());
        // The review's suggestion points at the pending movement through data-mov.
        Assert.Contains($"data-mov=\"{mov:0}\"", revisao);
        // The suggestion names the movement by its date (dd/MM) and description, followed by the
        // model's confidence.
        Assert.Contains($"Conciliar com {DateTime.Today:dd/MM} Conta de luz (IA 85%)", revisao);
    }

    [Fact]
    public async Task Revisao_ja_traz_a_categoria_que_o_usuario_deu_a_descricao()
    {
        var c = await NovoUsuarioAsync(_web);
        var conta = await CriarContaAsync(_web, c, Unico("Corrente"));
        var lazer = await CriarCategoriaAsync(_web, c, Unico("Lazer"));
        // A Netflix expense filed under Lazer gives the description a category; the NETFLIX.COM
        // line from twenty days earlier should come preselected with it.
        await LancarDespesaAsync(c, conta, lazer, "Netflix", "55,90");
        var ofx = "OFXHEADER:100\nDATA:OFXSGML\nVERSION:102\n\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>BRL<BANKTRANLIST>" +
                  $"<STMTTRN><TRNTYPE>DEBIT<DTPOSTED>{DateTime.Today.AddDays(-20):yyyyMMdd}<TRNAMT>-55.90<FITID>{Guid.NewGuid():N}<MEMO>NETFLIX.COM</STMTTRN>" +
                  "</BANKTRANLIST></STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>";
        var form = new MultipartFormDataContent { { new StringContent(Token(await PaginaAsync(c, "/Reconciliation"))), "__RequestVerificationToken" }, { new StringContent(conta.ToString()), "contaId" } };
        form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(ofx)), "file", "extrato.ofx");
        var r = await c.PostAsync("/Reconciliation/Upload", form);

        Assert.Contains($"<option value=\"{lazer}\" selected=\"selected\">", await PaginaAsync(c, r.Headers.Location!.ToString()));
    }

    [Fact]
    public async Task Com_a_IA_desligada_a_importacao_nao_oferece_colar_o_extrato()
    {
        // api/OFX/ParseAiText answers 404 while the AI is off ([RequiresAi]); the page showed the box and then that 404's JSON.
        var semIa = new EditionService(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Edition"] = "Local" }).Build(), new IaDesligada());
        // Replaces the Web's IEditionService in the local host.
        using var local = _web.Local(s => s.AddSingleton<IEditionService>(semIa));
        var html = await PaginaAsync(await _web.NovoUsuarioEmAsync(local), "/Reconciliation");
        Assert.Contains("/Reconciliation/Upload", html);
        // The upload form stays, but the paste-statement action is not offered.
        Assert.DoesNotContain("/Reconciliation/ImportText", html);
    }

    /// <summary>
    /// Reports the AI as configured but in Disabled mode; Save ignores what it is given.
    /// </summary>
    private sealed class IaDesligada : IAiModeStore
    {
        public AiSettings Get() => new() { Mode = AiMode.Disabled };
        public bool IsConfigured => true;
        public void Save(AiSettings settings) { }
    }
}
