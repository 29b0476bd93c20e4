/*
 * Renders an admin page for editing per-plan limits on Open Finance account mapping, card mapping
 * and bank connections, plus two interface switches. The server side writes static markup, styles
 * and script, and runs the option tag helper four times to emit the choices of the two select
 * boxes; no model data is bound. In the browser, a script loads the stored values as JSON once the
 * DOM is ready, reveals the form, and posts every field back as one JSON object on save. The field
 * ids in the markup and the script's id list and defaults must stay in step.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    /// <summary>
    /// Ties this class to its view path so the view engine can find it when that view is requested.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Admin/PluggyConfig.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Admin_PluggyConfig : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Shared value attribute reused by every option whose value is "0": the first choice of
        /// the connect-button select and the second choice of the webhook select. Because it is
        /// static and readonly, all requests share one instance.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "0", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Counterpart holding "1", used by the hide choice of the connect-button select and the
        /// active choice of the webhook select; the script's defaults ('0' and '1') therefore pick
        /// the first choice of each select.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "1", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// Points at the context of the tag currently being rendered; each Begin call replaces it
        /// and each End call restores the enclosing one, so it is only meaningful between a
        /// matching pair.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Runs the tag helpers registered on a context; one runner instance serves all four option
        /// tags of a single page execution.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Backing store for the lazily built scope manager below; stays null until the first tag
        /// helper is rendered.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // Built on first use with the page's writing-scope callbacks, so the child content
                // of a tag is captured into a buffer instead of going straight to the response.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Holds the most recently created option tag helper; it is overwritten for each option, so
        /// it refers to one tag only while that tag is being processed.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page in document order: title and layout, one large literal up to the first
        /// select, then each option tag between literals, and finally the closing markup and
        /// script. Every await completes before the next write, so output order matches source
        /// order.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Set before any output so the layout can read the title when it renders around this
            // body.
            ViewData["Title"] = "Open Finance — Configuração de Limites";
            
  
    // Wraps this page's output in the shared layout; the layout renders after this body is
    // produced, so the assignment only has to happen before the method returns.
    Layout = "~/Views/Shared/_Layout.cshtml";

            // Emits styles and the form. Each number input is bounded to 0..99 in the browser and
            // seeded with the same value the script's defaults hold (for example 2 accounts and 1
            // card for Free / Trial, 5 connections for Premium Pro), so sensible numbers show even
            // if loading fails. The form starts hidden behind a spinner and is revealed only by
            // the script. The literal ends inside the opening of the connect-button select, whose
            // options follow.
            WriteLiteral("\r\n<style>\r\n    .pluggy-config { max-width: 960px; margin: 0 auto; padding: 20px; }\r\n\r\n    .config-header {\r\n        background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);\r\n        border-radius: 16px;\r\n        padding: 1.5rem 2rem;\r\n        color: white;\r\n        margin-bottom: 2rem;\r\n    }\r\n    .config-header h3 { font-weight: 700; margin-bottom: 0.25rem; }\r\n    .config-header p { opacity: 0.85; margin: 0; font-size: 0.9rem; }\r\n\r\n    .config-section {\r\n        background: var(--bs-body-bg, #fff);\r\n        border: 1px solid var(--bs-border-color, #dee2e6);\r\n        border-radius: 12px;\r\n        padding: 1.5rem;\r\n        margin-bottom: 1.5rem;\r\n    }\r\n    .config-section h5 {\r\n        font-weight: 700;\r\n        font-size: 1rem;\r\n        margin-bottom: 1rem;\r\n        display: flex;\r\n        align-items: center;\r\n        gap: 0.5rem;\r\n    }\r\n    .config-section h5 i { font-size: 1.1rem; }\r\n\r\n    .limit-grid {\r\n        display: grid;\r\n        grid-template-columns: repeat(auto-fit, minmax(200px, 1fr));\r\n        gap: 1rem;\r\n    }\r\n\r\n    .limit-card {\r\n        background: var(--bs-tertiary-bg, #f8f9fa);\r\n        border: 1px solid var(--bs-border-color-translucent, #e9ecef);\r\n        border-radius: 10px;\r\n        padding: 1rem;\r\n        text-align: center;\r\n        transition: all 0.2s ease;\r\n    }\r\n    .limit-card:hover {\r\n        border-color: #667eea;\r\n        box-shadow: 0 2px 8px rgba(102, 126, 234, 0.15);\r\n    }\r\n    .limit-card label {\r\n        display: block;\r\n        font-size: 0.75rem;\r\n        font-weight: 600;\r\n        color: var(--bs-secondary-color, #6c757d);\r\n        text-transform: uppercase;\r\n        letter-spacing: 0.5px;\r\n        margin-bottom: 0.5rem;\r\n    }\r\n    .limit-card input {\r\n        width: 80px;\r\n        text-align: center;\r\n        font-size: 1.4rem;\r\n        font-weight: 700;\r\n        border: 2px solid var(--bs-border-color, #dee2e6);\r\n        border-radius: 8px;\r\n        padding: 0.35rem;\r\n        background: var(--bs-body-bg, #fff);\r\n        color: var(--bs-body-color, #212529);\r\n        transition: border-color 0.2s;\r\n    }\r\n    .limit-card input:focus {\r\n        outline: none;\r\n        border-color: #667eea;\r\n        box-shadow: 0 0 0 3px rgba(102, 126, 234, 0.2);\r\n    }\r\n    .limit-card .hint {\r\n        font-size: 0.7rem;\r\n        color: var(--bs-secondary-color, #999);\r\n        margin-top: 0.35rem;\r\n    }\r\n\r\n    .limit-card.free { border-top: 3px solid #6c757d; }\r\n    .limit-card.premium { border-top: 3px solid #667eea; }\r\n    .limit-card.premium-plus { border-top: 3px solid #764ba2; }\r\n    .limit-card.pro { border-top: 3px solid #f0ad4e; }\r\n\r\n    .btn-save {\r\n        background: linear-gradient(135deg, #667eea, #764ba2);\r\n        border: none;\r\n        color: white;\r\n        padding: 0.6rem 2rem;\r\n        border-radius: 8px;\r\n        font-weight: 600;\r\n        transition: all 0.2s;\r\n    }\r\n    .btn-save:hover {\r\n        transform: translateY(-1px);\r\n        box-shadow: 0 4px 12px rgba(102, 126, 234, 0.4);\r\n        color: white;\r\n    }\r\n\r\n    .alert-float {\r\n        position: fixed;\r\n        top: 80px;\r\n        right: 20px;\r\n        z-index: 9999;\r\n        min-width: 300px;\r\n        animation: slideIn 0.3s ease;\r\n    }\r\n    @keyframes slideIn {\r\n        from { transform: translateX(100%); opacity: 0; }\r\n        to { transform: translateX(0); opacity: 1; }\r\n    }\r\n\r\n    .back-link {\r\n        display: inline-flex;\r\n        align-items: center;\r\n        gap: 0.35rem;\r\n        color: var(--bs-secondary-color, #6c757d);\r\n        text-decoration: none;\r\n        font-size: 0.85rem;\r\n        margin-bottom: 1rem;\r\n        transition: color 0.2s;\r\n    }\r\n    .back-link:hover { color: #667eea; }\r\n</style>\r\n\r\n<div class=\"pluggy-config\">\r\n    <a href=\"/Admin/PluggyDashboard\" class=\"back-link\">\r\n        <i class=\"bi bi-arrow-left\"></i> Voltar ao Dashboard Pluggy\r\n    </a>\r\n\r\n    <div class=\"config-header\">\r\n        <h3><i class=\"bi bi-sliders me-2\"></i>Configuração de Limites — Open Finance</h3>\r\n        <p>Defina os limites de contas mapeadas e conexões por tipo de plano. Valor <strong>0 = ilimitado</strong>.</p>\r\n    </div>\r\n\r\n    <div id=\"alertContainer\"></div>\r\n\r\n    <div id=\"loadingState\" class=\"text-center py-5\">\r\n        <div class=\"spinner-border text-primary\" role=\"status\"></div>\r\n        <div class=\"mt-2 text-muted\">Carregando configurações...</div>\r\n    </div>\r\n\r\n    <div id=\"configForm\" style=\"display:none;\">\r\n        <!-- Limites de Mapeamento de Contas -->\r\n        <div class=\"config-section\">\r\n            <h5><i class=\"bi bi-wallet2 text-primary\"></i> Limites de Mapeamento — Contas Bancárias</h5>\r\n            <p class=\"text-muted small mb-3\">Quantas contas bancárias cada tipo de plano pode mapear via Open Finance.</p>\r\n            <div class=\"limit-grid\">\r\n                <div class=\"limit-card free\">\r\n                    <label>Free / Trial</label>\r\n                    <input type=\"number\" id=\"bankFree\" min=\"0\" max=\"99\" value=\"2\">\r\n                    <div class=\"hint\">Padrão: 2</div>\r\n                </div>\r\n                <div class=\"limit-card premium\">\r\n                    <label>Premium</label>\r\n                    <input type=\"number\" id=\"bankPremium\" min=\"0\" max=\"99\" value=\"0\">\r\n                    <div class=\"hint\">0 = ilimitado</div>\r\n                </div>\r\n            </div>\r\n        </div>\r\n\r\n        <div class=\"config-section\">\r\n            <h5><i class=\"bi bi-credit-card text-danger\"></i> Limites de Mapeamento — Cartões de Crédito</h5>\r\n            <p class=\"text-muted small mb-3\">Quantos cartões cada tipo de plano pode mapear via Open Finance.</p>\r\n            <div class=\"limit-grid\">\r\n                <div class=\"limit-card free\">\r\n                    <label>Free / Trial</label>\r\n                    <input type=\"number\" id=\"ccFree\" min=\"0\" max=\"99\" value=\"1\">\r\n                    <div class=\"hint\">Padrão: 1</div>\r\n                </div>\r\n                <div class=\"limit-card premium\">\r\n                    <label>Premium</label>\r\n                    <input type=\"number\" id=\"ccPremium\" min=\"0\" max=\"99\" value=\"0\">\r\n                    <div class=\"hint\">0 = ilimitado</div>\r\n                </div>\r\n            </div>\r\n        </div>\r\n\r\n        <!-- Limites de Conexões -->\r\n        <div class=\"config-section\">\r\n            <h5><i class=\"bi bi-link-45deg text-success\"></i> Limites de Conexões Bancárias</h5>\r\n            <p class=\"text-muted small mb-3\">Quantos bancos cada plano pode conectar simultaneamente.</p>\r\n            <div class=\"limit-grid\">\r\n                <div class=\"limit-card free\">\r\n                    <label>Free / Trial</label>\r\n                    <input type=\"number\" id=\"connFree\" min=\"0\" max=\"99\" value=\"1\">\r\n                    <div class=\"hint\">Padrão: 1</div>\r\n                </div>\r\n                <div class=\"limit-card premium\">\r\n                    <label>Premium</label>\r\n                    <input type=\"number\" id=\"connPremium\" min=\"0\" max=\"99\" value=\"2\">\r\n                    <div class=\"hint\">Padrão: 2</div>\r\n                </div>\r\n                <div class=\"limit-card premium-plus\">\r\n                    <label>Premium+</label>\r\n                    <input type=\"number\" id=\"connPremiumPlus\" min=\"0\" max=\"99\" value=\"3\">\r\n                    <div class=\"hint\">Padrão: 3</div>\r\n                </div>\r\n                <div class=\"limit-card pro\">\r\n                    <label>Premium Pro</label>\r\n                    <input type=\"number\" id=\"connPro\" min=\"0\" max=\"99\" value=\"5\">\r\n                    <div class=\"hint\">Padrão: 5</div>\r\n                </div>\r\n            </div>\r\n        </div>\r\n\r\n        <!-- Visibilidade da Interface -->\r\n        <div class=\"config-section\">\r\n            <h5><i class=\"bi bi-eye text-info\"></i> Visibilidade da Interface</h5>\r\n            <p class=\"text-muted small mb-3\">Controle quais elementos aparecem nos apps mobile para usuários Premium.</p>\r\n            <div class=\"limit-grid\">\r\n                <div class=\"limit-card\" style=\"border-top: 3px solid #17a2b8;\">\r\n                    <label>Botão Conectar Banco</label>\r\n                    <select id=\"hideConnectBtn\" class=\"form-select form-select-sm\" style=\"width:auto;margin:0 auto;\">\r\n                        ");
            // Opens a scope for the first option; the lambda holds its inner text and runs only if
            // the content is requested later. The long string argument is the unique id of this
            // tag instance and is passed through unchanged.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "583f9f67543cb20fd15b5ae9c012332e04a8ea6d5ac2d613f8310ea5a71b339b13466", async() => {
                WriteLiteral("Visível (padrão)");
            }
            );
            // A fresh helper instance is created per option, so no state from one option carries
            // into the next.
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            // The value is given to the helper as a property and, on the next line, recorded as an
            // output attribute, so the rendered tag carries value="0".
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            // Adds the attribute to the set written on the output element.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // Runs the helper's processing against the collected attributes and the content
            // callback.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper replaced the content, the inner text callback executes now so that
            // "Visível (padrão)" ends up between the option tags.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished option element to the response.
            Write(__tagHelperExecutionContext.Output);
            // Closes the scope and restores the previous context; without it, later tags would be
            // treated as nested inside this one.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n                        ");
            // Second option of the same select, following the same Begin, create, run, write and
            // End sequence; its label is Ocultar and it uses the "1" attribute.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "583f9f67543cb20fd15b5ae9c012332e04a8ea6d5ac2d613f8310ea5a71b339b14684", async() => {
                WriteLiteral("Ocultar");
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
            // Closes the first select and opens the webhook select. Unlike the connect-button
            // select, its first choice carries "1", so the value order of the two selects is
            // reversed; the script handles both only as strings.
            WriteLiteral("\r\n                    </select>\r\n                    <div class=\"hint\">Esconde botão \"+\" nos apps</div>\r\n                </div>\r\n                <div class=\"limit-card\" style=\"border-top: 3px solid #10b981;\">\r\n                    <label>Monitor Webhook</label>\r\n                    <select id=\"webhookMonitor\" class=\"form-select form-select-sm\" style=\"width:auto;margin:0 auto;\">\r\n                        ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "583f9f67543cb20fd15b5ae9c012332e04a8ea6d5ac2d613f8310ea5a71b339b16285", async() => {
                WriteLiteral("Ativo (padrão)");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            // Active choice is "1", matching the script's default webhookMonitor value of '1' that
            // reset restores.
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n                        ");
            // Last option; after its End the scope stack is back at page level, which the closing
            // literal relies on.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "583f9f67543cb20fd15b5ae9c012332e04a8ea6d5ac2d613f8310ea5a71b339b17501", async() => {
                WriteLiteral("Desativado");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            // Disabled choice is "0".
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Closes the form and emits the script. On load it fetches stored limits and copies
            // only keys present in the reply; a non-OK reply or an error keeps markup values, and
            // finally always hides the spinner and shows the form. On save, select values go as
            // strings and numbers through parseInt(...) || 0, so "3.7" becomes 3 and an empty box
            // becomes 0, which the header calls unlimited. Reset only writes defaults into fields;
            // it saves nothing. Each alert replaces the previous one and removes itself after 4000
            // ms by its own id.
            WriteLiteral("\r\n                    </select>\r\n                    <div class=\"hint\">Registrar eventos recebidos</div>\r\n                </div>\r\n            </div>\r\n        </div>\r\n\r\n        <div class=\"d-flex justify-content-between align-items-center mt-3\">\r\n            <button type=\"button\" class=\"btn btn-outline-secondary\" onclick=\"resetDefaults()\">\r\n                <i class=\"bi bi-arrow-counterclockwise me-1\"></i> Restaurar Padrões\r\n            </button>\r\n            <button type=\"button\" class=\"btn btn-save\" onclick=\"saveLimits()\">\r\n                <i class=\"bi bi-check-lg me-1\"></i> Salvar Configurações\r\n            </button>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n<script>\r\n    const fieldIds = ['bankFree', 'ccFree', 'bankPremium', 'ccPremium', 'connFree', 'connPremium', 'connPremiumPlus', 'connPro', 'hideConnectBtn', 'webhookMonitor'];\r\n    const defaults = { bankFree: 2, ccFree: 1, bankPremium: 0, ccPremium: 0, connFree: 1, connPremium: 2, connPremiumPlus: 3, connPro: 5, hideConnectBtn: '0', webhookMonitor: '1' };\r\n\r\n    document.addEventListener('DOMContentLoaded', loadLimits);\r\n\r\n    async function loadLimits() {\r\n        try {\r\n            const resp = await fetch('/Admin/GetPluggyLimits');\r\n            if (resp.ok) {\r\n                const data = await resp.json();\r\n                fieldIds.forEach(id => {\r\n                    const el = document.getElementById(id);\r\n                    if (el && data[id] !== undefined) {\r\n                        el.value = data[id];\r\n                    }\r\n                });\r\n            }\r\n        } catch (e) {\r\n            console.warn('Error loading limits, using defaults:', e);\r\n        } finally {\r\n            document.getElementById('loadingState').style.display = 'none';\r\n            document.getElementById('configForm').style.display = 'block';\r\n        }\r\n    }\r\n\r\n    async function saveLimits() {\r\n        const payload = {};\r\n        fieldIds.forEach(id => {\r\n            const el = document.getElementById(id);\r\n            if (el.tagName === 'SELECT') {\r\n                payload[id] = el.value;\r\n            } else {\r\n                payload[id] = parseInt(el.value) || 0;\r\n            }\r\n        });\r\n\r\n        try {\r\n            const resp = await fetch('/Admin/SavePluggyLimits', {\r\n                method: 'POST',\r\n                headers: { 'Content-Type': 'application/json' },\r\n                body: JSON.stringify(payload)\r\n            });\r\n\r\n            if (resp.ok) {\r\n                showAlert('✅ Limites salvos com sucesso!', 'success');\r\n            } else {\r\n                showAlert('❌ Erro ao salvar limites.', 'danger');\r\n            }\r\n        } catch (e) {\r\n            showAlert('❌ Erro de conexão: ' + e.message, 'danger');\r\n        }\r\n    }\r\n\r\n    function resetDefaults() {\r\n        if (!confirm('Restaurar todos os limites para os valores padrão?')) return;\r\n        fieldIds.forEach(id => {\r\n            document.getElementById(id).value = defaults[id];\r\n        });\r\n        showAlert('🔄 Valores restaurados para padrão. Clique \"Salvar\" para confirmar.', 'info');\r\n    }\r\n\r\n    function showAlert(msg, type) {\r\n        const container = document.getElementById('alertContainer');\r\n        const id = 'alert-' + Date.now();\r\n        container.innerHTML = `\r\n            <div id=\"${id}\" class=\"alert alert-${type} alert-dismissible fade show alert-float\" role=\"alert\">\r\n                ${msg}\r\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"alert\"></button>\r\n            </div>`;\r\n        setTimeout(() => { document.getElementById(id)?.remove(); }, 4000);\r\n    }\r\n</script>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Filled in when the page is activated, like the other properties marked for injection
        /// below; the private setters mean only activation assigns them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; }
        /// <summary>
        /// Standard helpers injected for markup use: model expressions here, then URL building,
        /// view components, JSON serialization and HTML helpers on the following properties.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
