#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using NorsaRo.Web;
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Claims;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Authentication;
    using global::Microsoft.AspNetCore.Authentication.Cookies;
    using global::Microsoft.AspNetCore.Authentication.Google;
    using global::Microsoft.AspNetCore.Authentication.OAuth;
    using global::Microsoft.AspNetCore.Cors;
    using global::Microsoft.AspNetCore.Html;
    using global::Microsoft.AspNetCore.Http;
    using global::Microsoft.AspNetCore.Localization;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Controllers;
    using global::Microsoft.AspNetCore.Mvc.Localization;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.RazorPages;
    using global::Microsoft.AspNetCore.Mvc.TagHelpers;
    using global::Microsoft.AspNetCore.Mvc.ViewComponents;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.AspNetCore.Razor;
    using global::Microsoft.AspNetCore.Razor.Hosting;
    using global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Dynamic;
    using global::System.Linq;
    using global::System.Net.Http;
    using global::System.Net.Http.Headers;
    using global::System.Security.Claims;
    using global::System.Text.Encodings.Web;
    using global::System.Threading.Tasks;
#nullable restore
#line (1,2)-(2,58) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\_ViewImports.cshtml"
using NorsaRo.Web.Models.DTOs;

#line default
#line hidden
#nullable disable
#nullable restore
#line (3,2)-(3,27) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\_ViewImports.cshtml"
using NorsaRo.Web.Helpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line (4,2)-(49,100) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\_ViewImports.cshtml"
using NorsaRo.Web.Controllers;

#line default
#line hidden
#nullable disable
#nullable restore
#line (50,2)-(50,15) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\_ViewImports.cshtml"
using System;

#line default
#line hidden
#nullable disable
#nullable restore
#line (51,2)-(51,34) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\_ViewImports.cshtml"
using System.Collections.Generic;

#line default
#line hidden
#nullable disable
#nullable restore
#line (52,2)-(52,19) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line (53,2)-(53,30) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\_ViewImports.cshtml"
using System.Threading.Tasks;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Investimentos/V2/Simulador.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Investimentos_V2_Simulador : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<
#nullable restore
#line (1,8)-(1,14) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\Investimentos\V2\Simulador.cshtml"
dynamic

#line default
#line hidden
#nullable disable
    >
    #nullable disable
    {
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_HelpLink", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("simuladorForm"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (2,2)-(2,134) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\Investimentos\V2\Simulador.cshtml"
var produtos = ViewBag.Produtos as List<InvestmentProductRegraDTO> ?? new List<InvestmentProductRegraDTO>();

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n");
            WriteLiteral(@"<style>
.mzis-hero{position:relative;overflow:hidden;background:linear-gradient(125deg,#052e23 0%,#064e3b 48%,#065f46 100%);
  border-radius:20px;color:#fff;padding:20px 24px;box-shadow:0 18px 45px -20px rgba(6,78,59,.5);margin-bottom:18px;}
.mzis-hero::before{content:"""";position:absolute;right:-90px;top:-110px;width:300px;height:300px;background:radial-gradient(circle,rgba(16,185,129,.34),transparent 65%);}
.mzis-hero h1{font-size:1.25rem;font-weight:850;letter-spacing:-.4px;margin:0;position:relative;z-index:1;}
.mzis-hero p{font-size:.78rem;color:#a7f3d0;font-weight:600;margin:3px 0 0;position:relative;z-index:1;}
.mzis-scope .text-gradient,.mzis-scope .text-primary{color:#059669 !important;}
[data-bs-theme=""dark""] .mzis-scope .card{background:#171b26;border-color:rgba(255,255,255,.08);}
</style>
<div class=""container-fluid py-4 mzis-scope"">
    <div class=""mzis-hero"">
        <h1>🚀 Simulador de Investimentos ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "d5a1e4b5ceb9980e3c605e8cf7e94db72de85c23fda9fe46b9c1681d77171c226511", async() => {
                return;
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
#nullable restore
#line (13,23)-(13,57) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\Investimentos\V2\Simulador.cshtml"
__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = "investimentos";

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
            WriteLiteral(@"</h1>
        <p>Projete o crescimento do seu patrimônio com precisão</p>
    </div>

    <div class=""row g-4"">
        <!-- Configuration Card -->
        <div class=""col-lg-4"">
            <div class=""card border-0 shadow-sm glass-card h-100"">
                <div class=""card-body p-4"">
                    <h5 class=""fw-bold mb-4"">Configuração</h5>
                    
                    ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "d5a1e4b5ceb9980e3c605e8cf7e94db72de85c23fda9fe46b9c1681d77171c228582", async() => {
                WriteLiteral(@"
                        <div class=""mb-3"">
                            <label class=""form-label small fw-bold text-uppercase text-muted"">Aporte Inicial</label>
                            <div class=""input-group input-group-lg border rounded-3 overflow-hidden"">
                                <span class=""input-group-text border-0 bg-light"">R$</span>
                                <input type=""number"" name=""inicial"" id=""valInicial"" class=""form-control border-0"" value=""1000"" step=""100"" />
                            </div>
                        </div>

                        <div class=""mb-3"">
                            <label class=""form-label small fw-bold text-uppercase text-muted"">Aporte Mensal</label>
                            <div class=""input-group input-group-lg border rounded-3 overflow-hidden"">
                                <span class=""input-group-text border-0 bg-light"">R$</span>
                                <input type=""number"" name=""mensal"" id=""valMensal"" class=""form-con");
                WriteLiteral(@"trol border-0"" value=""100"" step=""10"" />
                            </div>
                        </div>

                        <div class=""row"">
                            <div class=""col-md-6 mb-3"">
                                <label class=""form-label small fw-bold text-uppercase text-muted"">Prazo (Meses)</label>
                                <input type=""number"" name=""meses"" id=""valMeses"" class=""form-control form-control-lg rounded-3"" value=""12"" min=""1"" max=""480"" />
                            </div>
                            <div class=""col-md-6 mb-3"">
                                <label class=""form-label small fw-bold text-uppercase text-muted"">Produto</label>
                                <select name=""produto"" id=""selProduto"" class=""form-select form-select-lg rounded-3"">
");
#nullable restore
#line (56,40)-(56,52) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\Investimentos\V2\Simulador.cshtml"
                                      foreach (var p in produtos)
                                    {

#line default
#line hidden
#nullable disable
                WriteLiteral("                                        ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "d5a1e4b5ceb9980e3c605e8cf7e94db72de85c23fda9fe46b9c1681d77171c2211144", async() => {
#nullable restore
#line (57,65)-(57,76) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\Investimentos\V2\Simulador.cshtml"
                                                         Write(p.ProdutoNome);

#line default
#line hidden
#nullable disable
                }
                );
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                BeginWriteTagHelperAttribute();
#nullable restore
#line (57,50)-(57,66) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\Investimentos\V2\Simulador.cshtml"
WriteLiteral(p.ProdutoCodigo);

#line default
#line hidden
#nullable disable
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                BeginWriteTagHelperAttribute();
#nullable restore
#line (58,83)-(58,118) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\Investimentos\V2\Simulador.cshtml"
Write(p.IndexadoresPermitidos);

#line default
#line hidden
#nullable disable
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __tagHelperExecutionContext.AddHtmlAttribute("data-indexadores", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                BeginWriteTagHelperAttribute();
#nullable restore
#line (58,155)-(58,180) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\Investimentos\V2\Simulador.cshtml"
Write(p.IndexadorPadrao);

#line default
#line hidden
#nullable disable
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __tagHelperExecutionContext.AddHtmlAttribute("data-default", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n");
#nullable restore
#line (59,40)-(59,42) "C:\Users\devuser\Source\Repos\ERP\C1\Erp.Web\Views\Investimentos\V2\Simulador.cshtml"
                                    }

#line default
#line hidden
#nullable disable
                WriteLiteral(@"                                </select>
                            </div>
                        </div>

                        <div class=""row"">
                            <div class=""col-md-6 mb-3"">
                                <label class=""form-label small fw-bold text-uppercase text-muted"">Indexador</label>
                                <select name=""indexador"" id=""selIndexador"" class=""form-select form-select-lg rounded-3"">
                                </select>
                            </div>
                            <div class=""col-md-6 mb-3"">
                                <label class=""form-label small fw-bold text-uppercase text-muted"">Taxa (% do Ind.)</label>
                                <div class=""input-group input-group-lg border rounded-3 overflow-hidden"">
                                    <input type=""number"" name=""taxa"" id=""valTaxa"" class=""form-control border-0"" value=""100"" step=""0.5"" />
                                    <span class=""input-group-text ");
                WriteLiteral(@"border-0 bg-light"">%</span>
                                </div>
                            </div>
                        </div>

                        <button type=""button"" id=""btnSimular"" class=""btn btn-primary w-100 py-3 fw-bold rounded-pill shadow mt-2"">
                            <i class=""bi bi-play-fill me-2""></i>Simular Agora
                        </button>
                    ");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral(@"
                </div>
            </div>
        </div>

        <!-- Results Column -->
        <div class=""col-lg-8"">
            <div id=""resultsPlaceholder"" class=""card border-0 shadow-sm glass-card h-100 d-flex align-items-center justify-content-center p-5"">
                <div class=""text-center"">
                    <div class=""display-1 text-light mb-4""><i class=""bi bi-graph-up-arrow""></i></div>
                    <h4 class=""text-muted"">Aguardando simulação...</h4>
                    <p class=""text-muted small"">Ajuste os valores ao lado e clique em ""Simular Agora"" para ver as projeções.</p>
                </div>
            </div>

            <div id=""resultsContainer"" class=""d-none"">
                <!-- Summary Stats -->
                <div class=""row g-3 mb-4"">
                    <div class=""col-md-4"">
                        <div class=""card border-0 shadow-sm p-4 bg-primary text-white"" style=""border-radius: 20px;"">
                            <span class=""small opacit");
            WriteLiteral(@"y-75"">Saldo Líquido Final</span>
                            <h3 class=""fw-bold mb-0 mt-1 money-value"" id=""resSaldoLiquido"">R$ 0,00</h3>
                        </div>
                    </div>
                    <div class=""col-md-4"">
                        <div class=""card border-0 shadow-sm p-4"" style=""border-radius: 20px;"">
                            <span class=""small text-muted"">Total Investido</span>
                            <h3 class=""fw-bold mb-0 mt-1 money-value"" id=""resTotalInvestido"">R$ 0,00</h3>
                        </div>
                    </div>
                    <div class=""col-md-4"">
                        <div class=""card border-0 shadow-sm p-4 text-success"" style=""border-radius: 20px;"">
                            <span class=""small text-muted"">Rendimento Líquido</span>
                            <h3 class=""fw-bold mb-0 mt-1 pulse-text money-value"" id=""resRendimentoLiquido"">R$ 0,00</h3>
                        </div>
                    </div>
               ");
            WriteLiteral(@" </div>

                <!-- Evolution Chart -->
                <div class=""card border-0 shadow-sm glass-card mb-4"">
                    <div class=""card-body p-4"">
                        <h5 class=""fw-bold mb-4"">Evolução do Patrimônio</h5>
                        <div style=""height: 350px;"">
                            <canvas id=""evolutionChart""></canvas>
                        </div>
                    </div>
                </div>

                <!-- Monthly Details Card -->
                <div class=""card border-0 shadow-sm glass-card overflow-hidden"">
                    <div class=""card-header bg-transparent border-0 p-4 d-flex justify-content-between align-items-center"">
                        <h5 class=""fw-bold mb-0"">Detalhamento Mensal</h5>
                        <button class=""btn btn-sm btn-outline-secondary rounded-pill"" type=""button"" data-bs-toggle=""collapse"" data-bs-target=""#tableCollapse"">
                            <i class=""bi bi-list-columns-reverse me-1""></i> V");
            WriteLiteral(@"er Tabela
                        </button>
                    </div>
                    <div id=""tableCollapse"" class=""collapse"">
                        <div class=""table-responsive"">
                            <table class=""table table-hover align-middle mb-0"">
                                <thead class=""bg-light text-muted small text-uppercase"">
                                    <tr>
                                        <th class=""ps-4"">Mês</th>
                                        <th>S. Inicial</th>
                                        <th>Aporte</th>
                                        <th>Rend. Bruto</th>
                                        <th>Impostos</th>
                                        <th class=""text-end pe-4"">S. Líquido</th>
                                    </tr>
                                </thead>
                                <tbody id=""monthlyTableBody"">
                                    <!-- Dynamic -->
                           ");
            WriteLiteral(@"     </tbody>
                            </table>
                        </div>
                    </div>
                </div>
            </div>
        </div>
    </div>
</div>

<style>
    .glass-card {
        background: rgba(255, 255, 255, 0.7);
        backdrop-filter: blur(10px);
        border: 1px solid rgba(255, 255, 255, 0.3);
        border-radius: 24px;
    }
    .text-gradient {
        background: linear-gradient(45deg, #2563eb, #7c3aed);
        -webkit-background-clip: text;
        -webkit-text-fill-color: transparent;
    }
    .pulse-text {
        animation: pulse 2s infinite;
    }
    @keyframes pulse {
        0% { opacity: 1; }
        50% { opacity: 0.7; }
        100% { opacity: 1; }
    }
</style>

");
            DefineSection("Scripts", async() => {
                WriteLiteral(@"
    <script src=""/lib/chart.js/chart.umd.min.js""></script>
    <script>
        let myChart = null;

        function updateIndexadores() {
            const sel = document.getElementById('selProduto');
            const opt = sel.options[sel.selectedIndex];
            let indexadores;
            try {
                indexadores = JSON.parse(opt.dataset.indexadores);
            } catch (e) {
                indexadores = opt.dataset.indexadores.split(',');
            }
            const dft = opt.dataset.default;
            
            const selIdx = document.getElementById('selIndexador');
            selIdx.innerHTML = '';
            indexadores.forEach(i => {
                const val = i.trim();
                const o = document.createElement('option');
                o.value = val;
                o.text = val;
                if (val === dft) o.selected = true;
                selIdx.add(o);
            });
        }

        document.getElementById('selProduto').addEventListener('change', updateIndexadores);
        updateIndexadores();

        document.getElementById('btnSimular').addEventListener('click', function() {
            const btn = this;
            const originalText = btn.innerHTML;
            btn.disabled = true;
            btn.innerHTML = '<span class=""spinner-border spinner-border-sm me-2""></span>Calculando...';

            const params = new URLSearchParams(new FormData(document.getElementById('simuladorForm'))).toString();

            fetch(`/Investimentos/Simular?${params}`)
                .then(r => r.json())
                .then(data => {
                    document.getElementById('resultsPlaceholder').classList.add('d-none');
                    document.getElementById('resultsContainer').classList.remove('d-none');

                    // Summary
                    document.getElementById('resSaldoLiquido').textContent = data.valorFinalLiquido.toLocaleString('pt-BR', { style: 'currency', currency: 'BRL' });
         ");
                WriteLiteral(@"           document.getElementById('resTotalInvestido').textContent = data.totalInvestido.toLocaleString('pt-BR', { style: 'currency', currency: 'BRL' });
                    document.getElementById('resRendimentoLiquido').textContent = data.totalRendimentoLiquido.toLocaleString('pt-BR', { style: 'currency', currency: 'BRL' });

                    // Table
                    const tbody = document.getElementById('monthlyTableBody');
                    tbody.innerHTML = '';
                    data.meses.forEach(m => {
                        const row = `
                            <tr>
                                <td class=""ps-4 fw-medium text-muted"">${m.mes}º</td>
                                <td>${m.saldoInicial.toLocaleString('pt-BR', { style: 'currency', currency: 'BRL' })}</td>
                                <td>${m.aporte.toLocaleString('pt-BR', { style: 'currency', currency: 'BRL' })}</td>
                                <td class=""text-success"">+ ${m.rendimentoBruto.toLocaleSt");
                WriteLiteral(@"ring('pt-BR', { style: 'currency', currency: 'BRL' })}</td>
                                <td class=""text-danger"">- ${(m.ir + m.iof).toLocaleString('pt-BR', { style: 'currency', currency: 'BRL' })}</td>
                                <td class=""text-end pe-4 fw-bold"">${m.saldoLiquido.toLocaleString('pt-BR', { style: 'currency', currency: 'BRL' })}</td>
                            </tr>
                        `;
                        tbody.innerHTML += row;
                    });

                    // Chart
                    renderChart(data);
                    
                    btn.disabled = false;
                    btn.innerHTML = originalText;
                })
                .catch(err => {
                    console.error(err);
                    alert(""Erro ao realizar simulação. Tente novamente."");
                    btn.disabled = false;
                    btn.innerHTML = originalText;
                });
        });

        function renderChart(data) {
");
                WriteLiteral(@"            const ctx = document.getElementById('evolutionChart').getContext('2d');
            
            if (myChart) {
                myChart.destroy();
            }

            const labels = data.meses.map(m => `Mês ${m.mes}`);
            const valuesLiquido = data.meses.map(m => m.saldoLiquido);
            const valuesInvestido = data.meses.map(m => data.valorInicial + (m.mes * data.valorMensal)); // Not exact in DTO, let's calc

            myChart = new Chart(ctx, {
                type: 'line',
                data: {
                    labels: labels,
                    datasets: [
                        {
                            label: 'Saldo Líquido',
                            data: valuesLiquido,
                            borderColor: '#2563eb',
                            backgroundColor: 'rgba(37, 99, 235, 0.1)',
                            fill: true,
                            tension: 0.4,
                            pointRadius: 2,
                 ");
                WriteLiteral(@"           borderWidth: 3
                        },
                        {
                            label: 'Total Investido',
                            data: data.meses.map((m, i) => {
                                const valInicial = parseFloat(document.getElementById('valInicial').value);
                                const valMensal = parseFloat(document.getElementById('valMensal').value);
                                return valInicial + ((i + 1) * valMensal);
                            }),
                            borderColor: '#94a3b8',
                            borderDash: [5, 5],
                            fill: false,
                            tension: 0,
                            pointRadius: 0
                        }
                    ]
                },
                options: {
                    responsive: true,
                    maintainAspectRatio: false,
                    interaction: {
                        intersect: false,
      ");
                WriteLiteral(@"                  mode: 'index',
                    },
                    plugins: {
                        legend: {
                            position: 'top',
                            align: 'end',
                            labels: {
                                usePointStyle: true,
                                padding: 20
                            }
                        },
                        tooltip: {
                            callbacks: {
                                label: function(context) {
                                    let label = context.dataset.label || '';
                                    if (label) label += ': ';
                                    if (context.parsed.y !== null) {
                                        label += new Intl.NumberFormat('pt-BR', { style: 'currency', currency: 'BRL' }).format(context.parsed.y);
                                    }
                                    return label;
                           ");
                WriteLiteral(@"     }
                            }
                        }
                    },
                    scales: {
                        y: {
                            beginAtZero: false,
                            grid: {
                                color: 'rgba(0, 0, 0, 0.05)',
                                drawBorder: false
                            },
                            ticks: {
                                callback: function(value) {
                                    return 'R$ ' + value.toLocaleString('pt-BR');
                                }
                            }
                        },
                        x: {
                            grid: {
                                display: false
                            }
                        }
                    }
                }
            });
        }
    </script>
");
            }
            );
        }
        #pragma warning restore 1998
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
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
    }
}
#pragma warning restore 1591
