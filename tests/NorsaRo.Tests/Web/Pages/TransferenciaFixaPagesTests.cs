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

        // "0" writes the decimal id without fractional digits. This page supplies the antiforgery
        // token for the POST.
        var pagina = $"/Movimentacoes/MaterializeFixedTransfer?templateId={id:0}&data={DateTime.Today:yyyy-MM-dd}";
        var post = new HttpRequestMessage(HttpMethod.Post, "/Movimentacoes/MaterializeFixedTransferPost")
        {
            Content = JsonContent.Create(new { TemplateId = id, TargetDate = DateTime.Today.ToString("yyyy-MM-dd"), Valor = 250m,
                ContaOrigemId = corrente, ContaDestinoId = poupanca, Posicao = "C", Descricao = "Aporte" }),
        };
        post.Headers.Add("RequestVerificationToken", Token(await PaginaAsync(c, pagina)));
        var json = JsonDocument.Parse(await (await c.SendAsync(post)).Content.ReadAsStringAsync()).RootElement;
        // The page's script reads "success", so this field name must stay.
        Assert.True(json.GetProperty("success").GetBoolean(), json.ToString());

        // Legs are the non-deleted entries pointing at the template. Ordering by value puts the
        // checking debit (-250) before the savings credit (250).
        var pernas = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.MovimentacaoOrigemTemplateId == id && !m.IsDeleted)
            .OrderBy(m => m.MovimentacaoValor).Select(m => new { m.ContaId, m.MovimentacaoValor }).ToListAsync());
        Assert.Equal([(short?)corrente, poupanca], pernas.Select(p => p.ContaId));
        Assert.Equal([-250m, 250m], pernas.Select(p => p.MovimentacaoValor));
    }

    /// <summary>Dono com Corrente e Poupança compartilhadas (COLABORADOR) com um convidado que aceitou, pelas rotas da página Compartilhamentos.</summary>
    private async Task<(HttpClient dono, HttpClient convidado, short donoId, short corrente, short poupanca)> CompartilharAsync()
    {
        var emailDono = $"d{Guid.NewGuid():N}@teste.com.br"; var emailConvidado = $"c{Guid.NewGuid():N}@teste.com.br";
        await _web.CriarUsuarioAsync(emailDono, "Senha123abc"); await _web.CriarUsuarioAsync(emailConvidado, "Senha123abc");
        var dono = await _web.EntrarAsync(emailDono, "Senha123abc"); var convidado = await _web.EntrarAsync(emailConvidado, "Senha123abc");
        var corrente = await CriarContaAsync(_web, dono, Unico("Corrente"));
        var poupanca = await CriarContaAsync(_web, dono, Unico("Poupança"));
        // Each account is shared separately, with a token read fresh from the page for each
        // request.
        foreach (var conta in new[] { corrente, poupanca })
        {
            var criar = new HttpRequestMessage(HttpMethod.Post, "/Compartilhamentos/Criar") { Content = JsonContent.Create(new { contaId = conta, email = emailConvidado, permissao = "COLABORADOR" }) };
            criar.Headers.Add("RequestVerificationToken", Token(await PaginaAsync(dono, "/Compartilhamentos")));
            (await dono.SendAsync(criar)).EnsureSuccessStatusCode();
        }
        // Accepts every pending share sent to the guest's email, i.e. both accounts.
        foreach (var id in await _web.ComBancoAsync(db => db.ContaCompartilhamentos.Where(g => g.ConvidadoEmail == emailConvidado).Select(g => g.ContaCompartilhamentoId).ToListAsync()))
        {
            var aceitar = new HttpRequestMessage(HttpMethod.Post, $"/Compartilhamentos/Accept?id={id}");
            aceitar.Headers.Add("RequestVerificationToken", Token(await PaginaAsync(convidado, "/Compartilhamentos")));
            (await convidado.SendAsync(aceitar)).EnsureSuccessStatusCode();
        }
        // The owner's id is needed because entries the guest posts on a shared account must belong
        // to the owner.
        var donoId = await _web.ComBancoAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == emailDono).Select(u => u.UsuarioId).SingleAsync());
        return (dono, convidado, donoId, corrente, poupanca);
    }

    [Fact]
    public async Task Convidado_abre_a_transferencia_fixa_compartilhada_com_as_contas_do_modelo()
    {
        var (dono, convidado, _, corrente, poupanca) = await CompartilharAsync();
        var id = await CriarTransferenciaFixaAsync(dono, corrente, poupanca, Unico("Aporte"));

        var html = await PaginaAsync(convidado, $"/Movimentacoes/MaterializeFixedTransfer?templateId={id:0}&data={DateTime.Today:yyyy-MM-dd}");
        // (?s) lets .*? cross line breaks from the select's id to the selected option of the
        // template's account.
        Assert.Matches($"(?s)id=\"contaOrigem\".*?<option value=\"{corrente}\" selected", html);
        Assert.Matches($"(?s)id=\"contaDestino\".*?<option value=\"{poupanca}\" selected", html);
    }

    [Fact]
    public async Task Convidado_lanca_pelo_formulario_na_conta_compartilhada_do_dono()
    {
        var (_, convidado, donoId, corrente, _) = await CompartilharAsync();
        var categoria = await CriarCategoriaAsync(_web, convidado, Unico("Mercado"));

        // The account's option carries its owner, which the select's onchange copies into OwnerUsuarioId.
        var html = await PaginaAsync(convidado, "/Movimentacoes/Create?tipoForca=despesa");
        Assert.Matches($"<option value=\"{corrente}\" data-owner=\"{donoId}\"", html);
        Assert.Contains("this.form.elements.OwnerUsuarioId.value = this.selectedOptions[0].dataset.owner", html);

        var desc = Unico("Padaria");
        // MovimentacaoOrigemId "0" and OwnerUsuarioId are the values the form would send after the
        // select's onchange ran.
        var r = await EnviarAsync(convidado, "/Movimentacoes/Create?tipoForca=despesa", "/Movimentacoes/Create", new()
        {
            ["TipoMovimentacao"] = "S", ["MovimentacaoDesc"] = desc, ["MovimentacaoValor"] = "13,40",
            ["MovimentacaoData"] = DateTime.Today.ToString("yyyy-MM-dd"), ["ContaId"] = corrente.ToString(),
            ["CategoriaId"] = categoria.ToString(), ["MovimentacaoParcTot"] = "1", ["OwnerUsuarioId"] = donoId.ToString(), ["MovimentacaoOrigemId"] = "0",
        });
        Assert.Equal(System.Net.HttpStatusCode.Redirect, r.StatusCode);
        // The entry is stored under the owner's user id and in the shared account, not under the
        // guest.
        Assert.Equal((donoId, (short?)corrente), await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.MovimentacaoDesc == desc).Select(m => ValueTuple.Create(m.UsuarioId, m.ContaId)).SingleAsync()));
    }
}
