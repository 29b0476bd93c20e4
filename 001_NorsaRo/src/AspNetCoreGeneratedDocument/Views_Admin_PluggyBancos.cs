/*
 * Renders an admin page that matches external bank connectors to the application's own bank
 * records. On the server it only sets the page title and writes static markup: styles, a back
 * link, a stats row, a results placeholder and a mapping modal. All data work happens in the
 * browser script written into the Scripts section. The Sync button posts to the SyncConnectors
 * action and keeps the JSON reply in syncData, and renderResult turns that into a mapped panel and
 * an unmatched panel. An unmatched row opens the modal, which loads banks from GetBancos;
 * confirming posts the connector and bank ids to MapBancoManual and then syncs again, so the
 * panels show the new mapping. The hidden input mapConnectorId carries the chosen connector from
 * openMap to saveMapping.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line hidden
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
    using NorsaRo.Web;
    using NorsaRo.Web.Models;
    using NorsaRo.Web.Services;
    using Microsoft.AspNetCore.Localization;
    using System.Net.Http;
    using Microsoft.Extensions.Configuration;
    using NorsaRo.Web.Middleware;
#nullable disable
    #nullable restore
    #line (11,2)-(12,2) "C:\projetos\NorsaRo Web\NorsaRo.API\NorsaRo.Web\Views\_ViewImports.cshtml"
    using Microsoft.AspNetCore.Http;

    #line default
    #line hidden
    #nullable disable
    // The identifier is the view path this class is registered under, so the view engine can find
    // it when a controller returns the PluggyBancos view in the Admin folder.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Admin/PluggyBancos.cshtml")]
    #nullable restore
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Admin_PluggyBancos : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        /// <summary>
        /// Holds the context of the tag helper element being rendered; Begin replaces it and End
        /// restores the outer one, so it is only valid between a matching Begin and End pair.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Lazily creates one scope manager per page instance on first access. It receives the
        /// page's Start and End writing scope callbacks so child content of a tag helper element
        /// can be captured instead of written directly.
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
        /// Reassigned with a fresh instance from CreateTagHelper each time an anchor element is
        /// rendered; it holds no state between elements.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page top to bottom into the response. The order of the WriteLiteral and tag
        /// helper blocks is the order of the HTML, so moving a block moves it in the output.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (2, 26) - (2, 57) 2 "C:\projetos\NorsaRo Web\NorsaRo.API\NorsaRo.Web\Views\Admin\PluggyBancos.cshtml"
  
    // Stores the page title under the Title key of ViewData, where any layout or partial that
    // reads that key can pick it up.
    ViewData["Title"] = "Equiparação Bancos Pluggy";

#line default
#line hidden
#nullable disable
            // Writes the styles and the static page body. The stats row starts hidden and is shown
            // as a flex row only after the first sync. The syncResult div holds a prompt that
            // renderResult later replaces. The modal's ids (mapConnectorId, mapConnectorInfo,
            // mapBancoSelect) are the ones the script reads and writes, so renaming one here means
            // renaming it in the script too.
            WriteLiteral(@"
<style>
    .pluggy-admin {
        --pluggy-primary: #667eea;
        --pluggy-success: #00c9a7;
        --pluggy-warning: #ffc107;
        max-width: 1100px;
    }
    .pluggy-admin-header {
        background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
        border-radius: 14px;
        padding: 1.5rem 2rem;
        color: white;
        margin-bottom: 1.5rem;
    }
    .pluggy-admin-header h2 { font-weight: 800; margin: 0; }
    .pluggy-admin-header p { opacity: 0.85; margin: 0.25rem 0 0; }
    .sync-panel {
        border: 1px solid var(--bs-border-color);
        border-radius: 12px;
        overflow: hidden;
        margin-bottom: 1.5rem;
    }
    .sync-panel-title {
        padding: 0.7rem 1rem;
        font-weight: 700;
        font-size: 0.85rem;
        text-transform: uppercase;
        letter-spacing: 0.5px;
    }
    .sync-panel.mapped .sync-panel-title { background: rgba(0,201,167,0.1); color: var(--pluggy-success); }
    .sync-panel.unmapped .sync-panel-title { background: rgba(255,193,7,0.15); color: #b17d00; }
    .sync-item {
        display: flex;
        align-items: center;
        justify-content: space-between;
        padding: 0.65rem 1rem;
        border-bottom: 1px solid var(--bs-border-color);
        gap: 0.75rem;
        font-size: 0.85rem;
    }
    .sync-item:last-child { border-bottom: none; }
    .sync-item .conn-info {
        display: flex;
        align-items: center;
        gap: 0.5rem;
        flex: 1;
        min-width: 0;
    }
    .sync-item .conn-logo {
        width: 30px;
        height: 30px;
        border-radius: 6px;
        object-fit: contain;
        background: #fff;
        border: 1px solid var(--bs-border-color);
        padding: 2px;
    }
    .sync-item .conn-name { font-weight: 600; }
    .sync-item .banco-label { font-size: 0.75rem; color: var(--bs-secondary-color); }
    .btn-sync {
        background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
        border: none;
        color: white;
        padding: 0.6rem 1.5rem;
        border-radius: 8px;
        font-weight: 600;
        font-size: 0.9rem;
        display: inline-flex;
        align-items: center;
        gap: 0.5rem;
        transition: all 0.3s;
    }
    .btn-sync:hover { transform: translateY(-1px); box-shadow: 0 4px 15px rgba(102,126,234,0.35); color: white; }
    .btn-sync:disabled { opacity: 0.6; transform: none; }
    .stats-row {
        display: flex;
        gap: 1rem;
        margin-bottom: 1.5rem;
    }
    .stat-card {
        flex: 1;
        border: 1px solid var(--bs-border-color);
        border-radius: 10px;
        padding: 1rem 1.25rem;
        text-align: center;
    }
    .stat-card .val { font-size: 1.8rem; font-weight: 800; }
    .stat-card .lbl { font-size: 0.75rem; color: var(--bs-secondary-color); text-transform: uppercase; }
    .stat-card.mapped .val { color: var(--pluggy-success); }
    .stat-card.unmapped .val { color: var(--pluggy-warning); }
    .stat-card.total .val { color: var(--pluggy-primary); }
    @media (max-width: 768px) {
        .stats-row { flex-direction: column; }
        .pluggy-admin-header { padding: 1rem 1.25rem; }
    }
</style>

<div class=""pluggy-admin"">

    <div class=""pluggy-admin-header"">
        <h2><i class=""bi bi-bank2 me-2""></i>Equiparação Bancos Pluggy ↔ MoneyGenie</h2>
        <p>Sincronize os conectores bancários do Pluggy com os bancos cadastrados no MoneyGenie. Conectores sem match automático podem ser mapeados manualmente.</p>
    </div>

    <div class=""d-flex justify-content-between align-items-center mb-3"">
        <div>
            ");
            // Opens a scope for the back link. The lambda writes the link text as child content,
            // and that text is only rendered later, when SetOutputContentAsync runs.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "b865409066b7c2d0b6c75055780c50a4a14818d22bb63b2f4c3afebff3265c119106", async() => {
                WriteLiteral("<i class=\"bi bi-arrow-left me-1\"></i> Voltar ao Painel");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
            // Sets Action from the shared asp-action attribute, so the link points to the Index
            // action of the current controller.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // The class attribute is not bound to a tag helper property, so it is passed straight
            // through to the output element.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If the anchor helper did not replace the element content, the captured child content
            // (icon and text) is run and used as the body.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // Closes the scope opened by Begin. Every Begin needs exactly one End, or the next
            // element would attach to the wrong context.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral(@"
        </div>
        <button class=""btn-sync"" id=""btnSync"" onclick=""syncConnectors()"">
            <i class=""bi bi-arrow-repeat""></i> Sincronizar Conectores
        </button>
    </div>

    <div class=""stats-row"" id=""statsRow"" style=""display:none;"">
        <div class=""stat-card total"">
            <div class=""val"" id=""statTotal"">0</div>
            <div class=""lbl"">Total Conectores</div>
        </div>
        <div class=""stat-card mapped"">
            <div class=""val"" id=""statMapped"">0</div>
            <div class=""lbl"">Mapeados</div>
        </div>
        <div class=""stat-card unmapped"">
            <div class=""val"" id=""statUnmapped"">0</div>
            <div class=""lbl"">Sem Match</div>
        </div>
    </div>

    <div id=""syncResult"">
        <div class=""text-center py-5 text-muted"">
            <i class=""bi bi-arrow-repeat fs-1 d-block mb-3"" style=""opacity:0.2;""></i>
            Clique em <strong>""Sincronizar Conectores""</strong> para buscar dados do Pluggy.
        </div>
    </div>

    <!-- Manual Mapping Modal -->
    <div class=""modal fade"" id=""mapModal"" tabindex=""-1"">
        <div class=""modal-dialog"">
            <div class=""modal-content"">
                <div class=""modal-header bg-warning"">
                    <h5 class=""modal-title""><i class=""bi bi-bank me-2""></i>Mapear Banco Manualmente</h5>
                    <button type=""button"" class=""btn-close"" data-bs-dismiss=""modal""></button>
                </div>
                <div class=""modal-body"">
                    <input type=""hidden"" id=""mapConnectorId"">
                    <div class=""mb-3"">
                        <label class=""form-label fw-bold"">Conector Pluggy:</label>
                        <div class=""d-flex align-items-center gap-2 p-2 bg-light rounded"" id=""mapConnectorInfo""></div>
                    </div>
                    <div class=""mb-3"">
                        <label class=""form-label fw-bold"">Banco MoneyGenie:</label>
                        <select class=""form-select"" id=""mapBancoSelect"">
                            ");
            // Renders the placeholder option with an empty value. openMap replaces the select's
            // options when the bank list loads. If the list never loads, no real bank can be
            // chosen, and saveMapping's parseInt of the empty value gives NaN, which its check
            // rejects.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "b865409066b7c2d0b6c75055780c50a4a14818d22bb63b2f4c3afebff3265c1112667", async() => {
                WriteLiteral("Selecione o banco correspondente...");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            // The option helper's Value comes from the shared empty value attribute, so the
            // placeholder option submits an empty string.
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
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
                    <div class=""alert alert-info small mb-0"">
                        <i class=""bi bi-info-circle me-1""></i>
                        Ao mapear, futuras conexões com este conector serão automaticamente associadas ao banco selecionado.
                    </div>
                </div>
                <div class=""modal-footer"">
                    <button type=""button"" class=""btn btn-secondary"" data-bs-dismiss=""modal"">Cancelar</button>
                    <button type=""button"" class=""btn btn-warning"" onclick=""saveMapping()"">
                        <i class=""bi bi-check-lg""></i> Confirmar
                    </button>
                </div>
            </div>
        </div>
    </div>

</div>

");
            // Defines the Scripts section with the page's client logic. syncData holds the last
            // sync reply and allBancos the last bank list. escapeHtml turns null or undefined into
            // an empty string and escapes the five HTML-special characters. It is applied to every
            // server value placed into markup or data attributes, because results and modal
            // contents are built as strings and assigned through innerHTML. syncConnectors
            // disables the button while the request runs, and its finally block restores the
            // button on every path, including the early return after a non-OK reply.
            DefineSection("Scripts", async() => {
                WriteLiteral(@"
<script>
    let syncData = null;
    let allBancos = [];

    function escapeHtml(value) {
        return String(value ?? '')
            .replace(/&/g, '&amp;')
            .replace(/</g, '&lt;')
            .replace(/>/g, '&gt;')
            .replace(/""/g, '&quot;')
            .replace(/'/g, '&#39;');
    }

    async function syncConnectors() {
        const btn = document.getElementById('btnSync');
        btn.disabled = true;
        btn.innerHTML = '<span class=""spinner-border spinner-border-sm me-1""></span> Sincronizando...';

        try {
            const resp = await fetch('/Pluggy/SyncConnectors', { method: 'POST' });
            if (!resp.ok) {
                alert('Erro ao sincronizar: ' + await resp.text());
                return;
            }

            syncData = await resp.json();
            renderResult();
        } catch (e) {
            console.error(e);
            alert('Erro de conexão');
        } finally {
            btn.disabled = false;
            btn.innerHTML = '<i class=""bi bi-arrow-repeat""></i> Sincronizar Conectores';
        }
    }

    function renderResult() {
        if (!syncData) return;

        // Stats
        document.getElementById('statsRow').style.display = 'flex';
        document.getElementById('statTotal').textContent = syncData.totalConnectors;
        document.getElementById('statMapped').textContent = syncData.mappedCount;
        document.getElementById('statUnmapped').textContent = syncData.skippedCount;

        let html = '';

        // Mapped Panel
        html += `<div class=""sync-panel mapped"">
            <div class=""sync-panel-title""><i class=""bi bi-check-circle me-1""></i> Mapeados (${syncData.mappedCount})</div>`;

        if (syncData.mapped?.length > 0) {
            syncData.mapped.forEach(m => {
                html += `<div class=""sync-item"">
                    <div class=""conn-info"">
                        ${m.imageUrl ? `<img src=""${escapeHtml(m.imageUrl)}"" class=""conn-logo"" alt="""">` : '<i class=""bi bi-bank text-muted""></i>'}
                        <div>
                            <div class=""conn-name"">${escapeHtml(m.connectorName)}</div>
                            <div class=""banco-label"">→ ${escapeHtml(m.bancoNome)} (ID: ${escapeHtml(m.bancoId)}) ${m.wasNew ? '<span class=""badge bg-info bg-opacity-10 text-info"" style=""font-size:0.6rem;"">Novo Match</span>' : ''}</div>
                        </div>
                    </div>
                    <i class=""bi bi-check-circle-fill text-success""></i>
                </div>`;
            });
        } else {
            html += '<div class=""text-muted text-center py-3 small"">Nenhum mapeado</div>';
        }
        html += '</div>';

        // Unmapped Panel
        html += `<div class=""sync-panel unmapped"">
            <div class=""sync-panel-title""><i class=""bi bi-exclamation-triangle me-1""></i> Sem Match (${syncData.skippedCount})</div>`;

        if (syncData.unmapped?.length > 0) {
            syncData.unmapped.forEach(u => {
                html += `<div class=""sync-item"">
                    <div class=""conn-info"">
                        ${u.imageUrl ? `<img src=""${escapeHtml(u.imageUrl)}"" class=""conn-logo"" alt="""">` : '<i class=""bi bi-bank text-warning""></i>'}
                        <div>
                            <div class=""conn-name"">${escapeHtml(u.connectorName)}</div>
                            <div class=""banco-label"">${escapeHtml(u.type || '')} · ${escapeHtml(u.country || 'BR')} · ID: ${escapeHtml(u.connectorId)}</div>
                        </div>
                    </div>
                    <button class=""btn btn-sm btn-outline-warning"" data-id=""${escapeHtml(u.connectorId)}"" data-name=""${escapeHtml(u.connectorName || '')}"" data-image=""${escapeHtml(u.imageUrl || '')}"" onclick=""openMap(this.dataset.id, this.dataset.name, this.dataset.image)"">
                        <i class=""bi bi-pencil""></i> Mapear
                    </button>
                </div>`;
            });
        } else {
            html += '<div class=""text-muted text-center py-3 small"">Todos os conectores estão mapeados! 🎉</div>';
        }
        html += '</div>';

        document.getElementById('syncResult').innerHTML = html;
    }

    async function openMap(connectorId, name, imageUrl) {
        document.getElementById('mapConnectorId').value = connectorId;
        document.getElementById('mapConnectorInfo').innerHTML = `
            ${imageUrl ? `<img src=""${escapeHtml(imageUrl)}"" style=""width:32px;height:32px;border-radius:6px;object-fit:contain;"">` : '<i class=""bi bi-bank fs-5""></i>'}
            <div>
                <div class=""fw-bold"">${escapeHtml(name)}</div>
                <div class=""text-muted"" style=""font-size:0.75rem;"">Connector ID: ${escapeHtml(connectorId)}</div>
            </div>
        `;

        const select = document.getElementById('mapBancoSelect');
        select.innerHTML = '<option value="""">Carregando bancos...</option>';

        try {
            const resp = await fetch('/Pluggy/GetBancos');
            if (resp.ok) {
                allBancos = await resp.json();
                select.innerHTML = '<option value="""">Selecione o banco correspondente...</option>';
                allBancos.forEach(b => {
                    const mapped = b.pluggyConnectorId ? ` (já mapeado: #${escapeHtml(b.pluggyConnectorId)})` : '';
                    select.innerHTML += `<option value=""${escapeHtml(b.bancoId)}"">${escapeHtml(b.bancoNome)}${mapped}</option>`;
                });
            }
        } catch (e) { console.error(e); }

        new bootstrap.Modal(document.getElementById('mapModal')).show();
    }

    async function saveMapping() {
        const connectorId = parseInt(document.getElementById('mapConnectorId').value);
        const bancoId = parseInt(document.getElementById('mapBancoSelect').value);
        if (!bancoId) { alert('Selecione um banco.'); return; }

        try {
            const resp = await fetch('/Pluggy/MapBancoManual', {
                method: 'POST',
                headers: { 'Content-Type': 'application/json' },
                body: JSON.stringify({ connectorId, bancoId })
            });

            if (resp.ok) {
                const data = await resp.json();
                bootstrap.Modal.getInstance(document.getElementById('mapModal'))?.hide();
                alert(`✅ Banco mapeado: ${data.bancoNome}`);
                await syncConnectors();
            } else {
                const err = await resp.json();
                alert(err.error || 'Erro ao mapear');
            }
        } catch (e) {
            alert('Erro de conexão');
        }
    }
</script>
");
            }
            );
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Properties marked RazorInject are filled from the service container when the page is
        /// activated, before ExecuteAsync runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; } = default!;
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
        #nullable disable
        /// <summary>
        /// The runner executes the tag helpers attached to the current context; one instance serves
        /// every tag helper element on this page.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0414
        /// <summary>
        /// Tag helper attributes are static and read-only, so every render shares the same
        /// instances. This one supplies the Index action to the anchor helper.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Index", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The class value is wrapped in HtmlString so it is written as given, without being
        /// encoded again.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-sm btn-outline-secondary"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Supplies the empty value used by the placeholder option in the bank select.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning restore 0414
    }
}
#pragma warning restore 1591
