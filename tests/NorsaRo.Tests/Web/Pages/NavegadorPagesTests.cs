/*
 * Checks that the browser gets what each page's scripts depend on. Local script, image and link
 * paths from a page are fetched and must answer 200. Inline calls found in the HTML must be
 * defined in the fetched scripts and come after the script tag that defines them. Some tests
 * switch the UI mode with /Home/SetUiMode before loading a page. Others send the same requests the
 * page scripts send, using the antiforgery token read from the page. Two tests run on a client of
 * the local edition and check that links to removed controllers do not appear.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services.Desktop;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

/// <summary>
/// O que o navegador recebe: scripts, estilos e imagens locais que as páginas carregam, as telas só V2 no
/// modo clássico, as respostas que os scripts das páginas leem e os links da edição local.
/// </summary>
[Collection(WebAppCollection.Name)]
public class NavegadorPagesTests
{
    private readonly WebAppFixture _web;
    public NavegadorPagesTests(WebAppFixture web) => _web = web;

    /// <summary>Caminhos locais de script, estilo, ícone, manifesto e imagem da página.</summary>
    private static List<string> Recursos(string html) => Regex.Matches(html,
            "<(?:script|img)[^>]*\\ssrc=\"(/[^/\"][^\"]*)\"|<link[^>]*\\shref=\"(/[^/\"][^\"]*)\"")
        .Select(m => WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)).Distinct().ToList();

    /// <summary>Cada recurso que a página pede responde 200; devolve o conteúdo de cada um.</summary>
    private static async Task<Dictionary<string, string>> CarregarRecursosAsync(HttpClient c, string url)
    {
        var conteudos = new Dictionary<string, string>();
        // Recursos keeps only script/img src and link href values that start with a single slash,
        // so external URLs and protocol-relative //host paths are skipped. It decodes HTML
        // entities such as &amp; in query strings and drops duplicates.
        foreach (var r in Recursos(await PaginaAsync(c, url)))
        {
            var resp = await c.GetAsync(r);
            // The message names both the page and the resource, so a failure shows which asset
            // broke and with what status.
            Assert.True(resp.StatusCode == HttpStatusCode.OK, $"{url} carrega {r} -> {(int)resp.StatusCode}");
            // The key drops the query string, so "/js/site.js?v=abc" is stored as "/js/site.js"
            // and tests can look it up by plain path. Two URLs that differ only in the query share
            // one key, and the later one wins.
            conteudos[r.Split('?')[0]] = await resp.Content.ReadAsStringAsync();
        }
        return conteudos;
    }

    [Fact]
    public async Task Metas_carrega_o_flatpickr_com_o_idioma_pt_antes_do_script_da_pagina()
    {
        var c = await NovoUsuarioAsync(_web);
        var html = await PaginaAsync(c, "/Metas");
        Assert.Contains("flatpickr('#mzmDataMeta'", html);
        Assert.Contains("locale:'pt'", html);
        var js = await CarregarRecursosAsync(c, "/Metas");
        // The dictionary indexer throws if the page never referenced that path, so this line also
        // proves the page loads the file.
        Assert.Contains("flatpickr", js["/lib/flatpickr/dist/flatpickr.min.js"]);
        Assert.Contains("l10ns.pt", js["/lib/flatpickr/dist/l10n/pt.js"]);
        // The library tag must come before the inline call, or flatpickr would be undefined when
        // the inline script runs. The Contains checks above ensure neither IndexOf returns -1.
        Assert.True(html.IndexOf("flatpickr.min.js", StringComparison.Ordinal) < html.IndexOf("flatpickr('#mzmDataMeta'", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Calendario_chama_updateMoneyValue_que_o_script_do_site_define()
    {
        var c = await NovoUsuarioAsync(_web);
        var html = await PaginaAsync(c, "/Calendario");
        Assert.Contains("window.updateMoneyValue('kSaldo'", html);
        var js = await CarregarRecursosAsync(c, "/Calendario");
        Assert.Contains("window.updateMoneyValue = function", js["/js/site.js"]);
        // Same ordering rule: site.js must be loaded before the inline call that uses
        // updateMoneyValue.
        Assert.True(html.IndexOf("/js/site.js", StringComparison.Ordinal) < html.IndexOf("window.updateMoneyValue(", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Lancar_do_painel_chama_mzOpenArcade_que_o_script_do_site_define_e_leva_ao_lancamento_rapido()
    {
        var c = await NovoUsuarioAsync(_web);
        var html = await PaginaAsync(c, "/Dashboard");
        // The `window.mzOpenArcade &&` guard makes a missing function fail silently, so the test
        // also checks that site.js defines it and that the target page renders.
        Assert.Contains("event.preventDefault(); window.mzOpenArcade && window.mzOpenArcade();", html);
        var js = await CarregarRecursosAsync(c, "/Dashboard");
        Assert.Contains("window.mzOpenArcade = function () { window.location.href = '/Movimentacoes/Arcade'; };", js["/js/site.js"]);
        Assert.Contains("Lançamento rápido", await PaginaAsync(c, "/Movimentacoes/Arcade"));
    }

    [Fact]
    public async Task Csv_das_despesas_fixas_classicas_usa_formatNumberBR_que_o_script_do_site_define()
    {
        var c = await NovoUsuarioAsync(_web);
        // Later requests from this client render in the mode set here, so the next request gets
        // the classic view.
        await PaginaAsync(c, "/Home/SetUiMode?mode=classic&returnUrl=/Movimentacoes/FixedExpenses");
        var html = await PaginaAsync(c, "/Movimentacoes/FixedExpenses");
        Assert.Contains("formatNumberBR(Math.abs(", html);
        var js = await CarregarRecursosAsync(c, "/Movimentacoes/FixedExpenses");
        Assert.Contains("window.formatNumberBR = function (valor) {", js["/js/site.js"]);
    }

    [Fact]
    public async Task Botao_do_tour_das_despesas_fixas_classicas_fica_oculto_sem_o_Driver_js()
    {
        var c = await NovoUsuarioAsync(_web);
        await PaginaAsync(c, "/Home/SetUiMode?mode=classic&returnUrl=/Movimentacoes/FixedExpenses");
        var html = await PaginaAsync(c, "/Movimentacoes/FixedExpenses");
        // Only the opening tag is captured. If the button is absent, Value is empty and the
        // assertions below fail.
        var botao = Regex.Match(html, "<button id=\"btn-tour-help\"[^>]*>").Value;
        // The button starts hidden and has no d-flex class. It only shows if the page script sets
        // display to flex, and the page never loads driver.js.
        Assert.Contains("display:none;", botao);
        Assert.DoesNotContain("d-flex", botao);
        Assert.DoesNotContain("driver.js", html);
        Assert.Contains("tourBtn.style.display = 'flex';", html);
    }

    [Fact]
    public async Task Calibrar_saldo_do_painel_classico_envia_o_token_antiforgery_e_ajusta_o_saldo()
    {
        var c = await NovoUsuarioAsync(_web);
        var conta = await CriarContaAsync(_web, c, Unico("Corrente"), saldo: "100");
        await PaginaAsync(c, "/Home/SetUiMode?mode=classic&returnUrl=/Dashboard");
        var html = await PaginaAsync(c, "/Dashboard");
        // The exact jQuery call is asserted, so the script must send the token under this header
        // name, read from the hidden form field.
        Assert.Contains("url: '/Dashboard/SyncBalance', type: 'POST', headers: { RequestVerificationToken: $('input[name=\"__RequestVerificationToken\"]').val() }", html);
        var req = new HttpRequestMessage(HttpMethod.Post, "/Dashboard/SyncBalance")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["contaId"] = conta.ToString(), ["targetBalance"] = "350" }),
        };
        // The test sends the token under the same header name the script uses, so this exercises
        // the real antiforgery path.
        req.Headers.Add("RequestVerificationToken", Token(html));
        var r = await c.SendAsync(req);
        Assert.True(r.IsSuccessStatusCode, $"SyncBalance -> {(int)r.StatusCode}");
        Assert.True(JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty("success").GetBoolean());
        // The account was created with balance 100. Calibrating to 350 must make the current
        // balance exactly 350.
        Assert.Equal(350m, await c.GetFromJsonAsync<decimal>($"/Contas/{conta}/saldo-atual"));
        // A tela V2 Contas/Calibrar posta na mesma ação, com o token da página.
        await PaginaAsync(c, "/Home/SetUiMode?mode=v2&returnUrl=/Contas/Calibrar");
        var v2 = await PaginaAsync(c, "/Contas/Calibrar");
        Assert.Contains("headers: { RequestVerificationToken: $('input[name=\"__RequestVerificationToken\"]').val() }", v2);
        // The V2 page must render a non-empty token field, since its script reads the token from
        // that field.
        Assert.NotEmpty(Token(v2));
    }

    [Fact]
    public async Task Personalizar_widgets_do_painel_classico_envia_o_token_antiforgery_e_grava_o_layout()
    {
        var c = await NovoUsuarioAsync(_web);
        await PaginaAsync(c, "/Home/SetUiMode?mode=classic&returnUrl=/Dashboard");
        var html = await PaginaAsync(c, "/Dashboard");
        // Exactly two such fetch calls must be present, and each must carry the token header.
        Assert.Equal(2, Regex.Matches(html, Regex.Escape("fetch('/Dashboard/SavePreferences', { method: 'POST', headers: { 'Content-Type': 'application/json', RequestVerificationToken: $('input[name=\"__RequestVerificationToken\"]').val() }")).Count);
        // Hiding the "saldo" widget must come back from GetPreferences serialized as
        // "visible":false.
        var req = new HttpRequestMessage(HttpMethod.Post, "/Dashboard/SavePreferences") { Content = JsonContent.Create(new[] { new { id = "saldo", visible = false } }) };
        req.Headers.Add("RequestVerificationToken", Token(html));
        var r = await c.SendAsync(req);
        Assert.True(JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty("success").GetBoolean());
        Assert.Contains("\"visible\":false", await c.GetStringAsync("/Dashboard/GetPreferences"));
    }

    [Fact]
    public async Task Alertas_e_assistente_carregam_todos_os_scripts_e_o_manifesto_e_seus_icones()
    {
        var c = await NovoUsuarioAsync(_web);
        var v2 = await CarregarRecursosAsync(c, "/AiAssistant");
        Assert.Contains("transferButton", v2["/js/ai-assistant-transfer-v2.js"]);
        var manifesto = JsonDocument.Parse(v2["/manifest.json"]).RootElement;
        // Each icon listed in the served manifest must be served with the image/png media type.
        foreach (var icone in manifesto.GetProperty("icons").EnumerateArray())
            Assert.Equal("image/png", (await c.GetAsync(icone.GetProperty("src").GetString())).Content.Headers.ContentType?.MediaType);

        await PaginaAsync(c, "/Home/SetUiMode?mode=classic&returnUrl=/Alertas");
        var classico = await CarregarRecursosAsync(c, "/Alertas");
        Assert.Contains("/api/alertas/fcm-token", classico["/js/firebase-notifications.js"]);
        Assert.Contains("mzPush", classico["/js/alertas-push-init.js"]);
    }

    [Fact]
    public async Task No_modo_classico_os_links_para_telas_so_V2_abrem()
    {
        var c = await NovoUsuarioAsync(_web);
        var categoria = await CriarCategoriaAsync(_web, c, Unico("Casa"));
        var plano = Unico("Orçamento");
        // The plan covers the whole current month. For a 30-day month it runs from the 1st to
        // AddMonths(1).AddDays(-1), which is the 30th.
        var inicio = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        (await c.PostAsJsonAsync("/Planejamentos/Create", new
        {
            planejamentoDesc = plano, planejamentoDataini = inicio.ToString("yyyy-MM-dd"),
            planejamentoDataFim = inicio.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"), planejamentoValorPlan = 900m,
            planejamentoPercentualAviso = 80, planejamentoTipo = 1, categorias = new[] { new { categoriaId = categoria, valorPlanejado = 900m } },
        })).EnsureSuccessStatusCode();
        // The description is unique per run, so SingleAsync finds exactly this plan and fails on
        // zero or several matches.
        var id = await _web.ComBancoAsync(db => db.Planejamentos.Where(p => p.PlanejamentoDesc == plano).Select(p => p.PlanejamentoId).SingleAsync());

        await PaginaAsync(c, "/Home/SetUiMode?mode=classic");
        // The dashboard has no mz-v2 marker, which confirms the classic mode is in effect before
        // the V2-only screens are opened.
        Assert.DoesNotContain("mz-v2", await PaginaAsync(c, "/Dashboard"));
        // Each pair is a V2-only URL and text that must appear on it, so a missing or empty page
        // fails.
        foreach (var (url, texto) in new[] { ("/Metas", "Metas"), ("/Investimentos", "investimento"), ("/Investimentos/IRPF", "IRPF"),
                     ($"/Planejamentos/Detail/{id}", plano), ("/Relatorios/IRPF", "IRPF"), ("/CarneLeo/Configuracoes", "Carnê-Leão") })
            Assert.Contains(texto, await TextoAsync(c, url));
    }

    [Fact]
    public async Task Transferencia_fixa_criada_responde_success_como_a_tela_le_e_entra_na_lista()
    {
        var c = await NovoUsuarioAsync(_web);
        var origem = await CriarContaAsync(_web, c, Unico("Corrente"));
        var destino = await CriarContaAsync(_web, c, Unico("Reserva"));
        var tela = await PaginaAsync(c, "/Movimentacoes/FixedTransfers");
        // The screen only acts on a truthy success field, so the response below must expose that
        // exact property.
        Assert.Contains("if (data.success)", tela);

        var desc = Unico("Aporte mensal");
        // O script da tela envia este JSON.
        var r = await c.PostAsJsonAsync("/Movimentacoes/CreateFixedTransfer", new
        {
            descricao = desc, valor = 250m, contaOrigemId = origem, contaDestinoId = destino, diaVencimento = 10,
            dataFim = (string?)null, observacao = (string?)null, ownerUsuarioId = 0,
        });
        var json = await r.Content.ReadFromJsonAsync<JsonElement>();
        // The failure message shows the whole JSON, including any error the server returned.
        Assert.True(json.GetProperty("success").GetBoolean(), json.ToString());
        // Com success a tela volta à lista de fixas.
        Assert.Contains("window.location.href = '/Movimentacoes/FixedExpenses'", tela);
        // The created fixed transfer must appear on the list the screen redirects to.
        Assert.Contains(desc, await TextoAsync(c, "/Movimentacoes/FixedExpenses"));
    }

    [Fact]
    public async Task Nova_movimentacao_sem_parametros_abre_sem_erro_de_campo_obrigatorio()
    {
        var c = await NovoUsuarioAsync(_web);
        // O texto da página, sem as mensagens data-val-* que a validação do cliente só mostra num envio.
        var html = Regex.Replace(await TextoAsync(c, "/Movimentacoes/Create"), "<[^>]*>", " ");
        Assert.DoesNotContain("field is required", html);
        Assert.Contains("Nova movimentação", html);
    }

    [Fact]
    public async Task Na_edicao_local_configuracoes_e_migracao_nao_levam_a_controles_removidos()
    {
        // As views e o menu leem a edição do IEditionService do pedido; aqui ele diz "Local".
        using var local = _web.Local();
        // This client talks to the local-edition host created above, and the host is disposed at
        // the end of the test.
        var c = await _web.NovoUsuarioEmAsync(local);

        var html = await PaginaAsync(c, "/Settings") + await PaginaAsync(c, "/Migracao") + await PaginaAsync(c, "/Dashboard");
        // This collects every root-relative href and form action from the three pages.
        var links = Regex.Matches(html, "(?:href|action)=\"(/[^\"]*)\"").Select(m => m.Groups[1].Value).ToList();
        Assert.Contains("/Migracao", links);
        // The pattern matches a removed controller only at a path boundary. For example, /Pluggy,
        // /Pluggy/Conectar and /pluggy?x match, but /PluggyX does not.
        Assert.DoesNotContain(links, l => Regex.IsMatch(l, "^/(Pluggy|Exportar|Premium|Compartilhamentos)(/|\\?|$)", RegexOptions.IgnoreCase));
        Assert.Contains("data-edition=\"local\"", html);
    }

    [Fact]
    public async Task Na_edicao_local_o_passo_do_extrato_do_painel_nao_leva_ao_open_finance()
    {
        using var local = _web.Local();
        var c = await _web.NovoUsuarioEmAsync(local);
        await CriarContaAsync(_web, c, Unico("Conta"));   // com conta e sem importação o passo oferece as rotas do extrato
        var html = await PaginaAsync(c, "/Dashboard");
        // The statement step must offer the reconciliation route as its ghost button instead of
        // the Pluggy link.
        Assert.Contains("href=\"/Reconciliation\" class=\"dvv-step-btn ghost\"", html);
        Assert.DoesNotContain("href=\"/Pluggy\"", html);
    }
}
