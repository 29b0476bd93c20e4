/*
 * Builds the page that schedules a monthly transfer between two accounts, and writes its markup,
 * styles and script to the response in document order from ExecuteAsync. One set of inputs serves
 * two layouts: the classic field sections, and a compact shell with empty slots that the page's
 * script fills at load time by moving the real inputs into them and adding account chips. Account
 * data goes to the browser once, as a JSON array in the Scripts section, and both the dropdown
 * lists and the chips are built from it there. The form never posts itself: a submit listener
 * checks the values, sends them with fetch, then shows a toast and redirects on success.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line hidden
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Specialized;
    using global::System.Diagnostics;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Net;
    using global::System.Net.Http;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
#nullable restore
using NorsaRo.Web.Models.DTOs;

#line default
#line hidden
#nullable disable
#nullable restore
using System.Text.Json;
using System.Text.Encodings.Web;

#line default
#line hidden
#nullable disable
    using Microsoft.AspNetCore;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Diagnostics;
    using Microsoft.AspNetCore.Mvc.ModelBinding;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.Routing;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor;
    using Microsoft.AspNetCore.Razor.Hosting;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.Extensions.DependencyInjection;
    using NorsaRo.API.Services;
    using NorsaRo.API.Services.Desktop;
    using OpenTelemetry.Trace;
    using NorsaRo.Web;
    using NorsaRo.Web.Models;
    using NorsaRo.Web.Models.ViewModels;
    using NorsaRo.Web.Services;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.AspNetCore.Authentication.Cookies;
    using Microsoft.AspNetCore.Authentication.Google;
    using Microsoft.AspNetCore.Authentication.OAuth;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Options;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http.HttpResults;
    using System.Text.Json;
    using System.Text.Encodings.Web;
#line hidden
    // Renders the page for creating a monthly fixed transfer between two accounts. It reads a list
    // of ContaDTO from ViewBag.Contas and sends the result as JSON to
    // /Movimentacoes/CreateFixedTransfer.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Movimentacoes/V2/FixedTransfers.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Movimentacoes_V2_FixedTransfers : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        /// <summary>
        /// Holds the partial name _HelpLink, which is copied into PartialTagHelper.Name and also
        /// recorded as the tag's attribute when the help link is rendered inside the shell heading.
        /// Because the field is static and readonly, one instance is shared by every render of this
        /// page.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_HelpLink", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The id formNewFixedTransfer is what the submit listener and the mz-v2 CSS selectors look
        /// up. Renaming it breaks both.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("formNewFixedTransfer"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        /// <summary>
        /// Receives the buffered text of each option's value between BeginWriteTagHelperAttribute
        /// and EndWriteTagHelperAttribute. It is overwritten for every day in the loop, so its
        /// content only means something right after EndWriteTagHelperAttribute returns.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// Points at the context of the tag currently open. Begin on the scope manager pushes a new
        /// context and End pops back to the enclosing one. The nested partial and each option
        /// inside the form must therefore pair Begin and End exactly, or later Add calls would
        /// attach helpers to the wrong element.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// One runner per page instance is reused for the form, the partial and every one of the 31
        /// day options.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Backing store for the lazily created scope manager below. It stays null until the first
        /// tag helper element is begun.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The manager is created on first use rather than in a field initializer because its
        /// constructor takes StartTagHelperWritingScope and EndTagHelperWritingScope, which are
        /// instance methods, and C# field initializers cannot refer to instance members.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // The first tag in ExecuteAsync (the form) creates the manager. Every later tag
                // reuses the same instance, so its stack of open contexts lasts for the whole
                // render.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// These helper fields are reassigned by CreateTagHelper each time their tag is begun. The
        /// form and end-of-form helpers are created once per render, after the form body has been
        /// registered.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        /// <summary>
        /// Gets a new OptionTagHelper for every day in the loop, so after the loop it refers only
        /// to the option for day 31.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page in one pass, in this order: title, styles, header, optional error
        /// box, tabs, the form with its day options and default end date, the toast container, and
        /// finally the Scripts section registration.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
// The title is set before any markup is written and is read back for the h2 further down, so the
// heading always matches the ViewData entry.
ViewData["Title"] = "Nova Transferência Fixa";

#line default
#line hidden
#nullable disable
#nullable restore
// `as` yields null when ViewBag.Contas is missing or holds another type. The empty list then
// serializes to [], and both dropdowns show "Nenhuma conta encontrada".
var contas = ViewBag.Contas as List<ContaDTO> ?? new();

#line default
#line hidden
#nullable disable
            // Light values are set on :root, and the dark theme overrides the same custom
            // properties under [data-bs-theme="dark"], so any rule that uses var(--surface) or
            // var(--text-primary) changes with the theme and needs no selector of its own.
            // Properties that the dark block does not redefine, such as --accent-purple and
            // --transfer-gradient, keep their light values in dark mode. Rules that use literal
            // colours, like body and .field-section, need the explicit dark overrides listed here.
            WriteLiteral("\r\n<style>\r\n    :root {\r\n        --glass-bg: rgba(255, 255, 255, 0.97);\r\n        --glass-border: 1px solid rgba(255, 255, 255, 0.5);\r\n        --glass-shadow: 0 8px 32px 0 rgba(31, 38, 135, 0.07);\r\n        --accent-purple: #667eea;\r\n        --surface: #f8f9fb;\r\n        --text-primary: #1e293b;\r\n        --text-secondary: #64748b;\r\n        --border-subtle: #e2e8f0;\r\n        --transfer-gradient: linear-gradient(135deg, #667eea 0%, #5a52d5 100%);\r\n    }\r\n\r\n    /* ── Dark mode ── */\r\n    [data-bs-theme=\"dark\"] {\r\n        --glass-bg: rgba(30, 33, 43, 0.92);\r\n        --glass-border: 1px solid rgba(255, 255, 255, 0.08);\r\n        --surface: #242938;\r\n        --border-subtle: rgba(255, 255, 255, 0.08);\r\n        --text-primary: #e7e9ee;\r\n        --text-secondary: #8b97a8;\r\n    }\r\n    [data-bs-theme=\"dark\"] body { background-color: #0f1117; }\r\n    [data-bs-theme=\"dark\"] .field-section { background: #242938; border-color: rgba(255,255,255,.08); }\r\n    [data-bs-theme=\"dark\"] .field-section-title::after { background: rgba(255");
            // These dark rules come before the light rules for the same classes, yet they still
            // win because the attribute selector adds specificity. For example,
            // [data-bs-theme="dark"] .form-select counts two class-level parts against one for the
            // plain .form-select rule below, so source order does not decide between them.
            WriteLiteral(@",255,255,.08); }
    [data-bs-theme=""dark""] .form-control,
    [data-bs-theme=""dark""] .form-select { background: #1b1e27; border-color: rgba(255,255,255,.1); color: #e7e9ee; }
    [data-bs-theme=""dark""] .input-group-text { background: #242938; border-color: rgba(255,255,255,.1); color: #8b97a8; }
    [data-bs-theme=""dark""] .btn-light,
    [data-bs-theme=""dark""] .dropdown-btn-conta,
    [data-bs-theme=""dark""] #dropdownOrigemBtn,
    [data-bs-theme=""dark""] #dropdownDestinoBtn { background: #1b1e27; border-color: rgba(255,255,255,.1); color: #cbd5e1; }
    [data-bs-theme=""dark""] .btn-light:hover,
    [data-bs-theme=""dark""] .dropdown-btn-conta:hover { background: #242938; border-color: rgba(255,255,255,.18); }
    [data-bs-theme=""dark""] .dropdown-menu { background: #1b1e27; border-color: rgba(255,255,255,.08); }
    [data-bs-theme=""dark""] .dropdown-item-conta:hover { background: #242938; }
    [data-bs-theme=""dark""] .segmented-control { background: #20242f; }
    [data-bs-theme=""dark""] .action-footer");
            // The light body background has lower specificity than the dark body rule above, so
            // dark mode keeps its darker page colour. The card's backdrop-filter is declared
            // twice, once with the -webkit- prefix, for browsers that only recognise the prefixed
            // name.
            WriteLiteral(@" { border-top-color: rgba(255,255,255,.08); }

    body { background-color: #f0f2f5; font-family: 'Inter', system-ui, sans-serif; }

    .glass-card {
        background: var(--glass-bg);
        backdrop-filter: blur(20px);
        -webkit-backdrop-filter: blur(20px);
        border: 1px solid rgba(255, 255, 255, 0.6);
        box-shadow: 0 12px 48px -12px rgba(0, 0, 0, 0.08);
        border-radius: 24px;
    }

    .form-label {
        font-weight: 700;
        font-size: 0.75rem;
        color: var(--text-secondary);
        text-transform: uppercase;
        letter-spacing: 0.5px;
    }

    .form-control, .form-select {
        border-radius: 12px;
        border: 2px solid var(--border-subtle);
        padding: 0.55rem 0.9rem;
        transition: border-color 0.2s, box-shadow 0.2s;
        background: white;
        font-weight: 500;
        color: var(--text-primary);
    }
    .form-control:focus, .form-select:focus {
        border-color: var(--accent-purple);
       ");
            // Inside an input group the control loses its left border and left corner radius, and
            // the addon rounds only its left corners, so the addon and the control look like one
            // rounded box. :focus-within recolours the addon border to match the control's focus
            // colour while the control is focused.
            WriteLiteral(@" box-shadow: 0 0 0 3px rgba(102,126,234,0.12);
    }

    .input-group-text {
        border-radius: 12px 0 0 12px;
        background: var(--surface);
        font-weight: 600;
        color: var(--text-secondary);
        padding: 0.55rem 0.85rem;
    }

    .input-group .form-control,
    .input-group .form-select {
        border-left: none;
        border-radius: 0 12px 12px 0;
    }

    .input-group:focus-within .input-group-text {
        border-color: var(--accent-purple);
    }

    /* ── Field Sections (condensed, matching Create.cshtml) ── */
    .field-section {
        padding: 1rem 1.5rem;
        border-radius: 16px;
        background: var(--surface);
        border: 1px solid var(--border-subtle);
        margin-bottom: 0.75rem;
    }

    .field-section-title {
        font-size: 0.7rem;
        font-weight: 700;
        text-transform: uppercase;
        letter-spacing: 1px;
        color: var(--accent-purple);
        margin-bottom: 0.75rem;
        di");
            // The ::after pseudo-element, with flex: 1 and a 1px height, fills the rest of the
            // title row and draws a divider after the icon and text. It depends on display:flex on
            // the title itself, which is set just above.
            WriteLiteral(@"splay: flex;
        align-items: center;
        gap: 0.5rem;
    }

    .field-section-title::after {
        content: '';
        flex: 1;
        height: 1px;
        background: var(--border-subtle);
    }

    /* ── Dropdowns (matching Create/Transferencia) ── */
    .btn-light, .dropdown-btn-conta {
        border-radius: 12px;
        padding: 0.55rem 1rem;
        border: 2px solid var(--border-subtle);
        background: white;
        font-weight: 500;
        color: var(--text-primary);
        transition: border-color 0.2s;
    }

    .btn-light:hover, .dropdown-btn-conta:hover {
        border-color: #c7d2fe;
        background: #fafbff;
    }

    .dropdown-menu {
        border-radius: 14px;
        border: 1px solid var(--border-subtle);
        box-shadow: 0 12px 36px rgba(0,0,0,0.1);
        padding: 0.5rem;
        overflow-x: hidden;
    }
    /* evita estouro horizontal: flex-column precisa de min-width:0 p/ encolher e truncar */
    .dropdown-item .f");
            // Truncating with an ellipsis needs all three properties on the account name span and
            // the bank line: overflow hidden, text-overflow ellipsis and white-space nowrap.
            // Without nowrap, long names wrap onto more lines instead of being cut.
            WriteLiteral(@"lex-column { min-width: 0; flex: 1 1 auto; }
    .dropdown-item .flex-column > span,
    .dropdown-item .flex-column > small { overflow: hidden; text-overflow: ellipsis; white-space: nowrap; }

    .dropdown-item-conta {
        border-radius: 10px;
        padding: 0.5rem 0.85rem;
        transition: background 0.15s ease;
    }

    .dropdown-item-conta:hover {
        background: rgba(102, 126, 234, 0.06);
    }

    /* ── Segmented control (matching Create.cshtml) ── */
    .segmented-control {
        background: #f1f5f9;
        padding: 5px;
        border-radius: 16px;
        display: inline-flex;
        gap: 4px;
    }
    .segmented-control a {
        padding: 0.55rem 1.3rem;
        border-radius: 12px;
        font-weight: 700;
        font-size: 0.78rem;
        text-decoration: none;
        color: #94a3b8;
        transition: all 0.25s cubic-bezier(0.4, 0, 0.2, 1);
        letter-spacing: 0.04em;
        white-space: nowrap;
        display: flex;
        ali");
            // Only the link with class active-trf gets the gradient, and the :not(.active-trf)
            // hover rule keeps a hover from repainting the active tab. On this page the transfer
            // tab is the one marked active.
            WriteLiteral(@"gn-items: center;
    }
    .segmented-control a:hover:not(.active-trf) {
        background: rgba(255,255,255,0.6);
        color: #64748b;
    }
    .segmented-control a.active-trf {
        background: var(--transfer-gradient);
        color: white;
        box-shadow: 0 4px 14px rgba(102,126,234,0.35);
    }

    /* ── Buttons ── */
    .btn-gradient-transfer {
        background: var(--transfer-gradient);
        color: white;
        border: none;
        border-radius: 14px;
        padding: 0.75rem 2rem;
        font-weight: 700;
        letter-spacing: 0.3px;
        transition: all 0.3s ease;
    }
    .btn-gradient-transfer:hover {
        transform: translateY(-2px);
        box-shadow: 0 6px 20px rgba(102, 126, 234, 0.35);
        color: white;
    }

    .action-footer {
        border-top: 1px solid var(--border-subtle);
        padding-top: 1.25rem;
        margin-top: 1rem;
    }

    .action-footer .btn-outline-secondary {
        border-radius: 12px;
   ");
            // The Cancel link is styled through .action-footer .btn-outline-secondary. The
            // header's Voltar link has the same button class but is not affected, because it sits
            // outside .action-footer.
            WriteLiteral(@"     border: 2px solid var(--border-subtle);
        font-weight: 600;
        padding: 0.6rem 1.5rem;
        transition: all 0.2s ease;
    }

    .action-footer .btn-outline-secondary:hover {
        background: var(--surface);
        transform: translateY(-1px);
    }

    /* ── Locked recurrence toggle ── */
    .form-check-input:disabled { opacity: 0.7; }

    /* ── Mobile ── */
    ");
            // At 768px and below the tabs stack vertically at full width and inputs get a larger
            // font. Bootstrap's spacing utilities, such as p-4 on the card and px-4 on the
            // container, are declared with !important, so these overrides must use !important too
            // to take effect.
            WriteLiteral(@"@media (max-width: 768px) {
        .container-fluid.px-4 {
            padding-left: 1rem !important;
            padding-right: 1rem !important;
            padding-top: 0.75rem !important;
        }

        .glass-card { padding: 1rem !important; border-radius: 16px !important; }

        .segmented-control {
            width: 100%;
            flex-direction: column;
            gap: 4px;
        }

        .segmented-control a {
            width: 100%;
            text-align: center;
            padding: 0.7rem 1rem;
            font-size: 0.85rem;
        }

        .form-label {
            font-size: 0.7rem !important;
            margin-bottom: 0.3rem !important;
        }

        .form-control, .form-select {
            padding: 0.6rem 0.8rem !important;
            font-size: 0.93rem !important;
            border-radius: 10px !important;
        }

        .field-section {
            padding: 0.75rem 1rem;
            border-radius: 12px;
        }

    ");
            // In the new visual mode (body.mz-v2) the classic field sections are hidden. A control
            // stays visible there only if mzkBuildFt has moved it into an mzk slot. Any new
            // required field must be moved too, or the browser cannot focus it and submission
            // stalls.
            WriteLiteral(@"    .d-flex.gap-2.justify-content-end {
            flex-direction: column !important;
            gap: 0.5rem !important;
        }

        .d-flex.gap-2.justify-content-end .btn {
            width: 100% !important;
            padding: 0.8rem !important;
            font-size: 0.95rem !important;
        }
    }

    /* ═══ Kit (Novo Visual): esconde chrome clássico; casca .mzk-* + mzkBuildFt() ═══ */
    body.mz-v2 .container-fluid > .d-flex.justify-content-between.align-items-center.mb-3 { display:none !important; }
    body.mz-v2 .segmented-control { display:none !important; }
    body.mz-v2 form#formNewFixedTransfer > .field-section { display:none !important; }
    body.mz-v2 .glass-card { background:transparent !important; border:none !important; box-shadow:none !important; padding:0 !important; }
    body.mz-v2 .row.justify-content-center > .col-lg-8 { max-width:760px; flex:0 0 100%; }
    body.mz-v2 #mzkSlotValor .input-group { border:none; border-bottom:2.5px solid var(--mzk-line");
            // The amount control becomes a large underlined figure only inside #mzkSlotValor, so
            // these rules apply only after the script has moved the input group into that slot.
            // Fallbacks such as var(--mzk-line,#e8edf4) are used when the shell stylesheet does
            // not define the variable.
            WriteLiteral(@",#e8edf4); border-radius:0; padding-bottom:4px; align-items:baseline; }
    body.mz-v2 #mzkSlotValor .input-group:focus-within { border-color:var(--mzk-accent,#3b82f6); }
    body.mz-v2 #mzkSlotValor .input-group-text { border:none; background:none !important; padding:0 8px 0 0; font-size:1.1rem; font-weight:800; color:var(--mzk-mut,#94a3b8); }
    body.mz-v2 #mzkSlotValor .form-control { border:none !important; box-shadow:none !important; background:none !important; padding:0 !important;
        font-size:2.3rem !important; font-weight:850 !important; letter-spacing:-1px; color:var(--mzk-accent,#3b82f6) !important; height:auto !important; }
    body.mz-v2 #mzkSlotDesc .form-control, body.mz-v2 #mzkSlotObs .form-control { border:1.5px solid var(--mzk-line,#e8edf4); border-radius:13px; }
    body.mz-v2 #mzkSlotDue .input-group, body.mz-v2 #mzkSlotFinal .form-control { border-radius:12px; }
    body.mz-v2 .mzk-trf-flow { display:flex; align-items:stretch; gap:12px; }
    body.mz-v2 .mzk-trf-col { flex:1");
            // In the new mode the footer sticks 12px above the bottom of the viewport, and z-index
            // 40 keeps it above the content scrolling underneath. The dark rule on the next line
            // changes only its background.
            WriteLiteral(@"; min-width:0; }
    body.mz-v2 .mzk-trf-arrow { display:flex; align-items:center; color:var(--mzk-blue,#3b82f6); font-size:1.4rem; }
    body.mz-v2 form#formNewFixedTransfer > .action-footer { position:sticky; bottom:12px; z-index:40; background:rgba(255,255,255,.92); backdrop-filter:blur(12px);
        border:1px solid var(--mzk-line,#e8edf4) !important; border-radius:16px; padding:12px 16px !important; margin-top:18px; box-shadow:0 14px 35px -20px rgba(15,23,42,.4); }
    [data-bs-theme=""dark""] body.mz-v2 form#formNewFixedTransfer > .action-footer { background:rgba(18,22,34,.92); }
    ");
            // Below 576px the source and destination columns stack vertically. Rotating the
            // right-pointing arrow by 90 degrees makes it point down from source to destination.
            // After the styles, the classic header row is written; the new-mode CSS hides that
            // row.
            WriteLiteral("@media (max-width:576px){ body.mz-v2 .mzk-trf-flow{ flex-direction:column; } body.mz-v2 .mzk-trf-arrow{ justify-content:center; transform:rotate(90deg); } }\r\n</style>\r\n\r\n<div class=\"container-fluid px-4 py-4\">\r\n\r\n    <!-- Header (no breadcrumb, matching Create.cshtml) -->\r\n    <div class=\"d-flex justify-content-between align-items-center mb-3\">\r\n        <div class=\"d-flex align-items-center gap-3\">\r\n            <div class=\"rounded-circle d-flex align-items-center justify-content-center flex-shrink-0\"\r\n                 style=\"width: 52px; height: 52px; background: rgba(102,126,234,0.1);\">\r\n                <i class=\"bi bi-arrow-left-right\" style=\"font-size: 1.6rem; color: #667eea;\"></i>\r\n            </div>\r\n            <div>\r\n                <h2 class=\"fw-bold mb-0\" style=\"color: var(--text-primary); font-size: 1.45rem;\">\r\n                    ");
#nullable restore
               // Write HTML-encodes the title before emitting it.
               Write(ViewData["Title"]);

#line default
#line hidden
#nullable disable
            // The header's back link is a fixed path without the embed flag, unlike the tabs
            // below, so following it leaves embedded mode.
            WriteLiteral("\r\n                </h2>\r\n                <p class=\"mb-0 small\" style=\"color: var(--text-secondary);\">\r\n                    Registre uma transferência recorrente — será lançada todo mês automaticamente\r\n                </p>\r\n            </div>\r\n        </div>\r\n        <a href=\"/Movimentacoes/FixedExpenses\" class=\"btn btn-outline-secondary rounded-3 px-3\">\r\n            <i class=\"bi bi-arrow-left me-1\"></i> Voltar\r\n        </a>\r\n    </div>\r\n\r\n");
#nullable restore
    // Write HTML-encodes ViewBag.Error. The message text is shown as-is and never parsed as
    // markup.
    if (ViewBag.Error != null)
    {

#line default
#line hidden
#nullable disable
            // The box is written whenever ViewBag.Error is not null. An empty string therefore
            // still produces an empty red alert.
            WriteLiteral("        <div class=\"alert alert-danger rounded-4 border-0\">\r\n            <i class=\"bi bi-exclamation-triangle me-2\"></i>");
#nullable restore
                                                      Write(ViewBag.Error);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n        </div>\r\n");
#nullable restore
    }

#line default
#line hidden
#nullable disable
            // The nesting row > col-lg-8 > glass-card is what the new-mode rules target
            // (.row.justify-content-center > .col-lg-8 and .glass-card). Changing this structure
            // would stop those rules from widening the column and flattening the card.
            WriteLiteral("\r\n    <div class=\"row justify-content-center\">\r\n        <div class=\"col-lg-8\">\r\n\r\n            <div class=\"glass-card p-4\">\r\n\r\n                <!-- Segmented control -->\r\n");
#nullable restore
                // Only embed=1 exactly keeps the embedded mode across tab links. The Create links
                // already carry a query string, so they get "&embed=1". The FixedTransfers link
                // has none, so it gets "?embed=1".
                var embedSuffix = Context.Request.Query["embed"] == "1" ? "&embed=1" : "";

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                <div class=""d-flex justify-content-center mb-3"">
                    <div class=""segmented-control shadow-sm"">
                        <a");
            // The href is built from two values: the fixed Create URL and embedSuffix. With
            // embed=1 the expense tab resolves to
            // /Movimentacoes/Create?tipo=S&fromFixedExpenses=True&returnUrl=%2FMovimentacoes%2FFixedExpenses&embed=1,
            // where %2F is the percent-encoded slash.
            BeginWriteAttribute("href", " href=\"", 13328, "\"", 13438, 2);
            WriteAttributeValue("", 13335, "/Movimentacoes/Create?tipo=S&fromFixedExpenses=True&returnUrl=%2FMovimentacoes%2FFixedExpenses", 13335, 94, true);
#nullable restore
// This value is passed as non-literal, so it is HTML-encoded: "&embed=1" is written as
// "&amp;embed=1", and the browser decodes it back to & when it reads the attribute.
WriteAttributeValue("", 13429, embedSuffix, 13429, 9, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@">
                            <i class=""bi bi-arrow-down-circle me-2""></i>DESPESA FIXA
                        </a>
                        <a");
            BeginWriteAttribute("href", " href=\"", 13584, "\"", 13694, 2);
            // The income tab differs from the expense tab only in tipo=E instead of tipo=S. Both
            // carry fromFixedExpenses=True and the same returnUrl, so after saving, either form
            // can lead back to the fixed expenses list.
            WriteAttributeValue("", 13591, "/Movimentacoes/Create?tipo=E&fromFixedExpenses=True&returnUrl=%2FMovimentacoes%2FFixedExpenses", 13591, 94, true);
#nullable restore
WriteAttributeValue("", 13685, embedSuffix, 13685, 9, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                            <i class=\"bi bi-arrow-up-circle me-2\"></i>RECEITA FIXA\r\n                        </a>\r\n                        <a");
            // The transfer tab links to /Movimentacoes/FixedTransfers and carries the active-trf
            // class, which gives it the gradient highlight.
            BeginWriteAttribute("href", " href=\"", 13838, "\"", 13932, 2);
            WriteAttributeValue("", 13845, "/Movimentacoes/FixedTransfers", 13845, 29, true);
#nullable restore
// This tab targets a path with no query string, so the embed flag starts with '?'.
WriteAttributeValue("", 13874, Context.Request.Query["embed"] == "1" ? "?embed=1" : "", 13874, 58, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"active-trf\">\r\n                            <i class=\"bi bi-arrow-left-right me-2\"></i>TRANSFERÊNCIA FIXA\r\n                        </a>\r\n                    </div>\r\n                </div>\r\n\r\n                ");
            // The form body is passed as a lambda and runs when the form's content is requested,
            // not at this call. The FormTagHelper, the RenderAtEndOfFormTagHelper and the form's
            // id attribute are attached further down, once the lambda has been registered.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "0bb9a90da0587869a5b08bd7b65284ffcca1982fc4a5994f796f683b10f92cf922538", async() => {
                WriteLiteral("\r\n                    ");
#nullable restore
// Emits the hidden __RequestVerificationToken field that the submit script reads. Without it,
// querySelector returns null and the handler throws before fetch.
Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
                WriteLiteral("\r\n\r\n");
                // The shell repeats the heading and the back link because the new-mode CSS hides
                // the classic header row. It sits inside the form, so the inputs later moved into
                // its slots remain form controls, and their required attributes still take part in
                // the browser's check before the submit event fires.
                WriteLiteral(@"                    <div class=""mzk-wrap mzk-acc-transfer"" id=""mzkFtShell"">
                        <div class=""mzk-hero"">
                            <div class=""mzk-hero-ico""><i class=""bi bi-arrow-left-right""></i></div>
                            <div class=""mzk-hero-tt""><h1>Nova Transferência Fixa");
                // Renders the _HelpLink partial inside the shell's h1, right after the heading
                // text. The partial tag has no body, so its lambda is empty.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "0bb9a90da0587869a5b08bd7b65284ffcca1982fc4a5994f796f683b10f92cf923504", async() => {
                }
                );
                // A new PartialTagHelper is created and added to the context before Name and Model
                // are set, so RunAsync below runs it with both values in place.
                __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                // Passes the literal string "agendamentos" as the partial's model.
                __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = "agendamentos";
                __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.SingleQuotes);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                // When the helper leaves the output untouched, SetOutputContentAsync fills it from
                // the empty body. Write then emits the result, and End pops back to the form's
                // context so the following WriteLiteral continues inside the form.
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                // Closes the h1 started before the partial, then writes the shell's own subtitle
                // and Voltar link. Like the header's link, this one omits the embed flag.
                WriteLiteral("</h1><p>recorrente — lançada todo mês automaticamente</p></div>\r\n                            <a href=\"/Movimentacoes/FixedExpenses\" class=\"mzk-hero-back\" title=\"Voltar para Despesas Fixas\"><i class=\"bi bi-arrow-left\"></i> Voltar</a>\r\n                        </div>\r\n");
#nullable restore
                        // Compares the raw query value with "1", so any other value, such as
                        // "true", counts as not embedded.
                        var __embed = Context.Request.Query["embed"] == "1";

#line default
#line hidden
#nullable disable
#nullable restore
                        // Same embed rule as the classic tabs. This copy is used for the links in
                        // the new visual shell.
                        var __ef = __embed ? "&embed=1" : "";

#line default
#line hidden
#nullable disable
                // The shell's tab row mirrors the classic segmented control with the same three
                // targets. The classic control is hidden in new mode, so a link changed in one row
                // must also be changed in the other, or the two modes will navigate differently.
                WriteLiteral(@"                        <div class=""mzk-tabs"">
                            <a class=""mzk-tab""");
                BeginWriteAttribute("href", " href=\"", 15161, "\"", 15268, 2);
                WriteAttributeValue("", 15168, "/Movimentacoes/Create?tipo=S&fromFixedExpenses=True&returnUrl=%2FMovimentacoes%2FFixedExpenses", 15168, 94, true);
#nullable restore
WriteAttributeValue("", 15262, __ef, 15262, 6, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(@" title=""Criar uma despesa fixa recorrente""><span class=""ic""><i class=""bi bi-arrow-down-circle""></i></span>DESPESA FIXA</a>
                            <a class=""mzk-tab""");
                BeginWriteAttribute("href", " href=\"", 15439, "\"", 15546, 2);
                WriteAttributeValue("", 15446, "/Movimentacoes/Create?tipo=E&fromFixedExpenses=True&returnUrl=%2FMovimentacoes%2FFixedExpenses", 15446, 94, true);
#nullable restore
WriteAttributeValue("", 15540, __ef, 15540, 6, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // The 'on' class marks the active tab in the shell, the counterpart of active-trf
                // in the classic control.
                WriteLiteral(@" title=""Criar uma receita fixa recorrente""><span class=""ic""><i class=""bi bi-arrow-up-circle""></i></span>RECEITA FIXA</a>
                            <a class=""mzk-tab on""");
                BeginWriteAttribute("href", " href=\"", 15718, "\"", 15782, 2);
                WriteAttributeValue("", 15725, "/Movimentacoes/FixedTransfers", 15725, 29, true);
#nullable restore
WriteAttributeValue("", 15754, __embed ? "?embed=1" : "", 15754, 28, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // The slot ids (mzkSlotValor, mzkSlotDue, mzkSlotFinal, mzkSlotDesc, mzkSlotObs)
                // and the chip grid ids must match the ids used in mzkBuildFt. A mismatch leaves
                // the control behind in the hidden section.
                WriteLiteral(@" title=""Gerenciar transferências fixas recorrentes""><span class=""ic""><i class=""bi bi-arrow-left-right""></i></span>TRANSF. FIXA</a>
                        </div>
                        <div class=""mzk-card"">
                            <div class=""mzk-card-row"">
                                <div class=""mzk-amount""><span class=""mzk-label"">Valor <span class=""req"">*</span></span><div id=""mzkSlotValor""></div></div>
                                <div style=""flex:1;min-width:240px;display:flex;gap:14px;flex-wrap:wrap;"">
                                    <div style=""flex:1;min-width:110px;""><span class=""mzk-label"">Dia do venc. <span class=""req"">*</span></span><div id=""mzkSlotDue""></div></div>
                                    <div style=""flex:1;min-width:130px;""><span class=""mzk-label"">Repete até <span class=""req"">*</span></span><div id=""mzkSlotFinal""></div></div>
                                </div>
                            </div>
                            <div style=""margin-top:16px;""><s");
                // The red asterisks in the slot labels are visual only. The fields are enforced by
                // the required attributes on the moved inputs and by the submit script's checks.
                WriteLiteral(@"pan class=""mzk-label"">Descrição <span class=""req"">*</span></span><div id=""mzkSlotDesc""></div></div>
                        </div>
                        <div class=""mzk-card"">
                            <div class=""mzk-trf-flow"">
                                <div class=""mzk-trf-col""><span class=""mzk-label""><i class=""bi bi-box-arrow-right"" style=""color:var(--mzk-red);""></i> Sai de <span class=""req"">*</span></span><div class=""mzk-chipgrid"" id=""mzkChipsOrigem""></div></div>
                                <div class=""mzk-trf-arrow""><i class=""bi bi-arrow-right-circle-fill""></i></div>
                                <div class=""mzk-trf-col""><span class=""mzk-label""><i class=""bi bi-box-arrow-in-right"" style=""color:var(--mzk-green);""></i> Vai para <span class=""req"">*</span></span><div class=""mzk-chipgrid"" id=""mzkChipsDestino""></div></div>
                            </div>
                        </div>
                        <div class=""mzk-card"" id=""mzkFtMoreCard"">
                            <div c");
                // The note card starts collapsed; the toggle handler in mzkBuildFt flips 'open' on
                // the toggle and 'show' on mzkFtMoreBody. The classic sections that follow are
                // still rendered in new mode, only hidden by CSS, so their inputs exist until the
                // script moves them into the shell.
                WriteLiteral(@"lass=""mzk-more-toggle"" id=""mzkFtMoreToggle""><i class=""bi bi-chevron-right chev""></i> Observação <small>opcional</small></div>
                            <div class=""mzk-more-body"" id=""mzkFtMoreBody""><div class=""full"" id=""mzkSlotObs""></div></div>
                        </div>
                    </div>

                    <!-- ── Section 1: Dados Principais ── -->
                    <div class=""field-section"">
                        <div class=""field-section-title""><i class=""bi bi-pencil-square""></i> Dados Principais</div>
                        <div class=""row g-3"">

                            <!-- Dia do Vencimento (select, matching Create.cshtml) -->
                            <div class=""col-md-4"">
                                <label class=""form-label"">
                                    Dia do Vencimento *
                                    <i class=""bi bi-info-circle text-muted ms-1"" data-bs-toggle=""tooltip""
                                       title=""Dia do mês em que ocorr");
                // The id dueDaySelect is used by the tooltip code, by mzkBuildFt and by the submit
                // script.
                WriteLiteral(@"e. Se o dia já passou, o próximo vencimento será no mês seguinte.""></i>
                                </label>
                                <div class=""input-group"">
                                    <span class=""input-group-text""><i class=""bi bi-calendar-day""></i></span>
                                    <select id=""dueDaySelect"" class=""form-select fw-bold"" style=""font-size: 1.05rem;"">
");
#nullable restore
                // Days 1 to 31 are always offered, whatever the current month's length. The
                // preselected day uses the server's DateTime.Now. That can differ from the
                // browser's day near midnight or across time zones, and the tooltip uses the
                // browser's day.
                for (int d = 1; d <= 31; d++)
                {
                    // DateTime.Now is read again on each pass of the loop. A render that crosses
                    // midnight while the loop runs can therefore mark two options, or none at the
                    // end of a month.
                    if (d == DateTime.Now.Day)
                    {
#line default
#line hidden
#nullable disable
                        WriteLiteral("                                                ");
                        // Each day is rendered through the option tag helper rather than as
                        // literal text, so a new context and a new helper are created for each of
                        // the 31 passes.
                        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "0bb9a90da0587869a5b08bd7b65284ffcca1982fc4a5994f796f683b10f92cf932277", async() => {
                            // The visible label is "Dia " followed by the number; for d = 7 the
                            // option reads "Dia 7".
                            WriteLiteral("Dia ");
                            Write(d);
                        }
                        );
                        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                        BeginWriteTagHelperAttribute();
                        // Option value and label are both the plain day number. The submit script
                        // parses that value with parseInt.
                        WriteLiteral(d);
                        __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                        // The value is given to OptionTagHelper.Value and also recorded as the
                        // tag's attribute. The surrounding select is plain markup, not a select
                        // tag helper, so today's day is chosen by the explicit selected attribute
                        // below and not by the helper.
                        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                        __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                        // A buffer opened and closed with nothing written yields empty content,
                        // which becomes the value of the selected attribute.
                        BeginWriteTagHelperAttribute();
                        __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                        // The selected attribute is written in minimized form (bare `selected`),
                        // and only on the option for today's day.
                        __tagHelperExecutionContext.AddHtmlAttribute("selected", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.Minimized);
                        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                        if (!__tagHelperExecutionContext.Output.IsContentModified)
                        {
                            await __tagHelperExecutionContext.SetOutputContentAsync();
                        }
                        Write(__tagHelperExecutionContext.Output);
                        // End has to follow each Begin inside the loop. Otherwise the next day's
                        // option would be attached to the previous option's context.
                        __tagHelperExecutionContext = __tagHelperScopeManager.End();
                        WriteLiteral("\r\n");
                    }
                    else
                    {
                        // Same as the today branch except for the selected attribute. If the
                        // option markup changes, both branches must be changed together.
                        WriteLiteral("                                                ");
                        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "0bb9a90da0587869a5b08bd7b65284ffcca1982fc4a5994f796f683b10f92cf935025", async() => {
                            WriteLiteral("Dia ");
                            Write(d);
                        }
                        );
                        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                        BeginWriteTagHelperAttribute();
                        WriteLiteral(d);
                        __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                        __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                        if (!__tagHelperExecutionContext.Output.IsContentModified)
                        {
                            await __tagHelperExecutionContext.SetOutputContentAsync();
                        }
                        Write(__tagHelperExecutionContext.Output);
                        __tagHelperExecutionContext = __tagHelperScopeManager.End();
                        WriteLiteral("\r\n");
                    }
                }

#nullable disable
                // The description input is required and is trimmed by the submit script.
                // Whitespace-only text passes the browser's required check but becomes empty after
                // trimming, so the script shows the required-fields toast.
                WriteLiteral(@"                                    </select>
                                </div>
                            </div>

                            <!-- Descrição -->
                            <div class=""col-md-8"">
                                <label class=""form-label"">
                                    Descrição *
                                    <i class=""bi bi-info-circle text-muted ms-1"" data-bs-toggle=""tooltip""
                                       title=""Nome para identificar esta transferência.""></i>
                                </label>
                                <input type=""text"" id=""desc"" class=""form-control"" placeholder=""Ex: Aporte CDB Mensal"" required />
                            </div>

                            <!-- Valor -->
                            <div class=""col-md-4"">
                                <label class=""form-label"">
                                    Valor *
                                    <i class=""bi bi-info-circle text-muted m");
                // min and step let the browser reject amounts below 0.01 before the submit event
                // fires. The script's own check only catches empty or zero values.
                WriteLiteral(@"s-1"" data-bs-toggle=""tooltip""
                                       title=""Valor monetário da transferência.""></i>
                                </label>
                                <div class=""input-group"">
                                    <span class=""input-group-text"">R$</span>
                                    <input type=""number"" id=""valor"" class=""form-control fw-bold money-mask""
                                           placeholder=""0,00"" step=""0.01"" min=""0.01""
                                           style=""font-size: 1.1rem; color: var(--text-primary);"" required />
                                </div>
                            </div>

                            <!-- Conta Origem (custom dropdown with bank logos) -->
                            <div class=""col-md-4"">
                                <label class=""form-label"">
                                    Conta Origem *
                                    <i class=""bi bi-info-circle text-muted ms-1"" data-bs-toggl");
                // data-bs-display="static" turns off Bootstrap's dynamic positioning, so the menu
                // opens directly below its button. The list's inline z-index of 9999 keeps it
                // above the sections that follow.
                WriteLiteral(@"e=""tooltip""
                                       title=""Conta de onde sairá o valor.""></i>
                                </label>
                                <div class=""dropdown w-100"">
                                    <button class=""btn btn-light w-100 text-start d-flex align-items-center justify-content-between""
                                            type=""button""
                                            id=""dropdownOrigemBtn""
                                            data-bs-toggle=""dropdown""
                                            aria-expanded=""false""
                                            data-bs-display=""static"">
                                        <span id=""dropdownOrigemSelectedContent"" class=""d-flex align-items-center"">
                                            <span class=""text-muted"">Selecione...</span>
                                        </span>
                                        <i class=""bi bi-chevron-down text-muted""></i>
            ");
                // The hidden inputs have ids but no name, so only the submit script reads them.
                // fixedTransferOwner starts at "0", which is what gets sent when no source account
                // is chosen.
                WriteLiteral(@"                        </button>
                                    <ul class=""dropdown-menu w-100 shadow-lg"" id=""dropdownOrigemList"" style=""max-height: 300px; overflow-y: auto; z-index: 9999;"">
                                    </ul>
                                </div>
                                <input type=""hidden"" id=""origemSelect"" />
                                <input type=""hidden"" id=""fixedTransferOwner"" value=""0"" />
                            </div>

                            <!-- Conta Destino (custom dropdown with bank logos) -->
                            <div class=""col-md-4"">
                                <label class=""form-label"">
                                    Conta Destino *
                                    <i class=""bi bi-info-circle text-muted ms-1"" data-bs-toggle=""tooltip""
                                       title=""Conta que receberá o valor.""></i>
                                </label>
                                <div class=""dropdown w-10");
                // The destination dropdown repeats the origin markup with Destino in every id.
                // initTransferDropdown builds its lookups as dropdown + type + List and dropdown +
                // type + SelectedContent, so both dropdowns must keep that naming exactly.
                WriteLiteral(@"0"">
                                    <button class=""btn btn-light w-100 text-start d-flex align-items-center justify-content-between""
                                            type=""button""
                                            id=""dropdownDestinoBtn""
                                            data-bs-toggle=""dropdown""
                                            aria-expanded=""false""
                                            data-bs-display=""static"">
                                        <span id=""dropdownDestinoSelectedContent"" class=""d-flex align-items-center"">
                                            <span class=""text-muted"">Selecione...</span>
                                        </span>
                                        <i class=""bi bi-chevron-down text-muted""></i>
                                    </button>
                                    <ul class=""dropdown-menu w-100 shadow-lg"" id=""dropdownDestinoList"" style=""max-height: 300px; overflow-y: auto; z-index: 9");
                // destinoSelect starts empty. Until a destination is picked, parseInt returns NaN
                // and the submit script stops at the required-fields toast.
                WriteLiteral(@"999;"">
                                    </ul>
                                </div>
                                <input type=""hidden"" id=""destinoSelect"" />
                            </div>

                        </div>
                    </div>

                    <!-- ── Section 2: Detalhes ── -->
                    <div class=""field-section"">
                        <div class=""field-section-title""><i class=""bi bi-sliders""></i> Detalhes</div>
                        <div class=""row g-3"">

                            <!-- Observação -->
                            <div class=""col-md-12"">
                                <label class=""form-label"">Observação</label>
                                <textarea id=""obs"" class=""form-control"" rows=""1"" placeholder=""Detalhes opcionais...""></textarea>
                            </div>

                            <!-- Recorrência (locked, matching Create.cshtml) -->
                            <div class=""col-md-6"">
                 ");
                // The switch is dimmed twice: by the wrapper's inline opacity and by the
                // .form-check-input:disabled rule. The not-allowed cursor is set on the wrapper,
                // so the whole box shows it.
                WriteLiteral(@"               <label class=""form-label d-block"">
                                    Recorrência
                                    <i class=""bi bi-info-circle text-muted ms-1"" data-bs-toggle=""tooltip""
                                       title=""Esta transferência será repetida mensalmente.""></i>
                                </label>
                                <div class=""form-check form-switch p-3 border rounded-3 d-flex align-items-center justify-content-between""
                                     style=""opacity: 0.7; cursor: not-allowed; background: var(--surface);"">
                                    <div>
                                        <label class=""form-check-label fw-bold mt-0"" style=""color: var(--text-primary);"">Transferência Fixa</label>
                                        <div class=""small"" style=""font-size: 0.75rem; color: var(--text-secondary);"">Repetir todo mês</div>
                                    </div>
                                    <input class=");
                // The recurrence switch is disabled and only informs the user. Disabled inputs are
                // not submitted, and the script never reads this one.
                WriteLiteral(@"""form-check-input ms-2"" type=""checkbox"" role=""switch""
                                           style=""width: 3rem; height: 1.5rem;"" checked disabled />
                                </div>

                                <div class=""mt-2"">
                                    <label class=""form-label small fw-bold"">
                                        Data Final *
                                        <i class=""bi bi-question-circle ms-1"" data-bs-toggle=""tooltip""
                                           title=""Até quando esta transferência se repete (Obrigatório).""></i>
                                    </label>
");
#nullable restore
                                    // input type=date only accepts a yyyy-MM-dd value; any other
                                    // format leaves the field empty. The default end is one year
                                    // from the server's clock, and AddYears turns 29 February into
                                    // 28 February.
                                    var defaultEnd = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd");

#line default
#line hidden
#nullable disable
                // In new mode mzkBuildFt moves only this input into mzkSlotFinal. Its label stays
                // behind in the hidden classic section, and the shell shows its own "Repete até"
                // label instead.
                WriteLiteral("                                    <input type=\"date\" id=\"dataFim\" class=\"form-control form-control-sm\"");
                BeginWriteAttribute("value", "\r\n                                           value=\"", 28008, "\"", 28073, 1);
#nullable restore
// The date string is HTML-encoded on write, which leaves a yyyy-MM-dd value unchanged.
WriteAttributeValue("", 28060, defaultEnd, 28060, 13, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // Confirm is the form's only submit button, so pressing it, or Enter in a text
                // input, fires the submit listener after the browser's required checks. Cancel is
                // a plain link and skips validation entirely.
                WriteLiteral(@" required />
                                </div>
                            </div>
                        </div>
                    </div>

                    <!-- Footer Buttons (matching Create.cshtml style) -->
                    <div class=""action-footer d-flex gap-2 justify-content-end"">
                        <a href=""/Movimentacoes/FixedExpenses"" class=""btn btn-outline-secondary px-4"" title=""Cancelar e voltar para Despesas Fixas"">
                            <i class=""bi bi-x-circle me-1""></i> Cancelar
                        </a>
                        <button type=""submit"" class=""btn btn-gradient-transfer"" title=""Confirmar a materialização desta transferência"">
                            <i class=""bi bi-check-lg me-1""></i> Confirmar
                        </button>
                    </div>
                ");
            }
            );
            // The FormTagHelper is attached after the body lambda has been registered and before
            // RunAsync, so it processes the form together with the content the lambda writes.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            // RenderAtEndOfFormTagHelper lets content registered for the end of the form be
            // written just before the closing form tag.
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // Adds the id formNewFixedTransfer as a plain HTML attribute, taken from the shared
            // static attribute instance.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Emits the whole form, including everything the body lambda wrote. End then returns
            // the scope to the top level for the toast markup.
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The toast starts with no colour class; showToast replaces className on every call
            // and adds bg-success or bg-danger. It sits outside the form and the card, so none of
            // the new-mode hiding rules reach it.
            WriteLiteral("\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n<!-- Toast -->\r\n<div class=\"position-fixed bottom-0 end-0 p-3\" style=\"z-index:9999\">\r\n    <div id=\"toastMsg\" class=\"toast align-items-center text-white border-0 rounded-3\" role=\"alert\">\r\n        <div class=\"d-flex\">\r\n            <div class=\"toast-body\" id=\"toastBody\"></div>\r\n            <button type=\"button\" class=\"btn-close btn-close-white me-2 m-auto\" data-bs-dismiss=\"toast\"></button>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n");
            // The layout has to render the "Scripts" section. A defined section that is never
            // rendered makes Razor throw when the page renders.
            DefineSection("Scripts", async() => {
                // The script looks up elements such as formNewFixedTransfer and dueDaySelect as
                // soon as it runs, so the layout has to render this section after the page body
                // markup.
                WriteLiteral(@"
<script>
    // Serialize Contas with Banco for dropdown rendering (matching Transferencia.cshtml pattern)
    const contas = ");
#nullable restore
               Write(Html.Raw(JsonSerializer.Serialize(contas, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })));

#line default
#line hidden
#nullable disable
                // computeDueDateTrf moves to next month when the chosen day is before today in the
                // browser's clock. It rolls December into January of the next year. It clamps to
                // the month's last day, because new Date(year, month + 1, 0) is day 0 of the
                // following month. Example: on the 20th, day 10 gives the 10th of next month. On
                // 20 December, day 3 gives 3 January of the next year. Day 31 in February gives
                // the 28th or 29th. The clamp only affects the tooltip; the raw day is what gets
                // submitted.
                WriteLiteral(@";

    // Tooltips
    window.addEventListener('load', function () {
        document.querySelectorAll('[data-bs-toggle=""tooltip""]').forEach(function(el) {
            if (typeof bootstrap !== 'undefined') new bootstrap.Tooltip(el);
        });
        // Set initial due date tooltip
        updateDueDateTooltip();
    });

    // Dia do Vencimento → tooltip ""Primeiro vencimento: dd/mm/yyyy""
    function computeDueDateTrf(day) {
        const today = new Date();
        let year = today.getFullYear(), month = today.getMonth();
        const dayN = parseInt(day, 10);
        if (dayN < today.getDate()) { month += 1; if (month > 11) { month = 0; year++; } }
        const clamped = Math.min(dayN, new Date(year, month + 1, 0).getDate());
        const mm = String(month + 1).padStart(2, '0'), dd = String(clamped).padStart(2, '0');
        return `${year}-${mm}-${dd}`;
    }

    function updateDueDateTooltip() {
        const v = parseInt(document.getElementById('dueDaySelect')?.value, 10);
        ");
                // updateDueDateTooltip ignores NaN and days outside 1 to 31. It disposes the
                // current Bootstrap tooltip before setting the new title, because a live tooltip
                // keeps showing the title it captured when it was created. escHtml maps null and
                // undefined to '' and escapes the five HTML-sensitive characters. Every account
                // field put into markup or attributes goes through it.
                WriteLiteral(@"if (!v || v < 1 || v > 31) return;
        const iso = computeDueDateTrf(v);
        const [y, m, d] = iso.split('-');
        const tip = `Primeiro vencimento: ${d}/${m}/${y}`;
        const el = document.getElementById('dueDaySelect');
        if (!el) return;
        // Dispose existing tooltip if any
        const existing = bootstrap.Tooltip.getInstance(el);
        if (existing) existing.dispose();
        el.setAttribute('data-bs-toggle', 'tooltip');
        el.setAttribute('data-bs-placement', 'bottom');
        el.setAttribute('title', tip);
        new bootstrap.Tooltip(el);
    }
    document.getElementById('dueDaySelect')?.addEventListener('change', updateDueDateTooltip);

    function escHtml(s) {
        return String(s ?? '').replace(/[&<>""']/g, ch => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '""': '&quot;', ""'"": '&#39;' })[ch]);
    }

    // ── Custom Dropdowns with Bank Logos (matching Transferencia.cshtml) ──
    function initTransferDropdown(type) {
        const list = document.getElementById(`dropdown${type}List`);
        const btn = document.getElementById(`dropdown${type}SelectedContent`);
        if (!list || !btn) return");
                // Icons come from banco.logoUrl first. Failing that, bancoIcone is used as-is when
                // it is already a data: URL, or is prefixed as base64 PNG when it is not.
                // data-owner holds ownerUsuarioId only for shared accounts and 0 otherwise. The
                // click listener is attached to the list itself, and list.innerHTML = '' does not
                // remove it. Call this once per type, or each click will run the handler once per
                // call.
                WriteLiteral(@";

        list.innerHTML = '';
        if (contas && contas.length > 0) {
            contas.forEach(c => {
                let iconSrc = '';
                if (c.banco) {
                    if (c.banco.logoUrl) iconSrc = c.banco.logoUrl;
                    else if (c.banco.bancoIcone) iconSrc = c.banco.bancoIcone.startsWith('data:') ? c.banco.bancoIcone : `data:image/png;base64,${c.banco.bancoIcone}`;
                }

                const iconHtml = iconSrc
                    ? `<img src=""${escHtml(iconSrc)}"" class=""me-2 rounded-circle border"" style=""width: 24px; height: 24px; object-fit: contain; background: #fff;"">`
                    : '<div class=""me-2 rounded-circle bg-light border d-flex align-items-center justify-content-center"" style=""width: 24px; height: 24px;""><i class=""bi bi-wallet2 text-secondary"" style=""font-size: 0.8rem;""></i></div>';

                const bankName = c.isShared && c.ownerNome
                    ? `<small class=""text-muted"" style=""font-size:0.72rem;""><span clas");
                // The owner badge and name show only for shared accounts that have an ownerNome.
                // Other accounts show just the bank name, or nothing.
                WriteLiteral(@"s=""badge bg-primary-subtle text-primary me-1"" style=""font-size:.58rem;"">compartilhada</span>de ${escHtml(c.ownerNome)}${c.banco && c.banco.bancoNome ? ' · ' + escHtml(c.banco.bancoNome) : ''}</small>`
                    : (c.banco && c.banco.bancoNome ? `<small class=""text-muted"" style=""font-size: 0.75rem;"">${escHtml(c.banco.bancoNome)}</small>` : '');

                const item = document.createElement('li');
                item.innerHTML = `
                    <button class=""dropdown-item dropdown-item-conta d-flex align-items-center py-2 px-3""
                            type=""button""
                            data-id=""${escHtml(c.contaId)}""
                            data-name=""${escHtml(c.contaDes)}""
                            data-owner=""${c.isShared && c.ownerUsuarioId ? c.ownerUsuarioId : 0}""
                            data-owner-nome=""${escHtml(c.ownerNome || '')}""
                            data-icon-src=""${escHtml(iconSrc)}"">
                        ${iconHtml}
                        <div class=""d-flex flex-column"">
                   ");
                // The account name is escaped once for the visible span and once for data-name.
                // The click handler reads data-name back already decoded by the browser, then
                // escapes it again when it writes the button label.
                WriteLiteral(@"         <span class=""fw-medium"">${escHtml(c.contaDes)}</span>
                            ${bankName}
                        </div>
                    </button>
                `;
                list.appendChild(item);
            });
        } else {
            list.innerHTML = '<li><div class=""dropdown-item text-muted disabled"">Nenhuma conta encontrada</div></li>';
        }

        // Click handler
        list.addEventListener('click', function(e) {
            const item = e.target.closest('.dropdown-item-conta');
            if (!item) return;
            const id = item.dataset.id;
            const name = item.dataset.name;
            const owner = item.dataset.owner || '0';
            const ownerNome = item.dataset.ownerNome || '';
            const iconSrc = item.dataset.iconSrc;

            const iconHtml = iconSrc
                ? `<img src=""${escHtml(iconSrc)}"" class=""me-2 rounded-circle border"" style=""width: 24px; height: 24px; object-fit: contain; background: #fff;"">`
           ");
                // The hidden input id is built as type.toLowerCase() + 'Select', so the ids
                // origemSelect and destinoSelect must keep that pattern. Only the source account
                // sets fixedTransferOwner, so the transfer's owner follows the source account. The
                // "de ..." line appears only when the owner parses to a non-zero id and a name
                // exists.
                WriteLiteral(@"     : '<div class=""me-2 rounded-circle bg-light border d-flex align-items-center justify-content-center"" style=""width: 24px; height: 24px;""><i class=""bi bi-wallet2 text-secondary"" style=""font-size: 0.8rem;""></i></div>';

            document.getElementById(`${type.toLowerCase()}Select`).value = id;
            // Conta Compartilhada: dono da transferência fixa segue a ORIGEM (ContaId composto).
            if (type === 'Origem') { const ow = document.getElementById('fixedTransferOwner'); if (ow) ow.value = owner; }
            btn.innerHTML = `<div class=""d-flex align-items-center"" style=""min-width:0;"">${iconHtml}<div class=""d-flex flex-column"" style=""min-width:0;""><span class=""fw-medium text-dark text-truncate"">${escHtml(name)}</span>${(parseInt(owner)||0) && ownerNome ? `<small class=""text-muted text-truncate"" style=""font-size:0.72rem;"">de ${escHtml(ownerNome)}</small>` : ''}</div></div>`;
        });
    }

    // Initialize both dropdowns
    initTransferDropdown('Origem');
    initTransferDropdown('Destino');
");
                // mzkBuildFt runs as soon as the script executes. It does nothing without the
                // #mzkFtShell element or jQuery. append re-parents the existing nodes instead of
                // copying them, so ids, values and listeners survive the move into the slots. It
                // must run after both dropdowns are initialised, because chips look up the items
                // those calls create. The amount slot takes the #valor_display group when a money
                // mask created one. The note card is hidden when #obs could not be moved.
                WriteLiteral(@"
    // ═══ Kit (Novo Visual): monta a casca — realoca controles + chips origem/destino ═══
    (function mzkBuildFt() {
        if (!document.getElementById('mzkFtShell') || typeof $ === 'undefined') return;
        const esc = s => $('<i>').text(s || '').html();
        const move = (sel, slot) => { const $e = $(sel), $s = $('#' + slot); if ($e.length && $s.length) $s.append($e); };
        move($('#valor_display').length ? $('#valor_display').closest('.input-group') : $('#valor').closest('.input-group'), 'mzkSlotValor');
        move($('#dueDaySelect').closest('.input-group'), 'mzkSlotDue');
        move('#dataFim', 'mzkSlotFinal');
        move('#desc', 'mzkSlotDesc');
        move('#obs', 'mzkSlotObs');
        if (!$('#mzkSlotObs').children().length) $('#mzkFtMoreCard').addClass('d-none');

        function buildGrid(slot, type) {
            const wrap = document.getElementById(slot); if (!wrap || typeof contas === 'undefined') return;
            wrap.innerHTML = '';
            const");
                // Chips list only accounts that are not deleted, plus the currently selected one.
                // The loose == is needed because the hidden input value is a string and contaId is
                // a number. For example, "12" == 12 keeps account 12 visible even if it is
                // archived.
                WriteLiteral(@" _sel = document.getElementById(type.toLowerCase() + 'Select') ? document.getElementById(type.toLowerCase() + 'Select').value : '';
            // Regra: só contas ativas (IsDeleted==false); mantém a selecionada mesmo se arquivada.
            contas.filter(c => !c.isDeleted || c.contaId == _sel).forEach(c => {
                let logo = '';
                if (c.banco) { const src = c.banco.logoUrl ? c.banco.logoUrl : (c.banco.bancoIcone ? (c.banco.bancoIcone.startsWith('data:') ? c.banco.bancoIcone : 'data:image/png;base64,' + c.banco.bancoIcone) : ''); if (src) logo = `<span class=""logo""><img src=""${esc(src)}"" alt=""""></span>`; }
                if (!logo) logo = `<span class=""logo"" style=""background:#64748b"">${esc((c.contaDes || '?').charAt(0).toUpperCase())}</span>`;
                const el = document.createElement('span');
                el.className = 'mzk-chip'; el.dataset.id = c.contaId;
                el.innerHTML = logo + `<span class=""nm"">${esc(c.contaDes)}</span>` + (c.isShared ? ' <i class=");
                // A chip does not set any values itself. It clicks the matching classic dropdown
                // item so the hidden id, the owner and the button label are all set by one
                // handler. That works because the classic list is built from every account,
                // including deleted ones, and .click() fires even while that list is hidden by
                // CSS. Only one chip per grid carries the 'on' class.
                WriteLiteral(@"""bi bi-people"" style=""font-size:.7rem;""></i>' : '');
                el.onclick = () => {
                    const real = document.querySelector(`#dropdown${type}List .dropdown-item-conta[data-id='${c.contaId}']`);
                    if (real) real.click();   // reaproveita handler clássico (set hidden + owner + display)
                    wrap.querySelectorAll('.mzk-chip').forEach(x => x.classList.remove('on'));
                    el.classList.add('on');
                };
                wrap.appendChild(el);
            });
        }
        buildGrid('mzkChipsOrigem', 'Origem');
        buildGrid('mzkChipsDestino', 'Destino');

        const mt = document.getElementById('mzkFtMoreToggle');
        if (mt) mt.addEventListener('click', () => { mt.classList.toggle('open'); document.getElementById('mzkFtMoreBody').classList.toggle('show'); });
    })();

    function showToast(msg, success) {
        const el = document.getElementById('toastMsg');
        if (!el) return;
        el.cl");
                // The submit handler calls preventDefault, so the form never posts natively and
                // its inputs need no name attributes; everything goes out as JSON through fetch.
                // If a money mask has put a hidden input directly after #valor, the amount is read
                // from that input; otherwise it is read from #valor. Because of the required
                // attributes on desc, valor and dataFim, the browser blocks the submit event until
                // those fields are filled.
                WriteLiteral(@"assName = 'toast align-items-center text-white border-0 rounded-3 ' + (success ? 'bg-success' : 'bg-danger');
        document.getElementById('toastBody').textContent = msg;
        if (typeof bootstrap !== 'undefined')
            bootstrap.Toast.getOrCreateInstance(el, { delay: 3500 }).show();
    }

    document.getElementById('formNewFixedTransfer').addEventListener('submit', async function (e) {
        e.preventDefault();

        const desc     = document.getElementById('desc').value.trim();
        // Parse money-mask value
        const valorEl  = document.getElementById('valor');
        const hiddenVal = valorEl?.nextElementSibling;
        const valor    = hiddenVal && hiddenVal.type === 'hidden' ? parseFloat(hiddenVal.value) : parseFloat(valorEl.value);
        const origemId = parseInt(document.getElementById('origemSelect').value);
        const destId   = parseInt(document.getElementById('destinoSelect').value);
        const dia      = parseInt(document.getElementById('dueDayS");
                // Checks run in this order: required fields, then same account, then day range.
                // parseInt or parseFloat of an empty field gives NaN and a zero amount gives 0;
                // both are falsy, so they get the "required" message rather than a later one.
                // dataFim is not checked here, and an empty value is sent as null. The token goes
                // in the RequestVerificationToken header, which is ASP.NET Core antiforgery's
                // default header name for JSON posts. It comes from the first element named
                // __RequestVerificationToken.
                WriteLiteral(@"elect').value);
        const dataFim  = document.getElementById('dataFim').value;
        const obs      = document.getElementById('obs').value.trim();

        if (!desc || !valor || !origemId || !destId || !dia) {
            showToast('Preencha todos os campos obrigatórios.', false); return;
        }
        if (origemId === destId) {
            showToast('Conta origem e destino não podem ser iguais.', false); return;
        }
        if (dia < 1 || dia > 31) {
            showToast('Dia do vencimento deve estar entre 1 e 31.', false); return;
        }

        const token = document.querySelector('[name=__RequestVerificationToken]').value;

        const ownerUsuarioId = parseInt(document.getElementById('fixedTransferOwner')?.value || '0') || 0;
        const payload = {
            descricao:      desc,
            valor:          valor,
            contaOrigemId:  origemId,
            contaDestinoId: destId,
            diaVencimento:  dia,
            dataFim:        dataFi");
                // resp.json() throws when the response body is not JSON, such as an HTML error
                // page, so that case reaches the catch and shows the connection message. The
                // redirect waits 1500 ms so the success toast is visible before the page leaves.
                // Empty dataFim and obs are sent as null, never as "".
                WriteLiteral(@"m || null,
            observacao:     obs || null,
            ownerUsuarioId: ownerUsuarioId
        };

        try {
            const resp = await fetch('/Movimentacoes/CreateFixedTransfer', {
                method: 'POST',
                headers: { 'Content-Type': 'application/json', 'RequestVerificationToken': token },
                body: JSON.stringify(payload)
            });
            const data = await resp.json();
            if (data.success) {
                showToast('Transferência fixa criada com sucesso!', true);
                setTimeout(() => window.location.href = '/Movimentacoes/FixedExpenses', 1500);
            } else {
                showToast(data.message || 'Erro ao criar.', false);
            }
        } catch {
            showToast('Erro de conexão.', false);
        }
    });
</script>
");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked RazorInject are set on the page before ExecuteAsync runs. The default!
        /// initializer only satisfies nullable analysis, so each property is null until that
        /// injection has happened.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Html provides AntiForgeryToken and Raw, which the body and the Scripts section use to
        /// emit the token field, the selected attribute and the serialized account list.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
