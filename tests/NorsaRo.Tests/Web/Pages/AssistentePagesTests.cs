/*
 * Tests check what the AI assistant pages send to the browser: the formatting helper they call,
 * the floating drawer and its embedded frame, and the q parameter carried from the dashboard and
 * sent on load. They also check the 403 message when the trial has ended, and that the drawer is
 * absent when AI is off. Other tests cover the invoice month chosen for a card purchase the
 * assistant opens, the IRPF year selector, and the six-digit PIN page after registration. Most of
 * them match exact fragments of markup or script in the rendered HTML.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.Desktop;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

/// <summary>
/// O que o usuário vê na confirmação do Assistente IA e ao chegar nele com o texto do painel, no seletor de ano do Informe IRPF e depois do cadastro.
/// </summary>
[Collection(WebAppCollection.Name)]
public class AssistentePagesTests
{
    private readonly WebAppFixture _web;
    public AssistentePagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Assistente_chama_formatBRL_que_o_script_do_site_define()
    {
        var c = await NovoUsuarioAsync(_web);
        var html = await PaginaAsync(c, "/AiAssistant");
        Assert.Contains("${formatBRL(parseData.valor)}", html);
        Assert.Contains("window.formatBRL = function", await c.GetStringAsync("/js/site.js"));
        // formatBRL is only called when a message is sent, after the page has loaded site.js, so
        // defining it there is enough.
        Assert.Contains("src=\"/js/site.js", html);   // chamado no envio, depois de a página carregar
    }

    [Fact]
    public async Task Assistente_flutuante_das_telas_abre_o_assistente_embutido_com_a_tela_atual()
    {
        var c = await NovoUsuarioAsync(_web);
        var metas = await PaginaAsync(c, "/Metas");
        Assert.Contains("id=\"mzAiDrawer\"", metas);
        // The screen page opens the assistant in embed mode and passes the current screen through
        // the query string.
        Assert.Contains("'/AiAssistant?embed=1&screen=' + encodeURIComponent(tela.screen)", metas);
        var embutido = await PaginaAsync(c, "/AiAssistant?embed=1&screen=metas&path=%2FMetas");
        // The embedded assistant must not nest another drawer inside itself.
        Assert.DoesNotContain("id=\"mzAiDrawer\"", embutido);
        Assert.Contains("d.type === 'mz-screen'", embutido);
    }

    [Fact]
    public async Task Com_a_IA_desligada_as_telas_nao_trazem_o_assistente_flutuante()
    {
        // O app Local começa no modo Disabled, em que /AiAssistant responde 404 (o painel abria vazio).
        using var local = _web.Web.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddSingleton<IEditionService>(new EdicaoFixa(true))));
        // The user is created on the overridden app, so the page below is rendered with that
        // edition service.
        var c = await _web.NovoUsuarioEmAsync(local);
        Assert.DoesNotContain("id=\"mzAiDrawer\"", await PaginaAsync(c, "/Metas"));
    }

    [Fact]
    public async Task Texto_do_painel_vai_como_q_e_o_assistente_o_envia_ao_abrir()
    {
        var c = await NovoUsuarioAsync(_web);
        var painel = await PaginaAsync(c, "/Dashboard");
        Assert.Matches("action=\"/AiAssistant\" method=\"get\">\\s*<input type=\"text\" name=\"q\"", painel);   // a caixa "Mandar pra IA"
        Assert.Contains("location.href='/AiAssistant?q='+encodeURIComponent(this.textContent)\">gastei 35 no mercado<", painel);
        var html = await PaginaAsync(c, "/AiAssistant?q=gastei%2035%20no%20mercado");
        Assert.Contains(": (new URLSearchParams(location.search).get('q')) || '';", html);
        Assert.Contains("loadAvailableModels().then(() => { if (mzQ) { chatInput.value = mzQ; sendMessage(); } });", html);
    }

    [Fact]
    public async Task Teste_terminado_o_assistente_mostra_o_aviso_da_api_e_nao_um_erro()
    {
        var email = $"t{Guid.NewGuid():N}@teste.com.br";
        await _web.CriarUsuarioAsync(email, "Senha123abc");
        await _web.ComBancoAsync(db => db.Usuarios.Where(u => u.UsuarioEmail == email)
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.UsuarioDataCriacao, DateTime.Now.AddDays(-30))));
        var c = await _web.EntrarAsync(email, "Senha123abc");
        var r = await c.PostAsJsonAsync("/AiAssistant/Ask", new { question = "qual meu saldo?" });
        // The API's 403 reaches the caller with its message, and the page script shows that
        // message instead of a generic error.
        Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
        Assert.Contains("Seu teste terminou", System.Text.RegularExpressions.Regex.Unescape(await r.Content.ReadAsStringAsync()));
        Assert.Contains("if (response.status === 403) { document.getElementById(loadingId).remove(); addMessage('ai', '🔒 ' + ((await response.json()).message || '')); return; }",
            await PaginaAsync(c, "/AiAssistant"));
    }

    [Fact]
    public async Task Compra_no_cartao_que_o_assistente_abre_vem_na_fatura_do_fechamento()
    {
        var c = await NovoUsuarioAsync(_web);
        var cartao = Unico("Cartao");
        // The card closes on day 5 and is due on day 12.
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, "/Contas/Create?tipo=R", "/Contas/Create", new()
            { ["ContaTipo"] = "R", ["ContaDes"] = cartao, ["BancoId"] = NorsaRo.Tests.Api.ApiFactory.BancoId.ToString(), ["ContaFechamentoFatura"] = "5", ["ContaVencimentoFatura"] = "12" })).StatusCode);
        var cartaoId = await _web.ComBancoAsync(db => db.Conta.Where(x => x.ContaDes == cartao).Select(x => x.ContaId).SingleAsync());
        // O redirect de api/AiAssistant/parse-expense para "gastei 45 no mercado dia 13 no cartão": dia 13, depois do fechamento (5).
        var html = await PaginaAsync(c, $"/Movimentacoes/Create?valor=45.00&desc=mercado&contaId={cartaoId}&data=2026-03-13&tipo=S");
        // The purchase is dated 2026-03-13, after the day-5 close, so it belongs to the next
        // invoice: April 2026, option value 202604 selected.
        Assert.Matches("<option selected=\"selected\" value=\"202604\">", html);
    }

    [Fact]
    public async Task IRPF_o_ano_escolhido_no_seletor_abre_o_informe_desse_ano()
    {
        var c = await NovoUsuarioAsync(_web);
        // Two years back is used as a year the selector must list.
        var ano = DateTime.Today.Year - 2;
        // The href is HTML-decoded because the query string's ampersands are rendered as entities.
        var link = WebUtility.HtmlDecode(Regex.Match(await PaginaAsync(c, "/Investimentos/IRPF"),
            $"class=\"dropdown-item\" href=\"([^\"]*IRPF[^\"]*)\">{ano}<").Groups[1].Value);
        Assert.Contains($"Informe de Rendimentos {ano}", await TextoAsync(c, link));
    }

    [Fact]
    public async Task Cadastro_abre_a_pagina_do_codigo_de_6_digitos_que_o_email_traz()
    {
        var email = $"pin{Guid.NewGuid():N}@teste.com.br";
        var c = _web.NovoNavegador();
        var r = await EnviarAsync(c, "/Account/Register", "/Account/Register",
            new() { ["nome"] = "Ana", ["sobrenome"] = "Teste", ["email"] = email, ["password"] = "Senha123abc" });
        var pagina = await TextoAsync(c, r.Headers.Location!.ToString());
        Assert.Contains("Enviamos um código de 6 dígitos", pagina);
        Assert.DoesNotContain("link de confirmação", pagina);
        // The PIN the fixture reads must be exactly six digits, matching the page text.
        Assert.Matches("^[0-9]{6}$", await _web.PinAsync(email));
    }
}
