/*
 * Renders the alerts page for a list of alert view models. It sets the page title, writes a scoped
 * style sheet and the page shell, puts a help partial into the heading, and registers a Scripts
 * section. That section embeds the alerts as a JSON array (MZA) along with an antiforgery request
 * token, and the browser script builds every visible list element, count and empty message from
 * MZA rather than from server markup. The script shares two pieces of state, the MZA array and the
 * current filter. Mark read, mark all and delete each post to an /Alertas endpoint, change MZA
 * only when the response is ok, and then re-render. Verificar is the one action that reloads the
 * page, so new alerts reach the view only through a fresh server render.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Net.Http;
    using System.Security.Claims;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore;
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.AspNetCore.Authentication.Cookies;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.AspNetCore.Components.Web.Virtualization;
    using Microsoft.AspNetCore.Diagnostics;
    using Microsoft.AspNetCore.Diagnostics.HealthChecks;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.AspNetCore.HttpsPolicy;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Abstractions;
    using Microsoft.AspNetCore.Mvc.Diagnostics;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Hosting;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.AspNetCore.Server.Kestrel.Core;
    using Microsoft.AspNetCore.Session;
    using Microsoft.AspNetCore.StaticFiles;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.Configuration.UserSecrets;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Http;
    using Microsoft.Extensions.Localization;
    using Microsoft.Extensions.Logging;
    using NorsaRo;
    using NorsaRo.API.Middleware;
    using NorsaRo.API.Services;
    using NorsaRo.API.Services.Desktop;
    using NorsaRo.Web;
    using NorsaRo.Web.Controllers;
    using NorsaRo.Web.Services;
    using OpenTelemetry;
    using OpenTelemetry.Exporter;
    using OpenTelemetry.Logs;
    using OpenTelemetry.Metrics;
    using OpenTelemetry.Resources;
    using OpenTelemetry.Trace;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    /// <summary>
    /// Ties the class to the view path /Views/Alertas/V2/Index.cshtml; the RazorPage type argument
    /// fixes Model as List&lt;AlertaViewModel&gt;, which ExecuteAsync reads once and turns into the
    /// script's data.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Alertas/V2/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Alertas_V2_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<System.Collections.Generic.List<NorsaRo.Web.Controllers.AlertaViewModel>>
    {
        /// <summary>
        /// Shared, immutable name attribute for the partial in the heading; its value "_HelpLink"
        /// is both assigned to the partial's Name and recorded on the tag helper context.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_HelpLink", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// Context of the tag helper being processed; Begin in ExecuteAsync replaces it and End
        /// restores the outer one, so it is only meaningful between those two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Created on first access and bound to this page's StartTagHelperWritingScope and
        /// EndTagHelperWritingScope, so a tag helper's child content is written into its own buffer
        /// instead of straight into the page output.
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
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager;
        /// <summary>
        /// Executes every tag helper added to a context; used once, at the partial element.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Holds the helper for the single partial element; CreateTagHelper assigns a fresh
        /// instance before its Name and Model are set.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page top to bottom in a fixed order: title, style and heading markup, the
        /// partial, the rest of the shell, then the Scripts section definition, whose body runs
        /// only when that section is rendered.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Stored in ViewData under Title for later readers of ViewData.
            ViewData["Title"] = "Alertas";
            
        // A null Model becomes an empty list, so the Scripts section still serializes an empty
        // array, the subtitle reads "Nenhum alerta" and the "Tudo em dia" empty panel is shown.
        var alertas = Model ?? new List<AlertaViewModel>();
    
// Rules are scoped under .mza2 and take colours from --a-* custom properties, which use the
// --mzk-* values when defined and fixed colours otherwise; the dark theme swaps only the
// translucent backgrounds. The [hidden] rule needs !important because .mza-empty and the badge set
// display:flex, which would otherwise keep them visible when the script sets hidden. The badge
// span mzaDot starts hidden with 0 until mzaRender fills it.
WriteLiteral("\r\n\r\n<style>\r\n.mza2 { --a-accent:#f43f5e; --a-accent-d:#e11d48; --a-accent-bg:#fff1f2;\r\n  --a-ink:var(--mzk-ink,#0f172a); --a-ink2:var(--mzk-ink2,#475569); --a-mut:var(--mzk-mut,#94a3b8);\r\n  --a-line:var(--mzk-line,#e8edf4); --a-card:var(--mzk-card,#fff);\r\n  --a-green:#10b981; --a-green-bg:#ecfdf5; --a-blue:#3b82f6; --a-blue-bg:#eff6ff; --a-amber:#f59e0b; --a-amber-bg:#fffbeb;\r\n  max-width:880px; margin:0 auto; }\r\n.mza2 * { box-sizing:border-box; }\r\n[data-bs-theme=\"dark\"] .mza2 { --a-accent-bg:rgba(244,63,94,.15); --a-green-bg:rgba(16,185,129,.13);\r\n  --a-blue-bg:rgba(59,130,246,.13); --a-amber-bg:rgba(245,158,11,.14); }\r\n.mza2 [hidden]{ display:none !important; }\r\n\r\n.mza-hero { position:relative; overflow:hidden; border-radius:20px; color:#fff; padding:20px 24px; margin-bottom:16px;\r\n  background:linear-gradient(125deg,#0b1220 0%,#101a33 48%,#16224a 100%); box-shadow:0 18px 45px -20px rgba(15,23,42,.5); }\r\n.mza-hero::before { content:\"\"; position:absolute; right:-110px; top:-130px; width:330px; height:330px;\r\n  background:radial-gradient(circle,rgba(244,63,94,.3),transparent 65%); pointer-events:none; }\r\n.mza-hero-top { display:flex; align-items:center; gap:14px; position:relative; z-index:1; flex-wrap:wrap; }\r\n.mza-hero-ico { width:46px; height:46px; border-radius:13px; flex-shrink:0; background:rgba(244,63,94,.25); color:#fff;\r\n  display:flex; align-items:center; justify-content:center; font-size:1.3rem; position:relative; }\r\n.mza-hero-ico .dot { position:absolute; top:-3px; right:-3px; min-width:20px; height:20px; padding:0 5px; border-radius:99px; background:#f43f5e; color:#fff; font-size:.66rem; font-weight:850; display:flex; align-items:center; justify-content:center; border:2px solid #101a33; }\r\n.mza-hero-tt { flex:1; min-width:0; } .mza-hero-tt h1 { font-size:1.2rem; font-weight:850; letter-spacing:-.3px; margin:0; }\r\n.mza-hero-tt p { font-size:.78rem; color:#8da2c8; font-weight:600; margin:2px 0 0; }\r\n.mza-hbtn { border:none; cursor:pointer; font-family:inherit; font-weight:800; border-radius:99px; padding:9px 16px; font-size:.78rem; transition:transform .12s; display:inline-flex; align-items:center; gap:6px; }\r\n.mza-hbtn:active { transform:scale(.97); }\r\n.mza-hbtn.solid { color:#fff; background:linear-gradient(135deg,#f43f5e,#e11d48); box-shadow:0 10px 24px -8px rgba(244,63,94,.6); }\r\n.mza-hbtn.ghost { background:rgba(255,255,255,.1); color:#dbe4f7; border:1px solid rgba(255,255,255,.16); }\r\n\r\n.mza-toolbar { display:flex; gap:8px; flex-wrap:wrap; align-items:center; margin-bottom:14px; }\r\n.mza-chip-f { display:inline-flex; align-items:center; gap:6px; cursor:pointer; user-select:none; background:var(--a-card); border:1.5px solid var(--a-line);\r\n  border-radius:99px; padding:8px 14px; font-size:.78rem; font-weight:700; color:var(--a-ink2); transition:all .15s; }\r\n.mza-chip-f:hover { border-color:#cbd5e1; }\r\n.mza-chip-f.on { background:var(--a-accent-bg); border-color:var(--a-accent); color:var(--a-accent-d); }\r\n[data-bs-theme=\"dark\"] .mza-chip-f.on { color:#fda4af; }\r\n.mza-chip-f .ct { background:color-mix(in srgb,var(--a-mut) 18%, transparent); border-radius:99px; padding:0 7px; font-size:.66rem; font-weight:800; }\r\n.mza-chip-f.on .ct { background:color-mix(in srgb,var(--a-accent) 22%, transparent); }\r\n.mza-toolbar .sp { flex:1; }\r\n.mza-cfg { background:var(--a-card); border:1.5px solid var(--a-line); border-radius:99px; padding:8px 14px; font-size:.78rem; font-weight:700; color:var(--a-ink2); text-decoration:none; display:inline-flex; align-items:center; gap:6px; }\r\n.mza-cfg:hover { border-color:var(--a-accent); color:var(--a-accent-d); }\r\n\r\n.mza-daygroup { font-size:.66rem; font-weight:850; letter-spacing:1.3px; color:var(--a-mut); text-transform:uppercase; margin:16px 2px 8px; }\r\n.mza-daygroup:first-child { margin-top:0; }\r\n.mza-item { display:flex; align-items:flex-start; gap:13px; background:var(--a-card); border:1px solid var(--a-line); border-radius:15px; padding:14px 16px; margin-bottom:9px;\r\n  box-shadow:0 10px 26px -22px rgba(15,23,42,.35); transition:all .15s; position:relative; animation:mzaIn .3s ease both; }\r\n.mza-item.unread { border-left:4px solid var(--a-accent); }\r\n.mza-item:hover { box-shadow:0 14px 32px -20px rgba(15,23,42,.4); }\r\n.mza-ic { width:42px; height:42px; border-radius:12px; flex-shrink:0; display:flex; align-items:center; justify-content:center; font-size:1.1rem; }\r\n.mza-ic.t-venc { background:var(--a-amber-bg); color:#b45309; } .mza-ic.t-orc { background:var(--a-blue-bg); color:#2563eb; }\r\n.mza-ic.t-orcfull { background:var(--a-accent-bg); color:var(--a-accent-d); } .mza-ic.t-saldo { background:var(--a-accent-bg); color:var(--a-accent-d); }\r\n.mza-ic.t-fatura { background:var(--a-blue-bg); color:#2563eb; } .mza-ic.t-default { background:color-mix(in srgb,var(--a-mut) 14%, transparent); color:var(--a-ink2); }\r\n[data-bs-theme=\"dark\"] .mza-ic.t-venc{color:#fbbf24}[data-bs-theme=\"dark\"] .mza-ic.t-orc,[data-bs-theme=\"dark\"] .mza-ic.t-fatura{color:#93c5fd}[data-bs-theme=\"dark\"] .mza-ic.t-orcfull,[data-bs-theme=\"dark\"] .mza-ic.t-saldo{color:#fda4af}\r\n.mza-body { flex:1; min-width:0; }\r\n.mza-tt { font-weight:800; font-size:.9rem; color:var(--a-ink); display:flex; align-items:center; gap:8px; }\r\n.mza-tt .new { width:8px; height:8px; border-radius:50%; background:var(--a-accent); flex-shrink:0; }\r\n.mza-msg { font-size:.82rem; color:var(--a-ink2); font-weight:500; line-height:1.45; margin-top:3px; }\r\n.mza-time { font-size:.7rem; color:var(--a-mut); font-weight:700; margin-top:6px; display:flex; align-items:center; gap:5px; }\r\n.mza-acts { display:flex; flex-direction:column; gap:5px; flex-shrink:0; }\r\n.mza-act { width:34px; height:34px; border-radius:10px; border:1.5px solid var(--a-line); background:var(--a-card); color:var(--a-mut); cursor:pointer; display:inline-flex; align-items:center; justify-content:center; font-size:.85rem; transition:all .13s; }\r\n.mza-act:hover { border-color:#cbd5e1; color:var(--a-ink); }\r\n.mza-act.read:hover { background:var(--a-green-bg); color:var(--a-green); border-color:color-mix(in srgb,var(--a-green) 30%,transparent); }\r\n.mza-act.del:hover { background:var(--a-accent-bg); color:var(--a-accent); border-color:color-mix(in srgb,var(--a-accent) 30%,transparent); }\r\n\r\n.mza-empty { display:flex; justify-content:center; padding-top:8px; }\r\n.mza-empty-box { background:var(--a-card); border:1px solid var(--a-line); border-radius:22px; padding:46px 38px; max-width:440px; text-align:center; box-shadow:0 18px 50px -24px rgba(15,23,42,.3); }\r\n.mza-empty-ico { width:74px; height:74px; border-radius:22px; margin:0 auto 16px; display:flex; align-items:center; justify-content:center; font-size:2.1rem; color:#fff; background:linear-gradient(135deg,#34d399,#059669); box-shadow:0 10px 26px -8px rgba(5,150,105,.5); }\r\n.mza-empty-box h2 { font-size:1.2rem; font-weight:850; color:var(--a-ink); margin:0 0 8px; }\r\n.mza-empty-box p { color:var(--a-mut); font-size:.86rem; line-height:1.55; margin:0; }\r\n.mza-toast { position:fixed; left:50%; bottom:26px; transform:translateX(-50%); background:#101a33; color:#fff; border-radius:99px; padding:11px 22px; font-size:.84rem; font-weight:700; box-shadow:0 18px 45px -12px rgba(0,0,0,.5); z-index:2000; display:flex; gap:8px; align-items:center; }\r\n@keyframes mzaIn { from{opacity:0;transform:translateY(10px)} to{opacity:1;transform:translateY(0)} }\r\n</style>\r\n\r\n<div class=\"mza2\">\r\n  <div class=\"mza-hero\">\r\n    <div class=\"mza-hero-top\">\r\n      <div class=\"mza-hero-ico\"><i class=\"bi bi-bell-fill\"></i><span class=\"dot\" id=\"mzaDot\" hidden>0</span></div>\r\n      <div class=\"mza-hero-tt\"><h1>Central de alertas ");
            // Opens a scope for the self-closing partial element; the empty delegate is its child
            // content, which stays empty because the element has no body.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "ba68ccdaecf180e732a1965f00b3e3273b2f476a7ef0c1bfbc9f9df358534ae312684", async() => {
            }
            );
            // A new helper instance, added to the context so the runner processes it.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            // The partial to render is named by the static attribute, "_HelpLink".
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            // The partial's model is the string literal "alertas", not the alert list held in the
            // local variable of the same name.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = 
#nullable restore
"alertas"
#nullable disable
            ;
            // Records the model on the context as a single-quoted attribute, next to the name.
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.SingleQuotes);
            // Runs the partial helper, which writes the partial's output into the context's
            // Output.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If the helper left the content untouched, the child content is evaluated and used
            // instead; for this self-closing element that content is empty.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Places the rendered partial inside the h1, right after the heading text.
            Write(__tagHelperExecutionContext.Output);
            // Closes the scope and restores the previous execution context, which at this top
            // level is none.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
// Shell markup whose ids the script looks up. mzaSub shows "Carregando…" until mzaRender runs, the
// two chips carry data-f values all and unread that mzaFilt reads, mzaList receives the rendered
// items, and mzaEmpty starts hidden. If the unread filter leaves nothing while alerts exist, the
// script replaces the empty panel texts with the all-read message. The Configurar link is plain
// navigation.
WriteLiteral("</h1><p id=\"mzaSub\">Carregando…</p></div>\r\n      <button class=\"mza-hbtn ghost\" id=\"mzaVerify\" onclick=\"mzaVerificar()\" title=\"Verificar alertas agora e atualizar notificações\"><i class=\"bi bi-arrow-repeat\"></i> Verificar</button>\r\n      <button class=\"mza-hbtn solid\" id=\"mzaMarkAll\" onclick=\"mzaMarkAll()\" title=\"Marcar todos os alertas como lidos\"><i class=\"bi bi-check2-all\"></i> Marcar todos</button>\r\n    </div>\r\n  </div>\r\n\r\n  <div class=\"mza-toolbar\">\r\n    <span class=\"mza-chip-f on\" data-f=\"all\" onclick=\"mzaFilt(this)\">Todos <span class=\"ct\" id=\"mzaCntAll\">0</span></span>\r\n    <span class=\"mza-chip-f\" data-f=\"unread\" onclick=\"mzaFilt(this)\">Não lidos <span class=\"ct\" id=\"mzaCntUnread\">0</span></span>\r\n    <span class=\"sp\"></span>\r\n    <a href=\"/Alertas/Configuracoes\" class=\"mza-cfg\" title=\"Configurar quais alertas financeiros receber\"><i class=\"bi bi-gear\"></i> Configurar</a>\r\n  </div>\r\n\r\n  <div id=\"mzaList\"></div>\r\n\r\n  <div class=\"mza-empty\" id=\"mzaEmpty\" hidden>\r\n    <div class=\"mza-empty-box\">\r\n      <div class=\"mza-empty-ico\"><i class=\"bi bi-check2-circle\"></i></div>\r\n      <h2 id=\"mzaEmptyTt\">Tudo em dia! 🎉</h2>\r\n      <p id=\"mzaEmptyTx\">Você não tem alertas no momento. A gente te avisa sobre vencimentos, faturas, orçamento e saldo baixo.</p>\r\n    </div>\r\n  </div>\r\n</div>\r\n\r\n");
            // Registers the Scripts section; its delegate writes the data, the token and the
            // script when the section is rendered, not at this point. Each action changes MZA only
            // after its POST returns an ok status and otherwise shows an error toast, so local
            // state never runs ahead of the server's answer. mzaVerificar disables its button with
            // a spinner while waiting and restores it in finally, including after a network error.
            // On success it reloads after 900 ms so new alerts arrive through this page's Model.
            DefineSection("Scripts", async() => {
WriteLiteral(@"
<script>
const MZA = ");
                // Projects each alert to an object with the short names the script reads (id,
                // tipo, titulo, mensagem, data, lido). Html.Raw writes the JSON unencoded so it
                // becomes a JavaScript array literal. For example, an alert with AlertaId 7 and
                // AlertaLido false becomes an element whose id is 7 and lido is false. The item
                // buttons then call mzaMarkRead(7) with that id unquoted and look up the entry
                // with ===.
                Write(Html.Raw(JsonSerializer.Serialize(alertas.Select(a => new { id = a.AlertaId, tipo = a.AlertaTipo, titulo = a.AlertaTitulo, mensagem = a.AlertaMensagem, data = a.AlertaData, lido = a.AlertaLido }))));
WriteLiteral(";\r\nconst MZA_TOKEN = \'");
#nullable restore
                      // GetAndStoreTokens issues the request token and stores the matching cookie
                      // token on the response. The request token goes into a single-quoted
                      // JavaScript string, and mzaPost sends it in the RequestVerificationToken
                      // header with same-origin credentials so the cookie travels with it.
                      Write(Html.Raw(Antiforgery.GetAndStoreTokens(Context).RequestToken));
#nullable disable
// mzaRender sorts a copy newest first before grouping, since a day header is emitted only when
// mzaDayKey differs from the previous item's. mzaRelTime counts elapsed seconds: 90 gives "1 min",
// 7200 gives "2h", and from 86400 on it prints day, month and time. mzaDayKey compares calendar
// midnights instead, so an alert from 23:50 seen at 00:10 shows "20 min" under "Ontem", and a
// future date counts as "Hoje". Titles and messages pass through mzaEsc, and an unknown tipo falls
// back to a default bell icon.
WriteLiteral(@"';
let mzaFilter = 'all';

const MZA_TYPES = {
  'VENCIMENTO':{c:'t-venc',i:'bi-calendar-event'}, 'FATURA_CARTAO':{c:'t-fatura',i:'bi-credit-card-2-front'},
  'ORCAMENTO_80':{c:'t-orc',i:'bi-graph-up'}, 'ORCAMENTO_100':{c:'t-orcfull',i:'bi-exclamation-octagon'},
  'SALDO_BAIXO':{c:'t-saldo',i:'bi-wallet2'}
};

function mzaEsc(s){ if(s==null) return ''; const d=document.createElement('div'); d.textContent=s; return d.innerHTML; }
function mzaToast(msg, ok=true){ const t=document.createElement('div'); t.className='mza-toast';
  t.innerHTML=`<i class=""bi bi-${ok?'check-circle-fill':'exclamation-triangle-fill'}""></i> ${mzaEsc(msg)}`;
  document.body.appendChild(t); setTimeout(()=>t.style.opacity='0',1900); setTimeout(()=>t.remove(),2300); }
function mzaPost(url){ return fetch(url,{method:'POST',headers:{'RequestVerificationToken':MZA_TOKEN,'Content-Type':'application/json'},credentials:'same-origin'}); }

function mzaRelTime(d){
  const dt=new Date(d), now=new Date(), diff=(now-dt)/1000;
  if(diff<60) return 'agora'; if(diff<3600) return Math.floor(diff/60)+' min'; if(diff<86400) return Math.floor(diff/3600)+'h';
  return dt.toLocaleDateString('pt-BR',{day:'2-digit',month:'2-digit'})+' '+dt.toLocaleTimeString('pt-BR',{hour:'2-digit',minute:'2-digit'});
}
function mzaDayKey(d){ const dt=new Date(d), now=new Date(); const days=Math.floor((new Date(now.getFullYear(),now.getMonth(),now.getDate())-new Date(dt.getFullYear(),dt.getMonth(),dt.getDate()))/86400000);
  if(days<=0) return 'Hoje'; if(days===1) return 'Ontem'; if(days<7) return 'Esta semana'; if(days<30) return 'Este mês'; return 'Mais antigos'; }

function mzaRender(){
  const unread=MZA.filter(a=>!a.lido).length;
  document.getElementById('mzaSub').textContent = MZA.length ? `${unread} não ${unread===1?'lido':'lidos'} de ${MZA.length}` : 'Nenhum alerta';
  document.getElementById('mzaDot').hidden = unread===0; document.getElementById('mzaDot').textContent = unread;
  document.getElementById('mzaCntAll').textContent = MZA.length;
  document.getElementById('mzaCntUnread').textContent = unread;
  document.getElementById('mzaMarkAll').style.display = unread>0 ? '' : 'none';

  let list = mzaFilter==='unread' ? MZA.filter(a=>!a.lido) : MZA.slice();
  list.sort((a,b)=> new Date(b.data)-new Date(a.data));
  const box=document.getElementById('mzaList'), empty=document.getElementById('mzaEmpty');
  if(!list.length){
    box.innerHTML=''; empty.hidden=false;
    const allRead = MZA.length>0;
    document.getElementById('mzaEmptyTt').textContent = allRead ? 'Nenhum não lido 👌' : 'Tudo em dia! 🎉';
    document.getElementById('mzaEmptyTx').textContent = allRead ? 'Você já leu todos os alertas. Troque para “Todos” para revê-los.' : 'Você não tem alertas no momento. A gente te avisa sobre vencimentos, faturas, orçamento e saldo baixo.';
    return;
  }
  empty.hidden=true;
  let html='', lastKey=null;
  list.forEach(a=>{
    const key=mzaDayKey(a.data);
    if(key!==lastKey){ html+=`<div class=""mza-daygroup"">${key}</div>`; lastKey=key; }
    const ty=MZA_TYPES[a.tipo]||{c:'t-default',i:'bi-bell'};
    html+=`<div class=""mza-item ${a.lido?'':'unread'}"" id=""mza-${a.id}"">
      <div class=""mza-ic ${ty.c}""><i class=""bi ${ty.i}""></i></div>
      <div class=""mza-body"">
        <div class=""mza-tt"">${a.lido?'':'<span class=""new""></span>'}${mzaEsc(a.titulo)}</div>
        <div class=""mza-msg"">${mzaEsc(a.mensagem)}</div>
        <div class=""mza-time""><i class=""bi bi-clock""></i> ${mzaRelTime(a.data)}</div>
      </div>
      <div class=""mza-acts"">
        ${a.lido?'':`<button class=""mza-act read"" title=""Marcar como lido"" onclick=""mzaMarkRead(${a.id})""><i class=""bi bi-check-lg""></i></button>`}
        <button class=""mza-act del"" title=""Excluir"" onclick=""mzaDel(${a.id})""><i class=""bi bi-trash3""></i></button>
      </div>
    </div>`;
  });
  box.innerHTML=html;
}

function mzaFilt(el){ document.querySelectorAll('.mza-chip-f').forEach(c=>c.classList.remove('on')); el.classList.add('on'); mzaFilter=el.dataset.f; mzaRender(); }

async function mzaMarkRead(id){
  const r=await mzaPost(`/Alertas/MarcarLido/${id}`);
  if(r.ok){ const a=MZA.find(x=>x.id===id); if(a) a.lido=true; mzaRender(); } else mzaToast('Erro ao marcar',false);
}
async function mzaMarkAll(){
  const r=await mzaPost('/Alertas/MarcarTodosLidos');
  if(r.ok){ MZA.forEach(a=>a.lido=true); mzaRender(); mzaToast('Todos marcados como lidos'); } else mzaToast('Erro',false);
}
async function mzaDel(id){
  if(!confirm('Excluir este alerta?')) return;
  const r=await mzaPost(`/Alertas/Excluir/${id}`);
  if(r.ok){ const i=MZA.findIndex(x=>x.id===id); if(i>=0) MZA.splice(i,1); mzaRender(); mzaToast('Alerta excluído'); } else mzaToast('Erro ao excluir',false);
}
async function mzaVerificar(){
  const btn=document.getElementById('mzaVerify'); const orig=btn.innerHTML; btn.disabled=true; btn.innerHTML='<span class=""spinner-border spinner-border-sm""></span>';
  try{ const r=await mzaPost('/Alertas/Verificar'); if(r.ok){ mzaToast('Verificação concluída — recarregando'); setTimeout(()=>location.reload(),900); } else mzaToast('Erro na verificação',false); }
  catch(e){ mzaToast('Erro de comunicação',false); }
  finally{ btn.disabled=false; btn.innerHTML=orig; }
}

document.addEventListener('DOMContentLoaded', mzaRender);
</script>
");
            }
            );
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Each RazorInject property is filled from the request's services when the page is
        /// activated, before ExecuteAsync runs; Antiforgery supplies the token written into the
        /// Scripts section.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Antiforgery.IAntiforgery Antiforgery { get; private set; } = default!;
        #nullable disable
        #nullable restore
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
        /// <summary>
        /// Typed to the page's model; ExecuteAsync uses it only for Raw, to write the JSON and the
        /// token without HTML encoding.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<System.Collections.Generic.List<NorsaRo.Web.Controllers.AlertaViewModel>> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
