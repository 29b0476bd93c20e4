/*
 * Renders a three-step balance-calibration wizard for a list of accounts. On the server it orders
 * the accounts by ContaDes and emits one row per account. Each row gets a balance badge holding a
 * spinner, plus either an informational badge or a money input, depending on how the account is
 * classified. A script section then takes over in the browser: it fills each badge from a
 * per-account GET, builds a review list from the inputs that are not empty, and on confirmation
 * POSTs each value separately with the antiforgery token. The markup and the script are coupled
 * only through shared ids, classes and data attributes (data-conta-id, balance-{id},
 * calibration-input, step-N-content, data-step), so renaming one side breaks the other.
 */
namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Razor;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::NorsaRo.Web;

    /// <summary>
    /// A Razor page whose model is a sequence of ContaDTO. Its injected helpers are assigned by the
    /// view activator before ExecuteAsync runs.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Contas/V2/Calibrar.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Contas_V2_Calibrar : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<System.Collections.Generic.IEnumerable<NorsaRo.Web.Models.DTOs.ContaDTO>>
    {
        /// <summary>
        /// Holds the current tag-helper context between the scope manager's Begin and End calls; it
        /// is reassigned by each of those calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// One runner per page instance; it executes every tag helper registered in the current
        /// context.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created on first access so that pages without tag helpers never allocate it. It is built
        /// around the page's writing-scope callbacks, so output produced inside a Begin/End pair is
        /// buffered separately from the main page output.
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
        /// Reused slot for the partial helper. It is reassigned each time a partial element is
        /// rendered.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        /// <summary>
        /// Static and read-only, so every render shares the same name="_HelpLink" attribute
        /// instance. Its Value is cast to string to set the helper's Name.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_HelpLink", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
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
        /// Typed to the page's model. In the shown code it is used only to emit the antiforgery
        /// token inside step 2.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<System.Collections.Generic.IEnumerable<NorsaRo.Web.Models.DTOs.ContaDTO>> Html { get; private set; } = default!;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole page in document order. Literal markup, encoded values and the
        /// partial's output are appended to the same writer, so the sequence of calls here is the
        /// sequence of the resulting HTML.
        /// </summary>
        public override async Task ExecuteAsync()
        {
    // Stored in ViewData under "Title" before any markup is written, so anything rendered later in
    // the same request can read it.
    ViewData["Title"] = "Calibração de Saldos";

            WriteLiteral("\r\n");
            // The h1 opened here stays open across the partial below, so the help-link output ends
            // up inside the heading, right after its text.
            WriteLiteral("\r\n<link href=\"/lib/fonts/app-fonts.css\" rel=\"stylesheet\">\r\n\r\n<div class=\"calibrar-page\">\r\n    <div class=\"container py-5\">\r\n        <div class=\"row justify-content-center\">\r\n            <div class=\"col-lg-8\">\r\n                <!-- Header -->\r\n                <div class=\"text-center mb-4\">\r\n                    <div class=\"calibrar-hero mb-3\">\r\n                        <i class=\"bi bi-piggy-bank\"></i>\r\n                    </div>\r\n                    <h1 class=\"fw-800 mb-2\">Calibração de Saldos ");
            // Starts a new tag-helper context for a self-closing partial element. The
            // child-content delegate returns at once because a self-closing tag has no body.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "fa35bcb39f5816457eb5f986a5e6f8204d4f7e3bbb22b940041f33191d2e74dc5233", async() => {
                return;
            }
            );
            // The helper is created and added to the context before its properties are set, so the
            // runner sees the configured instance.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
// The partial receives the string "ajustes" as its model, not the page's account list.
__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = "ajustes";

            // Records the model value as an attribute, so the output's attribute list matches the
            // markup.
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.SingleQuotes);
            // If no helper replaced the content, the empty child delegate is run so the output
            // still has defined content before it is written.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End must pair with the Begin above. It pops this context and restores the previous
            // one, so the static markup that follows is written to the outer output.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Every step carries data-step 1 to 3. The script switches the active and completed
            // classes on these elements to mirror which content block is visible.
            WriteLiteral(@"</h1>
                    <p class=""text-muted mb-0"">Ajuste o saldo inicial das suas contas para que o MoneyGenie reflita exatamente o que você tem no banco hoje.</p>
                </div>

                <!-- Stepper -->
                <div class=""d-flex justify-content-center mb-5 wizard-steps"">
                    <div class=""step active"" data-step=""1"">
                        <div class=""step-icon"">1</div>
                        <div class=""step-label"">Contas</div>
                    </div>
                    <div class=""step-connector""></div>
                    <div class=""step"" data-step=""2"">
                        <div class=""step-icon"">2</div>
                        <div class=""step-label"">Revisão</div>
                    </div>
                    <div class=""step-connector""></div>
                    <div class=""step"" data-step=""3"">
                        <div class=""step-icon"">3</div>
                        <div class=""step-label"">Concluir</div>
                    </div>
                </div>

                <!-- Step 1: List Accounts -->
             ");
            // Step 1 is the only block visible on load; steps 2 and 3 start with d-none.
            WriteLiteral(@"   <div id=""step-1-content"" class=""animate__animated animate__fadeIn"">
                    <div class=""alert calibrar-hint d-flex align-items-start gap-3 mb-4"">
                        <i class=""bi bi-lightbulb-fill""></i>
                        <div class=""small"">
                            Informe o valor que está hoje em cada conta. Deixe em branco para <strong>manter o saldo atual</strong>.
                        </div>
                    </div>

                    <div class=""calibrar-card mb-4"">
                        <div class=""list-group list-group-flush"">
");
                             // OrderBy sorts by ContaDes and throws if Model is null. An empty
                             // model renders no rows, but the next button still appears, and
                             // clicking it only shows the "no changes" alert because there are no
                             // inputs.
                             foreach (var c in Model.OrderBy(c => c.ContaDes))
                            {
                                // The trimmed ContaTipo selects the icon: "R" gives a card, "A"
                                // gives cash, and anything else gives a bank. A null ContaTipo
                                // makes both comparisons false and falls back to bi-bank. For
                                // example, "R " trims to "R" and gets bi-credit-card.
                                var icon = c.ContaTipo?.Trim() == "R" ? "bi-credit-card" : (c.ContaTipo?.Trim() == "A" ? "bi-cash-stack" : "bi-bank");
                                // Both conditions must hold: a status of at least 1 and a
                                // non-empty ContaPluggyId. A status of 1 with an empty id still
                                // counts as not linked and gets an input.
                                var isOpenFinance = c.ContaPluggySts >= 1 && !string.IsNullOrEmpty(c.ContaPluggyId);
                                // This is checked only after isOpenFinance in the branch below, so
                                // a linked card shows the linked-account badge, not the card
                                // badge.
                                var isCreditCard = c.ContaTipo?.Trim() == "R";

            // The row's data-conta-id is what the balance loader reads. It must equal the number
            // in the badge id below, or the fetched balance has nowhere to go.
            WriteLiteral(@"                                <div class=""list-group-item account-row"" data-conta-id=""");
                                                                                  Write(c.ContaId);

            WriteLiteral(@""">
                                    <div class=""row align-items-center g-3"">
                                        <div class=""col-md-6"">
                                            <div class=""d-flex align-items-center gap-3"">
                                                <div class=""acct-icon"">
                                                    <i");
            // Builds the class from the literal "bi" plus a space and the chosen icon, giving for
            // example class="bi bi-cash-stack".
            BeginWriteAttribute("class", " class=\"", 3565, "\"", 3581, 2);
            WriteAttributeValue("", 3573, "bi", 3573, 2, true);
WriteAttributeValue(" ", 3575, icon, 3576, 5, false);

            EndWriteAttribute();
            WriteLiteral(@"></i>
                                                </div>
                                                <div>
                                                    <h6 class=""fw-bold mb-0"">");
                                                                        Write(c.ContaDes);

            WriteLiteral("</h6>\r\n                                                    <span class=\"text-muted small\">");
                                                                              Write(c.BancoNome);

            WriteLiteral(@"</span>
                                                </div>
                                            </div>
                                        </div>
                                        <div class=""col-md-6"">
                                            <div class=""d-flex flex-column align-items-md-end"">
                                                <div class=""d-flex align-items-center gap-2 mb-2"">
                                                    <span class=""small text-muted"">Saldo atual no app:</span>
                                                    <span class=""badge loading-balance balance-badge""");
            // Produces id="balance-{ContaId}", the target the script looks up with
            // `#balance-${id}`. The spinner inside stays until that request's success callback
            // replaces it.
            BeginWriteAttribute("id", " id=\"", 4536, "\"", 4563, 2);
            WriteAttributeValue("", 4541, "balance-", 4541, 8, true);
WriteAttributeValue("", 4549, c.ContaId, 4549, 14, false);

            EndWriteAttribute();
            WriteLiteral(@">
                                                        <span class=""spinner-border spinner-border-sm"" style=""width:0.8rem;height:0.8rem;border-width:1.5px;""></span>
                                                    </span>
                                                </div>
");
                                                 // Only the final else emits a calibration-input.
                                                 // Linked accounts and cards therefore never take
                                                 // part in the review list or the POSTs, because the
                                                 // script selects only that class.
                                                 if (isOpenFinance)
                                                {

            WriteLiteral(@"                                                    <span class=""badge bg-success bg-opacity-10 text-success"" title=""O saldo desta conta é atualizado automaticamente pelo seu banco via Open Finance e não pode ser ajustado manualmente."">
                                                        <i class=""bi bi-bank2 me-1""></i>Open Finance — saldo automático
                                                    </span>
");
                                                }
                                                else if (isCreditCard)
                                                {

            WriteLiteral(@"                                                    <span class=""badge bg-secondary bg-opacity-10 text-secondary"" title=""O saldo do cartão é calculado automaticamente pelas faturas em aberto."">
                                                        <i class=""bi bi-credit-card me-1""></i>Cartão — calculado pela fatura
                                                    </span>
");
                                                }
                                                else
                                                {

            // The input is type number with step 0.01 and an empty default, so a blank field means
            // "keep the current balance" and is skipped by both buttons.
            WriteLiteral(@"                                                    <div class=""input-group calibrar-input-group"">
                                                        <span class=""input-group-text"">R$</span>
                                                        <input type=""number"" step=""0.01"" class=""form-control calibration-input money-mask""
                                                               placeholder=""Manter atual"" data-conta-id=""");
                                                                                                    // The id and the name travel on the input itself.
                                                                                                    // Both the next button and the confirm button read
                                                                                                    // them from here, not from the enclosing row.
                                                                                                    Write(c.ContaId);

            WriteLiteral("\" data-conta-name=\"");
                                                                                                                             // The name is HTML-encoded by Write. jQuery's data()
                                                                                                                             // returns the decoded text, so the review step
                                                                                                                             // escapes it again before inserting it as HTML.
                                                                                                                             Write(c.ContaDes);

            WriteLiteral(@""">
                                                    </div>
");
                                                }

            WriteLiteral(@"                                            </div>
                                        </div>
                                    </div>
                                </div>
");
                            }

            // The review list starts empty. The next button rebuilds its contents from scratch on
            // every click.
            WriteLiteral(@"                        </div>
                    </div>
                    <div class=""text-end"">
                        <button class=""btn btn-calibrar-primary btn-lg px-5"" id=""btn-next-1"">Próximo Passo <i class=""bi bi-arrow-right ms-2""></i></button>
                    </div>
                </div>

                <!-- Step 2: Review -->
                <div id=""step-2-content"" class=""d-none animate__animated animate__fadeIn"">
                    <div class=""calibrar-card mb-4"">
                        <div class=""calibrar-card-header"">
                            <h5 class=""fw-bold mb-0"">Resumo dos Ajustes</h5>
                            <p class=""text-muted small mb-0"">Confirme os novos valores antes de aplicar.</p>
                        </div>
                        <div id=""review-list"" class=""list-group list-group-flush"">
                            <!-- Populated by JS -->
                        </div>
                    </div>
                    <div class=""d-flex justify-content-between"">
                        <button class=""btn b");
            // The antiforgery token is written inside step 2 and not inside a form. The confirm
            // script finds its hidden input by the name __RequestVerificationToken anywhere on the
            // page.
            WriteLiteral(@"tn-calibrar-outline btn-lg px-5"" id=""btn-prev-2""><i class=""bi bi-arrow-left me-2""></i> Voltar</button>
                        <button class=""btn btn-calibrar-success btn-lg px-5"" id=""btn-confirm"">Confirmar e Aplicar <i class=""bi bi-check-lg ms-2""></i></button>
");
            // The token the confirm script sends to /Dashboard/SyncBalance, which validates it.
            Write(Html.AntiForgeryToken());
            // The success block is revealed only after every POST has resolved. Its link leaves
            // the wizard without a reload of this page.
            WriteLiteral(@"                    </div>
                </div>

                <!-- Step 3: Success -->
                <div id=""step-3-content"" class=""d-none text-center animate__animated animate__zoomIn"">
                    <div class=""py-5"">
                        <div class=""calibrar-success-icon mb-4""><i class=""bi bi-check-circle-fill""></i></div>
                        <h2 class=""fw-800"">Tudo Pronto!</h2>
                        <p class=""text-muted fs-5"">Seus saldos foram calibrados com sucesso. Agora seus gráficos estarão 100% precisos.</p>
                        <a href=""/Dashboard"" class=""btn btn-calibrar-primary btn-lg px-5 mt-4"">Ir para o Dashboard <i class=""bi bi-arrow-right");
            // The scoped CSS variables define the primary and success colors used by the stepper
            // and the buttons. The rules under [data-bs-theme="dark"] override the card, input,
            // stepper and badge colors when that attribute is set to dark on an ancestor.
            WriteLiteral(@" ms-2""></i></a>
                    </div>
                </div>

            </div>
        </div>
    </div>
</div>

<style>
    .calibrar-page * { font-family: 'Outfit', sans-serif; }
    .calibrar-page {
        --cal-primary: #0d9488;
        --cal-primary-dark: #0f766e;
        --cal-success: #10b981;
    }
    .fw-800 { font-weight: 800; }

    .calibrar-hero {
        width: 76px; height: 76px; margin: 0 auto;
        display: flex; align-items: center; justify-content: center;
        border-radius: 22px;
        background: linear-gradient(135deg, var(--cal-primary) 0%, var(--cal-primary-dark) 100%);
        color: #fff; font-size: 2rem;
        box-shadow: 0 12px 24px -8px rgba(13, 148, 136, 0.5);
    }

    /* Stepper (matches wizard) */
    .wizard-steps { gap: 1rem; position: relative; align-items: flex-start; }
    .step { text-align: center; position: relative; z-index: 2; opacity: 0.5; transition: opacity 0.3s; }
    .step.active, .step.completed { opacity: 1; }
    .step-icon {
        width: 44px; height: 44px; border-radius: 14px; background: #fff;
        border: 2px solid #e2e8f0; display: flex; align-items: center; justify-content: center;
        margin: 0 auto 0.5rem; font-weight: 700; color: #94a3b8; transition: all 0.3s;
    }
    .step.active .step-icon {
        background: var(--cal-primary); border-color: var(--cal-primary); color: #fff;
        box-shadow: 0 0 0 5px rgba(13, 148, 136, 0.15); transform: scale(1.08);
    }
    .step.completed .step-icon { background: var(--cal-success); border-color: var(--cal-success); color: #fff; }
    .step-connector { flex-grow: 1; height: 3px; background: #e2e8f0; border-radius: 2px; margin-top: 21px; max-width: 90px; }
    .step-label { font-size: 0.72rem; font-weight: 700; text-transform: uppercase; letter-spacing: 0.06em; color: #64748b; }

    /* Cards */
    .calibrar-card {
        background: #fff; border: 1px solid #f1f5f9;
        border-radius: 1.5rem; overflow: hidden;
        box-shadow: 0 18px 40px -18px rgba(15, 23, 42, 0.15);
    }
    .calibrar-card-header { padding: 1.5rem 1.5rem 1rem; border-bottom: 1px solid #f1f5f9; }
    .calibrar-card .list-group-item { padding: 1.25rem 1.5rem; border-color: #f1f5f9; transition: background 0.2s; }
    .calibrar-card .list-group-item:hover { background: #f8fafc; }

    .acct-icon {
        width: 50px; height: 50px; border-radius: 14px; flex-shrink: 0;
        display: flex; align-items: center; justify-content: center;
        background: rgba(13, 148, 136, 0.1); color: var(--cal-primary); font-size: 1.3rem;
    }

    .balance-badge { font-weight: 700; border-radius: 999px; padding: 0.3rem 0.65rem; background: #f1f5f9; color: #64748b; }

    .calibrar-input-group { max-width: 220px; }
    .calibrar-input-group .input-group-text { background: #f8fafc; border: 2px solid #e2e8f0; border-right: none; color: #64748b; font-weight: 600; border-radius: 12px 0 0 12px; }
    .calibration-input { border: 2px solid #e2e8f0; border-left: none; font-weight: 700; color: #0f172a; border-radius: 0 12px 12px 0; }
    .calibration-input:focus { border-color: var(--cal-primary); box-shadow: none; }
    .calibrar-input-group:focus-within .input-group-text { border-color: var(--cal-primary); }

    .calibrar-hint {
        background: rgba(13, 148, 136, 0.06); border: 0; border-radius: 1rem; color: #475569;
    }
    .calibrar-hint i { color: var(--cal-primary); font-size: 1.25rem; }

    /* Buttons */
    .btn-calibrar-primary {
        background: var(--cal-primary); border: none; color: #fff; font-weight: 700;
        border-radius: 1rem; box-shadow: 0 10px 15px -3px rgba(13, 148, 136, 0.3);
        display: inline-flex; align-items: center; transition: all 0.3s;
    }
    .btn-calibrar-primary:hover { background: var(--cal-primary-dark); color: #fff; transform: translateY(-2px); box-shadow: 0 20px 25px -5px rgba(13, 148, 136, 0.4); }
    .btn-calibrar-success { background: var(--cal-success); border: none; color: #fff; font-weight: 700; border-radius: 1rem; box-shadow: 0 10px 15px -3px rgba(16, 185, 129, 0.3); display: inline-flex; align-items: center; transition: all 0.3s; }
    .btn-calibrar-success:hover { background: #0ea271; color: #fff; transform: translateY(-2px); }
    .btn-calibrar-outline { background: transparent; border: 2px solid #e2e8f0; color: #64748b; font-weight: 700; border-radius: 1rem; }
    .btn-calibrar-outline:hover { border-color: var(--cal-primary); color: var(--cal-primary); background: rgba(13, 148, 136, 0.05); }

    .calibrar-success-icon { font-size: 5rem; line-height: 1; color: var(--cal-success); }

    /* ── Dark mode ── */
    [data-bs-theme=""dark""] .calibrar-card { background: #1b1e27; border-color: rgba(255,255,255,.08); box-shadow: 0 18px 40px -18px rgba(0,0,0,.5); }
    [data-bs-theme=""dark""] .calibrar-card-header { border-bottom-color: rgba(255,255,255,.08); }
    [data-bs-theme=""dark""] .calibrar-card-header h5 { color: #e7e9ee; }
    [data-bs-theme=""dark""] .calibrar-card .list-group-item { background: #1b1e27; border-color: rgba(255,255,255,.06); color: #e7e9ee; }
    [data-bs-theme=""dark""] .calibrar-card .list-group-item:hover { background: #242938; }
    [data-bs-theme=""dark""] .step-icon { background: #1b1e27; border-color: rgba(255,255,255,.2); color: #8b97a8; }
    [data-bs-theme=""dark""] .step.active .step-icon { background: var(--cal-primary); border-color: var(--cal-primary); color: #fff; }
    [data-bs-theme=""dark""] .step.completed .step-icon { background: var(--cal-success); border-color: var(--cal-success); color: #fff; }
    [data-bs-theme=""dark""] .step-connector { background: rgba(255,255,255,.15); }
    [data-bs-theme=""dark""] .step-label { color: #8b97a8; }
    [data-bs-theme=""dark""] .calibrar-input-group .input-group-text { background: #20242f; border-color: rgba(255,255,255,.12); color: #8b97a8; }
    [data-bs-theme=""dark""] .calibration-input { background: #20242f; border-color: rgba(255,255,255,.12); color: #e7e9ee; }
    [data-bs-theme=""dark""] .balance-badge { background: #242938; color: #8b97a8; }
    [data-bs-theme=""dark""] .calibrar-hint { background: rgba(13,148,136,.1); color: #cbd5e1; }
    [data-bs-theme=""dark""] .btn-calibrar-outline { border-color: rgba(255,255,255,.15); color: #cbd5e1; }
</style>

");
            // Registers the script as the "Scripts" section. Its delegate writes output only when
            // the section is rendered, not at this point in the body.
            DefineSection("Scripts", async() => {
                // On ready, one GET per account row fetches the current balance. The balance is
                // formatted as pt-BR BRL currency and colored green when it is zero or more, red
                // otherwise. The next button collects only the non-empty inputs, parsing each with
                // parseFloat; for example "1500.5" becomes target 1500.5 and is shown as R$
                // 1.500,50. If nothing was entered, it alerts and stays on step 1.
                WriteLiteral(@"
    <script>
        $(document).ready(function() {
            // Load current balances
            $('.account-row').each(function() {
                const id = $(this).data('conta-id');
                $.get(`/Contas/${id}/saldo-atual`, function(balance) {
                    const fmt = new Intl.NumberFormat('pt-BR', { style: 'currency', currency: 'BRL' }).format(balance);
                    $(`#balance-${id}`).html('<span class=""money-value"">' + fmt + '</span>').removeClass('loading-balance').addClass(balance >= 0 ? 'text-success fw-bold' : 'text-danger fw-bold');
                });
            });

            // Navigation Step 1 -> 2
            $('#btn-next-1').click(function() {
                const adjustments = [];
                $('.calibration-input').each(function() {
                    const val = $(this).val();
                    if (val !== '') {
                        adjustments.push({
                            id: $(this).data('conta-id'),
                            name: $(this).data('conta-name'),
                            target: parseFloat(val)
                     ");
                // toHtmlText escapes each name through jQuery's text() and turns null into an
                // empty string before it goes into the review markup. The back button only swaps
                // visibility, so the values entered are kept and the review list is rebuilt on the
                // next click. The confirm button re-reads the inputs at click time, not the list
                // built for review, and sends each raw string value as its own POST carrying the
                // token header. Promise.all rejects on the first failure, which re-enables the
                // button; requests that already completed are not undone by this script.
                WriteLiteral(@"   });
                    }
                });

                if (adjustments.length === 0) {
                    alert('Nenhuma alteração informada.');
                    return;
                }

                // Populate Step 2
                const toHtmlText = s => $('<div>').text(s == null ? '' : String(s)).html();
                let html = '';
                adjustments.forEach(a => {
                    const fmt = new Intl.NumberFormat('pt-BR', { style: 'currency', currency: 'BRL' }).format(a.target);
                    html += `<div class=""list-group-item p-3 d-flex justify-content-between align-items-center"">
                                <div><h6 class=""mb-0 fw-bold"">${toHtmlText(a.name)}</h6><span class=""small text-muted"">Ajustar para:</span></div>
                                <div class=""h5 mb-0 fw-800 money-value"" style=""color:#0d9488;"">${fmt}</div>
                             </div>`;
                });
                $('#review-list').html(html);

                // Switch UI
                $('#step-1-content').addClass('d-none');
                $('#step-2-content').removeClass('d-none');
                $('.step[data-step=""1""]').removeClass('active').addClass('completed');
                $('.step[data-step=""2""]').addClass('active');
            });

            // Navigation Step 2 -> 1
            $('#btn-prev-2').click(function() {
                $('#step-2-content').addClass('d-none');
                $('#step-1-content').removeClass('d-none');
                $('.step[data-step=""2""]').removeClass('active');
                $('.step[data-step=""1""]').addClass('active').removeClass('completed');
            });

            // Apply Adjustments
            $('#btn-confirm').click(async function() {
                const btn = $(this);
                btn.prop('disabled', true).html('<span class=""spinner-border spinner-border-sm me-2""></span> Aplicando...');

                const promises = [];
                $('.calibration-input').each(function() {
                    const val = $(this).val();
                    if (val !== '') {
                        promises.push($.ajax({
                            url: '/Dashboard/SyncBalance',
                            type: 'POST',
                            headers: { RequestVerificationToken: $('input[name=""__RequestVerificationToken""]').val() },
                            data: {
                                contaId: $(this).data('conta-id'),
                                targetBalance: val
                            }
                        }));
                    }
                });

                try {
                    await Promise.all(promises);
                    $('#step-2-content').addClass('d-none');
                    $('#step-3-content').removeClass('d-none');
                    $('.step[data-step=""2""]').removeClass('active').addClass('completed');
                    $('.step[data-step=""3""]').addClass('active');
                } catch (err) {
                    alert('Erro ao aplicar alguns saldos. Verifique sua conexão.');
                    btn.prop('disabled', false).text('Confirmar e Aplicar');
                }
            });
        });
    </script>
");
            }
            );
        }
        #pragma warning restore 1998
    }
}
