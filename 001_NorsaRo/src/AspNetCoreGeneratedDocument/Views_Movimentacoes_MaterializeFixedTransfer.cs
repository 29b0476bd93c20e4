#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;

    /// <summary>
    /// Page that turns one virtual occurrence of a monthly fixed transfer template into real
    /// entries, or skips it for the month. All posting is done by the embedded script through
    /// fetch, not by a form submit.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Views/Movimentacoes/MaterializeFixedTransfer.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Views_Movimentacoes_MaterializeFixedTransfer : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// A single empty value shared by both placeholder options. The script's parseInt turns it
        /// into NaN.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // Created on first use and then reused for every tag on the page.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Reads the template, accounts and target date from ViewBag. It then writes either the
        /// not-found alert or the full form, modal and script.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
    ViewData["Title"] = "Materializar Transferência Fixa";
    // 'as' yields null when the entry is missing or has another type. That sends rendering to the
    // "Template não encontrado" branch.
    var template    = ViewBag.Template as NorsaRo.API.Models.DTOs.FixedExpenseTemplateDTO;
    // Falls back to an empty list so the filters below never see null. In that case each select
    // holds only the placeholder, and the script refuses to post.
    var contasList  = ViewBag.Contas as System.Collections.Generic.List<NorsaRo.Web.Models.DTOs.ContaDTO> 
                      ?? new System.Collections.Generic.List<NorsaRo.Web.Models.DTOs.ContaDTO>();
    // This is an unboxing cast, so ViewBag.TargetDate must be null or a boxed DateTime; any other
    // type throws here. When it is absent, the current local time is used.
    var defaultData = (DateTime)(ViewBag.TargetDate ?? DateTime.Now);
    // The absolute value makes the amount input, which has min 0.01, start positive whatever sign
    // the template stores. For example, -250.00 shows as 250.00. It is zero when there is no
    // template, but that branch renders no form.
    var defaultVal  = template != null ? Math.Abs(template.MovimentacaoValor) : 0m;

    // Zero marks a non-shared template. The value reaches the script through the hidden
    // ownerUsuarioId input. It is sent as ownerUsuarioId with both the skip and the materialize
    // posts.
    short tmplOwner = (template != null && template.IsShared) ? template.UsuarioId : (short)0;
    // Both selects are filled from this one list, so origin and destination always come from the
    // same pool. For a shared template that pool is only the shared accounts owned by the
    // template's user; otherwise it is only non-shared accounts. A template account outside this
    // pool gets no option, and its select shows the placeholder instead.
    var ownerContas = (template != null && template.IsShared)
        ? contasList.Where(c => c.IsShared && c.OwnerUsuarioId == template.UsuarioId).ToList()
        : contasList.Where(c => !c.IsShared).ToList();

    WriteLiteral(@"
<style>
    body { background: #f0f2f5; font-family:'Inter',system-ui,sans-serif; }
    .glass-card { background:#fff; border-radius:20px; box-shadow:0 8px 32px rgba(31,38,135,.07); border:1px solid rgba(255,255,255,.5); }
    .form-label { font-weight:600; font-size:.875rem; color:#374151; }
    .form-control,.form-select { border-radius:10px; border:1.5px solid #e2e8f0; padding:.55rem .9rem; transition:border-color .2s,box-shadow .2s; }
    .form-control:focus,.form-select:focus { border-color:#667eea; box-shadow:0 0 0 3px rgba(102,126,234,.12); }
    .trf-badge { display:flex; align-items:center; gap:.75rem; background:linear-gradient(135deg,rgba(102,126,234,.08),rgba(102,126,234,.03)); border:1px solid rgba(102,126,234,.15); border-radius:12px; padding:12px 16px; }
    .btn-materialize { background:linear-gradient(135deg,#667eea,#764ba2); border:none; color:#fff; padding:.7rem 2rem; border-radius:12px; font-weight:600; font-size:.95rem; transition:opacity .15s,transform .15s; }
    .btn-materialize:hover { opacity:.88; transform:translateY(-1px); color:#fff; }
    .info-banner { background:#f0f4ff; border-left:3px solid #667eea; border-radius:10px; padding:12px 16px; font-size:.85rem; color:#374151; }
    .arrow-icon { width:40px; height:40px; background:linear-gradient(135deg,rgba(102,126,234,.15),rgba(102,126,234,.05)); border-radius:12px; display:flex; align-items:center; justify-content:center; font-size:1.3rem; color:#667eea; }

    /* ── Dark mode ── */
    [data-bs-theme=""dark""] body { background: #0f1117; }
    [data-bs-theme=""dark""] .glass-card { background: #1b1e27; border-color: rgba(255,255,255,.08); box-shadow: 0 8px 32px rgba(0,0,0,.4); }
    [data-bs-theme=""dark""] .form-label { color: #8b97a8; }
    [data-bs-theme=""dark""] .form-control,
    [data-bs-theme=""dark""] .form-select { background: #242938; border-color: rgba(255,255,255,.1); color: #e7e9ee; }
    [data-bs-theme=""dark""] .input-group-text { background: #242938; border-color: rgba(255,255,255,.1); color: #8b97a8; }
    [data-bs-theme=""dark""] .trf-badge { background: rgba(102,126,234,.1); border-color: rgba(102,126,234,.2); }
    [data-bs-theme=""dark""] .trf-badge .fw-bold { color: #e7e9ee; }
    [data-bs-theme=""dark""] .info-banner { background: #242938; border-left-color: #667eea; color: #cbd5e1; }
</style>

<div class=""container-fluid px-4 py-4"">
    <div class=""d-flex justify-content-between align-items-center mb-4"">
        <div class=""d-flex align-items-center gap-3"">
            <div class=""arrow-icon""><i class=""bi bi-arrow-left-right""></i></div>
            <div>
                <h3 class=""fw-bold text-dark mb-0"">Materializar Transferência Fixa</h3>
                <p class=""text-muted small mb-0"">Confirme os dados e efetive esta ocorrência no Extrato.</p>
            </div>
        </div>
        <a href=""/Movimentacoes"" class=""btn btn-outline-secondary"">
            <i class=""bi bi-arrow-left me-1""></i> Voltar ao Extrato
        </a>
    </div>

");
    // Without a template, only the alert is written: no form, no script and no antiforgery token.
    if (template == null) 
    {
    WriteLiteral("        <div class=\"alert alert-danger rounded-4\">Template não encontrado.</div>\r\n");
    }
    else
    {
    // Write HTML-encodes the description here and in the summary card, unlike the script constant
    // further down.
    WriteLiteral("        <div class=\"info-banner mb-4\">\r\n            <i class=\"bi bi-info-circle-fill me-2 text-primary\"></i>\r\n            Esta é uma <strong>ocorrência virtual</strong> da transferência fixa <strong>");
                                                      Write(template.MovimentacaoDesc);
    WriteLiteral("</strong>.\r\n            Ao confirmar, ela será criada no Extrato. Escolha se será <strong>efetivada</strong> (já realizada) ou <strong>pendente</strong> (a realizar).\r\n        </div>\r\n");
        WriteLiteral(@"        <div class=""row justify-content-center"">
            <div class=""col-lg-7"">
                <div class=""glass-card p-4"">

                    <!-- Template summary -->
                    <div class=""trf-badge mb-4"">
                        <i class=""bi bi-repeat text-primary fs-4""></i>
                        <div>
                            <div class=""fw-bold text-dark"">");
Write(template.MovimentacaoDesc);
    WriteLiteral("</div>\r\n                            <div class=\"small text-muted\">Template Recorrente Mensal</div>\r\n                        </div>\r\n                        <div class=\"ms-auto text-end\">\r\n                            <div class=\"fw-bold text-primary fs-5\">");
                                                             // "C" follows the request culture, unlike the number
                                                             // input below, which needs a dot.
                                                             Write(defaultVal.ToString("C"));
    WriteLiteral("</div>\r\n                            <div class=\"small text-muted\">Valor base</div>\r\n                        </div>\r\n                    </div>\r\n\r\n                    <div id=\"alertMsg\" class=\"alert mb-3\" style=\"display:none\"></div>\r\n\r\n                    <div class=\"row g-3\">\r\n                        <div class=\"col-md-4\">\r\n                            <label class=\"form-label\">Data de Efetivação *</label>\r\n                            <input type=\"date\" id=\"dataTransf\" class=\"form-control\"");
BeginWriteAttribute("value", "\r\n                                   value=\"", 5651, "\"", 5729, 1);
// A date input accepts only yyyy-MM-dd and clears any other format. This is also the string the
// script splits into year and month for the redirect.
WriteAttributeValue("", 5695, defaultData.ToString("yyyy-MM-dd"), 5695, 34, false);
EndWriteAttribute();
    WriteLiteral(@" />
                        </div>
                        <div class=""col-md-4"">
                            <label class=""form-label"">Valor (R$) *</label>
                            <div class=""input-group"">
                                <span class=""input-group-text bg-white fw-bold"">R$</span>
                                <input type=""number"" id=""valorTransf"" class=""form-control money-mask""");
BeginWriteAttribute("value", "\r\n                                       value=\"", 6138, "\"", 6224, 1);
// F2 never adds group separators, so under a comma culture the only comma is the decimal one.
// Swapping it for a dot gives the format a number input accepts: 150.5 becomes "150,50" and then
// "150.50". Browsers clear a number input whose value they cannot parse, so the field would
// otherwise start empty.
WriteAttributeValue("", 6186, defaultVal.ToString("F2").Replace(",", "."), 6186, 38, false);
EndWriteAttribute();
    WriteLiteral(@"
                                       step=""0.01"" min=""0.01"" />
                            </div>
                        </div>
                        <div class=""col-md-4"">
                            <label class=""form-label"">Observação</label>
                            <input type=""text"" id=""obsTransf"" class=""form-control""
                                   placeholder=""Opcional""");
BeginWriteAttribute("value", " value=\"", 6624, "\"", 6665, 1);
// A null observation renders as an empty field. The script trims the field and sends an empty
// result as null.
WriteAttributeValue("", 6632, template.MovimentacaoObs ?? "", 6632, 33, false);
EndWriteAttribute();
    WriteLiteral(@" />
                        </div>

                        <div class=""col-md-6"">
                            <label class=""form-label"">Conta Origem *</label>
                            <select id=""contaOrigem"" class=""form-select"">
                                ");
            // Placeholder option with an empty value. It comes first, so the browser shows it
            // whenever no account option is marked selected.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "100c4bce582a1b54a1ccf3563de44facaa2c568fade49083b1980b353205d23b14208", async() => {
                WriteLiteral("Selecione...");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // Child content runs only when no tag helper has already supplied content, so the
            // option text is written once.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End restores the enclosing context. Every Begin must be paired with an End, or later
            // tags attach to the wrong context.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n");
                                foreach (var c in ownerContas)
                                {
                                    // The owner's name is appended only for shared accounts that
                                    // have a non-empty OwnerNome. Otherwise the label is the bare
                                    // ContaDes.
                                    var lbl = c.IsShared && !string.IsNullOrEmpty(c.OwnerNome) ? $"{c.ContaDes} — de {c.OwnerNome}" : c.ContaDes;
                                        // Marks the template's origin account as selected. When
                                        // ContaId values are unique in the list, at most one
                                        // option matches.
                                        if (c.ContaId == template.ContaId) 
                                        {
    WriteLiteral("                                        ");
                                            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "100c4bce582a1b54a1ccf3563de44facaa2c568fade49083b1980b353205d23b16000", async() => {
Write(lbl);
                                        }
                                        );
                                        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                                        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                                        BeginWriteTagHelperAttribute();
// The account id becomes the option value, which the script reads back with parseInt.
WriteLiteral(c.ContaId);
                                        __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                                        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                                        __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                                        BeginWriteTagHelperAttribute();
                                        __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                                        // A minimized attribute with an empty buffer renders as
                                        // the bare word selected.
                                        __tagHelperExecutionContext.AddHtmlAttribute("selected", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.Minimized);
                                        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                                        if (!__tagHelperExecutionContext.Output.IsContentModified)
                                        {
                                            await __tagHelperExecutionContext.SetOutputContentAsync();
                                        }
                                        Write(__tagHelperExecutionContext.Output);
                                        __tagHelperExecutionContext = __tagHelperScopeManager.End();
                                        WriteLiteral("\r\n");
                                        }
                                        else
                                        {
    WriteLiteral("                                        ");
                                            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "100c4bce582a1b54a1ccf3563de44facaa2c568fade49083b1980b353205d23b18604", async() => {
Write(lbl);
                                        }
                                        );
                                        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                                        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                                        BeginWriteTagHelperAttribute();
WriteLiteral(c.ContaId);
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
    WriteLiteral("                            </select>\r\n                            <input type=\"hidden\" id=\"ownerUsuarioId\"");
BeginWriteAttribute("value", " value=\"", 7810, "\"", 7828, 1);
// Written as 0 for non-shared templates.
WriteAttributeValue("", 7818, tmplOwner, 7818, 10, false);
EndWriteAttribute();
    WriteLiteral(@" />
                        </div>
                        <div class=""col-md-6"">
                            <label class=""form-label"">Conta Destino *</label>
                            <select id=""contaDestino"" class=""form-select"">
                                ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "100c4bce582a1b54a1ccf3563de44facaa2c568fade49083b1980b353205d23b21640", async() => {
                WriteLiteral("Selecione...");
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
            WriteLiteral("\r\n");
                                foreach (var c in ownerContas)
                                {
                                    var lbl = c.IsShared && !string.IsNullOrEmpty(c.OwnerNome) ? $"{c.ContaDes} — de {c.OwnerNome}" : c.ContaDes;
                                        // Same as for the origin select, but matched against
                                        // ContaDestinoId.
                                        if (c.ContaId == template.ContaDestinoId) 
                                        {
    WriteLiteral("                                        ");
                                            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "100c4bce582a1b54a1ccf3563de44facaa2c568fade49083b1980b353205d23b23439", async() => {
Write(lbl);
                                        }
                                        );
                                        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                                        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                                        BeginWriteTagHelperAttribute();
WriteLiteral(c.ContaId);
                                        __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                                        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = __tagHelperStringValueBuffer;
                                        __tagHelperExecutionContext.AddTagHelperAttribute("value", __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                                        BeginWriteTagHelperAttribute();
                                        __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                                        __tagHelperExecutionContext.AddHtmlAttribute("selected", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.Minimized);
                                        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                                        if (!__tagHelperExecutionContext.Output.IsContentModified)
                                        {
                                            await __tagHelperExecutionContext.SetOutputContentAsync();
                                        }
                                        Write(__tagHelperExecutionContext.Output);
                                        __tagHelperExecutionContext = __tagHelperScopeManager.End();
                                        WriteLiteral("\r\n");
                                        }
                                        else
                                        {
    WriteLiteral("                                        ");
                                            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "100c4bce582a1b54a1ccf3563de44facaa2c568fade49083b1980b353205d23b26043", async() => {
Write(lbl);
                                        }
                                        );
                                        __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
                                        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
                                        BeginWriteTagHelperAttribute();
WriteLiteral(c.ContaId);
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
    WriteLiteral(@"                            </select>
                        </div>
                    </div>

                    <div class=""d-flex gap-2 justify-content-end mt-4 pt-3 border-top"">
                        <a href=""/Movimentacoes"" class=""btn btn-outline-secondary px-4"">Cancelar</a>
                        <button type=""button"" class=""btn btn-outline-warning px-4"" onclick=""abrirModalPular()""
                                title=""Pula este mês sem criar a transferência. Ela volta a aparecer no mês seguinte."">
                            <i class=""bi bi-skip-forward me-1""></i> Pular Este Mês
                        </button>
                        <button type=""button"" class=""btn btn-outline-primary px-4"" onclick=""confirmarMaterializacao('A')""
                                title=""Cria as duas pernas da transferência com status pendente (a realizar)."">
                            <i class=""bi bi-clock me-1""></i> Salvar como Pendente
                        </button>
                        <b");
        // 'C' saves the transfer as efetivada and 'A' as pendente. confirmarMaterializacao falls
        // back to 'C' when no position is passed.
        WriteLiteral(@"utton type=""button"" class=""btn btn-materialize"" onclick=""confirmarMaterializacao('C')"">
                            <i class=""bi bi-check2-circle me-1""></i> Efetivar Transferência
                        </button>
                    </div>
                </div>
            </div>
        </div>
");
        WriteLiteral(@"        <!-- Skip confirmation modal (replaces window.confirm which browsers can block) -->
        <div class=""modal fade"" id=""modalSkipTransfer"" tabindex=""-1"" aria-hidden=""true"">
            <div class=""modal-dialog modal-dialog-centered"">
                <div class=""modal-content"" style=""border-radius:16px; border:none; overflow:hidden;"">
                    <div class=""modal-body text-center p-4"">
                        <div style=""width:56px;height:56px;border-radius:50%;background:linear-gradient(135deg,#f59e0b22,#f59e0b11);display:flex;align-items:center;justify-content:center;margin:0 auto 16px;"">
                            <i class=""bi bi-skip-forward-fill"" style=""font-size:1.5rem;color:#f59e0b;""></i>
                        </div>
                        <h4 class=""fw-bold mb-3"">Pular Este Mês?</h4>
                        <p class=""text-muted mb-4"">Esta ocorrência não será criada este mês.<br>A próxima previsão aparecerá no mês seguinte.</p>
                        <div class=""d-flex gap-2 justify-content-center"">
                            <button type=""button"" class=""btn btn-outline-secondary px-4"" data-bs-dismiss=""modal"">Cancelar</button>
                            <button type=""button"" class=""btn btn-warning px-4 text-white fw-bold"" id=""btnConfirmarPular"" onclick=""executarPular()"">
                                <i class=""bi bi-skip-forward me-1""></i> SIM, PULAR
                            </button>
                        </div>
                    </div>
                </div>
            </div>
        </div>
");
        WriteLiteral(@"        <script>
            const TEMPLATE_ID   = ");
// Written as a bare numeric literal, so templateId is posted as a JSON number.
Write(template.MovimentacaoId);
    WriteLiteral(";\r\n            const TEMPLATE_DESC = ");
// Serializing turns the description into a quoted JavaScript string literal, with quotes and line
// breaks escaped. The default encoder also escapes <, > and &, so the text cannot close the script
// element. Html.Raw keeps the JSON from being HTML-encoded a second time, which would put entities
// inside the literal. A null description becomes an empty string.
Write(Html.Raw(System.Text.Json.JsonSerializer.Serialize(template.MovimentacaoDesc ?? "")));
    // An empty select value parses to NaN, which is falsy, so a "Selecione..." placeholder fails
    // the required-field check. OWNER_ID falls back to 0 the same way. An amount of 0, or one that
    // does not parse, is rejected, and so are equal origin and destination accounts. After success
    // the page moves to the whole month of the chosen date. new Date(y, m, 0) with the 1-based
    // month m gives the last day of that month: month "04" gives 30, and month "02" in a leap year
    // gives 29. executarPular repeats the account check because it reads the selects again after
    // the modal closes.
    WriteLiteral(@";
            const OWNER_ID      = parseInt(document.getElementById('ownerUsuarioId')?.value) || 0; // Conta Compartilhada

            function showMsg(msg, ok) {
                const el = document.getElementById('alertMsg');
                el.className = 'alert ' + (ok ? 'alert-success' : 'alert-danger');
                el.textContent = msg;
                el.style.display = 'block';
            }

            function abrirModalPular() {
                const origemId = parseInt(document.getElementById('contaOrigem').value);
                const destId   = parseInt(document.getElementById('contaDestino').value);
                if (!origemId || !destId) { showMsg('Selecione as contas antes de pular.', false); return; }
                new bootstrap.Modal(document.getElementById('modalSkipTransfer')).show();
            }

            async function executarPular() {
                // Close modal immediately
                const modal = bootstrap.Modal.getInstance(document.getElementById('modalSkipTransfer'));
                if (modal) modal.hide();

                const data     = document.getElementById('dataTransf').value;
                const origemId = parseInt(document.getElementById('contaOrigem').value);
                const destId   = parseInt(document.getElementById('contaDestino').value);

                if (!origemId || !destId) { showMsg('Selecione as contas antes de pular.', false); return; }

                try {
                    const resp = await fetch('/Movimentacoes/SkipFixedTransferPost', {
                        method: 'POST',
                        headers: { 'Content-Type': 'application/json' },
                        body: JSON.stringify({
                            templateId:     TEMPLATE_ID,
                            targetDate:     data,
                            contaOrigemId:  origemId,
                            contaDestinoId: destId,
                            ownerUsuarioId: OWNER_ID
                        })
                    });
                    const json = await resp.json();
                    if (json.success) {
                        showMsg('Ocorrência pulada com sucesso! Redirecionando...', true);
                        const [py, pm] = data.split('-');
                        const lastDay = new Date(parseInt(py), parseInt(pm), 0).getDate();
                        setTimeout(() => window.location.href = `/Movimentacoes?dataInicio=${py}-${pm}-01&dataFim=${py}-${pm}-${String(lastDay).padStart(2,'0')}`, 1400);
                    } else {
                        showMsg(json.message || 'Erro ao pular.', false);
                    }
                } catch {
                    showMsg('Erro de conexão.', false);
                }
            }

            async function confirmarMaterializacao(posicao) {
                const data     = document.getElementById('dataTransf').value;
                const valor    = parseFloat(document.getElementById('valorTransf').value);
                const origemId = parseInt(document.getElementById('contaOrigem').value);
                const destId   = parseInt(document.getElementById('contaDestino').value);
                const obs      = document.getElementById('obsTransf').value.trim();
                const p        = posicao || 'C'; // Default to Consolidado

                if (!data || !valor || !origemId || !destId) {
                    showMsg('Preencha todos os campos obrigatórios.', false); return;
                }
                if (origemId === destId) {
                    showMsg('Conta origem e destino não podem ser iguais.', false); return;
                }

                const token = document.querySelector('input[name=""__RequestVerificationToken""]')?.value ?? '';

                try {
                    const resp = await fetch('/Movimentacoes/MaterializeFixedTransferPost', {
                        method: 'POST',
                        headers: { 'Content-Type': 'application/json', 'RequestVerificationToken': token },
                        body: JSON.stringify({
                            templateId:     TEMPLATE_ID,
                            targetDate:     data,
                            valor:          valor,
                            contaOrigemId:  origemId,
                            contaDestinoId: destId,
                            observacao:     obs || null,
                            posicao:        p,
                            descricao:      TEMPLATE_DESC,  // preserve original template name as leg description
                            ownerUsuarioId: OWNER_ID
                        })
                    });
                    const json = await resp.json();
                    if (json.success) {
                        const label = p === 'C' ? 'efetivada' : 'salva como pendente';
                        showMsg(`✅ Transferência ${label}! Duas movimentações criadas (saída + entrada). Redirecionando...`, true);
                        // Redirect to the correct month so user sees the 2 new physical legs
                        const [yr, mo] = data.split('-');
                        const lastDay  = new Date(parseInt(yr), parseInt(mo), 0).getDate();
                        const fromDate = `${yr}-${mo}-01`;
                        const toDate   = `${yr}-${mo}-${String(lastDay).padStart(2,'0')}`;
                        setTimeout(() => window.location.href = `/Movimentacoes?dataInicio=${fromDate}&dataFim=${toDate}`, 1600);
                    } else {
                        showMsg(json.message || 'Erro ao efetivar.', false);
                    }
                } catch {
                    showMsg('Erro de conexão.', false);
                }
            }
        </script>
");
// Renders the hidden __RequestVerificationToken input that confirmarMaterializacao reads and sends
// as a header. Placing it after the script works because the lookup happens only when the button
// is pressed.
Write(Html.AntiForgeryToken());
    }
    WriteLiteral("</div>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The framework assigns these injected properties before ExecuteAsync runs. default! only
        /// silences nullable warnings until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
