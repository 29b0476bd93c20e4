#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using global::NorsaRo.API.Services.Desktop;
    #line default
    #line hidden
    #nullable restore
    #line (1,2)-(76,17) "/Views/_EditionOnlyViewImports.cshtml"
using System.Linq;

#line default
#line hidden
#nullable disable
#nullable restore
#line (2,2)-(5,14) "/Views/_EditionOnlyViewImports.cshtml"
using NorsaRo.API.Models.DTOs;

#line default
#line hidden
#nullable disable
#nullable restore
#line (3,2)-(71,15) "/Views/_EditionOnlyViewImports.cshtml"
using NorsaRo.Web.Helpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line (2,2)-(5,14) "/Views/_EditionOnlyViewImports.cshtml"
using NorsaRo.Web.Models.DTOs;

#line default
#line hidden
#nullable disable
#nullable restore
#line (6,2)-(24,28) "/Views/_EditionOnlyViewImports.cshtml"
using NorsaRo.Web.Services;

#line default
#line hidden
#nullable disable
#nullable restore
#line (9,2)-(62,58) "/Views/_EditionOnlyViewImports.cshtml"
#line default
#line hidden
#nullable disable
#nullable restore
#line (25,2)-(73,15) "/Views/_EditionOnlyViewImports.cshtml"
using NorsaRo.Licensing;

#line default
#line hidden
#nullable disable
#nullable restore
#line (26,2)-(60,57) "/Views/_EditionOnlyViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line (1,2)-(73,15) "/Views/_EditionOnlyViewImports.cshtml"
using NorsaRo.API.Services.Desktop;

#line default
#line hidden
#nullable disable
#nullable restore
#line (30,2)-(54,20) "/Views/_EditionOnlyViewImports.cshtml"
using NorsaRo.API.Helpers;

#line default
#line hidden
#nullable disable
    // The Identifier value ties this page class to the view path /Views/Dashboard/V2/Index.cshtml,
    // which is how the runtime associates the class with requests for that view.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Dashboard/V2/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Dashboard_V2_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<NorsaRo.API.Models.DTOs.DashboardSummaryDTO>
    #nullable disable
    {
        #line hidden
        /// <summary>
        /// Static, read-only attribute instances reused on every render and holding only constants:
        /// class and action pass through to the form as plain HTML, method is bound to
        /// FormTagHelper.Method, and name selects the partial view rendered in the hero heading.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("dvv-ai0-row"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("action", new global::Microsoft.AspNetCore.Html.HtmlString("/AiAssistant"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "get", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_3 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_HelpLink", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning disable 0649
        /// <summary>
        /// Holds the context of whichever tag helper element is being rendered. Each Begin on the
        /// scope manager replaces it and each End restores the enclosing one, so the form block and
        /// the partial block must each pair Begin with End before the next block starts.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning restore 0649
        /// <summary>
        /// A single runner per page instance executes the helpers attached to the current context,
        /// for both the form and the partial.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created on first access and then reused. It is built with StartTagHelperWritingScope and
        /// EndTagHelperWritingScope, so a tag helper's child content is written into a buffer
        /// rather than into the page until the helper asks for it.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// One field per tag helper type. Each is replaced by a fresh CreateTagHelper instance
        /// every time its element renders, so no helper state carries over from one element to the
        /// next.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Runs once per request. It computes every local from Model, ViewBag, User and the clock
        /// before writing any markup, then writes in page order. The Styles and Scripts delegates
        /// run only when the layout renders those sections, after this body has been written, but
        /// they capture the same locals, such as fcPts and uid.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (8,2)-(8,52) "/Views/Dashboard/V2/Index.cshtml"
// Places the page title in ViewData, which the layout and the partials of this request share.
ViewData["Title"] = "Dashboard";

#line default
#line hidden
#nullable disable

#nullable restore
#line (9,2)-(11,3) "/Views/Dashboard/V2/Index.cshtml"

    // Brazilian Portuguese culture used for every currency amount and month name below, so the
    // output stays pt-BR whatever the server culture is.
    var ptBr = new System.Globalization.CultureInfo("pt-BR");
    // C applies the culture's default currency pattern. For pt-BR that means the R$ symbol, dot
    // thousands and comma decimals, so 1234.5 becomes R$ 1.234,50. The hero, the KPIs, the pulse
    // cards and the lists use it.
    string C(decimal v) => v.ToString("C", ptBr);
    // C0 asks for exactly two decimals with the same currency pattern. Budget totals, goal values
    // and investment figures go through it.
    string C0(decimal v) => v.ToString("C2", ptBr);
    // P writes a double with a dot decimal and at most two places, which is what CSS width and
    // left values require. The pt-BR culture would write 33,33, an invalid declaration the browser
    // ignores. For example, 33.333 becomes 33.33 and 40 becomes 40.
    string P(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

#line default
#line hidden
#nullable disable

#nullable restore
#line (17,2)-(26,131) "/Views/Dashboard/V2/Index.cshtml"
    // ——— Mês em visualização (navegação passada ⇄ futura, cadeado no limite de projeção) ———
    var hoje = NorsaRo.API.Helpers.DateTimeHelper.Today;
    // The viewed year and month each fall back independently: Ano to the current year when it
    // isn't positive, and Mes to the current month when it is outside 1 to 12. A valid Mes with
    // Ano of 0 therefore shows that month of this year.
    var anoB  = Model.Ano > 0 ? Model.Ano : hoje.Year;
    var mesB  = (Model.Mes >= 1 && Model.Mes <= 12) ? Model.Mes : hoje.Month;
    // navRef is the first day of the viewed month. AddMonths crosses year boundaries, so the next
    // month after December is January of the following year, and the month before January is
    // December of the prior one. Both feed the arrow links.
    var navRef = new DateTime(anoB, mesB, 1);
    var navPrev = navRef.AddMonths(-1);
    var navNext = navRef.AddMonths(1);
    // The pt-BR long month name comes out in lower case, so only the first character is
    // upper-cased: a label starting "março de" becomes "Março de". The label is reused in the
    // banners, the hero subtitle and the navigation pill.
    string navLabel = navRef.ToString("MMMM 'de' yyyy", ptBr);
    navLabel = char.ToUpper(navLabel[0]) + navLabel.Substring(1);
    // Months are encoded as year × 100 + month so that one integer comparison follows calendar
    // order: December of a year ends in 12, and January of the next year ends in 01 under a larger
    // year prefix. Without a positive HorizonteMaxMesAno from the model, the horizon is the
    // current month.
    int horizYm = Model.HorizonteMaxMesAno > 0 ? Model.HorizonteMaxMesAno : hoje.Year * 100 + hoje.Month;
    // The check uses the month after the viewed one, so the horizon month itself can be reached
    // but the month beyond it cannot. The result decides whether the forward arrow is a link or a
    // disabled span.
    bool podeAvancar = (navNext.Year * 100 + navNext.Month) <= horizYm;

#line default
#line hidden
#nullable disable

#nullable restore
#line (28,2)-(52,4) "/Views/Dashboard/V2/Index.cshtml"
    // ——— Mês ———
    int diasNoMes = DateTime.DaysInMonth(anoB, mesB);
    var inicioMes = navRef;
    var fimMes = new DateTime(anoB, mesB, diasNoMes);
    // diaAtual counts the days already elapsed in the viewed month. It is the whole month when
    // today is past fimMes, 0 when today is before inicioMes, and today's day number otherwise. A
    // 30-day month viewed on the 15th gives 15.
    int diaAtual = hoje > fimMes ? diasNoMes : (hoje < inicioMes ? 0 : hoje.Day);
    // Share of the month elapsed, as a percentage, used to place the "hoje" marker on the ruler:
    // 15 of 30 days gives 50. The zero test guards the division, although DaysInMonth never
    // returns less than 28.
    double mesPct = diasNoMes > 0 ? (double)diaAtual / diasNoMes * 100 : 0;
    // Days left until the month closes: 30 − 15 = 15 in the example. For a future month diaAtual
    // is 0, so the whole month remains. For a past month diaAtual equals the month length, so the
    // result is 0.
    int diasRestantes = Math.Max(diasNoMes - diaAtual, 0);

#line default
#line hidden
#nullable disable

#nullable restore
#line 54
    // Saldo projetado = saldo de referência (snapshot confiável) + previsto
    var saldoRef = Model.SaldoInicioPeriodo != 0 ? Model.SaldoInicioPeriodo : Model.SaldoAtual;
    // saldoRef takes the start-of-period balance and falls back to the current balance only when
    // that value is exactly zero, so a genuine zero opening balance is replaced as well. projetado
    // adds the income still expected and subtracts the expenses still expected: a 1,000 reference
    // with 500 expected in and 300 expected out gives 1,200.
    var projetado = saldoRef + Model.ReceitasPrevistas - Model.DespesasPrevistas;
    // sobraMes is the month's total income minus its total expenses, independent of saldoRef. Zero
    // counts as "azul". This flag drives the hero pill, the month-balance KPI colour and the
    // month-balance pulse card.
    var sobraMes = Model.ReceitasMes - Model.DespesasMes;
    bool sobraAzul = sobraMes >= 0;

#line default
#line hidden
#nullable disable

#nullable restore
#line 59
    // Only the hour of this clock reading is used, to pick the initial greeting.
    var agoraRio = NorsaRo.API.Helpers.DateTimeHelper.Now;

#line default
#line hidden
#nullable disable

#nullable restore
#line 60
    // Hour bands are 0–4 madrugada, 5–11 dia, 12–17 tarde and 18–23 noite. The Scripts section
    // recomputes the same bands from the browser clock and overwrites the dvvGreet span, so this
    // server value shows only until that script runs, or permanently when scripts are off.
    string saudacao = agoraRio.Hour < 5 ? "Boa madrugada" : agoraRio.Hour < 12 ? "Bom dia" : agoraRio.Hour < 18 ? "Boa tarde" : "Boa noite";
    // The display name comes from the authenticated identity and is empty when there is none.
    var ownerDisplay = User.Identity?.Name ?? "";
    // For a name containing '@', the part before it is cut at its first '.', '_' or '-', so
    // "abc.def@…" gives "abc". Any other name yields its first space-separated word, so "Abc Def"
    // gives "Abc".
    var firstName = ownerDisplay.Contains('@') ? ownerDisplay.Split('@')[0].Split('.', '_', '-')[0] : (ownerDisplay.Split(' ').FirstOrDefault() ?? "");

#line default
#line hidden
#nullable disable

#nullable restore
#line 63
    // Upper-cases only the first letter, so "abc" becomes "Abc". A blank result stays empty, which
    // later makes the heading omit both the comma and the name.
    firstName = string.IsNullOrWhiteSpace(firstName) ? "" : char.ToUpper(firstName[0]) + firstName.Substring(1);

#line default
#line hidden
#nullable disable

#nullable restore
#line 68
    // Inputs of the month ruler. renda is the month's total income, gasto is the expenses already
    // paid, and aPagar is the expenses still expected. comprometido is the sum of the last two.
    decimal renda = Model.ReceitasMes;
    decimal gasto = Model.DespesasRealizadas;
    decimal aPagar = Model.DespesasPrevistas;
    decimal comprometido = gasto + aPagar;
    // The ruler scales to the larger of income and commitments, so the three segments together
    // never exceed 100%. Income of 5,000 with 2,000 paid and 1,000 due gives a scale of 5,000 and
    // widths of 40, 20 and 40. Income of 3,000 against 4,000 committed gives a scale of 4,000,
    // widths of 75 and 25, and no free segment.
    decimal regua = Math.Max(renda, comprometido);
    // Keeps the divisions below from dividing by zero when neither income nor commitments are
    // positive. In that case the ruler markup is skipped later anyway.
    if (regua <= 0) regua = 1;
    // sobraLivre may be negative. Its segment width is then clamped to 0, while the legend shows
    // its absolute value under the "Faltam" label.
    decimal sobraLivre = renda - comprometido;
    double wGasto = (double)(gasto / regua) * 100;
    double wPagar = (double)(aPagar / regua) * 100;
    double wSobra = sobraLivre > 0 ? (double)(sobraLivre / regua) * 100 : 0;

#line default
#line hidden
#nullable disable

#nullable restore
#line 80
    // ——— Fluxo de caixa projetado ———
    var fcInicio = Model.IsFutureMonth ? inicioMes : hoje;
    // The scheduled-flow series starts today for the current month and on the 1st for a future
    // month. For a past month today lies after fimMes, so no entry qualifies and the series holds
    // only its starting point. Entries come from ProximasContas, limited to dates from fcInicio to
    // fimMes inclusive and sorted by date.
    var futurosMes = Model.ProximasContas.Where(c => c.MovimentacaoData.Date >= fcInicio && c.MovimentacaoData.Date <= fimMes)
                                         .OrderBy(c => c.MovimentacaoData).ToList();
    // The running balance starts from the same saldoRef as the projected figure, so the spark line
    // and the hero value share a starting point.
    decimal saldoRun = saldoRef;
    // The first point marks the start date. x is a dd/MM label and y is the balance, matching the
    // p.x and p.y reads in the spark chart script.
    var fcPts = new List<object> { new { x = fcInicio.ToString("dd/MM"), y = saldoRun } };
    // Each entry adds its signed value, with expenses negative as the overdue filters below
    // assume, and emits one point. A 1,000 start followed by −200 and then +500 yields 1,000, 800
    // and 1,300. Several entries on the same day produce several points with the same label.
    foreach (var c in futurosMes) { saldoRun += c.MovimentacaoValor; fcPts.Add(new { x = c.MovimentacaoData.ToString("dd/MM"), y = saldoRun }); }

#line default
#line hidden
#nullable disable

#nullable restore
#line 89
    // Pulse cards are collected in priority order, and only the first four are shown. kind is the
    // CSS modifier (warn, good or info, matching the .dvv-ins rules), ico is a Bootstrap icon
    // class, tt and sub are the title and subtitle, and cta and href form the call to action.
    var added = new List<(string kind, string ico, string tt, string sub, string cta, string href)>();

#line default
#line hidden
#nullable disable

#nullable restore
#line 90
    // Expenses, meaning negative values, dated before today among the upcoming entries. Unlike the
    // flow series, this is not limited to the viewed month.
    var overdue = Model.ProximasContas.Where(c => c.MovimentacaoData.Date < hoje && c.MovimentacaoValor < 0).ToList();

#line default
#line hidden
#nullable disable

#nullable restore
#line 91
    // Incomes, meaning positive values, dated before today. This list is consulted only when there
    // is no overdue expense.
    var overdueIn = Model.ProximasContas.Where(c => c.MovimentacaoData.Date < hoje && c.MovimentacaoValor > 0).ToList();

#line default
#line hidden
#nullable disable

#nullable restore
#line 92
    // Expenses due from today through today plus seven days, both ends inclusive, so eight
    // calendar dates qualify.
    var dueWeek = Model.ProximasContas.Where(c => c.MovimentacaoData.Date >= hoje && c.MovimentacaoData.Date <= hoje.AddDays(7) && c.MovimentacaoValor < 0).ToList();

#line default
#line hidden
#nullable disable

#nullable restore
#line 94
    // "Ficou de trás": pendências arrastadas de meses anteriores (Model.Arrastado*).
    if (Model.ArrastadoQtd > 0)
    {
        // partes lists only the carried totals above zero. With both present they are joined as
        // "<a pagar> e <a receber>" ahead of "ainda em aberto.".
        var partes = new List<string>();
        if (Model.ArrastadoDespesas > 0) partes.Add($"{C(Model.ArrastadoDespesas)} a pagar");
        if (Model.ArrastadoReceitas > 0) partes.Add($"{C(Model.ArrastadoReceitas)} a receber");
        // The noun is pluralised by count: 1 gives "pendência" and 3 gives "pendências". This card
        // is added first, so it sits ahead of the overdue card in the four that survive.
        added.Add(("warn", "bi-hourglass-split", $"{Model.ArrastadoQtd} pendência{(Model.ArrastadoQtd > 1 ? "s" : "")} de meses anteriores",
            string.Join(" e ", partes) + " ainda em aberto.", "Ver o que ficou", "/Movimentacoes"));
    }

#line default
#line hidden
#nullable disable

#nullable restore
#line 107
    // The overdue-expense, overdue-income and due-this-week cards are mutually exclusive. Only the
    // first non-empty case, in that order, adds a card.
    if (overdue.Any())
    {

#line default
#line hidden
#nullable disable

#nullable restore
#line 109
// The values summed are negative, so Math.Abs shows a positive total: −120 and −80 give "R$ 200,00
// aguardando pagamento". A count of 2 pluralises both "conta" and "atrasada".
added.Add(("warn", "bi-exclamation-triangle-fill", $"{overdue.Count} conta{(overdue.Count > 1 ? "s" : "")} atrasada{(overdue.Count > 1 ? "s" : "")}", $"{C(Math.Abs(overdue.Sum(a => a.MovimentacaoValor)))} aguardando pagamento.", "Resolver agora", "/Movimentacoes"));

#line default
#line hidden
#nullable disable

#nullable restore
#line 110
    }
    else if (overdueIn.Any())
    {

#line default
#line hidden
#nullable disable

#nullable restore
#line 112
// Incomes are already positive, so this sum needs no Math.Abs.
added.Add(("warn", "bi-inbox-fill", $"{overdueIn.Count} recebimento{(overdueIn.Count > 1 ? "s" : "")} em atraso", $"{C(overdueIn.Sum(a => a.MovimentacaoValor))} que você esperava receber e ainda não caiu.", "Conferir", "/Movimentacoes"));

#line default
#line hidden
#nullable disable

#nullable restore
#line 113
    }
    else if (dueWeek.Any())
    {

#line default
#line hidden
#nullable disable

#nullable restore
#line 115
// The verb changes with the count as well: one bill gives "conta vence", more give "contas
// vencem".
added.Add(("warn", "bi-calendar-event-fill", $"{dueWeek.Count} conta{(dueWeek.Count > 1 ? "s vencem" : " vence")} em 7 dias", $"{C(Math.Abs(dueWeek.Sum(a => a.MovimentacaoValor)))} a pagar nesta semana.", "Ver contas", "/Movimentacoes"));

#line default
#line hidden
#nullable disable

#nullable restore
#line 116
    }

#line default
#line hidden
#nullable disable

#nullable restore
#line 118
    // Picks the budget with the highest Percentual. The result is null when PlanningItems is
    // empty.
    var topPlan = Model.PlanningItems.OrderByDescending(p => p.Percentual).FirstOrDefault();

#line default
#line hidden
#nullable disable

#nullable restore
#line 119
    // Only a budget at 85% or more produces a card.
    if (topPlan != null && topPlan.Percentual >= 85)
    {

#line default
#line hidden
#nullable disable

#nullable restore
#line 120
// At 100% or more the subtitle shows the overspend; below that it shows what is left. A 500 budget
// with 450 spent (90%) reads "R$ 50,00 restantes neste mês", and 600 spent (120%) reads "Estourou
// em R$ 100,00". The link opens that budget's detail page.
added.Add(("warn", "bi-pie-chart-fill", $"{topPlan.Descricao} em {topPlan.Percentual:F0}% do orçamento", topPlan.Percentual >= 100 ? $"Estourou em {C(topPlan.Gasto - topPlan.Orcamento)}." : $"{C(topPlan.Orcamento - topPlan.Gasto)} restantes neste mês.", "Ver orçamento", $"/Planejamentos/Detail/{topPlan.PlanejamentoId}"));

#line default
#line hidden
#nullable disable

#nullable restore
#line 121
    }

#line default
#line hidden
#nullable disable

#nullable restore
#line 122
    // The open invoice with the earliest due date, whichever card it belongs to.
    var topFatura = Model.FaturasAbertas.OrderBy(f => f.Vencimento).FirstOrDefault();

#line default
#line hidden
#nullable disable

#nullable restore
#line 123
    if (topFatura != null)
    {

#line default
#line hidden
#nullable disable

#nullable restore
#line 124
// The due text reads "vencida" when the date has passed, "vence hoje" when it falls on today, and
// "vence dd/MM" otherwise.
string venc = topFatura.Vencimento < hoje ? "vencida" : topFatura.Vencimento == hoje ? "vence hoje" : $"vence {topFatura.Vencimento:dd/MM}";

#line default
#line hidden
#nullable disable

#nullable restore
#line 125
// An overdue invoice becomes a warn card and therefore prevents the "Tudo sob controle" card. An
// invoice not yet due is only info. The link passes ContaId and MesAno to the invoice page.
added.Add((topFatura.Vencimento < hoje ? "warn" : "info", "bi-credit-card-2-front-fill", "Fatura " + topFatura.CartaoNome, $"{C(topFatura.Valor)} · {venc}.", "Ver fatura", $"/Cartoes/Fatura/{topFatura.ContaId}?mesAno={topFatura.MesAno}"));

#line default
#line hidden
#nullable disable

#nullable restore
#line 126
    }

#line default
#line hidden
#nullable disable

#nullable restore
#line 127
    // A non-negative month balance with positive income adds a good card. A non-negative balance
    // with zero income adds nothing. A negative balance adds a warn card.
    if (sobraAzul && renda > 0)
    {
        // Share of income left over: 1,000 left from 4,000 of income gives 25, printed as "≈ 25%".
        var pct = (double)(sobraMes / renda) * 100;

#line default
#line hidden
#nullable disable

#nullable restore
#line 129
added.Add(("good", "bi-graph-up-arrow", "Sobra prevista de " + C(sobraMes), $"≈ {pct:F0}% da sua renda do mês. Bom ritmo!", "Ver fluxo", "/Relatorios"));

#line default
#line hidden
#nullable disable

#nullable restore
#line 130
    }
    else if (!sobraAzul)
    {

#line default
#line hidden
#nullable disable

#nullable restore
#line 132
// Math.Abs turns the shortfall into a positive amount after the "Mês no vermelho" prefix.
added.Add(("warn", "bi-arrow-down-right-circle-fill", "Mês no vermelho: " + C(Math.Abs(sobraMes)), "As despesas previstas superam as receitas. Reveja os gastos.", "Ver despesas", "/Movimentacoes"));

#line default
#line hidden
#nullable disable

#nullable restore
#line 133
    }

#line default
#line hidden
#nullable disable

#nullable restore
#line 134
    // With no warn card, none of the warnings fired: nothing was carried over, nothing was overdue
    // or due this week, no budget reached 85%, no invoice was overdue, and the month closes
    // non-negative. That is exactly what the inserted message claims.
    if (!added.Any(i => i.kind == "warn"))
    {

#line default
#line hidden
#nullable disable

#nullable restore
#line 135
// Inserted at index 0 so it leads the grid and is never cut by the four-card limit.
added.Insert(0, ("good", "bi-emoji-smile-fill", "Tudo sob controle", "Nenhuma conta atrasada e o mês fecha no azul.", "Ver extrato", "/Movimentacoes"));

#line default
#line hidden
#nullable disable

#nullable restore
#line 136
    }

#line default
#line hidden
#nullable disable

#nullable restore
#line 137
    // At most four cards show. The five sources above add at most one card each (carried items,
    // the overdue chain, budget, invoice, month balance). When all five fire, the month-balance
    // card is the one left out. When the good card is inserted, at most three entries exist.
    var pulso = added.Take(4).ToList();

#line default
#line hidden
#nullable disable

#nullable restore
#line 141
    // paleta das metas (índice determinístico)
    string[] metaPalette = { "#06b6d4", "#8b5cf6", "#10b981", "#f59e0b", "#ec4899" };

#line default
#line hidden
#nullable disable

#nullable restore
#line 144
    // ViewBag is dynamic, so comparing with true gives false when IsPremium is missing or null.
    // Only a true value renders the investments widget.
    bool isPremium = ViewBag.IsPremium == true;

#line default
#line hidden
#nullable disable

#nullable restore
#line 145
    // The current user's UsuarioId claim, or "0" when there is none. It becomes part of the
    // localStorage key for the widget layout, so each user keeps a separate layout within the same
    // browser.
    var uid = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value ?? "0";

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n");
            // The CSS below is emitted wherever the layout renders the "Styles" section, not at
            // this point. The class suffixes it defines (.dvv-seg g/p/s, .dvv-fill and .dvv-pc
            // g/a/r, .dvv-ins warn/good/info, .dvv-bdg late/today/proj/pend, .dvv-pill azul/verm)
            // are the exact strings the C# picks, so renaming one side breaks the styling.
            DefineSection("Styles", async() => {
                // At 920px and below, the two- and three-column grids and the onboarding steps
                // collapse to one column and the investments grid drops to two. At 560px the hero
                // padding, projected value size and spark width tighten further.
                WriteLiteral(@"
<style>
/* ═══ Dashboard V2 ""Cockpit"" — acento ciano (tokens do mz-v2-kit) ═══ */
/* Os modais ficam FORA de .dvv (são irmãos do container, no fim da página). Sem citá-los
   aqui, --mzk-accent-bg caía no default claro do body no tema escuro — e a caixa de
   explicação da calibração ficava com fundo quase branco e texto cinza-claro em cima,
   ilegível. Token novo de acento nesta tela precisa entrar nos DOIS seletores. */
body.mz-v2 .dvv,
body.mz-v2 #syncBalanceModal,
body.mz-v2 #dvvCustomizerModal { --mzk-accent:#06b6d4; --mzk-accent-bg:#ecfeff; }
[data-bs-theme=""dark""] body.mz-v2 .dvv,
[data-bs-theme=""dark""] body.mz-v2 #syncBalanceModal,
[data-bs-theme=""dark""] body.mz-v2 #dvvCustomizerModal { --mzk-accent-bg:rgba(6,182,212,.16); }
.dvv .pos{color:var(--mzk-green)!important} .dvv .neg{color:var(--mzk-red)!important}
.dvv .seclabel{display:block;font-size:.66rem;font-weight:800;letter-spacing:1.6px;color:var(--mzk-mut);text-transform:uppercase;margin:0 2px 9px;}

/* HERO */
.dvv-hero{position:relative;overflow:hidden;background:linear-gradient(125deg,var(--mzk-navy1) 0%,var(--mzk-navy2) 48%,var(--mzk-navy3) 100%);
  border-radius:24px;color:#fff;padding:24px 26px 22px;box-shadow:0 22px 55px -24px rgba(15,23,42,.6);margin-bottom:16px;}
.dvv-hero::before{content:"""";position:absolute;right:-90px;top:-150px;width:380px;height:380px;background:radial-gradient(circle,rgba(6,182,212,.38),transparent 64%);pointer-events:none;}
.dvv-hero::after{content:"""";position:absolute;left:-120px;bottom:-160px;width:340px;height:340px;background:radial-gradient(circle,rgba(59,130,246,.18),transparent 66%);pointer-events:none;}
.dvv-htop{display:flex;align-items:flex-start;gap:14px;position:relative;z-index:1;flex-wrap:wrap;}
.dvv-htop h1{font-size:1.25rem;font-weight:850;letter-spacing:-.4px;margin:0;}
.dvv-htop p{font-size:.78rem;color:#8da2c8;font-weight:600;margin:3px 0 0;}
.dvv-htop .sp{flex:1}
.dvv-hbtn{width:34px;height:34px;border-radius:11px;border:1px solid rgba(255,255,255,.14);background:rgba(255,255,255,.07);color:#cdd9f0;cursor:pointer;font-size:.92rem;display:inline-flex;align-items:center;justify-content:center;transition:background .15s;}
.dvv-hbtn:hover{background:rgba(255,255,255,.18);color:#fff}
.dvv-hactions{display:inline-flex;gap:7px;}
.dvv-tm{display:inline-flex;align-items:center;gap:2px;background:rgba(255,255,255,.07);border:1px solid rgba(255,255,255,.12);border-radius:99px;padding:4px;}
.dvv-tm a,.dvv-tm button{width:30px;height:30px;border:none;background:none;color:#cdd9f0;cursor:pointer;border-radius:99px;font-size:.95rem;display:inline-flex;align-items:center;justify-content:center;text-decoration:none;}
.dvv-tm a:hover{background:rgba(255,255,255,.12);color:#fff}
.dvv-tm .dis{opacity:.3;pointer-events:none}
.dvv-tm .lbl{font-size:.82rem;font-weight:800;padding:0 10px;min-width:130px;text-align:center;}
.dvv-today{margin-left:8px;background:rgba(6,182,212,.2);border:1px solid rgba(6,182,212,.45);color:#67e8f9;font-size:.72rem;font-weight:800;border-radius:99px;padding:6px 13px;text-decoration:none;}

.dvv-main{display:flex;align-items:flex-end;gap:28px;margin-top:20px;position:relative;z-index:1;flex-wrap:wrap;}
.dvv-proj{min-width:240px;}
.dvv-proj .l{font-size:.64rem;font-weight:800;letter-spacing:1.6px;color:#8da2c8;text-transform:uppercase;display:flex;align-items:center;gap:7px;}
.dvv-proj .l .i{color:#67e8f9}
.dvv-proj .v{font-size:2.7rem;font-weight:850;letter-spacing:-1.3px;font-variant-numeric:tabular-nums;line-height:1.05;margin-top:4px;}
.dvv-pill{display:inline-flex;align-items:center;gap:6px;font-size:.74rem;font-weight:800;border-radius:99px;padding:5px 13px;margin-top:8px;}
.dvv-pill.azul{background:rgba(16,185,129,.18);color:#34d399;border:1px solid rgba(16,185,129,.35);}
.dvv-pill.verm{background:rgba(244,63,94,.18);color:#fb7185;border:1px solid rgba(244,63,94,.35);}
.dvv-spark{flex:1;min-width:240px;height:92px;position:relative;}
.dvv-spark .cap{position:absolute;right:2px;top:-2px;font-size:.62rem;color:#8da2c8;font-weight:700;z-index:2;}

/* mini KPIs no hero */
.dvv-kpis{display:flex;gap:12px;margin-top:18px;position:relative;z-index:1;flex-wrap:wrap;}
.dvv-kpi{flex:1;min-width:150px;background:rgba(255,255,255,.06);border:1px solid rgba(255,255,255,.1);border-radius:15px;padding:11px 15px;}
.dvv-kpi .l{font-size:.6rem;font-weight:800;letter-spacing:1.3px;color:#8da2c8;text-transform:uppercase;}
.dvv-kpi .v{font-size:1.35rem;font-weight:850;letter-spacing:-.5px;font-variant-numeric:tabular-nums;margin-top:2px;}
.dvv-kpi .s{font-size:.66rem;color:#8da2c8;font-weight:600;margin-top:2px;}
.dvv-kpi .v.g{color:#34d399} .dvv-kpi .v.r{color:#fb7185}

/* régua */
.dvv-rw{margin-top:22px;position:relative;z-index:1;}
.dvv-rw-head{display:flex;justify-content:space-between;align-items:baseline;margin-bottom:9px;gap:10px;flex-wrap:wrap;}
.dvv-rw-head .t{font-size:.66rem;font-weight:800;letter-spacing:1.4px;color:#8da2c8;text-transform:uppercase;}
.dvv-rw-head .r{font-size:.72rem;color:#8da2c8;font-weight:700;}
.dvv-rw-head .r b{color:#fff}
.dvv-bar{position:relative;height:26px;border-radius:9px;background:rgba(255,255,255,.07);overflow:hidden;display:flex;}
.dvv-seg{height:100%;display:flex;align-items:center;justify-content:center;font-size:.64rem;font-weight:800;color:#fff;white-space:nowrap;overflow:hidden;transition:width .9s cubic-bezier(.4,0,.2,1);}
.dvv-seg.g{background:linear-gradient(180deg,#fb7185,#f43f5e);}
.dvv-seg.p{background:linear-gradient(180deg,#fbbf24,#f59e0b);}
.dvv-seg.s{background:linear-gradient(180deg,#34d399,#10b981);}
.dvv-hoje{position:absolute;top:-5px;bottom:-5px;width:2px;background:#fff;border-radius:2px;box-shadow:0 0 0 3px rgba(255,255,255,.12);}
.dvv-hoje::after{content:attr(data-lbl);position:absolute;top:-18px;left:50%;transform:translateX(-50%);font-size:.58rem;font-weight:800;color:#fff;white-space:nowrap;}
.dvv-leg{display:flex;gap:16px;flex-wrap:wrap;margin-top:11px;}
.dvv-lg{display:flex;align-items:center;gap:7px;font-size:.72rem;font-weight:700;color:#cdd9f0;}
.dvv-lg .dot{width:10px;height:10px;border-radius:3px;}
.dvv-lg .dot.g{background:#f43f5e} .dvv-lg .dot.p{background:#f59e0b} .dvv-lg .dot.s{background:#10b981}
.dvv-lg b{color:#fff;font-variant-numeric:tabular-nums}

/* toggle compartilhadas */
.dvv-shared{display:flex;align-items:center;gap:10px;background:var(--mzk-card);border:1.5px solid var(--mzk-line);border-radius:14px;padding:10px 16px;margin-bottom:16px;}
.dvv-shared .form-check-input{cursor:pointer}
.dvv-shared label{font-size:.82rem;font-weight:700;color:var(--mzk-ink2);cursor:pointer;margin:0;display:flex;align-items:center;gap:7px;}
.dvv-shared .i{width:30px;height:30px;border-radius:9px;background:var(--mzk-accent-bg);color:#0891b2;display:flex;align-items:center;justify-content:center;flex-shrink:0;}
[data-bs-theme=""dark""] .dvv-shared .i{color:#22d3ee}

/* widget drag */
.dvv-widget{transition:opacity .3s, transform .3s;}
.dvv-widget.dragging-over{opacity:.5;transform:scale(.985);}
.widget-sort-item{background:var(--mzk-card,#f8f9fa);border:2px solid var(--mzk-line,#e9ecef);border-radius:12px;padding:12px 16px;cursor:grab;transition:all .2s;user-select:none;}
.widget-sort-item:hover{border-color:#06b6d4;}
.widget-sort-item.dragging{opacity:.4;border-style:dashed;}
.widget-sort-item .drag-handle{color:#adb5bd;font-size:1.2rem;}

/* PULSO */
.dvv-pulse{display:grid;grid-template-columns:repeat(auto-fill,minmax(min(100%,265px),1fr));gap:11px;}
.dvv-ins{background:var(--mzk-card);border:1.5px solid var(--mzk-line);border-radius:16px;padding:14px 16px;display:flex;gap:12px;align-items:flex-start;text-decoration:none;color:inherit;transition:all .15s;}
.dvv-ins:hover{transform:translateY(-2px);box-shadow:0 14px 30px -20px rgba(15,23,42,.4);}
.dvv-ins.warn{border-color:color-mix(in srgb,var(--mzk-amber) 40%,var(--mzk-line));}
.dvv-ins.good{border-color:color-mix(in srgb,var(--mzk-green) 40%,var(--mzk-line));}
.dvv-ins.info{border-color:color-mix(in srgb,var(--mzk-accent) 40%,var(--mzk-line));}
.dvv-ins-ico{width:40px;height:40px;border-radius:12px;flex-shrink:0;display:flex;align-items:center;justify-content:center;font-size:1.2rem;}
.dvv-ins.warn .dvv-ins-ico{background:var(--mzk-amber-bg);color:#b45309}
.dvv-ins.good .dvv-ins-ico{background:var(--mzk-green-bg);color:#059669}
.dvv-ins.info .dvv-ins-ico{background:var(--mzk-accent-bg);color:#0891b2}
[data-bs-theme=""dark""] .dvv-ins.warn .dvv-ins-ico{color:#fbbf24}
[data-bs-theme=""dark""] .dvv-ins.good .dvv-ins-ico{color:#34d399}
[data-bs-theme=""dark""] .dvv-ins.info .dvv-ins-ico{color:#22d3ee}
.dvv-ins-tt{font-weight:800;font-size:.86rem;letter-spacing:-.2px;line-height:1.25;}
.dvv-ins-sub{font-size:.74rem;color:var(--mzk-mut);font-weight:600;margin-top:3px;line-height:1.4;}
.dvv-ins-cta{font-size:.72rem;font-weight:800;color:var(--mzk-accent);margin-top:6px;display:inline-flex;align-items:center;gap:4px;}
[data-bs-theme=""dark""] .dvv-ins-cta{color:#22d3ee}

/* GRID + CARDS — minmax(0,1fr) evita ""grid blowout"" (coluna não encolhe) no mobile */
.dvv-g2{display:grid;grid-template-columns:minmax(0,1.35fr) minmax(0,1fr);gap:16px;}
.dvv-g3{display:grid;grid-template-columns:repeat(3,minmax(0,1fr));gap:16px;}
.dvv-card{min-width:0;background:var(--mzk-card);border:1px solid var(--mzk-line);border-radius:var(--mzk-r);box-shadow:0 12px 30px -22px rgba(15,23,42,.35);padding:18px 20px;}
.dvv-ch{display:flex;align-items:center;justify-content:space-between;margin-bottom:14px;gap:10px;}
.dvv-ch h3{font-size:.95rem;font-weight:850;letter-spacing:-.3px;margin:0;display:flex;align-items:center;gap:8px;}
.dvv-ch h3 i{color:var(--mzk-accent)}
[data-bs-theme=""dark""] .dvv-ch h3 i{color:#22d3ee}
.dvv-ch a{font-size:.74rem;font-weight:800;color:var(--mzk-accent);text-decoration:none;white-space:nowrap;}
[data-bs-theme=""dark""] .dvv-ch a{color:#22d3ee}
.dvv-chartbox{height:230px;position:relative;}

/* orçamentos */
.dvv-orct{display:flex;align-items:center;gap:14px;margin-bottom:14px;padding-bottom:14px;border-bottom:1px dashed var(--mzk-line);flex-wrap:wrap;}
.dvv-orct .big{font-size:1.5rem;font-weight:850;letter-spacing:-.5px;font-variant-numeric:tabular-nums;}
.dvv-orct .meta{font-size:.72rem;color:var(--mzk-mut);font-weight:700;}
.dvv-orcg{display:grid;grid-template-columns:repeat(auto-fill,minmax(150px,1fr));gap:10px;}
.dvv-orc{border:1.5px solid var(--mzk-line);border-radius:14px;padding:11px 13px;text-decoration:none;color:inherit;transition:all .15s;display:block;}
.dvv-orc:hover{border-color:#cbd5e1;transform:translateY(-2px)}
.dvv-orc-nm{font-size:.78rem;font-weight:800;display:flex;justify-content:space-between;align-items:center;gap:6px;}
.dvv-orc-nm .nm{white-space:nowrap;overflow:hidden;text-overflow:ellipsis;}
.dvv-orc-val{font-size:.68rem;color:var(--mzk-mut);font-weight:700;margin-top:6px;font-variant-numeric:tabular-nums;}
.dvv-track{height:7px;border-radius:5px;background:color-mix(in srgb,var(--mzk-mut) 16%,transparent);overflow:hidden;margin-top:8px;}
.dvv-fill{height:100%;border-radius:5px;transition:width .8s cubic-bezier(.4,0,.2,1);}
.dvv-fill.g{background:var(--mzk-green)} .dvv-fill.a{background:var(--mzk-amber)} .dvv-fill.r{background:var(--mzk-red)}
.dvv-pc.g{color:var(--mzk-green)} .dvv-pc.a{color:#b45309} .dvv-pc.r{color:var(--mzk-red)}
[data-bs-theme=""dark""] .dvv-pc.a{color:#fbbf24}

/* listas */
.dvv-ri{display:flex;align-items:center;gap:11px;padding:10px 0;border-bottom:1px solid var(--mzk-line);text-decoration:none;color:inherit;}
.dvv-ri:last-child{border-bottom:none}
.dvv-ri:hover{opacity:.78}
.dvv-rd{width:42px;text-align:center;flex-shrink:0;}
.dvv-rd .d{font-size:1.05rem;font-weight:850;line-height:1;font-variant-numeric:tabular-nums;}
.dvv-rd .m{font-size:.56rem;font-weight:800;color:var(--mzk-mut);text-transform:uppercase;letter-spacing:.5px;}
.dvv-rico{width:34px;height:34px;border-radius:10px;flex-shrink:0;display:flex;align-items:center;justify-content:center;font-size:.95rem;background:var(--mzk-accent-bg);color:#0891b2;}
[data-bs-theme=""dark""] .dvv-rico{color:#22d3ee}
.dvv-rmain{flex:1;min-width:0}
.dvv-rt{font-size:.83rem;font-weight:700;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;}
.dvv-rs{font-size:.68rem;color:var(--mzk-mut);font-weight:600;margin-top:1px;display:flex;align-items:center;gap:6px;}
.dvv-rv{font-size:.86rem;font-weight:850;font-variant-numeric:tabular-nums;text-align:right;flex-shrink:0;}
.dvv-bdg{font-size:.56rem;font-weight:800;letter-spacing:.3px;border-radius:99px;padding:2px 8px;text-transform:uppercase;}
.dvv-bdg.late{background:var(--mzk-red-bg);color:#e11d48} .dvv-bdg.today{background:var(--mzk-amber-bg);color:#b45309}
.dvv-bdg.proj{background:color-mix(in srgb,var(--mzk-mut) 14%,transparent);color:var(--mzk-mut)} .dvv-bdg.pend{background:var(--mzk-blue-bg);color:#2563eb}
[data-bs-theme=""dark""] .dvv-bdg.late{color:#fb7185} [data-bs-theme=""dark""] .dvv-bdg.today{color:#fbbf24} [data-bs-theme=""dark""] .dvv-bdg.pend{color:#93c5fd}
.dvv-empty{padding:26px 10px;text-align:center;color:var(--mzk-mut);font-size:.82rem;font-weight:600;}

/* ""Ficou de trás"": pendências arrastadas de meses anteriores */
.dvv-arr-sum{display:flex;flex-wrap:wrap;gap:10px;margin-bottom:12px;}
.dvv-arr-kpi{flex:1 1 180px;background:var(--mzk-red-bg);border-radius:12px;padding:10px 12px;display:flex;flex-direction:column;gap:2px;}
.dvv-arr-kpi .l{font-size:.68rem;font-weight:700;color:var(--mzk-mut);}
.dvv-arr-kpi .v{font-size:1.02rem;font-weight:850;font-variant-numeric:tabular-nums;}
.dvv-arr-kpi .v.neg{color:#e11d48} .dvv-arr-kpi .v.pos{color:#0891b2}
[data-bs-theme=""dark""] .dvv-arr-kpi .v.neg{color:#fb7185} [data-bs-theme=""dark""] .dvv-arr-kpi .v.pos{color:#67e8f9}
.dvv-arr-more{padding-top:10px;font-size:.76rem;font-weight:650;color:var(--mzk-mut);}
.dvv-arr-more a{margin-left:6px;font-weight:800;text-decoration:none;}

.dvv-ring{width:46px;height:46px;position:relative;flex-shrink:0}
.dvv-ring .pc{position:absolute;inset:0;display:flex;align-items:center;justify-content:center;font-size:.64rem;font-weight:850}

/* investimentos */
.dvv-inv{display:grid;grid-template-columns:repeat(4,minmax(0,1fr));gap:14px;}
.dvv-inv .l{font-size:.6rem;font-weight:800;letter-spacing:1.1px;color:var(--mzk-mut);text-transform:uppercase;}
.dvv-inv .v{font-size:1.3rem;font-weight:850;letter-spacing:-.5px;margin-top:3px;font-variant-numeric:tabular-nums;}
.dvv-invfoot{display:flex;gap:8px;flex-wrap:wrap;margin-top:7px}
.dvv-invchip{font-size:.72rem;font-weight:800;border-radius:99px;padding:6px 13px;background:var(--mzk-accent-bg);color:#0891b2;text-decoration:none;}
[data-bs-theme=""dark""] .dvv-invchip{color:#22d3ee}
.dvv-prem{font-size:.56rem;font-weight:800;letter-spacing:.5px;background:linear-gradient(135deg,#06b6d4,#3b82f6);color:#fff;border-radius:99px;padding:3px 9px;text-transform:uppercase;}

/* espaçamento entre widgets reordenáveis */
#dvvWidgets > .dvv-widget{margin-bottom:16px;}

/* FAB */
.dvv-fab{position:fixed;right:22px;bottom:22px;z-index:1040;border:none;cursor:pointer;font-family:inherit;font-weight:850;border-radius:99px;padding:14px 22px;font-size:.9rem;color:#fff;display:inline-flex;align-items:center;gap:9px;
  background:linear-gradient(135deg,#06b6d4,#0891b2);box-shadow:0 14px 32px -10px rgba(6,182,212,.7);text-decoration:none;transition:transform .12s;}
.dvv-fab:active{transform:scale(.96)}.dvv-fab i{font-size:1.1rem}

/* calibrar saldo */
.dvv-sync-note{display:flex;gap:11px;align-items:flex-start;background:var(--mzk-accent-bg);border:1px solid color-mix(in srgb,var(--mzk-accent) 30%,var(--mzk-line));border-radius:14px;padding:12px 14px;margin-bottom:16px;font-size:.78rem;font-weight:600;color:var(--mzk-ink2);line-height:1.45;}
.dvv-sync-note i{color:#0891b2;font-size:1.05rem;flex-shrink:0;margin-top:1px;}
[data-bs-theme=""dark""] .dvv-sync-note i{color:#22d3ee}
.dvv-sync-note b{color:var(--mzk-ink)}
.dvv-sync-row{display:flex;align-items:center;gap:12px;background:var(--mzk-card);border:1.5px solid var(--mzk-line);border-radius:14px;padding:11px 14px;flex-wrap:wrap;}
.dvv-sync-row.locked{background:color-mix(in srgb,var(--mzk-mut) 7%,var(--mzk-card));}
.dvv-sync-row .ic{width:38px;height:38px;border-radius:11px;background:var(--mzk-accent-bg);color:#0891b2;display:flex;align-items:center;justify-content:center;flex-shrink:0;font-size:1rem;}
[data-bs-theme=""dark""] .dvv-sync-row .ic{color:#22d3ee}
.dvv-sync-row .mn{flex:1;min-width:120px;}
.dvv-sync-row .nm{font-weight:800;font-size:.86rem;}
.dvv-sync-row .sub{font-size:.68rem;color:var(--mzk-mut);font-weight:600;}
.dvv-sync-row .bal{text-align:right;min-width:104px;}
.dvv-sync-row .bal .lab{display:block;font-size:.54rem;font-weight:800;letter-spacing:1px;color:var(--mzk-mut);text-transform:uppercase;}
.dvv-sync-row .bal .cur{font-weight:850;font-variant-numeric:tabular-nums;font-size:.9rem;}
.dvv-sync-row .bal .cur.pos{color:var(--mzk-green)} .dvv-sync-row .bal .cur.neg{color:var(--mzk-red)}
.dvv-sync-row .inp{display:flex;align-items:center;gap:6px;border:1.5px solid var(--mzk-line);border-radius:11px;padding:7px 11px;min-width:150px;}
.dvv-sync-row .inp:focus-within{border-color:#06b6d4;box-shadow:0 0 0 3px rgba(6,182,212,.12);}
.dvv-sync-row .inp>span{font-size:.78rem;font-weight:800;color:var(--mzk-mut);}
.dvv-sync-row .inp input{border:none;outline:none;background:none;font-weight:800;font-size:.95rem;color:var(--mzk-ink);width:100%;font-variant-numeric:tabular-nums;}
.dvv-sync-row .ro{flex-basis:100%;font-size:.7rem;color:var(--mzk-mut);font-weight:600;display:flex;align-items:center;gap:7px;}
.dvv-syncbdg{font-size:.56rem;font-weight:800;letter-spacing:.3px;border-radius:99px;padding:3px 9px;text-transform:uppercase;display:inline-flex;align-items:center;gap:4px;}
.dvv-syncbdg.of{background:var(--mzk-accent-bg);color:#0891b2;} [data-bs-theme=""dark""] .dvv-syncbdg.of{color:#22d3ee}
.dvv-syncbdg.cc{background:#f5f3ff;color:#7c3aed;} [data-bs-theme=""dark""] .dvv-syncbdg.cc{background:rgba(139,92,246,.16);color:#c4b5fd}

/* onboarding cockpit */
.dvv-onb{position:relative;overflow:hidden;background:linear-gradient(125deg,var(--mzk-navy1),var(--mzk-navy2) 55%,var(--mzk-navy3));border-radius:22px;color:#fff;padding:24px 26px;margin-bottom:16px;box-shadow:0 22px 55px -24px rgba(15,23,42,.6);}
.dvv-onb::before{content:"""";position:absolute;right:-90px;top:-120px;width:330px;height:330px;background:radial-gradient(circle,rgba(6,182,212,.32),transparent 65%);pointer-events:none;}
.dvv-onb h3{font-weight:850;letter-spacing:-.3px;margin:0 0 4px;position:relative;z-index:1;}
.dvv-onb .sub{color:#8da2c8;font-weight:600;font-size:.84rem;position:relative;z-index:1;margin-bottom:16px;}
.dvv-steps{display:grid;grid-template-columns:repeat(3,1fr);gap:12px;position:relative;z-index:1;}
.dvv-step{background:rgba(255,255,255,.06);border:1px solid rgba(255,255,255,.12);border-radius:16px;padding:16px;transition:all .25s;}
.dvv-step.muted{opacity:.5}
.dvv-step.done{background:rgba(16,185,129,.16);border-color:rgba(16,185,129,.4)}
.dvv-step-h{display:flex;align-items:center;gap:10px;margin-bottom:9px;}
.dvv-step-n{width:30px;height:30px;border-radius:99px;background:rgba(6,182,212,.25);color:#67e8f9;font-weight:850;display:flex;align-items:center;justify-content:center;flex-shrink:0;}
.dvv-step.done .dvv-step-n{background:#10b981;color:#fff}
.dvv-step-h h5{margin:0;font-size:.95rem;font-weight:800;}
.dvv-step .step-text{font-size:.78rem;color:#cdd9f0;font-weight:500;margin-bottom:12px;line-height:1.4;}
.dvv-step-btn{display:inline-flex;align-items:center;gap:7px;border:none;cursor:pointer;font-family:inherit;font-weight:800;font-size:.8rem;border-radius:11px;padding:9px 16px;background:#fff;color:#0e7490;text-decoration:none;transition:transform .12s;}
.dvv-step-btn:hover{transform:translateY(-1px)}
.dvv-step-btn.ghost{background:rgba(255,255,255,.1);color:#cdd9f0;}
.dvv-step-btn.disabled{opacity:.4;pointer-events:none;}
.dvv-step-btn + .dvv-step-btn{margin-top:7px;}

/* dispensar o guia — sem isso o card ficava pra sempre na primeira dobra */
.dvv-onb-x{position:absolute;top:14px;right:14px;z-index:2;border:none;background:rgba(255,255,255,.1);color:#cdd9f0;
  width:30px;height:30px;border-radius:99px;display:flex;align-items:center;justify-content:center;cursor:pointer;font-size:.8rem;transition:all .15s;}
.dvv-onb-x:hover{background:rgba(255,255,255,.22);color:#fff;}

/* faixa da IA embutida no guia (antes era um segundo card concorrente) */
.dvv-onb-ai{position:relative;z-index:1;margin-top:16px;padding-top:15px;border-top:1px solid rgba(255,255,255,.14);}
.dvv-onb-ai .lbl{font-size:.8rem;font-weight:800;color:#cdd9f0;margin-bottom:9px;display:flex;align-items:center;gap:7px;}
.dvv-onb-ai .lbl i{color:#fbbf24;}
.dvv-ai0-row{display:flex;gap:8px;max-width:640px;}
.dvv-ai0-row input{flex:1;border:none;border-radius:12px;padding:12px 15px;font-size:.92rem;color:#0f172a;}
.dvv-ai0-row input:focus{outline:3px solid rgba(255,255,255,.35);}
.dvv-ai0-row button{border:none;border-radius:12px;padding:0 18px;font-weight:800;font-size:.88rem;color:#1e1b4b;background:linear-gradient(135deg,#fbbf24,#f59e0b);cursor:pointer;white-space:nowrap;}
.dvv-ai0-row button:hover{filter:brightness(1.06);}
.dvv-ai0-chips{display:flex;flex-wrap:wrap;gap:7px;margin-top:10px;}
.dvv-ai0-chip{border:1px solid rgba(255,255,255,.35);border-radius:999px;background:rgba(255,255,255,.1);color:#fff;font-size:.76rem;font-weight:600;padding:5px 12px;cursor:pointer;}
.dvv-ai0-chip:hover{background:rgba(255,255,255,.22);}
.dvv-onb-mig{position:relative;z-index:1;margin-top:14px;padding-top:13px;border-top:1px solid rgba(255,255,255,.14);font-size:.82rem;color:#cdd9f0;}
.dvv-onb-mig a{color:#fff;font-weight:700;text-decoration:underline;}
@media (max-width:576px){.dvv-ai0-row{flex-direction:column}.dvv-ai0-row button{padding:12px}}

@media(max-width:920px){.dvv-g2,.dvv-g3,.dvv-steps{grid-template-columns:minmax(0,1fr)}.dvv-inv{grid-template-columns:repeat(2,minmax(0,1fr))}}
@media(max-width:560px){
  .dvv-proj .v{font-size:2.1rem}.dvv-hero{padding:18px 16px}
  .dvv-inv{grid-template-columns:repeat(2,minmax(0,1fr))}
  .dvv-main{gap:16px}.dvv-spark{min-width:0;width:100%}
  .dvv-htop{gap:10px}
  .dvv-rw-head{flex-direction:column;gap:2px}
}
</style>
");
            });
            // Opens the .dvv page container, which wraps the onboarding card, the banners, the
            // hero and the widgets. The bottom padding keeps the last widget clear of the fixed
            // "Lançar" button written after the container.
            WriteLiteral(@"
<div class=""dvv mzk-wrap-wide"" style=""padding-bottom:90px;"">

");
#nullable restore
#line 213
    // The card renders only when the server marks it Visivel. Each step then reads its own flag
    // from the same object.
    var ob = Model.Onboarding;

#line default
#line hidden
#nullable disable

#nullable restore
#line 214
    if (ob.Visivel)
    {

#line default
#line hidden
#nullable disable

            // The close button hides the card at once and posts the dismissal through
            // dvvDismissOnboarding in the Scripts section. The "Mostrar de novo" button in the
            // customizer modal undoes it.
            WriteLiteral(@"    <div class=""dvv-onb"" id=""onboardingContainer"">
      <button type=""button"" class=""dvv-onb-x"" onclick=""dvvDismissOnboarding()"" title=""Não mostrar mais"" aria-label=""Não mostrar mais"">
        <i class=""bi bi-x-lg""></i>
      </button>
");
            WriteLiteral("      <h3>🚀 Comece por aqui — 3 passos</h3>\r\n      <div class=\"sub\">\r\n        Três passos, nesta ordem — o saldo é o último porque só faz sentido depois que seu\r\n        histórico entrou. <b style=\"color:#67e8f9\">");

#line default
#line hidden
#nullable disable

#nullable restore
#line 257
                                                                          // PassosConcluidos is written exactly as the server
                                                                          // sends it, not recounted here from the three step
                                                                          // flags.
                                                                          Write(ob.PassosConcluidos);

#line default
#line hidden
#nullable disable

            WriteLiteral(@" de 3 prontos.</b>
      </div>

      <div class=""dvv-steps"">
");
            WriteLiteral("        <div");
            // Step 1's class is "dvv-step" plus "done" when TemImportacao is true. The done class
            // turns the card and its number badge green, and the badge below swaps the number for
            // a check mark.
            BeginWriteAttribute("class", " class=\"", 16818, "\"", 16869, 2);
            WriteAttributeValue("", 16826, "dvv-step", 16826, 8, true);
#nullable restore
#line 260
WriteAttributeValue(" ", 16834, ob.TemImportacao ? "done" : "", 16835, 34, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@" id=""stepImport"">
          <div class=""dvv-step-h"">
            <span class=""dvv-step-n step-number"">");
#nullable restore
#line 262
                                           Write(ob.TemImportacao ? "✓" : "1");

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n            <h5>Traga seu histórico</h5>\r\n          </div>\r\n          <div class=\"step-text\">\r\n");
#nullable restore
#line 265
 // The step text cascades: the done message, otherwise a prompt to register an account first when
 // there is none, otherwise the import prompt.
 if (ob.TemImportacao)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("Histórico no lugar. ✅");
#nullable restore
#line 266
                            }
            else if (!ob.TemConta)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("Primeiro cadastre a conta do seu banco — é nela que o extrato entra.");
#nullable restore
#line 268
                                                                                           }
            else
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("Conecte o banco ou importe um extrato (OFX). Ele já traz o saldo do banco junto.");
#nullable restore
#line 270
                                                                                                                                                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("          </div>\r\n");
#nullable restore
#line 271
 // Actions appear only while step 1 is pending. Without an account, the only button creates one.
 // With an account, the import link shows, preceded by a connect-bank link where the edition has
 // that action.
 if (!ob.TemImportacao)
            {
                if (!ob.TemConta)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("              <a href=\"/Contas/Create\" class=\"dvv-step-btn\"><i class=\"bi bi-bank\"></i> Cadastrar" +
" conta</a>\r\n");
#nullable restore
#line 275
                }
                else
                {

#line default
#line hidden
#nullable disable
            // Open Finance only where the edition keeps /Pluggy (the Local edition removes it), as Settings does.
            if (Edition.HasAction("Pluggy", "Index"))
            WriteLiteral("              <a href=\"/Pluggy\" class=\"dvv-step-btn\"><i class=\"bi bi-bank2\"></i> Conectar banco</a>\r\n");
            // Written regardless of the edition check just above, because that if covers only the
            // single statement before this one.
            WriteLiteral("              <a href=\"/Reconciliation\" class=\"dvv-step-btn ghost\"><i class=\"bi bi-file-earmark" +
"-arrow-up\"></i> Importar extrato</a>\r\n");
#nullable restore
#line 279
                }
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </div>\r\n\r\n");
            WriteLiteral("        <div");
            BeginWriteAttribute("class", " class=\"", 18073, "\"", 18124, 2);
            WriteAttributeValue("", 18081, "dvv-step", 18081, 8, true);
#nullable restore
#line 282
// Step 2 is marked done from TemLancamento. Its only action, the statement list, appears while the
// step is still pending.
WriteAttributeValue(" ", 18089, ob.TemLancamento ? "done" : "", 18090, 34, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@" id=""stepReview"">
          <div class=""dvv-step-h"">
            <span class=""dvv-step-n step-number"">");
#nullable restore
#line 284
                                           Write(ob.TemLancamento ? "✓" : "2");

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n            <h5>Confira os lançamentos</h5>\r\n          </div>\r\n          <div class=\"step-text\">\r\n");
#nullable restore
#line 287
 if (ob.TemLancamento)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("Seus lançamentos já estão aqui. ✅");
#nullable restore
#line 288
                                    }
            else
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("Categorize o que chegou — ou registre um gasto na mão pra pegar o jeito.");
#nullable restore
#line 290
                                                                                              }

#line default
#line hidden
#nullable disable
            WriteLiteral("          </div>\r\n");
#nullable restore
#line 291
 if (!ob.TemLancamento)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <a href=\"/Movimentacoes\" class=\"dvv-step-btn\"><i class=\"bi bi-list-check\"></i> " +
"Ver extrato</a>\r\n");
#nullable restore
#line 292
                                                                      }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </div>\r\n\r\n");
            WriteLiteral("        <div");
            BeginWriteAttribute("class", " class=\"", 18874, "\"", 18929, 2);
            WriteAttributeValue("", 18882, "dvv-step", 18882, 8, true);
#nullable restore
#line 295
// Step 3 is marked done from TemSaldoConferido. Its button opens the same calibration modal as the
// piggy-bank button in the hero.
WriteAttributeValue(" ", 18890, ob.TemSaldoConferido ? "done" : "", 18891, 38, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@" id=""stepSync"">
          <div class=""dvv-step-h"">
            <span class=""dvv-step-n step-number"">");
#nullable restore
#line 297
                                           Write(ob.TemSaldoConferido ? "✓" : "3");

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n            <h5>Confira o saldo</h5>\r\n          </div>\r\n          <div class=\"step-text\">\r\n");
#nullable restore
#line 300
 if (ob.TemSaldoConferido)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("Saldo conferido. ✅ Pode importar mais extratos à vontade — o ajuste se recalcula so" +
"zinho.");
#nullable restore
#line 301
                                                                                                                                                            }
            else
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("Bateu com o app do seu banco? Se não bateu, informe o saldo de hoje e a gente acert" +
"a.");
#nullable restore
#line 303
                                                                                                                                                           }

#line default
#line hidden
#nullable disable
            WriteLiteral("          </div>\r\n");
#nullable restore
#line 304
 if (!ob.TemSaldoConferido)
            {

#line default
#line hidden
#nullable disable
            // openSyncModal is defined in the Scripts section and resets the loader, the account
            // list and the confirm button each time it opens the modal.
            WriteLiteral("            <button class=\"dvv-step-btn\" onclick=\"openSyncModal()\" id=\"btnStep1\"><i class=\"bi" +
" bi-piggy-bank\"></i> Conferir saldo</button>\r\n");
#nullable restore
#line 305
                                                                             }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </div>\r\n      </div>\r\n\r\n");
#nullable restore
#line 308
       // The quick AI prompt block appears only when the edition enables AI.
       if (Edition.AiEnabled) {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"dvv-onb-ai\">\r\n          <div class=\"lbl\"><i class=\"bi bi-stars\"></i> Com pressa? E" +
"screva como você fala</div>\r\n          ");
            // Begins the form tag helper scope. The lambda holds the child content (the text input
            // and submit button) and runs only when that content is requested after the helpers
            // execute.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "58e54c0882f163dad4a834905a4c2d5dfcfc15badb21f98f4841aa23b1c8e70448915", async() => {
                // The input is named q and accepts at most 160 characters. Submitting the GET form
                // sends it as /AiAssistant?q=…, the same URL the suggestion chips below build.
                WriteLiteral("\r\n            <input type=\"text\" name=\"q\" maxlength=\"160\" placeholder=\'ex" +
".: \"gastei 35 no mercado hoje\"\' autocomplete=\"off\" />\r\n            <button type=\"submit\"><i class=\"bi bi-stars\"></i> Mandar pra IA</button>\r\n          ");
            }
            );
            // FormTagHelper and RenderAtEndOfFormTagHelper are both attached to this form element.
            // The class and action attributes pass through unchanged as plain HTML.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
#nullable restore
#line 310
           // Method is bound as a tag helper property from the static "get" attribute. It is then
           // also recorded on the context, so the helper treats it as an attribute it owns rather
           // than a pass-through one.
           __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_2.Value;

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            // Runs the helpers, fills the content from the child lambda if no helper set it,
            // writes the output, and then ends the scope to restore the outer context. This
            // sequence must stay in this order, with Begin and End paired.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Each chip sends its own visible text, URL-encoded, as q, so the label is the exact
            // prompt the assistant receives.
            WriteLiteral(@"
          <div class=""dvv-ai0-chips"">
            <button type=""button"" class=""dvv-ai0-chip"" onclick=""location.href='/AiAssistant?q='+encodeURIComponent(this.textContent)"">gastei 35 no mercado</button>
            <button type=""button"" class=""dvv-ai0-chip"" onclick=""location.href='/AiAssistant?q='+encodeURIComponent(this.textContent)"">recebi 2500 de salário</button>
            <button type=""button"" class=""dvv-ai0-chip"" onclick=""location.href='/AiAssistant?q='+encodeURIComponent(this.textContent)"">quanto posso gastar por mês?</button>
          </div>
        </div>
");
#nullable restore
#line 316
        }

#line default
#line hidden
#nullable disable
            // The migration hint closes the onboarding card in every edition, after the optional
            // AI block.
            WriteLiteral(@"      <div class=""dvv-onb-mig"">
        Já controla suas contas numa planilha ou em outro aplicativo?
        <a href=""/Migracao"">Traga seus anos de histórico</a> — sem digitar uma linha.
      </div>
    </div>
");
#nullable restore
#line 322
    }

#line default
#line hidden
#nullable disable

#nullable restore
#line 327
    // A future month gets a projection banner and a past month a history banner; the current month
    // gets none. navLabel goes through Write, so it is HTML-encoded.
    if (Model.IsFutureMonth)
    {

#line default
#line hidden
#nullable disable

            WriteLiteral("    <div class=\"dvv-ins info\" style=\"margin-bottom:14px;cursor:default;\">\r\n      <div class=\"dvv-ins-ico\"><i class=\"bi bi-binoculars\"></i></div>\r\n      <div>\r\n        <div class=\"dvv-ins-tt\">Você está vendo <span class=\"text-capitalize\">");
#nullable restore
#line 331
                                                                               Write(navLabel);

#line default
#line hidden
#nullable disable
            // The future banner notes that balance, goals and bank accounts still reflect today,
            // while income and expense figures are projected.
            WriteLiteral("</span> — é uma projeção</div>\r\n        <div class=\"dvv-ins-sub\">Baseada no que já está agendado: contas fixas, parcelas e faturas. Saldo, metas e contas do banco refletem hoje.</div>\r\n      </div>\r\n    </div>\r\n");
#nullable restore
#line 334
    }
    else if (!Model.IsCurrentMonth)
    {

#line default
#line hidden
#nullable disable

            WriteLiteral("    <div class=\"dvv-ins info\" style=\"margin-bottom:14px;cursor:default;\">\r\n      <div class=\"dvv-ins-ico\"><i class=\"bi bi-clock-history\"></i></div>\r\n      <div>\r\n        <div class=\"dvv-ins-tt\">Você está vendo <span class=\"text-capitalize\">");
#nullable restore
#line 338
                                                                               Write(navLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></div>\r\n        <div class=\"dvv-ins-sub\">Receitas, despesas e categorias são daquele mês; o saldo é o do fim do mês. Metas refletem o progresso atual.</div>\r\n      </div>\r\n    </div>\r\n");
#nullable restore
#line 341
    }

#line default
#line hidden
#nullable disable

            WriteLiteral(@"

  <!-- ═══════════ HERO COCKPIT (fixo) ═══════════ -->
  <div class=""dvv-hero"">
    <div class=""dvv-htop"">
      <div>
        <h1><span id=""dvvGreet"">");
#nullable restore
#line 348
                           // The server-side greeting sits inside the dvvGreet span, which the
                           // client script overwrites using the browser's hour. The name written
                           // after the span is left untouched.
                           Write(saudacao);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>");
#nullable restore
#line 348
                                     // The comma and first name are added only when a name was
                                     // found. Otherwise the heading goes straight to the wave
                                     // emoji.
                                     Write(string.IsNullOrWhiteSpace(firstName) ? "" : ", " + firstName);

#line default
#line hidden
#nullable disable
            WriteLiteral(" 👋 ");
            // The partial tag helper renders the help-link partial named by the static attribute,
            // with the string "painel" as its model. What that string selects is decided inside
            // the partial.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "58e54c0882f163dad4a834905a4c2d5dfcfc15badb21f98f4841aa23b1c8e70454997", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
#nullable restore
#line 348
           __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_3.Value;

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_3);
#nullable restore
#line 348
           // Model is set to the literal "painel" and also recorded on the context with
           // single-quote style before the runner executes.
           __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = "painel";

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.SingleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("</h1>\r\n        <p>\r\n");
#nullable restore
#line 350
 // The subtitle depends on the viewed month: days remaining for the current month, a "pelo que já
 // está agendado" phrase for a future month, and a plain summary for a past month.
 if (Model.IsCurrentMonth)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("Faltam <b style=\"color:#cdd9f0\">");
#nullable restore
#line 351
                                       Write(diasRestantes);

#line default
#line hidden
#nullable disable
            WriteLiteral(" dias</b> pra fechar o mês — visão geral abaixo.");
#nullable restore
#line 352
            }
            else if (Model.IsFutureMonth)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("Como <b style=\"color:#cdd9f0\" class=\"text-capitalize\">");
#nullable restore
#line 353
                                                                                Write(navLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</b> deve fechar, pelo que já está agendado.");
#nullable restore
#line 354
            }
            else
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("Resumo financeiro de <b style=\"color:#cdd9f0\" class=\"text-capitalize\">");
#nullable restore
#line 355
                                                                               Write(navLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</b>.");
#nullable restore
#line 356
            }

#line default
#line hidden
#nullable disable
            // The two icon buttons call dvvOpenSync and dvvOpenCustomizer from the Scripts
            // section. The calibration button reaches the same modal as onboarding step 3.
            WriteLiteral(@"        </p>
      </div>
      <span class=""sp""></span>
      <div class=""dvv-hactions"">
        <button class=""dvv-hbtn"" onclick=""dvvOpenSync()"" title=""Calibrar saldo""><i class=""bi bi-piggy-bank""></i></button>
        <button class=""dvv-hbtn"" onclick=""dvvOpenCustomizer()"" title=""Personalizar painel""><i class=""bi bi-sliders2""></i></button>
      </div>
      <div class=""dvv-tm"">
        <a");
            // The previous-month link is always rendered, since there is no lower bound on going
            // back. It reloads /Dashboard with navPrev's year and month as ano and mes.
            BeginWriteAttribute("href", " href=\"", 16261, "\"", 16315, 4);
            WriteAttributeValue("", 16268, "/Dashboard?ano=", 16268, 15, true);
#nullable restore
#line 362
WriteAttributeValue("", 16283, navPrev.Year, 16283, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 16296, "&mes=", 16296, 5, true);
#nullable restore
#line 362
WriteAttributeValue("", 16301, navPrev.Month, 16301, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" title=\"Mês anterior\"><i class=\"bi bi-chevron-left\"></i></a>\r\n        <span class=\"lbl text-capitalize\">");
#nullable restore
#line 363
                                     Write(navLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n");
#nullable restore
#line 364
 // The forward arrow is a link only while podeAvancar holds. At the horizon it renders as a .dis
 // span, which the CSS fades and makes unclickable.
 if (podeAvancar)
         {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <a");
            BeginWriteAttribute("href", " href=\"", 16477, "\"", 16531, 4);
            WriteAttributeValue("", 16484, "/Dashboard?ano=", 16484, 15, true);
#nullable restore
#line 365
WriteAttributeValue("", 16499, navNext.Year, 16499, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 16512, "&mes=", 16512, 5, true);
#nullable restore
#line 365
WriteAttributeValue("", 16517, navNext.Month, 16517, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" title=\"Próximo mês\"><i class=\"bi bi-chevron-right\"></i></a> ");
#nullable restore
#line 365
                                                                                                                                   }
         else
                   {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <span class=\"dis\" title=\"Limite da projeção\"><i class=\"bi bi-chevron-right\"></i></span> " +
"");
#nullable restore
#line 366
                                                                                                                                     }

#line default
#line hidden
#nullable disable
            WriteLiteral("      </div>\r\n");
#nullable restore
#line 368
 // A "Hoje" shortcut back to /Dashboard, with no parameters, appears whenever a month other than
 // the current one is viewed.
 if (!Model.IsCurrentMonth)
      {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <a class=\"dvv-today\" href=\"/Dashboard\"><i class=\"bi bi-calendar-check me-1\"></i>Hoje" +
"</a> ");
#nullable restore
#line 368
                                                                                                                             }

#line default
#line hidden
#nullable disable
            WriteLiteral("    </div>\r\n\r\n    <div class=\"dvv-main\">\r\n      <div class=\"dvv-proj\">\r\n        <span" +
" class=\"l\"><span class=\"i\"><i class=\"bi bi-compass\"></i></span> ");
#nullable restore
#line 372
                                                                     // The label reads "Saldo projetado · fim de <month>"
                                                                     // for the current or a future month and "Saldo ao
                                                                     // fim do mês" for a past one. The value under it is
                                                                     // projetado in every case.
                                                                     Write(Model.IsCurrentMonth || Model.IsFutureMonth ? "Saldo projetado · fim de " + navRef.ToString("MMMM", ptBr) : "Saldo ao fim do mês");

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n        <div class=\"v money-value\">");
#nullable restore
#line 373
                             Write(C(projetado));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n        <span");
            BeginWriteAttribute("class", " class=\"", 19820, "\"", 19867, 2);
            WriteAttributeValue("", 19828, "dvv-pill", 19828, 8, true);
#nullable restore
#line 374
// The pill colour, arrow icon and wording all follow sobraAzul, so a zero balance shows as "Vai
// fechar no azul".
WriteAttributeValue(" ", 19836, sobraAzul ? "azul" : "verm", 19837, 30, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n          <i");
            BeginWriteAttribute("class", " class=\"", 19883, "\"", 19952, 2);
            WriteAttributeValue("", 19891, "bi", 19891, 2, true);
#nullable restore
#line 375
WriteAttributeValue(" ", 19893, sobraAzul ? "bi-arrow-up-right" : "bi-arrow-down-right", 19894, 58, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("></i>\r\n          ");
#nullable restore
#line 376
     Write(sobraAzul ? "Vai fechar no azul" : "Mês no vermelho");

#line default
#line hidden
#nullable disable
            WriteLiteral(" · <span class=\"money-value\">");
#nullable restore
#line 376
                                                                                                 // A plus sign is added only for non-negative
                                                                                                 // amounts. Negative amounts already carry the minus
                                                                                                 // sign from the currency format.
                                                                                                 Write(sobraMes >= 0 ? "+" : "");

#line default
#line hidden
#nullable disable
#nullable restore
#line 376
                                                                                                                                     Write(C(sobraMes));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> ");
#nullable restore
#line 376
                                                                                                                                                          Write(sobraAzul ? "de sobra" : "");

#line default
#line hidden
#nullable disable
            // The dvvSpark canvas is drawn from fcPts by the Scripts section, and only when
            // Chart.js has loaded.
            WriteLiteral("\r\n        </span>\r\n      </div>\r\n      <div class=\"dvv-spark\">\r\n        <span class=\"cap\">tra" +
"jetória pelos lançamentos agendados</span>\r\n        <canvas id=\"dvvSpark\"></canvas>\r\n      </div>\r\n    </div>\r\n\r\n    <!-- mini KPIs -->\r\n    <div class=\"dvv-kpis\">\r\n      <div class=\"dvv-kpi\">\r\n        <div class=\"l\">Saldo atual</div>\r\n        <div");
            BeginWriteAttribute("class", " class=\"", 20673, "\"", 20731, 3);
            WriteAttributeValue("", 20681, "v", 20681, 1, true);
            // Class "g" for a non-negative current balance and "r" otherwise, matching the
            // .dvv-kpi .v.g and .v.r colour rules.
            WriteAttributeValue(" ", 20682, Model.SaldoAtual >= 0 ? "g" : "r", 20683, 36, false);
            WriteAttributeValue(" ", 20719, "money-value", 20720, 12, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 387
                                                               Write(C(Model.SaldoAtual));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n        <div class=\"s\">consolidado hoje</div>\r\n      </div>\r\n      <div cl" +
"ass=\"dvv-kpi\">\r\n        <div class=\"l\">Receitas do mês</div>\r\n        <div class=\"v g money-" +
"value\">");
#nullable restore
#line 391
                              Write(C(Model.ReceitasMes));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n        <div class=\"s\">✓ <span class=\"money-value\">");
#nullable restore
#line 392
                                                // The ✓ amount is the realised part and the ⏱ amount
                                                // the still-expected part of the month's income. The
                                                // expense KPI below splits the same way.
                                                Write(C(Model.ReceitasRealizadas));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> · ⏱ <span class=\"money-value\">");
#nullable restore
#line 392
                                                                                                         Write(C(Model.ReceitasPrevistas));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></div>\r\n      </div>\r\n      <div class=\"dvv-kpi\">\r\n        <div class=\"l\">Despes" +
"as do mês</div>\r\n        <div class=\"v r money-value\">");
#nullable restore
#line 395
                                Write(C(Model.DespesasMes));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n        <div class=\"s\">✓ <span class=\"money-value\">");
#nullable restore
#line 396
                                                Write(C(Model.DespesasRealizadas));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> · ⏱ <span class=\"money-value\">");
#nullable restore
#line 396
                                                                                                         Write(C(Model.DespesasPrevistas));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></div>\r\n      </div>\r\n      <div class=\"dvv-kpi\">\r\n        <div class=\"l\">Saldo" +
" do mês</div>\r\n        <div");
            BeginWriteAttribute("class", " class=\"", 23376, "\"", 23426, 3);
            WriteAttributeValue("", 23384, "v", 23384, 1, true);
            // The month-balance KPI repeats sobraMes with the same colour and sign handling as the
            // hero pill.
            WriteAttributeValue(" ", 23385, sobraMes >= 0 ? "g" : "r", 23386, 28, false);
            WriteAttributeValue(" ", 23414, "money-value", 23415, 12, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 399
                                                                    Write(sobraMes >= 0 ? "+" : "");

#line default
#line hidden
#nullable disable
#nullable restore
#line 399
                                                                                                      Write(C(sobraMes));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n        <div class=\"s\">receitas − despesas</div>\r\n      </div>\r\n    </div>\r\n\r" +
"\n    <!-- régua do mês -->\r\n");
#nullable restore
#line 404
    // The ruler renders only when there is income or commitment to show. Whenever it renders,
    // regua is already positive, so the segment widths are meaningful.
    if (renda > 0 || comprometido > 0)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("    <div class=\"dvv-rw\">\r\n      <div class=\"dvv-rw-head\">\r\n        <span class=\"t\">A régua do mês · pra onde vai sua renda</span>\r\n        <span class=\"r\">Renda prevista <b class=\"money-value\">");
#nullable restore
#line 407
                                                            Write(C(renda));

#line default
#line hidden
#nullable disable
            WriteLiteral("</b></span>\r\n      </div>\r\n      <div class=\"dvv-bar\">\r\n        <div class=\"dvv-seg g\"");
            BeginWriteAttribute("style", " style=\"", 24861, "\"", 24886, 3);
            WriteAttributeValue("", 24869, "width:", 24869, 6, true);
#nullable restore
#line 409
WriteAttributeValue("", 24875, P(wGasto), 24875, 10, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 24885, "%", 24885, 1, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 409
                                                                               Write(wGasto >= 9 ? Math.Round(wGasto) + "%" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n        <div class=\"dvv-seg p\"");
            BeginWriteAttribute("style", " style=\"", 25021, "\"", 25046, 3);
            WriteAttributeValue("", 25029, "width:", 25029, 6, true);
#nullable restore
#line 410
WriteAttributeValue("", 25035, P(wPagar), 25035, 10, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 25045, "%", 25045, 1, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 410
                                                                               Write(wPagar >= 9 ? Math.Round(wPagar) + "%" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n        <div class=\"dvv-seg s\"");
            BeginWriteAttribute("style", " style=\"", 25166, "\"", 25191, 3);
            WriteAttributeValue("", 25174, "width:", 25174, 6, true);
#nullable restore
#line 411
WriteAttributeValue("", 25180, P(wSobra), 25180, 10, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 25190, "%", 25190, 1, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 411
                                                                               Write(wSobra >= 9 ? Math.Round(wSobra) + "%" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n");
#nullable restore
#line 412
 // The today marker appears only for the current month. Its position is the share of days elapsed,
 // not money, so it sets time passed against the spending segments: day 15 of 30 sits at 50%.
 if (Model.IsCurrentMonth)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <div class=\"dvv-hoje\"");
            BeginWriteAttribute("style", " style=\"", 25315, "\"", 25339, 3);
            WriteAttributeValue("", 25323, "left:", 25323, 5, true);
#nullable restore
#line 412
WriteAttributeValue("", 25328, P(mesPct), 25328, 10, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 25338, "%", 25338, 1, true);
            EndWriteAttribute();
            WriteLiteral(" data-lbl=\"hoje · dia ");
#nullable restore
#line 412
                                                                                                 // data-lbl feeds the CSS ::after content, which
                                                                                                 // shows a label such as "hoje · dia 15" above the
                                                                                                 // marker line.
                                                                                                 Write(diaAtual);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"></div> ");
#nullable restore
#line 412
                          }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"      </div>
      <div class=""dvv-leg"">
        <span class=""dvv-lg""><span class=""dot g""></span> Já gasto <b class=""money-value"">");
#nullable restore
#line 414
                                                                           Write(C(gasto));

#line default
#line hidden
#nullable disable
            WriteLiteral("</b></span>\r\n        <span class=\"dvv-lg\"><span class=\"dot p\"></span> A pagar <b c" +
"lass=\"money-value\">");
#nullable restore
#line 415
                                                                             Write(C(aPagar));

#line default
#line hidden
#nullable disable
            WriteLiteral("</b></span>\r\n        <span class=\"dvv-lg\"><span class=\"dot s\"></span> ");
#nullable restore
#line 416
                                                        // With a negative free balance the legend switches
                                                        // to "Faltam" and shows the amount without its sign.
                                                        Write(sobraLivre >= 0 ? "Sobra livre" : "Faltam");

#line default
#line hidden
#nullable disable
            WriteLiteral(" <b class=\"money-value\">");
#nullable restore
#line 416
                                                                                                          Write(C(Math.Abs(sobraLivre)));

#line default
#line hidden
#nullable disable
            WriteLiteral("</b></span>\r\n      </div>\r\n    </div>\r\n");
#nullable restore
#line 418
    }

#line default
#line hidden
#nullable disable
            WriteLiteral("  </div>\r\n\r\n");
            // The shared-accounts strip stays hidden by d-none until its script finds an accepted
            // share; the ids here are the ones that script looks up. Inside dvvWidgets, each
            // data-widget-id must match the ids in DVV_DEFAULT and any saved layout, and the name
            // and icon attributes label the widget's row in the customizer.
            WriteLiteral(@"  <div id=""dvv-incluir-compart-wrap"" class=""dvv-shared d-none"" title=""Inclui saldos e pendentes das contas compartilhadas comigo nos seus totais"">
    <span class=""i""><i class=""bi bi-people-fill""></i></span>
    <div class=""form-check form-switch mb-0"">
      <input class=""form-check-input"" type=""checkbox"" role=""switch"" id=""dvv-incluir-compart"" data-testid=""dash-incluir-compart"">
    </div>
    <label for=""dvv-incluir-compart"">Incluir contas compartilhadas comigo nos totais</label>
  </div>

  <!-- ═══════════ WIDGETS REORDENÁVEIS ═══════════ -->
  <div id=""dvvWidgets"">

    <!-- PULSO -->
    <div class=""dvv-widget"" data-widget-id=""pulse"" data-widget-name=""Pulso do mês"" data-widget-icon=""bi-lightning-charge-fill"">
");
#nullable restore
#line 434
     // pulso is never empty at this point: either a warn card was added or the "Tudo sob controle"
     // card was inserted.
     if (pulso.Any())
        {

#line default
#line hidden
#nullable disable

            WriteLiteral("        <span class=\"seclabel\">⚡ Pulso do mês — o que merece sua atenção</span>\r\n     " +
"   <div class=\"dvv-pulse\">\r\n");
#nullable restore
#line 436
             // Each card is a link whose kind becomes the CSS modifier. Titles, subtitles and
             // calls to action pass through Write or attribute writers, so they are HTML-encoded.
             foreach (var it in pulso)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <a");
            BeginWriteAttribute("href", " href=\"", 32019, "\"", 32035, 1);
#nullable restore
#line 436
WriteAttributeValue("", 32026, it.href, 32026, 9, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("class", " class=\"", 32036, "\"", 32061, 2);
            WriteAttributeValue("", 32044, "dvv-ins", 32044, 7, true);
#nullable restore
#line 436
WriteAttributeValue(" ", 32051, it.kind, 32052, 9, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("title", " title=\"", 32062, "\"", 32080, 1);
#nullable restore
#line 436
WriteAttributeValue("", 32070, it.tt, 32070, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n              <div class=\"dvv-ins-ico\"><i");
            BeginWriteAttribute("class", " class=\"", 32125, "\"", 32151, 2);
            WriteAttributeValue("", 32133, "bi", 32133, 2, true);
#nullable restore
#line 437
WriteAttributeValue(" ", 32135, it.ico, 32136, 9, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("></i></div>\r\n              <div>\r\n                <div class=\"dvv-ins-tt\">");
#nullable restore
#line 439
                                  Write(it.tt);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                <div class=\"dvv-ins-sub\">");
#nullable restore
#line 440
                                    Write(it.sub);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                <span class=\"dvv-ins-cta\">");
#nullable restore
#line 441
                                     Write(it.cta);

#line default
#line hidden
#nullable disable
            WriteLiteral(" <i class=\"bi bi-arrow-right\"></i></span>\r\n              </div>\r\n            </a>\r\n");
#nullable restore
#line 444
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </div>\r\n");
#nullable restore
#line 446
        }

#line default
#line hidden
#nullable disable
            // The dvvFlow and dvvCat canvases are filled by the Scripts section. It replaces a
            // chart box with an empty-state message when its list is empty or Chart.js is missing.
            WriteLiteral("    </div>\r\n\r\n    <!-- CHARTS -->\r\n    <div class=\"dvv-widget\" data-widget-id=\"c" +
"harts\" data-widget-name=\"Gráficos (fluxo + categorias)\" data-widget-icon=\"bi-bar-chart-fill\">\r\n" +
"      <div class=\"dvv-g2\">\r\n        <div class=\"dvv-card\">\r\n          <div class=\"dvv-ch\"><h3" +
"><i class=\"bi bi-bar-chart-line-fill\"></i> Fluxo de caixa</h3><a href=\"/Relatorios\">6 meses ›</a" +
"></div>\r\n          <div class=\"dvv-chartbox\"><canvas id=\"dvvFlow\"></canvas></div>\r\n        </div" +
">\r\n        <div class=\"dvv-card\">\r\n          <div class=\"dvv-ch\"><h3><i class=\"bi bi-pie-chart-f" +
"ill\"></i> Para onde foi</h3><a href=\"/Relatorios\">Categorias ›</a></div>\r\n          <div cla" +
"ss=\"dvv-chartbox\"><canvas id=\"dvvCat\"></canvas></div>\r\n        </div>\r\n      </div>\r\n    </di" +
"v>\r\n\r\n    <!-- ORÇAMENTOS -->\r\n    <div class=\"dvv-widget\" data-widget-id=\"budgets\" data-widge" +
"t-name=\"Orçamentos do mês\" data-widget-icon=\"bi-clipboard-data\">\r\n      <div class=\"dvv-card\"" +
">\r\n        <div class=\"dvv-ch\"><h3><i class=\"bi bi-clipboard-data-fill\"></i> Orçamentos do mês</" +
"h3><a href=\"/Planejamentos\">Ver todos ›</a></div>\r\n");
#nullable restore
#line 467
         if (Model.PlanningItems.Any())
        {
            // Totals across all budgets: 1,500 spent of 2,000 gives appPct 75. A zero total budget
            // yields 0% instead of dividing by zero.
            var totO = Model.PlanningItems.Sum(p => p.Orcamento);
            var totG = Model.PlanningItems.Sum(p => p.Gasto);
            double appPct = totO > 0 ? (double)(totG / totO) * 100 : 0;
            // Colour thresholds are red above 90, amber above 70 and green otherwise. Exactly 70
            // is green and exactly 90 is amber.
            string arq = appPct > 90 ? "r" : (appPct > 70 ? "a" : "g");

#line default
#line hidden
#nullable disable

            WriteLiteral("          <div class=\"dvv-orct\">\r\n            <div>\r\n              <div class=\"b" +
"ig\">");
#nullable restore
#line 473
                                 Write(appPct.ToString("F0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("%</div>\r\n              <div class=\"meta\">Gasto <span class=\"money-value\">");
#nullable restore
#line 474
                                                                   Write(C0(totG));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> de <span class=\"money-value\">");
#nullable restore
#line 474
                                                                                    Write(C0(totO));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></div>\r\n            </div>\r\n            <div style=\"flex:1;min-width:160px;" +
"\">\r\n              <div class=\"dvv-track\" style=\"height:10px;\"><div");
            BeginWriteAttribute("class", " class=\"", 37388, "\"", 37410, 2);
            WriteAttributeValue("", 37396, "dvv-fill", 37396, 8, true);
#nullable restore
#line 476
WriteAttributeValue(" ", 37404, arq, 37405, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("style", " style=\"", 37411, "\"", 37453, 3);
            WriteAttributeValue("", 37419, "width:", 37419, 6, true);
#nullable restore
#line 476
// The bar width is capped at 100% while the printed percentage is not, so 130% shows a full bar
// labelled "130%".
WriteAttributeValue("", 37425, P(Math.Min(100, appPct)), 37425, 27, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 37452, "%", 37452, 1, true);
            EndWriteAttribute();
            WriteLiteral("></div></div>\r\n              <div class=\"meta\" style=\"margin-top:6px;\">\r\n");
#nullable restore
#line 478
                   // Shows either the amount left or the amount overspent, always as a positive
                   // figure.
                   if (totO - totG >= 0)
                  {

#line default
#line hidden
#nullable disable
            WriteLiteral("Sobram <span class=\"money-value\">");
#nullable restore
#line 479
                                        Write(C0(totO - totG));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> nos orçamentos definidos.");
#nullable restore
#line 479
                                                                                    }
                  else
                  {

#line default
#line hidden
#nullable disable
            WriteLiteral("Estourado em <span class=\"money-value\">");
#nullable restore
#line 481
                                                            Write(C0(totG - totO));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> no total.");
#nullable restore
#line 481
                                                                                  }

#line default
#line hidden
#nullable disable
            WriteLiteral("              </div>\r\n            </div>\r\n          </div>\r\n          <div c" +
"lass=\"dvv-orcg\">\r\n");
#nullable restore
#line 487
             foreach (var o in Model.PlanningItems)
            {
                // Each budget uses the same 70/90 thresholds, which set both the percentage colour
                // and the bar fill.
                double pctO = (double)o.Percentual;
                string cl = pctO > 90 ? "r" : (pctO > 70 ? "a" : "g");

#line default
#line hidden
#nullable disable

            WriteLiteral("              <a class=\"dvv-orc\"");
            BeginWriteAttribute("href", " href=\"", 38207, "\"", 38256, 2);
            WriteAttributeValue("", 38214, "/Planejamentos/Detail/", 38214, 22, true);
#nullable restore
#line 490
WriteAttributeValue("", 38236, o.PlanejamentoId, 38236, 20, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("title", " title=\"", 38257, "\"", 38301, 3);
            WriteAttributeValue("", 38265, "Acompanhar", 38265, 10, true);
            WriteAttributeValue(" ", 38275, "orçamento", 38276, 10, true);
#nullable restore
#line 490
WriteAttributeValue(" ", 38285, o.Descricao, 38286, 15, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                <div class=\"dvv-orc-nm\"><span class=\"nm\"");
            BeginWriteAttribute("title", " title=\"", 38361, "\"", 38384, 1);
#nullable restore
#line 491
WriteAttributeValue("", 38369, o.Descricao, 38369, 15, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 491
                                                               Write(o.Descricao);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span><span");
            BeginWriteAttribute("class", " class=\"", 38413, "\"", 38432, 2);
            WriteAttributeValue("", 38421, "dvv-pc", 38421, 6, true);
#nullable restore
#line 491
WriteAttributeValue(" ", 38427, cl, 38428, 4, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 491
                                                        Write(o.Percentual.ToString("F0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("%</span></div>\r\n                <div class=\"dvv-track\"><div");
            BeginWriteAttribute("class", " class=\"", 38524, "\"", 38545, 2);
            WriteAttributeValue("", 38532, "dvv-fill", 38532, 8, true);
#nullable restore
#line 492
WriteAttributeValue(" ", 38540, cl, 38541, 4, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("style", " style=\"", 38546, "\"", 38582, 3);
            WriteAttributeValue("", 38554, "width:", 38554, 6, true);
#nullable restore
#line 492
WriteAttributeValue("", 38560, P(Math.Min(100, pctO)), 38560, 21, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 38581, "%", 38581, 1, true);
            EndWriteAttribute();
            WriteLiteral("></div></div>\r\n                <div class=\"dvv-orc-val\"><span class=\"money-val" +
"ue\">");
#nullable restore
#line 493
                                     Write(C0(o.Gasto));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> / <span class=\"money-value\">");
#nullable restore
#line 493
                                                                              Write(C0(o.Orcamento));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>");
#nullable restore
#line 493
                                                                                             // The overspend note appears only above 100%;
                                                                                             // exactly 100% shows none.
                                                                                             if (pctO > 100)
                  {

#line default
#line hidden
#nullable disable
            WriteLiteral(" · estourou <span class=\"money-value\">");
#nullable restore
#line 494
                                                                  Write(C0(o.Gasto - o.Orcamento));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>");
#nullable restore
#line 494
                                                                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n              </a>\r\n");
#nullable restore
#line 496
            }

#line default
#line hidden
#nullable disable

#nullable restore
#line 496
             // The dashed "Novo orçamento" tile is offered only when the controller sets
             // CanCreatePlan to true.
             if (ViewBag.CanCreatePlan == true)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("              <a class=\"dvv-orc\" href=\"/Planejamentos/Create\" style=\"border-style:das" +
"hed;display:flex;align-items:center;justify-content:center;color:var(--mzk-mut);fon" +
"t-weight:800;font-size:.8rem;\" title=\"Criar novo orçamento mensal\">\r\n                <i" +
" class=\"bi bi-plus-lg me-1\"></i> Novo orçamento\r\n              </a>\r\n");
#nullable restore
#line 500
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("          </div>\r\n");
#nullable restore
#line 502
        }
        else
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("          <div class=\"dvv-empty\">\r\n            <i class=\"bi bi-clipboard-plus d-block" +
" mb-2\" style=\"font-size:2rem;opacity:.4;\"></i>\r\n            Nenhum orçamento ativo para este m" +
"ês.<br>\r\n");
#nullable restore
#line 506
             // The empty state shows a create link when allowed. Otherwise it shows an upgrade
             // link, but only where the edition includes the Premium controller; elsewhere just
             // the message remains.
             if (ViewBag.CanCreatePlan == true)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <a href=\"/Planejamentos/Create\" class=\"dvv-invchip d-inline-block mt-2\">Novo orçam" +
"ento</a> ");
#nullable restore
#line 507
                                                                                                              }
            else if (Edition.HasController("Premium"))
            {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <a href=\"/Premium/Upgrade?feature=planning\" class=\"dvv-invchip d-inline-block mt-2\"><i" +
" class=\"bi bi-star-fill me-1\"></i>Upgrade Premium</a> ");
#nullable restore
#line 508
                                                                                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("          </div>\r\n");
#nullable restore
#line 510
        }

#line default
#line hidden
#nullable disable

            WriteLiteral("      </div>\r\n    </div>\r\n\r\n    <!-- FICOU DE TRÁS: pendências de meses ANTERIORES (só no mês corrente) -->\r\n");
#nullable restore
#line 514
      // The carried-items widget renders only when there are carried items. Its id "arrastado" is
      // not in DVV_DEFAULT, so on load dvvApply moves it after every listed widget, to the end of
      // the container, visible.
      if (Model.ArrastadoQtd > 0) {

#line default
#line hidden
#nullable disable

            WriteLiteral(@"      <div class=""dvv-widget"" data-widget-id=""arrastado"" data-widget-name=""Ficou de trás"" data-widget-icon=""bi-hourglass-split"">
        <div class=""dvv-card"">
          <div class=""dvv-ch"">
            <h3><i class=""bi bi-hourglass-split""></i> Ficou de trás</h3>
            <a href=""/Movimentacoes"">Tudo ›</a>
          </div>
          <div class=""dvv-arr-sum"">
");
#nullable restore
#line 522
             // Each carried total gets its own tile, shown only when that total is positive.
             if (Model.ArrastadoDespesas > 0) {

#line default
#line hidden
#nullable disable

            WriteLiteral("              <div class=\"dvv-arr-kpi\">\r\n                <span class=\"l\">A pagar de" +
" meses anteriores</span>\r\n                <span class=\"v neg money-value\">");
#nullable restore
#line 524
                                        Write(C(Model.ArrastadoDespesas));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n              </div>\r\n");
#nullable restore
#line 526
             }

#line default
#line hidden
#nullable disable
#nullable restore
#line 526
             if (Model.ArrastadoReceitas > 0) {

#line default
#line hidden
#nullable disable

            WriteLiteral("              <div class=\"dvv-arr-kpi\">\r\n                <span class=\"l\">A receb" +
"er de meses anteriores</span>\r\n                <span class=\"v pos money-value\">");
#nullable restore
#line 529
                                         Write(C(Model.ArrastadoReceitas));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n              </div>\r\n");
#nullable restore
#line 531
             }

#line default
#line hidden
#nullable disable

            WriteLiteral("          </div>\r\n");
#nullable restore
#line 533
           // The sign sets the direction: positive values are incomes labelled "não recebida" in
           // the pos colour, and all others are "não paga" in neg.
           foreach (var m in Model.ArrastadoItens) {
               bool isIn = m.MovimentacaoValor > 0;

#line default
#line hidden
#nullable disable

            WriteLiteral("            <a class=\"dvv-ri\"");
            BeginWriteAttribute("href", " href=\"", 47377, "\"", 47434, 2);
            WriteAttributeValue("", 47384, "/Movimentacoes/Edit/", 47384, 20, true);
#nullable restore
#line 535
// Links to the entry's edit page, with the id passed through RouteId() before being joined to the
// path.
WriteAttributeValue("", 47404, m.MovimentacaoId.RouteId(), 47404, 30, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("title", " title=\"", 47435, "\"", 47526, 4);
#nullable restore
#line 535
WriteAttributeValue("", 47443, m.MovimentacaoDesc, 47443, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 47465, "—", 47466, 2, true);
            WriteAttributeValue(" ", 47467, "de", 47468, 3, true);
#nullable restore
#line 535
WriteAttributeValue(" ", 47470, m.MovimentacaoData.ToString("MMMM 'de' yyyy", ptBr), 47471, 55, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n              <div class=\"dvv-rd\"><div class=\"d\">");
#nullable restore
#line 536
                                              Write(m.MovimentacaoData.Day);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div><div class=\"m\">");
#nullable restore
#line 536
                                                                      Write(m.MovimentacaoData.ToString("MMM", ptBr));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div></div>\r\n              <div class=\"dvv-rmain\">\r\n                <div" +
" class=\"dvv-rt\">");
#nullable restore
#line 538
                                         Write(m.MovimentacaoDesc);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                <div class=\"dvv-rs\">\r\n                  <span class" +
"=\"dvv-bdg late\">");
#nullable restore
#line 540
                                             Write(isIn ? "não recebida" : "não paga");

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                  ");
#nullable restore
#line 541
              Write(m.MovimentacaoData.ToString("MMM/yy", ptBr));

#line default
#line hidden
#nullable disable
            WriteLiteral(" · ");
#nullable restore
#line 541
                                                          Write(m.MovimentacaoCategoria);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                </div>\r\n              </div>\r\n              <div");
            BeginWriteAttribute("class", " class=\"", 48029, "\"", 48080, 3);
            WriteAttributeValue("", 48037, "dvv-rv", 48037, 6, true);
#nullable restore
#line 543
WriteAttributeValue(" ", 48043, isIn ? "pos" : "neg", 48044, 24, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 48068, "money-value", 48069, 12, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 543
                                                                        Write(isIn ? "+" : "−");

#line default
#line hidden
#nullable disable
#nullable restore
#line 543
                                                                                          // The sign is written separately, as "+" or a true
                                                                                          // minus character "−", ahead of the absolute amount.
                                                                                          Write(C(Math.Abs(m.MovimentacaoValor)));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n            </a>\r\n");
#nullable restore
#line 545
           }

#line default
#line hidden
#nullable disable
#nullable restore
#line 546
           // When the server sends fewer items than the total count, the remainder is summarised:
           // an ArrastadoQtd of 7 with 5 items reads "+ 2 pendências mais antigas".
           if (Model.ArrastadoQtd > Model.ArrastadoItens.Count) {

#line default
#line hidden
#nullable disable

            WriteLiteral("            <div class=\"dvv-arr-more\">\r\n              + ");
#nullable restore
#line 548
                Write(Model.ArrastadoQtd - Model.ArrastadoItens.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral(" pendência");
#nullable restore
#line 548
                                                                          Write(Model.ArrastadoQtd - Model.ArrastadoItens.Count > 1 ? "s" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral(" mais antiga");
#nullable restore
#line 548
                                                                                                                               Write(Model.ArrastadoQtd - Model.ArrastadoItens.Count > 1 ? "s" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n              <a href=\"/Movimentacoes\">ver todas ›</a>\r\n            </div>\r\n" +
"");
#nullable restore
#line 550
           }

#line default
#line hidden
#nullable disable

            WriteLiteral("        </div>\r\n      </div>\r\n");
#nullable restore
#line 553
      }

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n    <!-- LISTAS -->\r\n    <div class=\"dvv-widget\" data-widget-id=\"lists\" data-" +
"widget-name=\"Contas, faturas e metas\" data-widget-icon=\"bi-list-check\">\r\n      <div class=\"dvv-" +
"g3\">\r\n        <!-- contas pendentes -->\r\n        <div class=\"dvv-card\">\r\n          <div c" +
"lass=\"dvv-ch\"><h3><i class=\"bi bi-calendar-check-fill\"></i> A pagar / receber</h3><a href=\"/Mov" +
"imentacoes\">Tudo ›</a></div>\r\n");
#nullable restore
#line 559
         // The upcoming list shows at most the first six entries, in the order the model supplies
         // them.
         if (Model.ProximasContas.Any())
        {
            foreach (var c in Model.ProximasContas.Take(6))
            {
                // Virtual entries link to a prefilled create form carrying baseId and an ISO
                // yyyy-MM-dd date. Stored entries link to their edit page.
                var href = c.IsVirtual ? $"/Movimentacoes/Create?baseId={c.MovimentacaoId.RouteId()}&data={c.MovimentacaoData:yyyy-MM-dd}" : "/Movimentacoes/Edit/" + c.MovimentacaoId.RouteId();
                bool isIn = c.MovimentacaoValor > 0;
                string key, lbl;
                // Badge precedence is overdue, then due today, then virtual, then pending. A
                // virtual entry dated in the past therefore shows "atrasada", not "projetada".
                if (c.MovimentacaoData.Date < hoje) { key = "atrasada"; lbl = "late"; }
                else if (c.MovimentacaoData.Date == hoje) { key = "hoje"; lbl = "today"; }
                else if (c.IsVirtual) { key = "projetada"; lbl = "proj"; }
                else { key = "pendente"; lbl = "pend"; }

#line default
#line hidden
#nullable disable

            WriteLiteral("              <a class=\"dvv-ri\"");
            BeginWriteAttribute("href", " href=\"", 50949, "\"", 50963, 1);
#nullable restore
#line 568
WriteAttributeValue("", 50956, href, 50956, 7, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("title", " title=\"", 50964, "\"", 51001, 3);
#nullable restore
#line 568
WriteAttributeValue("", 50972, c.MovimentacaoDesc, 50972, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 50994, "—", 50995, 2, true);
#nullable restore
#line 568
WriteAttributeValue(" ", 50996, key, 50997, 4, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                <div class=\"dvv-rd\"><div class=\"d\">");
#nullable restore
#line 569
                                              Write(c.MovimentacaoData.Day);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div><div class=\"m\">");
#nullable restore
#line 569
                                                                      Write(c.MovimentacaoData.ToString("MMM", ptBr));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div></div>\r\n                <div class=\"dvv-rmain\">\r\n                  <di" +
"v class=\"dvv-rt\">");
#nullable restore
#line 571
                               Write(c.MovimentacaoDesc);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                  <div class=\"dvv-rs\"><span");
            BeginWriteAttribute("class", " class=\"", 51312, "\"", 51333, 2);
            WriteAttributeValue("", 51320, "dvv-bdg", 51320, 7, true);
#nullable restore
#line 572
WriteAttributeValue(" ", 51327, lbl, 51328, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 572
                                                Write(key);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> ");
#nullable restore
#line 572
                                                             Write(c.MovimentacaoCategoria);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                </div>\r\n                <div");
            BeginWriteAttribute("class", " class=\"", 51431, "\"", 51482, 3);
            WriteAttributeValue("", 51439, "dvv-rv", 51439, 6, true);
#nullable restore
#line 574
WriteAttributeValue(" ", 51445, isIn ? "pos" : "neg", 51446, 23, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 51469, "money-value", 51470, 12, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 574
                                                                       Write(isIn ? "+" : "−");

#line default
#line hidden
#nullable disable
#nullable restore
#line 574
                                                                                         Write(C(Math.Abs(c.MovimentacaoValor)));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n              </a>\r\n");
#nullable restore
#line 576
            }
        }
        else
        {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <div class=\"dvv-empty\">Nenhuma conta pendente. 🎉</div> ");
#nullable restore
#line 578
                                                                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </div>\r\n\r\n        <!-- faturas -->\r\n        <div class=\"dvv-card\">\r\n        " +
"  <div class=\"dvv-ch\"><h3><i class=\"bi bi-credit-card-fill\"></i> Faturas abertas</h3><a href=\"/" +
"Cartoes\">Cartões ›</a></div>\r\n");
#nullable restore
#line 583
         if (Model.FaturasAbertas.Any())
        {
            // Every open invoice is listed, with no cap, in the model's order. The pulse card
            // above instead picks the one with the earliest due date.
            foreach (var f in Model.FaturasAbertas)
            {
                string fvenc, flbl;
                // Same three-way badge as the entry list, comparing dates only, so the time of day
                // never changes the result.
                if (f.Vencimento.Date < hoje) { fvenc = $"vencida {f.Vencimento:dd/MM}"; flbl = "late"; }
                else if (f.Vencimento.Date == hoje) { fvenc = "vence hoje"; flbl = "today"; }
                else { fvenc = $"vence {f.Vencimento:dd/MM}"; flbl = "pend"; }

#line default
#line hidden
#nullable disable

            WriteLiteral("              <a class=\"dvv-ri\"");
            BeginWriteAttribute("href", " href=\"", 53045, "\"", 53095, 4);
            WriteAttributeValue("", 53052, "/Cartoes/Fatura/", 53052, 16, true);
#nullable restore
#line 590
WriteAttributeValue("", 53068, f.ContaId, 53068, 10, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 53078, "?mesAno=", 53078, 8, true);
#nullable restore
#line 590
WriteAttributeValue("", 53086, f.MesAno, 53086, 9, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("title", " title=\"", 53096, "\"", 53131, 4);
            WriteAttributeValue("", 53104, "Fatura", 53104, 6, true);
#nullable restore
#line 590
WriteAttributeValue(" ", 53110, f.CartaoNome, 53111, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 53124, "—", 53125, 2, true);
#nullable restore
#line 590
WriteAttributeValue(" ", 53126, fvenc, 53127, 5, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                <div class=\"dvv-rico\"><i class=\"bi bi-credit-card\"></i></div>\r\n " +
"               <div class=\"dvv-rmain\">\r\n                  <div class=\"dvv-rt\">");
#nullable restore
#line 593
                                 Write(f.CartaoNome);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                  <div class=\"dvv-rs\"><span");
            BeginWriteAttribute("class", " class=\"", 53413, "\"", 53435, 2);
            WriteAttributeValue("", 53421, "dvv-bdg", 53421, 7, true);
#nullable restore
#line 594
WriteAttributeValue(" ", 53428, flbl, 53429, 6, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 594
                                                 Write(fvenc);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></div>\r\n                </div>\r\n                <div class=\"dvv-rv mone" +
"y-value\">");
#nullable restore
#line 596
                                       Write(C(f.Valor));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n              </a>\r\n");
#nullable restore
#line 598
            }
        }
        else
        {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <div class=\"dvv-empty\">Nenhuma fatura em aberto.</div> ");
#nullable restore
#line 600
                                                                             }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </div>\r\n\r\n        <!-- metas -->\r\n        <div class=\"dvv-card\">\r\n        " +
"  <div class=\"dvv-ch\"><h3><i class=\"bi bi-bullseye\"></i> Metas</h3><a href=\"/Metas\">Todas ›</a" +
"></div>\r\n");
#nullable restore
#line 605
         if (Model.Metas.Any())
        {

#line default
#line hidden
#nullable disable
#nullable restore
#line 607
             // Shows at most five goals. The index mi picks the colour, and with five palette
             // entries each of the five gets a different one.
             for (int mi = 0; mi < Model.Metas.Take(5).Count(); mi++)
            {
                var mm = Model.Metas.Take(5).ElementAt(mi);
                // Percentual is capped at 100 for both the ring and its printed label.
                double pct = Math.Min(100, (double)mm.Percentual);
                string pin = metaPalette[mi % metaPalette.Length];
                // 113.097 is 2π × 18, the circumference of the r="18" ring. The dash offset hides
                // the unreached share, so 40% gives 113.097 × 0.6 = 67.86 and 100% gives 0.
                // Invariant formatting keeps the dot decimal that the SVG attribute needs.
                string arc = (113.097 * (1.0 - pct / 100.0)).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

#line default
#line hidden
#nullable disable

            // MetaId goes through Write after a literal "/Metas?id=", so the link opens the goals
            // page with that id as its query value.
            WriteLiteral(@"              <a class=""dvv-ri"" href=""/Metas?id=");
#nullable restore
#line 612
                                             Write(mm.MetaId);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"");
            BeginWriteAttribute("title", " title=\"", 56087, "\"", 56124, 5);
            WriteAttributeValue("", 56095, "Ver", 56095, 3, true);
            WriteAttributeValue(" ", 56098, "progresso", 56099, 10, true);
            WriteAttributeValue(" ", 56108, "da", 56109, 3, true);
            WriteAttributeValue(" ", 56111, "meta", 56112, 5, true);
#nullable restore
#line 612
WriteAttributeValue(" ", 56116, mm.Nome, 56117, 7, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                <div class=\"dvv-ring\">\r\n                  <svg width=\"46\" height=\"4" +
"6\" viewBox=\"0 0 46 46\" style=\"transform:rotate(-90deg)\">\r\n                    <circle cx=" +
"\"23\" cy=\"23\" r=\"18\" fill=\"none\" stroke=\"rgba(148,163,184,.22)\" stroke-width=\"5\"></circle>\r\n    " +
"                <circle cx=\"23\" cy=\"23\" r=\"18\" fill=\"none\"");
            BeginWriteAttribute("stroke", " stroke=\"", 57023, "\"", 57038, 1);
#nullable restore
#line 616
WriteAttributeValue("", 57031, pin, 57031, 7, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // A dash array of one full circumference combined with the offset above draws the
            // progress arc. The SVG's −90° rotation makes the arc start at the top.
            WriteLiteral(" stroke-width=\"5\" stroke-linecap=\"round\" stroke-dasharray=\"113.097\"");
            BeginWriteAttribute("stroke-dashoffset", " stroke-dashoffset=\"", 57106, "\"", 57130, 1);
#nullable restore
#line 616
WriteAttributeValue("", 57126, arc, 57126, 4, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("></circle>\r\n                  </svg>\r\n                  <div class=\"pc\"");
            BeginWriteAttribute("style", " style=\"", 57202, "\"", 57222, 2);
            WriteAttributeValue("", 57210, "color:", 57210, 6, true);
#nullable restore
#line 619
WriteAttributeValue("", 57216, pin, 57216, 6, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 619
                                                Write(pct.ToString("F0"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"%</div>
                </div>
                <div class=""dvv-rmain"">
                  <div class=""dvv-rt"">");
#nullable restore
#line 621
                                 Write(mm.Nome);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                  <div class=\"dvv-rs\"><span class=\"money-value\">");
#nullable restore
#line 622
                                                             Write(C0(mm.ValorAtual));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span> de <span class=\"money-value\">");
#nullable restore
#line 622
                                                                                      Write(C0(mm.ValorAlvo));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></div>\r\n                </div>\r\n              </a>\r\n");
#nullable restore
#line 625
            }
        }
        else
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <div class=\"dvv-empty\">\r\n              <i class=\"bi bi-bullseye d-block" +
" mb-2\" style=\"font-size:2rem;opacity:.4;\"></i>\r\n              Defina metas e acompanhe aqui" +
".<br>\r\n              <a href=\"/Metas\" class=\"dvv-invchip d-inline-block mt-2\"><i class=\"bi bi-p" +
"lus-lg me-1\"></i>Criar meta</a>\r\n            </div>\r\n");
#nullable restore
#line 631
        }

#line default
#line hidden
#nullable disable

            WriteLiteral("        </div>\r\n      </div>\r\n    </div>\r\n\r\n    <!-- INVESTIMENTOS (Premium) -->\r\n");
#nullable restore
#line 638
    // The investments widget renders only for premium users. Its id is in DVV_DEFAULT, but the
    // customizer lists only widgets present on the page.
    if (isPremium) {

#line default
#line hidden
#nullable disable

            WriteLiteral(@"      <div class=""dvv-widget"" data-widget-id=""investments"" data-widget-name=""Meus investimentos"" data-widget-icon=""bi-graph-up-arrow"">
        <div class=""dvv-card"">
          <div class=""dvv-ch""><h3><i class=""bi bi-graph-up""></i> Meus investimentos <span class=""dvv-prem"">premium</span></h3><a href=""/Investimentos"">Carteira ›</a></div>
          <div class=""dvv-inv"">
            <div><div class=""l"">Patrimônio</div><div class=""v money-value"">");
#nullable restore
#line 642
                                                                       Write(C0(Model.PatrimonioInvestido));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div></div>\r\n            <div><div class=\"l\">Rendimento (mês)</div><div class=" +
"\"v pos money-value\">");
#nullable restore
#line 643
                                                            // Monthly yield gets a "+" prefix when it is
                                                            // non-negative.
                                                            Write(Model.RendimentoMes >= 0 ? "+" : "");

#line default
#line hidden
#nullable disable
#nullable restore
#line 643
                                                                                          Write(C0(Model.RendimentoMes));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div></div>\r\n            <div><div class=\"l\">Investido (mês)</div><div class=\"v" +
" money-value\">");
#nullable restore
#line 644
                                                                     Write(C0(Model.InvestidoMes));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div></div>\r\n            <div>\r\n              <div class=\"l\">Disponível real" +
"</div>\r\n              <div");
            BeginWriteAttribute("class", " class=\"", 63108, "\"", 63174, 3);
            WriteAttributeValue("", 63116, "v", 63116, 1, true);
            // The available amount is coloured pos or neg by its sign.
            WriteAttributeValue(" ", 63117, Model.DisponivelReal >= 0 ? "pos" : "neg", 63118, 45, false);
            WriteAttributeValue(" ", 63163, "money-value", 63164, 12, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 645
                                                                 Write(C0(Model.DisponivelReal));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</div>
              <div class=""dvv-invfoot"">
                <a class=""dvv-invchip"" href=""/Investimentos/Simulador"">Simulador</a>
                <a class=""dvv-invchip"" href=""/Investimentos/IRPF"">IRPF</a>
              </div>
            </div>
          </div>
        </div>
      </div>
");
#nullable restore
#line 653
    }

#line default
#line hidden
#nullable disable

            // The floating button's handler cancels navigation and then opens the quick-entry
            // overlay if window.mzOpenArcade exists. The href to the Arcade page is followed only
            // when the handler doesn't run.
            WriteLiteral(@"
  </div>
</div>

<a class=""dvv-fab"" href=""/Movimentacoes/Arcade"" title=""Lançamento rápido""
   onclick=""event.preventDefault(); window.mzOpenArcade && window.mzOpenArcade();""><i class=""bi bi-lightning-charge-fill""></i> Lançar</a>

");
            // In the customizer modal, dvvSortableList is rebuilt by dvvOpenCustomizer each time
            // it opens. The Save, Reset and onboarding-restore buttons are bound by id in the
            // Scripts section.
            WriteLiteral(@"<div class=""modal fade"" id=""dvvCustomizerModal"" tabindex=""-1"" aria-hidden=""true"">
  <div class=""modal-dialog modal-dialog-centered"">
    <div class=""modal-content border-0 rounded-4 shadow-lg"">
      <div class=""modal-header border-0 pb-0 ps-4 pt-4"">
        <div>
          <h5 class=""modal-title fw-800""><i class=""bi bi-grid-1x2-fill me-2"" style=""color:#06b6d4""></i>Personalizar painel</h5>
          <p class=""text-muted small mb-0"">Arraste para reordenar · ligue/desligue blocos</p>
        </div>
        <button type=""button"" class=""btn-close"" data-bs-dismiss=""modal""></button>
      </div>
      <div class=""modal-body p-4"">
        <div id=""dvvSortableList"" class=""d-flex flex-column gap-2""></div>
");
            WriteLiteral(@"        <div class=""border-top mt-3 pt-3 d-flex align-items-center justify-content-between gap-3 flex-wrap"">
          <div>
            <div class=""fw-bold"" style=""font-size:.86rem"">Guia de primeiros passos</div>
            <div class=""text-muted"" style=""font-size:.72rem"" id=""dvvOnbHint"">Trazer de volta o card com os 3 passos iniciais.</div>
          </div>
          <button type=""button"" class=""btn btn-sm btn-outline-secondary rounded-3 fw-bold"" id=""dvvBtnRestoreOnb"">
            <i class=""bi bi-arrow-counterclockwise me-1""></i>Mostrar de novo
          </button>
        </div>
      </div>
      <div class=""modal-footer border-0 p-4 pt-2"">
        <button type=""button"" class=""btn btn-outline-secondary rounded-3 px-4 py-2"" id=""dvvBtnReset""><i class=""bi bi-arrow-counterclockwise me-1""></i>Restaurar padrão</button>
        <button type=""button"" class=""btn rounded-3 fw-bold px-4 py-2 text-white"" style=""background:#06b6d4"" id=""dvvBtnSave""><i class=""bi bi-check-lg me-1""></i>Salvar</button>
      ");
            WriteLiteral("</div>\r\n    </div>\r\n  </div>\r\n</div>\r\n\r\n");
            // Shell of the calibration modal. The account rows, loader toggling, toast and confirm
            // button are driven by openSyncModal and the btnConfirmSync handler.
            WriteLiteral(@"<div class=""modal fade"" id=""syncBalanceModal"" tabindex=""-1"" aria-hidden=""true"">
  <div class=""modal-dialog modal-dialog-centered"">
    <div class=""modal-content border-0 rounded-4 shadow-lg"">
      <div class=""modal-header border-0 pb-0 ps-4 pt-4"">
        <h5 class=""modal-title fw-800 fs-4"">Calibração de saldo</h5>
        <button type=""button"" class=""btn-close"" data-bs-dismiss=""modal""></button>
      </div>
      <div class=""modal-body p-4"">
        <div class=""dvv-sync-note"">
          <i class=""bi bi-info-circle-fill""></i>
          <div>Informe o saldo que aparece <b>hoje</b> no app do seu banco — criamos um lançamento de <b>“Ajuste de Saldo”</b> pra fechar a diferença, sem bagunçar seu histórico. Se você importar um extrato depois, esse ajuste <b>se recalcula sozinho</b>: o histórico que entrar não é contado duas vezes. <b>Cartões</b> (calculados pela fatura) e contas do <b>Open Finance</b> (sincronizadas pelo banco) aparecem só pra conferência.</div>
        </div>
        <div id=""accounts");
            WriteLiteral(@"Loader"" class=""text-center py-5"">
          <div class=""spinner-border text-primary"" role=""status""></div>
          <p class=""mt-2 text-muted small"">Carregando contas...</p>
        </div>
        <div id=""accountsListContainer"" class=""d-flex flex-column gap-3 d-none"" style=""max-height:60vh;overflow-y:auto;padding-right:5px;""></div>
      </div>
      <div class=""position-fixed top-0 end-0 p-3"" style=""z-index:1060"">
        <div id=""calibrationToast"" class=""toast align-items-center text-white bg-success border-0 shadow-lg"" role=""alert"">
          <div class=""d-flex""><div class=""toast-body fw-bold""><i class=""bi bi-check-circle-fill me-2""></i>Saldos calibrados!</div>
            <button type=""button"" class=""btn-close btn-close-white me-2 m-auto"" data-bs-dismiss=""toast""></button></div>
        </div>
      </div>
      <div class=""modal-footer border-0 p-4 pt-0"">
        <button type=""button"" class=""btn btn-light rounded-3 fw-bold px-4 py-2"" data-bs-dism");
            WriteLiteral(@"iss=""modal"">Fechar</button>
        <button type=""button"" class=""btn btn-primary rounded-3 fw-bold px-4 py-2 shadow"" id=""btnConfirmSync"">Confirmar saldos</button>
      </div>
    </div>
  </div>
</div>

");
#nullable restore
#line 721
// Writes the hidden __RequestVerificationToken input. Every POST in the Scripts section reads it
// and sends it as the RequestVerificationToken header, so removing it leaves those calls without a
// token.
Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n");
            // This script is emitted where the layout renders the "Scripts" section. Chart.js and
            // SortableJS are loaded here, while the code below also uses $ and bootstrap, which
            // this section does not load.
            DefineSection("Scripts", async() => {
                // The greeting script recomputes the hour bands from the browser's local time and
                // replaces only the dvvGreet text.
                WriteLiteral(@"
<script src=""/lib/chart.js/chart.umd.min.js""></script>
<script src=""/lib/sortablejs/Sortable.min.js""></script>
<script>
// ════════ SAUDAÇÃO (hora local do navegador) ════════
(function(){ const h=new Date().getHours(); const g=h<5?'Boa madrugada':h<12?'Bom dia':h<18?'Boa tarde':'Boa noite'; const el=document.getElementById('dvvGreet'); if(el) el.textContent=g; })();

// ════════ CHARTS ════════
(function(){
  const fcPts = ");
#nullable restore
#line 732
          // fcPts is serialised to a JSON array of {x, y} objects and inserted straight into the
          // script. Html.Raw stops the JSON from being HTML-encoded into invalid JavaScript.
          Write(Html.Raw(Json.Serialize(fcPts)));

#line default
#line hidden
#nullable disable
                WriteLiteral(";\r\n  const flow  = ");
#nullable restore
#line 733
           // The script reads label, value and value2 from each six-month item, and label and
           // value from each category item, so these model collections must serialise under those
           // names.
           Write(Html.Raw(Json.Serialize(Model.FluxoCaixaSixMonths)));

#line default
#line hidden
#nullable disable
                WriteLiteral(";\r\n  const cats  = ");
#nullable restore
#line 734
           Write(Html.Raw(Json.Serialize(Model.DespesasPorCategoriaTop5)));

#line default
#line hidden
#nullable disable
                // Theme colours are read once, when each chart is built, so they follow the theme
                // in effect at page load. The spark chart is skipped when Chart.js is absent and
                // has no fallback message.
                WriteLiteral(@";
  const dark  = () => document.documentElement.getAttribute('data-bs-theme') === 'dark';
  const grid  = () => dark() ? 'rgba(255,255,255,.08)' : 'rgba(15,23,42,.06)';
  const tick  = () => dark() ? '#8593ad' : '#94a3b8';
  if (window.Chart) Chart.defaults.font.family = ""Inter,system-ui,sans-serif"";

  const sEl = document.getElementById('dvvSpark');
  if (sEl && window.Chart && fcPts.length) {
    new Chart(sEl, { type:'line',
      data:{ labels: fcPts.map(p=>p.x), datasets:[{ data: fcPts.map(p=>p.y), borderColor:'#22d3ee', borderWidth:2.5, fill:true, tension:.35, pointRadius:0,
        backgroundColor:(ctx)=>{ const g=ctx.chart.ctx.createLinearGradient(0,0,0,92); g.addColorStop(0,'rgba(34,211,238,.30)'); g.addColorStop(1,'rgba(34,211,238,0)'); return g; } }]},
      options:{ responsive:true, maintainAspectRatio:false,
        plugins:{ legend:{display:false}, tooltip:{ callbacks:{ label:(c)=> ' ' + new Intl.NumberFormat('pt-BR',{style:'currency',currency:'BRL'}).format(c.parsed.y), title:(it");
                // Y-axis ticks are shown in thousands, so 2500 becomes "R$2.5k". An empty
                // six-month list, or missing Chart.js, replaces the chart box with a message.
                WriteLiteral(@")=>'Dia '+it[0].label } } },
        scales:{ x:{display:false}, y:{display:false} } } });
  }
  const fEl = document.getElementById('dvvFlow');
  if (fEl && window.Chart && flow.length) {
    new Chart(fEl, { type:'bar',
      data:{ labels: flow.map(d=>d.label), datasets:[
        { label:'Receitas', data:flow.map(d=>d.value),  backgroundColor:'#10b981', borderRadius:6, maxBarThickness:22 },
        { label:'Despesas', data:flow.map(d=>d.value2), backgroundColor:'#f43f5e', borderRadius:6, maxBarThickness:22 }]},
      options:{ responsive:true, maintainAspectRatio:false,
        plugins:{ legend:{ position:'bottom', labels:{ boxWidth:10, boxHeight:10, usePointStyle:true, font:{size:11,weight:'600'}, color:tick() } } },
        scales:{ x:{ grid:{display:false}, ticks:{ color:tick(), font:{weight:'700'} } }, y:{ grid:{ color:grid() }, ticks:{ color:tick(), callback:v=>'R$'+(v/1000)+'k' } } } } });
  } else if (fEl) { fEl.parentElement.innerHTML = '<div class=""dvv-empty"">Sem dados de fluxo ainda.<");
                // The doughnut gets five fixed slice colours, matching the top-five category list
                // the model provides.
                WriteLiteral(@"/div>'; }
  const cEl = document.getElementById('dvvCat');
  if (cEl && window.Chart && cats.length) {
    new Chart(cEl, { type:'doughnut',
      data:{ labels: cats.map(d=>d.label), datasets:[{ data:cats.map(d=>d.value), backgroundColor:['#06b6d4','#3b82f6','#8b5cf6','#f59e0b','#10b981'], borderWidth:0, hoverOffset:6 }]},
      options:{ responsive:true, maintainAspectRatio:false, cutout:'66%',
        plugins:{ legend:{ position:'right', labels:{ boxWidth:9, boxHeight:9, usePointStyle:true, padding:10, font:{size:11,weight:'600'}, color:tick() } },
          tooltip:{ callbacks:{ label:(c)=> ' ' + c.label + ': ' + new Intl.NumberFormat('pt-BR',{style:'currency',currency:'BRL'}).format(c.parsed) } } } } });
  } else if (cEl) { cEl.parentElement.innerHTML = '<div class=""dvv-empty"">Sem despesas categorizadas ainda.</div>'; }
})();

// ════════ CUSTOMIZADOR DE WIDGETS (localStorage, separado da V1) ════════
const DVV_DEFAULT = [
  { id:'pulse', visible:true }, { id:'charts', visible:true }, { id:'");
                // Default order and visibility of the five widgets known to the customizer. Any
                // other widget on the page is appended after these.
                WriteLiteral("budgets\', visible:true },\r\n  { id:\'lists\', visible:true }, { id:\'investments\', visible:true }\r\n];\r\nconst DVV_KEY = \'dash_v2_layout_");
#nullable restore
#line 775
                                        // uid makes the key per user, for example
                                        // dash_v2_layout_42.
                                        Write(uid);

#line default
#line hidden
#nullable disable
                // A saved layout is used only if it parses as a non-empty array; anything else,
                // including a storage error, falls back to a copy of the default. dvvApply
                // re-appends widgets in saved order, hides those marked invisible, then appends
                // any unlisted widget at the end, visible.
                WriteLiteral("\';\r\nlet dvvLayout = (() => { try { const s = JSON.parse(localStorage.getItem(DVV_KEY)); return Array.isArray(s) && s.length ? s : [...DVV_DEFAULT]; } catch(e){ return [...DVV_DEFAULT]; } })();\r\n\r\nfunction dvvApply() {\r\n  const cont = document.getElementById(\'dvvWidgets\'); if (!cont) return;\r\n  const map = {}; cont.querySelectorAll(\'.dvv-widget\').forEach(w => map[w.dataset.widgetId] = w);\r\n  // widgets conhecidos na ordem salva\r\n  dvvLayout.forEach(it => { const w = map[it.id]; if (w) { w.style.display = it.visible ? \'\' : \'none\'; cont.appendChild(w); delete map[it.id]; } });\r\n  // widgets novos (não estavam no layout salvo) vão pro fim, visíveis\r\n  Object.values(map).forEach(w => cont.appendChild(w));\r\n}\r\nfunction dvvOpenCustomizer() {\r\n  const list = document.getElementById(\'dvvSortableList\'); list.innerHTML = \'\';\r\n  const cont = document.getElementById(\'dvvWidgets\');\r\n  // ordem atual = dvvLayout + quaisquer widgets presentes não listados\r\n  const known = dvvLayout.map(i=>i.id);\r\n  cont.querySelectorAll(\'.dv");
                // Before building rows, widgets on the page but missing from dvvLayout are pushed
                // into it as visible. Widgets listed but absent from the page get no row, so they
                // drop out of the layout on the next save. Sortable is created once and cached on
                // the list element.
                WriteLiteral(@"v-widget').forEach(w => { if (!known.includes(w.dataset.widgetId)) dvvLayout.push({ id:w.dataset.widgetId, visible:true }); });
  dvvLayout.forEach(it => {
    const w = cont.querySelector(`[data-widget-id=""${it.id}""]`); if (!w) return;
    const el = document.createElement('div');
    el.className = 'widget-sort-item d-flex align-items-center gap-3'; el.dataset.widgetId = it.id;
    el.innerHTML = `<i class=""bi bi-grip-vertical drag-handle""></i>
      <div class=""form-check form-switch flex-grow-1 d-flex align-items-center gap-2 mb-0"">
        <input class=""form-check-input"" type=""checkbox"" id=""dvvchk_${it.id}"" ${it.visible?'checked':''} style=""width:2.5em;height:1.3em;"">
        <label class=""form-check-label d-flex align-items-center gap-2"" for=""dvvchk_${it.id}""><i class=""bi ${w.dataset.widgetIcon}"" style=""color:#06b6d4""></i> ${w.dataset.widgetName}</label>
      </div>`;
    list.appendChild(el);
  });
  if (!list._sortable) list._sortable = Sortable.create(list, { animation:200, handle:'.drag");
                // Save reads the rows in their dragged order along with each checkbox state,
                // stores them, reapplies the layout and shows a toast for 2.2 seconds. A storage
                // failure is ignored, so the new order still applies for this page view.
                WriteLiteral(@"-handle', ghostClass:'dragging' });
  new bootstrap.Modal(document.getElementById('dvvCustomizerModal')).show();
}
document.getElementById('dvvBtnSave').addEventListener('click', () => {
  const list = document.getElementById('dvvSortableList'); const nl = [];
  list.querySelectorAll('.widget-sort-item').forEach(el => nl.push({ id: el.dataset.widgetId, visible: el.querySelector('input').checked }));
  dvvLayout = nl; try { localStorage.setItem(DVV_KEY, JSON.stringify(nl)); } catch(e){}
  dvvApply(); bootstrap.Modal.getInstance(document.getElementById('dvvCustomizerModal')).hide();
  const t = document.createElement('div'); t.className='position-fixed top-0 end-0 p-3'; t.style.zIndex='1080';
  t.innerHTML = '<div class=""toast show align-items-center text-white border-0 shadow-lg"" style=""background:#06b6d4""><div class=""d-flex""><div class=""toast-body fw-bold""><i class=""bi bi-check-circle-fill me-2""></i>Painel salvo!</div></div></div>';
  document.body.appendChild(t); setTimeout(()=>t.remove(), 2200);
");
                // Reset restores the default and clears the stored key. _fmtBRL formats null or
                // missing values as zero. _isCard and _isOF decide which accounts are read-only
                // during calibration: cards by contaTipo "R", and synced accounts by their
                // saldoSource marker or their status and id pair.
                WriteLiteral("});\r\ndocument.getElementById(\'dvvBtnReset\').addEventListener(\'click\', () => {\r\n  dvvLayout = [...DVV_DEFAULT]; try { localStorage.removeItem(DVV_KEY); } catch(e){}\r\n  dvvApply(); bootstrap.Modal.getInstance(document.getElementById(\'dvvCustomizerModal\')).hide();\r\n});\r\ndvvApply();\r\n\r\n// ════════ CALIBRAR SALDO (regra canônica: cria lançamento \"Ajuste de Saldo\"/AJUSTE; bloqueia cartão R + Open Finance) ════════\r\nconst _fmtBRL = v => new Intl.NumberFormat(\'pt-BR\',{style:\'currency\',currency:\'BRL\'}).format(v||0);\r\nconst _ofToken = () => { const e=document.querySelector(\'input[name=\"__RequestVerificationToken\"]\'); return e?e.value:\'\'; };\r\nconst _isCard = c => (c.contaTipo||\'\').trim()===\'R\';\r\n// Open Finance: o GetContas popula saldoSource=\'PLUGGY\' (campos contaPluggySts/Id às vezes vêm nulos no DTO de lista).\r\nconst _isOF   = c => (c.saldoSource||\'\').toUpperCase()===\'PLUGGY\' || ((c.contaPluggySts>=1) && !!c.contaPluggyId);\r\nfunction dvvOpenSync(){ openSyncModal(); }\r\nfunction openSyncModal() {\r\n  $(\'#accountsLoader\'");
                // Each opening resets the loader, the list and the confirm button before fetching
                // accounts. An empty response shows a create-account prompt and hides the confirm
                // button. The sort key is 0 for editable and 1 for read-only accounts;
                // Array.prototype.sort is stable, so each group keeps the server's order.
                WriteLiteral(@").removeClass('d-none'); $('#accountsListContainer').addClass('d-none').html(''); $('#btnConfirmSync').prop('disabled', false).html('Confirmar ajustes').show();
  new bootstrap.Modal(document.getElementById('syncBalanceModal')).show();
  $.get('/Contas/GetContas', function(contas) {
    if (!contas || !contas.length) { $('#accountsLoader').addClass('d-none'); $('#accountsListContainer').removeClass('d-none').html('<div class=""dvv-empty"">Nenhuma conta ativa.<br><a href=""/Contas/Create"" class=""dvv-invchip d-inline-block mt-2"">Criar conta</a></div>'); $('#btnConfirmSync').hide(); return; }
    // editáveis primeiro; cartões/Open Finance ao fim (só conferência)
    const ordered = contas.slice().sort((a,b)=> ((_isCard(a)||_isOF(a))?1:0) - ((_isCard(b)||_isOF(b))?1:0));
    let html=''; let editaveis=0;
    ordered.forEach(c => {
      const card=_isCard(c), of=_isOF(c);
      const icon = card ? 'bi-credit-card' : (of ? 'bi-bank2' : (c.contaTipo==='A' ? 'bi-cash-stack' : (c.contaTipo==='I' ? 'bi-graph-up");
                // Only editable accounts get an input, tagged with data-conta-id for the confirm
                // handler. Account and bank names are escaped through a jQuery text-then-html
                // round trip before entering the template.
                WriteLiteral(@"' : 'bi-bank')));
      let right;
      if (card) right = `<div class=""ro""><span class=""dvv-syncbdg cc"">Cartão</span> saldo calculado pela fatura</div>`;
      else if (of) right = `<div class=""ro""><span class=""dvv-syncbdg of""><i class=""bi bi-shield-check""></i> Open Finance</span> sincronizado automaticamente pelo seu banco</div>`;
      else { editaveis++; right = `<div class=""inp""><span>R$</span><input type=""number"" step=""0.01"" class=""input-saldo-real"" placeholder=""novo saldo"" data-conta-id=""${c.contaId}""></div>`; }
      html += `<div class=""dvv-sync-row ${(card||of)?'locked':''}"">
        <div class=""ic""><i class=""bi ${icon}""></i></div>
        <div class=""mn""><div class=""nm"">${$('<div>').text(c.contaDes||'').html()}</div><div class=""sub"">${$('<div>').text(c.bancoNome||'Conta própria').html()}</div></div>
        <div class=""bal""><span class=""lab"">saldo atual</span><span class=""cur"" id=""dvvbal-${c.contaId}""><span class=""spinner-border spinner-border-sm"" style=""width:.7rem;height:.7rem;border-width:1px;""></span></span></div>
        ${right}
");
                // The confirm button shows only when at least one account is editable. Each row's
                // current balance is fetched separately and fills in as responses arrive, in any
                // order; a failed request shows "—".
                WriteLiteral(@"      </div>`;
    });
    if (editaveis===0) html += `<div class=""dvv-empty"">Todas as suas contas são cartões ou Open Finance — não precisam de calibração manual. 🎉</div>`;
    $('#accountsListContainer').html(html).removeClass('d-none'); $('#accountsLoader').addClass('d-none');
    $('#btnConfirmSync').toggle(editaveis>0);
    // saldo atual real por conta
    ordered.forEach(c => { $.get(`/Contas/${c.contaId}/saldo-atual`, function(b){ $(`#dvvbal-${c.contaId}`).html(_fmtBRL(b)).addClass(b>=0?'pos':'neg'); }).fail(function(){ $(`#dvvbal-${c.contaId}`).text('—'); }); });
  });
}
$('#btnConfirmSync').click(async function() {
  const btn=$(this); const inputs=$('.input-saldo-real').filter(function(){ return String($(this).val()).trim()!==''; });
  if (!inputs.length) return;
  btn.prop('disabled',true).html('<span class=""spinner-border spinner-border-sm me-2""></span> Processando...');
  const token=_ofToken();
  const h=new Date(); const data=h.getFullYear()+'-'+String(h.getMonth()+1).padStart(2");
                // Only filled inputs are sent. The first comma becomes a dot and unparsable values
                // are skipped. The adjustment date is the browser's local date as yyyy-MM-dd. Each
                // request resolves to true or false instead of rejecting, so Promise.all waits for
                // all of them and the toast can report "2 de 3 ajustados" before the page reloads
                // 1.5 seconds later.
                WriteLiteral(@",'0')+'-'+String(h.getDate()).padStart(2,'0');
  const reqs=[]; inputs.each(function(){
    const id=$(this).data('conta-id'); const novo=parseFloat(String($(this).val()).replace(',','.'));
    if (isNaN(novo)) return;
    reqs.push(fetch(`/Contas/${id}/ajustar-saldo`, { method:'POST', headers:{'Content-Type':'application/json','RequestVerificationToken':token},
      body: JSON.stringify({ NovoSaldo:novo, DataAjuste:data, Descricao:'Calibração pelo Dashboard' }) }).then(r => r.ok).catch(()=>false));
  });
  try {
    const res = await Promise.all(reqs);
    $('#syncBalanceModal').modal('hide');
    const okN = res.filter(Boolean).length;
    const t=document.getElementById('calibrationToast');
    if(t){ t.querySelector('.toast-body').innerHTML = '<i class=""bi bi-check-circle-fill me-2""></i>'+(okN===res.length?'Saldos ajustados!':okN+' de '+res.length+' ajustados (alguns sem mudança).'); new bootstrap.Toast(t).show(); }
    setTimeout(()=>location.reload(), 1500);
  } catch(e){ alert('Erro ao a");
                // The catch re-enables the button when Promise.all throws. Dismissing the
                // onboarding card hides it before the request is sent, using the same token lookup
                // as calibration.
                WriteLiteral(@"justar saldo.'); btn.prop('disabled',false).html('Confirmar ajustes'); }
});

// ════════ PRIMEIROS PASSOS ════════
// O progresso agora vem do servidor (Model.Onboarding), renderizado direto no Razor. Antes vivia
// em localStorage por uid: trocar de navegador/aparelho voltava o guia pro passo 1, e o passo
// concluido nem chegava a aparecer porque calibrar o saldo criava uma movimentacao e isso fazia
// o card inteiro sumir. Aqui so fica a acao de dispensar.
function dvvDismissOnboarding(){
  const box = document.getElementById('onboardingContainer');
  if (box) box.style.display = 'none';
  fetch('/Dashboard/DismissOnboarding', {
    method: 'POST',
    headers: { 'RequestVerificationToken': _ofToken() }
  }).catch(() => {
    // Falhou no servidor: some nesta sessao mesmo assim (a decisao ja foi tomada na tela)
    // e volta no proximo carregamento, em vez de ficar preso num card que nao fecha.
  });
}

// Desfazer o ""dispensar"" — sem isto, fechar o card era decisao definitiva e sem a");
                // Restore expects JSON with success and visivel. If visivel is true the page
                // reloads to show the card. If only success is true, the hint changes and the
                // button reads "Pronto". Anything else, including a non-JSON reply, restores the
                // button and shows a retry hint.
                WriteLiteral(@"viso.
(function(){
  const btn = document.getElementById('dvvBtnRestoreOnb');
  if (!btn) return;
  btn.addEventListener('click', async () => {
    const hint = document.getElementById('dvvOnbHint');
    const orig = btn.innerHTML;
    btn.disabled = true; btn.innerHTML = '<span class=""spinner-border spinner-border-sm""></span>';
    try {
      const r = await fetch('/Dashboard/RestoreOnboarding', {
        method: 'POST', headers: { 'RequestVerificationToken': _ofToken() } });
      const data = await r.json();
      if (!data.success) throw new Error();
      if (data.visivel) { location.reload(); return; }
      // Limpar a marca nao traz card nenhum quando os 3 passos ja foram feitos. Dizer isso
      // e melhor do que recarregar a tela e deixar a pessoa procurando o que nao voltou.
      if (hint) hint.textContent = 'Você já concluiu os 3 passos — não há mais guia para mostrar.';
      btn.innerHTML = '<i class=""bi bi-check-lg me-1""></i>Pronto';
    } catch (e) {
      if (hint) hint.");
                // A share counts as accepted when its status, under either camelCase or
                // PascalCase, trims and upper-cases to "ACEITO". Any fetch or parse failure, or a
                // non-OK reply, leaves the toggle hidden.
                WriteLiteral(@"textContent = 'Não deu para trazer o guia agora. Tente de novo.';
      btn.disabled = false; btn.innerHTML = orig;
    }
  });
})();

// ════════ TOGGLE ""INCLUIR COMPARTILHADAS"" ════════
(async function () {
  const wrap = document.getElementById('dvv-incluir-compart-wrap');
  const chk = document.getElementById('dvv-incluir-compart');
  if (!wrap || !chk) return;
  // Conta compartilhada e inerentemente multi-tenant e sai na edicao Local: sem esta
  // guarda o Dashboard chama uma rota que nao existe e toma 404 em toda carga.
  if (document.documentElement.dataset.edition === 'local') return;
  const tokenEl = document.querySelector('input[name=""__RequestVerificationToken""]');
  const token = tokenEl ? tokenEl.value : '';
  let accepted = [];
  try {
    const r = await fetch('/Compartilhamentos/Received'); if (!r.ok) return;
    const data = await r.json();
    accepted = (data || []).filter(g => String(g.status ?? g.Status ?? '').trim().toUpperCase() === 'ACEITO');
  } catch (e) { ret");
                // The switch starts checked if any accepted share is already included in totals.
                // Changing it posts the new value to every accepted share, then reloads. fetch
                // resolves on HTTP error statuses, so only a network failure reaches the catch,
                // which reverts the switch and re-enables it.
                WriteLiteral(@"urn; }
  if (accepted.length === 0) return;
  const incl = g => (g.incluirNosTotais ?? g.IncluirNosTotais) === true;
  chk.checked = accepted.some(incl);
  wrap.classList.remove('d-none');
  chk.addEventListener('change', async () => {
    const novo = chk.checked; chk.disabled = true;
    try {
      await Promise.all(accepted.map(g => fetch('/Compartilhamentos/IncluirTotais?id=' + (g.id ?? g.Id), {
        method:'POST', headers:{ 'Content-Type':'application/json', 'RequestVerificationToken': token }, body: JSON.stringify({ incluir: novo })
      })));
      location.reload();
    } catch (e) { chk.disabled = false; chk.checked = !novo; alert('Não foi possível atualizar a preferência.'); }
  });
})();
</script>
");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// The injected edition service's HasAction, HasController and AiEnabled decide the
        /// connect-bank link, the upgrade link and the AI prompt block.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        /// <summary>
        /// Json serialises fcPts and the two chart lists inside the Scripts section.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Html writes the antiforgery token and wraps the serialised JSON with Raw so it is
        /// inserted unencoded.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<NorsaRo.API.Models.DTOs.DashboardSummaryDTO> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
