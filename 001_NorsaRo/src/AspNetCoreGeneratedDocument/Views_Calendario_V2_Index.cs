/*
 * Renders the monthly cash-flow calendar page for a CalendarioDespesasViewModel. Server code
 * builds navigation links, per-entry edit URLs and account icons, then writes a GET filter form,
 * empty grid and agenda containers, a day drawer and a script section. The movements are
 * serialized once into a JSON array, and the embedded script reads it to fill the KPI cards, the
 * progress ruler, the month grid, the agenda list and the drawer in the browser. Filters are never
 * applied on the client: the script writes into hidden inputs of the form with id filterForm and
 * submits it, so the server returns a new model. Tag helper output goes through a shared execution
 * context that must be opened and closed in matching Begin/End pairs.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text.Json;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line (1,2)-(8,2) "Web/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.API.Services;

#line default
#line hidden
#nullable disable
#nullable restore
#line (10,2)-(11,2) "Web/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.API.Services.Desktop;

#line default
#line hidden
#nullable disable
#nullable restore
#line (12,2)-(13,2) "Web/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.Web.Models.ViewModels;

#line default
#line hidden
#nullable disable
#nullable restore
#line (14,2)-(15,2) "Web/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.Web.Models.DTOs;

#line default
#line hidden
#nullable disable
#nullable restore
#line (16,2)-(17,2) "Web/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
#nullable disable
#nullable restore
#line (17,2)-(46,77) "Web/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
#nullable disable
    /// <summary>
    /// Registers this page under its view path so the view engine can resolve it; the
    /// metadata-update attribute makes a runtime metadata update produce a new type instead of
    /// editing this one in place.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Calendario/V2/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Calendario_V2_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<NorsaRo.Web.Models.ViewModels.CalendarioDespesasViewModel>
    {
        /// <summary>
        /// Static and shared by every render of the page. The PartialTagHelper inside the hero
        /// heading reads its value as the partial name, so the _HelpLink partial is rendered right
        /// after the word Calendário.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_HelpLink", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Method value assigned to the filter FormTagHelper. With GET, submitting puts every
        /// hidden filter input and the search text into the query string of the next request.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "get", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The script depends on this id. setFilter, the shared-accounts chip, the search debounce
        /// and the account dropdown all look up filterForm by id and call submit on it, so renaming
        /// it here breaks every filter control.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("filterForm"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the tag helper context currently being built. Each Begin call replaces it and the
        /// matching End restores the enclosing one, so it is only meaningful between those two
        /// calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// One runner executes the helpers attached to each element in turn; the partial element
        /// and the form element both use it.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created lazily and then reused for the page's lifetime. It receives the page's
        /// StartTagHelperWritingScope and EndTagHelperWritingScope, so a tag helper body can be
        /// captured into a buffer instead of going straight to the response.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // The null check makes construction happen once per page instance, on the first
                // tag helper scope opened, which is the help-link partial in the hero.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// These fields are reassigned through CreateTagHelper each time their element is written,
        /// so they only carry an instance between its creation and RunAsync.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole response body in document order. It starts with local setup values and
        /// helper functions, then the styles, then the hero, which is preceded by an empty-state
        /// partial when there are no accounts. After that come the filter form, legend, view
        /// containers and drawer markup, and finally the Scripts section. Values computed here
        /// reach the browser only as literals written into that section.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (1,4)-(11,1) "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"

WriteLiteral("\r\n");
WriteLiteral("\r\n");

#line default
#line hidden
#nullable disable

#nullable restore
#line (3,3)-(7,1) "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
  
    ViewData["Title"] = "Calendário";
    // pt-BR is used only for the month label below. Currency in the script is formatted by the
    // browser with its own pt-BR locale call.
    var culture = new CultureInfo("pt-BR");
    // Rebuilds the current page's query with every active filter, so pages opened from here can
    // come back to the same month and filters. descricao is escaped with Uri.EscapeDataString, and
    // a null description becomes an empty value. The boolean is lowercased to true/false. EditUrl
    // uses this string, and so does the drawer's Lançar neste dia link after serialization.
    var returnUrl = $"/Calendario?mes={Model.Mes}&ano={Model.Ano}&contaId={Model.ContaId}&ownerUsuarioId={Model.OwnerUsuarioId}&descricao={Uri.EscapeDataString(Model.Descricao ?? "")}&tipo={Model.Tipo}&efetivada={Model.Efetivada}&incluirCompartilhadas={Model.IncluirCompartilhadas.ToString().ToLower()}";
    // Same query shape as returnUrl, but month and year are parameters and the string starts at ?
    // so the browser resolves it against the current path. The Hoje, previous and next links
    // differ only in those two values and keep all other filters.
    string Qs(int m, int a) => $"?mes={m}&ano={a}&contaId={Model.ContaId}&ownerUsuarioId={Model.OwnerUsuarioId}&descricao={Uri.EscapeDataString(Model.Descricao ?? "")}&tipo={Model.Tipo}&efetivada={Model.Efetivada}&incluirCompartilhadas={Model.IncluirCompartilhadas.ToString().ToLower()}";
    // January wraps back to December of the previous year: Mes=1 gives prevM=12 and prevA=Ano-1.
    // Any other month just subtracts one from Mes and keeps the year.
    var prevM = Model.Mes == 1 ? 12 : Model.Mes - 1;   var prevA = Model.Mes == 1 ? Model.Ano - 1 : Model.Ano;
    // December wraps forward: Mes=12 gives nextM=1 and nextA=Ano+1; otherwise the year stays and
    // Mes grows by one. Mes must lie in 1..12, because the DateTime constructor below throws
    // ArgumentOutOfRangeException otherwise.
    var nextM = Model.Mes == 12 ? 1 : Model.Mes + 1;   var nextA = Model.Mes == 12 ? Model.Ano + 1 : Model.Ano;

    // Day 1 of the selected month, formatted as full month name plus year. pt-BR month names come
    // out in lower case, e.g. março, which the next step capitalizes.
    var monthLabel = new DateTime(Model.Ano, Model.Mes, 1).ToString("MMMM yyyy", culture);
    // Uppercases only the first character, so março followed by the year becomes Março followed by
    // the year. The format always yields a month name, so the string is never empty here.
    monthLabel = char.ToUpper(monthLabel[0]) + monthLabel.Substring(1);

    // Chooses where a click on an entry leads. The checks run in a fixed order and the first match
    // wins: projected card-invoice entries, fixed templates (transfer before expense), projected
    // occurrences (transfer before others), real transfers, and finally the plain edit page.
    // Moving a branch changes the target for entries that satisfy more than one condition.
    string EditUrl(MovimentacaoDTO m)
    {
        // An entry counts as a transfer if its category text is Transferência or its tag is
        // TRANSFERENCIA, trimmed and compared ignoring case. The == true comparison turns a null
        // category or tag into false instead of throwing.
        var isTransfer = m.MovimentacaoCategoria?.Trim().Equals("Transferência", StringComparison.OrdinalIgnoreCase) == true
                      || m.MovimentacaoTag?.Trim().Equals("TRANSFERENCIA", StringComparison.OrdinalIgnoreCase) == true;
        // A virtual entry with id 0 opens the card invoice page for its account and invoice month
        // (id, mesAno) instead of an edit form.
        if (m.IsVirtual && m.MovimentacaoId == 0)
            return Url.Action("Fatura", "Cartoes", new { id = m.ContaId, mesAno = m.MovimentacaoFaturaMesano })!;
        // Must precede the next check, because a fixed entry that is also a transfer would
        // otherwise be sent to the fixed-expense template editor.
        if (m.MovimentacaoDespfixa && isTransfer)
            return Url.Action("EditFixedTransferTemplate", "Movimentacoes", new { id = m.MovimentacaoId, returnUrl })!;
        // Fixed non-transfer entries open their template editor, carrying returnUrl back to this
        // calendar with the same filters.
        if (m.MovimentacaoDespfixa)
            return Url.Action("EditFixedExpenseTemplate", "Movimentacoes", new { id = m.MovimentacaoId, returnUrl })!;
        // Virtual transfer: passes the template as templateId and the occurrence date as data
        // (yyyy-MM-dd) so that specific occurrence can be materialized. Unlike the other branches, no returnUrl is sent.
        if (m.IsVirtual && isTransfer)
            return Url.Action("MaterializeFixedTransfer", "Movimentacoes", new { templateId = m.MovimentacaoId, data = m.MovimentacaoData.ToString("yyyy-MM-dd") })!;
        // Virtual non-transfer: opens Create prefilled from the source entry (baseId) with materializar=true and
        // the occurrence date, so saving turns this projected occurrence into a real entry.
        if (m.IsVirtual)
            return Url.Action("Create", "Movimentacoes", new { baseId = m.MovimentacaoId, data = m.MovimentacaoData.ToString("yyyy-MM-dd"), materializar = true, returnUrl })!;
        // Only real, non-fixed entries reach this point; among them, transfers go to a separate
        // edit action.
        if (isTransfer)
            return Url.Action("EditTransferencia", "Movimentacoes", new { id = m.MovimentacaoId, returnUrl })!;
        // Fallback for every remaining real entry: the standard edit page, carrying returnUrl.
        return Url.Action("Edit", "Movimentacoes", new { id = m.MovimentacaoId, returnUrl })!;
    }
    // Resolves an image source for an account in priority order. It tries the bank's raw icon
    // bytes as a base64 PNG data URI, then the bank's BancoIconeGxi text, then the bank's LogoUrl,
    // then the account's own LogoUrl. It returns null when none is set or when c is null. Being
    // static, it cannot reach Model.
    static string? BankIcon(ContaDTO? c)
    {
        var b = c?.Banco;
        // The property pattern accepts only a non-null array with at least one byte, so an empty
        // icon array falls through to the next source.
        if (b?.BancoIcone is { Length: > 0 }) return "data:image/png;base64," + Convert.ToBase64String(b.BancoIcone);
        // Text already starting with data: is passed through unchanged so it is not prefixed
        // twice; any other text gets the base64 PNG prefix.
        if (!string.IsNullOrEmpty(b?.BancoIconeGxi)) return b!.BancoIconeGxi!.StartsWith("data:") ? b.BancoIconeGxi : "data:image/png;base64," + b.BancoIconeGxi;
        if (!string.IsNullOrEmpty(b?.LogoUrl)) return b!.LogoUrl;
        // Empty and null account LogoUrl both yield null. Callers test the result with
        // string.IsNullOrEmpty and show a wallet placeholder instead of an image.
        return string.IsNullOrEmpty(c?.LogoUrl) ? null : c!.LogoUrl;
    }

    // shape consumido pelo JS (client-side)
    var movJson = JsonSerializer.Serialize(Model.Movimentacoes.Select(m => new
    {
        id    = m.MovimentacaoId,
        dia   = m.MovimentacaoData.Day,
        desc  = m.MovimentacaoDesc,
        valor = m.MovimentacaoValor,
        efet  = !m.IsVirtual && (m.MovimentacaoPosicao?.Trim().ToUpper() == "C" || m.MovimentacaoPosicao?.Trim().ToUpper() == "M"),
        cat   = m.MovimentacaoCategoria ?? m.Categoria?.CategoriaDes ?? "",
        ico   = string.IsNullOrEmpty(m.Categoria?.CategoriaIcoGxi) ? "bi-tag" : m.Categoria!.CategoriaIcoGxi,
        catId = (int)(m.CategoriaId ?? 0),
        shared = m.IsShared,
        autor = m.CriadoPorNome,
        url   = EditUrl(m),
        // fluxo de caixa: exclui transferência/ajuste/controle/CC individual
        flow  = !m.MovimentacaoControle && m.Conta?.ContaTipo != "R"
                && m.MovimentacaoTag != "TRANSFERENCIA" && m.MovimentacaoTag != "AJUSTE" && m.MovimentacaoTag != "AJUSTE_FATURA"
                && m.MovimentacaoCategoria != "Ajuste de Saldo",
    }));
    // True only when the account list exists and includes at least one shared account; it decides
    // whether the Incluir compartilhadas chip is rendered at all.
    var hasShared = Model.Contas != null && Model.Contas.Any(c => c.IsShared);
    // Comes from the server clock, not the browser's. It drives the Hoje link and is passed to the
    // script as TODAY, which places the ruler marker and highlights today's cell.
    var today = DateTime.Today;
#line default
#line hidden
#nullable disable
            // The style block scopes its rules under .cz and defines four colour variables for
            // pending and settled expenses and income. The script's evClass picks the dp, de, rp
            // and re classes that map onto them, and the legend further down reuses the same
            // variables.
            WriteLiteral(@"
<style>
.cz { max-width:1180px; margin:0 auto; }
.cz * { box-sizing:border-box; }

/* acento da tela = ÍNDIGO (tokens do mz-v2-kit) */
body.mz-v2 .cz { --acc:#6366f1; --acc-bg:#eef2ff; --acc-d:#4f46e5;
  --desp-pend:#f43f5e; --desp-efet:#3b82f6; --rec-pend:#10b981; --rec-efet:#8b5cf6; }
[data-bs-theme=""dark""] body.mz-v2 .cz { --acc-bg:rgba(99,102,241,.18); }

/* ── HERO ── */
.cz-hero{position:relative;overflow:hidden;background:linear-gradient(125deg,#0b1220 0%,#101a33 48%,#16224a 100%);
  border-radius:20px;color:#fff;padding:22px 24px 18px;box-shadow:0 18px 45px -20px rgba(15,23,42,.5);margin-bottom:14px;}
.cz-hero::before{content:"""";position:absolute;right:-110px;top:-130px;width:340px;height:340px;
  background:radial-gradient(circle, rgba(99,102,241,.38), transparent 65%);pointer-events:none;}
.cz-htop{display:flex;align-items:center;gap:14px;position:relative;z-index:1;flex-wrap:wrap;}
.cz-hico{width:46px;height:46px;border-radius:13px;flex-shrink:0;background:rgba(99,102,241,.26);color:#fff;
  display:flex;align-items:center;justify-content:center;font-size:1.35rem;}
.cz-htt{flex:1;min-width:200px;}
.cz-htt h1{font-size:1.2rem;font-weight:850;letter-spacing:-.3px;margin:0;}
.cz-htt p{font-size:.76rem;color:#8da2c8;font-weight:600;margin:2px 0 0;}
.cz-hoje{background:rgba(99,102,241,.22);border:1px solid rgba(99,102,241,.5);color:#c7d2fe;font-size:.74rem;font-weight:800;
  padding:7px 14px;border-radius:99px;cursor:pointer;text-decoration:none;display:inline-flex;align-items:center;gap:4px;}
.cz-hoje:hover{background:rgba(99,102,241,.4);color:#fff;}
.cz-mnav{display:inline-flex;align-items:center;gap:2px;background:rgba(255,255,255,.08);border:1px solid rgba(255,255,255,.14);border-radius:99px;padding:3px 5px;}
.cz-mnav a{color:#dbe4f7;font-size:.95rem;padding:4px 11px;border-radius:99px;text-decoration:none;display:inline-flex;}
.cz-mnav a:hover{background:rgba(255,255,255,.14);color:#fff;}
.cz-mnav .lbl{font-weight:850;font-size:.86rem;min-width:118px;text-align:center;text-transform:capitalize;color:#fff;}

.cz-kpis{display:flex;gap:12px;margin-top:18px;position:relative;z-index:1;flex-wrap:wrap;}
.cz-kpi{flex:1;min-width:150px;background:rgba(255,255,255,.06);border:1px solid rgba(255,255,255,.1);border-radius:15px;padding:12px 16px;}
.cz-kpi .l{font-size:.61rem;font-weight:800;letter-spacing:1.3px;color:#8da2c8;text-transform:uppercase;display:flex;align-items:center;gap:6px;}
.cz-kpi .v{font-size:1.5rem;font-weight:850;letter-spacing:-.5px;font-variant-numeric:tabular-nums;margin-top:3px;}
.cz-kpi .s{font-size:.69rem;color:#8da2c8;font-weight:600;margin-top:1px;}
.cz-kpi .v.pos{color:#34d399;} .cz-kpi .v.neg{color:#fb7185;}
.cz-kpi.hl{background:rgba(99,102,241,.14);border-color:rgba(99,102,241,.4);}

.cz-ruler{margin-top:16px;position:relative;z-index:1;}
.cz-ruler-track{height:8px;border-radius:6px;background:rgba(255,255,255,.1);position:relative;overflow:visible;}
.cz-ruler-fill{height:100%;border-radius:6px;background:linear-gradient(90deg,#818cf8,#6366f1);transition:width .8s cubic-bezier(.4,0,.2,1);}
.cz-ruler-today{position:absolute;top:-5px;bottom:-5px;width:2.5px;background:#fff;border-radius:2px;box-shadow:0 0 8px rgba(255,255,255,.85);}
.cz-ruler-today::after{content:attr(data-d);position:absolute;top:-17px;left:50%;transform:translateX(-50%);font-size:.6rem;font-weight:800;color:#fff;white-space:nowrap;}
.cz-ruler-leg{display:flex;justify-content:space-between;font-size:.66rem;color:#8da2c8;font-weight:700;margin-top:8px;}
.cz-ruler-leg b{color:#fff;}

/* ── QUICKBAR (filtros) ── */
.cz-quick{display:flex;gap:8px;flex-wrap:wrap;align-items:center;margin-bottom:12px;}
.cz-seg{display:inline-flex;background:var(--mzk-card,#fff);border:1.5px solid var(--mzk-line,#e8edf4);border-radius:99px;padding:3px;gap:2px;}
.cz-seg button{border:none;background:none;font:inherit;font-weight:750;font-size:.76rem;color:var(--mzk-ink2,#475569);padding:6px 13px;border-radius:99px;cursor:pointer;}
.cz-seg button.on{background:var(--acc-bg);color:var(--acc-d);font-weight:850;}
.cz-chip{display:inline-flex;align-items:center;gap:7px;cursor:pointer;user-select:none;background:var(--mzk-card,#fff);
  border:1.5px solid var(--mzk-line,#e8edf4);border-radius:99px;padding:7px 14px;font-size:.77rem;font-weight:750;color:var(--mzk-ink2,#475569);}
.cz-chip:hover{border-color:#c4cbd8;}
.cz-chip.on{background:var(--acc-bg);border-color:var(--acc);color:var(--acc-d);}
.cz-chip i.bi-chevron-down{font-size:.62rem;color:var(--mzk-mut,#94a3b8);}
.cz-search{display:inline-flex;align-items:center;gap:7px;background:var(--mzk-card,#fff);border:1.5px solid var(--mzk-line,#e8edf4);border-radius:99px;padding:6px 13px;}
.cz-search input{border:none;background:none;outline:none;font:inherit;font-size:.78rem;font-weight:600;width:140px;color:var(--mzk-ink,#0f172a);}
.cz-search i{color:var(--mzk-mut,#94a3b8);font-size:.78rem;}
/* dropdown de conta */
.cz-ddmenu{max-height:320px;overflow-y:auto;border-radius:14px;border:1px solid var(--mzk-line,#e8edf4);box-shadow:0 18px 40px -14px rgba(15,23,42,.35);}
.cz-ddmenu .dropdown-item{border-radius:9px;font-size:.82rem;font-weight:650;}

/* ── LEGENDA ── */
.cz-legend{display:flex;gap:16px;flex-wrap:wrap;font-size:.72rem;font-weight:700;color:var(--mzk-ink2,#475569);margin-bottom:10px;padding:0 4px;}
.cz-legend span{display:inline-flex;align-items:center;gap:6px;}
.cz-legend .dot{width:11px;height:11px;border-radius:3px;}

/* ── GRID (visão Mês) ── */
.cz-card{background:var(--mzk-card,#fff);border:1px solid var(--mzk-line,#e8edf4);border-radius:20px;
  box-shadow:0 12px 30px -22px rgba(15,23,42,.35);padding:14px;overflow:hidden;}
.cz-grid{display:grid;grid-template-columns:repeat(7,1fr);gap:6px;}
.cz-dow{text-align:center;font-size:.66rem;font-weight:850;letter-spacing:1px;color:var(--mzk-mut,#94a3b8);text-transform:uppercase;padding:4px 0 6px;}
.cz-dow.we{color:var(--acc);}
.cz-cell{min-height:118px;border:1px solid var(--mzk-line,#e8edf4);border-radius:13px;padding:6px 7px;background:var(--mzk-card,#fff);
  position:relative;transition:all .15s;cursor:pointer;display:flex;flex-direction:column;gap:3px;overflow:hidden;}
.cz-cell:hover{border-color:var(--acc);box-shadow:0 6px 18px -10px var(--acc);transform:translateY(-1px);z-index:2;}
.cz-cell.empty{background:transparent;border:1px dashed var(--mzk-line,#e8edf4);cursor:default;}
.cz-cell.empty:hover{transform:none;box-shadow:none;border-color:var(--mzk-line,#e8edf4);}
.cz-cell.we{background:color-mix(in srgb, var(--acc-bg) 45%, transparent);}
.cz-cell.today{border:2px solid var(--acc);background:var(--acc-bg);}
.cz-ctop{display:flex;align-items:center;justify-content:space-between;gap:4px;}
.cz-cell .dn{font-weight:850;font-size:.82rem;color:var(--mzk-ink2,#475569);line-height:1;}
.cz-cell.today .dn{color:var(--acc-d);}
.cz-cell .net{font-size:.64rem;font-weight:850;font-variant-numeric:tabular-nums;border-radius:6px;padding:1px 5px;}
.cz-cell .net.neg{color:#e11d48;background:var(--mzk-red-bg,#fff1f2);}
.cz-cell .net.pos{color:#059669;background:var(--mzk-green-bg,#ecfdf5);}
.cz-evs{display:flex;flex-direction:column;gap:3px;overflow:hidden;}
.cz-ev{display:flex;align-items:center;gap:5px;font-size:.66rem;font-weight:700;border-radius:6px;padding:2px 6px;line-height:1.25;border-left:3px solid;}
.cz-ev .nm{flex:1;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;}
.cz-ev .vl{font-variant-numeric:tabular-nums;font-weight:800;font-size:.62rem;opacity:.95;}
.cz-ev i{font-size:.6rem;flex-shrink:0;}
.cz-ev.dp{background:rgba(244,63,94,.10);border-color:var(--desp-pend);color:#e11d48;}
.cz-ev.de{background:rgba(59,130,246,.10);border-color:var(--desp-efet);color:#1d4ed8;}
.cz-ev.rp{background:rgba(16,185,129,.10);border-color:var(--rec-pend);color:#059669;}
.cz-ev.re{background:rgba(139,92,246,.10);border-color:var(--rec-efet);color:#6d28d9;}
.cz-more{font-size:.62rem;font-weight:800;color:var(--acc-d);padding:1px 4px;}

/* ── AGENDA ── */
.cz-agenda{background:var(--mzk-card,#fff);border:1px solid var(--mzk-line,#e8edf4);border-radius:20px;box-shadow:0 12px 30px -22px rgba(15,23,42,.35);overflow:hidden;}
.cz-agday{display:flex;gap:14px;padding:12px 18px;border-top:1px solid var(--mzk-line,#e8edf4);}
.cz-agday:first-child{border-top:none;}
.cz-agday.today{background:var(--acc-bg);}
.cz-agdate{width:54px;flex-shrink:0;text-align:center;}
.cz-agdate .d{font-size:1.5rem;font-weight:850;line-height:1;color:var(--mzk-ink,#0f172a);}
.cz-agdate .w{font-size:.62rem;font-weight:800;text-transform:uppercase;color:var(--mzk-mut,#94a3b8);letter-spacing:.5px;}
.cz-agdate.we .w,.cz-agdate.we .d{color:var(--acc);}
.cz-agevs{flex:1;display:flex;flex-direction:column;gap:6px;min-width:0;}
.cz-agev{display:flex;align-items:center;gap:10px;padding:7px 11px;border-radius:11px;border:1px solid var(--mzk-line,#e8edf4);cursor:pointer;}
.cz-agev:hover{border-color:var(--acc);background:var(--acc-bg);}
.cz-agev .ico{width:30px;height:30px;border-radius:9px;display:flex;align-items:center;justify-content:center;flex-shrink:0;font-size:.85rem;color:#fff;}
.cz-agev .nm{flex:1;font-weight:750;font-size:.85rem;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;min-width:0;}
.cz-agev .st{font-size:.64rem;font-weight:800;padding:1px 8px;border-radius:99px;white-space:nowrap;}
.cz-agev .vl{font-weight:850;font-variant-numeric:tabular-nums;font-size:.9rem;min-width:104px;text-align:right;}
.cz-agnet{font-size:.7rem;font-weight:800;color:var(--mzk-mut,#94a3b8);margin-top:2px;text-align:right;font-variant-numeric:tabular-nums;}
.cz-st-pend{background:var(--mzk-amber-bg,#fffbeb);color:#b45309;}
.cz-st-efet{background:var(--mzk-green-bg,#ecfdf5);color:#059669;}
.cz-empty{padding:46px 30px;text-align:center;color:var(--mzk-mut,#94a3b8);font-weight:700;}
.cz-empty i{font-size:1.8rem;display:block;margin-bottom:10px;color:var(--acc);}

/* ── DRAWER ── */
.cz-ov{position:fixed;inset:0;background:rgba(8,12,24,.5);backdrop-filter:blur(3px);z-index:1900;display:none;}
.cz-ov.show{display:block;}
.cz-drawer{position:fixed;top:0;right:0;bottom:0;width:400px;max-width:92vw;background:var(--mzk-card,#fff);z-index:1950;
  transform:translateX(100%);transition:transform .28s cubic-bezier(.34,1.2,.64,1);display:flex;flex-direction:column;box-shadow:-20px 0 60px -20px rgba(0,0,0,.45);}
.cz-drawer.show{transform:translateX(0);}
.cz-dr-hd{background:linear-gradient(125deg,#0b1220,#16224a);color:#fff;padding:18px 20px;display:flex;align-items:center;gap:12px;}
.cz-dr-hd .ic{width:42px;height:42px;border-radius:12px;background:rgba(99,102,241,.28);display:flex;align-items:center;justify-content:center;font-size:1.1rem;}
.cz-dr-hd h3{margin:0;font-size:1.05rem;font-weight:850;}
.cz-dr-hd p{margin:2px 0 0;font-size:.72rem;color:#8da2c8;font-weight:600;}
.cz-dr-hd .x{margin-left:auto;background:rgba(255,255,255,.1);border:none;color:#fff;width:32px;height:32px;border-radius:99px;cursor:pointer;}
.cz-dr-bd{flex:1;overflow:auto;padding:14px 16px;}
.cz-dr-sum{display:flex;gap:10px;margin-bottom:14px;}
.cz-dr-sum div{flex:1;background:var(--bg,#f4f6fb);border-radius:12px;padding:9px 12px;}
[data-bs-theme=""dark""] .cz-dr-sum div{background:rgba(255,255,255,.04);}
.cz-dr-sum .l{font-size:.6rem;font-weight:800;letter-spacing:.8px;text-transform:uppercase;color:var(--mzk-mut,#94a3b8);}
.cz-dr-sum .v{font-size:1.05rem;font-weight:850;font-variant-numeric:tabular-nums;margin-top:2px;}
.cz-dr-row{display:flex;align-items:center;gap:11px;padding:10px 6px;border-top:1px solid var(--mzk-line,#e8edf4);cursor:pointer;}
.cz-dr-row:first-child{border-top:none;}
.cz-dr-row:hover{background:var(--acc-bg);border-radius:9px;}
.cz-dr-row .ico{width:34px;height:34px;border-radius:10px;display:flex;align-items:center;justify-content:center;flex-shrink:0;color:#fff;font-size:.9rem;}
.cz-dr-row .nm{flex:1;min-width:0;}
.cz-dr-row .nm b{display:block;font-weight:800;font-size:.86rem;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;color:var(--mzk-ink,#0f172a);}
.cz-dr-row .nm small{font-size:.66rem;color:var(--mzk-mut,#94a3b8);font-weight:700;}
.cz-dr-row .vl{font-weight:850;font-variant-numeric:tabular-nums;font-size:.92rem;}
.cz-dr-ft{padding:14px 16px;border-top:1px solid var(--mzk-line,#e8edf4);}
.cz-btn-prim{display:flex;align-items:center;justify-content:center;gap:8px;width:100%;border:none;border-radius:13px;cursor:pointer;
  font:inherit;font-weight:850;font-size:.9rem;padding:13px;color:#fff;text-decoration:none;
  background:linear-gradient(135deg,var(--acc),var(--acc-d));box-shadow:0 10px 24px -10px var(--acc);}

@media (max-width:760px){
  .cz-cell{min-height:88px;}
  .cz-ev .vl{display:none;}
  .cz-kpi{min-width:46%;}
}
</style>

<div class=""cz"">

    <!-- HERO -->
");
#nullable restore
#line 227 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
     // Empty-state branch for a missing or empty account list; it writes the _SemDadosAinda
     // partial with a link to create an account. The block does not return, so the hero, form and
     // script below are still written after it.
     if (Model.Contas == null || !Model.Contas.Any())
    {
        

#line default
#line hidden
#nullable disable
#nullable restore
#line 229 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
   // PartialAsync renders the partial with a SemDadosAindaModel built inline; AcaoUrl comes from
   // Url.Action for Create on Contas.
   Write(await Html.PartialAsync("_SemDadosAinda", new SemDadosAindaModel {
            Titulo = "O calendário fica vazio sem contas",
            Explicacao = "Aqui aparecem os dias em que dinheiro entra e sai. Isso vem dos lançamentos das suas contas — e ainda não existe nenhuma.",
            AcaoTexto = "Criar minha primeira conta",
            AcaoUrl = Url.Action("Create", "Contas"),
            Icone = "bi-calendar3"
        }));

#line default
#line hidden
#nullable disable
#nullable restore
#line 236 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
    }

#line default
#line hidden
#nullable disable
            // The hero title text is split here so the help-link partial can be written inside the
            // h1, right after the word Calendário.
            WriteLiteral("    <div class=\"cz-hero\">\r\n        <div class=\"cz-htop\">\r\n            <div class=\"cz-hico\"><i class=\"bi bi-calendar3-week\"></i></div>\r\n            <div class=\"cz-htt\">\r\n                <h1>Calendário ");
            // Opens a tag helper scope for the self-closing partial element. The long id string
            // only keys this element's scope, and the empty body lambda means the partial gets no
            // child content.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "a72ac7ababfc71d348f8ccd833ae09185fd032468afe32e3c837da0e957b1ad225273", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            // The partial's name, _HelpLink, is taken from the shared static attribute declared at
            // the top of the class.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // The model handed to _HelpLink is the plain string calendario.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = 
#nullable restore
#line 245 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                 "calendario"

#line default
#line hidden
#nullable disable
            ;
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.SingleQuotes);
            // Runs every helper on the element. When none replaced the content,
            // SetOutputContentAsync fills it by executing the body lambda; the output is then
            // written and End restores the enclosing context. Begin and End must stay paired, or
            // later helpers would write into the wrong scope.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral(@"</h1>
                <p>Fluxo de caixa do mês — o que entra, o que sai e quando</p>
            </div>
            <a class=""cz-hoje""");
            // The Hoje pill links to the server's current month through Qs, keeping the other
            // filters.
            BeginWriteAttribute("href", " href=\"", 19434, "\"", 19476, 1);
#nullable restore
#line 247 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
WriteAttributeValue("", 19441, Qs(today.Month, today.Year), 19441, 35, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" title=\"Ir para o mês atual\"><i class=\"bi bi-dot\"></i> Hoje</a>\r\n            <div class=\"cz-mnav\">\r\n                <a");
            BeginWriteAttribute("href", " href=\"", 19595, "\"", 19626, 1);
#nullable restore
#line 249 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
// Previous-month link using the wrapped prevM/prevA, e.g. from January to December of the year
// before.
WriteAttributeValue("", 19602, Qs(prevM, prevA), 19602, 24, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" title=\"Mês anterior\"><i class=\"bi bi-chevron-left\"></i></a>\r\n                <span class=\"lbl\">");
#nullable restore
#line 250 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                             // Write HTML-encodes the capitalized month label.
                             Write(monthLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                <a");
            BeginWriteAttribute("href", " href=\"", 19761, "\"", 19792, 1);
#nullable restore
#line 251 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
// Next-month link using the wrapped nextM/nextA; all other filters are kept.
WriteAttributeValue("", 19768, Qs(nextM, nextA), 19768, 24, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // KPI values start as dashes and the ruler at zero width. The script fills kPagar,
            // kReceber, kSaldo, kPeak, kPeakS, rulerFill, rulerToday, rulerMid and rulerEnd by id,
            // so these ids must match the script. The end label dia 30 is overwritten with the
            // real length of the month.
            WriteLiteral(" title=\"Próximo mês\"><i class=\"bi bi-chevron-right\"></i></a>\r\n            </div>\r\n        </div>\r\n\r\n        <div class=\"cz-kpis\">\r\n            <div class=\"cz-kpi\"><div class=\"l\"><i class=\"bi bi-arrow-down-circle\"></i> A pagar</div><div class=\"v neg money-value\" id=\"kPagar\">—</div><div class=\"s\">pendentes do mês</div></div>\r\n            <div class=\"cz-kpi\"><div class=\"l\"><i class=\"bi bi-arrow-up-circle\"></i> A receber</div><div class=\"v pos money-value\" id=\"kReceber\">—</div><div class=\"s\">pendentes do mês</div></div>\r\n            <div class=\"cz-kpi hl\"><div class=\"l\"><i class=\"bi bi-graph-up-arrow\"></i> Saldo do mês</div><div class=\"v money-value\" id=\"kSaldo\">—</div><div class=\"s\">receitas − despesas</div></div>\r\n            <div class=\"cz-kpi\"><div class=\"l\"><i class=\"bi bi-calendar-x\"></i> Dia mais pesado</div><div class=\"v\" id=\"kPeak\" style=\"font-size:1.2rem\">—</div><div class=\"s\" id=\"kPeakS\">maior saída do mês</div></div>\r\n        </div>\r\n\r\n        <div class=\"cz-ruler\">\r\n            <div class=\"cz-ruler-track\">\r\n                <div class=\"cz-ruler-fill\" id=\"rulerFill\" style=\"width:0\"></div>\r\n                <div class=\"cz-ruler-today\" id=\"rulerToday\" data-d=\"hoje\" style=\"left:0;display:none\"></div>\r\n            </div>\r\n            <div class=\"cz-ruler-leg\"><span>dia 1</span><span id=\"rulerMid\">&nbsp;</span><span id=\"rulerEnd\">dia 30</span></div>\r\n        </div>\r\n    </div>\r\n\r\n    <!-- QUICKBAR (filtros — form server-side, preserva a origem) -->\r\n    ");
            // The form body is a lambda that runs only when the form helper's content is
            // requested. Everything inside it, including the account loop, is written into the
            // helper's buffer before the form tag wraps it.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "a72ac7ababfc71d348f8ccd833ae09185fd032468afe32e3c837da0e957b1ad230493", async() => {
                WriteLiteral(@"
        <input type=""hidden"" name=""mes""");
                // Hidden mes and ano keep the shown month when any filter is submitted, so
                // changing a filter never jumps to another month.
                BeginWriteAttribute("value", " value=\"", 21348, "\"", 21366, 1);
#nullable restore
#line 298 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
WriteAttributeValue("", 21356, Model.Mes, 21356, 10, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\r\n        <input type=\"hidden\" name=\"ano\"");
                BeginWriteAttribute("value", " value=\"", 21411, "\"", 21429, 1);
#nullable restore
#line 299 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
WriteAttributeValue("", 21419, Model.Ano, 21419, 10, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\r\n        <input type=\"hidden\" name=\"contaId\" id=\"contaIdInput\"");
                BeginWriteAttribute("value", " value=\"", 21496, "\"", 21518, 1);
#nullable restore
#line 300 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
// contaId, ownerUsuarioId, tipo and efetivada are the inputs the script overwrites before
// submitting. They start with the model's current values, so untouched filters carry over into the
// next request.
WriteAttributeValue("", 21504, Model.ContaId, 21504, 14, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\r\n        <input type=\"hidden\" name=\"ownerUsuarioId\" id=\"ownerUsuarioIdInput\"");
                BeginWriteAttribute("value", " value=\"", 21599, "\"", 21628, 1);
#nullable restore
#line 301 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
WriteAttributeValue("", 21607, Model.OwnerUsuarioId, 21607, 21, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\r\n        <input type=\"hidden\" name=\"tipo\" id=\"tipoInput\"");
                BeginWriteAttribute("value", " value=\"", 21689, "\"", 21708, 1);
#nullable restore
#line 302 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
WriteAttributeValue("", 21697, Model.Tipo, 21697, 11, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\r\n        <input type=\"hidden\" name=\"efetivada\" id=\"efetInput\"");
                BeginWriteAttribute("value", " value=\"", 21774, "\"", 21822, 1);
#nullable restore
#line 303 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
// A null Efetivada writes an empty value, meaning both statuses. true/false are lowercased so the
// script's 'true' and 'false' strings round-trip unchanged.
WriteAttributeValue("", 21782, Model.Efetivada?.ToString().ToLower(), 21782, 40, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\r\n        <input type=\"hidden\" name=\"incluirCompartilhadas\" id=\"compartInput\"");
                BeginWriteAttribute("value", " value=\"", 21903, "\"", 21960, 1);
#nullable restore
#line 304 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
// Written explicitly as true or false because the shared chip compares this value to the string
// 'true' to decide which way to toggle.
WriteAttributeValue("", 21911, Model.IncluirCompartilhadas ? "true" : "false", 21911, 49, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // The view toggle is client-only (type=button, no submit). The initial on class on
                // Mês is corrected by setView once the saved preference has been read.
                WriteLiteral(@" />

        <div class=""cz-quick"">
            <!-- visão (client-side) -->
            <div class=""cz-seg"" id=""segView"">
                <button type=""button"" data-view=""mes"" class=""on"" title=""Visualização em calendário mensal""><i class=""bi bi-calendar3""></i> Mês</button>
                <button type=""button"" data-view=""agenda"" title=""Visualização em lista de eventos""><i class=""bi bi-list-ul""></i> Agenda</button>
            </div>
            <!-- tipo (submete) -->
            <div class=""cz-seg"">
                <button type=""button""");
                BeginWriteAttribute("class", " class=\"", 22515, "\"", 22570, 1);
#nullable restore
#line 313 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
// The on class marks the active type: an empty Tipo is Tudo, D is Despesas and R is Receitas. Each
// button calls setFilter, which writes its value into tipoInput and submits.
WriteAttributeValue("", 22523, string.IsNullOrEmpty(Model.Tipo) ? "on" : "", 22523, 47, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" onclick=\"setFilter(\'tipoInput\',\'\')\">Tudo</button>\r\n                <button type=\"button\"");
                BeginWriteAttribute("class", " class=\"", 22660, "\"", 22700, 1);
#nullable restore
#line 314 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
WriteAttributeValue("", 22668, Model.Tipo == "D" ? "on" : "", 22668, 32, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" onclick=\"setFilter(\'tipoInput\',\'D\')\">Despesas</button>\r\n                <button type=\"button\"");
                BeginWriteAttribute("class", " class=\"", 22795, "\"", 22835, 1);
#nullable restore
#line 315 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
WriteAttributeValue("", 22803, Model.Tipo == "R" ? "on" : "", 22803, 32, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" onclick=""setFilter('tipoInput','R')"">Receitas</button>
            </div>
            <!-- status (submete) -->
            <div class=""cz-seg"">
                <button type=""button""");
                BeginWriteAttribute("class", " class=\"", 23023, "\"", 23069, 1);
#nullable restore
#line 318 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
WriteAttributeValue("", 23031, Model.Efetivada == null ? "on" : "", 23031, 38, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" onclick=\"setFilter(\'efetInput\',\'\')\">Todos</button>\r\n                <button type=\"button\"");
                BeginWriteAttribute("class", " class=\"", 23160, "\"", 23207, 1);
#nullable restore
#line 319 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
WriteAttributeValue("", 23168, Model.Efetivada == false ? "on" : "", 23168, 39, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" onclick=\"setFilter(\'efetInput\',\'false\')\">Pendentes</button>\r\n                <button type=\"button\"");
                BeginWriteAttribute("class", " class=\"", 23307, "\"", 23353, 1);
#nullable restore
#line 320 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
WriteAttributeValue("", 23315, Model.Efetivada == true ? "on" : "", 23315, 38, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" onclick=""setFilter('efetInput','true')"">Efetivadas</button>
            </div>
            <!-- conta -->
            <div class=""dropdown"">
                <button");
                BeginWriteAttribute("class", " class=\"", 23523, "\"", 23578, 2);
                WriteAttributeValue("", 23531, "cz-chip", 23531, 7, true);
#nullable restore
#line 323 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
// The chip is highlighted only when a specific account with a positive id is selected.
WriteAttributeValue(" ", 23538, Model.ContaId > 0 ? "on" : "", 23539, 39, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" type=""button"" data-bs-toggle=""dropdown"" aria-expanded=""false"" id=""contaChip"" title=""Filtrar por conta bancária"">
                    <span id=""contaChipContent"" class=""d-inline-flex align-items-center gap-2"">
");
#nullable restore
#line 325 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                         // Shows the selected account inside the chip only for a positive ContaId;
                         // otherwise the chip reads Todas as contas.
                         if (Model.ContaId.HasValue && Model.ContaId > 0)
                        {
                            // Finds the account by id and owner together. Own accounts match when
                            // OwnerUsuarioId is null or 0, and shared accounts only when it equals
                            // their owner. With ContaId=5 and no owner, a shared account 5 owned
                            // by user 9 does not match. cs is then null, no icon is shown and the
                            // label falls back to Conta.
                            var cs = Model.Contas.FirstOrDefault(x => x.ContaId == Model.ContaId && (Model.OwnerUsuarioId ?? 0) == (x.IsShared ? x.OwnerUsuarioId : 0));
                            var ic = cs != null ? BankIcon(cs) : null;

#line default
#line hidden
#nullable disable
#nullable restore
#line 327 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                   // The img is written only when BankIcon found a source, with an empty alt
                   // attribute.
                   if (!string.IsNullOrEmpty(ic)) { 

#line default
#line hidden
#nullable disable
                WriteLiteral(" <img");
                BeginWriteAttribute("src", " src=\"", 24220, "\"", 24234, 1);
#nullable restore
#line 327 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
WriteAttributeValue("", 24226, ic, 24226, 8, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                BeginWriteAttribute("alt", " alt=\"", 24235, "\"", 24241, 0);
                EndWriteAttribute();
                WriteLiteral(" style=\"width:18px;height:18px;border-radius:50%;object-fit:cover;\" /> ");
#nullable restore
#line 327 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                                                                                                                                                    }

#line default
#line hidden
#nullable disable
                WriteLiteral("                            <span>");
#nullable restore
#line 328 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                             // Null-safe label: an id that matched no account shows Conta.
                             Write(cs?.ContaDes ?? "Conta");

#line default
#line hidden
#nullable disable
                WriteLiteral("</span>\r\n");
#nullable restore
#line 329 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                        }
                        else
                        {

#line default
#line hidden
#nullable disable
                WriteLiteral(" <span><i class=\"bi bi-wallet2\"></i> Todas as contas</span> ");
#nullable restore
#line 330 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                                                  }

#line default
#line hidden
#nullable disable
                // The first menu item carries empty data-conta-id and data-conta-owner. Choosing
                // it clears both hidden inputs and so removes the account filter.
                WriteLiteral(@"                    </span>
                    <i class=""bi bi-chevron-down""></i>
                </button>
                <ul class=""dropdown-menu cz-ddmenu p-1"">
                    <li><button class=""dropdown-item conta-item d-flex align-items-center gap-2 py-2"" type=""button"" data-conta-id="""" data-conta-owner="""" data-conta-nome=""Todas as contas""><span class=""text-muted""><i class=""bi bi-wallet2 me-1""></i>Todas as contas</span></button></li>
                    <li><hr class=""dropdown-divider""></li>
");
#nullable restore
#line 334 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                     // Each account becomes a menu button. The click handler in the script copies
                     // the button's data attributes into the hidden inputs.
                     foreach (var c in Model.Contas)
                    {
                        var icon = BankIcon(c);
                        // Own accounts get an empty owner, so the submitted ownerUsuarioId stays
                        // blank. Shared ones carry their owner id, which combines with ContaId
                        // under the same rule used for isActive and for the chip lookup.
                        var ownerAttr = c.IsShared ? c.OwnerUsuarioId.ToString() : "";
                        // Uses the same id-plus-owner rule as the chip lookup, so the highlighted
                        // menu item agrees with what the chip shows.
                        var isActive = Model.ContaId == c.ContaId && (Model.OwnerUsuarioId ?? 0) == (c.IsShared ? c.OwnerUsuarioId : 0);

#line default
#line hidden
#nullable disable
                WriteLiteral("                        <li>\r\n                            <button");
                BeginWriteAttribute("class", " class=\"", 25476, "\"", 25573, 7);
                WriteAttributeValue("", 25484, "dropdown-item", 25484, 13, true);
                WriteAttributeValue(" ", 25497, "conta-item", 25498, 11, true);
                WriteAttributeValue(" ", 25508, "d-flex", 25509, 7, true);
                WriteAttributeValue(" ", 25515, "align-items-center", 25516, 19, true);
                WriteAttributeValue(" ", 25534, "gap-2", 25535, 6, true);
                WriteAttributeValue(" ", 25540, "py-2", 25541, 5, true);
#nullable restore
#line 338 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                WriteAttributeValue(" ", 25545, isActive ? "active" : "", 25546, 27, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" type=\"button\"\r\n                                    data-conta-id=\"");
#nullable restore
#line 339 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                             // Write HTML-encodes the id, owner and name placed in
                                             // these data attributes; the script's getAttribute
                                             // returns the decoded text.
                                             Write(c.ContaId);

#line default
#line hidden
#nullable disable
                WriteLiteral("\" data-conta-owner=\"");
#nullable restore
#line 339 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                                                 Write(ownerAttr);

#line default
#line hidden
#nullable disable
                WriteLiteral("\" data-conta-nome=\"");
#nullable restore
#line 339 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                                                                         Write(c.ContaDes);

#line default
#line hidden
#nullable disable
                WriteLiteral("\" data-banco-icon=\"");
#nullable restore
#line 339 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                                                                                             Write(icon ?? "");

#line default
#line hidden
#nullable disable
                WriteLiteral("\">\r\n");
#nullable restore
#line 340 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                         // With no icon, a round wallet placeholder of the same
                                         // 22px size keeps the account names aligned.
                                         if (!string.IsNullOrEmpty(icon))
                                        {

#line default
#line hidden
#nullable disable
                WriteLiteral(" <img");
                BeginWriteAttribute("src", " src=\"", 25835, "\"", 25850, 1);
#nullable restore
#line 340 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
WriteAttributeValue("", 25841, icon, 25841, 9, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                BeginWriteAttribute("alt", " alt=\"", 25851, "\"", 25857, 0);
                EndWriteAttribute();
                WriteLiteral(" style=\"width:22px;height:22px;border-radius:50%;object-fit:cover;border:1px solid rgba(0,0,0,.08);\" /> ");
#nullable restore
#line 340 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                                                                                                                                                                                         }
                                        else
                                        {

#line default
#line hidden
#nullable disable
                WriteLiteral(" <span class=\"d-inline-flex align-items-center justify-content-center bg-light border rounded-circle\" style=\"width:22px;height:22px;\"><i class=\"bi bi-wallet2 text-muted\"></i></span> ");
#nullable restore
#line 341 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                                                                                                                                                                    }

#line default
#line hidden
#nullable disable
                WriteLiteral("                                <span>");
#nullable restore
#line 342 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                 Write(c.ContaDes);

#line default
#line hidden
#nullable disable
                WriteLiteral("</span>\r\n");
#nullable restore
#line 343 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                 // Shared accounts show their owner's name, or dono when it is
                                 // missing.
                                 if (c.IsShared)
                                {

#line default
#line hidden
#nullable disable
                WriteLiteral(" <small class=\"text-muted ms-1\">— de ");
#nullable restore
#line 343 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                                                        Write(c.OwnerNome ?? "dono");

#line default
#line hidden
#nullable disable
                WriteLiteral("</small> ");
#nullable restore
#line 343 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                                                                                    }

#line default
#line hidden
#nullable disable
                WriteLiteral("                            </button>\r\n                        </li>\r\n");
#nullable restore
#line 345 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                    }

#line default
#line hidden
#nullable disable
                // The search box is a named form field, so its text is submitted as descricao. The
                // script resubmits 500 ms after the last keystroke.
                WriteLiteral("                </ul>\r\n            </div>\r\n            <!-- busca -->\r\n            <div class=\"cz-search\"><i class=\"bi bi-search\"></i><input type=\"text\" name=\"descricao\" id=\"searchInput\" placeholder=\"Buscar descrição…\"");
                BeginWriteAttribute("value", " value=\"", 26692, "\"", 26716, 1);
#nullable restore
#line 348 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
WriteAttributeValue("", 26700, Model.Descricao, 26700, 16, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" /></div>\r\n            <!-- compartilhadas -->\r\n");
#nullable restore
#line 350 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
             // The shared-accounts chip exists only when hasShared is true, and the script checks
             // for the element before wiring its click.
             if (hasShared)
            {

#line default
#line hidden
#nullable disable
                WriteLiteral("                <button type=\"button\"");
                BeginWriteAttribute("class", " class=\"", 26846, "\"", 26904, 2);
                WriteAttributeValue("", 26854, "cz-chip", 26854, 7, true);
#nullable restore
#line 351 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
// The on state reflects the current IncluirCompartilhadas value, which the chip's click handler
// inverts in compartInput.
WriteAttributeValue(" ", 26861, Model.IncluirCompartilhadas ? "on" : "", 26862, 42, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" id=""compartChip""
                        title=""Inclui movimentações de contas compartilhadas com você (quando nenhuma conta específica está selecionada)."">
                    <i class=""bi bi-people""></i> Incluir compartilhadas
                </button>
");
#nullable restore
#line 354 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
            }

#line default
#line hidden
#nullable disable
                WriteLiteral("        </div>\r\n    ");
            }
            );
            // FormTagHelper and RenderAtEndOfFormTagHelper are attached to the same form element.
            // The method comes from the static get attribute, and the id is added as a plain HTML
            // attribute rather than a helper property.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_2);
            // Running the helpers executes the body lambda above. The finished form is then
            // written and the scope ends, restoring the outer context.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Legend colours mirror the event classes. viewMes holds two empty grids, a weekday
            // header and the day cells, and viewAgenda starts hidden; the script fills both. The
            // drawer markup is static, and openDrawer rewrites its title, totals, rows and add
            // link for each day.
            WriteLiteral(@"

    <!-- LEGENDA -->
    <div class=""cz-legend"">
        <span><i class=""dot"" style=""background:var(--desp-pend)""></i> Despesa pendente</span>
        <span><i class=""dot"" style=""background:var(--desp-efet)""></i> Despesa efetivada</span>
        <span><i class=""dot"" style=""background:var(--rec-pend)""></i> Receita pendente</span>
        <span><i class=""dot"" style=""background:var(--rec-efet)""></i> Receita efetivada</span>
    </div>

    <!-- VISÃO MÊS -->
    <div class=""cz-card"" id=""viewMes"">
        <div class=""cz-grid"" id=""dowRow""></div>
        <div class=""cz-grid"" id=""grid"" style=""margin-top:6px""></div>
    </div>

    <!-- VISÃO AGENDA -->
    <div class=""cz-agenda"" id=""viewAgenda"" hidden></div>

</div>

<!-- DRAWER -->
<div class=""cz-ov"" id=""czOv""></div>
<div class=""cz-drawer"" id=""czDrawer"">
    <div class=""cz-dr-hd"">
        <div class=""ic""><i class=""bi bi-calendar-event""></i></div>
        <div><h3 id=""drTitle"">—</h3><p id=""drSub"">—</p></div>
        <button class=""x"" id=");
            // drClose, drOut, drIn, drNet, drRows and drAdd are looked up by id in openDrawer and
            // closeDrawer.
            WriteLiteral(@"""drClose"" title=""Fechar""><i class=""bi bi-x-lg""></i></button>
    </div>
    <div class=""cz-dr-bd"">
        <div class=""cz-dr-sum"">
            <div><div class=""l"">Sai</div><div class=""v money-value"" style=""color:#e11d48"" id=""drOut"">—</div></div>
            <div><div class=""l"">Entra</div><div class=""v money-value"" style=""color:#059669"" id=""drIn"">—</div></div>
            <div><div class=""l"">Saldo dia</div><div class=""v money-value"" id=""drNet"">—</div></div>
        </div>
        <div id=""drRows""></div>
    </div>
    <div class=""cz-dr-ft"">
        <a class=""cz-btn-prim"" id=""drAdd"" href=""#"" title=""Criar uma movimentação neste dia""><i class=""bi bi-plus-lg""></i> Lançar neste dia</a>
    </div>
</div>

");
            // The section content is written where the layout renders Scripts. Everything runs
            // inside one immediately invoked function, so czGo and setFilter are the only names
            // this script places on window.
            DefineSection("Scripts", async() => {
                WriteLiteral(@"
<script>
(function(){
  const MOV = ");
#nullable restore
#line 457 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
          // MOV is the movement array serialized above. For each entry, dia is the day of month
          // and valor is signed, with negatives treated as expenses. efet is true only for
          // non-virtual entries with position C or M, and catId is 0 when absent. url is the
          // EditUrl target, and flow drops control entries, accounts of type R, transfer and
          // adjustment tags, and Ajuste de Saldo.
          Write(Html.Raw(movJson));

#line default
#line hidden
#nullable disable
                WriteLiteral(";\r\n  const Y = ");
#nullable restore
#line 458 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
       // Y and M are the displayed year and 1-based month; the script subtracts one from M
       // wherever it builds a JavaScript Date.
       Write(Model.Ano);

#line default
#line hidden
#nullable disable
                WriteLiteral(", M = ");
#nullable restore
#line 458 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                       Write(Model.Mes);

#line default
#line hidden
#nullable disable
                WriteLiteral(";\r\n  const TODAY = { y:");
#nullable restore
#line 459 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
              // TODAY holds the server date split into fields; it is compared with Y and M to
              // detect the current month.
              Write(today.Year);

#line default
#line hidden
#nullable disable
                WriteLiteral(", m:");
#nullable restore
#line 459 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                               Write(today.Month);

#line default
#line hidden
#nullable disable
                WriteLiteral(", d:");
#nullable restore
#line 459 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
                                              Write(today.Day);

#line default
#line hidden
#nullable disable
                WriteLiteral(" };\r\n  const RETURN = ");
#nullable restore
#line 460 "Web/NorsaRo.Web/Views/Calendario/V2/Index.cshtml"
            // returnUrl is written as a JSON string literal. The drawer's add link URI-encodes it
            // again before appending it as a query parameter.
            Write(Html.Raw(JsonSerializer.Serialize(returnUrl)));

#line default
#line hidden
#nullable disable
                // fmt formats BRL with centavos. catColor maps a category id onto the 12-colour
                // palette by absolute remainder: id 14 gives 14 % 12 = 2, the third colour, and id
                // 0 gives the first. dim is day 0 of the following month, i.e. the last day of
                // month M, from 28 to 31. evClass treats valor below zero as expense and zero or
                // more as income, settled or pending by efet.
                WriteLiteral(@";
  const ptMonth=['janeiro','fevereiro','março','abril','maio','junho','julho','agosto','setembro','outubro','novembro','dezembro'];
  const DOW=['DOM','SEG','TER','QUA','QUI','SEX','SÁB'];
  const DOWFULL=['Domingo','Segunda','Terça','Quarta','Quinta','Sexta','Sábado'];
  const PALETTE=['#10b981','#3b82f6','#f59e0b','#8b5cf6','#ec4899','#ef4444','#06b6d4','#84cc16','#a855f7','#64748b','#6366f1','#14b8a6'];
  const fmt=(v)=>v.toLocaleString('pt-BR',{style:'currency',currency:'BRL'});
  // valores monetários sempre com centavos (sem arredondar) — ver fmt
  const fmt0=fmt;
  const catColor=(id)=>PALETTE[Math.abs(id)%PALETTE.length];
  const isCur=(TODAY.y===Y && TODAY.m===M);
  const dim=new Date(Y,M,0).getDate();

  function evClass(m){const desp=m.valor<0;return desp?(m.efet?'de':'dp'):(m.efet?'re':'rp');}

  // ── KPIs + régua ──
  (function kpis(){
    // fluxo de caixa: exclui transferência/ajuste/controle/CC individual (dashboard.md). As pílulas mostram tudo.
    let pagar=0,receber=0,sai=0,entra=0; const daySai={};
    MOV.filter(m=>m.flow).forEach(m=>{ if(m.valor<0){sai+=-m.valor; if(!m.efet)pagar+=-m.valor; daySai[m.dia]=(daySai[m.dia]||0)+(-m.valor);}
      else {entra+=m.valor; if(!m.efet)receber+=m.valor;} });
    const saldo=entra-sai;
    window.updateMoneyValue('kPagar','−'+fmt0(pagar).replace('-',''));
    window.updateMoneyValue('kReceber','+'+fmt0(receber).replace('-',''));
    const ks=document.getElementById('kSaldo'); window.updateMoneyValue('kSaldo',(saldo>=0?'+':'−')+fmt0(Math.abs(saldo)).replace('-','')); ks.className='v money-value '+(saldo>=0?'pos':'neg');
    let peakDay=0,peakVal=0; Object.entries(daySai).forEach(([d,v])=>{if(v>peakVal){peakVal=v;peakDay=+d;}});
    document.getElementById('kPeak').textContent=peakDay?('dia '+peakDay):'—';
    document.getElementById('kPeakS').innerHTML=peakDay?('−<span class=""money-value"">'+fmt0(peakVal).replace('-','')+'</span> em saídas'):'sem saídas';
    const diaAtual=isCur?TODAY.d:((Y<TODAY.y||(Y===TODAY.y&&M<TODAY.m))?");
                // kpis counts only flow entries. Expenses add to sai, to pagar when pending, and
                // to that day's outflow; income adds to entra and to receber when pending.
                // Example: −100 pending and −50 settled on day 5, plus +300 pending on day 10,
                // give pagar 100, receber 300, saldo +150 and heaviest day 5 with 150. On ties the
                // lower day wins, because integer keys iterate ascending and only a strictly
                // larger value replaces. The ruler is full for past months, empty for future ones,
                // and 50% on day 15 of 30.
                WriteLiteral(@"dim:0);
    const pct=Math.round(diaAtual/dim*100);
    document.getElementById('rulerFill').style.width=pct+'%';
    const rt=document.getElementById('rulerToday'); rt.style.left=pct+'%'; rt.style.display=isCur?'block':'none';
    document.getElementById('rulerEnd').textContent='dia '+dim;
    document.getElementById('rulerMid').innerHTML=isCur?('faltam <b>'+(dim-diaAtual)+' dias</b> no mês'):'&nbsp;';
  })();

  // ── grade (Mês) ──
  (function grid(){
    const dowRow=document.getElementById('dowRow');
    DOW.forEach((d,i)=>{const el=document.createElement('div');el.className='cz-dow'+((i===0||i===6)?' we':'');el.textContent=d;dowRow.appendChild(el);});
    const grid=document.getElementById('grid');
    const first=new Date(Y,M-1,1).getDay();
    for(let i=0;i<first;i++){const c=document.createElement('div');c.className='cz-cell empty';grid.appendChild(c);}
    for(let dia=1;dia<=dim;dia++){
      const dow=new Date(Y,M-1,dia).getDay();
      const isToday=(isCur&&TODAY.d===dia);
      ");
                // The grid pads the first week with empty cells equal to the weekday of day 1,
                // where Sunday is 0, so a month starting on Wednesday gets three. Each day cell
                // lists its entries sorted by description, shows the signed day total without the
                // R$ symbol, and opens the drawer on click. That total sums every entry of the
                // day, flow or not.
                WriteLiteral(@"const evs=MOV.filter(m=>m.dia===dia).slice().sort((a,b)=>a.desc.localeCompare(b.desc));
      const net=evs.reduce((s,m)=>s+m.valor,0);
      const c=document.createElement('div');
      c.className='cz-cell'+(isToday?' today':'')+((dow===0||dow===6)?' we':'');
      c.onclick=()=>openDrawer(dia);
      let h='<div class=""cz-ctop""><span class=""dn"">'+dia+'</span>';
      if(evs.length) h+='<span class=""net '+(net<0?'neg':'pos')+' money-value"">'+(net<0?'−':'+')+fmt0(Math.abs(net)).replace('R$','').replace('-','').trim()+'</span>';
      h+='</div><div class=""cz-evs"">';
      evs.slice(0,3).forEach(m=>{
        h+='<div class=""cz-ev '+evClass(m)+'"" data-czurl=""'+esc(m.url)+'"" onclick=""event.stopPropagation();czGo(this)"" title=""'+esc(m.desc)+' · '+fmt(m.valor)+'"">'
          +'<i class=""bi '+(m.efet?'bi-check-circle-fill':'bi-clock')+'""></i>'
          +'<span class=""nm"">'+esc(m.desc)+'</span><span class=""vl money-value"">'+fmt0(m.valor).replace('R$','').trim()+'</span></div>';
      });
      if(evs.");
                // At most three entries are drawn per cell and the rest are summarized as +N
                // mais…, so five entries show three and +2. An entry's own click stops
                // propagation, so it navigates through czGo instead of also opening the drawer.
                // The agenda then skips days with no entries and sorts each day by valor
                // ascending, putting the largest expenses first.
                WriteLiteral(@"length>3) h+='<span class=""cz-more"">+'+(evs.length-3)+' mais…</span>';
      h+='</div>';
      c.innerHTML=h;
      grid.appendChild(c);
    }
  })();

  // ── agenda ──
  (function agenda(){
    const ag=document.getElementById('viewAgenda'); let any=false;
    for(let dia=1;dia<=dim;dia++){
      const evs=MOV.filter(m=>m.dia===dia).slice().sort((a,b)=>a.valor-b.valor);
      if(!evs.length) continue; any=true;
      const dow=new Date(Y,M-1,dia).getDay();
      const isToday=(isCur&&TODAY.d===dia);
      const net=evs.reduce((s,m)=>s+m.valor,0);
      const row=document.createElement('div'); row.className='cz-agday'+(isToday?' today':'');
      let h='<div class=""cz-agdate'+((dow===0||dow===6)?' we':'')+'""><div class=""d"">'+dia+'</div><div class=""w"">'+DOW[dow]+'</div></div><div class=""cz-agevs"">';
      evs.forEach(m=>{
        h+='<div class=""cz-agev"" data-czurl=""'+esc(m.url)+'"" onclick=""czGo(this)""><div class=""ico"" style=""background:'+catColor(m.catId)+'""><i class=""bi '+m.ico+'""></i></");
                // Each agenda row shows a category-coloured icon, a shared marker, a status pill
                // and the signed amount. If no day had entries, the whole agenda is replaced by a
                // single empty message.
                WriteLiteral(@"div>'
          +'<span class=""nm"">'+esc(m.desc)+(m.shared?' <i class=""bi bi-people"" style=""font-size:.7rem;opacity:.6""></i>':'')+'</span>'
          +'<span class=""st '+(m.efet?'cz-st-efet':'cz-st-pend')+'"">'+(m.efet?'efetivada':'pendente')+'</span>'
          +'<span class=""vl money-value"" style=""color:'+(m.valor<0?'#e11d48':'#059669')+'"">'+(m.valor<0?'−':'+')+fmt(Math.abs(m.valor)).replace('-','')+'</span></div>';
      });
      h+='<div class=""cz-agnet"">saldo do dia: <span class=""money-value"">'+(net<0?'−':'+')+fmt(Math.abs(net)).replace('-','')+'</span></div></div>';
      row.innerHTML=h; ag.appendChild(row);
    }
    if(!any) ag.innerHTML='<div class=""cz-empty""><i class=""bi bi-calendar-x""></i>Nenhuma movimentação com esses filtros neste mês.</div>';
  })();

  // ── drawer ──
  function openDrawer(dia){
    const dow=new Date(Y,M-1,dia).getDay();
    const evs=MOV.filter(m=>m.dia===dia).slice().sort((a,b)=>a.valor-b.valor);
    document.getElementById('drTitle').textContent=dia+' de '+p");
                // openDrawer rebuilds the panel for one day from MOV on every call. Rows are
                // cleared first and sorted by valor, the totals sum all entries of that day
                // regardless of flow, and clicking a row navigates to its url.
                WriteLiteral(@"tMonth[M-1];
    document.getElementById('drSub').textContent=DOWFULL[dow]+' · '+evs.length+' lançamento(s)';
    let sai=0,entra=0; const rows=document.getElementById('drRows'); rows.innerHTML='';
    if(!evs.length) rows.innerHTML='<div class=""cz-empty"" style=""padding:30px"">Sem lançamentos neste dia.</div>';
    evs.forEach(m=>{ if(m.valor<0)sai+=-m.valor;else entra+=m.valor;
      const r=document.createElement('div'); r.className='cz-dr-row'; r.onclick=()=>{ window.location=m.url; };
      r.innerHTML='<div class=""ico"" style=""background:'+catColor(m.catId)+'""><i class=""bi '+m.ico+'""></i></div>'
        +'<div class=""nm""><b>'+esc(m.desc)+'</b><small>'+(esc(m.cat)||'—')+' · '+(m.efet?'efetivada':'pendente')+(m.autor?' · '+esc(m.autor):'')+'</small></div>'
        +'<span class=""vl money-value"" style=""color:'+(m.valor<0?'#e11d48':'#059669')+'"">'+(m.valor<0?'−':'+')+fmt(Math.abs(m.valor)).replace('-','')+'</span>';
      rows.appendChild(r);
    });
    window.updateMoneyValue('drOut','−'+fmt0(sai)");
                // The add link builds the day as yyyy-MM-dd with zero padding, e.g. day 7 of month
                // 3 gives -03-07 after the year, and appends RETURN URI-encoded. Overlay click,
                // the close button and the Escape key all close the drawer by removing the show
                // class.
                WriteLiteral(@".replace('-',''));
    window.updateMoneyValue('drIn','+'+fmt0(entra).replace('-',''));
    const net=entra-sai; const dn=document.getElementById('drNet');
    window.updateMoneyValue('drNet',(net<0?'−':'+')+fmt0(Math.abs(net)).replace('-','')); dn.style.color=net<0?'#e11d48':'#059669';
    const ds=String(dia).padStart(2,'0'), ms=String(M).padStart(2,'0');
    document.getElementById('drAdd').href='/Movimentacoes/Create?data='+Y+'-'+ms+'-'+ds+'&returnUrl='+encodeURIComponent(RETURN);
    document.getElementById('czOv').classList.add('show');
    document.getElementById('czDrawer').classList.add('show');
  }
  function closeDrawer(){document.getElementById('czOv').classList.remove('show');document.getElementById('czDrawer').classList.remove('show');}
  document.getElementById('czOv').onclick=closeDrawer;
  document.getElementById('drClose').onclick=closeDrawer;
  document.addEventListener('keydown',e=>{if(e.key==='Escape')closeDrawer();});

  // navegação por tipo: a URL já vem pronta do server ");
                // czGo reads data-czurl through getAttribute, which returns the browser-decoded
                // text of the esc-escaped attribute, so & separators in the query come back
                // intact. setView toggles the on class and the hidden flags and stores the choice
                // under cz_view. Storage errors are swallowed so the view still switches, and the
                // saved value, default mes, is applied on load.
                WriteLiteral(@"(mesma convenção do Extrato V2) → cai na V2 correspondente.
  window.czGo=function(el){ const u=el.getAttribute('data-czurl'); if(u) window.location=u; };

  // ── visão (toggle client-side, lembra preferência) ──
  function setView(v){
    document.querySelectorAll('#segView button').forEach(b=>b.classList.toggle('on',b.dataset.view===v));
    document.getElementById('viewMes').hidden=(v!=='mes');
    document.getElementById('viewAgenda').hidden=(v!=='agenda');
    try{ localStorage.setItem('cz_view',v); }catch(_){}
  }
  document.querySelectorAll('#segView button').forEach(b=>b.onclick=()=>setView(b.dataset.view));
  let savedView='mes'; try{ savedView=localStorage.getItem('cz_view')||'mes'; }catch(_){}
  setView(savedView);

  // ── filtros (submetem o form, preservando a origem) ──
  window.setFilter=function(inputId,val){ document.getElementById(inputId).value=val; document.getElementById('filterForm').submit(); };
  const compartBtn=document.getElementById('compartChip');
  if(compartBt");
                // setFilter writes one hidden input and submits at once. The shared chip flips
                // compartInput between 'true' and 'false'. Search resubmits 500 ms after the last
                // input, because each keystroke clears the pending timer. Account items copy
                // data-conta-id and data-conta-owner, or an empty owner, before submitting. esc
                // replaces & < > " ' with entities, and as a hoisted function declaration it is
                // callable from grid and agenda before its definition.
                WriteLiteral(@"n) compartBtn.onclick=function(){ const cur=document.getElementById('compartInput').value==='true'; document.getElementById('compartInput').value=cur?'false':'true'; document.getElementById('filterForm').submit(); };
  let searchT; const si=document.getElementById('searchInput');
  if(si) si.addEventListener('input',function(){ clearTimeout(searchT); searchT=setTimeout(()=>document.getElementById('filterForm').submit(),500); });

  // dropdown de conta (submete com contaId + ownerUsuarioId)
  document.querySelectorAll('.conta-item').forEach(item=>{
    item.addEventListener('click',function(){
      document.getElementById('contaIdInput').value=this.getAttribute('data-conta-id');
      document.getElementById('ownerUsuarioIdInput').value=this.getAttribute('data-conta-owner')||'';
      document.getElementById('filterForm').submit();
    });
  });

  function esc(s){ return String(s==null?'':s).replace(/[&<>""']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;',""'"":'&#39;'}[c])); }
})();
</script>
");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked RazorInject are set by the page activator before ExecuteAsync runs.
        /// Url serves EditUrl and the empty-state link, and Html serves PartialAsync and Raw.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<NorsaRo.Web.Models.ViewModels.CalendarioDespesasViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
