/*
 * Exercises the account pages through the web app. It covers creating an account by form and
 * keeping a card's type when validation fails. It checks the redirect to upgrade once the account
 * limit is hit after the trial. It checks the bank name in the calibration JSON and in the delete
 * confirmation. It checks that a soft delete keeps the investment fields and that a loan's
 * negative balance still edits. Tests share the web collection and tell their rows apart by random
 * suffixes in names and e-mails.
 */
using NorsaRo.Tests.Api;
using System.Net;
using Microsoft.EntityFrameworkCore;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class ContasPagesTests
{
    private readonly WebAppFixture _web;
    public ContasPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Conta_criada_pelo_formulario_aparece_na_lista()
    {
        var c = await _web.UsuarioAsync();
        var nome = "Conta " + Guid.NewGuid().ToString("N")[..8];

        // The opening balance goes in Brazilian format, dot for thousands and comma for decimals,
        // so the form binding must accept "1.234,56". A successful create answers with a redirect.
        var r = await EnviarAsync(c, "/Contas/Create", "/Contas/Create",
            new() { ["ContaTipo"] = "C", ["ContaDes"] = nome, ["BancoId"] = ApiFactory.BancoId.ToString(), ["ContaSaldoInicial"] = "1.234,56", ["ContaAg"] = "0001", ["ContaNum"] = "12345-6" });
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);

        // The list is opened at the redirect target, which is where the success message is
        // expected.
        var lista = await PaginaAsync(c, r.Headers.Location!.ToString());
        Assert.Contains(nome, lista);
        Assert.Contains("Conta criada com sucesso", lista);
    }

    [Fact]
    public async Task Cartao_com_erro_no_formulario_volta_como_cartao()
    {
        var c = await _web.UsuarioAsync();
        // "cinco mil" is not a number, so the post fails validation and the form comes back with
        // 200 instead of a redirect. The type select must still have R selected.
        var r = await EnviarAsync(c, "/Contas/Create", "/Contas/Create",
            new() { ["ContaTipo"] = "R", ["ContaDes"] = "Cartão", ["BancoId"] = ApiFactory.BancoId.ToString(), ["ContaLimite"] = "cinco mil" });

        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Contains("<option selected=\"selected\" value=\"R\">", await r.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Limite_de_contas_abre_o_upgrade_com_o_aviso_de_contas()
    {
        // Fora do teste grátis (no teste a página de upgrade leva ao painel).
        var email = $"v{Guid.NewGuid():N}@teste.com.br";
        await _web.CriarUsuarioAsync(email, "Senha123abc");
        // Bulk updates age the account by 60 days and end its trial a day ago, so the account
        // limit applies to this user outside the trial.
        await _web.ComBancoAsync(async db =>
        {
            var id = await db.Usuarios.Where(u => u.UsuarioEmail == email).Select(u => u.UsuarioId).SingleAsync();
            await db.Usuarios.Where(u => u.UsuarioId == id).ExecuteUpdateAsync(u => u.SetProperty(x => x.UsuarioDataCriacao, DateTime.UtcNow.AddDays(-60)));
            return await db.UsuarioTrials.Where(t => t.UsuarioId == id).ExecuteUpdateAsync(u => u.SetProperty(x => x.TrialEndsAt, DateTime.UtcNow.AddDays(-1)));
        });
        var c = await _web.EntrarAsync(email, "Senha123abc");
        // After these two accounts, opening the create form must redirect instead of rendering it.
        await PaginasDados.CriarContaAsync(_web, c, PaginasDados.Unico("Corrente"));
        await PaginasDados.CriarContaAsync(_web, c, PaginasDados.Unico("Poupanca"));

        var r = await c.GetAsync("/Contas/Create");
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);
        Assert.Contains("Limite de Contas Atingido", await PaginasDados.TextoAsync(c, r.Headers.Location!.ToString()));
    }

    [Fact]
    public async Task GetContas_do_calibrar_saldo_traz_o_nome_do_banco()
    {
        var c = await PaginasDados.NovoUsuarioAsync(_web);
        var nome = PaginasDados.Unico("Corrente");
        await PaginasDados.CriarContaAsync(_web, c, nome);
        var json = await PaginaAsync(c, "/Contas/GetContas");
        // O do objeto banco aninhado não conta: o script lê c.bancoNome da conta.
        Assert.Matches("\"contaSaldoAtual\":[^,]*,\"bancoNome\":\"Banco de Teste\"", json);
    }

    [Fact]
    public async Task Deletar_conta_na_edicao_arquiva_sem_apagar_os_dados_de_investimento()
    {
        var c = await PaginasDados.NovoUsuarioAsync(_web);
        var nome = PaginasDados.Unico("CDB");
        // An investment account (type I) carries product, indexer and rate fields, and these are
        // read back after the soft delete below.
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, "/Contas/Create", "/Contas/Create", new()
        {
            ["ContaTipo"] = "I", ["ContaDes"] = nome, ["BancoId"] = ApiFactory.BancoId.ToString(), ["ContaSaldoInicial"] = "1000",
            ["InvestimentoProduto"] = "CDB", ["InvestimentoIndexador"] = "CDI", ["InvestimentoTaxaPct"] = "110",
        })).StatusCode);
        var id = await _web.ComBancoAsync(db => db.Conta.Where(x => x.ContaDes == nome).Select(x => x.ContaId).SingleAsync());

        // The delete is posted from the edit page to DeleteSafe, with the id as a form field.
        var r = await EnviarAsync(c, $"/Contas/Edit/{id}", "/Contas/DeleteSafe", new() { ["id"] = id.ToString() });
        Assert.Equal(HttpStatusCode.Redirect, r.StatusCode);

        // The row is read back by name with no tracking. It must still exist, flagged deleted,
        // with its investment fields unchanged and 110 stored as the rate.
        var conta = await _web.ComBancoAsync(db => db.Conta.AsNoTracking().SingleAsync(x => x.ContaDes == nome));
        Assert.True(conta.IsDeleted);
        Assert.Equal(("CDB", "CDI", 110m), (conta.InvestimentoProduto, conta.InvestimentoIndexador, conta.InvestimentoTaxaPct));
    }

    [Fact]
    public async Task Edicao_de_emprestimo_com_saldo_negativo_nao_trava_o_formulario()
    {
        var c = await PaginasDados.NovoUsuarioAsync(_web);
        // A type E account whose "-2.000,00" balance should render in the edit input as -2000.
        var id = await PaginasDados.CriarContaAsync(_web, c, PaginasDados.Unico("Emprestimo"), "E", "-2.000,00");
        var html = await PaginaAsync(c, $"/Contas/Edit/{id}");
        // O navegador não envia um formulário com valor abaixo do min: um saldo negativo travava a edição.
        var campo = System.Text.RegularExpressions.Regex.Match(html, "<input[^>]*id=\"ContaSaldoInicial\"[^>]*>").Value;
        // Only the prefix is matched, so whatever decimal digits the form renders don't matter.
        Assert.Contains("value=\"-2000", campo);
        Assert.DoesNotContain("min=", campo);
    }

    [Fact]
    public async Task Confirmacao_de_exclusao_mostra_o_banco_da_conta()
    {
        var c = await PaginasDados.NovoUsuarioAsync(_web);
        var id = await PaginasDados.CriarContaAsync(_web, c, PaginasDados.Unico("Corrente"));
        var html = await PaginaAsync(c, $"/Contas/Delete/{id}");
        // The confirmation must show the account's bank, the test bank named Banco de Teste, in
        // its definition-list row.
        Assert.Contains("<dt class=\"col-4\">Banco</dt><dd class=\"col-8\">Banco de Teste</dd>", html);
    }



}
