using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class ZzScratchWebmovTests
{
    private readonly WebAppFixture _web;
    public ZzScratchWebmovTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Transferencias()
    {
        var c = await NovoUsuarioAsync(_web);
        var a = await CriarContaAsync(_web, c, Unico("A"));
        var b = await CriarContaAsync(_web, c, Unico("B"));
        var desc = Unico("TF");
        var r = await c.PostAsJsonAsync("/Movimentacoes/CreateFixedTransfer", new { ContaOrigemId = a, ContaDestinoId = b, Valor = 100m, Descricao = desc, DiaVencimento = 10, DataFim = DateTime.Today.AddYears(1) });
        var txt = await r.Content.ReadAsStringAsync();
        Assert.Contains("\"ok\":true", txt);
        var t = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.MovimentacaoDesc == desc).Select(m => new { m.UsuarioId, m.MovimentacaoId, m.MovimentacaoDespfixa, m.MovimentacaoTrfContaOrigemId, m.ContaId, m.MovimentacaoTag }).SingleAsync());
        Assert.True(t.MovimentacaoDespfixa); Assert.Equal(b, (short)t.MovimentacaoTrfContaOrigemId!); Assert.Equal(a, t.ContaId);
        var list = await TextoAsync(c, "/Movimentacoes/FixedTransfers");
        Assert.Contains(desc, list);

        var editar = $"/Movimentacoes/EditFixedTransferTemplate/{t.MovimentacaoId:0}";
        r = await EnviarAsync(c, editar, editar, new() { ["movimentacaoDesc"] = desc, ["movimentacaoValor"] = "100", ["contaOrigemId"] = b.ToString(), ["contaDestinoId"] = a.ToString(), ["diaVencimento"] = "10", ["movimentacaoDataFinalDespFixa"] = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd") });
        Assert.True(r.StatusCode == HttpStatusCode.Redirect, (int)r.StatusCode + await r.Content.ReadAsStringAsync());
        var dest = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.UsuarioId == t.UsuarioId && m.MovimentacaoId == t.MovimentacaoId).Select(m => m.MovimentacaoTrfContaOrigemId).SingleAsync());
        Assert.Equal(a, (short)dest!);

        r = await c.PostAsJsonAsync("/Movimentacoes/MaterializeFixedTransferPost", new { TemplateId = t.MovimentacaoId, TargetDate = DateTime.Today.ToString("yyyy-MM-dd"), Valor = 100m, ContaOrigemId = b, ContaDestinoId = a, Observacao = "", Posicao = "C", Descricao = desc });
        Assert.Contains("\"isOk\":true", await r.Content.ReadAsStringAsync());
        var legs = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.UsuarioId == t.UsuarioId && m.MovimentacaoOrigemTemplateId == t.MovimentacaoId).Select(m => new { m.MovimentacaoValor, m.MovimentacaoData, m.MovimentacaoPosicao }).ToListAsync());
        Assert.Equal(2, legs.Count); Assert.All(legs, l => Assert.Equal(DateTime.Today, l.MovimentacaoData.Date)); Assert.Contains(legs, l => l.MovimentacaoValor == -100m);

        var arc = new HttpRequestMessage(HttpMethod.Post, "/Movimentacoes/ArcadeLaunch")
        { Content = JsonContent.Create(new { Mode = "transfer", Valor = 55m, Data = DateTime.Today.ToString("yyyy-MM-dd"), ContaId = a, ContaDestinoId = b, CategoriaId = 0, SubcategoriaId = 0, Descricao = "arc" + desc, Pago = true, OwnerUsuarioId = 0, ForceCreate = false }) };
        arc.Headers.Add("RequestVerificationToken", Token(await PaginaAsync(c, editar)));
        r = await c.SendAsync(arc);
        Assert.Contains("\"success\":true", await r.Content.ReadAsStringAsync());
        var n = await _web.ComBancoAsync(db => db.Movimentacaos.CountAsync(m => m.UsuarioId == t.UsuarioId && m.MovimentacaoValor == -55m && m.ContaId == a));
        Assert.Equal(1, n);
    }
}
