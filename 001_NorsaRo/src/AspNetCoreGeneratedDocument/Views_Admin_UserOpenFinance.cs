/*
 * Renders the admin Open Finance diagnostic page for one user. On the server it writes only a
 * static skeleton: a back link, empty cards and tables, action buttons, the user id and an
 * antiforgery token. In the browser, the Scripts section fetches a JSON diagnostic, and render()
 * fills every container from it. Each button posts an operation name to the user's action route
 * with the token header. The script logs the outcome in a per-session history panel, shows a
 * toast, and usually reloads the whole overview. Money values are shown as ranges unless the
 * exact-value toggle is on.
 */
#pragma warning disable 1591
namespace AspNetCoreGeneratedDocument
{
    #line default
    using global::System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line (1,2)-(2,37) "/Users/devuser/Desktop/MoneyDesktop/storeapp/NorsaRo.Web/Views/_ViewImports.cshtml"
#line default
#line hidden
#nullable disable
#nullable restore
#line (3,2)-(4,33) "/Users/devuser/Desktop/MoneyDesktop/storeapp/NorsaRo.Web/Views/_ViewImports.cshtml"
using NorsaRo.Web.Controllers;

#line default
#line hidden
#nullable disable
    
    #line default
    #line hidden
    // The identifier metadata is how MVC view lookup matches the Admin UserOpenFinance view to
    // this class. The model is dynamic and never read: the page gets its data from ViewBag and
    // from the client-side fetch.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Admin/UserOpenFinance.cshtml")]
    #nullable restore
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Admin_UserOpenFinance : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        /// <summary>
        /// This is a static attribute shared by every render of the page. The anchor tag helper
        /// consumes asp-action="Users" to build the back link's href, and the attribute itself is
        /// not written to the output.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "Users", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// This is a plain HTML class attribute that is copied onto the anchor's output unchanged.
        /// The tag helper does not process it.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("btn btn-sm btn-outline-secondary me-2"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the context of the tag helper element currently being rendered. Begin replaces it
        /// and End restores the enclosing one.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Runs the processing of every tag helper registered on an execution context. One runner
        /// is reused for the whole render.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// This is the backing field for the scope manager below. It stays null until the first tag
        /// helper element is opened.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created on first access and reused for the rest of the render. It is wired to the page's
        /// start and end writing-scope methods, so a tag helper's child content is buffered instead
        /// of going straight to the response.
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
        /// The anchor tag helper instance for the back link. CreateTagHelper creates it anew on
        /// each render, just before it is used.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page top to bottom in markup order. The only real awaits are the tag helper
        /// run and its content. The Scripts section is only registered here, and where it is
        /// written depends on the layout.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (1,2)-(1,266) "/Users/devuser/Desktop/MoneyDesktop/storeapp/NorsaRo.Web/Views/Admin/UserOpenFinance.cshtml"
// Sets the page title in ViewData, where a layout can read it.
ViewData["Title"] = "Diagnóstico Open Finance";

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line (3,2)-(3,17) "/Users/devuser/Desktop/MoneyDesktop/storeapp/NorsaRo.Web/Views/Admin/UserOpenFinance.cshtml"
 // The "as int?" cast yields null when UsuarioId is missing or is not a boxed int, such as a long
 // or a string. usuarioId then falls back to 0, so the header shows "user #0" and the script asks
 // for user 0's data.
 int usuarioId = (ViewBag.UsuarioId as int?) ?? 0;

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line (5,1)-(5,35) "/Users/devuser/Desktop/MoneyDesktop/storeapp/NorsaRo.Web/Views/Admin/UserOpenFinance.cshtml"
// Writes a hidden input named __RequestVerificationToken. The script reads it once at startup as
// CSRF_TOKEN, so this input must appear in the page before the script block runs.
Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
            WriteLiteral(@"

<div class=""container-fluid py-3"">
    <div class=""d-flex align-items-center mb-3"">
        ");
            // Opens the context for the back link's a element. The string argument only identifies
            // this element in the execution context. The lambda produces the link's inner icon and
            // text only when its content is requested.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("a", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "6845b70a4d414b7b79ac48fe9fcbe140bc9cec5996c8d722d087981024de011f5259", async() => {
                WriteLiteral("<i class=\"bi bi-arrow-left\"></i> Usuários");
            }
            );
            // A fresh anchor helper is created and then registered on the context, so the runner
            // below processes it.
            __Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.AnchorTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper);
#nullable restore
#line (7,13)-(7,52) "/Users/devuser/Desktop/MoneyDesktop/storeapp/NorsaRo.Web/Views/Admin/UserOpenFinance.cshtml"
// Only the action is set and no controller is given, so routing builds the href for the Users
// action of the controller handling the current request.
__Microsoft_AspNetCore_Mvc_TagHelpers_AnchorTagHelper.Action = (string)__tagHelperAttribute_0.Value;

#line default
#line hidden
#nullable disable
            // The asp-action attribute is recorded as a tag helper attribute and is not emitted.
            // The class attribute is added as real HTML that appears on the final a tag.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            // After the helper runs, the child content is rendered only if the helper did not set
            // content itself. This keeps the arrow icon and "Usuários" text inside the link.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished a element. End then pops this context so that any enclosing
            // element, if there is one, becomes current again.
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // Static header markup follows. "Carregando…" stays in the header card only until
            // render() replaces it, and it remains if the data request fails.
            WriteLiteral(@"
        <h4 class=""mb-0"">Diagnóstico Open Finance</h4>
        <span class=""text-muted ms-2"">user #");
#nullable restore
#line (9,44)-(9,51) "/Users/devuser/Desktop/MoneyDesktop/storeapp/NorsaRo.Web/Views/Admin/UserOpenFinance.cshtml"
                                 // Shows the same user id that the script later embeds as USER_ID.
                                 Write(usuarioId);

#line default
#line hidden
#nullable disable
            // The element ids written here are the only link to the script. These are
            // btnToggleExact, btnReload, header-card, issues-alert, conn-count and
            // connections-list. Renaming one on either side silently breaks that part of the page.
            WriteLiteral(@"</span>
        <button id=""btnToggleExact"" class=""btn btn-sm btn-outline-secondary ms-auto"" title=""Alternar valores exatos""><i class=""bi bi-eye-slash""></i></button>
        <button id=""btnReload"" class=""btn btn-sm btn-outline-secondary ms-2""><i class=""bi bi-arrow-clockwise""></i> Recarregar</button>
    </div>

    <div id=""header-card"" class=""card mb-3""><div class=""card-body"">Carregando…</div></div>

    <div id=""issues-alert""></div>

    <div class=""row g-3"">
        <div class=""col-lg-7"">
            <div class=""card mb-3"">
                <div class=""card-header d-flex justify-content-between align-items-center"">
                    <strong>Conexões Pluggy</strong>
                    <span id=""conn-count"" class=""badge bg-secondary""></span>
                </div>
                <div id=""connections-list"" class=""list-group list-group-flush""></div>
            </div>
            <div class=""card mb-3"">
                <div class=""card-header""><strong>Mappings de conta</strong></div>
    ");
            // The mappings table has 8 header columns, matching colspan="8" in render()'s empty
            // row. The accounts table has 6, matching colspan="6". The tbody ids mappings-body and
            // contas-body are filled by render().
            WriteLiteral(@"            <div class=""table-responsive"">
                    <table class=""table table-sm table-hover mb-0"">
                        <thead class=""table-light"">
                            <tr><th>ID</th><th>Banco</th><th>Nome</th><th>Tipo</th><th>Final4</th><th class=""text-end"">Saldo</th><th>→ Conta MZ</th><th>Status</th></tr>
                        </thead>
                        <tbody id=""mappings-body""></tbody>
                    </table>
                </div>
            </div>
            <div class=""card"">
                <div class=""card-header""><strong>Contas MoneyGenie conectadas</strong></div>
                <div class=""table-responsive"">
                    <table class=""table table-sm mb-0"">
                        <thead class=""table-light"">
                            <tr><th>ID</th><th>Descrição</th><th>Tipo</th><th>Banco</th><th class=""text-end"">Saldo</th><th>Último sync</th></tr>
                        </thead>
                        <tbody id=""contas-body""></tbody");
            // The right-hand column has containers for the pendency stats and the suggestions
            // list. It also has the heal card, whose buttons btnDryRun, btnHeal and btnAutoConfirm
            // get their handlers at the end of the script.
            WriteLiteral(@">
                    </table>
                </div>
            </div>
        </div>
        <div class=""col-lg-5"">
            <div class=""card mb-3"">
                <div class=""card-header""><strong>Pendências</strong></div>
                <div class=""card-body"">
                    <div id=""pendencies-stats"" class=""row text-center""></div>
                </div>
            </div>
            <div class=""card mb-3"">
                <div class=""card-header""><strong>Sugestões</strong></div>
                <div class=""card-body"">
                    <ul id=""suggestions-list"" class=""mb-0 small""></ul>
                </div>
            </div>
            <div class=""card mb-3 border-primary"">
                <div class=""card-header bg-primary-subtle""><strong>✨ Corrigir Tudo</strong></div>
                <div class=""card-body"">
                    <p class=""small text-muted mb-2"">Executa em sequência: backfill-connector, backfill-hash e full-resync em cada conexão, depois auto-confirm d");
            // The three heal-card buttons are static. They are bound once by id, unlike the
            // per-row buttons, which are handled by the delegated click listener.
            WriteLiteral(@"e todas as transações pendentes.</p>
                    <div class=""d-flex gap-2"">
                        <button id=""btnDryRun"" class=""btn btn-sm btn-outline-primary""><i class=""bi bi-search""></i> Dry-run</button>
                        <button id=""btnHeal"" class=""btn btn-sm btn-primary""><i class=""bi bi-magic""></i> Corrigir Tudo</button>
                        <button id=""btnAutoConfirm"" class=""btn btn-sm btn-outline-success ms-auto"" title=""Só rodar auto-confirm""><i class=""bi bi-lightning-charge""></i> Só Auto-Confirm</button>
                    </div>
                </div>
            </div>
            <div class=""card mb-3 border-danger"">
                <div class=""card-header bg-danger-subtle""><strong>⚠ Cleanup Pluggy (reembolso/cancelamento)</strong></div>
                <div class=""card-body"">
                    <p class=""small text-muted mb-2"">
                        Elimina <strong>todas</strong> as conexões Pluggy do usuário: deleta items na API Pluggy (libera slot global), apaga");
            // This card holds btnPluggyCleanup and the action-log panel. The panel is capped at
            // 320px of height with scrolling. logAction inserts entries at the top, so the newest
            // is always visible first.
            WriteLiteral(" PluggyConnection / AccountMapping / Transaction / CategoryMapping / UsageLog locais, e zera os campos <code>ContaPluggy*</code> nas Contas. <strong>Preserva</strong> Movimentações e Contas. Reentrada limpa via auto-match + TransactionHash quando o usuário reativar premium.\r\n                    </p>\r\n                    <div class=\"d-flex gap-2\">\r\n                        <button id=\"btnPluggyCleanup\" class=\"btn btn-sm btn-danger\"><i class=\"bi bi-trash\"></i> Eliminar conexões Pluggy</button>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n            <div class=\"card\">\r\n                <div class=\"card-header d-flex justify-content-between align-items-center\">\r\n                    <strong>Histórico (esta sessão)</strong>\r\n                    <button id=\"btnClearLog\" class=\"btn btn-sm btn-outline-secondary\"><i class=\"bi bi-x-circle\"></i></button>\r\n                </div>\r\n                <div id=\"action-log\" class=\"card-body small\" style=\"max-height:320px;overflow:auto;font-family:monosp");
            // toast-container is fixed to the bottom-right corner. toast() appends each
            // notification here and removes it again once it hides.
            WriteLiteral("ace;font-size:.75rem\"></div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n<div id=\"toast-container\" class=\"toast-container position-fixed bottom-0 end-0 p-3\"></div>\r\n\r\n");
            // The section body runs when the layout renders "Scripts". Everything it emits is
            // static script except the user id.
            DefineSection("Scripts", async() => {
                // USER_ID is written as a bare number. Because usuarioId is an int, the output is
                // always a valid numeric literal, for example "const USER_ID = 42;".
                WriteLiteral("\r\n<script>\r\nconst USER_ID = ");
#nullable restore
#line (152,19)-(152,26) "/Users/devuser/Desktop/MoneyDesktop/storeapp/NorsaRo.Web/Views/Admin/UserOpenFinance.cshtml"
              Write(usuarioId);

#line default
#line hidden
#nullable disable
                // CSRF_TOKEN is read once at load and requires the hidden token input written
                // above. fmtMoney returns "—" for null. In exact mode it formats pt-BR with two
                // decimals. Otherwise it buckets by absolute value, so sign is ignored: 250 gives
                // "R$ 100–1k", -15000 gives "R$ 10k–100k", exactly 100 falls into "R$ 100–1k", and
                // zero gives "—". fmtAgo counts whole hours since the timestamp.
                WriteLiteral(@";
const CSRF_TOKEN = document.querySelector('input[name=""__RequestVerificationToken""]').value;

// Evita expor valores monetarios exatos no painel admin. Mostra balde de faixa.
// Power-admin pode ver o valor real via toggle (mesmo assim, nunca serializa exato na resposta HTTP pra logging externo).
let SHOW_EXACT = false;
function fmtMoney(v){
    if(v==null) return '—';
    const abs = Math.abs(v);
    if(SHOW_EXACT) return 'R$ ' + v.toLocaleString('pt-BR',{minimumFractionDigits:2,maximumFractionDigits:2});
    if(abs === 0) return '—';
    if(abs < 100) return '< R$ 100';
    if(abs < 1000) return 'R$ 100–1k';
    if(abs < 10000) return 'R$ 1k–10k';
    if(abs < 100000) return 'R$ 10k–100k';
    return '> R$ 100k';
}
function fmtDate(s){ if(!s) return '—'; const d = new Date(s); return d.toLocaleString('pt-BR'); }
function fmtAgo(s){ if(!s) return '—'; const d = new Date(s); const h = Math.floor((Date.now()-d)/3600000); if(h<1) return 'agora'; if(h<24) return h+'h'; return Math.floor(h/24)");
                // fmtAgo gives "agora" below one hour, "Nh" below 24 hours and "Nd" after that.
                // For example, 30 hours gives floor(30/24) = "1d", and a future timestamp gives a
                // negative hour count, which is "agora". fmtSubtype matches known subtypes
                // case-insensitively, returns unknown ones as they are, and returns "—" for empty.
                // escape replaces &, <, > and double quotes, and the script applies it to server
                // text before building HTML. logAction prepends a time-stamped entry.
                WriteLiteral(@"+'d'; }
function fmtSubtype(s){
    const m = {
        'CHECKING_ACCOUNT':'Corrente',
        'SAVINGS_ACCOUNT':'Poupança',
        'CREDIT_CARD':'Cartão',
        'INVESTMENT':'Investim.',
        'LOAN':'Empréstimo'
    };
    return m[(s||'').toUpperCase()] || s || '—';
}
function escape(s){ return (s||'').replace(/[&<>""]/g, c=>({'&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;'}[c])); }

function logAction(msg, cls){
    const div = document.getElementById('action-log');
    const el = document.createElement('div');
    const time = new Date().toLocaleTimeString('pt-BR');
    el.innerHTML = `<span class=""text-muted"">${time}</span> <span class=""${cls||''}"">${escape(msg)}</span>`;
    div.insertBefore(el, div.firstChild);
}

function toast(msg, type){
    const container = document.getElementById('toast-container');
    const bg = type === 'error' ? 'bg-danger' : (type === 'warn' ? 'bg-warning' : 'bg-success');
    const el = document.createElement('div');
    el.className = `toast te");
                // toast picks red for "error", yellow for "warn" and green for anything else, and
                // removes its element after the 4-second hide. loadOverview shows an error toast
                // on a non-OK response and leaves the previous render on screen. issueBadge
                // colours the known issue codes and uses "dark" for any other. render replaces
                // each section's innerHTML. In the header, maxPluggyBancos uses ??, so 0 is shown
                // as 0 and not "—".
                WriteLiteral(@"xt-white ${bg}`;
    el.setAttribute('role','alert');
    el.innerHTML = `<div class=""toast-body"">${escape(msg)}</div>`;
    container.appendChild(el);
    const t = new bootstrap.Toast(el, { delay: 4000 });
    t.show();
    el.addEventListener('hidden.bs.toast', ()=> el.remove());
}

async function loadOverview(){
    const resp = await fetch(`/Admin/UserOpenFinance/${USER_ID}/data`);
    if(!resp.ok){ toast('Erro ao carregar diagnóstico','error'); return; }
    const d = await resp.json();
    render(d);
}

function issueBadge(issue){
    const colors = { CONNECTOR_ID_ZERO:'danger', BANCO_ID_NULL:'danger', HASH_NULL:'danger', LAST_SYNC_STALE:'warning', LAST_SYNC_NULL:'warning', UNMAPPED:'secondary', LIMITE_CARTAO:'danger', LIMITE_CONTA:'danger' };
    const c = colors[issue] || 'dark';
    return `<span class=""badge bg-${c} me-1"" style=""font-size:.6rem"">${issue}</span>`;
}

function render(d){
    // Header
    const u = d.user;
    document.getElementById('header-card').innerHTML = `
        <div class=""card-body d-flex flex-wrap gap-3 align-items-center"">
            <div><h5 class=""mb-0"">${escape(u.nome)}</h5><small class=""text-muted"">${escape(u.emailMasked)}</small></div>
            <span class=""badge ${u.isPremium?'bg-warning text-dark':'bg-secondary'}"">${u.isPremium?'Premium':'Free/Trial'}</span>
            ${u.platform ? `<span class=""badge bg-info"">${escape(u.platform)} ${escape(u.appVersion||'')}</span>` : ''}
            ${u.pluggyAutoCategorizeTx ? '<span class=""badge bg-success"">AutoCat ON</span>' : '<span class=""badge bg-secondary"">AutoCat OFF</span>'}
            <span class=""badge bg-light text-dark border"">Max bancos Pluggy: ${u.maxPluggyBancos ?? '—'}</span>
            <span class=""text-muted small ms-auto"">Criado em ${fmtDate(u.usuarioDataCriacao)}</span>
        </div>`;

    // Connections
    document.getElementById('conn-count').textContent = d.connections.length;
    const connHtml = d.connections.map(c => {
        const badgeStatus = c.status === 'ACTIVE' ? 'success' : 'secondary';
        const issues = c.issues.map(issueBadge).join('');
        const kindBadge = c.connectorKind === 'PF'
            ? '<span class=""badge bg-info text-dark ms-1"" title=""Pessoa Física""><i class=""bi bi-person""></i> PF</span>'
            : c.connectorKind === 'PJ'
                ? '<span class=""badge bg-warning text-dark ms-1"" title=""Pessoa Jurídica""><i class=""bi bi-building""></i> PJ</span>'
                : '';
        return `
        <div class=""list-group-item"">
            <div class=""d-flex justify-content-between align-items-start flex-wrap gap-2"">
                <div>
                    <strong>${escape(c.connectorName)}</strong>
                    <span class=""badge bg-${badgeStatus} ms-1"">${escape(c.status)}</span>
                    ${kindBadge}
                    <span class=""badge bg-light text-dark border ms-1"">connector ${c.pluggyConnectorId}</span>
                    <span class=""badge bg-light text-dark border ms-1"">banco ${c.ban");
                // Each connection row ends with four buttons carrying data-action and data-conn
                // set to pluggyConnectionId. Because they are recreated on every render, the
                // document-level click listener handles them, not per-button handlers. An empty
                // connection list produces a single "Nenhuma conexão Pluggy." item.
                WriteLiteral(@"coId ?? '—'}${c.bancoNome ? ' · '+escape(c.bancoNome) : ''}</span>
                    <span class=""badge bg-light text-dark border ms-1"">hash ${c.hashState}</span>
                    <br>
                    <small class=""text-muted"">
                        item=${escape(c.itemIdMasked)} ·
                        lastSync=${c.lastSyncAt ? fmtAgo(c.lastSyncAt) : '—'}
                    </small>
                    ${issues ? '<div class=""mt-1"">'+issues+'</div>' : ''}
                </div>
                <div class=""d-flex flex-wrap gap-1"">
                    <button class=""btn btn-sm btn-outline-primary"" data-action=""backfill-connector"" data-conn=""${c.pluggyConnectionId}"">Backfill Connector</button>
                    <button class=""btn btn-sm btn-outline-primary"" data-action=""backfill-hash"" data-conn=""${c.pluggyConnectionId}"">Backfill Hash</button>
                    <button class=""btn btn-sm btn-outline-warning"" data-action=""full-resync"" data-conn=""${c.pluggyConnectionId}"">Full Resync</b");
                // The delete button also carries the escaped connector name for its confirmation
                // text. contasCompativeis closes over d, skips accounts already linked, and
                // matches account type by Pluggy subtype. CREDIT_CARD accepts only R.
                // SAVINGS_ACCOUNT accepts P, C or CC. Every other subtype, including an empty one,
                // accepts C or CC.
                WriteLiteral(@"utton>
                    <button class=""btn btn-sm btn-outline-danger"" data-action=""delete-connection"" data-conn=""${c.pluggyConnectionId}"" data-conn-name=""${escape(c.connectorName)}"" title=""Apagar esta conexão (deleta item Pluggy, mappings, transações; zera ContaPluggy* nas Contas vinculadas; preserva Movimentações)""><i class=""bi bi-trash""></i> Apagar</button>
                </div>
            </div>
        </div>`;
    }).join('');
    document.getElementById('connections-list').innerHTML = connHtml || '<div class=""list-group-item text-muted"">Nenhuma conexão Pluggy.</div>';

    // Mappings
    // Contas candidatas por subtype Pluggy (CC/Corrente=C|CC, Poupanca=P, Cartao=R)
    function contasCompativeis(subtype){
        const t = (subtype||'').toUpperCase();
        return d.contas.filter(c => {
            if(c.isLinkedToPluggy) return false;  // ja vinculada, nao oferecer
            const ct = (c.contaTipo||'').trim().toUpperCase();
            if(t === 'CREDIT_CARD') return ct === 'R");
                // Example: subtype "savings_account" is uppercased and accepts a type " p " after
                // trimming, while "INVESTMENT" falls through to C or CC. Only mappings without
                // contaId get an action block; mapped rows show just the status and issue badges.
                WriteLiteral(@"';
            if(t === 'SAVINGS_ACCOUNT') return ct === 'P' || ct === 'C' || ct === 'CC';
            return ct === 'C' || ct === 'CC';  // CHECKING_ACCOUNT e default
        });
    }

    const mapHtml = d.mappings.map(m => {
        const status = m.contaId ? '<span class=""badge bg-success"">mapeada</span>' : '<span class=""badge bg-secondary"">solta</span>';
        const issues = m.issues.map(issueBadge).join('');
        const unmapped = !m.contaId;
        let actionBlock = '';
        if(unmapped){
            const candidatas = contasCompativeis(m.accountSubtype);
            const options = candidatas.map(c =>
                `<option value=""${c.contaId}"">#${c.contaId} ${escape(c.contaDes)} · ${escape(c.contaTipo)} · ${escape(c.bancoNome||'')}</option>`
            ).join('');
            const mapExistingBlock = candidatas.length > 0
                ? `<div class=""input-group input-group-sm mt-1"" style=""max-width:340px"">
                     <select class=""form-select form-select-sm");
                // The select is tagged with the mapping id so the map-to-conta click can find its
                // chosen account. When no candidate exists, the select and Mapear button are
                // omitted, leaving only "+ Criar Conta". bloqueioTexto turns that button red and
                // shows the reason under it.
                WriteLiteral(@""" data-map-existing-sel=""${m.pluggyAccountMappingId}"">${options}</select>
                     <button class=""btn btn-sm btn-success"" data-action=""map-to-conta"" data-map=""${m.pluggyAccountMappingId}"">Mapear</button>
                   </div>`
                : '';
            // Quando o teto do plano vai recusar, dizer isso ANTES: o botao continua ali (admin
            // pode subir o plano do usuario e voltar), mas com o motivo visivel em vez de um
            // ""Falha no auto-create (limite?)"" depois do clique.
            const bloqueio = m.bloqueioTexto
                ? `<div class=""small text-danger mt-1""><i class=""bi bi-slash-circle me-1""></i>${escape(m.bloqueioTexto)}</div>`
                : '';
            actionBlock = `
                <div class=""d-flex flex-column gap-1"">
                    <button class=""btn btn-sm ${m.bloqueioTexto ? 'btn-outline-danger' : 'btn-outline-success'}"" data-action=""create-conta"" data-map=""${m.pluggyAccountMappingId}"" title=""${m.bloqueioTexto ? 'Vai s");
                // The row cells follow the 8 header columns in order. The last four digits get a
                // bullet prefix, balance goes through fmtMoney, and a mapped row shows "#id ·
                // description" of its account.
                WriteLiteral(@"er recusado pelo teto do plano' : 'Criar Conta MoneyGenie nova e vincular'}"">+ Criar Conta</button>
                    ${mapExistingBlock}
                    ${bloqueio}
                </div>`;
        }
        return `<tr>
            <td>${m.pluggyAccountMappingId}</td>
            <td><small>${escape(m.connectorName||'—')}</small></td>
            <td>${escape(m.accountName)}</td>
            <td><small>${escape(fmtSubtype(m.accountSubtype))}</small></td>
            <td><small>${m.accountNumberLast4 ? '•••'+escape(m.accountNumberLast4) : '—'}</small></td>
            <td class=""text-end"">${fmtMoney(m.pluggyBalance)}</td>
            <td>${m.contaId ? `#${m.contaId} · ${escape(m.contaDes||'')}` : '<span class=""text-muted"">—</span>'}</td>
            <td>${status} ${issues} ${actionBlock}</td>
        </tr>`;
    }).join('');
    document.getElementById('mappings-body').innerHTML = mapHtml || '<tr><td colspan=""8"" class=""text-muted"">Sem mappings.</td></tr>';

    // Contas
    const ct");
                // The accounts table lists every entry of d.contas with bucketed balance and time
                // since its last update. An empty list gets a 6-column placeholder row.
                WriteLiteral(@"Html = d.contas.map(c => `<tr>
        <td>${c.contaId}</td>
        <td>${escape(c.contaDes)}</td>
        <td>${escape(c.contaTipo)}</td>
        <td>${escape(c.bancoNome||'')} <small class=""text-muted"">(${c.bancoId})</small></td>
        <td class=""text-end"">${fmtMoney(c.contaSaldoAtual)}</td>
        <td><small>${fmtAgo(c.contaPluggyUltimaAtualizacao)}</small></td>
    </tr>`).join('');
    document.getElementById('contas-body').innerHTML = ctHtml || '<tr><td colspan=""6"" class=""text-muted"">Nenhuma conta com Pluggy ativo.</td></tr>';

    // Pendencies
    const p = d.pendencies;
    document.getElementById('pendencies-stats').innerHTML = `
        <div class=""col""><div class=""fs-4 fw-bold"">${p.txTotal}</div><small class=""text-muted"">Tx total</small></div>
        <div class=""col""><div class=""fs-4 fw-bold text-warning"">${p.txPending}</div><small class=""text-muted"">Pending</small></div>
        <div class=""col""><div class=""fs-4 fw-bold text-secondary"">${p.txDiscarded}</div><small class=""text-");
                // The pendency counters are printed raw from d.pendencies, and suggestions are
                // escaped list items. The critical count adds one per HASH_NULL or LAST_SYNC_STALE
                // issue on each connection, plus one per UNMAPPED mapping with a nonzero balance.
                // For example, one connection with both issues, another with LAST_SYNC_STALE, and
                // one unmapped account holding 50 gives 2 + 1 + 1 = 4.
                WriteLiteral(@"muted"">Discarded</small></div>
        <div class=""col""><div class=""fs-4 fw-bold text-success"">${p.movsTotal}</div><small class=""text-muted"">Movs</small></div>
        <div class=""col-12 mt-2 small text-muted"">Auto-confirm rodaria em <strong>${p.autoConfirmWouldCreate}</strong> transações (se AutoCat ON).</div>`;

    // Suggestions
    document.getElementById('suggestions-list').innerHTML = d.suggestedActions.length
        ? d.suggestedActions.map(s => `<li>${escape(s)}</li>`).join('')
        : '<li class=""text-muted"">Tudo parece OK — sem sugestões.</li>';

    // Alert de issues críticos — só conta bloqueios reais (webhook quebrado ou mapping solto com saldo)
    const connCritical = d.connections.reduce((n,c) => n + c.issues.filter(i => ['HASH_NULL','LAST_SYNC_STALE'].includes(i)).length, 0);
    const unmappedWithBalance = d.mappings.filter(m => m.issues.includes('UNMAPPED') && m.pluggyBalance && Math.abs(m.pluggyBalance) > 0).length;
    const criticalCount = connCritical + unmappedWithBala");
                // Drift banners are collected before issues-alert is overwritten and appended back
                // afterward, so a reload keeps them under the new warning. runAction puts op, the
                // optional connId and any extra keys into the query string, logs the request, and
                // posts a JSON body (empty object by default) with the token header.
                WriteLiteral(@"nce;
    const alertDiv = document.getElementById('issues-alert');
    const driftBanners = [...alertDiv.querySelectorAll('[data-drift]')];
    alertDiv.innerHTML = criticalCount > 0
        ? `<div class=""alert alert-warning py-2 small""><i class=""bi bi-exclamation-triangle""></i> <strong>${criticalCount}</strong> ponto(s) de atenção — webhooks quebrados ou mappings soltos com saldo.</div>`
        : '';
    driftBanners.forEach(b => alertDiv.appendChild(b));
}

async function runAction(op, connId, bodyObj, extraQs){
    const qs = new URLSearchParams({ op });
    if(connId != null) qs.set('connId', connId);
    if(extraQs){ for(const [k,v] of Object.entries(extraQs)) qs.set(k, v); }
    logAction(`→ ${op}${connId ? ' conn='+connId : ''}${extraQs ? ' '+new URLSearchParams(extraQs).toString() : ''}...`);
    const resp = await fetch(`/Admin/UserOpenFinance/${USER_ID}/action?${qs}`, {
        method:'POST',
        headers:{'Content-Type':'application/json', 'RequestVerificationToken': CSRF_TOKEN},
        body: JSON.stringify(bodyObj||{})
    });
    let j;
    try { j = await resp.json(); } catch { j = { success:false,");
                // A body that is not JSON becomes a failure whose detail is the raw text. A call
                // counts as failed when HTTP is not OK or success is false. alreadyOk results are
                // logged but raise no toast. Only backfill-connector with data.driftDetected opens
                // a drift banner, and the parsed result is always returned to the caller.
                WriteLiteral(@" detail: await resp.text() }; }
    if(!resp.ok || j.success === false){
        logAction(`  ✗ ${op}: ${j.detail||j.error||resp.statusText}`,'text-danger');
        toast(`${op}: ${j.detail||'erro'}`,'error');
    } else {
        const note = j.alreadyOk ? ' (já OK)' : '';
        logAction(`  ✓ ${op}${note}: ${j.detail||'ok'}`,'text-success');
        if(!j.alreadyOk) toast(`${op}: ${j.detail||'ok'}`,'ok');
    }

    // Drift detectado no backfill-connector → mostra banner com remap
    if(op === 'backfill-connector' && j && j.data && j.data.driftDetected){
        showDriftBanner(j.data, connId);
    }
    return j;
}

function showDriftBanner(d, connId){
    const wrap = document.getElementById('issues-alert');
    const banner = document.createElement('div');
    banner.className = 'alert alert-warning py-2 small d-flex justify-content-between align-items-center';
    banner.dataset.drift = '1';
    banner.innerHTML = `
        <div>
            <i class=""bi bi-arrow-repeat""></i>
            <strong>Drift de c");
                // data-drift marks the banner so render() preserves it. The remap button is looked
                // up inside this banner, so several banners with the same button id each bind
                // their own click.
                WriteLiteral(@"atálogo detectado.</strong>
            Pluggy retornou connector <code>${d.connectorId}</code> (${escape(d.connectorName||'')}${d.connectorType?' · '+escape(d.connectorType):''}).
            Nosso Banco local <strong>${escape(d.driftBancoNome||'')}</strong> (id=${d.driftBancoId}) aponta pra connector <code>${d.driftCurrentConnectorId}</code>.
        </div>
        <button class=""btn btn-sm btn-warning flex-shrink-0 ms-2"" id=""btnRemapDrift"">
            Remapear Banco ${d.driftBancoId} → connector ${d.connectorId}
        </button>`;
    wrap.appendChild(banner);
    banner.querySelector('#btnRemapDrift').addEventListener('click', async ()=>{
        if(!confirm(`Atualizar Banco ${d.driftBancoNome} (id=${d.driftBancoId}) para connector ${d.connectorId}? Isso afeta todos os usuários que conectarem esse banco.`)) return;
        const r = await runAction('remap-banco', null, null, { bancoId: d.driftBancoId, toConnectorId: d.connectorId });
        if(r && r.success){
            banner.remove();");
                // The drift banner is removed only when remap-banco succeeds. Then
                // backfill-connector reruns for that connection, if it is known, before the
                // overview reloads. runHeal posts the dryRun flag. A response without steps counts
                // as failure. Each step is logged green for OK, red for ERROR and grey otherwise,
                // followed by the summary and a toast.
                WriteLiteral(@"
            // re-executa backfill-connector da conexão pra popular BancoId agora que existe mapping
            if(connId) await runAction('backfill-connector', connId);
            await loadOverview();
        }
    });
}

async function runHeal(dryRun){
    logAction(dryRun ? '→ heal DRY-RUN...' : '→ heal APLICANDO...','text-primary fw-bold');
    const resp = await fetch(`/Admin/UserOpenFinance/${USER_ID}/action?op=heal`,{
        method:'POST',
        headers:{'Content-Type':'application/json', 'RequestVerificationToken': CSRF_TOKEN},
        body: JSON.stringify({ dryRun })
    });
    let j;
    try { j = await resp.json(); } catch { j = {}; }
    if(!resp.ok || !j.steps){
        logAction(`  ✗ heal: ${j.detail||j.error||resp.statusText}`,'text-danger');
        toast(`heal: ${j.detail||j.error||'erro'}`,'error');
        return;
    }
    if(j.steps){
        j.steps.forEach(s => {
            const cls = s.status === 'OK' ? 'text-success' : (s.status === 'ERROR' ? 'text-danger' : 'text-muted');
            logAction(`  [${s.status}] ${s.step} ${s.target} — ${s.detail||''}`, cls);
        });
    }
    logAction(`→ summary: ${j.summary||'—'}`,'fw-bold');
    toast(j.summary || 'heal ok', 'ok');
}
");
                // A single delegated listener serves all data-action buttons, including ones
                // render() creates later. The button is disabled for the whole action, and finally
                // re-enables it even when a confirm is cancelled or a request throws. map-to-conta
                // stops quietly when no account is selected.
                WriteLiteral(@"
document.addEventListener('click', async (e)=>{
    const btn = e.target.closest('button[data-action]');
    if(btn){
        btn.disabled = true;
        try {
            const act = btn.dataset.action;
            if(act === 'create-conta'){
                if(!confirm('Criar uma nova Conta MoneyGenie para esse mapping Pluggy? Respeita o limite de bancos.')) { btn.disabled = false; return; }
                await runAction('create-conta', null, null, { mapId: btn.dataset.map });
            } else if(act === 'map-to-conta'){
                const mapId = btn.dataset.map;
                const sel = document.querySelector(`select[data-map-existing-sel=""${mapId}""]`);
                const contaId = sel ? sel.value : null;
                if(!contaId){ btn.disabled = false; return; }
                if(!confirm(`Vincular mapping ${mapId} à Conta #${contaId} existente?`)) { btn.disabled = false; return; }
                await runAction('map-to-conta', null, null, { mapId, contaId });
      ");
                // delete-connection sends connId as a number and the confirm text names the
                // connection. Every other row action, such as backfill-connector, backfill-hash or
                // full-resync, sends data-conn as a number, or null when absent. Any completed
                // action reloads the overview.
                WriteLiteral(@"      } else if(act === 'delete-connection'){
                const connId = btn.dataset.conn;
                const connName = btn.dataset.connName || `#${connId}`;
                if(!confirm(`APAGAR a conexão ""${connName}"" (id=${connId})?\n\n` +
                    '→ Deleta o item na API Pluggy (libera slot)\n' +
                    '→ Apaga AccountMappings, Transactions e UsageLog desta conexão\n' +
                    '→ Zera campos ContaPluggy* nas Contas vinculadas\n' +
                    '→ PRESERVA Movimentações, Contas e outras conexões\n\n' +
                    'O usuário pode reonboard normalmente depois.')) { btn.disabled = false; return; }
                await runAction('delete-connection', Number(connId));
            } else {
                await runAction(act, btn.dataset.conn ? Number(btn.dataset.conn) : null);
            }
            await loadOverview();
        }
        finally { btn.disabled = false; }
    }
});

document.getElementById('btnReload').addEventLis");
                // The exact toggle flips SHOW_EXACT, swaps the eye icon and button colours, and
                // reloads. The reload is needed because money is formatted only inside render().
                // Dry-run only logs, while the applied heal asks for confirmation and reloads
                // afterward.
                WriteLiteral(@"tener('click', loadOverview);
document.getElementById('btnToggleExact').addEventListener('click', (e)=>{
    SHOW_EXACT = !SHOW_EXACT;
    e.currentTarget.innerHTML = SHOW_EXACT ? '<i class=""bi bi-eye""></i>' : '<i class=""bi bi-eye-slash""></i>';
    e.currentTarget.classList.toggle('btn-warning', SHOW_EXACT);
    e.currentTarget.classList.toggle('btn-outline-secondary', !SHOW_EXACT);
    loadOverview();
});
document.getElementById('btnDryRun').addEventListener('click', async ()=>{ await runHeal(true); });
document.getElementById('btnHeal').addEventListener('click', async ()=>{
    if(!confirm('Aplicar Corrigir Tudo neste usuário?')) return;
    await runHeal(false);
    await loadOverview();
});
document.getElementById('btnPluggyCleanup').addEventListener('click', async ()=>{
    if(!confirm('CONFIRMAR cleanup Pluggy completo para este usuário?\n\n' +
        '→ Deleta items na Pluggy (irreversível, libera slots)\n' +
        '→ Apaga PluggyConnection / AccountMapping / Transaction / CategoryM");
                // Cleanup asks for confirmation, keeps its own button disabled until the action
                // and reload finish, then re-enables it. Auto-confirm runs without confirmation.
                // Clearing the log only empties the panel. The final loadOverview call does the
                // first render when the page loads.
                WriteLiteral(@"apping / UsageLog\n' +
        '→ Zera campos ContaPluggy* nas Contas\n\n' +
        'Movimentações e Contas serão PRESERVADAS.\n' +
        'Use para casos de reembolso, cancelamento ou suporte.')) return;
    const btn = document.getElementById('btnPluggyCleanup');
    btn.disabled = true;
    try {
        await runAction('pluggy-cleanup', null);
        await loadOverview();
    } finally {
        btn.disabled = false;
    }
});
document.getElementById('btnAutoConfirm').addEventListener('click', async ()=>{
    await runAction('auto-confirm', null);
    await loadOverview();
});
document.getElementById('btnClearLog').addEventListener('click', ()=>{ document.getElementById('action-log').innerHTML=''; });

loadOverview();
</script>
");
            }
            );
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// These properties are filled by the Razor activator before ExecuteAsync runs.
        /// HtmlAttributeNotBound keeps them out of tag helper attribute binding.
        /// </summary>
        [global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeNotBoundAttribute]
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeNotBoundAttribute]
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeNotBoundAttribute]
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeNotBoundAttribute]
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeNotBoundAttribute]
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Html is the helper behind the AntiForgeryToken call at the top of the page. Its token
        /// input must be present for the script's CSRF_TOKEN read.
        /// </summary>
        [global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeNotBoundAttribute]
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
