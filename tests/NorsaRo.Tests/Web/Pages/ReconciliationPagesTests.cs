using System.Net;
using System.Net.Http.Headers;
using System.Text;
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
        var token = Token(await PaginaAsync(c, "/Reconciliation"));
        var memo = Unico("PADARIA");
        var hoje = DateTime.Today.ToString("yyyyMMdd");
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
        form.Add(arquivo, "file", "extrato.ofx");
        var r = await c.PostAsync("/Reconciliation/Upload", form);
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Contains("/Reconciliation/Review", r.Headers.Location!.ToString());

        var revisao = await TextoAsync(c, r.Headers.Location!.ToString());
        Assert.Contains(memo, revisao);
        Assert.Contains("-12,50", revisao);
    }
}
