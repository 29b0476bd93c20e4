/*
 * Renders the detail page for one investment from an InvestmentItemDTO. The page has a header with
 * back links, the consolidated balance with its yield and tax figures, a sidebar with institution
 * and product data, an optional table of yield per contribution (aporte), and two Bootstrap
 * modals: one adds a contribution, the other records a withdrawal (resgate). ExecuteAsync writes
 * the markup top to bottom, mixing literal HTML with encoded model values, and registers a Scripts
 * section whose JavaScript gets the same figures as invariant-culture numbers. In the browser that
 * script draws a straight-line balance chart, fills the account dropdowns and the movements table
 * from JSON endpoints under /Investimentos, recomputes the withdrawal summary as the user edits
 * it, and posts contributions and withdrawals as JSON before reloading. The element ids in the
 * markup tie the two halves together, so renaming one on only one side breaks that feature.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(global::AspNetCoreGeneratedDocument.Views_Investimentos_Detalhe), @"mvc.1.0.view", @"/Views/Investimentos/Detalhe.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
#line 1 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.API;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 2 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.API.Helpers;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 3 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
    #nullable disable
    #nullable restore
#line 4 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.API.Models;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 5 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
    #nullable disable
    #nullable restore
#line 6 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
    #nullable disable
    #nullable restore
#line 7 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
    #nullable disable
    #nullable restore
#line 8 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
    #nullable disable
    #nullable restore
#line 9 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.API.Services.Desktop;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 10 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.Licensing;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 11 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.Web;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 12 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.Web.Models.DTOs;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 13 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.Web.Models.ViewModels;

#line default
#line hidden
    #nullable disable
    #nullable restore
#line 14 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
    #nullable disable
    #nullable restore
#line 15 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
    #nullable disable
    #nullable restore
#line 16 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
    #nullable disable
    // Identifies the class as the MVC view for its path. The next attribute makes a metadata
    // update at run time replace the whole type rather than patch it in place.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Investimentos/Detalhe.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Investimentos_Detalhe : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<NorsaRo.Web.Models.DTOs.InvestmentItemDTO>
    #nullable disable
    {
        #line hidden
        #pragma warning disable 0649
        /// <summary>
        /// Holds the tag helper context for the option element being rendered at the moment. The
        /// scope manager's Begin assigns it and End replaces it, so it only has meaning between
        /// those two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning restore 0649
        /// <summary>
        /// One runner serves every tag helper element on the page. Each call runs the helpers
        /// registered on whichever execution context it is given.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// Backing store for the scope manager, which is built on first use. It stays null until
        /// the first tag helper element is rendered.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Builds the manager with the page's StartTagHelperWritingScope and
        /// EndTagHelperWritingScope. When a tag helper's child content is rendered, it goes into a
        /// buffer instead of straight into the response.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // The first call creates the manager and every later call returns the same
                // instance. Because of this, the Begin and End pairs of both option elements share
                // one stack of open scopes.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Reassigned for each option element. CreateTagHelper makes a new OptionTagHelper per
        /// element, so nothing set on the first placeholder option carries into the second.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        /// <summary>
        /// A value attribute with an empty string, in double quotes, shared by both placeholder
        /// option elements. Being static and readonly, it is built once for the type and never per
        /// render.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page in document order. Every WriteLiteral, Write and attribute call
        /// appends to the output in turn, so moving a call moves its text in the HTML. The Scripts
        /// section is only registered near the end; its body runs later, when a layout renders that
        /// section.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 3 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
 

    // Model is dereferenced here, so the view needs a non-null InvestmentItemDTO; a null model
    // throws before the page body is written. For an investment named "CDB X" the Title entry
    // becomes "Detalhe: CDB X".
    ViewData["Title"] = "Detalhe: " + Model.Nome;
    // The as cast yields null when ViewBag has no ProductRule entry or holds a value of another
    // type. That is why every later use of productRule goes through ?. or a comparison with true.
    var productRule = ViewBag.ProductRule as NorsaRo.Web.Models.DTOs.InvestmentProductRegraDTO;

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
<div class=""container-fluid py-4"">
    <!-- Header with Back Button -->
    <div class=""d-flex align-items-center mb-4"">
        <a");
            // With only an action name, Url.Action resolves the Index action of the current
            // controller. The final argument, 1, is the number of WriteAttributeValue calls that
            // make up the href value.
            BeginWriteAttribute("href", " href=\"", 340, "\"", 367, 1);
#nullable restore
#line 13 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
WriteAttributeValue("", 347, Url.Action("Index"), 347, 20, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // The round back button shows only an icon; its title attribute gives the hover text
            // and, with it, the button's accessible name.
            WriteLiteral(@" class=""btn btn-light rounded-circle shadow-sm p-2 me-3"" title=""Voltar"">
            <i class=""bi bi-arrow-left fs-5""></i>
        </a>
        <div>
            <nav aria-label=""breadcrumb"">
                <ol class=""breadcrumb mb-1"">
                    <li class=""breadcrumb-item""><a");
            // The first breadcrumb link points to the same Index URL as the back button, but from
            // its own Url.Action call; changing one link does not change the other.
            BeginWriteAttribute("href", " href=\"", 661, "\"", 688, 1);
#nullable restore
#line 19 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
WriteAttributeValue("", 668, Url.Action("Index"), 668, 20, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">Investimentos</a></li>\r\n                    <li class=\"breadcrumb-item active\" aria-current=\"page\">");
#nullable restore
#line 20 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                      // Write HTML-encodes the name. Characters such as <
                                                                      // or & in an investment name therefore show as text
                                                                      // in the breadcrumb and the heading instead of being
                                                                      // parsed as markup.
                                                                      Write(Model.Nome);

#line default
#line hidden
#nullable disable
            WriteLiteral("</li>\r\n                </ol>\r\n            </nav>\r\n            <h1 class=\"h3 fw-bold mb-0\">");
#nullable restore
#line 23 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                   Write(Model.Nome);

#line default
#line hidden
#nullable disable
            // Main column: the consolidated position card. Its "Ativo" badge is fixed text and
            // does not depend on any model value.
            WriteLiteral(@"</h1>
        </div>
    </div>

    <div class=""row g-4"">
        <!-- Main Card: Valor e Rentabilidade -->
        <div class=""col-lg-8"">
            <div class=""card border-0 shadow-sm mb-4"">
                <div class=""card-header bg-transparent border-0 py-3 d-flex justify-content-between align-items-center"">
                    <span class=""text-muted small fw-bold text-uppercase"">Posição Consolidada</span>
                    <div class=""badge bg-success bg-opacity-10 text-success rounded-pill px-3 py-2"">
                        <i class=""bi bi-shield-check me-1""></i> Ativo
                    </div>
                </div>
                <div class=""card-body pt-0"">
                    <div class=""row align-items-end mb-4"">
                        <div class=""col-md-6"">
                            <div class=""text-muted small mb-1"">Saldo Líquido Atual</div>
                            <h2 cl");
            // The previous literal ends in the middle of the class attribute name, and this one
            // continues it. The two calls together emit the heading's class attribute and must
            // stay next to each other.
            WriteLiteral("ass=\"fw-bold text-primary mb-0\">");
#nullable restore
#line 43 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                   // ToString("C") formats with the current thread
                                                   // culture. The currency symbol and the digit
                                                   // separators follow the request culture, not a fixed
                                                   // Brazilian format.
                                                   Write(Model.SaldoLiquido.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</h2>
                        </div>
                        <div class=""col-md-6 text-md-end mt-3 mt-md-0"">
                            <div class=""badge bg-light text-dark border p-2 px-3 rounded-3"">
                                <span class=""text-muted me-2 small"">Rent. Acumulada:</span>
                                <span class=""text-success fw-bold"">+ ");
#nullable restore
#line 48 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                // F2 always prints two decimal places, so a yield of
                                                                // 12.3 shows as 12.30. The decimal separator follows
                                                                // the current culture, and the literal written next
                                                                // appends the percent sign.
                                                                Write(Model.RendimentoPercentual.ToString("F2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"%</span>
                            </div>
                        </div>
                    </div>

                    <!-- Grid de Valores Detalhados -->
                    <div class=""row g-3"">
                        <div class=""col-sm-4"">
                            <div class=""p-3 bg-light rounded-3"">
                                <div class=""text-muted small mb-1"">Valor Investido</div>
                                <div class=""fw-bold fs-5"">");
#nullable restore
#line 57 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                 // "Valor Investido" shows SaldoPrincipal, while the headline
                                 // above shows SaldoLiquido. Both come from the model as they are;
                                 // this page does not derive one from the other.
                                 Write(Model.SaldoPrincipal.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</div>
                            </div>
                        </div>
                        <div class=""col-sm-4"">
                            <div class=""p-3 bg-light rounded-3"">
                                <div class=""text-muted small mb-1"">Rendimento Bruto</div>
                                <div class=""fw-bold fs-5 text-success"">+ ");
#nullable restore
#line 62 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                 // Gross yield comes from the model as a single
                                                                 // figure; the per-contribution table further down
                                                                 // shows how it splits across contributions.
                                                                 Write(Model.RendimentoBruto.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</div>
                            </div>
                        </div>
                        <div class=""col-sm-4"">
                            <div class=""p-3 bg-light rounded-3"">
                                <div class=""text-muted small mb-1"">Total Impostos (IR/IOF)</div>
                                <div class=""fw-bold fs-5 text-danger"">- ");
#nullable restore
#line 67 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                // IR and IOF are added before formatting, so the
                                                                // tile shows one figure: IR 37.50 plus IOF 2.25
                                                                // shows as 39.75 in the local currency format, after
                                                                // the "- " literal.
                                                                Write((Model.IR + Model.IOF).ToString("C"));

#line default
#line hidden
#nullable disable
            // The canvas with id evolucaoChart sits in a 300-pixel-high, relatively positioned
            // box. The chart script reads this id and, with maintainAspectRatio off, fills this
            // box.
            WriteLiteral(@"</div>
                            </div>
                        </div>
                    </div>
                </div>
            </div>

            <!-- Gráfico de Evolução -->
            <div class=""card border-0 shadow-sm"">
                <div class=""card-header bg-transparent border-0 py-3"">
                    <h5 class=""card-title fw-bold mb-0"">Projeção e Histórico</h5>
                </div>
                <div class=""card-body"">
                    <div style=""position: relative; height: 300px; width: 100%;"">
                        <canvas id=""evolucaoChart""></canvas>
                    </div>
                </div>
            </div>
        </div>

        <!-- Sidebar: Informações Técnicas -->
        <div class=""col-lg-4"">
            <!-- Card Instituição -->
            <div class=""card border-0 shadow-sm mb-4"">
                <div class=""card-body p-4"">
      ");
            // The institution block starts with a fixed 56-pixel square that holds either the
            // institution's logo or a bank icon in its place.
            WriteLiteral("              <div class=\"d-flex align-items-center gap-3 mb-3 pb-3 border-bottom\">\r\n                        <div class=\"bg-light p-2 rounded-3 shadow-sm\" style=\"width: 56px; height: 56px; display: flex; align-items: center; justify-content: center;\">\r\n");
#nullable restore
#line 80 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                             // IsNullOrEmpty treats a null LogoUrl and an empty one the same way,
                             // so an empty string never produces an img with an empty src; the
                             // bank icon is used instead.
                             if (!string.IsNullOrEmpty(Model.LogoUrl))
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <img");
            // src and alt each have one value built from model text. The false passed as the last
            // WriteAttributeValue argument marks the value as non-literal, so it is HTML-encoded
            // inside the attribute.
            BeginWriteAttribute("src", " src=\"", 4916, "\"", 4936, 1);
#nullable restore
#line 82 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
WriteAttributeValue("", 4922, Model.LogoUrl, 4922, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("alt", " alt=\"", 4937, "\"", 4959, 1);
#nullable restore
#line 82 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
WriteAttributeValue("", 4943, Model.BancoNome, 4943, 16, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" style=\"max-width: 100%; max-height: 100%; border-radius: 8px;\">\r\n");
#nullable restore
#line 83 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                            }
                            else
                            {

#line default
#line hidden
#nullable disable
            // Taken when there is no logo URL: a bank icon fills the same square, so the sidebar
            // layout does not shift between the two cases.
            WriteLiteral("                                <i class=\"bi bi-bank fs-3 text-primary\"></i>\r\n");
#nullable restore
#line 86 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                        </div>
                        <div>
                            <div class=""text-muted small"">Instituição</div>
                            <div class=""fw-bold h5 mb-0"">");
#nullable restore
#line 89 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                   // The institution name is written a second time
                                                   // here, encoded, as visible text beside the logo,
                                                   // where the alt attribute above only describes the
                                                   // image.
                                                   Write(Model.BancoNome);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</div>
                        </div>
                    </div>
                    <div class=""mb-3"">
                        <label class=""text-muted small text-uppercase fw-bold d-block mb-1"">Produto</label>
                        <div class=""d-flex align-items-center gap-2"">
                            <span class=""fs-4"">");
#nullable restore
#line 94 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                          // The chart emoji is the fallback both when ProductRule
                                          // is missing and when the rule exists but its Emoji is
                                          // null.
                                          Write(productRule?.Emoji ?? "📊");

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                            <span class=\"fw-bold\">");
#nullable restore
#line 95 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                             Write(Model.Produto);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</span>
                        </div>
                    </div>
                    <div class=""d-flex justify-content-between py-2 border-bottom"">
                        <span class=""text-muted"">Indexador / Taxa</span>
                        <span class=""fw-bold text-dark"">");
#nullable restore
#line 99 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                     // Indexer and rate share one line: the indexer text,
                                                     // then " (", the rate, and "%)" from the next
                                                     // literals, as in "CDI (110%)".
                                                     Write(Model.Indexador);

#line default
#line hidden
#nullable disable
            WriteLiteral(" (");
#nullable restore
#line 99 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                    // F0 rounds the rate to a whole number, so a rate of
                                                                    // 110.4 shows as 110.
                                                                    Write(Model.TaxaPct.ToString("F0"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"%)</span>
                    </div>
                    <div class=""d-flex justify-content-between py-2 border-bottom"">
                        <span class=""text-muted"">Data de Início</span>
                        <span class=""fw-bold text-dark"">");
#nullable restore
#line 102 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                   // When DataInicio is null, the ?. call yields null
                                                   // and Write emits nothing, so the row shows its
                                                   // label with an empty value.
                                                   Write(Model.DataInicio?.ToString("dd/MM/yyyy"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</span>
                    </div>
                    <div class=""d-flex justify-content-between py-2 border-bottom"">
                        <span class=""text-muted"">Vencimento</span>
                        <span class=""fw-bold text-dark"">");
#nullable restore
#line 105 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                   // A null Vencimento is shown as "Liquidez Diária";
                                                   // any other value prints as day/month/year, with a
                                                   // four-digit year.
                                                   Write(Model.Vencimento?.ToString("dd/MM/yyyy") ?? "Liquidez Diária");

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</span>
                    </div>
                    <div class=""d-flex justify-content-between py-2"">
                        <span class=""text-muted"">Tempo Decorrido</span>
                        <span class=""fw-bold text-dark"">");
#nullable restore
#line 108 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                   // Dias is written as it comes, followed by the
                                                   // literal " dias". Nothing here recomputes it from
                                                   // the start date.
                                                   Write(Model.Dias);

#line default
#line hidden
#nullable disable
            WriteLiteral(" dias</span>\r\n                    </div>\r\n\r\n");
#nullable restore
#line 110 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                     // When productRule is null the left side is null, which does not equal true.
                     // The guarantee box therefore appears only when a rule exists and its
                     // GarantiaFGC flag is true.
                     if (productRule?.GarantiaFGC == true)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                        <div class=""mt-3 p-3 bg-info bg-opacity-10 rounded-3 border border-info border-opacity-25"">
                            <div class=""d-flex gap-2"">
                                <i class=""bi bi-shield-fill-check text-info fs-4""></i>
                                <div>
                                    <div class=""fw-bold text-info small text-uppercase"">Proteção FGC</div>
                                    <div class=""small"">Garantia do Fundo Garantidor de Crédito até R$ 250 mil.</div>
                                </div>
                            </div>
                        </div>
");
#nullable restore
#line 119 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                    }

#line default
#line hidden
#nullable disable
            // The first two action buttons open the aporte and resgate modals through Bootstrap's
            // data-bs-toggle and data-bs-target attributes. Those targets must match the modal ids
            // written further down.
            WriteLiteral(@"                </div>
            </div>

            <!-- Card Quick Actions -->
            <div class=""card border-0 shadow-sm"">
                <div class=""card-body p-4"">
                    <h6 class=""fw-bold mb-3"">Ações do Ativo</h6>
                    <div class=""d-grid gap-2"">
                        <button class=""btn btn-success rounded-3 text-start"" data-bs-toggle=""modal"" data-bs-target=""#modalAporte"">
                            <i class=""bi bi-plus-circle me-2""></i> Adicionar Aporte
                        </button>
                        <button class=""btn btn-outline-warning rounded-3 text-start"" data-bs-toggle=""modal"" data-bs-target=""#modalResgate"">
                            <i class=""bi bi-arrow-down-up me-2""></i> Registrar Resgate
                        </button>
                        <hr class=""my-2"">
                        <button class=""btn btn-outline-danger border-0 rounded-3 text-start btn-sm"" onclick=""confirmDelete()"">
                            <i class=""bi");
            WriteLiteral(" bi-trash me-2\"></i> Excluir Registro\r\n                        </button>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n\r\n            <!-- ═══════════════════════════════════════ -->\r\n            <!--  MODAL: Adicionar Aporte               -->\r\n            <!-- ═══════════════════════════════════════ -->\r\n            <div class=\"modal fade\" id=\"modalAporte\" tabindex=\"-1\" aria-labelledby=\"modalAporteLabel\" aria-hidden=\"true\">\r\n                <div class=\"modal-dialog modal-dialog-centered\">\r\n                    <div class=\"modal-content border-0 shadow-lg rounded-4\">\r\n                        <div class=\"modal-header border-0 bg-success bg-opacity-10 rounded-top-4\">\r\n                            <div>\r\n                                <h5 class=\"modal-title fw-bold\" id=\"modalAporteLabel\">\r\n                                    <i class=\"bi bi-plus-circle text-success me-2\"></i>Adicionar Aporte\r\n                                </h5>\r\n                                <small class=\"text-muted\">Transferir para ");
#nullable restore
#line 149 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                     // The investment name is written encoded again in
                                                                     // the contribution modal's subtitle, after
                                                                     // "Transferir para".
                                                                     Write(Model.Nome);

#line default
#line hidden
#nullable disable
            // The origin-account select starts with one placeholder option, rendered by the tag
            // helper sequence below. The script later rebuilds the select's options from the
            // accounts endpoint.
            WriteLiteral(@"</small>
                            </div>
                            <button type=""button"" class=""btn-close"" data-bs-dismiss=""modal"" aria-label=""Fechar""></button>
                        </div>
                        <div class=""modal-body p-4"">
                            <div class=""mb-3"">
                                <label for=""aporteContaOrigem"" class=""form-label fw-bold small text-uppercase"">Conta de Origem</label>
                                <select id=""aporteContaOrigem"" class=""form-select rounded-3"">
                                    ");
            // Begin opens a tag helper scope for the placeholder option. The lambda is the
            // element's child content and runs only if the output asks for it. Begin must stay
            // paired with the End call after the Write, because the manager keeps a stack of open
            // scopes.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "0c1a4d6da3d6cd0da60a05a8577cf3886a09708c2c6c7d6e20a6882341b19e8e22165", async() => {
                WriteLiteral("Carregando contas...");
            }
            );
            // A new OptionTagHelper is created and added to the context. Its Value comes from the
            // shared empty value attribute, cast to string.
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            // The attribute is also added to the context so that it appears on the rendered option
            // tag, and not only in the helper's Value.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // RunAsync lets the registered helpers process the element. If none of them changed
            // the content, SetOutputContentAsync renders the child content, here the text
            // "Carregando contas...", into the output.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writing the output emits the finished option element. End then pops the scope and
            // hands back the enclosing context, which is why the field is reassigned from its
            // return value.
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The script replaces this select's whole inner HTML once the accounts request
            // succeeds. If that request throws, the "Carregando contas..." placeholder stays.
            WriteLiteral(@"
                                </select>
                                <small class=""text-muted"">Conta de onde sairá o dinheiro para o investimento</small>
                            </div>
                            <div class=""mb-3"">
                                <label for=""aporteValor"" class=""form-label fw-bold small text-uppercase"">Valor do Aporte</label>
                                <div clas");
            // The amount is a text field rather than a number field, so a Brazilian-style value
            // such as 1.234,56 can be typed. The script reads it with parseBRL, which treats dots
            // as thousands separators and the comma as the decimal mark.
            WriteLiteral("s=\"input-group\">\r\n                                    <span class=\"input-group-text bg-transparent\">R$</span>\r\n                                    <input type=\"text\" id=\"aporteValor\" class=\"form-control rounded-end-3 fs-5 fw-bold\"\r\n                                           placeholder=\"0,00\" inputmode=\"decimal\">\r\n                                </div>\r\n                            </div>\r\n                            <div class=\"mb-3\">\r\n                                <label for=\"aporteData\" class=\"form-label fw-bold small text-uppercase\">Data</label>\r\n                                <input type=\"date\" id=\"aporteData\" class=\"form-control rounded-3\"");
            BeginWriteAttribute("value", " value=\"", 11605, "\"", 11651, 1);
#nullable restore
#line 166 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
// Pre-fills the date with today's server date. An input of type date only accepts a value in
// year-month-day form with dashes, whatever the display culture, which is why this format is
// fixed.
WriteAttributeValue("", 11613, DateTime.Today.ToString("yyyy-MM-dd"), 11613, 38, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@">
                            </div>
                            <div class=""mb-3"">
                                <label for=""aporteDescricao"" class=""form-label fw-bold small text-uppercase"">Descrição (opcional)</label>
                                <input type=""text"" id=""aporteDescricao"" class=""form-control rounded-3""");
            // The placeholder is built from three pieces: "Aporte", then " em" and the investment
            // name, each after a space, giving "Aporte em CDB X" for a name "CDB X". The final 3
            // is the number of pieces that follow.
            BeginWriteAttribute("placeholder", " placeholder=\"", 11980, "\"", 12015, 3);
            WriteAttributeValue("", 11994, "Aporte", 11994, 6, true);
            WriteAttributeValue(" ", 12000, "em", 12001, 3, true);
#nullable restore
#line 168 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
WriteAttributeValue(" ", 12003, Model.Nome, 12004, 11, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // The confirm button calls the global submitAporte defined in the Scripts section, and
            // its id lets that function disable the button and change its label while the request
            // runs.
            WriteLiteral(@">
                            </div>
                        </div>
                        <div class=""modal-footer border-0 px-4 pb-4"">
                            <button type=""button"" class=""btn btn-light rounded-3"" data-bs-dismiss=""modal"">Cancelar</button>
                            <button type=""button"" class=""btn btn-success rounded-3 px-4"" onclick=""submitAporte()"" id=""btnSubmitAporte"">
                                <i class=""bi bi-check-circle me-1""></i> Confirmar Aporte
                            </button>
                        </div>
                    </div>
                </div>
            </div>

            <!-- ═══════════════════════════════════════ -->
            <!--  MODAL: Registrar Resgate               -->
            <!-- ═══════════════════════════════════════ -->
            <div class=""modal fade"" id=""modalResgate"" tabindex=""-1"" aria-labelledby=""modalResgateLabel"" aria-hidden=""true"">
                <div class=""modal-dialog modal-lg modal");
            WriteLiteral(@"-dialog-centered"">
                    <div class=""modal-content border-0 shadow-lg rounded-4"">
                        <div class=""modal-header border-0 bg-warning bg-opacity-10 rounded-top-4"">
                            <div>
                                <h5 class=""modal-title fw-bold"" id=""modalResgateLabel"">
                                    <i class=""bi bi-arrow-down-up text-warning me-2""></i>Registrar Resgate
                                </h5>
                                <small class=""text-muted"">Resgatar de ");
#nullable restore
#line 186 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                 // The withdrawal modal's subtitle repeats the
                                                                 // encoded investment name after "Resgatar de".
                                                                 Write(Model.Nome);

#line default
#line hidden
#nullable disable
            // Both radios share the name resgateType, so only one can be checked, and each change
            // calls toggleResgateType. Total starts checked, so the modal first shows the
            // total-withdrawal layout and hides the partial amount field.
            WriteLiteral(@"</small>
                            </div>
                            <button type=""button"" class=""btn-close"" data-bs-dismiss=""modal"" aria-label=""Fechar""></button>
                        </div>
                        <div class=""modal-body p-4"">
                            <!-- Resgate Type Toggle -->
                            <div class=""btn-group w-100 mb-4"" role=""group"">
                                <input type=""radio"" class=""btn-check"" name=""resgateType"" id=""resgateTotalBtn"" value=""total"" checked onchange=""toggleResgateType()"">
                                <label class=""btn btn-outline-warning rounded-start-3"" for=""resgateTotalBtn"">
                                    <i class=""bi bi-wallet2 me-1""></i> Resgate Total
                                </label>
                                <input type=""radio"" class=""btn-check"" name=""resgateType"" id=""resgateParcialBtn"" value=""parcial"" onchange=""toggleResgateType()"">
                                <label class=""btn btn-outline-warning ro");
            WriteLiteral(@"unded-end-3"" for=""resgateParcialBtn"">
                                    <i class=""bi bi-pie-chart me-1""></i> Resgate Parcial
                                </label>
                            </div>

                            <div class=""row g-3"">
                                <div class=""col-md-6"">
                                    <label for=""resgateContaDestino"" class=""form-label fw-bold small text-uppercase"">Conta de Destino</label>
                                    <select id=""resgateContaDestino"" class=""form-select rounded-3"">
                                        ");
            // Same option tag helper sequence as in the contribution dropdown, again with the
            // shared empty value attribute. A separate key string identifies this second element
            // to the scope manager.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "0c1a4d6da3d6cd0da60a05a8577cf3886a09708c2c6c7d6e20a6882341b19e8e29476", async() => {
                WriteLiteral("Carregando contas...");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral(@"
                                    </select>
                                    <small class=""text-muted"">Conta onde o valor líquido será depositado</small>
                                </div>
                                <div class=""col-md-6"">
                                    <label for=""resgateData"" class=""form-label fw-bold small tex");
            WriteLiteral("t-uppercase\">Data do Resgate</label>\r\n                                    <input type=\"date\" id=\"resgateData\" class=\"form-control rounded-3\"");
            // Today's server date, in the same year-month-day form, pre-fills the withdrawal date.
            BeginWriteAttribute("value", " value=\"", 15739, "\"", 15785, 1);
#nullable restore
#line 213 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
WriteAttributeValue("", 15747, DateTime.Today.ToString("yyyy-MM-dd"), 15747, 38, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // The partial amount block is hidden until toggleResgateType shows it. Each keystroke
            // in its field calls calculatePartialResgate, which refreshes the summary figures.
            WriteLiteral(@">
                                </div>
                            </div>

                            <!-- Partial amount input (hidden by default) -->
                            <div id=""partialAmountSection"" class=""mt-3"" style=""display: none;"">
                                <label for=""resgateValorParcial"" class=""form-label fw-bold small text-uppercase"">Valor do Resgate Parcial</label>
                                <div class=""input-group"">
                                    <span class=""input-group-text bg-transparent"">R$</span>
                                    <input type=""text"" id=""resgateValorParcial"" class=""form-control rounded-end-3 fs-5 fw-bold""
                                           placeholder=""0,00"" inputmode=""decimal"" onkeyup=""calculatePartialResgate()"">
                                </div>
                                <small class=""text-muted"">
                                    Saldo disponível: <strong>");
#nullable restore
#line 222 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                        // The available balance shown here is SaldoLiquido.
                                                        // The script gets the same figure as
                                                        // totalSaldoLiquido and rejects a partial withdrawal
                                                        // above it.
                                                        Write(Model.SaldoLiquido.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</strong>
                                </small>
                            </div>

                            <!-- Summary Card -->
                            <div class=""card border-0 bg-light rounded-3 mt-4"" id=""resgateSummaryCard"">
                                <div class=""card-body"">
                                    <h6 class=""fw-bold mb-3""><i class=""bi bi-calculator me-2""></i>Resumo do Resgate</h6>
                                    <div class=""row g-2 small"">
                                        <div class=""col-6"">
                                            <div class=""text-muted"">Valor Bruto (Principal + Rendimento)</div>
                                            <div class=""fw-bold fs-6"" id=""resgateValorBruto"">");
#nullable restore
#line 229 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                                   // The gross value is principal plus gross yield:
                                                                                   // 10,000 plus 500 shows as 10,500 in currency
                                                                                   // format. recalcResgateLiquido overwrites this text
                                                                                   // whenever it runs with a usable amount.
                                                                                   Write((Model.SaldoPrincipal + Model.RendimentoBruto).ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</div>
                                        </div>
                                        <div class=""col-6"" id=""resgateYieldTaxSection"">
                                            <label class=""text-muted d-block"">Rendimento Bruto <small class=""text-info"">(editável)</small></label>
                                            <div class=""input-group input-group-sm"">
                                                <span class=""input-group-text bg-transparent text-success border-success border-opacity-25 px-2"">R$</span>
                                                <input type=""text"" id=""resgateRendBrutoInput"" class=""form-control border-success border-opacity-25 fw-bold text-success""");
            BeginWriteAttribute("value", "\r\n                                                       value=\"", 18309, "\"", 18479, 1);
#nullable restore
#line 231 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
// The editable field gets a plain comma-decimal number. InvariantCulture gives a dot and no
// thousands separator, then the dot becomes a comma, so 1234.5 becomes "1234,50". parseBRL turns
// that back into 1234.5, which is why culture-formatted currency text is not used here.
WriteAttributeValue("", 18373, Model.RendimentoBruto.ToString("F2", System.Globalization.CultureInfo.InvariantCulture).Replace(".", ","), 18373, 106, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@"
                                                       inputmode=""decimal"" onkeyup=""recalcResgateLiquido()"">
                                            </div>
                                        </div>
                                        <div class=""col-4 mt-2 resgateYieldTaxRow"">
                                            <label class=""text-muted d-block"">IR <span class=""badge bg-danger bg-opacity-10 text-danger"" id=""resgateIRPct""></span> <small class=""text-info"">(editável)</small></label>
                                            <div class=""input-group input-group-sm"">
                                                <span class=""input-group-text bg-transparent text-danger border-danger border-opacity-25 px-2"">R$</span>
                                                <input type=""text"" id=""resgateIRInput"" class=""form-control border-danger border-opacity-25 fw-bold text-danger""");
            BeginWriteAttribute("value", "\r\n                                                       value=\"", 19392, "\"", 19549, 1);
#nullable restore
#line 238 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
// The IR field is filled the same way as the gross yield field, with a comma decimal and no
// grouping, so parseBRL reads it back unchanged.
WriteAttributeValue("", 19456, Model.IR.ToString("F2", System.Globalization.CultureInfo.InvariantCulture).Replace(".", ","), 19456, 93, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@"
                                                       inputmode=""decimal"" onkeyup=""recalcResgateLiquido()"">
                                            </div>
                                        </div>
                                        <div class=""col-4 mt-2 resgateYieldTaxRow"">
                                            <label class=""text-muted d-block"">IOF <small class=""text-info"">(editável)</small></label>
                                            <div class=""input-group input-group-sm"">
                                                <span class=""input-group-text bg-transparent text-warning border-warning border-opacity-25 px-2"">R$</span>
                                                <input type=""text"" id=""resgateIOFInput"" class=""form-control border-warning border-opacity-25 fw-bold text-warning""");
            BeginWriteAttribute("value", "\r\n                                                       value=\"", 20386, "\"", 20544, 1);
#nullable restore
#line 245 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
// The IOF field uses the same comma-decimal form, and every keystroke in it triggers the same net
// recalculation.
WriteAttributeValue("", 20450, Model.IOF.ToString("F2", System.Globalization.CultureInfo.InvariantCulture).Replace(".", ","), 20450, 94, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@"
                                                       inputmode=""decimal"" onkeyup=""recalcResgateLiquido()"">
                                            </div>
                                        </div>
                                        <div class=""col-4 mt-2 resgateYieldTaxRow"">
                                            <div class=""text-muted"">Total Impostos</div>
                                            <div class=""fw-bold text-danger"" id=""resgateTotalImpostos"">- ");
#nullable restore
#line 251 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                                                // The starting tax total repeats the IR plus IOF sum
                                                                                                // of the main card. After the first recalculation
                                                                                                // the script writes the sum of the edited fields
                                                                                                // here instead.
                                                                                                Write((Model.IR + Model.IOF).ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</div>
                                        </div>
                                    </div>
                                    <hr>
                                    <div class=""d-flex justify-content-between align-items-center"">
                                        <div>
                                            <div class=""text-muted small"">Valor Líquido a Receber</div>
                                            <div class=""fw-bold fs-4 text-primary"" id=""resgateValorLiquido"">");
#nullable restore
#line 258 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                                         // The starting net value comes straight from the
                                                                                         // model. After an edit or a toggle it is replaced by
                                                                                         // the script's figure, gross minus IR minus IOF.
                                                                                         Write(Model.SaldoLiquido.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</div>
                                        </div>
                                        <div class=""text-end"">
                                            <div class=""text-muted small"">Saindo do Investimento</div>
                                            <div class=""fw-bold text-secondary"" id=""resgateSaindoInvest"">");
#nullable restore
#line 261 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                                     // "Saindo do Investimento" starts as the same gross
                                                                                     // figure as the summary's first cell. For a partial
                                                                                     // withdrawal the script sets it to the requested
                                                                                     // amount.
                                                                                     Write((Model.SaldoPrincipal + Model.RendimentoBruto).ToString("C"));

#line default
#line hidden
#nullable disable
            // The FIFO note and the partial note after it are swapped by toggleResgateType. Only
            // the one matching the checked radio is visible.
            WriteLiteral(@"</div>
                                        </div>
                                    </div>
                                </div>
                            </div>

                            <!-- FIFO Explanation (only shown for total resgate) -->
                            <div class=""alert alert-info bg-info bg-opacity-10 border-info border-opacity-25 small mt-3 mb-0"" id=""resgateInfoFIFO"">
                                <i class=""bi bi-info-circle me-1""></i>
                                <strong>Regra FIFO:</strong> O resgate total consome aportes do mais antigo ao mais recente, aproveitando as menores alíquotas de IR.
                                Produtos isentos (LCI/LCA/CRI/CRA) não sofrem desconto de IR.
                            </div>
                            <!-- Partial info -->
                            <div class=""alert alert-info bg-info bg-opacity-10 border-info border-opacity-25 small mt-3 mb-0"" id=""resgateInfoParcial"" style=""display: none;"">
  ");
            WriteLiteral(@"                              <i class=""bi bi-info-circle me-1""></i>
                                O resgate parcial transfere o valor exato solicitado para a conta de destino.
                            </div>
                        </div>
                        <div class=""modal-footer border-0 px-4 pb-4"">
                            <button type=""button"" class=""btn btn-light rounded-3"" data-bs-dismiss=""modal"">Cancelar</button>
                            <button type=""button"" class=""btn btn-warning rounded-3 px-4"" onclick=""submitResgate()"" id=""btnSubmitResgate"">
                                <i class=""bi bi-check-circle me-1""></i> Confirmar Resgate
                            </button>
                        </div>
                    </div>
                </div>
            </div>
        </div>
    </div>

    <!-- ═══════════════════════════════════════════ -->
    <!--  📊 Rendimento por Aporte                  -->
    <!-- ═══════════════════════════════════════════ -->
");
#nullable restore
#line 293 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
     // The per-contribution card is written only when Aportes is non-null and has at least one
     // item. When it is null or empty, the whole card, header included, is left out.
     if (Model.Aportes != null && Model.Aportes.Any())
    {

#line default
#line hidden
#nullable disable
            WriteLiteral(@"    <div class=""row mt-4"">
        <div class=""col-12"">
            <div class=""card border-0 shadow-sm"">
                <div class=""card-header bg-transparent border-0 py-3"">
                    <div class=""d-flex justify-content-between align-items-center"">
                        <h5 class=""card-title fw-bold mb-0"">
                            <i class=""bi bi-layers text-primary me-2""></i>Rendimento por Aporte
                        </h5>
                        <span class=""badge bg-primary bg-opacity-10 text-primary rounded-pill px-3 py-2"">
                            <i class=""bi bi-stack me-1""></i> ");
#nullable restore
#line 302 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                        // The badge shows the number of contributions,
                                                        // followed by the literal " aporte(s)".
                                                        Write(Model.Aportes.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral(@" aporte(s)
                        </span>
                    </div>
                </div>
                <div class=""card-body pt-0"">
                    <div class=""alert alert-info bg-info bg-opacity-10 border-info border-opacity-25 small mb-3"">
                        <i class=""bi bi-info-circle me-1""></i>
                        Cada aporte tem seu próprio prazo e faixa de IR. Aportes mais antigos rendem mais e podem ter alíquota menor.
                    </div>
                    <div class=""table-responsive"">
                        <table class=""table table-hover align-middle mb-0"" style=""font-size: 0.85rem;"">
                            <thead class=""bg-light"">
                                <tr>
                                    <th class=""py-2 text-uppercase small text-muted"">Data</th>
                                    <th class=""py-2 text-uppercase small text-muted text-end"">Valor Aplicado</th>
                                    <th class=""py-2 text-uppercase small text-muted text-center"">Dias</th>
                                    <th class=""py-2 text-uppercase small text-muted text-end"">Rend. Bruto</th>
                                    <th class=""py-2 text-uppercase small text-muted text-end"">IR</th>
                                    <th class=""py-2 text-uppercase small text-muted text-end"">IOF</th>
                                    <th class=""py-2 text-uppercase small text-muted text-end"">Rend. Líquido</th>
                                    <th class=""py-2 text-uppercase small text-muted text-end"">Saldo Líquido</th>
                                </tr>
                            </thead>
                            <tbody>
");
#nullable restore
#line 330 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                 // Rows are ordered by contribution date, oldest first, whatever
                                 // order the model supplies them in.
                                 foreach (var aporte in Model.Aportes.OrderBy(a => a.Data))
                                {
                                    // The IR rate label depends on how long each contribution has
                                    // been held: up to 180 days it is 22,5%, up to 360 it is 20%,
                                    // up to 720 it is 17,5%, and above that 15%. Dias 200 gives
                                    // 20% and Dias 721 gives 15%. The label appears only as a
                                    // tooltip; the IR amount itself comes from the model.
                                    var irPrazo = aporte.Dias <= 180 ? "22,5%" : aporte.Dias <= 360 ? "20%" : aporte.Dias <= 720 ? "17,5%" : "15%";

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                                    <tr>
                                        <td>
                                            <span class=""fw-medium"">");
#nullable restore
#line 334 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                               Write(aporte.Data.ToString("dd/MM/yyyy"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                                        </td>\r\n                                        <td class=\"text-end\">");
#nullable restore
#line 336 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                        // Each row's applied value is formatted in the
                                                        // current culture's currency, like every other money
                                                        // cell on the page.
                                                        Write(aporte.Valor.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</td>
                                        <td class=""text-center"">
                                            <span");
            // The badge colour uses the same boundaries as the IR label: above 720 days success,
            // above 360 info, above 180 warning with dark text, otherwise danger. Dias 180 is
            // danger and 181 is warning. The 5 is the number of class pieces written next, joined
            // by spaces.
            BeginWriteAttribute("class", " class=\"", 27191, "\"", 27363, 5);
            WriteAttributeValue("", 27199, "badge", 27199, 5, true);
            WriteAttributeValue(" ", 27204, 
#nullable restore
#line 337 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                              aporte.Dias > 720 ? "bg-success" : aporte.Dias > 360 ? "bg-info" : aporte.Dias > 180 ? "bg-warning text-dark" : "bg-danger"

#line default
#line hidden
#nullable disable
            , 27205, 126, false);
            WriteAttributeValue(" ", 27331, "bg-opacity-75", 27332, 14, true);
            WriteAttributeValue(" ", 27345, "rounded-pill", 27346, 13, true);
            WriteAttributeValue(" ", 27358, "px-2", 27359, 5, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                                ");
#nullable restore
#line 338 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                           Write(aporte.Dias);

#line default
#line hidden
#nullable disable
            WriteLiteral(" d\r\n                                            </span>\r\n                                        </td>\r\n                                        <td class=\"text-end text-success\">+ ");
#nullable restore
#line 341 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                       Write(aporte.RendimentoBruto.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                        <td class=\"text-end text-danger\">\r\n                                            <span");
            // The tooltip reads "Alíquota:", a space and the rate label, as in "Alíquota: 17,5%".
            // The 2 counts those two pieces.
            BeginWriteAttribute("title", " title=\"", 27775, "\"", 27804, 2);
            WriteAttributeValue("", 27783, "Alíquota:", 27783, 9, true);
            WriteAttributeValue(" ", 27792, 
#nullable restore
#line 342 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                irPrazo

#line default
#line hidden
#nullable disable
            , 27793, 11, false);
            EndWriteAttribute();
            WriteLiteral(">- ");
#nullable restore
#line 342 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                                     Write(aporte.IR.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                                        </td>\r\n                                        <td class=\"text-end text-warning\">- ");
#nullable restore
#line 344 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                       Write(aporte.IOF.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                        <td class=\"text-end text-success fw-bold\">+ ");
#nullable restore
#line 345 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                                // Net yield and net balance per row come from the
                                                                                // model as given; the view does not subtract IR or
                                                                                // IOF itself.
                                                                                Write(aporte.RendimentoLiquido.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                        <td class=\"text-end fw-bold\">");
#nullable restore
#line 346 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                       Write(aporte.SaldoLiquido.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    </tr>\r\n");
#nullable restore
#line 348 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                            </tbody>
                            <tfoot class=""border-top"">
                                <tr class=""fw-bold bg-light"">
                                    <td>TOTAL</td>
                                    <td class=""text-end"">");
#nullable restore
#line 352 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                    // Footer totals sum each column over all
                                                    // contributions, so they match the rows above. The
                                                    // Dias column is left empty in the footer.
                                                    Write(Model.Aportes.Sum(a => a.Valor).ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td></td>\r\n                                    <td class=\"text-end text-success\">+ ");
#nullable restore
#line 354 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                   Write(Model.Aportes.Sum(a => a.RendimentoBruto).ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td class=\"text-end text-danger\">- ");
#nullable restore
#line 355 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                Write(Model.Aportes.Sum(a => a.IR).ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td class=\"text-end text-warning\">- ");
#nullable restore
#line 356 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                 Write(Model.Aportes.Sum(a => a.IOF).ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td class=\"text-end text-success\">+ ");
#nullable restore
#line 357 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                      Write(Model.Aportes.Sum(a => a.RendimentoLiquido).ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td class=\"text-end\">");
#nullable restore
#line 358 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                    Write(Model.Aportes.Sum(a => a.SaldoLiquido).ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</td>
                                </tr>
                            </tfoot>
                        </table>
                    </div>
                </div>
            </div>
        </div>
    </div>
");
#nullable restore
#line 367 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
    }

#line default
#line hidden
#nullable disable
            // Starting state before the script runs: the count badge reads "Carregando...", the
            // spinner is visible, and the summary tiles, the empty message and the table are
            // hidden. loadMovimentacoes shows or hides them depending on the response.
            WriteLiteral(@"
    <!-- ═══════════════════════════════════════════ -->
    <!--  💰 Movimentações da Conta de Investimento -->
    <!-- ═══════════════════════════════════════════ -->
    <div class=""row mt-4"">
        <div class=""col-12"">
            <div class=""card border-0 shadow-sm"">
                <div class=""card-header bg-transparent border-0 py-3"">
                    <div class=""d-flex justify-content-between align-items-center"">
                        <h5 class=""card-title fw-bold mb-0"">
                            <i class=""bi bi-receipt text-success me-2""></i>Movimentações
                        </h5>
                        <span id=""movCount"" class=""badge bg-secondary bg-opacity-10 text-secondary rounded-pill px-3 py-2"">
                            <i class=""bi bi-hourglass-split me-1""></i> Carregando...
                        </span>
                    </div>
                </div>
                <div class=""card-body"">
                    <!-- Summary tiles -->
                    <div class=""row g-3 mb-4"" id=""movSummary"" style=""display: none;"">
              ");
            WriteLiteral(@"          <div class=""col-sm-4"">
                            <div class=""p-3 bg-success bg-opacity-10 rounded-3 text-center"">
                                <div class=""text-muted small mb-1"">
                                    <i class=""bi bi-arrow-down-circle text-success me-1""></i>Entradas
                                </div>
                                <div class=""fw-bold fs-5 text-success"" id=""movEntradas"">R$ 0,00</div>
                            </div>
                        </div>
                        <div class=""col-sm-4"">
                            <div class=""p-3 bg-danger bg-opacity-10 rounded-3 text-center"">
                                <div class=""text-muted small mb-1"">
                                    <i class=""bi bi-arrow-up-circle text-danger me-1""></i>Saídas
                                </div>
                                <div class=""fw-bold fs-5 text-danger"" id=""movSaidas"">R$ 0,00</div>
     ");
            // The third tile, movTotal, holds the number of movements, not a money amount; the
            // script writes the array length into it.
            WriteLiteral(@"                       </div>
                        </div>
                        <div class=""col-sm-4"">
                            <div class=""p-3 bg-primary bg-opacity-10 rounded-3 text-center"">
                                <div class=""text-muted small mb-1"">
                                    <i class=""bi bi-receipt-cutoff text-primary me-1""></i>Total
                                </div>
                                <div class=""fw-bold fs-5 text-primary"" id=""movTotal"">0</div>
                            </div>
                        </div>
                    </div>

                    <!-- Movements table -->
                    <div id=""movLoading"" class=""text-center py-4"">
                        <div class=""spinner-border spinner-border-sm text-success"" role=""status""></div>
                        <span class=""ms-2 text-muted"">Carregando movimentações...</span>
                    </div>
                    <div id=""movEmpty"" class=""text-center py-4""");
            WriteLiteral(@" style=""display: none;"">
                        <div class=""fs-1 mb-2"">📭</div>
                        <p class=""text-muted mb-1"">Nenhuma movimentação encontrada</p>
                        <small class=""text-muted"">Faça uma transferência para esta conta</small>
                    </div>
                    <div class=""table-responsive"" id=""movTable"" style=""display: none;"">
                        <table class=""table table-hover align-middle mb-0"">
                            <thead>
                                <tr>
                                    <th class=""text-muted small fw-bold text-uppercase border-0"">Tipo</th>
                                    <th class=""text-muted small fw-bold text-uppercase border-0"">Descrição</th>
                                    <th class=""text-muted small fw-bold text-uppercase border-0"">Data</th>
                                    <th class=""text-muted small fw-bold text-uppercase border-0 text-end"">Valor</th>
     ");
            // The tbody with id movRows starts empty; the script appends one row per movement,
            // newest first.
            WriteLiteral(@"                           </tr>
                            </thead>
                            <tbody id=""movRows"">
                            </tbody>
                        </table>
                    </div>
                </div>
            </div>
        </div>
    </div>
</div>

");
            // Registers the section named Scripts. Its lambda runs when a layout renders that
            // section, not here, so the markup above exists before these scripts are placed.
            DefineSection("Scripts", async() => {
                // The Chart.js script tag comes before the inline script, so the global Chart
                // constructor already exists when the chart is created.
                WriteLiteral(@"
    <script src=""/lib/chart.js/chart.umd.min.js""></script>
    <script>
        const ctx = document.getElementById('evolucaoChart').getContext('2d');
        const dias = ");
#nullable restore
#line 463 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
               // Dias, SaldoLiquido and SaldoPrincipal are written as bare JavaScript numbers. The
               // decimals use InvariantCulture so the separator is always a dot; a culture that
               // used a comma would split the value into separate tokens and break the script.
               Write(Model.Dias);

#line default
#line hidden
#nullable disable
                WriteLiteral(";\r\n        const totalLiquido = ");
#nullable restore
#line 464 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                        Write(Model.SaldoLiquido.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                WriteLiteral(";\r\n        const inicial = ");
#nullable restore
#line 465 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                   Write(Model.SaldoPrincipal.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                // The chart is a straight line from the principal to the net balance, not real
                // history. The count of segments is kept between 6 and 12: 400 days gives 12, 45
                // days gives 6. Point i is dated today minus dias plus the floor of dias/segments
                // times i, and valued at inicial plus the gain over segments times i. With inicial
                // 1000, totalLiquido 1120 and 6 segments the points are 1000, 1020 and so on up to
                // 1120.
                WriteLiteral(@";

        const labels = [];
        const data = [];
        const segments = Math.min(12, Math.max(6, Math.floor(dias / 30)));
        for (let i = 0; i <= segments; i++) {
            const d = new Date();
            d.setDate(d.getDate() - dias + Math.floor((dias / segments) * i));
            labels.push(d.toLocaleDateString('pt-BR', { month: 'short', year: '2-digit' }));
            const val = inicial + ((totalLiquido - inicial) / segments) * i;
            data.push(val);
        }

        new Chart(ctx, {
            type: 'line',
            data: {
                labels: labels,
                datasets: [{
                    label: 'Saldo Líquido',
                    data: data,
                    borderColor: '#0d6efd',
                    backgroundColor: 'rgba(13, 110, 253, 0.05)',
                    borderWidth: 3,
                    pointRadius: 4,
                    pointBackgroundColor: '#fff',
                    pointBorderWidth: 2,
                    ");
                // maintainAspectRatio set to false lets the chart fill the 300-pixel box around
                // the canvas. The y-axis callback prefixes "R$ " to each tick formatted with pt-BR
                // grouping, and the legend is hidden since there is only one dataset.
                WriteLiteral(@"fill: true,
                    tension: 0.4
                }]
            },
            options: {
                responsive: true,
                maintainAspectRatio: false,
                plugins: { legend: { display: false } },
                scales: {
                    y: {
                        ticks: {
                            callback: function (value) {
                                return 'R$ ' + value.toLocaleString('pt-BR');
                            }
                        }
                    }
                }
            }
        });

        function confirmDelete() {
            if (confirm('Deseja realmente excluir este ativo de sua carteira?')) {
                alert('Ação será implementada na integração com as contas.');
            }
        }

        // ═══════════════════════════════════════
        //  Investment data from Model (server-rendered)
        // ═══════════════════════════════════════
        const investContaId = ");
#nullable restore
#line 545 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                         // The account id is written as a raw number. It is used both to leave
                         // this investment's own account out of the dropdowns and as the target or
                         // source account in the POST bodies.
                         Write(Model.ContaId);

#line default
#line hidden
#nullable disable
                WriteLiteral(";\r\n        const investProduto = ");
#nullable restore
#line 546 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                          // Json.Serialize emits a quoted, escaped JavaScript string literal, with
                          // "CDB" when Produto is null. The name below is serialized the same way,
                          // so quotes in it cannot end the string early.
                          Write(Json.Serialize(Model.Produto ?? "CDB"));

#line default
#line hidden
#nullable disable
                WriteLiteral(";\r\n        const investNome = ");
#nullable restore
#line 547 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                        Write(Json.Serialize(Model.Nome));

#line default
#line hidden
#nullable disable
                WriteLiteral(";\r\n        const totalSaldoPrincipal = ");
#nullable restore
#line 548 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                               // The totals are written again under names used by the withdrawal
                               // functions, in the same invariant, dot-decimal form, so they can
                               // be used directly in arithmetic.
                               Write(Model.SaldoPrincipal.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                WriteLiteral(";\r\n        const totalRendBruto = ");
#nullable restore
#line 549 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                           Write(Model.RendimentoBruto.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                WriteLiteral(";\r\n        const totalIR = ");
#nullable restore
#line 550 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                    Write(Model.IR.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                WriteLiteral(";\r\n        const totalIOF = ");
#nullable restore
#line 551 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                     Write(Model.IOF.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                WriteLiteral(";\r\n        const totalSaldoLiquido = ");
#nullable restore
#line 552 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                              Write(Model.SaldoLiquido.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                // Opens an array literal that the server-side loop below fills with one object per
                // contribution.
                WriteLiteral(@";

        // Per-aporte data for FIFO partial resgate
        const aporteData = [
");
#nullable restore
#line 555 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
             // When Aportes is null nothing is written and the array stays empty. Otherwise the
             // contributions are sorted by date and written oldest first, matching the table
             // order.
             if (Model.Aportes != null)
            {
                var aportesOrdenados = Model.Aportes.OrderBy(a => a.Data).ToList();
                for (int i = 0; i < aportesOrdenados.Count; i++)
                {
                    var aporte = aportesOrdenados[i];

#line default
#line hidden
#nullable disable
                WriteLiteral("\r\n            { valor: ");
#nullable restore
#line 559 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                     // The applied value uses two decimals; the per-contribution yield and tax
                     // figures below use F6, which keeps fractions of a cent. All of them use
                     // InvariantCulture so the array stays valid JavaScript.
                     Write(aporte.Valor.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                WriteLiteral(", dias: ");
#nullable restore
#line 559 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                                                                                                 Write(aporte.Dias);

#line default
#line hidden
#nullable disable
                WriteLiteral(", rendBruto: ");
#nullable restore
#line 559 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                                                                                                                               Write(aporte.RendimentoBruto.ToString("F6", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                WriteLiteral(", ir: ");
#nullable restore
#line 559 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                                                                                                                                                                                     Write(aporte.IR.ToString("F6", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                WriteLiteral(", iof: ");
#nullable restore
#line 559 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                                                                                                                                                                                                                                      Write(aporte.IOF.ToString("F6", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                WriteLiteral(", rendLiq: ");
#nullable restore
#line 559 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                                                                                                                                                                                                                                                                                       Write(aporte.RendimentoLiquido.ToString("F6", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                WriteLiteral(", saldoLiq: ");
#nullable restore
#line 559 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                 Write(aporte.SaldoLiquido.ToString("F6", System.Globalization.CultureInfo.InvariantCulture));

#line default
#line hidden
#nullable disable
                WriteLiteral(" }");
#nullable restore
#line 559 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                                             // A comma follows every object except the last: with
                                                                                                                                                                                                                                                                                                                                                                                                                             // three contributions, indices 0 and 1 get one and
                                                                                                                                                                                                                                                                                                                                                                                                                             // index 2 does not, so the array literal never ends
                                                                                                                                                                                                                                                                                                                                                                                                                             // with a trailing comma.
                                                                                                                                                                                                                                                                                                                                                                                                                             Write(i < aportesOrdenados.Count - 1 ? "," : "");

#line default
#line hidden
#nullable disable
                WriteLiteral("\r\n                ");
#nullable restore
#line 560 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                }
            }

#line default
#line hidden
#nullable disable
                // parseBRL keeps only digits, commas, dots and minus signs, drops every dot, then
                // turns the first comma into a dot: "R$ 1.234,56" becomes 1234.56. Empty input and
                // unparsable input both give 0. loadContasForDropdowns leaves out this
                // investment's account and accounts of type 'I', replaces both selects' options
                // with a blank prompt plus the rest, and preselects the only account when exactly
                // one remains. A non-OK response gives an empty list; a thrown error is logged and
                // the loading option stays.
                WriteLiteral(@"        ];

        // Isento de IR? (LCI, LCA, CRI, CRA, Poupança)
        const produtosIsentos = ['LCI', 'LCA', 'CRI', 'CRA', 'POUPANCA', 'POUPANÇA'];
        const isIsentoIR = produtosIsentos.some(p => investProduto.toUpperCase().includes(p));

        function formatBRL(val) {
            return val.toLocaleString('pt-BR', { style: 'currency', currency: 'BRL' });
        }

        function parseBRL(str) {
            if (!str) return 0;
            return parseFloat(str.replace(/[^\d,.-]/g, '').replace(/\./g, '').replace(',', '.')) || 0;
        }

        // ═══════════════════════════════════════
        //  Load accounts for dropdowns
        // ═══════════════════════════════════════
        async function loadContasForDropdowns() {
            try {
                const resp = await fetch('/Investimentos/GetContasForTransfer');
                const contas = resp.ok ? await resp.json() : [];
                const filtered = contas.filter(c => c.contaId !== investContaId && c.contaTipo !== 'I');

                ['aporteContaOrigem', 'resgateContaDestino'].forEach(selectId => {
                    const sel = document.getElementById(selectId);
                    sel.innerHTML = '<option value="""">Selecione uma conta...</option>';
                    filtered.forEach(c => {
                        const opt = document.createElement('option');
                        opt.value = c.contaId;
                        opt.textContent = c.contaDes;
                        sel.appendChild(opt);
                    });
                    // Auto-select first if only one
                    if (filtered.length === 1) sel.value = filtered[0].contaId;
                });
            } catch (err) {
                console.error('Error loading contas:', err);
            }
        }
        loadContasForDropdowns();

        // ═══════════════════════════════════════
        //  Resgate Type Toggle
        // ═══════════════════════════════════════
        function toggle");
                // Shows the partial field only for partial withdrawals, hides the yield and tax
                // inputs and the FIFO note for them, and shows the partial note instead. The empty
                // string for display restores each element's stylesheet value rather than forcing
                // block.
                WriteLiteral(@"ResgateType() {
            const isTotal = document.getElementById('resgateTotalBtn').checked;
            document.getElementById('partialAmountSection').style.display = isTotal ? 'none' : 'block';

            // Hide yield/tax fields for partial resgate (partial = exact amount transfer, no yield/tax)
            document.getElementById('resgateYieldTaxSection').style.display = isTotal ? '' : 'none';
            document.querySelectorAll('.resgateYieldTaxRow').forEach(el => el.style.display = isTotal ? '' : 'none');
            document.getElementById('resgateInfoFIFO').style.display = isTotal ? '' : 'none';
            document.getElementById('resgateInfoParcial').style.display = isTotal ? 'none' : '';

            if (isTotal) {
                // Reset inputs to total calculated values
                document.getElementById('resgateRendBrutoInput').value = totalRendBruto.toFixed(2).replace('.', ',');
                document.getElementById('resgateIRInput').value = totalIR.toFixed(2).repla");
                // Switching back to total resets the three editable fields to the model totals in
                // comma-decimal form, discarding the user's edits, before recalculating. In
                // partial mode, recalcResgateLiquido shows the requested amount as gross, net and
                // outgoing value. With no amount or zero it returns early and leaves the previous
                // figures on screen.
                WriteLiteral(@"ce('.', ',');
                document.getElementById('resgateIOFInput').value = totalIOF.toFixed(2).replace('.', ',');
            }
            recalcResgateLiquido();
        }

        // Recalculate liquid value when user edits rendimento, IR or IOF
        function recalcResgateLiquido() {
            const isTotal = document.getElementById('resgateTotalBtn').checked;

            if (!isTotal) {
                // Partial: exact amount transfer — no yield/tax
                const requestedVal = parseBRL(document.getElementById('resgateValorParcial').value);
                if (requestedVal <= 0) return;
                document.getElementById('resgateValorBruto').textContent = formatBRL(requestedVal);
                document.getElementById('resgateValorLiquido').textContent = formatBRL(requestedVal);
                document.getElementById('resgateSaindoInvest').textContent = formatBRL(requestedVal);
                return;
            }

            // Total: full calculation wit");
                // Total mode reads the edited yield, IR and IOF back through parseBRL, while the
                // principal always comes from the model. With principal 10000, yield 500, IR 100
                // and IOF 0, gross is 10500, taxes show as "- R$ 100,00" and net is 10400.
                WriteLiteral(@"h yield and taxes
            const principal = totalSaldoPrincipal;
            const rendBruto = parseBRL(document.getElementById('resgateRendBrutoInput').value);
            const ir = parseBRL(document.getElementById('resgateIRInput').value);
            const iof = parseBRL(document.getElementById('resgateIOFInput').value);
            const bruto = principal + rendBruto;
            const liquido = bruto - ir - iof;

            document.getElementById('resgateValorBruto').textContent = formatBRL(bruto);
            document.getElementById('resgateTotalImpostos').textContent = '- ' + formatBRL(ir + iof);
            document.getElementById('resgateValorLiquido').textContent = formatBRL(liquido);
            document.getElementById('resgateSaindoInvest').textContent = formatBRL(bruto);
        }

        // ═══════════════════════════════════════
        //  Partial Resgate Calculation (FIFO)
        // ═══════════════════════════════════════
        function calculatePartialResgate() {");
                // calculatePartialResgate ignores empty or non-positive amounts and otherwise
                // defers to recalcResgateLiquido. submitAporte checks in order: no account
                // selected (parseInt of an empty value is NaN, which counts as false), an amount
                // of zero or less, then a missing date. An empty description falls back to "Aporte
                // em" plus the name, matching the input's placeholder.
                WriteLiteral(@"
            // Partial resgate: exact amount transfer, no yield/tax calculation
            const requestedVal = parseBRL(document.getElementById('resgateValorParcial').value);
            if (requestedVal <= 0) return;
            recalcResgateLiquido();
        }

        // ═══════════════════════════════════════
        //  Submit Aporte (Transfer to Investment)
        // ═══════════════════════════════════════
        async function submitAporte() {
            const contaOrigemId = parseInt(document.getElementById('aporteContaOrigem').value);
            const valor = parseBRL(document.getElementById('aporteValor').value);
            const data = document.getElementById('aporteData').value;
            const descricao = document.getElementById('aporteDescricao').value || `Aporte em ${investNome}`;

            if (!contaOrigemId) { alert('Selecione uma conta de origem.'); return; }
            if (valor <= 0) { alert('Informe um valor válido.'); return; }
            if (!data) { ale");
                // The button is disabled and shows a spinner while the request runs, so a second
                // click cannot send a duplicate aporte. The body names this investment's account
                // as the destination and sends the parsed amount as a JSON number.
                WriteLiteral(@"rt('Informe a data.'); return; }

            const btn = document.getElementById('btnSubmitAporte');
            btn.disabled = true;
            btn.innerHTML = '<span class=""spinner-border spinner-border-sm me-1""></span> Processando...';

            try {
                const resp = await fetch('/Investimentos/ProcessarAporte', {
                    method: 'POST',
                    headers: { 'Content-Type': 'application/json' },
                    body: JSON.stringify({
                        contaOrigemId: contaOrigemId,
                        contaDestinoId: investContaId,
                        valor: valor,
                        data: data,
                        descricao: descricao
                    })
                });
                const result = await resp.json();
                if (result.success) {
                    location.reload();
                } else {
                    alert(result.message || 'Erro ao registrar aporte.');
                   ");
                // On success the page reloads to show the new balances. On a reported failure, or
                // when the request or JSON parsing throws, the button is re-enabled and its
                // original label restored so the user can retry.
                WriteLiteral(@" btn.disabled = false;
                    btn.innerHTML = '<i class=""bi bi-check-circle me-1""></i> Confirmar Aporte';
                }
            } catch (err) {
                alert('Erro de conexão: ' + err.message);
                btn.disabled = false;
                btn.innerHTML = '<i class=""bi bi-check-circle me-1""></i> Confirmar Aporte';
            }
        }

        // ═══════════════════════════════════════
        //  Submit Resgate (Transfer from Investment)
        // ═══════════════════════════════════════
        async function submitResgate() {
            const contaDestinoId = parseInt(document.getElementById('resgateContaDestino').value);
            const data = document.getElementById('resgateData').value;
            const isTotal = document.getElementById('resgateTotalBtn').checked;

            if (!contaDestinoId) { alert('Selecione uma conta de destino.'); return; }
            if (!data) { alert('Informe a data.'); return; }

            let rendimentoBr");
                // In total mode the withdrawal takes the model principal plus the edited yield as
                // the gross amount leaving the investment, and that gross minus the edited IR and
                // IOF as the net deposit. The account and date are checked before any amounts are
                // read.
                WriteLiteral(@"uto, irDesconto, iofDesconto, valorPrincipal, valorBrutoSaida, valorLiquidoDeposito;

            if (isTotal) {
                // Total: use editable yield/tax fields
                rendimentoBruto = parseBRL(document.getElementById('resgateRendBrutoInput').value);
                irDesconto = parseBRL(document.getElementById('resgateIRInput').value);
                iofDesconto = parseBRL(document.getElementById('resgateIOFInput').value);
                valorPrincipal = totalSaldoPrincipal;
                valorBrutoSaida = valorPrincipal + rendimentoBruto;
                valorLiquidoDeposito = valorBrutoSaida - irDesconto - iofDesconto;
            } else {
                // Partial: exact amount, no yield/tax
                const requestedVal = parseBRL(document.getElementById('resgateValorParcial').value);
                if (requestedVal <= 0) { alert('Informe o valor do resgate parcial.'); return; }
                if (requestedVal > totalSaldoLiquido) { alert('Valor excede o saldo ");
                // A partial withdrawal must be above zero and no more than totalSaldoLiquido; 1500
                // against a net balance of 1200 is rejected. It moves exactly the requested
                // amount, with yield and taxes set to zero, so gross, net and principal are all
                // that amount. The description text says whether the withdrawal was total or
                // partial.
                WriteLiteral(@"disponível.'); return; }
                rendimentoBruto = 0;
                irDesconto = 0;
                iofDesconto = 0;
                valorPrincipal = requestedVal;
                valorBrutoSaida = requestedVal;
                valorLiquidoDeposito = requestedVal;
            }

            const descricao = isTotal
                ? `Resgate total de ${investNome}`
                : `Resgate parcial de ${investNome}`;

            const btn = document.getElementById('btnSubmitResgate');
            btn.disabled = true;
            btn.innerHTML = '<span class=""spinner-border spinner-border-sm me-1""></span> Processando...';

            try {
                const resp = await fetch('/Investimentos/ProcessarResgate', {
                    method: 'POST',
                    headers: { 'Content-Type': 'application/json' },
                    body: JSON.stringify({
                        contaOrigemId: investContaId,
                        contaDestinoId: contaDestinoId,
   ");
                // Each amount is rounded to cents before sending: 123.456 becomes 12345.6, rounds
                // to 12346, and is sent as 123.46. The isTotal flag tells the receiving endpoint
                // which kind of withdrawal this is.
                WriteLiteral(@"                     valorBrutoSaida: Math.round(valorBrutoSaida * 100) / 100,
                        valorLiquidoDeposito: Math.round(valorLiquidoDeposito * 100) / 100,
                        irDesconto: Math.round(irDesconto * 100) / 100,
                        iofDesconto: Math.round(iofDesconto * 100) / 100,
                        rendimentoBruto: Math.round(rendimentoBruto * 100) / 100,
                        valorPrincipal: Math.round(valorPrincipal * 100) / 100,
                        data: data,
                        descricao: descricao,
                        isTotal: isTotal
                    })
                });
                const result = await resp.json();
                if (result.success) {
                    location.reload();
                } else {
                    alert(result.message || 'Erro ao registrar resgate.');
                    btn.disabled = false;
                    btn.innerHTML = '<i class=""bi bi-check-circle me-1""></i> Confirmar Resgat");
                // The failure path matches submitAporte's: an alert, then the button is re-enabled
                // with its original "Confirmar Resgate" label.
                WriteLiteral(@"e';
                }
            } catch (err) {
                alert('Erro de conexão: ' + err.message);
                btn.disabled = false;
                btn.innerHTML = '<i class=""bi bi-check-circle me-1""></i> Confirmar Resgate';
            }
        }

        // ═══════════════════════════════════════
        //  Fetch investment movements from API
        // ═══════════════════════════════════════
        (async function loadMovimentacoes() {
            const contaId = ");
#nullable restore
#line 835 "/Users/devuser/Documents/GitHub/MZSol1_Refactor-v1.0.7-Local/src/NorsaRo.Web/Views/Investimentos/Detalhe.cshtml"
                       // The same account id is written a second time, as a local constant for the
                       // movements request's query string.
                       Write(Model.ContaId);

#line default
#line hidden
#nullable disable
                // The loader is an immediately invoked async function, so the request starts as
                // soon as the script runs. A non-OK response counts as no movements. The spinner
                // is hidden first; with no movements the empty message and a zero count appear and
                // the function returns, leaving the summary and the table hidden.
                WriteLiteral(@";
            try {
                const resp = await fetch(`/Investimentos/GetMovimentacoesByConta?contaId=${contaId}`);
                const movs = resp.ok ? await resp.json() : [];

                document.getElementById('movLoading').style.display = 'none';

                if (!movs || movs.length === 0) {
                    document.getElementById('movEmpty').style.display = 'block';
                    document.getElementById('movCount').innerHTML = '<i class=""bi bi-receipt me-1""></i> 0 movimentações';
                    return;
                }

                document.getElementById('movSummary').style.display = 'flex';
                document.getElementById('movTable').style.display = 'block';
                document.getElementById('movCount').innerHTML = `<i class=""bi bi-receipt me-1""></i> ${movs.length} movimentação(ões)`;
                document.getElementById('movCount').className = 'badge bg-success bg-opacity-10 text-success rounded-pill px-3 py-2';

               ");
                // Movements are sorted newest first by comparing their date strings, so year-first
                // date text sorts by time and a missing date sorts last. A positive origin-account
                // id marks a transfer, which sets the label and icon. The sign sets the colour:
                // zero counts as an entry. Values 500, -200 and 300 give entries of 800 and exits
                // of -200.
                WriteLiteral(@" let totalEntradas = 0, totalSaidas = 0;
                const rows = document.getElementById('movRows');

                // Sort by date descending
                movs.sort((a, b) => (b.movimentacaoData || '').localeCompare(a.movimentacaoData || ''));

                for (const m of movs) {
                    const val = m.movimentacaoValor || 0;
                    const isTransfer = (m.movimentacaoTrfContaOrigemId || 0) > 0;
                    const isEntry = val >= 0;

                    if (isEntry) totalEntradas += val;
                    else totalSaidas += val;

                    const tipo = isTransfer ? 'Transferência' : (isEntry ? 'Aporte' : 'Resgate');
                    const badgeClass = isTransfer ? 'bg-primary' : (isEntry ? 'bg-success' : 'bg-danger');
                    const iconClass = isTransfer ? 'bi-arrow-left-right' : (isEntry ? 'bi-arrow-down-circle' : 'bi-arrow-up-circle');
                    const valClass = isEntry ? 'text-success' : 'text-danger';

  ");
                // The first ten characters of the date are split on dashes and reversed, turning a
                // year-month-day date into day/month/year; a missing date gives an empty cell. The
                // description and date go in through textContent, so text from the server is shown
                // literally and not parsed as HTML.
                WriteLiteral(@"                  const desc = m.movimentacaoDesc || 'Movimentação';
                    const data = (m.movimentacaoData || '').substring(0, 10).split('-').reverse().join('/');
                    const valFormatted = val.toLocaleString('pt-BR', { style: 'currency', currency: 'BRL' });

                    const tr = document.createElement('tr');
                    tr.innerHTML = `
                        <td>
                            <span class=""badge ${badgeClass} bg-opacity-10 ${valClass} rounded-pill px-3 py-2"">
                                <i class=""bi ${iconClass} me-1""></i>${tipo}
                            </span>
                        </td>
                        <td class=""fw-medium""></td>
                        <td></td>
                        <td class=""text-end fw-bold ${valClass}"">${valFormatted}</td>
                    `;
                    tr.children[1].textContent = desc;
                    tr.children[2].textContent = data;
                    rows.appendChild(tr);
                }

                document.getElementById('movEntradas').textContent");
                // Exits are summed as negative values, so the exit tile shows a negative currency
                // amount. On any thrown error the spinner is hidden and the empty message shown,
                // whatever was already drawn.
                WriteLiteral(@" = totalEntradas.toLocaleString('pt-BR', { style: 'currency', currency: 'BRL' });
                document.getElementById('movSaidas').textContent = totalSaidas.toLocaleString('pt-BR', { style: 'currency', currency: 'BRL' });
                document.getElementById('movTotal').textContent = movs.length;
            } catch (err) {
                console.error('Error loading movimentacoes:', err);
                document.getElementById('movLoading').style.display = 'none';
                document.getElementById('movEmpty').style.display = 'block';
            }
        })();
    </script>
");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked for injection are filled by the view activator before ExecuteAsync
        /// runs. In the code above, Url builds the Index links and Json serializes the product and
        /// name into the script.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<NorsaRo.Web.Models.DTOs.InvestmentItemDTO> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
