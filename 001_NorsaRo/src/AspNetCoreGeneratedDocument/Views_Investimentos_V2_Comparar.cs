#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using NorsaRo.API.Services.Desktop;
    using NorsaRo.Web;
    using NorsaRo.Web.Models;
    using NorsaRo.Web.Services;
    using Microsoft.CSharp.RuntimeBinder;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    #line hidden
    #nullable restore
    /// <summary>
    /// The view engine finds this page by the Identifier path. Keep it equal to the view's location
    /// under Views.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Investimentos/V2/Comparar.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Investimentos_V2_Comparar : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        #line hidden
        #pragma warning disable 0649
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning restore 0649
        /// <summary>
        /// One runner serves every tag helper run on this page, executing them in sequence.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The scope manager is created on first use and then reused for every tag helper on the
        /// page. It wires begin and end writing scopes to this page.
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #line hidden
        #pragma warning disable 0169
        /// <summary>
        /// These static attributes hold fixed name and value pairs that are shared by every render
        /// of this page and never changed.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_HelpLink", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "CDI", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "SELIC", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_3 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "IPCA", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_4 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "PRE", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning restore 0169
        #pragma warning disable 1998
        /// <summary>
        /// This writes the whole page in order: styles, the hero with help link, the input panel,
        /// the result panel, the badge template, then the Scripts section. Output order follows the
        /// call order exactly.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The layout reads Title for the page heading and title.
            ViewData["Title"] = "Comparador de Investimentos";

// If ViewBag.Produtos is missing or not this list type, the fallback is an empty list. The product
// select then renders with no options.
var produtos = ViewBag.Produtos as List<NorsaRo.Web.Models.DTOs.InvestmentProductRegraDTO> ?? new List<NorsaRo.Web.Models.DTOs.InvestmentProductRegraDTO>();

            WriteLiteral("\r\n");
            WriteLiteral(@"<style>
.mzic-hero{position:relative;overflow:hidden;background:linear-gradient(125deg,#052e23 0%,#064e3b 48%,#065f46 100%);
  border-radius:20px;color:#fff;padding:20px 24px;box-shadow:0 18px 45px -20px rgba(6,78,59,.5);margin-bottom:18px;}
.mzic-hero::before{content:"""";position:absolute;right:-90px;top:-110px;width:300px;height:300px;background:radial-gradient(circle,rgba(16,185,129,.34),transparent 65%);}
.mzic-hero h1{font-size:1.25rem;font-weight:850;letter-spacing:-.4px;margin:0;position:relative;z-index:1;}
.mzic-hero p{font-size:.78rem;color:#a7f3d0;font-weight:600;margin:3px 0 0;position:relative;z-index:1;}
.mzic-scope .card-header.bg-primary{background:linear-gradient(135deg,#10b981,#059669) !important;}
.mzic-scope .text-primary{color:#059669 !important;}
[data-bs-theme=""dark""] .mzic-scope .card{background:#171b26;border-color:rgba(255,255,255,.08);}
</style>
<div class=""container py-4 mzic-scope"">
    <div class=""mzic-hero"">
        <h1>⚖️ Comparador de Investimentos ");
            // The empty body matches the self-closing partial tag, so the only output is what the
            // partial helper writes.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "26bf1d3532ed18556846366896c8f150cc22baafa419eb185989ce791d38555c6968", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // The partial gets the plain string "investimentos" as its model, not a view model.
            // The partial named _HelpLink must accept a string.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = "investimentos";
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.SingleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // The child content runs only when no tag helper has already set content. For the
            // options, this is what writes the emoji and name text.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Every Begin must be paired with this End, which restores the enclosing execution
            // context. Writes after a missed End would go into the wrong scope.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral(@"</h1>
        <p>Compare lado a lado diferentes produtos e descubra qual rende mais</p>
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
                            <span class=""input-group-text bg-white"">R$</span>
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
            // One option per product, in list order. With nothing preselected, the first product
            // is the one selected on load, and its indexers fill the indexer select.
            foreach (var p in produtos)
            {
                WriteLiteral("                                ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "26bf1d3532ed18556846366896c8f150cc22baafa419eb185989ce791d38555c10732", async() => {
                    Write(p.Emoji);
                    WriteLiteral(" ");
                    Write(p.ProdutoNome);
                }
                );
                // Each option gets a new helper instance, so no value set for one product carries
                // over to the next.
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                BeginWriteTagHelperAttribute();
                // The option value is the product code. addItem reads it, and runComparison packs
                // each item as prod:idx:taxa, with items joined by '|'.
                WriteLiteral(p.ProdutoCodigo);
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                BeginWriteTagHelperAttribute();
                Write(p.IndexadoresPermitidos);
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                // The buffer already holds encoded output from Write, so Html.Raw stops it from
                // being encoded a second time. The change handler reads this value back as either
                // a JSON array (when it starts with '[') or a comma list. For example, "CDI,IPCA"
                // becomes ["CDI","IPCA"].
                __tagHelperExecutionContext.AddHtmlAttribute("data-indexadores", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                BeginWriteTagHelperAttribute();
                Write(p.Emoji);
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                // addItem reads this through dataset.emoji to fill the badge, so it must match the
                // emoji shown in the option text.
                __tagHelperExecutionContext.AddHtmlAttribute("data-emoji", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n");
            }
            WriteLiteral(@"                        </select>
                    </div>

                    <div class=""row g-2 mb-3"">
                        <div class=""col-7"">
                            <label class=""form-label small"">Indexador</label>
                            <select id=""indexadorSelect"" class=""form-select"">
                                ");
            // These four fixed options only show until the script's final change dispatch runs.
            // That handler rebuilds the list from the first product's data-indexadores.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "26bf1d3532ed18556846366896c8f150cc22baafa419eb185989ce791d38555c14636", async() => {
                WriteLiteral("CDI");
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
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "26bf1d3532ed18556846366896c8f150cc22baafa419eb185989ce791d38555c15849", async() => {
                WriteLiteral("SELIC");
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
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "26bf1d3532ed18556846366896c8f150cc22baafa419eb185989ce791d38555c17064", async() => {
                WriteLiteral("IPCA");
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
            WriteLiteral("\r\n                                ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "26bf1d3532ed18556846366896c8f150cc22baafa419eb185989ce791d38555c18278", async() => {
                WriteLiteral("PRE");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_4.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_4);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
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
                <p class=""text-muted px-lg-5"">Adicione os produtos que deseja comparar no painel ao lado. Calcularemos a rentabilidade líquida considerando as regras de IR e IOF de cada um.</p>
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
                                    <th>Líquido Final</th>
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
        <button type=""button"" class=""btn-close small"" style=""font-size: 0.6rem;"" onclick=""removeItem(this)""></button>
    </div>
</template>

<style>
    /* ── Dark mode overrides ── */
    [data-bs-theme=""dark""] .table thead th { color: #8b97a8; }
    [data-bs-theme=""dark""] #welcomeState { background: #1b1e27; }
    [data-bs-theme=""dark""] #itemsContainer .badge {
        background: #242938 !important; border-color: rgba(255,255,255,.1) !important; color: #cbd5e1 !important;
    }

    .fw-800 { font-weight: 800; }
    .ls-1 { letter-spacing: 0.5px; }
    .table thead th { fon");
            // This continues the CSS declaration begun in the previous write. The two writes
            // together form one rule, so they must stay adjacent and in order.
            WriteLiteral("t-size: 0.75rem; text-transform: uppercase; letter-spacing: 0.5px; color: #6c757d; padding: 1rem 0.5rem; }\r\n</style>\r\n\r\n");
            // The layout renders this block where it calls the Scripts section. The inline script
            // runs after the page markup above exists, so the element lookups by id find their
            // targets.
            DefineSection("Scripts", async() => {
                // removeItem finds the item by the badge's position among the children of
                // itemsContainer. This only works while updateUI draws one badge per
                // comparisonItems entry, in array order, and nothing else goes into that
                // container. The Chart.js script tag must come before the inline script, because
                // renderChart uses the global Chart. renderTable takes gross gain as
                // valorFinalBruto minus the typed initial value, and taxes as gross final minus
                // net final. For example, 10000 in, 11000 gross and 10850 net give 1000 gain and
                // 150 tax. The chart's x axis starts at 95% of the lowest net value (10850 gives
                // 10307.5), so close results still differ visibly. The old chart is destroyed
                // first so the canvas can take a new one.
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
 ");
                // This continues removeItem's else block from the previous write. The closing
                // braces here finish that function.
                WriteLiteral(@"           }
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
            const meses = docume");
                // This completes the document.getElementById call split across the previous write.
                WriteLiteral(@"nt.getElementById('meses').value;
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
                    <td class=""text-success money-value"">R$ ${rendBruto.toLocaleString('pt-BR', {minimumFractionDigits: 2, maximumFractionDigits: 2})}</td>
                    <td class=""text-danger money-value"">R$ ${impostos.toLocaleString('pt-BR', {minimumFractionDigits: 2, maximumFractionDigits: 2})}</td>
                    <td class=""fw-800 text-primary money-value"">R$ ${res.valorFinalLiquido.toLocaleString('pt-BR', {minimumFractionDigits: 2, maximumFractionDigits: 2})}</td>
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
        /// The page activator fills these from the service container when the page is created.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// Html is used above for Html.Raw on the data attributes. The page activator sets it, like
        /// the other injected properties, before ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
