/*
 * Drives the transaction pages through their forms and JSON endpoints. It covers launching
 * expenses and transfers, filtering settled entries, and editing and materializing a fixed-expense
 * template. It also covers forms prefilled from assistant URLs, the quick launch, installment
 * transfers edited together with the following ones, and the links the list and calendar build for
 * forecasts. Setup goes through the PaginasDados helpers, and results are checked either in the
 * rendered page or straight in the database through ComBancoAsync. Names carry random suffixes
 * from Unico, so queries match only this test's rows.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using static NorsaRo.Tests.Web.Pages.PaginasDados;
using static NorsaRo.Tests.Web.Pages.WebAppFixture;

namespace NorsaRo.Tests.Web.Pages;

[Collection(WebAppCollection.Name)]
public class MovimentacoesPagesTests
{
    private readonly WebAppFixture _web;
    public MovimentacoesPagesTests(WebAppFixture web) => _web = web;

    [Fact]
    public async Task Lancamento_e_transferencia_pelos_formularios_aparecem_na_lista()
    {
        var c = await NovoUsuarioAsync(_web);
        var corrente = await CriarContaAsync(_web, c, Unico("Corrente"));
        var poupanca = await CriarContaAsync(_web, c, Unico("Poupança"));
        var mercado = await CriarCategoriaAsync(_web, c, Unico("Mercado"));

        var feira = Unico("Feira");
        // LancarDespesaAsync returns the path the form redirected to, and the new entry is looked
        // for there.
        var destino = await LancarDespesaAsync(c, corrente, mercado, feira, "45,90");
        var lista = await TextoAsync(c, destino);
        Assert.Contains(feira, lista);
        // The 45,90 expense is listed as a negative amount.
        Assert.Contains("-45,90", lista);

        var reserva = Unico("Reserva");
        // The transfer form takes Valor with a dot decimal, unlike the comma amounts of the
        // expense form, and this transfer has a single installment.
        var r = await EnviarAsync(c, "/Movimentacoes/Transferencia", "/Movimentacoes/Transferencia", new()
        {
            ["ContaOrigemId"] = corrente.ToString(),
            ["ContaDestinoId"] = poupanca.ToString(),
            ["Valor"] = "300.00",
            ["DataTransferencia"] = DateTime.Today.ToString("yyyy-MM-dd"),
            ["Descricao"] = reserva,
            ["NumeroParcelas"] = "1",
        });
        // The body goes into the failure message, so a form returned with validation errors shows
        // them.
        Assert.True(r.StatusCode == HttpStatusCode.Redirect, await r.Content.ReadAsStringAsync());
        lista = await TextoAsync(c, r.Headers.Location!.ToString());
        Assert.Contains(reserva, lista);
        // The success message appears on the list page the redirect leads to.
        Assert.Contains("Transferência criada com sucesso", lista);
    }
    [Fact]
    public async Task Somente_efetivadas_lista_as_efetivadas_e_nao_as_pendentes()
    {
        var c = await NovoUsuarioAsync(_web);
        var conta = await CriarContaAsync(_web, c, Unico("Corrente"));
        var categoria = await CriarCategoriaAsync(_web, c, Unico("Mercado"));
        var marca = Unico("Feira");
        // Launched through the helper, this entry stays pending. The next one posts
        // MovimentacaoStatus true so that it is saved as settled.
        await LancarDespesaAsync(c, conta, categoria, marca + " pendente", "10,00");
        var paga = new Dictionary<string, string>
        {
            ["TipoMovimentacao"] = "S", ["MovimentacaoDesc"] = marca + " paga", ["MovimentacaoValor"] = "20,00",
            ["MovimentacaoData"] = DateTime.Today.ToString("yyyy-MM-dd"), ["ContaId"] = conta.ToString(), ["CategoriaId"] = categoria.ToString(),
            ["MovimentacaoParcTot"] = "1", ["OwnerUsuarioId"] = "0", ["MovimentacaoOrigemId"] = "0", ["MovimentacaoStatus"] = "true",
        };
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, "/Movimentacoes/Create?tipoForca=despesa", "/Movimentacoes/Create", paga)).StatusCode);

        // status=true together with the escaped shared prefix narrows the list to this test's
        // settled entries.
        var lista = await TextoAsync(c, $"/Movimentacoes?status=true&descricao={Uri.EscapeDataString(marca)}");
        Assert.Contains(marca + " paga", lista);
        Assert.DoesNotContain(marca + " pendente", lista);
    }
    [Fact]
    public async Task Despesa_fixa_editada_mantem_a_conta_e_efetivada_fica_confirmada()
    {
        var c = await NovoUsuarioAsync(_web);
        var contaNome = Unico("Corrente");
        var conta = await CriarContaAsync(_web, c, contaNome);
        var categoria = await CriarCategoriaAsync(_web, c, Unico("Aluguel"));
        // With MovimentacaoDespfixa true and an end date a year ahead, the saved row is the
        // fixed-expense template.
        var campos = new Dictionary<string, string>
        {
            ["TipoMovimentacao"] = "S", ["MovimentacaoDesc"] = Unico("Aluguel"), ["MovimentacaoValor"] = "1200,00",
            ["MovimentacaoData"] = DateTime.Today.ToString("yyyy-MM-dd"), ["ContaId"] = conta.ToString(),
            ["CategoriaId"] = categoria.ToString(), ["MovimentacaoParcTot"] = "1", ["OwnerUsuarioId"] = "0",
            ["MovimentacaoOrigemId"] = "0", ["MovimentacaoDespfixa"] = "true",
            ["MovimentacaoDataFinalDespFixa"] = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"),
        };
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, "/Movimentacoes/Create?tipoForca=despesa", "/Movimentacoes/Create", new(campos))).StatusCode);
        // The template is found by its description and the fixed flag. Its owner and id are kept
        // so it can be read back after the edit.
        var (u, id) = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.MovimentacaoDesc == campos["MovimentacaoDesc"] && m.MovimentacaoDespfixa).Select(m => ValueTuple.Create(m.UsuarioId, m.MovimentacaoId)).SingleAsync());

        campos["MovimentacaoDesc"] = Unico("Aluguel novo");
        // The "0" format writes the id as a bare integer in the path.
        var editar = $"/Movimentacoes/EditFixedExpenseTemplate/{id:0}";
        // The same fields are posted back with only a new description, and the template's account
        // must survive the edit.
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, editar, editar, new(campos))).StatusCode);
        // Reading by owner and id ties the check to this template alone.
        var conteudo = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.UsuarioId == u && m.MovimentacaoId == id).Select(m => new { m.MovimentacaoDesc, m.MovimentacaoConta }).SingleAsync());
        Assert.Equal(campos["MovimentacaoDesc"], conteudo.MovimentacaoDesc.Trim());
        // The template keeps the account's name in MovimentacaoConta, and both stored texts are
        // compared trimmed.
        Assert.Equal(contaNome, conteudo.MovimentacaoConta?.Trim());

        // Materializing posts JSON, so the antiforgery token goes in the RequestVerificationToken
        // header, taken from the edit page.
        var efetivar = new HttpRequestMessage(HttpMethod.Post, "/Movimentacoes/MaterializeFixedExpenseProxy")
        { Content = JsonContent.Create(new { TemplateId = id, TargetDate = DateTime.Today }) };
        efetivar.Headers.Add("RequestVerificationToken", Token(await PaginaAsync(c, editar)));
        var r = await c.SendAsync(efetivar);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        // The entry made from the template points back to it through MovimentacaoOrigemTemplateId
        // and must be confirmed, with position C.
        Assert.Equal("C", await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.UsuarioId == u && m.MovimentacaoOrigemTemplateId == id).Select(m => m.MovimentacaoPosicao).SingleAsync()));
    }
    [Fact]
    public async Task Create_aberto_pelo_assistente_vem_preenchido_com_a_url()
    {
        var c = await _web.UsuarioAsync();
        var mercado = await CriarCategoriaAsync(_web, c, Unico("Mercado"));
        var transporte = await CriarCategoriaAsync(_web, c, Unico("Transporte"));
        // Subcategory ids count from 1 in each category, so both of these are 1.
        foreach (var (cat, nome) in new[] { (mercado, "Supermercado"), (transporte, "Ônibus") })
            (await c.PostAsJsonAsync("/api/Subcategorias", new { CategoriaId = cat, SubcategoriaDes = nome, IsDeleted = false })).EnsureSuccessStatusCode();
        // The query string carries what an assistant opens with: a dotted value, a description, a
        // category, subcategory 1, a date, three installments, a note and type S.
        var html = await TextoAsync(c, $"/Movimentacoes/Create?valor=45.90&desc=mercado&categoriaId={mercado}&subcategoriaId=1&data=2024-05-10&parcelas=3&obs=feira&tipo=S");
        Assert.Matches("id=\"MovimentacaoValor\"[^>]*value=\"45.90\"", html);
        Assert.Matches("id=\"MovimentacaoDesc\" name=\"MovimentacaoDesc\" value=\"mercado\"", html);
        // Subcategory 1 exists in both categories. Only the chosen category's option is selected,
        // while the other is listed unselected.
        Assert.Matches($"<option value=\"{mercado}\" selected=\"selected\">", html);
        Assert.Matches($"data-cat=\"{mercado}\" selected=\"selected\">Supermercado<", html);
        Assert.Matches($"data-cat=\"{transporte}\">Ônibus<", html);
        Assert.Matches("id=\"MovimentacaoParcTot\" name=\"MovimentacaoParcTot\" value=\"3\"", html);
        Assert.Matches(">\\s*feira</textarea>", html);
    }
    [Fact]
    public async Task Lancamento_rapido_sem_descricao_leva_a_subcategoria_da_categoria_escolhida()
    {
        var c = await NovoUsuarioAsync(_web);
        var conta = await CriarContaAsync(_web, c, Unico("Corrente"));
        var mercado = await CriarCategoriaAsync(_web, c, Unico("Mercado"));
        var transporte = await CriarCategoriaAsync(_web, c, Unico("Transporte"));
        // Subcategory ids count from 1 in each category, so both of these are 1.
        foreach (var (cat, nome) in new[] { (mercado, "Supermercado"), (transporte, "Ônibus") })
            (await c.PostAsJsonAsync("/api/Subcategorias", new { CategoriaId = cat, SubcategoriaDes = nome, IsDeleted = false })).EnsureSuccessStatusCode();
        // A quick launch with an empty description and subcategory 1 of the transport category,
        // whose header carries the token from the Arcade page.
        var lancar = new HttpRequestMessage(HttpMethod.Post, "/Movimentacoes/ArcadeLaunch")
        { Content = JsonContent.Create(new { Mode = "despesa", Valor = 4.5m, Data = DateTime.Today.ToString("yyyy-MM-dd"), ContaId = conta, CategoriaId = transporte, SubcategoriaId = 1, Descricao = "" }) };
        lancar.Headers.Add("RequestVerificationToken", Token(await PaginaAsync(c, "/Movimentacoes/Arcade")));
        Assert.Contains("\"success\":true", await (await c.SendAsync(lancar)).Content.ReadAsStringAsync());
        // The expense is stored negative, -4.5 for the 4.5 sent, which lets the query pick this
        // single row.
        var m = await _web.ComBancoAsync(db => db.Movimentacaos.Where(x => x.CategoriaId == transporte && x.ContaId == conta && x.MovimentacaoValor == -4.5m).Select(x => new { x.MovimentacaoDesc, x.MovimentacaoSubcategoria }).SingleAsync());
        // The description is filled from the chosen category's subcategory, not from the other
        // category's subcategory that also has id 1.
        Assert.EndsWith(" - Ônibus", m.MovimentacaoDesc);
        Assert.Equal("Ônibus", m.MovimentacaoSubcategoria);
    }
    [Fact]
    public async Task Mes_lancado_de_despesa_fixa_leva_o_modelo_a_tela_de_despesas_fixas()
    {
        var c = await NovoUsuarioAsync(_web);
        var campos = new Dictionary<string, string>
        {
            ["TipoMovimentacao"] = "S", ["MovimentacaoDesc"] = Unico("Aluguel"), ["MovimentacaoValor"] = "1200,00",
            ["MovimentacaoData"] = DateTime.Today.ToString("yyyy-MM-dd"), ["ContaId"] = (await CriarContaAsync(_web, c, Unico("Corrente"))).ToString(),
            ["CategoriaId"] = (await CriarCategoriaAsync(_web, c, Unico("Aluguel"))).ToString(), ["MovimentacaoParcTot"] = "1", ["OwnerUsuarioId"] = "0",
            ["MovimentacaoOrigemId"] = "0", ["MovimentacaoDespfixa"] = "true", ["MovimentacaoDataFinalDespFixa"] = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"),
        };
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, "/Movimentacoes/Create?tipoForca=despesa", "/Movimentacoes/Create", new(campos))).StatusCode);
        // The template is the row saved with the fixed flag on.
        var modelo = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.MovimentacaoDesc == campos["MovimentacaoDesc"] && m.MovimentacaoDespfixa).Select(m => m.MovimentacaoId).SingleAsync());
        // The forecast's Lançar: next month's entry, made from the template.
        campos["MovimentacaoDespfixa"] = "false";
        // With the origin template id, the flag off and a date a month ahead, posting creates that
        // month's entry from the template.
        campos["MovimentacaoOrigemTemplateId"] = modelo.ToString("0");
        campos["MovimentacaoData"] = DateTime.Today.AddMonths(1).ToString("yyyy-MM-dd");
        // The form is opened as Create with baseId, the way it is reached from the forecast.
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, $"/Movimentacoes/Create?baseId={modelo:0}", "/Movimentacoes/Create", campos)).StatusCode);
        var mes = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.MovimentacaoOrigemTemplateId == modelo && m.MovimentacaoDesc == campos["MovimentacaoDesc"]).Select(m => m.MovimentacaoId).SingleAsync());

        // The month's edit page must link both to the template's editor and to its own edit page.
        var html = await PaginaAsync(c, $"/Movimentacoes/Edit/{mes:0}");
        Assert.Contains($"href=\"/Movimentacoes/EditFixedExpenseTemplate/{modelo:0}\"", html);
        Assert.Contains($"href=\"/Movimentacoes/Edit/{mes:0}\"", html);
    }
    [Fact]
    public async Task Transferencia_parcelada_editada_com_as_seguintes_mantem_o_numero_de_cada_parcela()
    {
        var c = await NovoUsuarioAsync(_web);
        var corrente = await CriarContaAsync(_web, c, Unico("Corrente"));
        var poupancaNome = Unico("Poupança");
        var poupanca = await CriarContaAsync(_web, c, poupancaNome);
        var poupar = Unico("Poupar");
        // Three installments of 100 from checking to savings. The outgoing leg is described as
        // "Transferência para" followed by the savings name and the description.
        var campos = new Dictionary<string, string>
        {
            ["ContaOrigemId"] = corrente.ToString(), ["ContaDestinoId"] = poupanca.ToString(), ["Valor"] = "100.00",
            ["DataTransferencia"] = DateTime.Today.ToString("yyyy-MM-dd"), ["Descricao"] = poupar, ["NumeroParcelas"] = "3",
        };
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, "/Movimentacoes/Transferencia", "/Movimentacoes/Transferencia", campos)).StatusCode);
        var saida = $"Transferência para {poupancaNome} - {poupar}";
        // The outgoing leg of the first installment is the one edited.
        var id = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.MovimentacaoDesc.StartsWith(saida) && m.MovimentacaoParcatual == 1).Select(m => m.MovimentacaoId).SingleAsync());

        // The edit form as the browser posts it: its hidden fields and the description it shows, a new amount.
        var editar = $"/Movimentacoes/EditTransferencia/{id:0}";
        var html = WebUtility.HtmlDecode(await PaginaAsync(c, editar));
        // Every hidden input becomes a form field keyed by its name, taken from the decoded HTML.
        campos = System.Text.RegularExpressions.Regex.Matches(html, "<input type=\"hidden\"[^>]*name=\"(\\w+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        // The description is posted as the form shows it, so any installment suffix it displays
        // goes back unchanged.
        campos["Descricao"] = System.Text.RegularExpressions.Regex.Match(html, "name=\"Descricao\" value=\"([^\"]*)\"").Groups[1].Value;
        campos["__RequestVerificationToken"] = Token(html);
        // The visible fields are set as the form posts them: the same accounts and date, amount
        // 120.00, and UpdateFuture true to carry the edit to the following installments.
        foreach (var (k, v) in new[] { ("ContaOrigemId", corrente.ToString()), ("ContaDestinoId", poupanca.ToString()), ("Valor", "120.00"), ("DataTransferencia", DateTime.Today.ToString("yyyy-MM-dd")), ("UpdateFuture", "true") })
            campos[k] = v;
        Assert.Equal(HttpStatusCode.Redirect, (await c.PostAsync(editar, new FormUrlEncodedContent(campos))).StatusCode);

        // Rows are ordered by installment number, and all must still start with the outgoing leg's
        // description.
        var descricoes = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.MovimentacaoDesc.StartsWith(saida)).OrderBy(m => m.MovimentacaoParcatual).Select(m => m.MovimentacaoDesc).ToListAsync());
        // Each leg keeps its own label, "(Parcela n/3)" for n from 1 to 3, so the edit must not
        // copy the first installment's label onto the others.
        Assert.Equal(new[] { 1, 2, 3 }.Select(n => $"{saida} (Parcela {n}/3)"), descricoes);
    }
    [Fact]
    public async Task Transferencia_aberta_pelo_assistente_vem_preenchida_com_a_url()
    {
        var c = await NovoUsuarioAsync(_web);
        var origem = await CriarContaAsync(_web, c, Unico("Corrente"));
        var destino = await CriarContaAsync(_web, c, Unico("Poupança"));
        // The redirect ParseExpense makes of "transferir 200 da Corrente para a Poupança".
        var html = await TextoAsync(c, $"/Movimentacoes/Transferencia?valor=200.00&contaOrigemId={origem}&contaDestinoId={destino}&data=2024-05-10&obs=reserva");
        Assert.Matches("id=\"Valor\"[^>]*value=\"200.00\"", html);
        // Each account's select is found first, then the selected option after it across lines, so
        // origin and destination are checked separately.
        Assert.Matches($"<select[^>]*id=\"ContaOrigemId\"(?s).*?<option value=\"{origem}\" selected=\"selected\"", html);
        Assert.Matches($"<select[^>]*id=\"ContaDestinoId\"(?s).*?<option value=\"{destino}\" selected=\"selected\"", html);
        Assert.Matches("id=\"DataTransferencia\"[^>]*value=\"2024-05-10\"", html);
        Assert.Matches(">\\s*reserva</textarea>", html);
    }
    [Fact]
    public async Task Lancar_de_transferencia_fixa_e_de_previsao_de_fatura_abre_a_tela_de_cada_uma()
    {
        var c = await NovoUsuarioAsync(_web);
        var corrente = await CriarContaAsync(_web, c, Unico("Corrente"));
        var poupanca = await CriarContaAsync(_web, c, Unico("Poupança"));
        var aporte = Unico("Aporte");
        (await c.PostAsJsonAsync("/Movimentacoes/CreateFixedTransfer", new { ContaOrigemId = corrente, ContaDestinoId = poupanca, Valor = 300m, Descricao = aporte, DiaVencimento = 15, DataFim = DateTime.Today.AddYears(1) })).EnsureSuccessStatusCode();
        // The fixed transfer created above is due on day 15 for a year, and its template is found
        // by description and fixed flag.
        var id = await _web.ComBancoAsync(db => db.Movimentacaos.Where(m => m.MovimentacaoDesc == aporte && m.MovimentacaoDespfixa).Select(m => m.MovimentacaoId).SingleAsync());
        var cartao = Unico("Cartao");
        // A card account (type R), closing on day 5 and due on day 12.
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, "/Contas/Create?tipo=R", "/Contas/Create", new()
            { ["ContaTipo"] = "R", ["ContaDes"] = cartao, ["BancoId"] = NorsaRo.Tests.Api.ApiFactory.BancoId.ToString(), ["ContaFechamentoFatura"] = "5", ["ContaVencimentoFatura"] = "12" })).StatusCode);
        var cartaoId = await _web.ComBancoAsync(db => db.Conta.Where(x => x.ContaDes == cartao).Select(x => x.ContaId).SingleAsync());
        // One expense on the card gives the list an invoice forecast.
        await LancarDespesaAsync(c, cartaoId, await CriarCategoriaAsync(_web, c, Unico("Restaurante")), Unico("Jantar"), "90,00");

        // The window runs from the first day of last month to two months ahead, which covers the
        // forecasts of both the fixed transfer and the invoice.
        var html = await PaginaAsync(c, $"/Movimentacoes?dataInicio={DateTime.Today.AddMonths(-1):yyyy-MM-01}&dataFim={DateTime.Today.AddMonths(2):yyyy-MM-dd}");
        // The fixed transfer's launch link must go to MaterializeFixedTransfer, not to Create with
        // baseId.
        Assert.Contains($"href=\"/Movimentacoes/MaterializeFixedTransfer?templateId={id:0}&amp;data=", html);
        Assert.DoesNotContain($"Create?baseId={id:0}&amp;", html);
        // The invoice forecast links to the card's invoice, and no link may be built with baseId
        // 0.
        Assert.Contains($"href=\"/Cartoes/Fatura/{cartaoId}?mesAno=", html);
        Assert.DoesNotContain("Create?baseId=0&amp;", html);
    }
    [Fact]
    public async Task Calendario_leva_as_previsoes_a_fatura_a_transferencia_fixa_e_ao_lancamento_com_os_parametros_das_acoes()
    {
        var c = await NovoUsuarioAsync(_web);
        var corrente = await CriarContaAsync(_web, c, Unico("Corrente"));
        var poupanca = await CriarContaAsync(_web, c, Unico("Poupança"));
        var categoria = await CriarCategoriaAsync(_web, c, Unico("Aluguel"));
        var aporte = Unico("Aporte");
        (await c.PostAsJsonAsync("/Movimentacoes/CreateFixedTransfer", new { ContaOrigemId = corrente, ContaDestinoId = poupanca, Valor = 300m, Descricao = aporte, DiaVencimento = 15, DataFim = DateTime.Today.AddYears(1) })).EnsureSuccessStatusCode();
        var aluguel = Unico("Aluguel");
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, "/Movimentacoes/Create?tipoForca=despesa", "/Movimentacoes/Create", new()
        {
            ["TipoMovimentacao"] = "S", ["MovimentacaoDesc"] = aluguel, ["MovimentacaoValor"] = "1200,00", ["MovimentacaoData"] = DateTime.Today.ToString("yyyy-MM-dd"),
            ["ContaId"] = corrente.ToString(), ["CategoriaId"] = categoria.ToString(), ["MovimentacaoParcTot"] = "1", ["OwnerUsuarioId"] = "0",
            ["MovimentacaoOrigemId"] = "0", ["MovimentacaoDespfixa"] = "true", ["MovimentacaoDataFinalDespFixa"] = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"),
        })).StatusCode);
        var cartao = Unico("Cartao");
        Assert.Equal(HttpStatusCode.Redirect, (await EnviarAsync(c, "/Contas/Create?tipo=R", "/Contas/Create", new()
            { ["ContaTipo"] = "R", ["ContaDes"] = cartao, ["BancoId"] = NorsaRo.Tests.Api.ApiFactory.BancoId.ToString(), ["ContaFechamentoFatura"] = "5", ["ContaVencimentoFatura"] = "12" })).StatusCode);
        var cartaoId = await _web.ComBancoAsync(db => db.Conta.Where(x => x.ContaDes == cartao).Select(x => x.ContaId).SingleAsync());
        // An expense on the card gives the calendar an invoice forecast.
        await LancarDespesaAsync(c, cartaoId, categoria, Unico("Jantar"), "90,00");
        // The ids of the two templates, each found by its description and the fixed flag.
        var (transferencia, despesa) = await _web.ComBancoAsync(async db => (
            await db.Movimentacaos.Where(m => m.MovimentacaoDesc == aporte && m.MovimentacaoDespfixa).Select(m => m.MovimentacaoId).SingleAsync(),
            await db.Movimentacaos.Where(m => m.MovimentacaoDesc == aluguel && m.MovimentacaoDespfixa).Select(m => m.MovimentacaoId).SingleAsync()));

        // A previsão da fatura cai neste mês ou no próximo, conforme o dia do fechamento.
        var proximo = DateTime.Today.AddMonths(1);
        var html = await PaginaAsync(c, "/Calendario") + await PaginaAsync(c, $"/Calendario?mes={proximo.Month}&ano={proximo.Year}");
        Assert.Contains($"/Movimentacoes/Create?baseId={despesa:0}\\u0026data=", html);
        Assert.Contains($"/Movimentacoes/MaterializeFixedTransfer?templateId={transferencia:0}\\u0026data=", html);
        // The fixed expense goes through Create with baseId, the fixed transfer through
        // MaterializeFixedTransfer, and the invoice forecast through the card's invoice page.
        Assert.Contains($"/Cartoes/Fatura/{cartaoId}?mesAno=", html);
    }
}
