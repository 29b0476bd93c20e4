using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class TransferenciaFixaPagesTests
{
    private readonly WebAppFixture _web;
    public TransferenciaFixaPagesTests(WebAppFixture web) => _web = web;

    /// <summary>A transferência fixa de contas Corrente → Poupança criada pela página FixedTransfers; devolve o id do modelo.</summary>
    private async Task<decimal> CriarTransferenciaFixaAsync(HttpClient c, short origem, short destino, string descricao)
    {
        (await c.PostAsJsonAsync("/Movimentacoes/CreateFixedTransfer", new
        {
            Descricao = descricao, Valor = 250m, ContaOrigemId = origem, ContaDestinoId = destino,
            DiaVencimento = DateTime.Today.Day, DataFim = DateTime.Today.AddYears(1),
        })).EnsureSuccessStatusCode();
        return await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.MovimentacaoDesc == descricao && m.MovimentacaoDespfixa).Select(m => m.MovimentacaoId).SingleAsync());
    }

    [Fact]
    public async Task Efetivar_responde_success_que_a_pagina_le_e_cria_as_duas_pernas()
    {
        var c = await NovoUsuarioAsync(_web);
        var corrente = await CriarContaAsync(_web, c, Unico("Corrente"));
        var poupanca = await CriarContaAsync(_web, c, Unico("Poupança"));
        var id = await CriarTransferenciaFixaAsync(c, corrente, poupanca, Unico("Aporte"));

        var pagina = $"/Movimentacoes/MaterializeFixedTransfer?templateId={id:0}&data={DateTime.Today:yyyy-MM-dd}";
        var post = new HttpRequestMessage(HttpMethod.Post, "/Movimentacoes/MaterializeFixedTransferPost")
        {
            Content = JsonContent.Create(new { TemplateId = id, TargetDate = DateTime.Today.ToString("yyyy-MM-dd"), Valor = 250m,
                ContaOrigemId = corrente, ContaDestinoId = poupanca, Posicao = "C", Descricao = "Aporte" }),
        };
        post.Headers.Add("RequestVerificationToken", Token(await PaginaAsync(c, pagina)));
        var json = JsonDocument.Parse(await (await c.SendAsync(post)).Content.ReadAsStringAsync()).RootElement;
        Assert.True(json.GetProperty("success").GetBoolean(), json.ToString());

        var pernas = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.MovimentacaoOrigemTemplateId == id && !m.IsDeleted)
            .OrderBy(m => m.MovimentacaoValor).Select(m => new { m.ContaId, m.MovimentacaoValor }).ToListAsync());
        Assert.Equal([(short?)corrente, poupanca], pernas.Select(p => p.ContaId));
        Assert.Equal([-250m, 250m], pernas.Select(p => p.MovimentacaoValor));
    }
}
