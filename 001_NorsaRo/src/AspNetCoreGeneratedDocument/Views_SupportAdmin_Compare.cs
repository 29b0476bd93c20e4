/*
 * Renders the support administration comparison page. It sets the title and the shared layout,
 * then writes a breadcrumb whose two links come from the anchor tag helper, and leaves a spinner
 * placeholder inside a report container. The report arrives as a JSON string in ViewBag.ReportJson
 * and is embedded as-is into the Scripts section, where JavaScript turns it into HTML once the DOM
 * has loaded. Tag helper work goes through one shared execution context field that each Begin/End
 * pair of the lazily created scope manager replaces, so the anchor blocks must run strictly one
 * after another.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    // The identifier ties this class to the /Views/SupportAdmin/Compare.cshtml path, which is how
    // the Razor runtime resolves that view to this page type.
    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/SupportAdmin/Compare.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_SupportAdmin_Compare : Microsoft.AspNetCore.Mvc.Razor.RazorPage<
#nullable restore
object
#nullable disable
    >
    {
        #line hidden
        #pragma warning disable 0649
        /// <summary>
        /// Static attribute values shared by every render. Controller "Home" and action "Index"
        /// feed the first breadcrumb link. Each value is copied into the tag helper's property and
        /// also registered on the context, so the rendered element still carries the attribute
        /// list.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-controller", "Home", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Index", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Controller "SupportAdmin" feeds the second link. That link reuses the "Index" action
        /// from the field above, so both links point at an Index action.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-controller", "SupportAdmin", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning restore 0649
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// Holds the context of the anchor being processed. Each Begin and End call replaces it, so
        /// it is only meaningful between a matching pair.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Runs the tag helpers registered on a context. A single instance serves both anchors.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// The scope manager is built on first access from the page's StartTagHelperWritingScope
        /// and EndTagHelperWritingScope callbacks. This lets it redirect output while a tag
        /// helper's child content is captured.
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
        /// Reassigned for each anchor. CreateTagHelper returns a new helper each time, so
        /// Controller and Action from the first link do not leak into the second.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page in document order. Page settings and the JSON fallback come first, then
        /// the breadcrumb with two tag helper anchors, then the placeholder markup. Last, it
        /// registers the Scripts section, whose body runs only when the layout renders that
        /// section.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
 
    ViewData["Title"] = "Comparação de Banco de Dados";
    Layout = "~/Views/Shared/_Layout.cshtml";

    // The "as string" cast turns both a missing value and a non-string value into "{}". For
    // example, with no ReportJson the script receives an empty object. The header then shows "-"
    // placeholders, all six summary cards show 0, the table body is empty, and the deep movement
    // card is skipped because sqliteCount is undefined.
    var json = ViewBag.ReportJson as string ?? "{}";

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n<div class=\"container-fluid px-4\">\r\n    <h1 class=\"mt-4\">🔍 Relatório de Comparação</h1>\r\n    <ol class=\"breadcrumb mb-4\">\r\n        <li class=\"breadcrumb-item\">");
            // Opens an a element in start-and-end mode. The lambda writing "Dashboard" does not
            // run here; it runs only if the content is requested further down.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "311f815f08f70050e6c33fb86e42c5354455099f8e3d93b5ad002570db9d5f235366", async() => {
                WriteLiteral("Dashboard");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
// The value is set as the helper's property before RunAsync, so the helper can build its href from
// the controller and action names.
__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Controller = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            // Processing the anchor fills __tagHelperExecutionContext.Output with the a element
            // and its computed attributes.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper replaced the content, SetOutputContentAsync runs the child lambda and
            // uses its text ("Dashboard") as the link's content.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Write comes before End because End swaps __tagHelperExecutionContext, after which
            // this output would no longer be reachable through the field.
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("</li>\r\n        <li class=\"breadcrumb-item\">");
            // Same Begin, create, configure, run and End sequence as the first link, with the
            // child content "Suporte".
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "311f815f08f70050e6c33fb86e42c5354455099f8e3d93b5ad002570db9d5f236797", async() => {
                WriteLiteral("Suporte");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Controller = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // The spinner stays visible until renderReport replaces the whole inner HTML of
            // report-container. If the script fails, the spinner is what the user keeps seeing.
            WriteLiteral("</li>\r\n        <li class=\"breadcrumb-item active\">Comparação</li>\r\n    </ol>\r\n\r\n    <div id=\"report-container\">\r\n        <div class=\"text-center p-5\">\r\n            <i class=\"fas fa-spinner fa-spin fa-3x\"></i>\r\n            <p class=\"mt-3\">Processando relatório...</p>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n");
            // Registers the content for the layout's "Scripts" section. The lambda executes when
            // the layout renders that section, not at this point in ExecuteAsync.
            DefineSection("Scripts", async() => {
                WriteLiteral("\r\n<script>\r\n    document.addEventListener('DOMContentLoaded', function() {\r\n        const data = ");
#nullable restore
                Write(Html.Raw(json.Replace("<", "\\u003c")));

#line default
#line hidden
#nullable disable
                // The script text is split across consecutive WriteLiteral calls at arbitrary
                // points, even in the middle of an identifier. The pieces only form valid
                // JavaScript when written back to back in this order. This piece closes the data
                // assignment, defines esc, and builds the header. esc maps null and undefined to
                // an empty string and replaces &, <, >, double quote and single quote with
                // entities.
                WriteLiteral(";\r\n        renderReport(data);\r\n    });\r\n\r\n    function esc(v) {\r\n        return String(v ?? '').replace(/[&<>\"']/g, c => ({'&':'&amp;','<':'&lt;','>':'&gt;','\"':'&quot;','\\'':'&#39;'})[c]);\r\n    }\r\n\r\n    function renderReport(r) {\r\n        const container = document.getElementById('report-container');\r\n        let html = '';\r\n\r\n        // Header\r\n        html += `<div class=\"card mb-4 border-info\">\r\n            <div class=\"card-header bg-info text-white\">\r\n                <i class=\"fas fa-info-circle me-1\"></i> Informações\r\n            </div>\r\n            <div class=\"card-body\">\r\n                <div class=\"row\">\r\n                    <div class=\"col-md-3\"><strong>Arquivo:</strong> ${esc(r.sourceFile || '-')}</div>\r\n                    <div class=\"col-md-3\"><strong>Plataforma:</strong> ${esc(r.platform || '-')}</div>\r\n                    <div class=\"col-md-3\"><strong>Usuário SQLite:</strong> ${esc(r.sqliteUserName || '-')} (ID: ${esc(r.usuarioId)})</div>\r\n                    <div class=\"col-md-3\"><strong>Gerado em:</strong> ${esc(new Date(r.generatedAt).toLocaleString('pt-BR'))}</div>\r\n                </div>\r\n            </div>\r\n        </div>`;\r\n\r\n        // Summary cards\r\n        const ");
                // movDeep defaults to an empty object so the property reads below do not throw.
                // Each summary card uses a warning or danger border when its count is positive and
                // a success border otherwise. A missing total is displayed as 0.
                WriteLiteral("movDeep = r.movimentacaoDeep || {};\r\n        html += `<div class=\"row mb-4\">\r\n            <div class=\"col-md-2\"><div class=\"card text-center p-3 ${r.totalSchemaDiffs > 0 ? 'border-warning' : 'border-success'}\">\r\n                <h3>${r.totalSchemaDiffs || 0}</h3><small>Difs. Esquema</small></div></div>\r\n            <div class=\"col-md-2\"><div class=\"card text-center p-3 ${r.totalMissingOnServer > 0 ? 'border-danger' : 'border-success'}\">\r\n                <h3>${r.totalMissingOnServer || 0}</h3><small>Só no Dispositivo</small></div></div>\r\n            <div class=\"col-md-2\"><div class=\"card text-center p-3 ${r.totalMissingOnDevice > 0 ? 'border-danger' : 'border-success'}\">\r\n                <h3>${r.totalMissingOnDevice || 0}</h3><small>Só no Servidor</small></div></div>\r\n            <div class=\"col-md-2\"><div class=\"card text-center p-3 ${r.totalValueMismatches > 0 ? 'border-warning' : 'border-success'}\">\r\n                <h3>${r.totalValueMismatches || 0}</h3><small>Valores Diferentes</small></div></div>\r\n      ");
                // The last two summary cards count status and date mismatches from the deep
                // movement analysis; an absent list counts as 0. The overview table that follows
                // has one row per entry in r.tables.
                WriteLiteral("      <div class=\"col-md-2\"><div class=\"card text-center p-3 ${(movDeep.statusMismatches||[]).length > 0 ? 'border-danger' : 'border-success'}\">\r\n                <h3>${(movDeep.statusMismatches||[]).length}</h3><small>Status Mov. ≠</small></div></div>\r\n            <div class=\"col-md-2\"><div class=\"card text-center p-3 ${(movDeep.dateMismatches||[]).length > 0 ? 'border-warning' : 'border-success'}\">\r\n                <h3>${(movDeep.dateMismatches||[]).length}</h3><small>Datas Mov. ≠</small></div></div>\r\n        </div>`;\r\n\r\n        // Table Overview\r\n        html += `<div class=\"card mb-4\">\r\n            <div class=\"card-header\"><i class=\"fas fa-table me-1\"></i> Visão Geral das Tabelas</div>\r\n            <div class=\"card-body\">\r\n                <table class=\"table table-sm table-hover\">\r\n                    <thead><tr>\r\n                        <th></th><th>Tabela</th><th>Linhas SQLite</th><th>Linhas Servidor</th>\r\n                        <th>Esquema</th><th>Só Dispositivo</th><th>Só Servidor</th><th>Valores ≠</t");
                // The row icon is ❌ when the table has an error and ✅ when hasIssues is false.
                // Otherwise it is 🔴 if any of missingOnServer, missingOnDevice or valueMismatches
                // has more than 10 entries, else ⚠️. For example, 12 rows missing on the server
                // gives 🔴, while 3 value mismatches alone gives ⚠️. The schema column adds the
                // onlyInSqlite and onlyInServer lengths.
                WriteLiteral("h>\r\n                    </tr></thead>\r\n                    <tbody>`;\r\n\r\n        for (const t of (r.tables || [])) {\r\n            const emoji = t.error ? '❌' : !t.hasIssues ? '✅' : \r\n                (t.missingOnServer.length > 10 || t.missingOnDevice.length > 10 || t.valueMismatches.length > 10) ? '🔴' : '⚠\uFE0F';\r\n            html += `<tr>\r\n                <td>${emoji}</td>\r\n                <td><strong>${esc(t.tableName)}</strong>${t.error ? ` <span class=\"text-danger\">${esc(t.error)}</span>` : ''}</td>\r\n                <td>${esc(t.sqliteRowCount)}</td><td>${esc(t.serverRowCount)}</td>\r\n                <td>${t.onlyInSqlite.length + t.onlyInServer.length}</td>\r\n                <td class=\"${t.missingOnServer.length > 0 ? 'text-danger fw-bold' : ''}\">${t.missingOnServer.length}</td>\r\n                <td class=\"${t.missingOnDevice.length > 0 ? 'text-danger fw-bold' : ''}\">${t.missingOnDevice.length}</td>\r\n                <td class=\"${t.valueMismatches.length > 0 ? 'text-warning fw-bold' : ''}\">${t.valueMismatches.length}</td>\r\n         ");
                // The deep movement card appears only when sqliteCount is present, so an empty
                // report skips it entirely. Status mismatches are checked first, and an empty list
                // yields a success alert instead of a table.
                WriteLiteral("   </tr>`;\r\n        }\r\n\r\n        html += `</tbody></table></div></div>`;\r\n\r\n        // Deep Movimentacao\r\n        if (movDeep.sqliteCount !== undefined) {\r\n            html += `<div class=\"card mb-4\">\r\n                <div class=\"card-header bg-dark text-white\">\r\n                    <i class=\"fas fa-microscope me-1\"></i> Análise Profunda - Movimentações\r\n                    <span class=\"badge bg-light text-dark ms-2\">SQLite: ${movDeep.sqliteCount} | Servidor: ${movDeep.serverCount}</span>\r\n                </div>\r\n                <div class=\"card-body\">`;\r\n\r\n            // Status mismatches (CRITICAL)\r\n            if ((movDeep.statusMismatches || []).length > 0) {\r\n                html += `<h5 class=\"text-danger\">⚠\uFE0F Status Diferentes (${movDeep.statusMismatches.length}) — Afeta tela de Extrato!</h5>\r\n                    <table class=\"table table-sm table-bordered\"><thead><tr>\r\n                        <th>Descrição</th><th>Valor</th><th>Status Dispositivo</th><th>Status Servidor</th><th>SyncId</th>\r\n           ");
                // At most 30 status rows are shown, with descriptions cut to 50 characters and
                // SyncIds to 12 characters plus an ellipsis. A truthy status reads as Efetivada
                // and a falsy one as Pendente.
                WriteLiteral("         </tr></thead><tbody>`;\r\n                for (const m of movDeep.statusMismatches.slice(0, 30)) {\r\n                    html += `<tr>\r\n                        <td>${esc(m.desc.substring(0, 50))}</td>\r\n                        <td>R$ ${m.valor.toFixed(2)}</td>\r\n                        <td>${m.sqliteStatus ? '✅ Efetivada' : '⏳ Pendente'}</td>\r\n                        <td>${m.serverStatus ? '✅ Efetivada' : '⏳ Pendente'}</td>\r\n                        <td><code>${esc(m.syncId.substring(0, 12))}...</code></td>\r\n                    </tr>`;\r\n                }\r\n                html += `</tbody></table>`;\r\n            } else {\r\n                html += `<div class=\"alert alert-success mb-3\">✅ Nenhuma discrepância de Status encontrada</div>`;\r\n            }\r\n\r\n            // Value mismatches\r\n            if ((movDeep.valueMismatches || []).length > 0) {\r\n                html += `<h5 class=\"text-warning mt-3\">💰 Valores Diferentes (${movDeep.valueMismatches.length})</h5>\r\n                    <table class=\"table table-sm table");
                // Value mismatches are limited to 20 rows, and both amounts are formatted with
                // toFixed(2). For example, 5 is shown as R$ 5.00.
                WriteLiteral("-bordered\"><thead><tr>\r\n                        <th>Descrição</th><th>Valor Dispositivo</th><th>Valor Servidor</th><th>SyncId</th>\r\n                    </tr></thead><tbody>`;\r\n                for (const m of movDeep.valueMismatches.slice(0, 20)) {\r\n                    html += `<tr>\r\n                        <td>${esc(m.desc.substring(0, 50))}</td>\r\n                        <td>R$ ${m.sqliteValor.toFixed(2)}</td>\r\n                        <td>R$ ${m.serverValor.toFixed(2)}</td>\r\n                        <td><code>${esc(m.syncId.substring(0, 12))}...</code></td>\r\n                    </tr>`;\r\n                }\r\n                html += `</tbody></table>`;\r\n            } else {\r\n                html += `<div class=\"alert alert-success mb-3\">✅ Nenhuma discrepância de Valor encontrada</div>`;\r\n            }\r\n\r\n            // Date mismatches\r\n            if ((movDeep.dateMismatches || []).length > 0) {\r\n                html += `<h5 class=\"text-warning mt-3\">📅 Datas Diferentes (${movDeep.dateMismatches.length})</h5>\r\n             ");
                // Date mismatches are also limited to 20 rows. Their dates are escaped and shown
                // as received, with no date parsing.
                WriteLiteral("       <table class=\"table table-sm table-bordered\"><thead><tr>\r\n                        <th>Descrição</th><th>Data Dispositivo</th><th>Data Servidor</th><th>SyncId</th>\r\n                    </tr></thead><tbody>`;\r\n                for (const m of movDeep.dateMismatches.slice(0, 20)) {\r\n                    html += `<tr>\r\n                        <td>${esc(m.desc.substring(0, 50))}</td>\r\n                        <td>${esc(m.sqliteDate)}</td>\r\n                        <td>${esc(m.serverDate)}</td>\r\n                        <td><code>${esc(m.syncId.substring(0, 12))}...</code></td>\r\n                    </tr>`;\r\n                }\r\n                html += `</tbody></table>`;\r\n            } else {\r\n                html += `<div class=\"alert alert-success mb-3\">✅ Nenhuma discrepância de Data encontrada</div>`;\r\n            }\r\n\r\n            // Missing on server\r\n            if ((movDeep.missingOnServer || []).length > 0) {\r\n                html += `<h5 class=\"text-danger mt-3\">🟡 Só no Dispositivo (${movDeep.missingOnServer.length})</h5>\r\n  ");
                // Movements found only on the device are limited to 30 rows. Unlike the three
                // checks above, an empty list here adds nothing, not a success alert.
                WriteLiteral("                  <table class=\"table table-sm table-bordered\"><thead><tr>\r\n                        <th>Descrição</th><th>Valor</th><th>Data</th><th>Status</th><th>SyncId</th>\r\n                    </tr></thead><tbody>`;\r\n                for (const m of movDeep.missingOnServer.slice(0, 30)) {\r\n                    html += `<tr>\r\n                        <td>${esc(m.desc.substring(0, 50))}</td>\r\n                        <td>R$ ${m.valor.toFixed(2)}</td>\r\n                        <td>${esc(m.data)}</td>\r\n                        <td>${m.status ? '✅' : '⏳'}</td>\r\n                        <td><code>${esc(m.syncId.substring(0, 12))}...</code></td>\r\n                    </tr>`;\r\n                }\r\n                html += `</tbody></table>`;\r\n            }\r\n\r\n            // Missing on device\r\n            if ((movDeep.missingOnDevice || []).length > 0) {\r\n                html += `<h5 class=\"text-info mt-3\">🔵 Só no Servidor (${movDeep.missingOnDevice.length})</h5>\r\n                    <table class=\"table table-sm table-bordered\"><thead><tr");
                // Movements found only on the server are also limited to 30 rows, and here a
                // missing description falls back to an empty string before truncation. Once the
                // deep card is closed, the schema section keeps only the tables with at least one
                // column present on a single side.
                WriteLiteral(">\r\n                        <th>Descrição</th><th>Valor</th><th>Data</th><th>Status</th><th>SyncId</th>\r\n                    </tr></thead><tbody>`;\r\n                for (const m of movDeep.missingOnDevice.slice(0, 30)) {\r\n                    html += `<tr>\r\n                        <td>${esc((m.desc || '').substring(0, 50))}</td>\r\n                        <td>R$ ${m.valor.toFixed(2)}</td>\r\n                        <td>${esc(m.data)}</td>\r\n                        <td>${m.status ? '✅' : '⏳'}</td>\r\n                        <td><code>${esc(m.syncId.substring(0, 12))}...</code></td>\r\n                    </tr>`;\r\n                }\r\n                html += `</tbody></table>`;\r\n            }\r\n\r\n            html += `</div></div>`;\r\n        }\r\n\r\n        // Schema details (collapsible)\r\n        const schemaTables = (r.tables || []).filter(t => t.onlyInSqlite.length > 0 || t.onlyInServer.length > 0);\r\n        if (schemaTables.length > 0) {\r\n            html += `<div class=\"card mb-4\">\r\n                <div class=\"card-header\" data-bs-toggle=");
                // The Bootstrap collapse attributes keep the schema details hidden until the
                // header is clicked. Each table lists device-only columns first, then server-only
                // columns.
                WriteLiteral("\"collapse\" data-bs-target=\"#schemaDetails\" style=\"cursor:pointer\">\r\n                    <i class=\"fas fa-database me-1\"></i> Diferenças de Esquema (clique para expandir)\r\n                </div>\r\n                <div class=\"card-body collapse\" id=\"schemaDetails\">`;\r\n            \r\n            for (const t of schemaTables) {\r\n                html += `<h6>${esc(t.tableName)}</h6>\r\n                    <table class=\"table table-sm table-bordered mb-3\"><thead><tr>\r\n                        <th>Tipo</th><th>Coluna</th><th>Tipo Dado</th>\r\n                    </tr></thead><tbody>`;\r\n                for (const c of t.onlyInSqlite) {\r\n                    html += `<tr class=\"table-warning\"><td>🟡 Só no SQLite</td><td><code>${esc(c.name)}</code></td><td>${esc(c.type)}</td></tr>`;\r\n                }\r\n                for (const c of t.onlyInServer) {\r\n                    html += `<tr class=\"table-info\"><td>🔵 Só no Servidor</td><td><code>${esc(c.name)}</code></td><td>${esc(c.type)}</td></tr>`;\r\n                }\r\n                html += `</tbody></ta");
                // Value differences are grouped per table, with at most 10 rows per table. Each
                // row becomes a small table of the columns whose device and server values differ.
                WriteLiteral("ble>`;\r\n            }\r\n            html += `</div></div>`;\r\n        }\r\n\r\n        // Value mismatches per table (collapsible, for tables with issues)\r\n        const vmTables = (r.tables || []).filter(t => t.valueMismatches.length > 0);\r\n        if (vmTables.length > 0) {\r\n            html += `<div class=\"card mb-4\">\r\n                <div class=\"card-header\" data-bs-toggle=\"collapse\" data-bs-target=\"#valueDetails\" style=\"cursor:pointer\">\r\n                    <i class=\"fas fa-not-equal me-1\"></i> Valores Diferentes por Tabela (clique para expandir)\r\n                </div>\r\n                <div class=\"card-body collapse\" id=\"valueDetails\">`;\r\n\r\n            for (const t of vmTables) {\r\n                html += `<h6>${esc(t.tableName)} (${t.valueMismatches.length} linhas)</h6>`;\r\n                \r\n                for (const vm of t.valueMismatches.slice(0, 10)) {\r\n                    html += `<div class=\"mb-2 p-2 border rounded\"><small class=\"text-muted\">SyncId: ${esc(vm.syncId)}</small>\r\n                        <table class=");
                // Column values are cut to 60 characters. A table with 14 differing rows shows 10
                // of them and then "... e mais 4 linhas". The fixed-expense card appears only when
                // despesaFixaResult is truthy and compares the server template count with the
                // device count.
                WriteLiteral("\"table table-sm mb-0\"><thead><tr>\r\n                            <th>Coluna</th><th>Valor Dispositivo</th><th>Valor Servidor</th>\r\n                        </tr></thead><tbody>`;\r\n                    for (const m of vm.mismatches) {\r\n                        html += `<tr><td><code>${esc(m.column)}</code></td>\r\n                            <td>${esc(m.sqliteValue.substring(0, 60))}</td>\r\n                            <td>${esc(m.serverValue.substring(0, 60))}</td></tr>`;\r\n                    }\r\n                    html += `</tbody></table></div>`;\r\n                }\r\n                if (t.valueMismatches.length > 10) {\r\n                    html += `<div class=\"alert alert-secondary\">... e mais ${t.valueMismatches.length - 10} linhas com diferenças</div>`;\r\n                }\r\n            }\r\n            html += `</div></div>`;\r\n        }\r\n\r\n        // DespesaFiixa\r\n        if (r.despesaFixaResult) {\r\n            html += `<div class=\"card mb-4\">\r\n                <div class=\"card-header\"><i class=\"fas fa-calendar-check me-1\"></i> Despe");
                // Assigning innerHTML once, after the full string is built, replaces the spinner
                // in a single step. Every value interpolated through esc is inserted as text
                // rather than markup.
                WriteLiteral("sas Fixas (Templates)</div>\r\n                <div class=\"card-body\">\r\n                    <p><strong>Templates no Servidor (DespesaFiixa):</strong> ${r.despesaFixaResult.serverTemplateCount}</p>\r\n                    <p><strong>Despesas Fixas no Dispositivo (Movimentacao DespFixa=1):</strong> ${r.despesaFixaResult.sqliteFixedExpenseCount}</p>\r\n                    <p class=\"text-muted\"><small>Nota: iOS armazena templates como Movimentacao com DespFixa=1. O servidor usa tabela separada DespesaFiixa.</small></p>\r\n                </div>\r\n            </div>`;\r\n        }\r\n\r\n        // Back button\r\n        html += `<a href=\"/SupportAdmin\" class=\"btn btn-secondary mb-4\"><i class=\"fas fa-arrow-left me-1\"></i> Voltar</a>`;\r\n\r\n        container.innerHTML = html;\r\n    }\r\n</script>\r\n");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Filled by the Razor runtime when the page is activated; the private setters mean only
        /// that injection assigns these properties.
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
        /// <summary>
        /// The helper whose Raw method embeds the report JSON; its generic argument matches the
        /// page's object model type.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; }
    }
}
#pragma warning restore 1591
