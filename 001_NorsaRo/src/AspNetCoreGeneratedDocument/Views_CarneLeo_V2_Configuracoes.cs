/*
 * Renders the Carnê-Leão tax settings page from a list of category/subcategory DTOs.
 * `ExecuteAsync` writes a header with links back to the `Index` action and a help partial. It then
 * writes one table row per DTO with a taxable switch, a deduction badge and a link button,
 * followed by a summary card with counts and a modal whose select lists every subcategory. A
 * `Scripts` section adds client handlers that filter rows, POST taxable toggles, and POST
 * deduction links. Those handlers share the modal's current category and subcategory through two
 * script-level variables.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line hidden
    #nullable restore
    using NorsaRo.Web.Models.DTOs;
        using System.Collections.Generic;
        using System.Linq;
        using System.Threading.Tasks;
            using global::Microsoft.AspNetCore.Mvc;
            using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable disable
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/CarneLeo/V2/Configuracoes.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_CarneLeo_V2_Configuracoes : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<List<NorsaRo.API.Services.CarneLeoConfigDTO>>
    #nullable disable
    {
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_HelpLink", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #nullable restore
        /// <summary>
        /// Injected properties are filled by the view activator before `ExecuteAsync` runs, which
        /// is why they can start as `default!` without a null check; `Url` and `Model` are the ones
        /// read in this view.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<List<NorsaRo.API.Services.CarneLeoConfigDTO>> Html { get; private set; } = default!;
        #nullable disable
        /// <summary>
        /// Current tag helper execution context, replaced by each `Begin` and restored to the
        /// enclosing one by each `End` of the scope manager.
        /// </summary>
        global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// One runner serves every tag helper on the page; each `RunAsync` call processes whatever
        /// helpers were added to the current context.
        /// </summary>
        global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0169
        /// <summary>
        /// Receives the text captured between `BeginWriteTagHelperAttribute` and
        /// `EndWriteTagHelperAttribute`, used for the option `value` built from two ids.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Lazily creates the scope manager on first use, binding it to this page's writing-scope
        /// start and end methods so tag helper bodies write into their own buffers instead of the
        /// response.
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
        /// Helper instances are recreated with `CreateTagHelper` each time their tag is reached, so
        /// the option field holds only the most recent option in the loop.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page in document order; every `Write` HTML-encodes its value, while
        /// `WriteLiteral` emits markup unchanged, so the order of calls is the order of the output.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 2 "/Views/CarneLeo/V2/Configuracoes.cshtml"
  
    // Set before any body markup so the layout, which runs after this view, can read the page
    // title from `ViewData`.
    ViewData["Title"] = "Configurações Carnê-Leão";

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
            WriteLiteral(@"<style>
.mzclc-hero{position:relative;overflow:hidden;background:linear-gradient(125deg,#0b1220 0%,#15233f 48%,#1e3a5f 100%);
  border-radius:20px;color:#fff;padding:18px 24px;box-shadow:0 18px 45px -20px rgba(15,23,42,.5);margin-bottom:18px;
  display:flex;align-items:center;justify-content:space-between;gap:14px;flex-wrap:wrap;}
.mzclc-hero::before{content:"""";position:absolute;right:-90px;top:-110px;width:300px;height:300px;background:radial-gradient(circle,rgba(56,130,246,.32),transparent 65%);}
.mzclc-hero h1{font-size:1.2rem;font-weight:850;letter-spacing:-.4px;margin:0;position:relative;z-index:1;}
.mzclc-hero p{font-size:.76rem;color:#9db8e0;font-weight:600;margin:3px 0 0;position:relative;z-index:1;}
.mzclc-hero .bc{font-size:.7rem;color:#7da3d6;font-weight:700;position:relative;z-index:1;}
.mzclc-hero .bc a{color:#9db8e0;text-decoration:none;}
.mzclc-hero a.fin{position:relative;z-index:1;background:rgba(255,255,255,.12);border:1px solid rgba(255,255,255,.18);color:#fff;font-weight:700;borde");
            WriteLiteral(@"r-radius:99px;padding:8px 16px;text-decoration:none;white-space:nowrap;}
.mzclc-hero a.fin:hover{background:rgba(255,255,255,.2);}
[data-bs-theme=""dark""] .mzclc-scope .card{background:#171b26;}
</style>
<div class=""container py-4 mzclc-scope"">
    <div class=""mzclc-hero"">
        <div>
            <div class=""bc""><a");
            // Opens an `href` attribute whose single value is the URL of the `Index` action,
            // resolved against the current route's controller; `EndWriteAttribute` closes the
            // quote.
            BeginWriteAttribute("href", " href=\"", 1583, "\"", 1610, 1);
#nullable restore
#line 30 "/Views/CarneLeo/V2/Configuracoes.cshtml"
WriteAttributeValue("", 1590, Url.Action("Index"), 1590, 20, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">Carnê-Leão</a> · Configurações</div>\r\n            <h1>⚙\uFE0F Configurações de Tributação ");
            // Renders the help-link partial inline inside the `h1`; the empty body delegate means
            // the tag has no child content.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "e5bf8e3346aa9b1b6374e724975b2c13d645ecc1cd8bda257fc5ac3e47bc110d6845", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // The partial receives the plain string `carne-leao` as its model, so the shared help
            // link can tell which page it belongs to.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = "carne-leao";
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.SingleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // When the helper leaves its content untouched, the body delegate is run to supply the
            // content before the output is written.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Pops the partial's scope so that the option helpers later start from the page-level
            // context.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("</h1>\r\n            <p>Defina quais categorias de receita são tributáveis e quais despesas são dedutíveis</p>\r\n        </div>\r\n        <a");
            BeginWriteAttribute("href", " href=\"", 1882, "\"", 1909, 1);
#nullable restore
#line 35 "/Views/CarneLeo/V2/Configuracoes.cshtml"
WriteAttributeValue("", 1889, Url.Action("Index"), 1889, 20, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"fin\"><i class=\"bi bi-check2-circle me-1\"></i> Finalizar</a>\r\n    </div>\r\n\r\n    <div class=\"row g-4\">\r\n        <div class=\"col-lg-8\">\r\n            <div class=\"card border-0 shadow-lg rounded-4 overflow-hidden\">\r\n                <div class=\"card-header bg-white p-4 border-bottom-0\">\r\n                    <div class=\"d-flex justify-content-between align-items-center\">\r\n                        <h5 class=\"fw-bold mb-0\">Categorias e Subcategorias</h5>\r\n                        <div class=\"input-group input-group-sm\" style=\"width: 250px;\">\r\n                            <span class=\"input-group-text bg-light border-0\"><i class=\"bi bi-search\"></i></span>\r\n                            <input type=\"text\" class=\"form-control bg-light border-0\" id=\"filterInput\" placeholder=\"Buscar categoria...\">\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n                <div class=\"table-responsive\">\r\n                    <table class=\"table table-hover align-middle mb-0\" id=\"configTable\">\r\n   ");
            WriteLiteral(@"                     <thead class=""bg-light text-muted small text-uppercase fw-bold"">
                            <tr>
                                <th class=""ps-4 py-3"">Categoria / Subcategoria</th>
                                <th class=""py-3 text-center"">Tributável (PF)</th>
                                <th class=""py-3 text-center"">Dedução Vinculada</th>
                                <th class=""pe-4 py-3 text-end"">Ações</th>
                            </tr>
                        </thead>
                        <tbody>
");
#nullable restore
#line 90 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                             // One table row per DTO, in the order the list arrives; the row
                             // markup uses only fields of `d`, so an empty list leaves the `tbody`
                             // empty.
                             foreach (var d in Model)
                            {

#line default
#line hidden
#nullable disable
            // `data-search` holds `CategoriaNome` and `SubcategoriaNome` separated by a space; the
            // client filter lowercases it and tests for a substring. For example, typing "alu"
            // keeps a row whose attribute reads "Receitas Aluguéis".
            WriteLiteral("                                <tr class=\"config-row\" data-search=\"");
#nullable restore
#line 92 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                                              Write(d.CategoriaNome);

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
#nullable restore
#line 92 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                                                                    Write(d.SubcategoriaNome);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\r\n                                    <td class=\"ps-4\">\r\n                                        <div class=\"fw-bold text-dark\">");
#nullable restore
#line 94 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                                  Write(d.SubcategoriaNome);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                                        <div class=\"small text-muted\">");
#nullable restore
#line 95 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                                 Write(d.CategoriaNome);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                                    </td>\r\n                                    <td class=\"text-center\">\r\n                                        <div class=\"form-check form-switch d-inline-block\">\r\n                                            <input class=\"form-check-input tribute-toggle\" type=\"checkbox\" \r\n                                                   data-cat=\"");
#nullable restore
#line 99 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                                        // `data-cat` and `data-sub` carry the ids that the
                                                        // toggle handler sends as the `cat` and `sub` query
                                                        // values.
                                                        Write(d.CategoriaId);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" data-sub=\"");
#nullable restore
#line 99 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                                                              Write(d.SubcategoriaId);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"\r\n                                                   ");
#nullable restore
#line 100 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                              // Writes the bare `checked` attribute for taxable
                                              // items, or nothing at all, so the switch's initial
                                              // state mirrors `IsTributavel`.
                                              Write(d.IsTributavel ? "checked" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral(">\r\n                                        </div>\r\n                                    </td>\r\n                                    <td class=\"text-center\">\r\n");
#nullable restore
#line 104 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                         // The deduction column is fixed at render time, either a
                                         // "Vinculada" badge or a dash; the client script reloads
                                         // the page after a link is created so this column is
                                         // redrawn.
                                         if (d.IsDeducao)
                                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                            <span class=\"badge bg-success bg-opacity-10 text-success border-0 px-3 py-2 rounded-pill\">\r\n                                                <i class=\"bi bi-link-45deg me-1\"></i> Vinculada\r\n                                            </span>\r\n");
#nullable restore
#line 108 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                        }
                                        else
                                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                            <span class=\"text-muted small\">-</span>\r\n");
#nullable restore
#line 111 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    </td>\r\n                                    <td class=\"pe-4 text-end\">\r\n                                        <button class=\"btn btn-sm btn-outline-primary rounded-pill px-3\"");
            // Builds an `onclick` call in the form `openVinculoModal(cat, sub, 'name')`. For
            // example, ids 3 and 12 with the name Aluguel give `openVinculoModal(3, 12,
            // 'Aluguel')`.
            BeginWriteAttribute("onclick", " onclick=\"", 5467, "\"", 5560, 8);
            WriteAttributeValue("", 5477, "openVinculoModal(", 5477, 17, true);
#nullable restore
#line 113 "/Views/CarneLeo/V2/Configuracoes.cshtml"
WriteAttributeValue("", 5494, d.CategoriaId, 5494, 17, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5511, ",", 5511, 1, true);
            WriteAttributeValue(" ", 5512, 
#nullable restore
#line 113 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                        d.SubcategoriaId

#line default
#line hidden
#nullable disable
            , 5513, 20, false);
            WriteAttributeValue("", 5533, ",", 5533, 1, true);
            WriteAttributeValue(" ", 5534, "'", 5535, 2, true);
            // The subcategoria name is JavaScript-encoded so quote characters cannot end the
            // single-quoted argument; null becomes an empty string, and the attribute writer then
            // HTML-encodes the result.
            WriteAttributeValue("", 5536, 
#nullable restore
#line 113 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                                                                             global::System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(d.SubcategoriaNome ?? "")

#line default
#line hidden
#nullable disable
            , 5536, 22, false);
            WriteAttributeValue("", 5558, "\')", 5558, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                            <i class=\"bi bi-link\"></i> Vincular\r\n                                        </button>\r\n                                    </td>\r\n                                </tr>\r\n");
#nullable restore
#line 117 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </tbody>\r\n                    </table>\r\n                </div>\r\n            </div>\r\n        </div>\r\n\r\n        <div class=\"col-lg-4\">\r\n            <!-- Info Card -->\r\n            <div class=\"card border-0 bg-primary text-white shadow-lg rounded-4 mb-4\">\r\n                <div class=\"card-body p-4\">\r\n                    <i class=\"bi bi-lightbulb-fill fs-2 mb-3 d-block text-warning\"></i>\r\n                    <h5 class=\"fw-bold mb-3\">O que marcar?</h5>\r\n                    <ul class=\"small text-white text-opacity-75 ps-3 mb-0\">\r\n                        <li class=\"mb-2\"><strong>Receitas:</strong> Marque como \"Tributável\" itens como Aluguéis Recebidos, Rendimentos de Trabalho Autônomo e Pensões.</li>\r\n                        <li class=\"mb-2\"><strong>Despesas:</strong> Vincule despesas como Livro-Caixa, IPTU (de imóvel alugado), Condomínio e Previdência.</li>\r\n                        <li><strong>Deduções:</strong> Apenas despesas necessárias para a obtenção da receita são dedutíveis.</li>\r\n   ");
            WriteLiteral(@"                 </ul>
                </div>
            </div>

            <!-- Summary Card -->
            <div class=""card border-0 shadow-sm rounded-4"">
                <div class=""card-body p-4"">
                    <h6 class=""fw-bold mb-3"">Resumo da Configuração</h6>
                    <div class=""d-flex justify-content-between mb-2"">
                        <span class=""text-muted small"">Total Tributáveis</span>
                        <span class=""fw-bold"" id=""totalTributaveis"">");
#nullable restore
#line 148 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                                              // The taxable count is computed once on the server;
                                                              // afterwards the toggle handler adjusts this span's
                                                              // text by plus or minus one without reloading.
                                                              Write(Model.Count(m => m.IsTributavel));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                    </div>\r\n                    <div class=\"d-flex justify-content-between mb-4\">\r\n                        <span class=\"text-muted small\">Total Dedu\u00E7\u00F5es</span>\r\n                        <span class=\"fw-bold\">");
#nullable restore
#line 152 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                        // The deduction count has no id and is not updated by
                                        // script, so it changes only when the page reloads.
                                        Write(Model.Count(m => m.IsDeducao));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                    </div>\r\n                    <div class=\"alert alert-warning border-0 rounded-3 small mb-0\">\r\n                        <i class=\"bi bi-exclamation-triangle-fill me-2\"></i>\r\n                        Altera\u00E7\u00F5es afetam os c\u00E1lculos de meses futuros e atuais que ainda n\u00E3o foram consolidados.\r\n                    </div>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n<!-- Modal Vinculo (Placeholder) -->\r\n<div class=\"modal fade\" id=\"vinculoModal\" tabindex=\"-1\" aria-hidden=\"true\">\r\n    <div class=\"modal-dialog modal-dialog-centered\">\r\n        <div class=\"modal-content border-0 rounded-4 shadow-lg\">\r\n            <div class=\"modal-header border-0 p-4 pb-0\">\r\n                <h5 class=\"modal-title fw-800\"><i class=\"bi bi-link-45deg me-2 text-primary\"></i>Vincular Dedução</h5>\r\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\"></button>\r\n            </div>\r\n            <div class=\"modal-body p-4\">\r\n                <p class=\"text-mu");
            WriteLiteral("ted small mb-4\">Selecione uma categoria de despesa para servir como dedução automática para <strong id=\"recName\"></strong>.</p>\r\n                \r\n                <div class=\"mb-3\">\r\n                    <label class=\"form-label small fw-bold text-muted text-uppercase\">Subcategoria de Dedução</label>\r\n                    <select class=\"form-select rounded-3 fw-bold\" id=\"deducaoSelect\">\r\n");
#nullable restore
#line 177 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                         // The modal's select lists every DTO, not only expense items, sorted by
                         // `SubcategoriaNome` so the user can find entries by name.
                         foreach (var item in Model.OrderBy(i => i.SubcategoriaNome))
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "e5bf8e3346aa9b1b6374e724975b2c13d645ecc1cd8bda257fc5ac3e47bc110d21475", async() => {
#nullable restore
#line 178 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                                        Write(item.SubcategoriaNome);

#line default
#line hidden
#nullable disable
                WriteLiteral(" (");
#nullable restore
#line 178 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                                                                  Write(item.CategoriaNome);

#line default
#line hidden
#nullable disable
                WriteLiteral(")");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            // Captures the option value into a buffer instead of the response; the result has the
            // form "CategoriaId-SubcategoriaId", for example "3-12".
            BeginWriteTagHelperAttribute();
#nullable restore
#line 178 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                        // Written without encoding into the attribute buffer, so
                                        // the value stays exactly the two ids joined by a hyphen,
                                        // which the save handler splits on `-`.
                                        WriteLiteral(item.CategoriaId);

#line default
#line hidden
#nullable disable
            WriteLiteral("-");
#nullable restore
#line 178 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                                                                  WriteLiteral(item.SubcategoriaId);

#line default
#line hidden
#nullable disable
            __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
            // Registers the built value as the option's `value` attribute so the rendered tag
            // carries it in double quotes.
            __tagHelperExecutionContext.AddTagHelperAttribute("value", (global::System.String)__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Each loop pass opens and closes its own scope, so every option is rendered and
            // written before the next one begins.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n");
#nullable restore
#line 179 "/Views/CarneLeo/V2/Configuracoes.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                    </select>\r\n                </div>\r\n            </div>\r\n            <div class=\"modal-footer border-0 p-4 pt-0\">\r\n                <button type=\"button\" class=\"btn btn-light rounded-3 fw-bold px-4\" data-bs-dismiss=\"modal\">Cancelar</button>\r\n                <button type=\"button\" class=\"btn btn-primary rounded-3 fw-bold px-4 shadow\" id=\"btnSalvarVinculo\">Vincular Agora</button>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n<style>\r\n    /* ── Dark mode (segue data-bs-theme do layout) ── */\r\n    [data-bs-theme=\"dark\"] .config-row:hover { background-color: rgba(99,102,241,.08); }\r\n    [data-bs-theme=\"dark\"] .fw-bold.text-dark { color: #e7e9ee !important; }\r\n\r\n    .fw-800 { font-weight: 800; }\r\n    .form-check-input:checked { background-color: #0d6efd; border-color: #0d6efd; }\r\n    .config-row { transition: all 0.2s; }\r\n    .config-row:hover { background-color: rgba(13, 110, 253, 0.02); }\r\n</style>\r\n\r\n");
            // Content of the `Scripts` section is emitted wherever the layout renders that
            // section. Its handlers look up `filterInput`, `vinculoModal`, `deducaoSelect`,
            // `btnSalvarVinculo` and `totalTributaveis` by id, so those elements must already be
            // in the page when it runs.
            DefineSection("Scripts", async() => {
                // The filter runs on every keyup and hides rows whose lowercased search text lacks
                // the input; an empty input matches every row. The toggle handler POSTs `cat`,
                // `sub` and the new checked state. A non-OK response is thrown so the catch block
                // restores the checkbox to its previous state and the counter stays unchanged.
                WriteLiteral(@"
    <script>
        // Filtro de Busca
        document.getElementById('filterInput').addEventListener('keyup', function() {
            const val = this.value.toLowerCase();
            document.querySelectorAll('.config-row').forEach(row => {
                const text = row.getAttribute('data-search').toLowerCase();
                row.style.display = text.includes(val) ? '' : 'none';
            });
        });

        // Toggle Tributável
        document.querySelectorAll('.tribute-toggle').forEach(chk => {
            chk.addEventListener('change', async function() {
                const cat = this.getAttribute('data-cat');
                const sub = this.getAttribute('data-sub');
                const status = this.checked;

                try {
                    const res = await fetch(`/CarneLeo/ToggleTributavel?cat=${cat}&sub=${sub}&status=${status}`, { method: 'POST' });
                    if (!res.ok) throw new Error();
                    
                    // Upd");
                // The counter is adjusted only after a successful response. For example, "5"
                // becomes 6 when checked or 4 when unchecked; `showToast` defaults to the success
                // style unless a type such as "danger" is passed.
                WriteLiteral(@"ate counter
                    const countEl = document.getElementById('totalTributaveis');
                    let count = parseInt(countEl.innerText);
                    countEl.innerText = status ? count + 1 : count - 1;

                    // Toast Feedback
                    showToast(status ? 'Categoria marcada como tributável' : 'Removido da tributação');
                } catch(e) {
                    this.checked = !status; // Revert
                    showToast('Erro ao atualizar configuração', 'danger');
                }
            });
        });

        function showToast(msg, type = 'success') {
            const t = document.createElement('div');
            t.className = 'position-fixed bottom-0 end-0 p-3';
            t.style.zIndex = '1070';
            t.innerHTML = `<div class=""toast show align-items-center text-white bg-${type} border-0 shadow-lg""><div class=""d-flex""><div class=""toast-body fw-bold"">${msg}</div></div></div>`;
            document.body.appendChil");
                // Each toast is a fixed-position element removed after 3000 ms. `openVinculoModal`
                // stores the receita ids in `currentCat` and `currentSub`, which the save handler
                // reads. The save handler splits the selected value on `-`, so "3-12" gives
                // `catDed` 3 and `subDed` 12, before POSTing both pairs to `AddVinculo`.
                WriteLiteral(@"d(t);
            setTimeout(() => t.remove(), 3000);
        }

        let currentCat, currentSub;
        function openVinculoModal(cat, sub, name) {
            currentCat = cat;
            currentSub = sub;
            document.getElementById('recName').innerText = name;
            new bootstrap.Modal(document.getElementById('vinculoModal')).show();
        }

        document.getElementById('btnSalvarVinculo').addEventListener('click', async function() {
            const dedVal = document.getElementById('deducaoSelect').value.split('-');
            const catDed = dedVal[0];
            const subDed = dedVal[1];

            try {
                const res = await fetch(`/CarneLeo/AddVinculo?catRec=${currentCat}&subRec=${currentSub}&catDed=${catDed}&subDed=${subDed}`, { method: 'POST' });
                if (!res.ok) throw new Error();
                
                showToast('Vínculo de dedução criado com sucesso!');
                bootstrap.Modal.getInstance(document.getEle");
                // After a successful link, the modal is hidden and the page reloads after 1500 ms
                // so the server redraws the deduction badges and counts; on failure only an error
                // toast is shown and the modal stays open.
                WriteLiteral("mentById(\'vinculoModal\')).hide();\r\n                \r\n                // Optional: reload to show the badge\r\n                setTimeout(() => location.reload(), 1500);\r\n            } catch(e) {\r\n                showToast(\'Erro ao criar vínculo\', \'danger\');\r\n            }\r\n        });\r\n    </script>\r\n");
            }
            );
        }
        #pragma warning restore 1998
    }
}
#pragma warning restore 1591
