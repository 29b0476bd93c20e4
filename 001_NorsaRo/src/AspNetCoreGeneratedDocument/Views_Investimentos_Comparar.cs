/*
 * Renders the investment comparison page: a form for a starting amount, a term in months and a
 * list of products to compare, plus a client script that fetches and shows the results. The
 * product dropdown is built on the server from the product list in ViewBag.Produtos. Each option
 * carries the product code as its value and two data attributes, the allowed indexers and an
 * emoji, which the script reads later. The indexer dropdown starts with four fixed options, but
 * the script rebuilds it from the selected product's data-indexadores on every product change and
 * once at page load. Each time a product is added or removed, the script sends every chosen
 * product to /Investimentos/CompararExec and redraws both the table and the bar chart from the
 * JSON it gets back.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "dotnet\src\NorsaRo.Web\Views\_ViewImports.cshtml"
using NorsaRo.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "dotnet\src\NorsaRo.Web\Views\_ViewImports.cshtml"
using NorsaRo.Web.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "dotnet\src\NorsaRo.Web\Views\_ViewImports.cshtml"
#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "dotnet\src\NorsaRo.Web\Views\_ViewImports.cshtml"
using NorsaRo.API.Services.Desktop;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "dotnet\src\NorsaRo.Web\Views\_ViewImports.cshtml"
using NorsaRo.Web.Models.DTOs;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "dotnet\src\NorsaRo.Web\Views\_ViewImports.cshtml"
using NorsaRo.API.Data;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "dotnet\src\NorsaRo.Web\Views\_ViewImports.cshtml"
#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "dotnet\src\NorsaRo.Web\Views\_ViewImports.cshtml"
#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "dotnet\src\NorsaRo.Web\Views\_ViewImports.cshtml"
#line default
#line hidden
#nullable disable
#nullable restore
#line 10 "dotnet\src\NorsaRo.Web\Views\_ViewImports.cshtml"
#line default
#line hidden
#nullable disable
    // Razor page for /Views/Investimentos/Comparar.cshtml with a dynamic model; all of its data
    // arrives through ViewBag and ViewData rather than the model.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Investimentos/Comparar.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Investimentos_Comparar : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        /// <summary>
        /// Shared, immutable value attributes for the four fixed indexer options. They are built
        /// once per type and attached to each request's option tag helpers in ExecuteAsync.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "CDI", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "SELIC", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "IPCA", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_3 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "PRE", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        /// <summary>
        /// Holds the rendered text of one dynamic attribute, between EndWriteTagHelperAttribute and
        /// its use. It is overwritten for each of value, data-indexadores and data-emoji in turn.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// Context of the option element being rendered right now. It is replaced by each Begin
        /// call and restored to the outer context by the matching End call.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Backing field for the lazily created scope manager; null until the first option element
        /// is rendered.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Creates the scope manager on first use and binds it to this page's writing-scope
        /// callbacks, so that child content of a tag helper is written into its own buffer.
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
        /// A single field reused for every option element: it receives a fresh helper from
        /// CreateTagHelper before each option, so only the current option's helper is held here.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        /// <summary>
        /// Runs the tag helpers registered in an execution context. One runner serves the whole
        /// page.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page top to bottom: the title and product list, the form markup, one
        /// tag-helper option per product, the four fixed indexer options, the results area, and
        /// finally the Scripts section.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 2 "dotnet\src\NorsaRo.Web\Views\Investimentos\Comparar.cshtml"
  
    // The layout reads this title for the page heading or browser tab.
    ViewData["Title"] = "Comparador de Investimentos";
    // The `as` cast yields null when ViewBag.Produtos is missing or has another type, and the
    // fallback then supplies an empty list. The page still renders in that case, with a product
    // dropdown that has no options.
    var produtos = ViewBag.Produtos as List<NorsaRo.Web.Models.DTOs.InvestmentProductRegraDTO> ?? new();

#line default
#line hidden
#nullable disable
            // Static header and the base settings. The initial amount defaults to 10000 with a
            // step of 1000, and the term defaults to 12 months. The script reads these inputs by
            // id, so renaming an id breaks it.
            WriteLiteral(@"
<div class=""container py-4"">
    <!-- Header -->
    <div class=""d-flex justify-content-between align-items-center mb-4"">
        <div>
            <h1 class=""h3 fw-800 text-dark mb-1"">⚖️ Comparador de Investimentos</h1>
            <p class=""text-muted mb-0"">Compare lado a lado diferentes produtos e descubra qual rende mais.</p>
        </div>
    </div>

    <div class=""row g-4"">
        <!-- Input Panel -->
        <div class=""col-lg-4"">
            <div class=""card border-0 shadow-lg rounded-4 overflow-hidden sticky-top"" style=""top: 2rem; z-index: 10;"">
                <div class=""card-header bg-primary text-white p-4"">
                    <h5 class=""fw-bold mb-0"">Configurações Base</h5>
                </div>
                <div class=""card-body p-4"">
                    <div class=""mb-3"">
                        <label class=""form-label fw-bold small text-uppercase"">Valor Inicial (R$)</label>
                        <div class=""input-group"">
                            <span cla");
            // The literal continues from the previous write. It ends just inside the product
            // select, where the server-side loop writes the options.
            WriteLiteral(@"ss=""input-group-text bg-white"">R$</span>
                            <input type=""number"" id=""valorInicial"" class=""form-control"" value=""10000"" step=""1000"">
                        </div>
                    </div>
                    <div class=""mb-4"">
                        <label class=""form-label fw-bold small text-uppercase"">Prazo (Meses)</label>
                        <div class=""input-group"">
                            <input type=""number"" id=""meses"" class=""form-control"" value=""12"">
                            <span class=""input-group-text bg-white"">meses</span>
                        </div>
                    </div>

                    <h6 class=""fw-bold mb-3 border-top pt-3"">Adicionar ao Comparativo</h6>
                    
                    <div class=""mb-3"">
                        <label class=""form-label small"">Produto</label>
                        <select id=""produtoSelect"" class=""form-select"">
");
#nullable restore
#line 48 "dotnet\src\NorsaRo.Web\Views\Investimentos\Comparar.cshtml"
                             // Writes one option for each product, in list order. The first option
                             // is the one the script treats as selected when the page loads.
                             foreach (var p in produtos)
                            {

#line default
#line hidden
#nullable disable
            // Indentation before each option, so the HTML source lines up.
            WriteLiteral("                                ");
            // Opens a tag-helper scope for this option. The lambda is its child content: the
            // emoji, a space, then the product name, for example a product with emoji 📈 and name
            // "Tesouro" shows as "📈 Tesouro".
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "47f69fbd98d18b38a4012a83988985c5ddec00148019c015635ea2d57dc1f5297848", async() => {
#nullable restore
#line 50 "dotnet\src\NorsaRo.Web\Views\Investimentos\Comparar.cshtml"
                                                Write(p.Emoji);

#line default
#line hidden
#nullable disable
#nullable restore
#line 50 "dotnet\src\NorsaRo.Web\Views\Investimentos\Comparar.cshtml"
                                                         WriteLiteral(" ");

#line default
#line hidden
#nullable disable
#nullable restore
#line 50 "dotnet\src\NorsaRo.Web\Views\Investimentos\Comparar.cshtml"
                                                         Write(p.ProdutoNome);

#line default
#line hidden
#nullable disable
            }
            );
            // A new option helper for each product, so no value carries over from one iteration to
            // the next.
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            BeginWriteTagHelperAttribute();
#nullable restore
#line 50 "dotnet\src\NorsaRo.Web\Views\Investimentos\Comparar.cshtml"
                    // The product code becomes the option value. addItem reads it as `prod`, and
                    // runComparison sends it as the first field of each props entry.
                    WriteLiteral(p.ProdutoCodigo);

#line default
#line hidden
#nullable disable
            // Captures the buffered code text. The helper's Value and the element's value
            // attribute both receive this same string.
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
            __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line 50 "dotnet\src\NorsaRo.Web\Views\Investimentos\Comparar.cshtml"
                                                                                             // The allowed indexers are written into a buffer for
                                                                                             // data-indexadores. The change handler accepts
                                                                                             // either a JSON array, text starting with '[', or a
                                                                                             // comma-separated list such as "CDI,IPCA".
                                                                                             Write(p.IndexadoresPermitidos);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            // Write has already HTML-encoded the value inside the buffer, so wrapping it in
            // Html.Raw keeps it from being encoded a second time when the attribute is emitted.
            __tagHelperExecutionContext.AddHtmlAttribute("data-indexadores", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            BeginWriteTagHelperAttribute();
#nullable restore
#line 50 "dotnet\src\NorsaRo.Web\Views\Investimentos\Comparar.cshtml"
                                                                                                                                           Write(p.Emoji);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            // The emoji is stored on the option so that addItem can copy it onto the tag chip
            // without parsing the option's visible text.
            __tagHelperExecutionContext.AddHtmlAttribute("data-emoji", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            // Runs the option helper against the element before its output is written.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // When no helper has replaced the content, the child content from the lambda (emoji
            // and name) is rendered into the element.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished option element to the page output.
            Write(__tagHelperExecutionContext.Output);
            // Closes the scope and restores the outer execution context. Begin and End must stay
            // paired, or later elements would attach to the wrong context.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The closing brace of the product loop follows; after it the product select is
            // closed.
            WriteLiteral("\r\n");
#nullable restore
#line 51 "dotnet\src\NorsaRo.Web\Views\Investimentos\Comparar.cshtml"
                            }

#line default
#line hidden
#nullable disable
            // Closes the product select and opens the indexer select, whose id the script uses to
            // read and to rebuild its options.
            WriteLiteral("                        </select>\r\n                    </div>\r\n\r\n                    <div class=\"row g-2 mb-3\">\r\n                        <div class=\"col-7\">\r\n                            <label class=\"form-label small\">Indexador</label>\r\n                            <select id=\"indexadorSelect\" class=\"form-select\">\r\n                                ");
            // First of the four fixed indexer options. These four exist only until the page loads,
            // when the dispatched change event replaces them with the first product's allowed
            // indexers.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "47f69fbd98d18b38a4012a83988985c5ddec00148019c015635ea2d57dc1f52911733", async() => {
                WriteLiteral("CDI");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            // The option value comes from the shared static attribute, so the value and the text
            // match ("CDI").
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n                                ");
            // Same pattern for SELIC, using the second shared attribute.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "47f69fbd98d18b38a4012a83988985c5ddec00148019c015635ea2d57dc1f52912946", async() => {
                WriteLiteral("SELIC");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n                                ");
            // Same pattern for IPCA, using the third shared attribute.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "47f69fbd98d18b38a4012a83988985c5ddec00148019c015635ea2d57dc1f52914161", async() => {
                WriteLiteral("IPCA");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n                                ");
            // Same pattern for PRE, using the fourth shared attribute.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "47f69fbd98d18b38a4012a83988985c5ddec00148019c015635ea2d57dc1f52915375", async() => {
                WriteLiteral("PRE");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_3.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_3);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Rate input, defaulting to 100, and the Adicionar button, which calls addItem in the
            // Scripts section. Each click appends one entry, even if the same product, indexer and
            // rate were added before.
            WriteLiteral(@"
                            </select>
                        </div>
                        <div class=""col-5"">
                            <label class=""form-label small"">Taxa (%)</label>
                            <input type=""number"" id=""taxa"" class=""form-control"" value=""100"">
                        </div>
                    </div>

                    <button class=""btn btn-primary w-100 rounded-3 fw-bold py-2 shadow-sm"" onclick=""addItem()"">
                        <i class=""bi bi-plus-circle me-1""></i> Adicionar
                    </button>
                </div>
            </div>
        </div>

        <!-- Result Panel -->
        <div class=""col-lg-8"">
            <div id=""welcomeState"" class=""card border-0 shadow-lg rounded-4 p-5 text-center"">
                <div class=""mb-4"">
                    <i class=""bi bi-intersect display-1 text-primary opacity-25""></i>
                </div>
                <h4 class=""fw-bold"">Pronto para comparar?</h4>
                <p c");
            // welcomeState shows while the list is empty, and resultState is hidden until the
            // first item. The script switches their display styles as items are added and removed.
            WriteLiteral(@"lass=""text-muted px-lg-5"">Adicione os produtos que deseja comparar no painel ao lado. Calcularemos a rentabilidade líquida considerando as regras de IR e IOF de cada um.</p>
            </div>

            <div id=""resultState"" style=""display: none;"">
                <!-- Product Tags -->
                <div id=""itemsContainer"" class=""d-flex flex-wrap gap-2 mb-4"">
                    <!-- Dynamic Items -->
                </div>

                <!-- Comparison Table -->
                <div class=""card border-0 shadow-lg rounded-4 overflow-hidden mb-4"">
                    <div class=""table-responsive"">
                        <table class=""table table-hover align-middle mb-0 text-center"">
                            <thead class=""bg-light"">
                                <tr>
                                    <th class=""text-start ps-4"">Produto</th>
                                    <th>Rend. Bruto</th>
                                    <th>IR/IOF</th>
                               ");
            // The five headers match the five cells that renderTable writes for each result. The
            // tbody and canvas ids are the targets of renderTable and renderChart.
            WriteLiteral(@"     <th>Líquido Final</th>
                                    <th class=""pe-4"">Vantagem</th>
                                </tr>
                            </thead>
                            <tbody id=""comparisonTableBody"">
                                <!-- Dynamic Rows -->
                            </tbody>
                        </table>
                    </div>
                </div>

                <!-- Visual Comparison Chart (Bar chart) -->
                <div class=""card border-0 shadow-lg rounded-4 p-4"">
                    <h5 class=""fw-bold mb-4"">Ranking de Rentabilidade Líquida</h5>
                    <div style=""position: relative; height: 300px; width: 100%;"">
                        <canvas id=""compChart""></canvas>
                    </div>
                </div>
            </div>
        </div>
    </div>
</div>

<template id=""itemTagTemplate"">
    <div class=""badge bg-white border text-dark p-2 px-3 rounded-pill shadow-sm d-flex align-items-center gap-2"">
        <span class=""emoji""></span>
        <span class=""label fw-bold""></span>
        <button type=""button"" class=""btn-close small"" style=""font-size: 0.6rem;"" onclick=""r" +
                "emoveItem(this)\"></button>\r\n    </div>\r\n</template>\r\n\r\n<style>\r\n    /* ── Dark mode overrides ── */\r\n    [data-bs-theme=\"dark\"] .table thead th { color: #8b97a8; }\r\n    [data-bs-theme=\"dark\"] #welcomeState { background: #1b1e27; }\r\n    [data-bs-theme=\"dark\"] #itemsContainer .badge {\r\n        background: #242938 !important; border-color: rgba(255,255,255,.1) !important; color: #cbd5e1 !important;\r\n    }\r\n\r\n    .fw-800 { font-weight: 800; }\r\n    .ls-1 { letter-spacing: 0.5px; }\r\n    .table thead th { font-size: 0.75rem; text-transform: uppercase; letter-spacing: 0.5px; color: #6c757d; padding: 1rem 0.5rem; }\r\n</style>\r\n\r\n");
            // Defines the Scripts section, which the layout renders where it places section
            // content. The literal loads the bundled chart library from /lib before the page
            // script that uses it.
            DefineSection("Scripts", async() => {
                // comparisonItems holds the chosen entries in display order. removeItem finds an
                // entry by the chip's position among the container's children, which matches the
                // array because updateUI rebuilds every chip in array order. runComparison joins
                // the entries as prod:idx:taxa separated by '|'; for example, two entries give
                // "A:CDI:110|B:IPCA:5". Amount or term edits take effect only at the next add or
                // remove. In the table, rendBruto is gross minus the initial amount and impostos
                // is gross minus net: gross 11200, net 11000 and initial 10000 give 1200 and 200.
                // The chart's x axis starts at 95% of the lowest net value, so 10800 gives 10260.
                WriteLiteral(@"
    <script src=""/lib/chart.js/chart.umd.min.js""></script>
    <script>
        let comparisonItems = [];
        let chart = null;

        function addItem() {
            const prod = document.getElementById('produtoSelect').value;
            const idx = document.getElementById('indexadorSelect').value;
            const taxa = document.getElementById('taxa').value;
            const emoji = document.getElementById('produtoSelect').selectedOptions[0].dataset.emoji;

            const id = Date.now();
            comparisonItems.push({ id, prod, idx, taxa, emoji });
            
            updateUI();
            runComparison();
        }

        function removeItem(btn) {
            const index = Array.from(btn.closest('#itemsContainer').children).indexOf(btn.parentElement);
            comparisonItems.splice(index, 1);
            updateUI();
            if (comparisonItems.length > 0) runComparison();
            else {
                document.getElementById('welcomeState').style.display = 'block';
                document.getElementById('resultState').style.display = 'none';
            }
        }

        function updateUI() {
            const container = document.getElementById('itemsContainer');
            container.innerHTML = '';
            
            if (comparisonItems.length > 0) {
                document.getElementById('welcomeState').style.display = 'none';
                document.getElementById('resultState').style.display = 'block';
            }

            comparisonItems.forEach(item => {
                const temp = document.getElementById('itemTagTemplate').content.cloneNode(true);
                temp.querySelector('.emoji').innerText = item.emoji;
                temp.querySelector('.label').innerText = `${item.prod} ${item.taxa}% ${item.idx}`;
                container.appendChild(temp);
            });
        }

        async function runComparison() {
            const inicial = document.getElementById('valorInicial').value;
            const meses = document.getElementById('meses').value;
            const props = comparisonItems.map(i => `${i.prod}:${i.idx}:${i.taxa}`).join('|');

            try {
                const res = await fetch(`/Investimentos/CompararExec?inicial=${inicial}&meses=${meses}&props=${props}`);
                const data = await res.json();
                renderTable(data.resultados);
                renderChart(data.resultados);
            } catch (e) {
                console.error(e);
            }
        }

        function renderTable(resultados) {
            const body = document.getElementById('comparisonTableBody');
            body.innerHTML = '';
            const valorBase = parseFloat(document.getElementById('valorInicial').value);

            resultados.forEach(res => {
                const row = document.createElement('tr');
                if (res.isVencedor) row.className = 'table-success bg-opacity-10';
                
                const rendBruto = res.valorFinalBruto - valorBase;
                const impostos = res.valorFinalBruto - res.valorFinalLiquido;
                
                row.innerHTML = `
                    <td class=""text-start ps-4 py-3"">
                        <div class=""fw-bold"">${res.nome}</div>
                        <div class=""small text-muted"">Aliquota IR: ${res.aliquotaMedia.toFixed(1)}%</div>
                    </td>
                    <td class=""text-success"">R$ ${rendBruto.toLocaleString('pt-BR', {minimumFractionDigits: 2, maximumFractionDigits: 2})}</td>
                    <td class=""text-danger"">R$ ${impostos.toLocaleString('pt-BR', {minimumFractionDigits: 2, maximumFractionDigits: 2})}</td>
                    <td class=""fw-800 text-primary"">R$ ${res.valorFinalLiquido.toLocaleString('pt-BR', {minimumFractionDigits: 2, maximumFractionDigits: 2})}</td>
                    <td class=""pe-4"">
                        ${res.isVencedor ? '<span class=""badge bg-success"">Vencedor! 🏆</span>' : ''}
                    </td>
                `;
                body.appendChild(row);
            });
        }

        function renderChart(resultados) {
            const ctx = document.getElementById('compChart').getContext('2d');
            
            if (chart) chart.destroy();

            chart = new Chart(ctx, {
                type: 'bar',
                data: {
                    labels: resultados.map(r => r.nome),
                    datasets: [{
                        label: 'Valor Final Líquido',
                        data: resultados.map(r => r.valorFinalLiquido),
                        backgroundColor: resultados.map(r => r.isVencedor ? '#0d6efd' : '#e9ecef'),
                        borderRadius: 8
                    }]
                },
                options: {
                    responsive: true,
                    maintainAspectRatio: false,
                    indexAxis: 'y',
                    plugins: { legend: { display: false } },
                    scales: {
                        x: { 
                            beginAtZero: false,
                            min: Math.min(...resultados.map(r => r.valorFinalLiquido)) * 0.95
                        }
                    }
                }
            });
        }

        // Logic for indexador filtering based on product
        document.getElementById('produtoSelect').addEventListener('change', function() {
            const v = this.selectedOptions[0].dataset.indexadores, idxs = v.startsWith('[') ? JSON.parse(v) : v.split(',');
            const idxSelect = document.getElementById('indexadorSelect');
            idxSelect.innerHTML = '';
            idxs.forEach(i => {
                idxSelect.innerHTML += `<option value=""${i}"">${i}</option>`;
            });
        });
        
        // Trigger initial filter
        document.getElementById('produtoSelect').dispatchEvent(new Event('change'));
    </script>
");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Injected by the Razor runtime through RazorInject when the page is activated, before
        /// ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IEditionService Edition { get; private set; } = default!;
        /// <summary>
        /// Injected by the Razor runtime for model expressions; no expression in this page uses a
        /// model.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        /// <summary>
        /// Injected URL helper; the fetch and script URLs in this page are written as literal paths
        /// instead.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        /// <summary>
        /// Injected view component helper for invoking components from the page.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        /// <summary>
        /// Injected JSON helper for serializing values into the page.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Injected HTML helper; ExecuteAsync calls its Raw method to emit the buffered data
        /// attributes without encoding them again.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
