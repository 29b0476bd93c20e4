#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line hidden
    using System;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Localization;
    using Microsoft.AspNetCore.Mvc.DataAnnotations;
    using NorsaRo.Web;
    using NorsaRo.Web.Controllers;
    using NorsaRo.Web.Services;
    using NorsaRo.API.Services.Desktop;
    using NorsaRo.Web.Models;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Http.Features;
    #line default
    /// <summary>
    /// The page has a dynamic model that it never reads. The server sends only the antiforgery
    /// token and static markup, and the script fetches every list from /Contas/GetContas and the
    /// /Compartilhamentos endpoints.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Compartilhamentos/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Compartilhamentos_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Each option below opens its own context with Begin and closes it with End before the
        /// next option starts.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper;
        /// <summary>
        /// The option values are the permission codes posted as permissao. The script shows the
        /// Colaborador label and description only for exactly "COLABORADOR" and treats any other
        /// value as Visualizador.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "VISUALIZADOR", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("value", "COLABORADOR", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning disable 1998
        /// <summary>
        /// The markup is written first, then the Scripts section. The section holds all behaviour:
        /// loading accounts, granted and received shares, creating invites, revoking, and answering
        /// invites.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // This is set before any output because the layout renders afterwards and reads the
            // title from ViewData.
            ViewData["Title"] = "Compartilhamentos";
            WriteLiteral("\r\n");
            // Emits a hidden input named __RequestVerificationToken. The script finds that input
            // by name and sends its value in the RequestVerificationToken header of every POST. If
            // the input is missing, the header carries an empty string.
            Write(Html.AntiForgeryToken());
            WriteLiteral(@"

<div class=""container py-4"" id=""compartilhamentos-page"">
    <h2 class=""mb-1""><i class=""bi bi-people""></i> Contas Compartilhadas</h2>
    <p class=""text-muted"">Convide outras pessoas para visualizar ou colaborar nas suas contas.</p>

    <ul class=""nav nav-tabs mt-3"" role=""tablist"">
        <li class=""nav-item""><button class=""nav-link active"" data-bs-toggle=""tab"" data-bs-target=""#tab-concedidos"" type=""button"" data-testid=""tab-concedidos"">Concedidos</button></li>
        <li class=""nav-item""><button class=""nav-link"" data-bs-toggle=""tab"" data-bs-target=""#tab-recebidos"" type=""button"" data-testid=""tab-recebidos"">Recebidos</button></li>
    </ul>

    <div class=""tab-content pt-3"">
        <!-- CONCEDIDOS -->
        <div class=""tab-pane fade show active"" id=""tab-concedidos"">
            <div class=""card mb-4"">
                <div class=""card-header"">Novo compartilhamento</div>
                <div class=""card-body"">
                    <div class=""row g-2 align-items-end"">
                        <div class=""col-md-4"">
                            <label class=""form-label"">Conta</label>
                            <div class=""dropdown"" id=""cc-conta-dd"">
                                <button class=""form-select text-start d-flex align-items-center"" type=""button"" id=""cc-conta-btn""
                                        data-bs-toggle=""dropdown"" aria-expanded=""false"" data-testid=""cc-conta"">
                                    <span id=""cc-conta-label"" class=""text-muted"">Selecione a conta...</span>
                                </button>
                                <ul class=""dropdown-menu w-100"" id=""cc-conta-list"" style=""max-height:300px;overflow:auto;""></ul>
                                <input type=""hidden"" id=""cc-conta-value"">
                            </div>
                        </div>
                        <div class=""col-md-4"">
                            <label class=""form-label"">E-mail do convidado</label>
                            <input id=""cc-email"" type=""email"" class=""form-control"" placeholder=""email@exemplo.com"" data-testid=""cc-email"" />
                        </div>
                        <div class=""col-md-2"">
                            <label class=""form-label"">Permissão</label>
                            <select id=""cc-permissao"" class=""form-select"" data-testid=""cc-permissao"">
                                ");
            // No option is marked selected, so the browser starts on this first one and a new
            // share defaults to Visualizador.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "4ca6b5b19c3510160c031b05d442815e8e731a21edceae65b4581c492fe7fe527660", async() => {
                WriteLiteral("Visualizador");
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.OptionTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper);
            // The surrounding select is plain markup, so the tag helper has no selected values to
            // match against. It only emits the value attribute.
            __Microsoft_AspNetCore_Mvc_TagHelpers_OptionTagHelper.Value = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // The option text ("Visualizador" here, "Colaborador" below) comes from the child
            // content and is used only when the helper left the content unchanged.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            // This whitespace between the two options only keeps the source indentation in the
            // output.
            WriteLiteral("\r\n                                ");
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("option", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "4ca6b5b19c3510160c031b05d442815e8e731a21edceae65b4581c492fe7fe528881", async() => {
                WriteLiteral("Colaborador");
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
            WriteLiteral(@"
                            </select>
                        </div>
                        <div class=""col-md-2"">
                            <button id=""cc-criar"" class=""btn btn-primary w-100"" data-testid=""cc-criar"">Compartilhar</button>
                        </div>
                    </div>
                    <div id=""cc-criar-msg"" class=""mt-2 small"" data-testid=""cc-criar-msg""></div>
                </div>
            </div>

            <table class=""table table-sm align-middle"">
                <thead><tr><th>Conta</th><th>Convidado</th><th>Permissão</th><th>Status</th><th></th></tr></thead>
                <tbody id=""cc-given"" data-testid=""cc-given""></tbody>
            </table>
        </div>

        <!-- RECEBIDOS -->
        <div class=""tab-pane fade"" id=""tab-recebidos"">
            <table class=""table table-sm align-middle"">
                <thead><tr><th>Conta</th><th>Dono</th><th>Permissão</th><th>Status</th><th></th></tr></thead>
                <tbody id=""cc-received"" data-testid=""cc-received""></tbody>
            </table>
        </div>
    </div>
</div>

<!-- Modal de confirmação do convite -->
<div class=""modal fade"" id=""cc-confirm-modal"" tabindex=""-1"" aria-hidden=""true"">
  <div class=""modal-dialog modal-dialog-centered"">
    <div class=""modal-content"">
      <div class=""modal-header"">
        <h5 class=""modal-title""><i class=""bi bi-people""></i> Confirmar compartilhamento</h5>
        <button type=""button"" class=""btn-close"" data-bs-dismiss=""modal"" aria-label=""Fechar""></button>
      </div>
      <div class=""modal-body"">
        <p class=""mb-2"">Você vai compartilhar a conta <strong id=""cc-cf-conta""></strong> com <strong id=""cc-cf-email""></strong> como <span id=""cc-cf-perm"" class=""badge bg-secondary""></span>.</p>
        <div class=""alert alert-light border small mb-2"">
          <strong>Como funciona:</strong>
          <ul class=""mb-0 ps-3"">
            <li>A pessoa recebe um e-mail e o convite aparece em <strong>Recebidos</strong> — ela precisa <strong>aceitar</strong>.</li>
            <li id=""cc-cf-perm-desc""></li>
            <li>A conta continua sua: o convidado <strong>nunca</strong> edita ou exclui a conta.</li>
            <li>Você pode <strong>revogar</strong> o acesso a qualquer momento.</li>
          </ul>
        </div>
        <p class=""small text-muted mb-0"">Se o e-mail ainda não tiver conta no WellaVik, ele receberá um convite para se cadastrar.</p>
      </div>
      <div class=""modal-footer"">
        <button type=""button"" class=""btn btn-outline-secondary"" data-bs-dismiss=""modal"">Cancelar</button>
        <button type=""button"" class=""btn btn-primary"" id=""cc-confirm-send"" data-testid=""cc-confirm-send"">Confirmar e enviar convite</button>
      </div>
    </div>
  </div>
</div>

");
            // The script is an immediately invoked function that looks up ids and binds handlers
            // as soon as it runs, without waiting for DOMContentLoaded. It works only when it is
            // placed after the markup above.
            DefineSection("Scripts", async() => {
                WriteLiteral(@"
<script>
(function () {
    const tokenEl = document.querySelector('input[name=""__RequestVerificationToken""]');
    const token = tokenEl ? tokenEl.value : '';
    const hdrs = { 'Content-Type': 'application/json', 'RequestVerificationToken': token };
    const esc = s => (s == null ? '' : String(s).replace(/[&<>""]/g, c => ({'&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;'}[c])));
    const bankIcon = src => src
        ? `<img src=""${esc(src)}"" alt="""" style=""width:22px;height:22px;border-radius:50%;object-fit:cover;margin-right:6px;vertical-align:middle;border:1px solid rgba(0,0,0,.08);"" onerror=""this.style.display='none'"">`
        : `<span class=""d-inline-flex align-items-center justify-content-center bg-light border rounded-circle me-1"" style=""width:22px;height:22px;vertical-align:middle;""><i class=""bi bi-bank text-muted"" style=""font-size:11px;""></i></span>`;

    function contaIconSrc(c) {
        const b = c.banco || c.Banco || {};
        const icone = b.bancoIcone ?? b.BancoIcone;
        const gxi = b.bancoIconeGxi ?? b.BancoIconeGxi;
        const logo = b.logoUrl ?? b.LogoUrl ?? c.logoUrl ?? c.LogoUrl;
        if (icone) return 'data:image/png;base64,' + icone;
        if (gxi) return (String(gxi).startsWith('http') ? gxi : 'data:image/png;base64,' + gxi);
        if (logo) return logo;
        return null;
    }
    function selectConta(id, des, src) {
        document.getElementById('cc-conta-value').value = id;
        const lbl = document.getElementById('cc-conta-label');
        lbl.className = 'd-flex align-items-center text-dark';
        lbl.innerHTML = `${bankIcon(src)}${esc(des)}`;
    }
    async function loadContas() {
        const list = document.getElementById('cc-conta-list');
        try {
            const r = await fetch('/Contas/GetContas');
            const data = await r.json();
            list.innerHTML = '';
            const own = (data || []).filter(c => !(c.isShared ?? c.IsShared));
            own.forEach((c, i) => {
                const id = c.contaId ?? c.ContaId;
                const des = c.contaDes ?? c.ContaDes;
                const src = contaIconSrc(c);
                const li = document.createElement('li');
                li.innerHTML = `<a class=""dropdown-item d-flex align-items-center"" href=""#"" data-id=""${id}"" data-testid=""cc-conta-opt"">${bankIcon(src)}${esc(des)}</a>`;
                li.querySelector('a').addEventListener('click', e => { e.preventDefault(); selectConta(id, des, src); });
                list.appendChild(li);
                if (i === 0) selectConta(id, des, src); // default: primeira conta
            });
            if (own.length === 0) document.getElementById('cc-conta-label').textContent = 'Nenhuma conta disponível';
        } catch (e) {
            document.getElementById('cc-conta-label').textContent = 'Erro ao carregar contas';
        }
    }

    async function loadGiven() {
        const tb = document.getElementById('cc-given');
        const r = await fetch('/Compartilhamentos/Given');
        const rows = await r.json();
        tb.innerHTML = '';
        (rows || []).forEach(g => {
            const tr = document.createElement('tr');
            tr.setAttribute('data-testid', 'given-row');
            tr.setAttribute('data-id', g.id);
            tr.innerHTML =
                `<td>${bankIcon(g.iconeSrc)}${esc(g.contaDes)}</td>` +
                `<td>${esc(g.convidadoNome || g.convidadoEmail)}</td>` +
                `<td><span class=""badge bg-secondary"">${esc(g.permissao)}</span></td>` +
                `<td><span class=""badge ${g.status === 'ACEITO' ? 'bg-success' : 'bg-warning text-dark'}"">${esc(g.status)}</span></td>` +
                `<td class=""text-end""><button class=""btn btn-sm btn-outline-danger"" data-testid=""revoke-btn"" data-id=""${g.id}"">Revogar</button></td>`;
            tb.appendChild(tr);
        });
        tb.querySelectorAll('[data-testid=""revoke-btn""]').forEach(b =>
            b.addEventListener('click', () => revoke(b.getAttribute('data-id'))));
    }

    async function loadReceived() {
        const tb = document.getElementById('cc-received');
        const r = await fetch('/Compartilhamentos/Received');
        const rows = await r.json();
        tb.innerHTML = '';
        (rows || []).forEach(g => {
            const tr = document.createElement('tr');
            tr.setAttribute('data-testid', 'received-row');
            tr.setAttribute('data-id', g.id);
            let actions;
            if (g.status === 'PENDENTE') {
                actions = `<button class=""btn btn-sm btn-success me-1"" data-testid=""accept-btn"" data-id=""${g.id}"">Aceitar</button>` +
                          `<button class=""btn btn-sm btn-outline-secondary"" data-testid=""decline-btn"" data-id=""${g.id}"">Recusar</button>`;
            } else if (g.status === 'ACEITO') {
                actions = `<div class=""form-check form-switch d-inline-flex align-items-center gap-1"">` +
                          `<input class=""form-check-input"" type=""checkbox"" role=""switch"" data-testid=""somar-toggle"" data-id=""${g.id}"" ${g.incluirNosTotais ? 'checked' : ''}>` +
                          `<label class=""form-check-label small"">Somar aos meus totais</label></div>`;
            } else {
                actions = `<span class=""badge bg-info text-dark"">${esc(g.status)}</span>`;
            }
            tr.innerHTML =
                `<td>${bankIcon(g.iconeSrc)}${esc(g.contaDes)}</td>` +
                `<td>${esc(g.ownerNome)}</td>` +
                `<td><span class=""badge bg-secondary"">${esc(g.permissao)}</span></td>` +
                `<td>${esc(g.status)}</td>` +
                `<td class=""text-end"">${actions}</td>`;
            tb.appendChild(tr);
        });
        tb.querySelectorAll('[data-testid=""accept-btn""]').forEach(b =>
            b.addEventListener('click', () => respond(b.getAttribute('data-id'), 'Accept')));
        tb.querySelectorAll('[data-testid=""decline-btn""]').forEach(b =>
            b.addEventListener('click', () => respond(b.getAttribute('data-id'), 'Decline')));
        tb.querySelectorAll('[data-testid=""somar-toggle""]').forEach(t =>
            t.addEventListener('change', () => somarTotais(t.getAttribute('data-id'), t.checked)));
    }

    async function somarTotais(id, incluir) {
        await fetch('/Compartilhamentos/IncluirTotais?id=' + id, {
            method: 'POST', headers: hdrs, body: JSON.stringify({ incluir: incluir })
        });
    }

    let ccModal = null;
    function openConfirm() {
        const msg = document.getElementById('cc-criar-msg');
        const contaId = document.getElementById('cc-conta-value').value;
        const email = (document.getElementById('cc-email').value || '').trim();
        const perm = document.getElementById('cc-permissao').value;
        if (!contaId) { msg.textContent = 'Selecione uma conta.'; msg.className = 'mt-2 small text-danger'; return; }
        if (!email || !email.includes('@')) { msg.textContent = 'Informe um e-mail válido.'; msg.className = 'mt-2 small text-danger'; return; }
        msg.textContent = '';
        document.getElementById('cc-cf-conta').textContent = document.getElementById('cc-conta-label').textContent.trim();
        document.getElementById('cc-cf-email').textContent = email;
        document.getElementById('cc-cf-perm').textContent = perm === 'COLABORADOR' ? 'Colaborador' : 'Visualizador';
        document.getElementById('cc-cf-perm-desc').innerHTML = perm === 'COLABORADOR'
            ? '<strong>Colaborador</strong>: pode ver e <strong>lançar/editar/excluir</strong> movimentações desta conta (cada lançamento fica marcado com o autor).'
            : '<strong>Visualizador</strong>: pode <strong>apenas ver</strong> a conta e suas movimentações — não lança nada.';
        ccModal = ccModal || new bootstrap.Modal(document.getElementById('cc-confirm-modal'));
        ccModal.show();
    }

    async function criar() {
        const msg = document.getElementById('cc-criar-msg');
        const btn = document.getElementById('cc-confirm-send');
        btn.disabled = true; btn.textContent = 'Enviando...';
        const body = JSON.stringify({
            contaId: parseInt(document.getElementById('cc-conta-value').value, 10),
            email: document.getElementById('cc-email').value.trim(),
            permissao: document.getElementById('cc-permissao').value
        });
        const r = await fetch('/Compartilhamentos/Criar', { method: 'POST', headers: hdrs, body });
        btn.disabled = false; btn.textContent = 'Confirmar e enviar convite';
        if (ccModal) ccModal.hide();
        if (r.ok) {
            msg.textContent = 'Convite enviado.'; msg.className = 'mt-2 small text-success';
            document.getElementById('cc-email').value = '';
            await loadGiven();
        } else {
            const t = await r.text();
            msg.textContent = 'Erro: ' + t; msg.className = 'mt-2 small text-danger';
        }
    }

    async function revoke(id) {
        if (!confirm('Revogar este compartilhamento?')) return;
        await fetch('/Compartilhamentos/Revoke?id=' + id, { method: 'POST', headers: hdrs });
        await loadGiven();
    }

    async function respond(id, action) {
        await fetch('/Compartilhamentos/' + action + '?id=' + id, { method: 'POST', headers: hdrs });
        await loadReceived();
    }

    document.getElementById('cc-criar').addEventListener('click', openConfirm);
    document.getElementById('cc-confirm-send').addEventListener('click', criar);

    // Convite por e-mail leva o convidado direto a esta aba após o login (?tab=recebidos)
    if (new URLSearchParams(location.search).get('tab') === 'recebidos') {
        const t = document.querySelector('[data-testid=""tab-recebidos""]');
        if (t && window.bootstrap) { try { new bootstrap.Tab(t).show(); } catch (e) { t.click(); } }
    }
    loadContas(); loadGiven(); loadReceived();
})();
</script>
");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// The page activator fills every RazorInject property before ExecuteAsync runs.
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
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
