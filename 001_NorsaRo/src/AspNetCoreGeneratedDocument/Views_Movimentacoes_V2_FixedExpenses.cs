/*
 * Renders the recurring-entries page (fixed expenses, fixed incomes and recurring transfers) from
 * a FixedExpensesListViewModel. The page has a hero block with monthly totals, a sticky command
 * bar, and a list grouped by how soon each item falls due. ExecuteAsync writes the markup in
 * document order. It measures every item's next due date against one "today" value and puts data-*
 * attributes on each row. The inline script reads those attributes to filter, search, sort and
 * export rows entirely in the browser. The "Já paguei?" buttons open a modal that fetches
 * candidate payments and posts a link request carrying the anti-forgery token written near the end
 * of the page.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.AspNetCore.Mvc.TagHelpers;
#nullable restore
#line (3,2)-(4,37) "/Views/_ViewImports.cshtml"
using NorsaRo.API.Services.Desktop;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The RazorPage base's generic argument fixes Model as FixedExpensesListViewModel. Every Model
    /// access below reads that type's totals, counts, sharing flags and Items collection.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Movimentacoes/V2/FixedExpenses.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Movimentacoes_V2_FixedExpenses : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<NorsaRo.Web.Models.ViewModels.FixedExpensesListViewModel>
    {
        /// <summary>
        /// A static, shared attribute holding name="_ScreenHelp". It is both copied into the
        /// partial tag helper's Name and registered on its execution context, so the partial is
        /// looked up under that name.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_ScreenHelp", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        /// <summary>
        /// Holds the tag helper context currently open. It is replaced by
        /// __tagHelperScopeManager.Begin and restored by End around the partial rendering in
        /// ExecuteAsync.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Runs every tag helper registered on an execution context. In this page the only one is
        /// the PartialTagHelper for the help screen.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Backing field for the lazily created scope manager. It stays null until the first tag
        /// helper in the page asks for it.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created on first use and then reused. It is built with StartTagHelperWritingScope and
        /// EndTagHelperWritingScope so nested content is captured into buffers instead of the
        /// response.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // The null check makes creation happen once per page instance. Later Begin/End
                // pairs share the same manager, and so the same stack of contexts.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Instance of the partial tag helper, assigned from CreateTagHelper just before use. Its
        /// Name and Model are set before RunAsync so the partial renders with the help-screen
        /// model.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        #pragma warning disable 1998
            /// <summary>
            /// Writes the whole page top to bottom: styles, optional error banner, hero, command
            /// bar, list or empty state, modal, token and Scripts section. Literal chunks and
            /// model-driven writes interleave strictly in this order, so moving a block moves its
            /// HTML.
            /// </summary>
            public override async global::System.Threading.Tasks.Task ExecuteAsync()
            {
                // Emits the leading line break before the style block. The C# statements that
                // follow produce no markup.
                WriteLiteral("\r\n");
#nullable restore
#line 3 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// Sets the page title in ViewData, where a layout can read it.
ViewData["Title"] = "Agendamentos";

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// One pt-BR culture instance is reused for every currency string ("C") and month abbreviation. For
// example, 1234.5 formats as "R$ 1.234,50" with a dot for thousands and a comma for decimals.
System.Globalization.CultureInfo ptBR = new System.Globalization.CultureInfo("pt-BR");

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// Captured once, so every row's due-date difference, group and label is computed against the same
// day. All the diff logic in the item loop depends on this value.
System.DateTime hoje = NorsaRo.API.Helpers.DateTimeHelper.Today;

#line default
#line hidden
#nullable disable
                // The scoped stylesheet opens here. Every rule sits under the .x2f root, whose
                // custom properties (--x2-ink, --x2-red and others) drive colours so the dark
                // theme can swap them in one place. It covers the hero, the KPI cards, the sticky
                // blurred command bar, the filter chips and the urgency separators, whose colour
                // classes venc, hj, sem and dep match the group keys chosen in the item loop.
                WriteLiteral(@"
<style>
/* ═══════════════════════════════════════════════════════════════
   AGENDAMENTOS V2 — Premium Ledger (mesmo design system do Extrato)
   Hero · barra de comando · lista por urgência de vencimento
═══════════════════════════════════════════════════════════════ */
.x2f { --x2-ink:#0f172a; --x2-ink2:#475569; --x2-mut:#94a3b8; --x2-line:#e8edf4; --x2-card:#fff;
      --x2-green:#10b981; --x2-green-bg:#ecfdf5; --x2-red:#f43f5e; --x2-red-bg:#fff1f2;
      --x2-blue:#3b82f6; --x2-blue-bg:#eff6ff; --x2-amber:#f59e0b; --x2-amber-bg:#fffbeb;
      --x2-violet:#8b5cf6; --x2-r:18px;
      max-width:1180px; margin:0 auto; }
.x2f * { box-sizing:border-box; }

.x2f-hero { position:relative; overflow:hidden; display:flex; flex-direction:column;
  background:linear-gradient(125deg,#0b1220 0%,#101a33 45%,#16224a 100%);
  border-radius:22px; color:#fff; padding:18px 30px 24px;
  box-shadow:0 20px 45px -18px rgba(15,23,42,.55); margin-bottom:18px; }
.x2f-hero::before { content:""""; position:absolute; right:-120px; top:-140px; width:380px; height:380px;
  background:radial-gradient(circle,rgba(139,92,246,.25),transparent 65%); pointer-events:none; }
.x2f-hero-grid { position:relative; display:flex; gap:28px; align-items:stretch; flex-wrap:wrap; }
.x2f-hero-main { flex:1 1 260px; min-width:240px; }
.x2f-eyebrow { font-size:.68rem; font-weight:800; letter-spacing:2.5px; color:#8da2c8; text-transform:uppercase; }
.x2f-sub { font-size:1.02rem; font-weight:700; color:#dbe4f7; margin-top:2px; }
.x2f-saldo { font-size:2.5rem; font-weight:850; letter-spacing:-1.2px; line-height:1.1; margin-top:10px; font-variant-numeric:tabular-nums; }
.x2f-saldo.pos { color:#6ee7b7; } .x2f-saldo.neg { color:#fda4af; }
.x2f-next { font-size:.78rem; color:#8da2c8; font-weight:600; margin-top:4px; }
.x2f-kpis { display:flex; gap:14px; flex:1 1 420px; min-width:320px; }
.x2f-kpi { flex:1; background:rgba(255,255,255,.055); border:1px solid rgba(255,255,255,.09);
  border-radius:16px; padding:14px 16px; }
.x2f-kpi .k-label { display:flex; gap:6px; align-items:center; font-size:.68rem; font-weight:800; letter-spacing:1.3px; text-transform:uppercase; color:#9fb0d4; }
.x2f-kpi .k-val { font-size:1.25rem; font-weight:800; margin-top:6px; letter-spacing:-.5px; font-variant-numeric:tabular-nums; }
.x2f-kpi.out .k-val { color:#fda4af; } .x2f-kpi.in .k-val { color:#6ee7b7; } .x2f-kpi.trf .k-val { color:#93c5fd; }
.x2f-kpi .k-n { font-size:.7rem; color:#8da2c8; font-weight:600; margin-top:4px; }
.x2f-actions { position:relative; z-index:2; display:flex; gap:8px; flex-wrap:wrap; justify-content:flex-end; align-self:flex-end; margin-bottom:12px; }
.x2f-hbtn { display:inline-flex; align-items:center; gap:6px; background:rgba(255,255,255,.08);
  border:1px solid rgba(255,255,255,.14); color:#dbe4f7; font-size:.76rem; font-weight:700;
  padding:7px 13px; border-radius:99px; cursor:pointer; text-decoration:none; transition:all .15s; }
.x2f-hbtn:hover { background:rgba(255,255,255,.16); color:#fff; transform:translateY(-1px); }
.x2f-hbtn.quick { background:linear-gradient(135deg,#667eea,#764ba2); border:none; color:#fff; box-shadow:0 6px 16px rgba(102,126,234,.4); }
.x2f-hbtn.on { background:#e7ecf6; color:#0f172a; border-color:#e7ecf6; }

.x2f-cmd { position:sticky; top:8px; z-index:50; background:rgba(255,255,255,.88); backdrop-filter:blur(14px);
  border:1px solid var(--x2-line); border-radius:var(--x2-r);
  box-shadow:0 10px 30px -18px rgba(15,23,42,.25);
  padding:10px 12px; margin-bottom:18px; display:flex; align-items:center; gap:8px; flex-wrap:wrap; }
.x2f-search { flex:1 1 200px; min-width:170px; display:flex; align-items:center; gap:8px;
  background:#f1f5f9; border-radius:12px; padding:8px 13px; }
.x2f-search i { color:var(--x2-mut); font-size:.85rem; }
.x2f-search input { border:none; background:transparent; outline:none; width:100%; font-size:.86rem; font-weight:600; color:var(--x2-ink); }
.x2f-chip { display:inline-flex; align-items:center; gap:6px; cursor:pointer; user-select:none;
  font-size:.76rem; font-weight:700; color:var(--x2-ink2); background:#fff;
  border:1.5px solid var(--x2-line); border-radius:99px; padding:7px 12px; transition:all .15s; white-space:nowrap; }
.x2f-chip:hover { border-color:#cbd5e1; }
.x2f-chip.active { background:var(--x2-ink); border-color:var(--x2-ink); color:#fff; }
.x2f-cmd .dropdown-menu { border-radius:14px; border:1px solid var(--x2-line); box-shadow:0 18px 40px -16px rgba(15,23,42,.3); font-size:.84rem; }

.x2f-list { display:flex; flex-direction:column; gap:8px; }
.x2f-sep { display:flex; align-items:center; gap:10px; margin:14px 2px 4px; }
.x2f-sep .t { font-size:.72rem; font-weight:800; letter-spacing:1.6px; text-transform:uppercase; }
.x2f-sep .l { flex:1; height:1px; background:var(--x2-line); }
.x2f-sep.venc .t { color:var(--x2-red); } .x2f-sep.hj .t { color:var(--x2-amber); }
.x2f-sep.sem .t { color:var(--x2-blue); } .x2f-sep.dep .t { color:var(--x2-mut); }

.x2f-row { display:flex; align-items:center; gap:14px; background:var(--x2-card);
  border:1px solid var(--x2-line); border-radius:16px; padding:12px 18px 12px 14px;
 ");
                // The row rules continue here. Hover lifts a row, .overdue adds a red left border
                // and tints the date leaf, and the .in/.out/.trf modifiers colour the icon, tags
                // and value. These class names match the flowCls values computed per item.
                WriteLiteral(@" cursor:pointer; transition:transform .14s, box-shadow .14s, border-color .14s; }
.x2f-row:hover { transform:translateY(-1px); border-color:#d8e0ec; box-shadow:0 14px 30px -18px rgba(15,23,42,.35); }
.x2f-row.overdue { border-left:3px solid var(--x2-red); }

.x2f-leaf { width:46px; height:46px; border-radius:14px; flex-shrink:0; background:#f8fafc;
  border:1px solid var(--x2-line); display:flex; flex-direction:column; align-items:center; justify-content:center; line-height:1; }
.x2f-leaf .d { font-size:1.05rem; font-weight:850; color:var(--x2-ink); }
.x2f-leaf .m { font-size:.54rem; font-weight:800; letter-spacing:1.3px; color:var(--x2-mut); text-transform:uppercase; margin-top:2px; }
.x2f-row.overdue .x2f-leaf { background:var(--x2-red-bg); border-color:#fecdd3; }
.x2f-row.overdue .x2f-leaf .d { color:var(--x2-red); }

.x2f-av { flex-shrink:0; width:40px; height:40px; border-radius:12px; display:flex; align-items:center; justify-content:center; font-size:1rem; }
.x2f-av.out { background:var(--x2-red-bg); color:var(--x2-red); }
.x2f-av.in { background:var(--x2-green-bg); color:var(--x2-green); }
.x2f-av.trf { background:var(--x2-blue-bg); color:var(--x2-blue); }

.x2f-main { flex:1; min-width:0; }
.x2f-desc { font-size:.9rem; font-weight:700; color:var(--x2-ink); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }
.x2f-meta { display:flex; align-items:center; gap:7px; margin-top:3px; flex-wrap:wrap; }
.x2f-tag { font-size:.66rem; font-weight:700; padding:2px 8px; border-radius:99px; white-space:nowrap; }
.x2f-tag.cat { background:#f1f5f9; color:var(--x2-ink2); }
.x2f-tag.flow { background:var(--x2-blue-bg); color:#1d4ed8; }
.x2f-tag.dono { background:#eef2ff; color:#4f46e5; }
.x2f-tag.meta { background:#f0f4ff; color:#667eea; text-decoration:none; }
.x2f-tag.occ { background:#f8fafc; color:var(--x2-mut); }

.x2f-acct { flex-shrink:0; width:150px; min-width:0; }
.x2f-acct .a { font-size:.76rem; font-weight:700; color:var(--x2-ink2); white-space:nowrap; overflow:hidden; text-overflow:ellipsis; }
.x2f-acct .s { font-size:.64rem; color:var(--x2-mut); font-weight:600; }

.x2f-val { flex-shrink:0; width:135px; text-align:right; font-variant-numeric:tabular-nums; }
.x2f-val .v { font-size:.95rem; font-weight:800; letter-spacing:-.3px; }
.x2f-val .v.out { color:var(--x2-ink); } .x2f-val .v.in { color:var(--x2-green); } .x2f-val .v.trf { color:var(--x2-blue); }
.x2f-val .due { font-size:.64rem; font-weight:700; margin-top:1px; color:var(--x2-mut); }
.x2f-val .due.overdue { color:var(--x2-red); }
.x2f-val .due.today { color:var(--x2-amber); }

.x2f-act { flex-shrink:0; }
.x2f-btn-busca { display:inline-flex; align-items:center; gap:5px; background:var(--x2-green-bg); color:#047857;
  border:1.5px solid #a7f3d0; border-radius:99px; padding:6px 12px; font-size:.72rem; font-weight:800;
  cursor:pointer; transition:all .15s; white-");
                // The remaining rules cover the pending-payment button, the empty state and the
                // footer. Overrides under [data-bs-theme="dark"] redefine the colour variables and
                // a few backgrounds when the document carries Bootstrap's dark theme attribute.
                WriteLiteral(@"space:nowrap; }
.x2f-btn-busca:hover { background:#d1fae5; transform:translateY(-1px); }

.x2f-empty { text-align:center; padding:70px 20px; color:var(--x2-mut); background:var(--x2-card);
  border:1px dashed var(--x2-line); border-radius:var(--x2-r); }
.x2f-empty i { font-size:2.6rem; color:#cbd5e1; }
.x2f-empty p { font-weight:700; color:var(--x2-ink2); margin:12px 0 2px; }
.x2f-foot { text-align:center; color:var(--x2-mut); font-size:.76rem; font-weight:600; padding:22px 0 8px; }

[data-bs-theme=""dark""] .x2f { --x2-ink:#e7ecf6; --x2-ink2:#b6c2d6; --x2-mut:#7e8aa3; --x2-line:#252c3d; --x2-card:#161b29;
  --x2-green-bg:rgba(16,185,129,.13); --x2-red-bg:rgba(244,63,94,.13); --x2-blue-bg:rgba(59,130,246,.13); --x2-amber-bg:rgba(245,158,11,.13); }
[data-bs-theme=""dark""] .x2f-cmd { background:rgba(18,22,34,.88); }
[data-bs-theme=""dark""] .x2f-search { background:#1d2435; }
[data-bs-theme=""dark""] .x2f-chip { background:#161b29; }
[data-bs-theme=""dark""] .x2f-chip.active { background:#e7ecf6; border-color:#e7ecf6; color:#0f172a; }
[data-bs-theme=""dark""] .x2f-leaf { background:#1d2435; }
[data-bs-theme=""dark""] .x2f-tag.cat { background:#1d2435; }
[data-bs-theme=""dark""] .x2f-tag.dono { background:rgba(99,102,241,.15); color:#a5b4fc; }
[data-bs-theme=""dark""] .x2f-val .v.out { co");
                // The stylesheet ends with the last dark overrides and two breakpoints. At 860px
                // and below the account column is hidden and the KPI cards wrap. At 576px and
                // below the KPIs stack, the command bar stops being sticky and the value column
                // loses its fixed width. The .x2f wrapper opened after the stylesheet is closed
                // only after the list or the empty state.
                WriteLiteral(@"lor:#e7ecf6; }
[data-bs-theme=""dark""] .x2f-btn-busca { background:rgba(16,185,129,.12); border-color:rgba(16,185,129,.3); color:#34d399; }

@media (max-width: 860px) {
  .x2f-hero { padding:20px 18px; }
  .x2f-saldo { font-size:1.9rem; }
  .x2f-actions { position:static; margin-bottom:12px; }
  .x2f-acct { display:none; }
  .x2f-kpis { flex-wrap:wrap; }
}
@media (max-width: 576px) {
  .x2f-kpis { flex-direction:column; gap:8px; }
  .x2f-row { padding:10px 12px 10px 10px; gap:10px; }
  .x2f-leaf { width:40px; height:40px; }
  .x2f-cmd { position:static; }
  .x2f-val { width:auto; min-width:100px; }
}
</style>

<div class=""x2f"">

");
#nullable restore
#line 314 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
   // The error banner appears only when the controller put a message in ViewBag.Error. The rest of
   // the page still renders below it, using whatever the model holds.
   if (ViewBag.Error != null)
  {

#line default
#line hidden
#nullable disable
                WriteLiteral("      <div class=\"alert alert-danger\" style=\"border-radius:14px;border:none;\"><i class=\"bi bi-exclamation-triangle-fill me-2\"></i>");
#nullable restore
#line 316 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                                                                                                                                          // Write HTML-encodes the value, so any markup in the
                                                                                                                                                          // error message is shown as text instead of being
                                                                                                                                                          // parsed.
                                                                                                                                                          Write(ViewBag.Error);

#line default
#line hidden
#nullable disable
                WriteLiteral("</div>\r\n");
#nullable restore
#line 317 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
  }

#line default
#line hidden
#nullable disable
                // Starts the hero block. Its action bar is absolutely positioned at narrow widths
                // only through CSS and becomes static at 860px and below.
                WriteLiteral("  <div class=\"x2f-hero\" id=\"x2fHero\">\r\n    <div class=\"x2f-actions\">\r\n      <a");
                // The href attribute is written in pieces so the value from Url.Action below is
                // encoded into the attribute.
                BeginWriteAttribute("href", " href=\"", 10593, "\"", 10685, 1);
#nullable restore
#line 321 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// Links to the QuickFixedExpenses action with a returnUrl, so the quick-entry screen can send the
// user back to this list.
WriteAttributeValue("", 10600, Url.Action("QuickFixedExpenses", new { returnUrl = "/Movimentacoes/FixedExpenses" }), 10600, 85, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // The CSV button calls x2fExportCsv from the Scripts section. That function
                // exports only the rows currently visible after search and filter.
                WriteLiteral(" class=\"x2f-hbtn quick\" title=\"Cadastre várias despesas/receitas fixas de uma vez\">\r\n        <i class=\"bi bi-lightning-charge-fill\"></i> Entrada Rápida\r\n      </a>\r\n      <button type=\"button\" class=\"x2f-hbtn\" onclick=\"x2fExportCsv()\" title=\"Exportar CSV\">\r\n        <i class=\"bi bi-download\"></i> CSV\r\n      </button>\r\n");
#nullable restore
#line 327 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
       // The sharing toggle is rendered only when the model reports shared content exists. Without
       // it there is nothing to switch on, and the link would change nothing.
       if (Model.HasShared)
      {

#line default
#line hidden
#nullable disable
                WriteLiteral("        <a");
                BeginWriteAttribute("href", " href=\"", 11053, "\"", 11150, 1);
#nullable restore
#line 328 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// The link requests the same action with incluirCompartilhadas negated. Each click flips the
// server-side filter and reloads the list, for example from false to true.
WriteAttributeValue("", 11060, Url.Action("FixedExpenses", new { incluirCompartilhadas = !Model.IncluirCompartilhadas }), 11060, 90, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                BeginWriteAttribute("class", "\r\n           class=\"", 11151, "\"", 11222, 2);
                WriteAttributeValue("", 11171, "x2f-hbtn", 11171, 8, true);
#nullable restore
#line 329 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// Adds "on" when shared items are currently included, so the toggle looks pressed. When false, an
// empty value leaves only "x2f-hbtn".
WriteAttributeValue(" ", 11179, Model.IncluirCompartilhadas ? "on" : "", 11180, 42, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@"
           title=""Mostra os agendamentos de contas compartilhadas com você. Desligado, considera apenas os seus."">
          <i class=""bi bi-people""></i> Compartilhadas
        </a>
");
#nullable restore
#line 333 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
      }

#line default
#line hidden
#nullable disable
                // Opens the hero grid: the left column holds the net monthly balance and the
                // next-month figure, the right column the three KPI cards.
                WriteLiteral("    </div>\r\n\r\n    <div class=\"x2f-hero-grid\">\r\n      <div class=\"x2f-hero-main\">\r\n        <div class=\"x2f-eyebrow\">Agendamentos · Saldo fixo mensal</div>\r\n        <div class=\"x2f-sub\">\r\n          <i class=\"bi bi-arrow-repeat me-1\" style=\"font-size:.85rem;\"></i>Receitas − despesas recorrentes\r\n          ");
                // Begins a self-closing partial tag helper scope. The empty async body means the
                // helper has no child content to capture.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "89d9dbc9296d7ea55635ced93558280d8f2296fee016cc382fb8938cc52a96cc19451", async() => {
                }
                );
                // The helper is created fresh and registered on the context so RunAsync will
                // execute it.
                __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
#nullable restore
#line 339 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// Name comes from the static attribute, so the partial looked up is "_ScreenHelp".
__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;

#line default
#line hidden
#nullable disable
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
#nullable restore
#line 339 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// The help partial receives its modal id, heading and body partial path through this model, not
// through ViewData. A different screen would pass its own values.
__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = new NorsaRo.Web.Models.ViewModels.ScreenHelpModel
{
    Id = "agendamentosHelpModal",
    Title = "Como funcionam os Agendamentos",
    BodyPartial = "Help/Agendamentos"
};

#line default
#line hidden
#nullable disable
                // The model is also recorded as a tag helper attribute on the context, alongside
                // the name attribute added above.
                __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.SingleQuotes);
                // Runs the partial helper, which renders the named partial into the helper's
                // output.
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                // If no helper replaced the content, the (empty) child content is loaded into the
                // output so Write below has something defined to emit.
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                // Writes the partial's rendered HTML at this point inside the subtitle div.
                Write(__tagHelperExecutionContext.Output);
                // Ends the scope and restores the previous execution context. Every Begin must be
                // paired with this End, or later tag helpers would run in the wrong context.
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n        </div>\r\n        <div");
                BeginWriteAttribute("class", " class=\"", 11915, "\"", 11991, 3);
                WriteAttributeValue("", 11923, "x2f-saldo", 11923, 9, true);
#nullable restore
#line 340 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// Zero counts as positive: a balance of exactly 0 gets "pos" (green), and only values below zero
// get "neg".
WriteAttributeValue(" ", 11932, Model.TotalMensalAtual >= 0 ? "pos" : "neg", 11933, 46, false);

#line default
#line hidden
#nullable disable
                WriteAttributeValue(" ", 11979, "money-value", 11980, 12, true);
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
#line 340 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                                                                                                     // The current monthly net is formatted as pt-BR
                                                                                                                     // currency. The money-value class on the element
                                                                                                                     // lets other page code target monetary figures.
                                                                                                                     Write(Model.TotalMensalAtual.ToString("C", ptBR));

#line default
#line hidden
#nullable disable
                WriteLiteral("</div>\r\n        <div class=\"x2f-next\">próximo mês: <b class=\"money-value\">");
#nullable restore
#line 341 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                                               // The next-month total uses the same currency
                                                               // formatting. It sits beside the item count in one
                                                               // line.
                                                               Write(Model.TotalProximoMes.ToString("C", ptBR));

#line default
#line hidden
#nullable disable
                WriteLiteral("</b> · ");
#nullable restore
#line 341 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                                                                                   // Count of all items in the model, not of rows
                                                                                                   // visible after client filtering. The footer, by
                                                                                                   // contrast, is rewritten by x2fApply.
                                                                                                   Write(Model.Items.Count);

#line default
#line hidden
#nullable disable
                WriteLiteral(" agendamento");
#nullable restore
#line 341 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                                                                                                   // Simple pluralization: a count of 1 yields
                                                                                                                   // "agendamento", and 0 or 2 yield "agendamentos".
                                                                                                                   Write(Model.Items.Count == 1 ? "" : "s");

#line default
#line hidden
#nullable disable
                // Three KPI cards follow: expenses (out), incomes (in) and transfers (trf). Their
                // CSS modifiers colour the value red, green and blue.
                WriteLiteral("</div>\r\n      </div>\r\n      <div class=\"x2f-kpis\">\r\n        <div class=\"x2f-kpi out\">\r\n          <div class=\"k-label\"><i class=\"bi bi-arrow-down-circle\"></i> Despesas fixas</div>\r\n          <div class=\"k-val money-value\">");
#nullable restore
#line 346 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                    // Monthly fixed-expense total as given by the model, shown as
                                    // pt-BR currency.
                                    Write(Model.TotalDespesasMensalAtual.ToString("C", ptBR));

#line default
#line hidden
#nullable disable
                WriteLiteral("</div>\r\n          <div class=\"k-n\">");
#nullable restore
#line 347 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                      // Number of expense items counted by the model. It may differ from the
                      // number of rows tagged "S" in the list, since the model computes it.
                      Write(Model.CountDespesas);

#line default
#line hidden
#nullable disable
                WriteLiteral(" item(s) / mês</div>\r\n        </div>\r\n        <div class=\"x2f-kpi in\">\r\n          <div class=\"k-label\"><i class=\"bi bi-arrow-up-circle\"></i> Receitas fixas</div>\r\n          <div class=\"k-val money-value\">");
#nullable restore
#line 350 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                    // Monthly fixed-income total from the model, in pt-BR
                                    // currency.
                                    Write(Model.TotalReceitasMensalAtual.ToString("C", ptBR));

#line default
#line hidden
#nullable disable
                WriteLiteral("</div>\r\n          <div class=\"k-n\">");
#nullable restore
#line 351 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                      // Number of income items from the model.
                      Write(Model.CountReceitas);

#line default
#line hidden
#nullable disable
                WriteLiteral(" item(s) / mês</div>\r\n        </div>\r\n        <div class=\"x2f-kpi trf\">\r\n          <div class=\"k-label\"><i class=\"bi bi-arrow-left-right\"></i> Transferências</div>\r\n          <div class=\"k-val money-value\">");
#nullable restore
#line 354 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                    // Monthly transfer total from the model. Transfers are listed
                                    // apart from incomes and expenses.
                                    Write(Model.TotalTransferenciasMensal.ToString("C", ptBR));

#line default
#line hidden
#nullable disable
                WriteLiteral("</div>\r\n          <div class=\"k-n\">");
#nullable restore
#line 355 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                      // Number of transfer items from the model.
                      Write(Model.CountTransferencias);

#line default
#line hidden
#nullable disable
                WriteLiteral(" item(s) / mês</div>\r\n        </div>\r\n      </div>\r\n    </div>\r\n  </div>\r\n\r\n");
                // The command bar: a search box and filter chips whose data-f values are read by
                // the chip click handler. "S", "E" and "T" are matched against each row's
                // data-tipo, "pend" against data-pend, and "all" disables type filtering. Only the
                // "all" chip starts active, matching the script's initial x2fFilter.
                WriteLiteral(@"  <div class=""x2f-cmd"" id=""x2fCmd"">
    <div class=""x2f-search"">
      <i class=""bi bi-search""></i>
      <input type=""text"" id=""x2fSearch"" placeholder=""Buscar agendamento..."" autocomplete=""off"">
    </div>
    <span class=""x2f-chip active"" data-f=""all""><i class=""bi bi-grid""></i> Todos</span>
    <span class=""x2f-chip"" data-f=""S""><i class=""bi bi-arrow-down-circle""></i> Despesas</span>
    <span class=""x2f-chip"" data-f=""E""><i class=""bi bi-arrow-up-circle""></i> Receitas</span>
    <span class=""x2f-chip"" data-f=""T""><i class=""bi bi-arrow-left-right""></i> Transferências</span>
    <span class=""x2f-chip"" data-f=""pend"" title=""Agendamentos do mês que podem já ter sido pagos manualmente""><i class=""bi bi-hourglass-split""></i> A confirmar</span>

    <div class=""dropdown ms-auto"">
      <div class=""x2f-chip"" data-bs-toggle=""dropdown"" aria-expanded=""false"" title=""Ordenar"">
        <i class=""bi bi-sort-down""></i> <span id=""x2fSortLbl"">Vencimento</span> <i class=""bi bi-chevron-down"" style=""font-si");
                // Each sort option calls x2fSort with the key x2fApply understands ('venc',
                // 'valor', 'desc') and the label shown in the chip.
                WriteLiteral(@"ze:.55rem;""></i>
      </div>
      <ul class=""dropdown-menu dropdown-menu-end"">
        <li><button class=""dropdown-item py-2"" type=""button"" onclick=""x2fSort('venc','Vencimento')""><i class=""bi bi-calendar3 me-2""></i>Vencimento</button></li>
        <li><button class=""dropdown-item py-2"" type=""button"" onclick=""x2fSort('valor','Valor')""><i class=""bi bi-cash me-2""></i>Valor</button></li>
        <li><button class=""dropdown-item py-2"" type=""button"" onclick=""x2fSort('desc','Descrição')""><i class=""bi bi-fonts me-2""></i>Descrição</button></li>
      </ul>
    </div>
  </div>

");
#nullable restore
#line 402 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
   // The list is built only when Items is non-null and has at least one element. Otherwise the
   // empty-state block in the else branch is written.
   if (Model.Items != null && Model.Items.Any())
  {

#line default
#line hidden
#nullable disable
                // The list container uses flex column layout, which the script relies on to
                // reorder rows with the CSS order property without moving DOM nodes.
                WriteLiteral("    <div class=\"x2f-list\" id=\"x2fList\">\r\n");
#nullable restore
#line 404 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
       
        // Starting at null guarantees the first item always gets a separator, since no group key
        // equals null.
        string curGroup = null;
        // Maps each urgency key to its separator CSS class, label and icon. The four keys are
        // exactly the values grp can take below, so the lookup cannot miss.
        var groups = new Dictionary<string, (string Cls, string Label, string Icon)> {
            { "venc", ("venc", "Vencidos — precisa de atenção", "bi-exclamation-triangle-fill") },
            { "hj", ("hj", "Vence hoje", "bi-alarm") },
            { "sem", ("sem", "Próximos 7 dias", "bi-calendar-week") },
            { "dep", ("dep", "Mais à frente", "bi-calendar3") }
        };
        // Separators are written whenever an item's group differs from the previous item's. One
        // header per group therefore relies on Items arriving ordered by due date. Interleaved
        // groups would repeat headers.
        foreach (var item in Model.Items)
        {
            // Difference in days between the next due date and today. Negative means overdue, 0
            // means due today. For example, due 3 days ago gives -3.
            var diff = (item.ProximoVencimento - hoje).TotalDays;
            // Thresholds, checked in order: below 0 gives "venc", exactly 0 "hj", up to 7
            // inclusive "sem", anything later "dep". For example, diff 7 lands in "sem" and diff 8
            // in "dep".
            string grp = diff < 0 ? "venc" : diff == 0 ? "hj" : diff <= 7 ? "sem" : "dep";

            // A header is emitted only on a change of group. The later grp values of consecutive
            // items in the same group reuse the open section.
            if (grp != curGroup)
            {
                curGroup = grp;
                // Fetches the class, label and icon for the separator about to be written.
                var g = groups[grp];

#line default
#line hidden
#nullable disable
                WriteLiteral("            <div");
                BeginWriteAttribute("class", " class=\"", 15808, "\"", 15831, 2);
                WriteAttributeValue("", 15816, "x2f-sep", 15816, 7, true);
#nullable restore
#line 418 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// The group key becomes the separator's colour class: red for overdue, amber for today, blue for
// this week, muted for later.
WriteAttributeValue(" ", 15823, g.Cls, 15824, 7, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral("><span class=\"t\"><i");
                BeginWriteAttribute("class", " class=\"", 15851, "\"", 15875, 3);
                WriteAttributeValue("", 15859, "bi", 15859, 2, true);
#nullable restore
#line 419 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// The icon name is appended after the base "bi" class, for example "bi bi-alarm" for the today
// group.
WriteAttributeValue(" ", 15861, g.Icon, 15862, 8, false);

#line default
#line hidden
#nullable disable
                WriteAttributeValue(" ", 15870, "me-1", 15871, 5, true);
                EndWriteAttribute();
                WriteLiteral("></i>");
#nullable restore
#line 419 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                                          // The separator label, followed by a flexible rule
                                                          // line styled by .x2f-sep .l.
                                                          Write(g.Label);

#line default
#line hidden
#nullable disable
                WriteLiteral("</span><span class=\"l\"></span></div>\r\n");
#nullable restore
#line 420 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
            }

            // Transfers are classified first. Their sign is ignored for tipo, colour and prefix.
            bool isTrf = item.IsTransferencia;
            // Row type code for client filtering: transfers "T", non-negative amounts "E",
            // negatives "S". A zero amount therefore counts as income.
            string tipo = isTrf ? "T" : (item.MovimentacaoValor >= 0 ? "E" : "S");
            // Colour class paired with tipo: "trf", "in" or "out". It is reused on the icon avatar
            // and the value.
            string flowCls = isTrf ? "trf" : (item.MovimentacaoValor >= 0 ? "in" : "out");
            // Transfers and other items open different edit actions. Both pass the item id and a
            // returnUrl back to this list.
            string editUrl = isTrf
                ? Url.Action("EditFixedTransferTemplate", new { id = item.MovimentacaoId, returnUrl = "/Movimentacoes/FixedExpenses" })
                : Url.Action("EditFixedExpenseTemplate", new { id = item.MovimentacaoId, returnUrl = "/Movimentacoes/FixedExpenses" });
            // Due label picked by diff. -1 gives "vencido há 1 dia", -3 "vencido há 3 dias", 0
            // "vence hoje!", 1 "vence amanhã", 5 "em 5 dias", and anything beyond 7 falls back to
            // the due date as dd/MM/yyyy.
            string dueTxt = diff < 0 ? (Math.Abs((int)diff) == 1 ? "vencido há 1 dia" : $"vencido há {Math.Abs((int)diff)} dias")
                : diff == 0 ? "vence hoje!"
                : diff == 1 ? "vence amanhã"
                : diff <= 7 ? $"em {(int)diff} dias"
                : item.ProximoVencimento.ToString("dd/MM/yyyy");
            // A single lowercased haystack of description, category, subcategory, source and
            // destination account. Concatenating a null string contributes nothing. The client
            // lowercases the query too, so matching ignores case for this text.
            string searchStr = ((item.MovimentacaoDesc + " " + item.MovimentacaoCategoria + " " + item.MovimentacaoSubcategoria
                + " " + item.MovimentacaoConta + " " + item.MovimentacaoContaDestino)).ToLower();

#line default
#line hidden
#nullable disable
                WriteLiteral("        <div");
                BeginWriteAttribute("class", " class=\"", 17061, "\"", 17109, 2);
                WriteAttributeValue("", 17069, "x2f-row", 17069, 7, true);
#nullable restore
#line 432 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// Overdue rows get the extra class that adds the red border and tinted date leaf.
WriteAttributeValue(" ", 17076, diff < 0 ? "overdue" : "", 17077, 32, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // The whole row navigates to its edit URL on click. Inner links and buttons call
                // stopPropagation so they do not trigger this navigation.
                BeginWriteAttribute("onclick", "\r\n             onclick=\"", 17110, "\"", 17160, 3);
                WriteAttributeValue("", 17134, "window.location=\'", 17134, 17, true);
#nullable restore
#line 433 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
WriteAttributeValue("", 17151, editUrl, 17151, 8, false);

#line default
#line hidden
#nullable disable
                WriteAttributeValue("", 17159, "\'", 17159, 1, true);
                EndWriteAttribute();
                // The data-* attributes written next are the only inputs the client script uses to
                // filter, sort and export rows.
                WriteLiteral("\r\n             data-tipo=\"");
#nullable restore
#line 434 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                   // Type code ("S", "E" or "T") compared to the selected chip's data-f value.
                   Write(tipo);

#line default
#line hidden
#nullable disable
                WriteLiteral("\"\r\n             data-pend=\"");
#nullable restore
#line 435 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                    // "1" or "0" so the script can test data-pend === '1' for the "A confirmar"
                    // filter.
                    Write(item.TemPagamentoPendente ? "1" : "0");

#line default
#line hidden
#nullable disable
                WriteLiteral("\"\r\n             data-venc=\"");
#nullable restore
#line 436 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                   // Year, month and day digits, so parseInt of the string orders rows by date.
                   // The CSV export rebuilds dd/MM/yyyy from the same digits.
                   Write(item.ProximoVencimento.ToString("yyyyMMdd"));

#line default
#line hidden
#nullable disable
                WriteLiteral("\"\r\n             data-valor=\"");
#nullable restore
#line 437 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                    // Invariant culture keeps a dot as the decimal separator, which the client's
                    // parseFloat needs for sorting. The pt-BR form "12,50" would parse as 12. The
                    // amount is absolute, so the valor sort ranks items by size whatever their
                    // direction. The CSV export copies this text with the dot turned into a comma.
                    Write(Math.Abs(item.MovimentacaoValor).ToString(System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                // The description drives the 'desc' sort through localeCompare and is the first
                // CSV column.
                WriteLiteral("\"\r\n             data-desc=\"");
#nullable restore
#line 438 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                   // A null description is written as an empty attribute, so the script's string
                   // methods still receive a string.
                   Write(item.MovimentacaoDesc ?? "");

#line default
#line hidden
#nullable disable
                WriteLiteral("\"\r\n             data-search=\"");
#nullable restore
#line 439 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                     // Holds the lowercased haystack built above. x2fApply tests it with includes
                     // for the search query.
                     Write(searchStr);

#line default
#line hidden
#nullable disable
                // The date leaf shows the due day and abbreviated month.
                WriteLiteral("\">\r\n\r\n          <div class=\"x2f-leaf\">\r\n            <span class=\"d\">");
#nullable restore
#line 442 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                       // Day of month without padding, for example 5, not 05.
                       Write(item.ProximoVencimento.Day);

#line default
#line hidden
#nullable disable
                WriteLiteral("</span>\r\n            <span class=\"m\">");
#nullable restore
#line 443 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                       // pt-BR abbreviated month with any period removed. CSS uppercases it for
                       // display.
                       Write(item.ProximoVencimento.ToString("MMM", ptBR).Replace(".", ""));

#line default
#line hidden
#nullable disable
                WriteLiteral("</span>\r\n          </div>\r\n\r\n          <div");
                BeginWriteAttribute("class", " class=\"", 17767, "\"", 17788, 2);
                WriteAttributeValue("", 17775, "x2f-av", 17775, 6, true);
#nullable restore
#line 446 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// Avatar colour follows flowCls: red for expenses, green for incomes, blue for transfers.
WriteAttributeValue(" ", 17781, flowCls, 17782, 6, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral("><i");
                BeginWriteAttribute("class", " class=\"", 17792, "\"", 17817, 2);
                WriteAttributeValue("", 17800, "bi", 17800, 2, true);
#nullable restore
#line 446 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// Icon name supplied per item by the model, placed after the base "bi" class.
WriteAttributeValue(" ", 17802, item.TipoIcon, 17803, 14, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral("></i></div>\r\n\r\n          <div class=\"x2f-main\">\r\n            <div class=\"x2f-desc\">");
#nullable restore
#line 449 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                            // Description shown in one line, cut with an ellipsis by CSS when too
                            // long.
                            Write(item.MovimentacaoDesc);

#line default
#line hidden
#nullable disable
                WriteLiteral("</div>\r\n            <div class=\"x2f-meta\">\r\n");
#nullable restore
#line 451 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                 // Transfers show source → destination accounts. Other items show category and
                 // optional subcategory instead.
                 if (isTrf)
                {

#line default
#line hidden
#nullable disable
                WriteLiteral("                <span class=\"x2f-tag flow\">");
#nullable restore
#line 452 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                       // A missing source account shows as an em dash instead of
                                       // an empty tag side.
                                       Write(item.MovimentacaoConta ?? "—");

#line default
#line hidden
#nullable disable
                WriteLiteral(" <i class=\"bi bi-arrow-right\" style=\"font-size:.58rem;\"></i> ");
#nullable restore
#line 452 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                                                                                         // A missing destination account likewise shows as an
                                                                                                         // em dash.
                                                                                                         Write(item.MovimentacaoContaDestino ?? "—");

#line default
#line hidden
#nullable disable
                WriteLiteral("</span>\r\n");
#nullable restore
#line 453 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                }
                else
                {

#line default
#line hidden
#nullable disable
                WriteLiteral("                <span class=\"x2f-tag cat\">");
#nullable restore
#line 455 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                      // Category tag for incomes and expenses. The CSV export
                                      // reads this tag's text (or the flow tag for transfers) as
                                      // its category column.
                                      Write(item.MovimentacaoCategoria);

#line default
#line hidden
#nullable disable
#nullable restore
#line 455 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                                                      // The subcategory is appended after " › " only when
                                                                      // present. For example, category "Casa" and
                                                                      // subcategory "Luz" show as "Casa › Luz".
                                                                      Write(string.IsNullOrEmpty(item.MovimentacaoSubcategoria) ? "" : " › " + item.MovimentacaoSubcategoria);

#line default
#line hidden
#nullable disable
                WriteLiteral("</span>\r\n");
#nullable restore
#line 456 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 457 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                 // Shared items get an owner tag. The tooltip and label fall back to generic words
                 // when the owner name is null.
                 if (item.IsShared)
                {

#line default
#line hidden
#nullable disable
                WriteLiteral("                <span class=\"x2f-tag dono\"");
                BeginWriteAttribute("title", " title=\"", 18537, "\"", 18625, 8);
                WriteAttributeValue("", 18545, "Agendamento", 18545, 11, true);
                WriteAttributeValue(" ", 18556, "de", 18557, 3, true);
                WriteAttributeValue(" ", 18559, "uma", 18560, 4, true);
                WriteAttributeValue(" ", 18563, "conta", 18564, 6, true);
                WriteAttributeValue(" ", 18569, "compartilhada", 18570, 14, true);
                WriteAttributeValue(" ", 18583, "por", 18584, 4, true);
#nullable restore
#line 458 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// The title attribute is assembled word by word. The owner name, or "outro usuário" when missing,
// ends the sentence before the final period.
WriteAttributeValue(" ", 18587, item.OwnerNome ?? "outro usuário", 18588, 36, false);

#line default
#line hidden
#nullable disable
                WriteAttributeValue("", 18624, ".", 18624, 1, true);
                EndWriteAttribute();
                WriteLiteral("><i class=\"bi bi-people-fill\" style=\"font-size:.58rem;\"></i> do ");
#nullable restore
#line 458 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                                                                                                                                                                                                  // The visible tag text reads "do" followed by the
                                                                                                                                                                                                                  // owner name, or "dono" when the name is null.
                                                                                                                                                                                                                  Write(item.OwnerNome ?? "dono");

#line default
#line hidden
#nullable disable
                WriteLiteral("</span>\r\n");
#nullable restore
#line 459 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 460 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                 // Items linked to a goal get a link to /Metas. stopPropagation keeps the row's
                 // own onclick from navigating to the edit page instead.
                 if (item.IsLinkedToMeta)
                {

#line default
#line hidden
#nullable disable
                WriteLiteral("                <a href=\"/Metas\" onclick=\"event.stopPropagation();\" class=\"x2f-tag meta\" title=\"Vinculada a uma Meta Financeira. Clique para visualizar.\"><i class=\"bi bi-trophy-fill\" style=\"font-size:.58rem;\"></i> Meta</a>\r\n");
#nullable restore
#line 462 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                }

#line default
#line hidden
#nullable disable
#nullable restore
#line 463 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                 // The occurrence count appears only when positive. Zero shows no tag at all.
                 if (item.OcorrenciasGeradas > 0)
                {

#line default
#line hidden
#nullable disable
                WriteLiteral("                <span class=\"x2f-tag occ\">");
#nullable restore
#line 464 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                     // Number of occurrences generated so far, followed by "×
                                     // geradas".
                                     Write(item.OcorrenciasGeradas);

#line default
#line hidden
#nullable disable
                WriteLiteral("× geradas</span>\r\n");
#nullable restore
#line 465 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                }

#line default
#line hidden
#nullable disable
                // The account column is hidden by CSS at 860px and below. The CSV export still
                // reads its text because the element remains in the DOM.
                WriteLiteral("            </div>\r\n          </div>\r\n\r\n          <div class=\"x2f-acct\">\r\n            <div class=\"a\">");
#nullable restore
#line 469 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                      // Primary account name. The CSV export takes this element's trimmed text as
                      // the Conta column.
                      Write(item.MovimentacaoConta);

#line default
#line hidden
#nullable disable
                WriteLiteral("</div>\r\n");
#nullable restore
#line 470 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
               // The "até" line appears only when the recurrence has an end date, shown as month
               // and year.
               if (item.MovimentacaoDataFinalDespFixa.HasValue)
              {

#line default
#line hidden
#nullable disable
                WriteLiteral("              <div class=\"s\">até ");
#nullable restore
#line 471 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                            // Only month and year of the end date are shown, for example "até
                            // 12/2026" style text.
                            Write(item.MovimentacaoDataFinalDespFixa.Value.ToString("MM/yyyy"));

#line default
#line hidden
#nullable disable
                WriteLiteral("</div>\r\n");
#nullable restore
#line 472 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
              }

#line default
#line hidden
#nullable disable
                WriteLiteral("          </div>\r\n\r\n          <div class=\"x2f-val\">\r\n            <div");
                BeginWriteAttribute("class", " class=\"", 19605, "\"", 19633, 3);
                WriteAttributeValue("", 19613, "v", 19613, 1, true);
#nullable restore
#line 475 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// Value colour follows flowCls, matching the avatar.
WriteAttributeValue(" ", 19614, flowCls, 19615, 6, false);

#line default
#line hidden
#nullable disable
                WriteAttributeValue(" ", 19621, "money-value", 19622, 12, true);
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
#line 476 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                // Sign prefix: "⇄ " for transfers, "+ " for non-negative amounts
                                // and "− " for negatives. The number itself is shown as an
                                // absolute value.
                                Write(isTrf ? "⇄ " : (item.MovimentacaoValor >= 0 ? "+ " : "− "));

#line default
#line hidden
#nullable disable
#nullable restore
#line 477 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                // The absolute value is formatted in pt-BR currency, so the prefix alone carries
                // the direction. For example, -150 shows as "− R$ 150,00".
                Write(Math.Abs(item.MovimentacaoValor).ToString("C", ptBR));

#line default
#line hidden
#nullable disable
                WriteLiteral("</div>\r\n            <div");
                BeginWriteAttribute("class", " class=\"", 19771, "\"", 19841, 2);
                WriteAttributeValue("", 19779, "due", 19779, 3, true);
#nullable restore
#line 478 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// The due label turns red when overdue and amber when due today. Later dates keep the default
// muted colour.
WriteAttributeValue(" ", 19782, diff < 0 ? "overdue" : (diff == 0 ? "today" : ""), 19783, 58, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
#line 478 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                                                                                    // The label computed in dueTxt.
                                                                                                    Write(dueTxt);

#line default
#line hidden
#nullable disable
                WriteLiteral("</div>\r\n          </div>\r\n\r\n          <div class=\"x2f-act\">\r\n");
#nullable restore
#line 482 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
               // The pending-payment button appears only for non-transfer items flagged as
               // pending. Transfers never get it.
               if (!isTrf && item.TemPagamentoPendente)
              {

#line default
#line hidden
#nullable disable
                // The button's data-template-* attributes and data-year/data-month carry
                // everything openSuggestedPaymentsModal reads to fill the modal and build the
                // request URL.
                WriteLiteral("              <button type=\"button\" class=\"x2f-btn-busca\"\r\n                      data-template-id=\"");
#nullable restore
#line 484 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                 // The template id goes into the query string of the candidate
                                 // search and later into the link POST.
                                 Write(item.MovimentacaoId);

#line default
#line hidden
#nullable disable
                WriteLiteral("\"\r\n                      data-template-desc=\"");
#nullable restore
#line 485 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                    // The description is shown as the modal's heading text through
                                    // textContent.
                                    Write(item.MovimentacaoDesc);

#line default
#line hidden
#nullable disable
                WriteLiteral("\"\r\n                      data-template-valor=\"");
#nullable restore
#line 486 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                     // Formatted with two decimals and a dot, for example 150.00,
                                     // so the client's parseFloat reads it correctly before
                                     // formatting it as pt-BR.
                                     Write(Math.Abs(item.MovimentacaoValor).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                WriteLiteral("\"\r\n                      data-year=\"");
#nullable restore
#line 487 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                            // The year of the next due date is sent with the month to the search
                            // endpoint.
                            Write(item.ProximoVencimento.Year);

#line default
#line hidden
#nullable disable
                WriteLiteral("\"\r\n                      data-month=\"");
#nullable restore
#line 488 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                             // Month number of the next due date, from 1 to 12, without padding.
                             Write(item.ProximoVencimento.Month);

#line default
#line hidden
#nullable disable
                WriteLiteral("\"\r\n                      data-owner-id=\"");
#nullable restore
#line 489 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                Write(item.OwnerUsuarioId);

#line default
#line hidden
#nullable disable
                // stopPropagation keeps the row from navigating to the edit page when the button
                // is clicked. Then the modal opens with this button's data.
                WriteLiteral("\"\r\n                      onclick=\"event.stopPropagation(); openSuggestedPaymentsModal(this);\"\r\n                      title=\"Talvez você já tenha lançado este pagamento manualmente — busque candidatos no extrato.\">\r\n                <i class=\"bi bi-search\"></i> Já paguei?\r\n              </button>\r\n");
#nullable restore
#line 493 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
              }

#line default
#line hidden
#nullable disable
                WriteLiteral("          </div>\r\n        </div>\r\n");
#nullable restore
#line 496 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
        }

#line default
#line hidden
#nullable disable
                // The footer starts with the full item count. x2fApply replaces its text with the
                // visible-row count after any search, filter or sort.
                WriteLiteral("    </div>\r\n    <div class=\"x2f-foot\" id=\"x2fFoot\">");
#nullable restore
#line 498 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                  Write(Model.Items.Count);

#line default
#line hidden
#nullable disable
                WriteLiteral(" agendamento");
#nullable restore
#line 498 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
                                                              Write(Model.Items.Count == 1 ? "" : "s");

#line default
#line hidden
#nullable disable
                // The footer ends with a fixed brand suffix, which x2fApply reproduces when it
                // rewrites the text.
                WriteLiteral(" · MoneyGenie</div>\r\n");
#nullable restore
#line 499 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
  }
  else
  {

#line default
#line hidden
#nullable disable
                // The empty state is shown when Items is null or empty. No list, rows or footer
                // exist then, so the list script finds no rows.
                WriteLiteral(@"    <div class=""x2f-empty"">
      <i class=""bi bi-arrow-repeat""></i>
      <p>Nenhuma recorrência cadastrada</p>
      <small>Use ""Nova Recorrência"" no topo ou a Entrada Rápida para começar.</small>
    </div>
");
#nullable restore
#line 505 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
  }

#line default
#line hidden
#nullable disable
                // Closes the .x2f wrapper opened after the stylesheet.
                WriteLiteral("</div>\r\n\r\n");
                // The candidate-payment modal. The loading, empty and list areas are toggled with
                // the d-none class by openSuggestedPaymentsModal, and the list is filled by
                // renderSuggestedPayments.
                WriteLiteral(@"<div class=""modal fade"" id=""suggestedPaymentsModal"" tabindex=""-1"" aria-hidden=""true"">
    <div class=""modal-dialog modal-lg modal-dialog-centered"">
        <div class=""modal-content"">
            <div class=""modal-header"">
                <h5 class=""modal-title""><i class=""bi bi-search me-2 text-success""></i>Possíveis pagamentos já lançados</h5>
                <button type=""button"" class=""btn-close"" data-bs-dismiss=""modal"" aria-label=""Close""></button>
            </div>
            <div class=""modal-body"">
                <div class=""alert alert-info small mb-3"">
                    <i class=""bi bi-info-circle-fill me-2""></i>
                    Buscamos no seu extrato movimentações que podem ser o pagamento deste agendamento. Se encontrar, clique em <strong>Vincular</strong> para marcar o agendamento como pago e evitar duplicata.
                </div>
                <div class=""mb-3"">
                    <div class=""small text-muted"">Agendamento</div>
                    <div class=""fw-bold"" ");
                // spm-template-desc and spm-template-valor are placeholders overwritten each time
                // the modal opens. The spm-list container is cleared before every new search.
                WriteLiteral(@"id=""spm-template-desc"">—</div>
                    <div class=""small text-muted"">Valor: <span id=""spm-template-valor"">—</span></div>
                </div>
                <hr>
                <div id=""spm-loading"" class=""text-center py-4 d-none"">
                    <div class=""spinner-border text-primary"" role=""status""></div>
                    <div class=""small text-muted mt-2"">Buscando candidatos...</div>
                </div>
                <div id=""spm-empty"" class=""text-center py-4 d-none"">
                    <i class=""bi bi-emoji-neutral fs-1 text-muted""></i>
                    <p class=""mb-0 mt-2 fw-medium"">Nenhum candidato encontrado.</p>
                    <small class=""text-muted"">Não localizamos movimentações no extrato que correspondam a este agendamento.</small>
                </div>
                <div id=""spm-list""></div>
            </div>
            <div class=""modal-footer"">
                <button type=""button"" class=""btn btn-secondary"" data-bs-dismiss=""modal"">Fec");
                // The close button dismisses through Bootstrap's data-bs-dismiss. No state needs
                // resetting because opening resets it.
                WriteLiteral("har</button>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n");
#nullable restore
#line 551 "/Views/Movimentacoes/V2/FixedExpenses.cshtml"
// Emits the hidden __RequestVerificationToken input. linkPaymentToTemplate reads it and sends it
// as a header, so removing it would leave the POST without its token.
Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
                WriteLiteral("\r\n\r\n");
                // The script is placed in the "Scripts" section so the layout renders it where it
                // chooses. The lookups of x2fSearch and the chips run when that section executes.
                DefineSection("Scripts", async() => {
                    // openSuggestedPaymentsModal records the template id in spmCurrentTemplateId
                    // for the later link call. It fills the header, clears old results, shows the
                    // spinner and opens the modal before fetching.
                    WriteLiteral(@"
    <script>
        // ── Reconciliação Reversa (idêntico ao clássico — mesmos endpoints) ──
        let spmCurrentTemplateId = null;

        function openSuggestedPaymentsModal(btn) {
            const templateId = btn.dataset.templateId;
            const desc = btn.dataset.templateDesc || '';
            const valor = parseFloat(btn.dataset.templateValor || '0');
            const year = btn.dataset.year;
            const month = btn.dataset.month;

            spmCurrentTemplateId = templateId;
            document.getElementById('spm-template-desc').textContent = desc;
            document.getElementById('spm-template-valor').textContent = 'R$ ' + valor.toLocaleString('pt-BR', { minimumFractionDigits: 2, maximumFractionDigits: 2 });

            document.getElementById('spm-list').innerHTML = '';
            document.getElementById('spm-empty').classList.add('d-none');
            document.getElementById('spm-loading').classList.remove('d-none');

            new bootstrap.Modal(d");
                    // Candidates are fetched by GET with the template id, year and month. A non-OK
                    // response, a network error or an empty array all end with the spinner hidden
                    // and the "no candidates" message shown.
                    WriteLiteral(@"ocument.getElementById('suggestedPaymentsModal')).show();

            const url = `/Movimentacoes/SuggestedPayments?templateId=${templateId}&year=${year}&month=${month}`;
            fetch(url, { credentials: 'same-origin' })
                .then(r => r.ok ? r.json() : Promise.reject(r))
                .then(matches => {
                    document.getElementById('spm-loading').classList.add('d-none');
                    if (!matches || matches.length === 0) {
                        document.getElementById('spm-empty').classList.remove('d-none');
                        return;
                    }
                    renderSuggestedPayments(matches);
                })
                .catch(() => {
                    document.getElementById('spm-loading').classList.add('d-none');
                    document.getElementById('spm-empty').classList.remove('d-none');
                });
        }

        function renderSuggestedPayments(matches) {
            const list = document.g");
                    // renderSuggestedPayments builds one card per candidate. The score picks the
                    // badge colour: 80 or more is green, 60 to 79 amber, below 60 grey, so 85 is
                    // green and 65 amber. Text from the response passes through escapeHtml before
                    // going into innerHTML.
                    WriteLiteral(@"etElementById('spm-list');
            list.innerHTML = '';
            matches.forEach(m => {
                const score = m.matchScore || 0;
                const scoreClass = score >= 80 ? 'bg-success' : (score >= 60 ? 'bg-warning text-dark' : 'bg-secondary');
                const valorAbs = Math.abs(m.movimentacaoValor).toLocaleString('pt-BR', { minimumFractionDigits: 2, maximumFractionDigits: 2 });
                const dataFmt = new Date(m.movimentacaoData).toLocaleDateString('pt-BR');
                const card = document.createElement('div');
                card.className = 'card mb-2 border-success-subtle';
                card.innerHTML = `
                    <div class=""card-body py-2 px-3 d-flex justify-content-between align-items-center"">
                        <div>
                            <div class=""fw-bold"">${escapeHtml(m.movimentacaoDesc || '—')}</div>
                            <div class=""small text-muted"">
                                ${dataFmt} · R$ ${valorAbs}");
                    // Account and category are appended only when present. Each card's Vincular
                    // button passes that candidate's movimentacaoId to linkPaymentToTemplate.
                    WriteLiteral(@"
                                ${m.contaDes ? '· ' + escapeHtml(m.contaDes) : ''}
                                ${m.categoriaDes ? '· ' + escapeHtml(m.categoriaDes) : ''}
                            </div>
                            <div class=""small text-secondary mt-1"">
                                <span class=""badge ${scoreClass}"">${score}%</span>
                                <span class=""ms-2"">${escapeHtml(m.matchReason || '')}</span>
                            </div>
                        </div>
                        <button type=""button"" class=""btn btn-sm btn-success"" onclick=""linkPaymentToTemplate(${m.movimentacaoId})"">
                            <i class=""bi bi-link-45deg me-1""></i>Vincular
                        </button>
                    </div>`;
                list.appendChild(card);
            });
        }

        function escapeHtml(s) {
            return (s || '').replace(/[&<>""']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '""': '&quot;', ""'"": '");
                    // escapeHtml turns null into an empty string and replaces the five
                    // HTML-special characters with entities. linkPaymentToTemplate does nothing
                    // until a template is selected. It POSTs JSON with the anti-forgery token
                    // header, then closes the modal and reloads the page on success.
                    WriteLiteral(@"&#39;' }[c]));
        }

        function linkPaymentToTemplate(movimentacaoId) {
            if (!spmCurrentTemplateId) return;
            const token = document.querySelector('input[name=""__RequestVerificationToken""]')?.value;
            fetch('/Movimentacoes/ConvertToMaterializationProxy', {
                method: 'POST',
                credentials: 'same-origin',
                headers: { 'Content-Type': 'application/json', 'RequestVerificationToken': token },
                body: JSON.stringify({ movimentacaoId: movimentacaoId, templateId: parseFloat(spmCurrentTemplateId) })
            })
            .then(r => r.ok ? r.json() : r.json().then(err => Promise.reject(err)))
            .then(() => {
                bootstrap.Modal.getInstance(document.getElementById('suggestedPaymentsModal')).hide();
                window.location.reload();
            })
            .catch(err => {
                const msg = (err && err.message) ? err.message : 'Erro ao vincular. Tente novamente");
                    // On failure the server's message is shown if present, otherwise a generic
                    // retry text. x2fFilter and x2fSortKey hold the chip and sort choice. x2fApply
                    // hides rows that fail the type or pending filter or the substring search,
                    // counting those left visible.
                    WriteLiteral(@".';
                alert(msg);
            });
        }

        // ── Busca / filtro / ordenação (client-side) ──
        let x2fFilter = 'all', x2fSortKey = 'venc';

        function x2fApply() {
            const q = (document.getElementById('x2fSearch').value || '').toLowerCase().trim();
            const rows = [...document.querySelectorAll('#x2fList .x2f-row')];
            let visible = 0;

            rows.forEach(r => {
                let show = true;
                if (x2fFilter === 'pend') show = r.dataset.pend === '1';
                else if (x2fFilter !== 'all') show = r.dataset.tipo === x2fFilter;
                if (show && q) show = r.dataset.search.includes(q);
                r.style.display = show ? '' : 'none';
                if (show) visible++;
            });

            // ordenação via flex order (a lista é flex column)
            const sorted = [...rows].sort((a, b) => {
                if (x2fSortKey === 'valor') return parseFloat(b.dataset.valor) - p");
                    // Sorting: 'valor' ranks by amount descending, 'desc' by description ascending
                    // with pt-BR collation, and any other key by the yyyyMMdd digits ascending.
                    // Rows get odd order values (1, 3, 5…). In the default view (due-date sort,
                    // all types, no query), separators show and every child takes its DOM index as
                    // order, restoring the server's grouped layout.
                    WriteLiteral(@"arseFloat(a.dataset.valor);
                if (x2fSortKey === 'desc') return a.dataset.desc.localeCompare(b.dataset.desc, 'pt-BR');
                return parseInt(a.dataset.venc, 10) - parseInt(b.dataset.venc, 10);
            });
            sorted.forEach((r, i) => r.style.order = i * 2 + 1);

            // separadores de urgência só fazem sentido na visão padrão completa
            const plain = x2fSortKey === 'venc' && x2fFilter === 'all' && !q;
            document.querySelectorAll('#x2fList .x2f-sep').forEach((s, i) => {
                s.style.display = plain ? '' : 'none';
                s.style.order = plain ? 0 : 0;
            });
            // na visão padrão, mantém os separadores antes dos seus grupos (ordem natural do DOM)
            if (plain) {
                let order = 0;
                document.querySelectorAll('#x2fList > *').forEach(el => { el.style.order = order++; });
            }

            const foot = document.getElementById('x2fFoot');
            if ");
                    // The footer counts only visible rows, for example 1 gives "1 agendamento".
                    // Typing in the search box reruns x2fApply on every input. A chip click sets
                    // the filter, marks only that chip active and reapplies. x2fSort stores the
                    // key, updates the label and reapplies.
                    WriteLiteral(@"(foot) foot.textContent = visible + (visible === 1 ? ' agendamento' : ' agendamentos') + ' · MoneyGenie';
        }

        document.getElementById('x2fSearch').addEventListener('input', x2fApply);
        document.querySelectorAll('.x2f-chip[data-f]').forEach(c => c.addEventListener('click', () => {
            x2fFilter = c.dataset.f;
            document.querySelectorAll('.x2f-chip[data-f]').forEach(x => x.classList.toggle('active', x === c));
            x2fApply();
        }));
        function x2fSort(key, label) {
            x2fSortKey = key;
            document.getElementById('x2fSortLbl').textContent = label;
            x2fApply();
        }

        // ── Exportar CSV (client-side, mesmo conteúdo do clássico) ──
        function x2fExportCsv() {
            const rows = [...document.querySelectorAll('#x2fList .x2f-row')].filter(r => r.style.display !== 'none');
            let csv = 'Descricao;Tipo;Categoria/Fluxo;Conta;Valor;ProximoVencimento\n';
            rows.forEach(r =>");
                    // Each visible row becomes one semicolon-separated line. Semicolons inside
                    // text become commas so columns stay aligned, the type code is spelled out,
                    // the amount's dot becomes a comma, and the date digits are rearranged to
                    // dd/MM/yyyy. A UTF-8 byte-order mark is prepended so spreadsheet programs
                    // detect the encoding.
                    WriteLiteral(@" {
                const desc = r.dataset.desc.replace(/;/g, ',');
                const tipo = r.dataset.tipo === 'T' ? 'Transferencia' : r.dataset.tipo === 'E' ? 'Receita' : 'Despesa';
                const cat = (r.querySelector('.x2f-tag.cat, .x2f-tag.flow')?.textContent || '').trim().replace(/;/g, ',');
                const conta = (r.querySelector('.x2f-acct .a')?.textContent || '').trim().replace(/;/g, ',');
                const venc = r.dataset.venc.replace(/(\d{4})(\d{2})(\d{2})/, '$3/$2/$1');
                csv += `${desc};${tipo};${cat};${conta};${r.dataset.valor.replace('.', ',')};${venc}\n`;
            });
            const blob = new Blob([""\uFEFF"" + csv], { type: 'text/csv;charset=utf-8;' });
            const a = document.createElement('a');
            a.href = URL.createObjectURL(blob);
            a.download = 'agendamentos.csv';
            a.click();
            URL.revokeObjectURL(a.href);
        }

        // Tooltips
        [].slice.call(document.querySelectorAll('[data-bs-toggle=""tool");
                    // Bootstrap tooltips are created for every element carrying
                    // data-bs-toggle="tooltip" once the script runs.
                    WriteLiteral("tip\"]')).forEach(el => new bootstrap.Tooltip(el));\r\n    </script>\r\n");
                }
                );
            }
        #pragma warning restore 1998
        /// <summary>
        /// Injected page properties are set on the page instance before ExecuteAsync runs. Their
        /// private setters keep view code from replacing them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        /// <summary>
        /// Url backs every Url.Action call in the page: quick entry, the sharing toggle and the
        /// per-row edit links.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// Html is the strongly typed helper. In the code shown it is used for AntiForgeryToken.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<NorsaRo.Web.Models.ViewModels.FixedExpensesListViewModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
