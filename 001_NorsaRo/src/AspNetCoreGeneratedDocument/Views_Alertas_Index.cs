/*
 * Renders the alerts page for a list of alert view models: a header with unread and total counts,
 * two filter links, one card per alert sorted newest first, or an empty-state panel when the list
 * is empty. Each card's icon and colour come from the alert type, and its read state sets its
 * classes, its badge and whether a mark-as-read button appears. The page writes an antiforgery
 * token, and the inline scripts read its hidden input and send it as a RequestVerificationToken
 * header on every POST to the MarcarLido, MarcarTodosLidos, Excluir and Verificar actions. On a
 * successful response the scripts either change the DOM in place or reload the page, and each
 * outcome is reported through one shared toast element. Styles and scripts go into named Styles
 * and Scripts sections, and the Scripts section also adds a notifications script only outside the
 * local edition, plus an init script in every edition.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Net.Http;
    using global::System.Net;
    using global::System.Security.Claims;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.RegularExpressions;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore;
    using global::Microsoft.AspNetCore.Hosting;
    using global::Microsoft.AspNetCore.Http;
    using global::Microsoft.AspNetCore.Html;
    using global::Microsoft.AspNetCore.Http.HttpResults;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.RazorPages;
    using global::Microsoft.AspNetCore.Routing;
    using global::Microsoft.Extensions.Configuration;
    using global::Microsoft.Extensions.DependencyInjection;
    using global::Microsoft.Extensions.Hosting;
    using global::Microsoft.Extensions.Logging;
#nullable restore
#line (2,2)-(2,28) "/Views/_ViewImports.cshtml"
using NorsaRo.Web;

#line default
#line hidden
#nullable disable
#nullable restore
#line (3,2)-(3,34) "/Views/_ViewImports.cshtml"
using NorsaRo.Web.Services;

#line default
#line hidden
#nullable disable
#nullable restore
#line (4,2)-(4,30) "/Views/_ViewImports.cshtml"
using NorsaRo.Web.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line (6,1)-(6,47) "/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line (8,1)-(8,51) "/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.ViewFeatures;

#line default
#line hidden
#nullable disable
#nullable restore
#line (10,1)-(10,43) "/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.DataAnnotations;

#line default
#line hidden
#nullable disable
    #line hidden
    // The Identifier metadata links this class to /Views/Alertas/Index.cshtml so the view engine
    // can find it. CreateNewOnMetadataUpdate makes hot reload replace the type instead of patching
    // it in place. The model is the full List of AlertaViewModel, so Count and Any below work on
    // the list itself.
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Alertas/Index.cshtml")]
    #nullable restore
    internal sealed class Views_Alertas_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<List<NorsaRo.Web.Controllers.AlertaViewModel>>
    #nullable disable
    {
        /// <summary>
        /// Holds the context of the tag currently being rendered. Begin and End on the scope
        /// manager set and restore it, so a nested tag gets back the outer context when it ends.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Runs every tag helper added to a context and fills in that context's Output before the
        /// page writes it.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Carries the finished src text from EndWriteTagHelperAttribute to ScriptTagHelper.Src for
        /// the notifications script.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created on first use and bound to the page's start and end writing scopes, so a tag's
        /// child content is captured in its own buffer and does not go straight into the response.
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
        /// A new instance is created with CreateTagHelper for each script tag and stored here,
        /// replacing the previous one.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;
        /// <summary>
        /// Static and shared by all renders. It supplies type="module" and is applied only to the
        /// notifications script tag.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("type", "module", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page top to bottom, so the order of the calls is the order of the HTML. Code
        /// blocks decide which literal fragments are written and with which values.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (1,2)-(1,478) "/Views/Alertas/Index.cshtml"
  
    ViewData["Title"] = "Alertas";
    var apenasNaoLidos = ViewBag.ApenasNaoLidos ?? false;
    // Counts the items in the supplied list whose AlertaLido is false. For example, 5 alerts with
    // 2 already read gives 3.
    var naoLidos = Model.Count(a => !a.AlertaLido);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"
<div class=""container-fluid py-2"">
    <!-- Header Compacto -->
    <div class=""row mb-2"">
        <div class=""col-12"">
            <div class=""header-compact"">
                <div class=""d-flex justify-content-between align-items-center flex-wrap gap-2"">
                    <div>
                        <h4 class=""mb-0"">
                            <i class=""bi bi-bell-fill me-2""></i>Alertas
");
#nullable restore
#line (28,31)-(31,33) "/Views/Alertas/Index.cshtml"
                            // The red badge appears only when at least one alert is unread. At
                            // zero, no badge is written.
                            if (naoLidos > 0)
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <span class=\"badge bg-danger ms-2\">");
#nullable restore
#line 30 "/Views/Alertas/Index.cshtml"
                                                            // Write HTML-encodes its value. WriteLiteral, used
                                                            // for the fixed markup, does not.
                                                            Write(naoLidos);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n");
#nullable restore
#line 31 "/Views/Alertas/Index.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </h4>\r\n                        <small class=\"text-muted\">");
#nullable restore
#line 33 "/Views/Alertas/Index.cshtml"
                                              // The total is the size of the whole supplied list,
                                              // read and unread together.
                                              Write(Model.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral(@" alertas</small>
                    </div>
                    <div class=""d-flex gap-2"">
                        <a");
            // The settings link points to the Configuracoes action, with the controller taken from
            // the current route values.
            BeginWriteAttribute("href", " href=\"", 1027, "\"", 1062, 1);
#nullable restore
#line 36 "/Views/Alertas/Index.cshtml"
WriteAttributeValue("", 1034, Url.Action("Configuracoes"), 1034, 28, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"btn btn-sm btn-outline-light\">\r\n                            <i class=\"bi bi-sliders\"></i>\r\n                        </a>\r\n                        <button type=\"button\" class=\"btn btn-sm btn-light\" onclick=\"verificarAlertas()\">\r\n                            <i class=\"bi bi-arrow-repeat me-1\"></i>Verificar\r\n                        </button>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n\r\n    <!-- Filtros Compactos -->\r\n    <div class=\"row mb-2\">\r\n        <div class=\"col-12\">\r\n            <div class=\"filter-bar\">\r\n                <div class=\"d-flex gap-2 align-items-center flex-wrap justify-content-between\">\r\n                    <div class=\"btn-group btn-group-sm\">\r\n                        <a");
            BeginWriteAttribute("href", " href=\"", 1822, "\"", 1849, 1);
#nullable restore
#line 53 "/Views/Alertas/Index.cshtml"
WriteAttributeValue("", 1829, Url.Action("Index"), 1829, 20, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            // The class attribute has two parts: the literal "btn" and a conditional class written
            // after a space. With apenasNaoLidos false the result is class="btn btn-primary".
            BeginWriteAttribute("class", " class=\"", 1850, "\"", 1922, 2);
            WriteAttributeValue("", 1858, "btn", 1858, 3, true);
#nullable restore
#line 53 "/Views/Alertas/Index.cshtml"
WriteAttributeValue(" ", 1861, !apenasNaoLidos ? "btn-primary" : "btn-outline-secondary", 1862, 60, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@">
                            <i class=""bi bi-list-ul me-1""></i>Todos
                        </a>
                        <a");
            BeginWriteAttribute("href", " href=\"", 2051, "\"", 2109, 1);
#nullable restore
#line 56 "/Views/Alertas/Index.cshtml"
// The anonymous object adds apenasNaoLidos=true to the generated URL, which switches the page to
// the unread filter.
WriteAttributeValue("", 2058, Url.Action("Index", new { apenasNaoLidos = true }), 2058, 51, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            BeginWriteAttribute("class", " class=\"", 2110, "\"", 2181, 2);
            WriteAttributeValue("", 2118, "btn", 2118, 3, true);
#nullable restore
#line 56 "/Views/Alertas/Index.cshtml"
WriteAttributeValue(" ", 2121, apenasNaoLidos ? "btn-primary" : "btn-outline-secondary", 2122, 59, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@">
                            <i class=""bi bi-exclamation-circle me-1""></i>Não Lidos
                        </a>
                    </div>
                    
                    <button type=""button"" class=""btn btn-sm btn-success"" onclick=""marcarTodosLidos()"">
                        <i class=""bi bi-check-all me-1""></i>Marcar todos como lida
                    </button>
                </div>
            </div>
        </div>
    </div>

    <!-- Lista de Alertas Compacta -->
    <div class=""row g-2"" id=""alertas-container"">
");
#nullable restore
#line 71 "/Views/Alertas/Index.cshtml"
         // An empty list skips the card loop and shows the empty-state panel instead.
         if (Model.Any())
        {
            // Sorts newest first by AlertaData. Because LINQ ordering is stable, alerts with the
            // same date keep their order from the list.
            foreach (var alerta in Model.OrderByDescending(a => a.AlertaData))
            {
                // Maps the alert type to a Bootstrap icon class. An unknown or null type matches
                // the discard arm and gets bi-bell. Both budget types share one icon.
                var alertaIcon = alerta.AlertaTipo switch
                {
                    "VENCIMENTO" => "bi-calendar-event",
                    "ORCAMENTO_80" => "bi-graph-up-arrow",
                    "ORCAMENTO_100" => "bi-graph-up-arrow",
                    "SALDO_BAIXO" => "bi-wallet2",
                    "FATURA_CARTAO" => "bi-credit-card",
                    _ => "bi-bell"
                };

                // Chooses the icon's background colour. The two budget types differ only here:
                // ORCAMENTO_80 gets bg-info and ORCAMENTO_100 gets bg-danger.
                var iconColor = alerta.AlertaTipo switch
                {
                    "VENCIMENTO" => "bg-warning",
                    "ORCAMENTO_80" => "bg-info",
                    "ORCAMENTO_100" => "bg-danger",
                    "SALDO_BAIXO" => "bg-danger",
                    "FATURA_CARTAO" => "bg-primary",
                    _ => "bg-secondary"
                };

#line default
#line hidden
#nullable disable
            // data-alerta-id is the hook that marcarLido and excluirAlerta use to find this card
            // with querySelector.
            WriteLiteral("                <div class=\"col-12 alerta-item\" data-alerta-id=\"");
#nullable restore
#line 103 "/Views/Alertas/Index.cshtml"
                                                          Write(alerta.AlertaId);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" data-lido=\"");
#nullable restore
#line 103 "/Views/Alertas/Index.cshtml"
                                                                       // bool.ToString gives "True" or "False". Lowercasing
                                                                       // it matches the "true" that marcarLido writes into
                                                                       // data-lido.
                                                                       Write(alerta.AlertaLido.ToString().ToLower());

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\r\n                    <div");
            BeginWriteAttribute("class", " class=\"", 3850, "\"", 3914, 2);
            WriteAttributeValue("", 3858, "alerta-card", 3858, 11, true);
#nullable restore
#line 104 "/Views/Alertas/Index.cshtml"
// Unread cards get the alerta-unread class, which draws the red left border. marcarLido removes
// this class after a successful call.
WriteAttributeValue(" ", 3869, !alerta.AlertaLido ? "alerta-unread" : "", 3870, 44, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                        <div");
            BeginWriteAttribute("class", " class=\"", 3946, "\"", 3974, 2);
            WriteAttributeValue("", 3954, "alerta-icon", 3954, 11, true);
#nullable restore
#line 105 "/Views/Alertas/Index.cshtml"
// The colour class picked above is added after "alerta-icon", for example "alerta-icon bg-warning"
// for VENCIMENTO.
WriteAttributeValue(" ", 3965, iconColor, 3966, 8, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\r\n                            <i");
            BeginWriteAttribute("class", " class=\"", 4008, "\"", 4029, 2);
            WriteAttributeValue("", 4016, "bi", 4016, 2, true);
#nullable restore
#line 106 "/Views/Alertas/Index.cshtml"
WriteAttributeValue(" ", 4018, alertaIcon, 4019, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(@"></i>
                        </div>
                        <div class=""alerta-content"">
                            <div class=""d-flex justify-content-between align-items-start mb-1"">
                                <strong class=""alerta-title"">");
#nullable restore
#line 109 "/Views/Alertas/Index.cshtml"
                                                         // Title and message go through Write, so any markup
                                                         // they contain is shown as text.
                                                         Write(alerta.AlertaTitulo);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</strong>
                                <small class=""text-muted"">
                                    <i class=""bi bi-clock me-1""></i>");
#nullable restore
#line 111 "/Views/Alertas/Index.cshtml"
                                                                // A custom format such as 5 March at 14:07 gives
                                                                // "05/03 14:07". The "/" is the current culture's
                                                                // date separator.
                                                                Write(alerta.AlertaData.ToString("dd/MM HH:mm"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                                </small>\r\n                            </div>\r\n                            <p class=\"alerta-message mb-1\">");
#nullable restore
#line 114 "/Views/Alertas/Index.cshtml"
                                                       Write(alerta.AlertaMensagem);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</p>
                            
                            <div class=""d-flex justify-content-between align-items-center"">
                                <div>
");
#nullable restore
#line 117 "/Views/Alertas/Index.cshtml"
                                     // An unread alert shows "Não Lido". A read alert shows the
                                     // read time only when AlertaDataLeitura has a value,
                                     // otherwise it shows no badge.
                                     if (!alerta.AlertaLido)
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <span class=\"badge bg-danger\">Não Lido</span>\r\n");
#nullable restore
#line 119 "/Views/Alertas/Index.cshtml"
                                    }
                                    else if (alerta.AlertaDataLeitura.HasValue)
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <span class=\"badge bg-success\">Lido ");
#nullable restore
#line 121 "/Views/Alertas/Index.cshtml"
                                                                     Write(alerta.AlertaDataLeitura.Value.ToString("dd/MM HH:mm"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n");
#nullable restore
#line 122 "/Views/Alertas/Index.cshtml"
                                    }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"                                </div>
                                
                                <div class=""alerta-actions"">
");
#nullable restore
#line 125 "/Views/Alertas/Index.cshtml"
                                     // The mark button is written only for unread alerts. Its
                                     // btn-outline-success class is what marcarLido looks for when
                                     // it removes the button.
                                     if (!alerta.AlertaLido)
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <button class=\"btn btn-sm btn-outline-success\"");
            BeginWriteAttribute("onclick", " onclick=\"", 5660, "\"", 5698, 3);
            WriteAttributeValue("", 5670, "marcarLido(", 5670, 11, true);
#nullable restore
#line 127 "/Views/Alertas/Index.cshtml"
// The id is written unquoted as the JavaScript argument, giving for example
// onclick="marcarLido(42)".
WriteAttributeValue("", 5681, alerta.AlertaId, 5681, 16, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5697, ")", 5697, 1, true);
            EndWriteAttribute();
            WriteLiteral(" title=\"Marcar como lido\">\r\n                                            <i class=\"bi bi-check2\"></i>\r\n                                        </button>\r\n");
#nullable restore
#line 129 "/Views/Alertas/Index.cshtml"
                                    }

#line default
#line hidden
#nullable disable
            // Every card, read or unread, gets a delete button.
            WriteLiteral("                                    <button class=\"btn btn-sm btn-outline-danger\"");
            BeginWriteAttribute("onclick", " onclick=\"", 5972, "\"", 6013, 3);
            WriteAttributeValue("", 5982, "excluirAlerta(", 5982, 14, true);
#nullable restore
#line 130 "/Views/Alertas/Index.cshtml"
WriteAttributeValue("", 5996, alerta.AlertaId, 5996, 16, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 6012, ")", 6012, 1, true);
            EndWriteAttribute();
            WriteLiteral(@" title=""Excluir"">
                                        <i class=""bi bi-trash""></i>
                                    </button>
                                </div>
                            </div>
                        </div>
                    </div>
                </div>
");
#nullable restore
#line 138 "/Views/Alertas/Index.cshtml"
            }
        }
        else
        {

#line default
#line hidden
#nullable disable
            WriteLiteral(@"            <div class=""col-12"">
                <div class=""empty-state"">
                    <i class=""bi bi-bell-slash display-1 text-muted""></i>
                    <h5 class=""mt-3"">Nenhum alerta encontrado</h5>
                    <p class=""text-muted"">
");
#nullable restore
#line 145 "/Views/Alertas/Index.cshtml"
                         if (apenasNaoLidos)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <span>Você não tem alertas não lidos.</span>\r\n");
#nullable restore
#line 147 "/Views/Alertas/Index.cshtml"
                        }
                        else
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <span>Clique em \"Verificar\" para gerar novos alertas.</span>\r\n");
#nullable restore
#line 150 "/Views/Alertas/Index.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                    </p>\r\n                </div>\r\n            </div>\r\n");
#nullable restore
#line 154 "/Views/Alertas/Index.cshtml"
        }

#line default
#line hidden
#nullable disable
            WriteLiteral(@"    </div>

    <!-- Toast -->
    <div class=""toast-container position-fixed bottom-0 end-0 p-3"">
        <div id=""alertToast"" class=""toast align-items-center text-white border-0"" role=""alert"">
            <div class=""d-flex"">
                <div class=""toast-body"" id=""toastMessage""></div>
                <button type=""button"" class=""btn-close btn-close-white me-2 m-auto"" data-bs-dismiss=""toast""></button>
            </div>
        </div>
    </div>
</div>

");
#nullable restore
#line 170 "/Views/Alertas/Index.cshtml"
// Writes the hidden __RequestVerificationToken input. Each fetch below reads its value with jQuery
// and sends it in the RequestVerificationToken header.
Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n\r\n");
            // The dark-mode rules apply only under an ancestor whose data-bs-theme is "dark". The
            // other rules are the light defaults.
            DefineSection("Styles", async() => {
                WriteLiteral(@"
<style>
    /* ── Dark mode (segue data-bs-theme do layout) ── */
    [data-bs-theme=""dark""] .filter-bar { background: #1b1e27; box-shadow: 0 2px 8px rgba(0,0,0,.3); }
    [data-bs-theme=""dark""] .alerta-card { background: #1b1e27; border-left-color: rgba(255,255,255,.15); }
    [data-bs-theme=""dark""] .alerta-card:hover { box-shadow: 0 2px 8px rgba(0,0,0,.4); }
    [data-bs-theme=""dark""] .alerta-card.lido { background: #20242f; }
    [data-bs-theme=""dark""] .alerta-title { color: #e7e9ee; }
    [data-bs-theme=""dark""] .alerta-message { color: #8b97a8; }
    [data-bs-theme=""dark""] .alerta-unread { border-left-color: #ef4444; }
    [data-bs-theme=""dark""] .empty-state { background: #1b1e27; box-shadow: 0 2px 8px rgba(0,0,0,.3); }

    .header-compact {
        background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
        padding: 1rem;
        border-radius: 12px;
        color: white;
        box-shadow: 0 4px 16px rgba(102, 126, 234, 0.2);
    }

    .filter-bar {
        background");
                WriteLiteral(@": white;
        padding: 0.75rem;
        border-radius: 8px;
        box-shadow: 0 2px 8px rgba(0, 0, 0, 0.08);
    }

    .alerta-card {
        display: flex;
        align-items: center;
        gap: 0.75rem;
        padding: 0.5rem 0.75rem;
        background: white;
        border-radius: 0.5rem;
        border-left: 3px solid #dee2e6;
        margin-bottom: 0.5rem;
        transition: all 0.2s ease;
    }

    .alerta-card:hover {
        box-shadow: 0 2px 8px rgba(0,0,0,0.1);
        transform: translateY(-1px);
    }

    .alerta-card.lido {
        opacity: 0.6;
        background: #f8f9fa;
    }

    .alerta-icon {
        width: 36px;
        height: 36px;
        border-radius: 50%;
        display: flex;
        align-items: center;
        justify-content: center;
        font-size: 1rem;
        flex-shrink: 0;
    }

    .alerta-content {
        flex: 1;
        min-width: 0;
    }

    .alerta-title {
        font-weight: 600;
        font-size");
                WriteLiteral(@": 0.875rem;
        margin-bottom: 0.15rem;
        color: #212529;
    }

    .alerta-message {
        font-size: 0.8rem;
        color: #6c757d;
        margin: 0;
        line-height: 1.3;
    }

    .alerta-meta {
        display: flex;
        align-items: center;
        gap: 0.5rem;
        flex-shrink: 0;
    }

    .alerta-date {
        font-size: 0.75rem;
        color: #adb5bd;
        white-space: nowrap;
    }

    .alerta-actions {
        display: flex;
        gap: 0.25rem;
    }

    .btn-icon {
        width: 28px;
        height: 28px;
        padding: 0;
        display: flex;
        align-items: center;
        justify-content: center;
        border-radius: 0.25rem;
    }

    .empty-state {
        background: white;
        border-radius: 12px;
        padding: 3rem 2rem;
        text-align: center;
        box-shadow: 0 2px 8px rgba(0, 0, 0, 0.08);
    }

    /* Responsive */
    ");
                WriteLiteral(@"@media (max-width: 768px) {
        .alerta-card {
            flex-direction: column;
        }

        .alerta-icon {
            width: 32px;
            height: 32px;
            font-size: 1rem;
        }
    }

    .spin {
        animation: spin 1s linear infinite;
    }

    ");
                // The spin animation turns the Verificar icon while verificarAlertas is waiting
                // for a response.
                WriteLiteral("@keyframes spin {\r\n        from { transform: rotate(0deg); }\r\n        to { transform: rotate(360deg); }\r\n    }\r\n</style>\r\n");
            }
            );
            WriteLiteral("\r\n");
            // Holds the page's inline scripts and the optional push scripts, written into the
            // Scripts section.
            DefineSection("Scripts", async() => {
                // marcarLido returns early on a falsy id such as 0 or undefined, so no request is
                // sent.
                WriteLiteral("\r\n<script>\r\n    function marcarLido(alertaId) {\r\n        if (!alertaId) return;\r\n\r\n        fetch(\'");
#nullable restore
#line 286 "/Views/Alertas/Index.cshtml"
          // The request URL is the action URL plus "/" plus the id. If Url.Action returns
          // "/Alertas/MarcarLido", id 7 posts to "/Alertas/MarcarLido/7".
          Write(Url.Action("MarcarLido"));

#line default
#line hidden
#nullable disable
                // On success the card is updated without a reload: alerta-unread is removed,
                // data-lido is set to true, the first badge becomes a green "Lido agora", and the
                // mark button is removed. This relies on the class names written in the card
                // markup.
                WriteLiteral("/\' + alertaId, {\r\n            method: \'POST\',\r\n            headers: {\r\n                \'Content-Type\': \'application/json\',\r\n                \'RequestVerificationToken\': $(\'input[name=\"__RequestVerificationToken\"]\').val()\r\n            }\r\n        })\r\n        .then(response => response.json())\r\n        .then(data => {\r\n            if (data.success) {\r\n                const card = document.querySelector(`[data-alerta-id=\"${alertaId}\"]`);\r\n                if (card) {\r\n                    card.querySelector(\'.alerta-card\').classList.remove(\'alerta-unread\');\r\n                    card.setAttribute(\'data-lido\', \'true\');\r\n                    \r\n                    const badge = card.querySelector(\'.badge\');\r\n                    if (badge) {\r\n                        badge.className = \'badge bg-success\';\r\n                        badge.textContent = \'Lido agora\';\r\n                    }\r\n                    \r\n                    const btnLido = card.querySelector(\'.btn-outline-success\');\r\n                    if (btnLido) btn");
                WriteLiteral(@"Lido.remove();
                }
                
                showToast('Alerta marcado como lido!', 'success');
            } else {
                showToast('Erro ao marcar como lido', 'danger');
            }
        })
        .catch(error => {
            console.error('Erro:', error);
            showToast('Erro ao marcar como lido', 'danger');
        });
    }

    function marcarTodosLidos() {
        if (!confirm('Deseja marcar todos os alertas como lidos?')) return;

        fetch('");
#nullable restore
#line 332 "/Views/Alertas/Index.cshtml"
          // Posts with no id. On success the page reloads after 1000 ms, so the server's new state
          // is drawn again from scratch.
          Write(Url.Action("MarcarTodosLidos"));

#line default
#line hidden
#nullable disable
                WriteLiteral(@"', {
            method: 'POST',
            headers: {
                'Content-Type': 'application/json',
                'RequestVerificationToken': $('input[name=""__RequestVerificationToken""]').val()
            }
        })
        .then(response => response.json())
        .then(data => {
            if (data.success) {
                showToast('Todos os alertas foram marcados como lidos!', 'success');
                setTimeout(() => location.reload(), 1000);
            } else {
                showToast(data.message || 'Erro ao marcar todos como lidos', 'danger');
            }
        })
        .catch(error => {
            console.error('Erro:', error);
            showToast('Erro ao marcar todos como lidos', 'danger');
        });
    }

    function excluirAlerta(alertaId) {
        if (!confirm('Deseja realmente excluir este alerta?')) return;

        fetch('");
#nullable restore
#line 354 "/Views/Alertas/Index.cshtml"
          // Posts to the Excluir action URL plus "/" plus the id. On success the card fades and
          // slides left, and it is removed from the DOM after 300 ms.
          Write(Url.Action("Excluir"));

#line default
#line hidden
#nullable disable
                WriteLiteral(@"/' + alertaId, {
            method: 'POST',
            headers: {
                'Content-Type': 'application/json',
                'RequestVerificationToken': $('input[name=""__RequestVerificationToken""]').val()
            }
        })
        .then(response => response.json())
        .then(data => {
            if (data.success) {
                const card = document.querySelector(`[data-alerta-id=""${alertaId}""]`);
                if (card) {
                    card.style.opacity = '0';
                    card.style.transform = 'translateX(-100%)';
                    setTimeout(() => card.remove(), 300);
                }
                
                showToast('Alerta excluído!', 'success');
            } else {
                showToast('Erro ao excluir alerta', 'danger');
            }
        })
        .catch(error => {
            console.error('Erro:', error);
            showToast('Erro ao excluir alerta', 'danger');
        });
    }

    function verificarAl");
                // closest('button') finds the button even when the click lands on its inner icon.
                // The button is disabled while waiting, and its original HTML is restored on
                // success, on error and on a failed fetch.
                WriteLiteral(@"ertas() {
        const btn = event.target.closest('button');
        const originalHtml = btn.innerHTML;
        btn.disabled = true;
        btn.innerHTML = '<i class=""bi bi-arrow-repeat spin me-1""></i>Verificando...';

        fetch('");
#nullable restore
#line 379 "/Views/Alertas/Index.cshtml"
          // On success the page reloads after 1500 ms, so newly created alerts appear. The
          // server's message is shown first when it has one.
          Write(Url.Action("Verificar"));

#line default
#line hidden
#nullable disable
                WriteLiteral(@"', {
            method: 'POST',
            headers: {
                'Content-Type': 'application/json',
                'RequestVerificationToken': $('input[name=""__RequestVerificationToken""]').val()
            }
        })
        .then(response => response.json())
        .then(data => {
            btn.disabled = false;
            btn.innerHTML = originalHtml;
            
            if (data.success) {
                showToast(data.message || 'Verificação concluída!', 'success');
                setTimeout(() => location.reload(), 1500);
            } else {
                showToast(data.message || 'Erro ao verificar alertas', 'danger');
            }
        })
        .catch(error => {
            console.error('Erro:', error);
            btn.disabled = false;
            btn.innerHTML = originalHtml;
            showToast('Erro ao verificar alertas', 'danger');
        });
    }

    function showToast(message, type = 'info') {
        const toast = document.getEle");
                // showToast replaces the whole class list, so the previous bg- colour is dropped.
                // The type becomes a Bootstrap background class such as bg-success. textContent
                // keeps the message from being parsed as HTML.
                WriteLiteral(@"mentById('alertToast');
        const toastMessage = document.getElementById('toastMessage');
        
        toast.className = `toast align-items-center text-white border-0 bg-${type}`;
        toastMessage.textContent = message;
        
        const bsToast = new bootstrap.Toast(toast);
        bsToast.show();
    }
</script>

<!-- Firebase Push Notifications -->
");
#nullable restore
#line 417 "/Views/Alertas/Index.cshtml"
 // The notifications script is written only when the injected edition service reports that the
 // edition isn't local.
 if (!Edition.IsLocal)
{

#line default
#line hidden
#nullable disable
                WriteLiteral("    ");
                // Opens a scope for a script element with empty child content. The string is the
                // key the runtime uses to identify this tag.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "b10cf18f662eb72a392053e5287e43ff3a315d416b7f397d7e8e42201210f1ed32313", async() => {
                    return;
                }
                );
                // UrlResolutionTagHelper turns the "~/" prefix into a path relative to the
                // application's base path.
                __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
                // The type attribute is set on the helper and also added to the output, so the tag
                // is rendered as type="module".
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Type = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                // Builds the src value in a buffer: the literal path followed by "?v=" and the
                // current tick count. The count changes from one render to the next, so each
                // render requests a different URL.
                BeginWriteTagHelperAttribute();
                WriteLiteral("~/js/firebase-notifications.js?v=");
#nullable restore
#line 419 "/Views/Alertas/Index.cshtml"
                                                  WriteLiteral(DateTime.Now.Ticks);

#line default
#line hidden
#nullable disable
                __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = __tagHelperStringValueBuffer;
                __tagHelperExecutionContext.AddTagHelperAttribute("src", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                // Runs the helpers. When none of them changed the content, the empty child content
                // is rendered. The output is written, and End restores the outer context.
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n");
#nullable restore
#line 420 "/Views/Alertas/Index.cshtml"
}

#line default
#line hidden
#nullable disable
                // This tag sits after the closing brace of the edition check, so the init script
                // is written in every edition.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "b10cf18f662eb72a392053e5287e43ff3a315d416b7f397d7e8e42201210f1ed34766", async() => {
                    return;
                }
                );
                __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
                // The src value has two parts, the literal path and the tick count. They are added
                // as HTML attribute values so UrlResolutionTagHelper can still resolve "~/".
                BeginAddHtmlAttributeValues(__tagHelperExecutionContext, "src", 2, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                AddHtmlAttributeValue("", 16604, "~/js/alertas-push-init.js?v=", 16604, 28, true);
#nullable restore
#line 421 "/Views/Alertas/Index.cshtml"
AddHtmlAttributeValue("", 16632, DateTime.Now.Ticks, 16632, 19, false);

#line default
#line hidden
#nullable disable
                EndAddHtmlAttributeValues(__tagHelperExecutionContext);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked RazorInject are filled from dependency injection before ExecuteAsync
        /// runs. Edition supplies the IsLocal flag used in the Scripts section.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        /// <summary>
        /// Builds every action URL on this page, both in the markup and in the fetch calls.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        /// <summary>
        /// Provides AntiForgeryToken for the hidden input that the scripts read.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<List<NorsaRo.Web.Controllers.AlertaViewModel>> Html { get; private set; }
    }
}
#pragma warning restore 1591
