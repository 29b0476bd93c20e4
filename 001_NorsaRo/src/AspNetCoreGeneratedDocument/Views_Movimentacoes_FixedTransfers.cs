/*
 * Renders the page for registering a transfer that repeats every month between two accounts, along
 * with the script that submits it. ExecuteAsync writes the styles, a header with an optional error
 * alert, and three tab-like links that carry an embed flag in their query string. It then writes a
 * form whose due day, description, amount, account pickers and end date are read by id in the
 * script. The accounts from ViewBag.Contas are serialized into the Scripts section, where they
 * fill both dropdowns. On submit, the script blocks the normal post, validates the fields and
 * posts JSON with the antiforgery token to /Movimentacoes/CreateFixedTransfer.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    /// <summary>
    /// Registers the page under the view path /Views/Movimentacoes/FixedTransfers.cshtml, so the
    /// view engine finds it when an action renders that view name.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Movimentacoes/FixedTransfers.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Movimentacoes_FixedTransfers : Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        /// <summary>
        /// Static id attribute for the form element. The submit script calls
        /// getElementById('formNewFixedTransfer'), so changing this value without changing the
        /// script leaves the form posting normally, with none of its unnamed fields.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("formNewFixedTransfer"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the context of the tag helper element being rendered right now. It is reassigned
        /// by each scope-manager Begin and restored by End, so the form's context comes back after
        /// every nested option element finishes.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Runs every tag helper added to the current execution context. One runner is reused for
        /// the form and for all 31 option elements.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Receives the text captured between BeginWriteTagHelperAttribute and
        /// EndWriteTagHelperAttribute, for example the day number that becomes an option's value.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Backing field for the lazily built scope manager. It is null until the first tag helper
        /// element is rendered.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Builds the scope manager on first use and reuses it afterwards. It pairs
        /// StartTagHelperWritingScope and EndTagHelperWritingScope so each tag helper body is
        /// written into a buffer instead of straight to the response.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // Creates the manager once per page instance. Later calls return the same object,
                // so Begin and End calls nest on a single stack.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Form tag helper for the formNewFixedTransfer element. It is created once, after the
        /// form's body lambda is registered.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        /// <summary>
        /// Companion helper added to the same form element as FormTagHelper; both run together in
        /// the form's execution context.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        /// <summary>
        /// Option tag helper slot. It is overwritten with a fresh instance for every day option in
        /// the loop, so it only ever refers to the last option built.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page in document order: styles, header, optional alert, navigation
        /// links, the form through the form tag helper, a toast container, and finally the Scripts
        /// section handed to the layout.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Set before any markup so the layout can read the same title, and so the page heading
            // can write it again further down.
            ViewData["Title"] = "Nova Transferência Fixa";
            #nullable restore
#line 233 "Views/Movimentacoes/FixedTransfers.cshtml"
  
    // Falls back to an empty list when ViewBag.Contas is missing or holds some other type, because
    // the as cast yields null in both cases. The script therefore receives [] and shows the
    // no-accounts message instead of failing on null.
    var contas = ViewBag.Contas as List<NorsaRo.Web.Models.DTOs.ContaDTO> ?? new List<NorsaRo.Web.Models.DTOs.ContaDTO>();

#line default
#line hidden
#nullable disable
            // Page styles. The :root variables give light values, and the [data-bs-theme="dark"]
            // block overrides the same variable names, so components that use var(--surface) or
            // var(--text-primary) switch theme without their own dark rules.
            WriteLiteral("\r\n<style>\r\n    :root {\r\n        --glass-bg: rgba(255, 255, 255, 0.97);\r\n        --glass-border: 1px solid rgba(255, 255, 255, 0.5);\r\n        --glass-shadow: 0 8px 32px 0 rgba(31, 38, 135, 0.07);\r\n        --accent-purple: #667eea;\r\n        --surface: #f8f9fb;\r\n        --text-primary: #1e293b;\r\n        --text-secondary: #64748b;\r\n        --border-subtle: #e2e8f0;\r\n        --transfer-gradient: linear-gradient(135deg, #667eea 0%, #5a52d5 100%);\r\n    }\r\n\r\n    /* ── Dark mode ── */\r\n    [data-bs-theme=\"dark\"] {\r\n        --glass-bg: rgba(30, 33, 43, 0.92);\r\n        --glass-border: 1px solid rgba(255, 255, 255, 0.08);\r\n        --surface: #242938;\r\n        --border-subtle: rgba(255, 255, 255, 0.08);\r\n        --text-primary: #e7e9ee;\r\n        --text-secondary: #8b97a8;\r\n    }\r\n    [data-bs-theme=\"dark\"] body { background-color: #0f1117; }\r\n    [data-bs-theme=\"dark\"] .field-section { background: #242938; border-color: rgba(255,255,255,.08); }\r\n    [data-bs-theme=\"dark\"] .field-section-title::after { background: rgba(255");
            // Continues the stylesheet text. The pieces are written back to back, so a split
            // inside a CSS value such as the rgba above has no effect on the output.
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
            // Base input and card styles. Controls take their border and text colors from the
            // variables, so the dark overrides above reach them too.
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
            // Input-group rules remove the left border and left radius of the control next to the
            // icon span, so the two read as a single rounded box.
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
            // The ::after rule draws the thin divider line that fills the rest of each section
            // title row after its icon and text.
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
            // Truncation for dropdown items needs both the min-width on the flex column and the
            // nowrap/ellipsis on its span and small; long account or bank names otherwise widen
            // the menu.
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
            // The active-trf class, written onto the third navigation link only, gives that link
            // the gradient background; the hover rule excludes it so the active tab keeps its
            // look.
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
            // Footer and disabled-switch styles. The 0.7 opacity matches the inline opacity on the
            // recurrence box, so the locked toggle looks inactive on both its own element and its
            // container.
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
            // Below 768px width, the segmented control stacks its three links vertically at full
            // width, and paddings and radii shrink for cards, inputs and sections.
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
            // Mobile footer buttons stack at full width. After the style block, the page header
            // starts with the heading that prints the title set at the top of the method.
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
</style>

<div class=""container-fluid px-4 py-4"">

    <!-- Header (no breadcrumb, matching Create.cshtml) -->
    <div class=""d-flex justify-content-between align-items-center mb-3"">
        <div class=""d-flex align-items-center gap-3"">
            <div class=""rounded-circle d-flex align-items-center justify-content-center flex-shrink-0""
                 style=""width: 52px; height: 52px; background: rgba(102,126,234,0.1);"">
                <i class=""bi bi-arrow-left-right"" style=""font-size: 1.6rem; color: #667eea;""></i>
            </div>
            <div>
                <h2 class=""fw-bold mb-0"" style=""color: var(--text-primary); font-size: 1.45rem;"">
                    ");
#nullable restore
#line 426 "Views/Movimentacoes/FixedTransfers.cshtml"
               // Write HTML-encodes the title, so any markup in ViewData["Title"] is shown as
               // text.
               Write(ViewData["Title"]);

#line default
#line hidden
#nullable disable
            // The Voltar link returns to /Movimentacoes/FixedExpenses, the same page the script
            // redirects to after a successful save.
            WriteLiteral(@"
                </h2>
                <p class=""mb-0 small"" style=""color: var(--text-secondary);"">
                    Registre uma transferência recorrente — será lançada todo mês automaticamente
                </p>
            </div>
        </div>
        <a href=""/Movimentacoes/FixedExpenses"" class=""btn btn-outline-secondary rounded-3 px-3"">
            <i class=""bi bi-arrow-left me-1""></i> Voltar
        </a>
    </div>

");
#nullable restore
#line 436 "Views/Movimentacoes/FixedTransfers.cshtml"
     // The danger alert appears only when the controller put a non-null ViewBag.Error; otherwise
     // nothing is written for it.
     if (ViewBag.Error != null)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"alert alert-danger rounded-4 border-0\">\r\n            <i class=\"bi bi-exclamation-triangle me-2\"></i>");
#nullable restore
#line 438 "Views/Movimentacoes/FixedTransfers.cshtml"
                                                     // The error value goes through Write, so a string
                                                     // message is HTML-encoded rather than inserted as
                                                     // markup.
                                                     Write(ViewBag.Error);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n        </div>\r\n");
#nullable restore
#line 440 "Views/Movimentacoes/FixedTransfers.cshtml"
    }

#line default
#line hidden
#nullable disable
            // Opens the centered card column that holds the navigation links and the form.
            WriteLiteral("\r\n    <div class=\"row justify-content-center\">\r\n        <div class=\"col-lg-8\">\r\n\r\n            <div class=\"glass-card p-4\">\r\n\r\n                <!-- Segmented control -->\r\n");
#nullable restore
#line 449 "Views/Movimentacoes/FixedTransfers.cshtml"
                 // Evaluates to "&embed=1" only when the request's embed query value equals "1",
                 // and to an empty string otherwise, including when the key is absent. It starts
                 // with & because it is appended to URLs that already have a query string.
                 var embedCtx = this.Context.Request.Query["embed"] == "1" ? "&embed=1" : "";

#line default
#line hidden
#nullable disable
            WriteLiteral("                <div class=\"d-flex justify-content-center mb-3\">\r\n                    <div class=\"segmented-control shadow-sm\">\r\n                        <a");
            // Builds the first link's href from two parts: the fixed URL and embedCtx. The final
            // argument 2 is that part count.
            BeginWriteAttribute("href", " href=\"", 10849, "\"", 10959, 2);
            // The link labeled DESPESA FIXA points at the Create page with tipo=S, marks the
            // fromFixedExpenses flag, and passes an encoded returnUrl back to FixedExpenses.
            WriteAttributeValue("", 10856, "/Movimentacoes/Create?tipo=S&fromFixedExpenses=True&returnUrl=%2FMovimentacoes%2FFixedExpenses", 10856, 94, true);
#nullable restore
#line 452 "Views/Movimentacoes/FixedTransfers.cshtml"
// The false flag marks this part as non-literal, so embedCtx is HTML-encoded when written. With
// embed=1 the href ends in &embed=1, and without it the href is just the fixed URL.
WriteAttributeValue("", 10950, embedCtx, 10950, 9, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                            <i class=\"bi bi-arrow-down-circle me-2\"></i>DESPESA FIXA\r\n                        </a>\r\n                        <a");
            BeginWriteAttribute("href", " href=\"", 11105, "\"", 11215, 2);
            // Same pattern for the RECEITA FIXA link, which differs from the first one only by
            // tipo=E.
            WriteAttributeValue("", 11112, "/Movimentacoes/Create?tipo=E&fromFixedExpenses=True&returnUrl=%2FMovimentacoes%2FFixedExpenses", 11112, 94, true);
#nullable restore
#line 455 "Views/Movimentacoes/FixedTransfers.cshtml"
WriteAttributeValue("", 11206, embedCtx, 11206, 9, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                            <i class=\"bi bi-arrow-up-circle me-2\"></i>RECEITA FIXA\r\n                        </a>\r\n                        <a");
            BeginWriteAttribute("href", " href=\"", 11359, "\"", 11453, 2);
            // The link to this same page has no query string of its own, so the embed flag is
            // added below with ? instead of & .
            WriteAttributeValue("", 11366, "/Movimentacoes/FixedTransfers", 11366, 29, true);
#nullable restore
#line 458 "Views/Movimentacoes/FixedTransfers.cshtml"
// Repeats the embed test inline, yielding "?embed=1" or an empty string, so reloading this tab
// inside an embedded view keeps the flag.
WriteAttributeValue("", 11395, this.Context.Request.Query["embed"] == "1" ? "?embed=1" : "", 11395, 58, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // Only this third link is written with the active-trf class, marking the current page
            // as the selected tab.
            WriteLiteral(" class=\"active-trf\">\r\n                            <i class=\"bi bi-arrow-left-right me-2\"></i>TRANSFERÊNCIA FIXA\r\n                        </a>\r\n                    </div>\r\n                </div>\r\n\r\n                ");
            // Starts the form element. The lambda holds the form body and runs when the tag helper
            // output asks for its content, which happens after the helpers are added further down.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "c5529bf4c0526aa2238b112f1c995903310fe92d4ec6f0c8263a5cbc595c0c6919488", async() => {
                WriteLiteral(@"
                    ");
#nullable restore
#line 464 "Views/Movimentacoes/FixedTransfers.cshtml"
               // Writes the hidden __RequestVerificationToken input. The submit script finds it by
               // that name and sends its value in the RequestVerificationToken header; without it,
               // querySelector returns null and reading .value throws before the request is made.
               Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
                // First section: due day, description, amount and both account pickers. None of
                // these controls has a name attribute; the script reads each one by id.
                WriteLiteral(@"

                    <!-- ── Section 1: Dados Principais ── -->
                    <div class=""field-section"">
                        <div class=""field-section-title""><i class=""bi bi-pencil-square""></i> Dados Principais</div>
                        <div class=""row g-3"">

                            <!-- Dia do Vencimento (select, matching Create.cshtml) -->
                            <div class=""col-md-4"">
                                <label class=""form-label"">
                                    Dia do Vencimento *
                                    <i class=""bi bi-info-circle text-muted ms-1"" data-bs-toggle=""tooltip""
                                       title=""Dia do mês em que ocorre. Se o dia já passou, o próximo vencimento será no mês seguinte.""></i>
                                </label>
                                <div class=""input-group"">
                                    <span cl");
                // The dueDaySelect id is shared by the tooltip code, the change listener and the
                // submit handler.
                WriteLiteral("ass=\"input-group-text\"><i class=\"bi bi-calendar-day\"></i></span>\r\n                                    <select id=\"dueDaySelect\" class=\"form-select fw-bold\" style=\"font-size: 1.05rem;\">\r\n");
#nullable restore
#line 480 "Views/Movimentacoes/FixedTransfers.cshtml"
                                            // Offers days 1 to 31 for every month. In shorter
                                            // months, computeDueDateTrf clamps the first due date:
                                            // day 31 in a 30-day month becomes the 30th.
                                            for (int d = 1; d <= 31; d++)
                                            {
                                                

#line default
#line hidden
#nullable disable
#nullable restore
#line 483 "Views/Movimentacoes/FixedTransfers.cshtml"
                                                 // The preselected day comes from the server's clock
                                                 // through DateTime.Now, while the tooltip script
                                                 // computes the due date from the browser's date.
                                                 // Near midnight across time zones the two can name
                                                 // different days.
                                                 if (d == DateTime.Now.Day)
                                                {

#line default
#line hidden
#nullable disable
                WriteLiteral("                                                ");
                // Opens an option element for the current day. Its body writes "Dia " followed by
                // the number, for example "Dia 7".
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "c5529bf4c0526aa2238b112f1c995903310fe92d4ec6f0c8263a5cbc595c0c6921751", async() => {
                    WriteLiteral("Dia ");
#nullable restore
#line 485 "Views/Movimentacoes/FixedTransfers.cshtml"
                                                                    Write(d);

#line default
#line hidden
#nullable disable
                }
                );
                // A new OptionTagHelper instance is created for each option and added to that
                // option's own execution context.
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                // Captures d as text for the option's value: for d = 7, the buffer ends up holding
                // "7".
                BeginWriteTagHelperAttribute();
#nullable restore
#line 485 "Views/Movimentacoes/FixedTransfers.cshtml"
                                  WriteLiteral(d);

#line default
#line hidden
#nullable disable
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                // The captured text becomes the helper's Value and the element's value attribute;
                // the submit handler later parses it with parseInt.
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                // An empty capture followed by a Minimized style writes a bare selected attribute
                // with no value, which marks today's day as the initial choice.
                BeginWriteTagHelperAttribute();
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __tagHelperExecutionContext.AddHtmlAttribute("selected", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.Minimized);
                // Runs the option helper. If it did not replace the content, SetOutputContentAsync
                // executes the body lambda so the "Dia N" text is produced.
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                // End pops this option's context and restores the form's, which the form helper
                // needs when it runs after the loop.
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n");
#nullable restore
#line 486 "Views/Movimentacoes/FixedTransfers.cshtml"
                                                }
                                                else
                                                {

#line default
#line hidden
#nullable disable
                WriteLiteral("                                                ");
                // Every other day goes through the same option steps, minus the selected
                // attribute.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "c5529bf4c0526aa2238b112f1c995903310fe92d4ec6f0c8263a5cbc595c0c6924490", async() => {
                    WriteLiteral("Dia ");
#nullable restore
#line 488 "Views/Movimentacoes/FixedTransfers.cshtml"
                                                                    Write(d);

#line default
#line hidden
#nullable disable
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                BeginWriteTagHelperAttribute();
#nullable restore
#line 488 "Views/Movimentacoes/FixedTransfers.cshtml"
                                  WriteLiteral(d);

#line default
#line hidden
#nullable disable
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
#nullable restore
#line 489 "Views/Movimentacoes/FixedTransfers.cshtml"
                                                }
                                            }

#line default
#line hidden
#nullable disable
                // Description and amount inputs. The required attributes add browser checks, and
                // the script also rejects an empty trimmed description.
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
                                    <i class=""bi bi-info-circle text-muted ms-1"" data-bs-toggle=""tooltip""
                        ");
                // The amount input allows steps of 0.01 with a minimum of 0.01. The script first
                // looks for a hidden input right after it, which a money-mask script may insert,
                // and otherwise parses this input's own value.
                WriteLiteral(@"               title=""Valor monetário da transferência.""></i>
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
                                    <i class=""bi bi-info-circle text-muted ms-1"" data-bs-toggle=""tooltip""
                     ");
                // The origin picker is a Bootstrap dropdown, not a select. The chosen id lands in
                // the hidden origemSelect, and fixedTransferOwner starts at 0 until an origin item
                // sets it.
                WriteLiteral(@"                  title=""Conta de onde sairá o valor.""></i>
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
                // This list starts empty and is filled by initTransferDropdown('Origem'), which
                // finds it through the id pattern dropdown{type}List.
                WriteLiteral(@"   </button>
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
         ");
                // The destination picker mirrors the origin one, with ids built from the word
                // Destino, but it has no owner input of its own.
                WriteLiteral(@"                       </label>
                                <div class=""dropdown w-100"">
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
                             ");
                // Filled by initTransferDropdown('Destino'). Its hidden destinoSelect gets the id
                // that toLowerCase() of 'Destino' produces in the click handler.
                WriteLiteral(@"       <ul class=""dropdown-menu w-100 shadow-lg"" id=""dropdownDestinoList"" style=""max-height: 300px; overflow-y: auto; z-index: 9999;"">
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

                   ");
                // Second section. The recurrence switch is checked and disabled for display only;
                // it has no id, and the script sends no recurrence field.
                WriteLiteral(@"         <!-- Recorrência (locked, matching Create.cshtml) -->
                            <div class=""col-md-6"">
                                <label class=""form-label d-block"">
                                    Recorrência
                                    <i class=""bi bi-info-circle text-muted ms-1"" data-bs-toggle=""tooltip""
                                       title=""Esta transferência será repetida mensalmente.""></i>
                                </label>
                                <div class=""form-check form-switch p-3 border rounded-3 d-flex align-items-center justify-content-between""
                                     style=""opacity: 0.7; cursor: not-allowed; background: var(--surface);"">
                                    <div>
                                        <label class=""form-check-label fw-bold mt-0"" style=""color: var(--text-primary);"">Transferência Fixa</label>
                                        <div class=""small"" style=""font-size: 0.75rem; c");
                // The end date is required by the browser, but the script sends null when it is
                // empty.
                WriteLiteral("olor: var(--text-secondary);\">Repetir todo mês</div>\r\n                                    </div>\r\n                                    <input class=\"form-check-input ms-2\" type=\"checkbox\" role=\"switch\"\r\n                                           style=\"width: 3rem; height: 1.5rem;\" checked disabled />\r\n                                </div>\r\n\r\n                                <div class=\"mt-2\">\r\n                                    <label class=\"form-label small fw-bold\">\r\n                                        Data Final *\r\n                                        <i class=\"bi bi-question-circle ms-1\" data-bs-toggle=\"tooltip\"\r\n                                           title=\"Até quando esta transferência se repete (Obrigatório).\"></i>\r\n                                    </label>\r\n");
#nullable restore
#line 571 "Views/Movimentacoes/FixedTransfers.cshtml"
                                     // Defaults the end date to one year after the server's
                                     // current date. It uses the yyyy-MM-dd form, which is the
                                     // value format a date input accepts.
                                     var trfYearOut = DateTime.Now.AddYears(1).ToString("yyyy-MM-dd");

#line default
#line hidden
#nullable disable
                WriteLiteral("                                    <input type=\"date\" id=\"dataFim\" class=\"form-control form-control-sm\"");
                // Writes the date input's value attribute from a single non-literal, encoded part.
                BeginWriteAttribute("value", "\r\n                                           value=\"", 21615, "\"", 21680, 1);
#nullable restore
#line 572 "Views/Movimentacoes/FixedTransfers.cshtml"
WriteAttributeValue("", 21667, trfYearOut, 21667, 13, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // Cancelar returns to FixedExpenses. Confirmar is a submit button, so it fires the
                // form's submit event, which the script intercepts.
                WriteLiteral(" required />\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n\r\n                    <!-- Footer Buttons (matching Create.cshtml style) -->\r\n                    <div class=\"action-footer d-flex gap-2 justify-content-end\">\r\n                        <a href=\"/Movimentacoes/FixedExpenses\" class=\"btn btn-outline-secondary px-4\">\r\n                            <i class=\"bi bi-x-circle me-1\"></i> Cancelar\r\n                        </a>\r\n                        <button type=\"submit\" class=\"btn btn-gradient-transfer\">\r\n                            <i class=\"bi bi-check-lg me-1\"></i> Confirmar\r\n                        </button>\r\n                    </div>\r\n                ");
            }
            );
            // The form's helpers are added only after its body lambda has been registered; the id
            // attribute below is what the script uses to find the form.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            // Runs the form helpers. If they leave the content untouched, the body lambda is
            // executed, and that renders the token, the sections and the whole option loop.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Closes the form scope. The markup that follows closes the card and adds the toast
            // container that showToast fills and colors.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral(@"
            </div>
        </div>
    </div>
</div>

<!-- Toast -->
<div class=""position-fixed bottom-0 end-0 p-3"" style=""z-index:9999"">
    <div id=""toastMsg"" class=""toast align-items-center text-white border-0 rounded-3"" role=""alert"">
        <div class=""d-flex"">
            <div class=""toast-body"" id=""toastBody""></div>
            <button type=""button"" class=""btn-close btn-close-white me-2 m-auto"" data-bs-dismiss=""toast""></button>
        </div>
    </div>
</div>

");
            // Scripts section, handed to the layout under the name Scripts and written wherever
            // the layout renders that section.
            DefineSection("Scripts", async() => {
                WriteLiteral("\r\n<script>\r\n    // Serialize Contas with Banco for dropdown rendering (matching Transferencia.cshtml pattern)\r\n    const contas = ");
#nullable restore
#line 667 "Views/Movimentacoes/FixedTransfers.cshtml"
              // Embeds the account list as a JavaScript literal using camelCase names, which is
              // why the script reads contaId, contaDes, banco.logoUrl, isShared and ownerNome.
              // Html.Raw keeps the JSON from being HTML-encoded inside the script.
              Write(Html.Raw(System.Text.Json.JsonSerializer.Serialize(contas, new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase })));

#line default
#line hidden
#nullable disable
                // computeDueDateTrf keeps the current month when the chosen day is today or later,
                // and moves to the next month when it is earlier. Month index 11 wraps to 0 with
                // year + 1. new Date(year, month + 1, 0) gives that month's last day: for February
                // in a non-leap year, day 30 clamps to 28.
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
                // updateDueDateTooltip ignores NaN and days outside 1 to 31, turns the ISO result
                // into dd/mm/yyyy, and disposes of any existing Bootstrap tooltip before creating
                // a new one, so the shown title follows each change of the select.
                WriteLiteral(@"     if (!v || v < 1 || v > 31) return;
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
        return String(s ?? '').replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/""/g, '&quot;').replace(/'/g, '&#39;');
    }

    // ── Custom Dropdowns with Bank Logos (matching Transferencia.cshtml) ──
    function initTransferDropdown(type) {
        const list = document.getElementById(`dropdown${type}List`);
        const btn = document.getElementById(`dropdown${type}SelectedContent`);
        if (!list || !btn) return");
                // escHtml turns null or undefined into an empty string and escapes the five
                // HTML-special characters. initTransferDropdown clears the list and then builds
                // one item per account; the icon uses logoUrl first, then bancoIcone taken as a
                // data URL or wrapped as base64 PNG, and otherwise a wallet icon.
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
                    ? `<img src=""${iconSrc}"" class=""me-2 rounded-circle border"" style=""width: 24px; height: 24px; object-fit: contain; background: #fff;"">`
                    : '<div class=""me-2 rounded-circle bg-light border d-flex align-items-center justify-content-center"" style=""width: 24px; height: 24px;""><i class=""bi bi-wallet2 text-secondary"" style=""font-size: 0.8rem;""></i></div>';

                const bankName = c.isShared && c.ownerNome
                    ? `<small class=""text-muted"" style=""font-size:0.72rem;""><span clas");
                // Shared accounts show a badge and their owner's name plus the bank name.
                // data-owner carries ownerUsuarioId only when the account is shared and has that
                // id, and 0 in every other case.
                WriteLiteral(@"s=""badge bg-primary-subtle text-primary me-1"" style=""font-size:.58rem;"">compartilhada</span>de ${escHtml(c.ownerNome)}${c.banco && c.banco.bancoNome ? ' · ' + escHtml(c.banco.bancoNome) : ''}</small>`
                    : (c.banco && c.banco.bancoNome ? `<small class=""text-muted"" style=""font-size: 0.75rem;"">${escHtml(c.banco.bancoNome)}</small>` : '');

                const item = document.createElement('li');
                item.innerHTML = `
                    <button class=""dropdown-item dropdown-item-conta d-flex align-items-center py-2 px-3""
                            type=""button""
                            data-id=""${c.contaId}""
                            data-name=""${escHtml(c.contaDes)}""
                            data-owner=""${c.isShared && c.ownerUsuarioId ? c.ownerUsuarioId : 0}""
                            data-owner-nome=""${escHtml(c.ownerNome || '')}""
                            data-icon-src=""${iconSrc}"">
                        ${iconHtml}
                        <div class=""d-flex flex-column"">
                   ");
                // With no accounts, a disabled placeholder item is shown. The click listener sits
                // on the list rather than on each button, so closest() maps a click inside an
                // item's image or text back to that item's button.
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
                ? `<img src=""${iconSrc}"" class=""me-2 rounded-circle border"" style=""width: 24px; height: 24px; object-fit: contain; background: #fff;"">`
           ");
                // Stores the item id in origemSelect or destinoSelect. Only an Origem click
                // updates fixedTransferOwner, so a shared origin decides the owner sent to the
                // server. The selected-item display shows "de owner" only when the owner id parses
                // to a nonzero number and a name exists.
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
                // showToast replaces the toast's classes to pick green or red and shows it for 3.5
                // seconds when Bootstrap is loaded. The submit handler calls preventDefault first,
                // so the browser never posts the form itself.
                WriteLiteral(@"
    function showToast(msg, success) {
        const el = document.getElementById('toastMsg');
        if (!el) return;
        el.className = 'toast align-items-center text-white border-0 rounded-3 ' + (success ? 'bg-success' : 'bg-danger');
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
        con");
                // !valor rejects both NaN and 0, and empty hidden selects parse to NaN, which also
                // fails this check. Choosing the same account on both sides is blocked next; the
                // range test on dia repeats the select's own 1 to 31 bounds.
                WriteLiteral(@"st destId   = parseInt(document.getElementById('destinoSelect').value);
        const dia      = parseInt(document.getElementById('dueDaySelect').value);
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
     ");
                // The payload sends dataFim and observacao as null when they are empty, and
                // ownerUsuarioId as 0 unless a shared origin set it. A reply with success true
                // shows a toast and redirects after 1500 ms; a reply without it shows its message.
                // A network failure, or a body that is not JSON, lands in the catch block.
                WriteLiteral(@"       contaOrigemId:  origemId,
            contaDestinoId: destId,
            diaVencimento:  dia,
            dataFim:        dataFim || null,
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
        /// Properties marked RazorInject are filled from dependency injection before the page runs.
        /// Html backs the AntiForgeryToken and Raw calls in the form and script.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
