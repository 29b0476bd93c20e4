/*
 * Renders the bank list page for a sequence of BancoDTO records. ExecuteAsync writes the page top
 * to bottom in one pass: a header with a "Novo Banco" link built by an anchor tag helper, an
 * optional success alert taken from TempData, a filter bar, one table row per bank, and a style
 * block. It ends with a script that hides and shows those rows in the browser. Each row carries
 * lowercased data-name and data-status attributes, and the script matches the search box and the
 * "Apenas Ativos" switch against them. The tag helper scope must be opened with Begin and closed
 * with End around each tag-helper element, in that order.
 */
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
#nullable restore
#line 1 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.Web.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.Web.Models.ViewModels;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.Web.Models.DTOs;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
#nullable disable
    /// <summary>
    /// The identifier ties this page to the view path "/Views/Bancos/Index.cshtml" so MVC can find
    /// it. CreateNewOnMetadataUpdate tells hot reload to build a new instance after a metadata
    /// update instead of patching the old one. The model type is IEnumerable&lt;BancoDTO&gt;, so
    /// Model is enumerated twice: once by Count() and once by the row loop.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Bancos/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Bancos_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<global::System.Collections.Generic.IEnumerable<NorsaRo.Web.Models.DTOs.BancoDTO>>
    {
        /// <summary>
        /// Holds the context of the tag-helper element being rendered; it is replaced by each Begin
        /// call and restored by the matching End call.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// One runner per page instance; it runs every tag helper registered on the current
        /// execution context.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Stays null until the first tag-helper element needs a scope, so pages that never reach
        /// one skip creating it.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // Lazy creation: the manager is built on first access and wired to the page's
                // start and end writing-scope callbacks. Child content of a tag helper is captured
                // into its own buffer instead of the main output.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Set anew for each anchor element rendered; on this page that is only the "Novo Banco"
        /// link.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        /// <summary>
        /// Static and read-only, so every render of the page shares these attribute objects.
        /// asp-action="Create" is bound to the anchor helper's Action property below. The class
        /// attribute is passed through to the final &lt;a&gt; unchanged.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Create", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-primary d-flex align-items-center gap-2 shadow-sm rounded-pill px-4 hover-lift"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        public Views_Bancos_Index()
        {
        }
        /// <summary>
        /// These properties are filled by the view activator through RazorInject before
        /// ExecuteAsync runs. Their private setters keep the page's own code from replacing them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<global::System.Collections.Generic.IEnumerable<NorsaRo.Web.Models.DTOs.BancoDTO>> Html { get; private set; }
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 1 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
  
    // Stores the page title in ViewData, where other views rendered in the same request can read
    // it.
    ViewData["Title"] = "Bancos";

#line default
#line hidden
#nullable disable
            // Opens the page container and the header row; the link element is written right after
            // this literal.
            WriteLiteral("\r\n<div class=\"container-fluid py-4\">\r\n    <div class=\"d-flex justify-content-between align-items-center mb-4 animate-fade-in\">\r\n        <div>\r\n            <h2 class=\"fw-bold mb-1 text-dark\">🏦 Bancos</h2>\r\n            <p class=\"text-secondary mb-0\">Gerencie as instituições financeiras.</p>\r\n        </div>\r\n        ");
            // Starts the <a> element scope. The delegate holds the icon and "Novo Banco" text and
            // runs only when the output content is requested below.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "4c5426318e74bb7ef9f2dd7a4f5ee729f4b18def15e80385dcb991d6790cac885377", async() => {
                WriteLiteral("\r\n            <i class=\"bi bi-plus-lg\"></i>\r\n            <span class=\"fw-medium\">Novo Banco</span>\r\n        ");
            }
            );
            // A fresh AnchorTagHelper is created and added to the context. Its Action is set to
            // "Create", so it builds the href from the action name and the current route values.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_0.Value;
            // The asp-action attribute is registered as a tag-helper attribute so the helper
            // consumes it. The class attribute is registered as a plain HTML attribute so it is
            // copied to the rendered tag.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no tag helper replaced the content, the captured child content (icon and label)
            // is run and used as the link's body. Without this step the link would render empty.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished <a> tag, then End pops the scope and gives back the enclosing
            // context. Skipping End would leave later tag-helper elements nested inside this one.
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n    </div>\r\n\r\n");
#nullable restore
#line 25 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
     // The alert is rendered only when the previous request put a SuccessMessage into TempData.
     // Reading TempData marks the value for removal at the end of the request, so the message
     // shows once.
     if (TempData["SuccessMessage"] != null)
    {

#line default
#line hidden
#nullable disable
            // Opens a dismissible Bootstrap alert; the close button below uses data-bs-dismiss to
            // remove it on the client.
            WriteLiteral("        <div class=\"alert alert-success alert-dismissible fade show border-0 shadow-sm rounded-3 mb-4 animate-slide-down\" role=\"alert\">\r\n            <div class=\"d-flex align-items-center gap-2\">\r\n                <i class=\"bi bi-check-circle-fill fs-5\"></i>\r\n                <div class=\"fw-medium\">");
#nullable restore
#line 29 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
                                  // Write on a plain object HTML-encodes its text, so markup
                                  // inside the message is shown as text and not parsed.
                                  Write(TempData["SuccessMessage"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n            </div>\r\n            <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"alert\" aria-label=\"Close\"></button>\r\n        </div>\r\n");
#nullable restore
#line 32 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
    }

#line default
#line hidden
#nullable disable
            // Filter bar. The switch starts checked, so the page first shows only active banks.
            // Clicking the rounded wrapper forwards the click to the checkbox. The checkbox and
            // label stop propagation: otherwise a click on them would toggle the switch and then
            // bubble to the wrapper, which would click it again and toggle it back.
            WriteLiteral(@"
    <!-- Filters Bar -->
    <div class=""card border-0 shadow-sm glass-card mb-4 p-3 animate-slide-down"">
        <div class=""row g-3 align-items-center"">
             <div class=""col-md-6 col-lg-8"">
                <div class=""input-group"">
                     <span class=""input-group-text bg-white border-end-0 rounded-start-pill text-secondary ps-3"">
                         <i class=""bi bi-search""></i>
                     </span>
                     <input type=""text"" id=""searchInput"" class=""form-control border-start-0 rounded-end-pill"" placeholder=""Buscar banco..."">
                </div>
            </div>
            <div class=""col-6 col-md-3 col-lg-2"">
                 <div class=""form-check form-switch d-flex align-items-center justify-content-center h-100 bg-white rounded-pill border px-3 user-select-none cursor-pointer"" onclick=""document.getElementById('activeFilter').click()"">
                    <input class=""form-check-input me-2"" type=""checkbox"" role=""switch"" id=""activeFilter"" checked onclick=""event.stopPropagation()"">
                 " +
                "   <label class=\"form-check-label fw-medium small mb-0 cursor-pointer\" for=\"activeFilter\" onclick=\"event.stopPropagation()\">Apenas Ativos</label>\r\n                </div>\r\n            </div>\r\n            <div class=\"col-6 col-md-3 col-lg-2 text-end\">\r\n                <span class=\"badge bg-light text-secondary border rounded-pill px-3 py-2 fw-normal\" id=\"countBadge\">\r\n                    <span id=\"visibleCount\">");
#nullable restore
#line 62 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
                                      // The server writes the total number of banks, active or
                                      // not. The script replaces it once the page loads. For
                                      // example, with 5 banks of which 2 are inactive, the badge
                                      // first shows 5 and then 3.
                                      Write(Model.Count());

#line default
#line hidden
#nullable disable
            // Table header with Icon, Nome and Ranking columns. The tbody is filled with one row
            // per bank by the loop below.
            WriteLiteral("</span> bancos\r\n                </span>\r\n            </div>\r\n        </div>\r\n    </div>\r\n\r\n    <!-- Grid -->\r\n    <div class=\"card border-0 shadow-sm glass-card mb-4 animate-slide-up overflow-hidden\">\r\n        <div class=\"card-body p-0\">\r\n            <div class=\"table-responsive\">\r\n                <table class=\"table table-hover align-middle mb-0\" id=\"bancosTable\">\r\n                    <thead class=\"bg-light bg-opacity-75\">\r\n                        <tr>\r\n                            <th class=\"ps-4 py-3 text-secondary text-uppercase fs-7 fw-bold border-bottom-0\" style=\"width: 80px;\">Icon</th>\r\n                            <th class=\"py-3 text-secondary text-uppercase fs-7 fw-bold border-bottom-0\">Nome</th>\r\n                            <th class=\"py-3 text-secondary text-uppercase fs-7 fw-bold border-bottom-0 text-center\">Ranking</th>\r\n                        </tr>\r\n                    </thead>\r\n                    <tbody class=\"border-top-0\">\r\n");
#nullable restore
#line 80 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
                         // Each BancoDTO yields one <tr>; an empty model produces an empty tbody.
                         // The script's initial run then shows the "no results" block, since no
                         // rows are visible.
                         foreach (var banco in Model)
                        {
                            // A non-empty icon byte array becomes an inline data URI labelled as
                            // PNG. For example, bytes 1,2,3 become "data:image/png;base64,AQID". A
                            // null or zero-length array falls back to the placeholder SVG path.
                            var iconUrl = banco.BancoIcone != null && banco.BancoIcone.Length > 0 
                                ? "data:image/png;base64," + Convert.ToBase64String(banco.BancoIcone)
                                : "/images/bank-placeholder.svg";
                            
                            var isActive = banco.BancoStatus;
                            // The status class is appended to the row's class list so CSS can tell
                            // active rows from inactive ones.
                            var statusClass = isActive ? "status-active" : "status-inactive";

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <tr");
            // Builds the row's class attribute from four space-separated pieces. For an active
            // bank it reads "border-bottom-hover cursor-pointer bank-row status-active". The
            // bank-row class is the selector the script uses to collect rows.
            BeginWriteAttribute("class", " class=\"", 4120, "\"", 4184, 4);
            WriteAttributeValue("", 4128, "border-bottom-hover", 4128, 19, true);
            WriteAttributeValue(" ", 4147, "cursor-pointer", 4148, 15, true);
            WriteAttributeValue(" ", 4162, "bank-row", 4163, 9, true);
#nullable restore
#line 96 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
WriteAttributeValue(" ", 4171, statusClass, 4172, 12, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" \r\n                                data-name=\"");
#nullable restore
#line 97 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
                                     // The name is lowercased here, and the script lowercases the
                                     // search term too, so matching ignores case.
                                     Write(banco.BancoNome.ToLower());

#line default
#line hidden
#nullable disable
            WriteLiteral("\" \r\n                                data-status=\"");
#nullable restore
#line 98 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
                                         // bool.ToString gives "True" or "False"; lowercasing
                                         // turns it into "true" or "false". The script compares it
                                         // with 'true'.
                                         Write(banco.BancoStatus.ToString().ToLower());

#line default
#line hidden
#nullable disable
            WriteLiteral("\"");
            // A click anywhere on the row navigates to the Edit action for this bank's id.
            // Url.Action builds the URL from the current controller's routes.
            BeginWriteAttribute("onclick", "\r\n                                onclick=\"", 4344, "\"", 4456, 3);
            WriteAttributeValue("", 4387, "window.location.href=\'", 4387, 22, true);
#nullable restore
#line 99 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
WriteAttributeValue("", 4409, Url.Action("Edit", new { id = banco.BancoId }), 4409, 46, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4455, "\'", 4455, 1, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                <td class=\"ps-4 py-3\">\r\n                                    <div class=\"avatar-box rounded-4 bg-white shadow-sm p-1 d-flex align-items-center justify-content-center border\" style=\"width: 48px; height: 48px; transition: transform 0.2s;\">\r\n                                        <img");
            BeginWriteAttribute("src", " src=\"", 4774, "\"", 4788, 1);
#nullable restore
#line 102 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
// The image source is either the data URI or the placeholder path chosen above.
WriteAttributeValue("", 4780, iconUrl, 4780, 8, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"img-fluid rounded-3 object-fit-contain\" \r\n                                             style=\"max-width: 100%; max-height: 100%;\"");
            BeginWriteAttribute("alt", " \r\n                                             alt=\"", 4926, "\"", 4994, 1);
#nullable restore
#line 104 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
// The bank name is the alt text, so it shows if the image is missing.
WriteAttributeValue("", 4979, banco.BancoNome, 4979, 15, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // If the browser cannot load the source, for example bytes that are not a valid image,
            // onerror swaps in the placeholder and dims it to half opacity. The name is then
            // written into the second cell.
            WriteLiteral("\r\n                                             onerror=\"this.src=\'/images/bank-placeholder.svg\'; this.style.opacity=\'0.5\';\" />\r\n                                    </div>\r\n                                </td>\r\n                                <td>\r\n                                    <div class=\"d-flex flex-column\">\r\n                                        <span class=\"fw-bold text-dark fs-6 d-flex align-items-center gap-2\">\r\n                                            ");
            Write(banco.BancoNome);
            WriteLiteral("\r\n");
                                            // Inactive banks get an INATIVO badge next to their
                                            // name, in addition to the status-inactive row class.
                                            if (!banco.BancoStatus)
                                            {
            WriteLiteral("                                                <span class=\"badge bg-danger-subtle text-danger rounded-pill px-2 py-0 ms-1\" style=\"font-size: 0.6rem;\">INATIVO</span>\r\n");
                                            }
            WriteLiteral("                                        </span>\r\n                                        <div class=\"d-flex gap-1 mt-1\">\r\n");
#nullable restore
#line 114 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
                                             // Banks flagged BancoPadrao get a PADRÃO badge under
                                             // the name; others leave that flex container empty.
                                             if (banco.BancoPadrao)
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                <span class=\"badge bg-primary-subtle text-primary border border-primary-subtle rounded-pill px-2\" style=\"font-size: 0.65rem;\">PADRÃO</span>\r\n");
#nullable restore
#line 116 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
                                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        </div>\r\n                                    </div>\r\n                                </td>\r\n                                <td class=\"text-center\">\r\n");
#nullable restore
#line 120 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
                                     // BancoRanking is nullable. A value of 3 renders as "#3" in a
                                     // badge, and null renders a muted dash.
                                     if (banco.BancoRanking.HasValue)
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <div class=\"badge bg-light text-dark border rounded-pill px-3 py-1\">#");
#nullable restore
#line 122 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
                                                                                     Write(banco.BancoRanking);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n");
#nullable restore
#line 123 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
                                    }
                                    else
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <span class=\"text-muted opacity-50\">-</span>\r\n");
#nullable restore
#line 127 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
                                    }

#line default
#line hidden
#nullable disable
            // Closes the ranking cell and the row; the loop then moves to the next bank.
            WriteLiteral("                                </td>\r\n                            </tr>\r\n");
#nullable restore
#line 130 "/home/developer/Projetos/BackEnd/NorsaRo/src/NorsaRo.Web/Views/Bancos/Index.cshtml"
                        }

#line default
#line hidden
#nullable disable
            // The "no results" block starts hidden with d-none; the script removes that class when
            // no row is visible. The style block defines the card, icon-button and hover classes
            // used in the markup above.
            WriteLiteral(@"                    </tbody>
                </table>
                 <div id=""noResults"" class=""text-center py-5 d-none"">
                    <i class=""bi bi-search display-6 text-muted mb-3 d-block""></i>
                    <p class=""text-muted"">Nenhum banco encontrado com estes filtros.</p>
                </div>
            </div>
        </div>
    </div>
</div>

<style>
    /* Styles (Same as before + filter styles) */
    .glass-card {
        background: rgba(255, 255, 255, 0.85);
        backdrop-filter: blur(12px);
        -webkit-backdrop-filter: blur(12px);
        border: 1px solid rgba(255, 255, 255, 0.4);
        border-radius: 1rem;
    }
    .fs-7 { font-size: 0.75rem; letter-spacing: 0.05em; }
    .btn-icon { width: 38px; height: 38px; display: inline-flex; align-items: center; justify-content: center; transition: all 0.2s cubic-bezier(0.175, 0.885, 0.32, 1.275); }
    .btn-icon:hover { transform: scale(1.1); box-shadow: 0 .5rem 1rem rgba(0,0,0,.15)!important; }
    .");
            // hover-lift gives the Create button its small upward move on hover. The
            // border-bottom-hover rules scale the avatar box and tint the cells of the hovered
            // row.
            WriteLiteral(@"hover-lift { transition: transform 0.2s; }
    .hover-lift:hover { transform: translateY(-2px); }
    .cursor-pointer { cursor: pointer; }
    tr.border-bottom-hover:hover .avatar-box { transform: scale(1.05); }
    tr.border-bottom-hover td { transition: background-color 0.2s; }
    tr.border-bottom-hover:hover td { background-color: rgba(0,0,0,0.02); }
    
    .animate-fade-in { animation: fadeIn 0.6s ease-out; }
    .animate-slide-up { animation: slideUp 0.6s ease-out; }
    .animate-slide-down { animation: slideDown 0.4s ease-out; }
    
    .form-control:focus { box-shadow: none; border-color: #dee2e6; }
    .input-group:focus-within { box-shadow: 0 0 0 0.25rem rgba(13, 110, 253, 0.15); border-radius: 50rem; }

    ");
            // These keyframes drive the animate-fade-in, animate-slide-up and animate-slide-down
            // classes on the header, table card and alert.
            WriteLiteral("@keyframes fadeIn { from { opacity: 0; } to { opacity: 1; } }\r\n    ");
            WriteLiteral("@keyframes slideUp { from { opacity: 0; transform: translateY(20px); } to { opacity: 1; transform: translateY(0); } }\r\n    ");
            // The script runs after the DOM is parsed, so every element it looks up already
            // exists. Rows are collected once into a static list, so rows added later would not be
            // filtered. filterBancos checks each row against the term and the switch. An empty
            // term matches every name because includes("") is true. When the switch is off, status
            // is ignored.
            WriteLiteral("@keyframes slideDown { from { opacity: 0; transform: translateY(-20px); } to { opacity: 1; transform: translateY(0); } }\r\n</style>\r\n\r\n<script>\r\n    document.addEventListener(\'DOMContentLoaded\', function() {\r\n        const searchInput = document.getElementById(\'searchInput\');\r\n        const activeFilter = document.getElementById(\'activeFilter\');\r\n        const rows = document.querySelectorAll(\'.bank-row\');\r\n        const noResults = document.getElementById(\'noResults\');\r\n        const countBadge = document.getElementById(\'visibleCount\');\r\n\r\n        function filterBancos() {\r\n            const term = searchInput.value.toLowerCase();\r\n            const onlyActive = activeFilter.checked;\r\n            let visible = 0;\r\n\r\n            rows.forEach(row => {\r\n                const name = row.dataset.name;\r\n                const isActive = row.dataset.status === \'true\';\r\n                \r\n                const matchesTerm = name.includes(term);\r\n                const matchesStatus = !onlyActive || isActive;\r\n\r\n        ");
            // Matching rows get their default display back and are counted; others are hidden. The
            // count drives both the "no results" block and the badge. Input and change events
            // re-run the filter, and one call on load applies the default "active only" state
            // before the user interacts.
            WriteLiteral("        if (matchesTerm && matchesStatus) {\r\n                    row.style.display = \'\';\r\n                    visible++;\r\n                } else {\r\n                    row.style.display = \'none\';\r\n                }\r\n            });\r\n\r\n            noResults.classList.toggle(\'d-none\', visible > 0);\r\n            countBadge.textContent = visible;\r\n        }\r\n\r\n        searchInput.addEventListener(\'input\', filterBancos);\r\n        activeFilter.addEventListener(\'change\', filterBancos);\r\n        \r\n        // Run initial filter (Default Only Active)\r\n        filterBancos();\r\n    });\r\n</script>\r\n");
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
