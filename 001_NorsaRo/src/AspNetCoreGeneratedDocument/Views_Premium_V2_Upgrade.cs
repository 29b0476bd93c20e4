/*
 * Renders the premium upgrade page. A fixed table maps the feature string in ViewBag to a
 * headline, subtitle and icon, and an unknown feature falls back to a default entry. Those values
 * and a fixed feature list go into ViewData before any partial renders. ExecuteAsync then writes
 * the HTML in order: it HTML-encodes the icon, runs a partial tag helper inside the heading and
 * awaits the paywall block partial. The rest is static markup, styles and a script that draws two
 * store QR codes and highlights the card matching the visitor's OS. Injected helpers such as Html
 * are set on the page before ExecuteAsync runs.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Localization;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Antiforgery;
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.DataProtection;
    using Microsoft.AspNetCore.Diagnostics;
    using Microsoft.AspNetCore.HttpOverrides;
    using Microsoft.AspNetCore.Server.Kestrel.Core;
    using Microsoft.AspNetCore.StaticFiles;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Http;
    using Microsoft.Extensions.Hosting;
    using NorsaRo.API.Services.Desktop;
    using OpenTelemetry.Resources;
    using OpenTelemetry.Trace;
    using NorsaRo.Web;
    using NorsaRo.Web.Middleware;
    using NorsaRo.Web.Services;
#line default
#line hidden
#nullable restore
    /// <summary>
    /// Identifier ties this page type to its view path, which is how a request for that view finds
    /// it. The second attribute makes a metadata update during hot reload build a fresh type
    /// instead of patching this one.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Premium/V2/Upgrade.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Premium_V2_Upgrade : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// Holds the context of the tag helper element currently open. Begin assigns it and End
        /// replaces it, so each Begin must be paired with an End.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// A single runner serves every tag helper element on the page by running the helpers
        /// attached to the context it is given.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created lazily on first access because it needs this page instance's
        /// StartTagHelperWritingScope and EndTagHelperWritingScope delegates. The getter caches it
        /// in the backing field, so every Begin and End works on the same stack of scopes.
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
        /// Instance for the one partial element inside the heading. CreateTagHelper replaces it
        /// each time that element is rendered.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        /// <summary>
        /// Static and read-only, so every page instance shares one name attribute. Its value is
        /// also cast back to string to set the helper's Name.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_HelpLink", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page strictly top to bottom. The ViewData assignments come first so the
        /// partial calls further down already see them; moving them below the PartialAsync call
        /// would leave those keys unset while that partial renders.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (1,7)-(1,36) 1 "C:\Projetos\NorsaRoNet\src\NorsaRo.Web\Views\Premium\V2\Upgrade.cshtml"
// ViewData is shared with the layout for this request, so the title is set here before any markup
// is written.
ViewData["Title"] = "Upgrade para Premium";

#line default
#line hidden
#nullable disable

            
#nullable restore
#line (6,1)-(20,95) 1 "C:\Projetos\NorsaRoNet\src\NorsaRo.Web\Views\Premium\V2\Upgrade.cshtml"

// Feature que disparou (se veio via redirect '?feature=arquivo')
var featureArquivo = ViewBag.Feature as string ?? "";
// A ViewBag.Feature that is null or not a string becomes an empty string through the as cast and
// the null fallback, and the empty string is not a key here. Each entry holds a title, subtitle
// and icon. Keys use the dictionary's default comparer, which is case-sensitive, so 'Accounts'
// would not match 'accounts'.
var paywallCopy = new Dictionary<string, (string Title, string Subtitle, string Icon)>
{
    ["accounts"] = (
        "Limite de Contas Atingido",
        "Você atingiu o limite de 2 contas do plano gratuito. Com o Premium, você pode criar contas ilimitadas!",
        "💳"
    ),
    ["categories"] = (
        "Limite de Categorias Atingido",
        "Você atingiu o limite de categorias do plano gratuito. Com o Premium, organize suas finanças sem limites!",
        "📁"
    ),
    ["exports"] = (
        "Exportações Ilimitadas",
        "Usuários gratuitos têm limite de exportações. Com o Premium, exporte seus dados quando quiser!",
        "📊"
    ),
    ["openfinance"] = (
        "Open Finance é Premium",
        "Deixe o banco lançar por você: as transações entram sozinhas, sem digitar nada. Exclusivo para assinantes.",
        "🏦"
    ),
    ["default"] = (
        "Desbloqueie Todo o Potencial",
        "Aproveite todos os recursos premium do MoneyGenie!",
        "⭐"
    )
};
// Lookup with a fallback. Feature 'exports' yields the Exportações Ilimitadas title with the chart
// icon, while '' or an unknown value such as 'reports' yields the default entry. The default key
// must stay in the table, or the indexer throws KeyNotFoundException for every unmatched feature.
var activeCopy = paywallCopy.ContainsKey(featureArquivo) ? paywallCopy[featureArquivo] : paywallCopy["default"];

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n");
#nullable restore
#line (23,1)-(23,51) 1 "C:\Projetos\NorsaRoNet\src\NorsaRo.Web\Views\Premium\V2\Upgrade.cshtml"
// Title and subtitle go into ViewData under Paywall keys instead of being written out here, so
// markup rendered later in the request can read them; this page only writes the icon itself.
ViewData["PaywallTitle"] = activeCopy.Title;

#line default
#line hidden
#nullable disable

            
#nullable restore
#line (24,1)-(24,57) 1 "C:\Projetos\NorsaRoNet\src\NorsaRo.Web\Views\Premium\V2\Upgrade.cshtml"
ViewData["PaywallSubtitle"] = activeCopy.Subtitle;

#line default
#line hidden
#nullable disable

            
#nullable restore
#line (25,1)-(36,135) 1 "C:\Projetos\NorsaRoNet\src\NorsaRo.Web\Views\Premium\V2\Upgrade.cshtml"
// Fixed list of (icon class, label) pairs, the same for every feature. The tuple elements are
// unnamed, so a reader casts the entry to List<(string, string)> and gets Item1 as the bi- icon
// class and Item2 as the text.
ViewData["PaywallFeatures"] = new List<(string, string)>
{
    ("bi-infinity", "Contas e categorias ilimitadas"),
    ("bi-bank2", "Open Finance — o banco lança por você"),
    ("bi-download", "Exportações ilimitadas"),
    ("bi-headset", "Suporte prioritário"),
    ("bi-arrow-repeat", "Sincronização avançada multi-dispositivo"),
    ("bi-robot", "Relatórios mensais com IA")
};

#line default
#line hidden
#nullable disable

            // WriteLiteral emits markup as is, without HTML encoding. The mzpu-hero styles are
            // written inline just before the hero block they style.
            WriteLiteral("\r\n<div class=\"container py-5\">\r\n    <div class=\"row justify-content-center\">\r\n        <div class=\"col-lg-10\">\r\n");
            WriteLiteral("            <style>\r\n            .mzpu-hero{position:relative;overflow:hidden;background:linear-gradient(125deg,#1e1b4b 0%,#4c1d95 45%,#7c3aed 100%);\r\n              border-radius:20px;color:#fff;padding:26px 24px;box-shadow:0 18px 45px -20px rgba(76,29,149,.5);margin-bottom:20px;text-align:center;}\r\n            .mzpu-hero::before{content:\"\";position:absolute;right:-90px;top:-120px;width:320px;height:320px;background:radial-gradient(circle,rgba(251,191,36,.32),transparent 65%);}\r\n            .mzpu-hero .ic{font-size:2.4rem;position:relative;z-index:1;}\r\n            .mzpu-hero h1{font-size:1.4rem;font-weight:850;letter-spacing:-.4px;margin:8px 0 0;position:relative;z-index:1;}\r\n            .mzpu-hero p{font-size:.82rem;color:#ddd6fe;font-weight:600;margin:5px 0 0;position:relative;z-index:1;}\r\n            </style>\r\n            <!-- Header com icone da feature -->\r\n            <div class=\"mzpu-hero\">\r\n                <div class=\"ic\">");
#nullable restore
#line (60,35)-(60,46) 7 "C:\Projetos\NorsaRoNet\src\NorsaRo.Web\Views\Premium\V2\Upgrade.cshtml"
// Write HTML-encodes the chosen icon, so anything placed in the Icon slot of the table appears as
// text rather than markup.
Write(activeCopy.Icon);

#line default
#line hidden
#nullable disable

            WriteLiteral("</div>\r\n                <h1>Desbloqueie o MoneyGenie Premium ");
            // Opens a scope for the self-closing partial element. The long string is this
            // element's unique id, and the empty lambda stands for its body, which has no content.
            // The scope is closed by End further down.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "0ff6659ae95892646cb98799a5fe73fb39acc228b9b91aaa47644b0390d16fae7947", async() => {
            }
            );
            // A fresh PartialTagHelper is created and attached to the context, then its Name is
            // set from the shared static attribute.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            // Registering the attribute on the context keeps name in the element's attribute list
            // alongside the Name property that drives the helper.
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
#nullable restore
#line (61,49)-(61,58) 64 "C:\Projetos\NorsaRoNet\src\NorsaRo.Web\Views\Premium\V2\Upgrade.cshtml"
// The model attribute is evaluated as a C# expression, so the string 'planos' itself becomes the
// partial's model. It is then recorded as an attribute with single-quote style.
__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = "planos";

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.SingleQuotes);
            // Runs the helper, which renders the _HelpLink partial into the element's output. If
            // the helper left the content untouched, SetOutputContentAsync fills it from the body,
            // which is empty here.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished element output inside the h1, right after the heading text. End
            // then pops the scope and restores the previous context.
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("</h1>\r\n                <p>Mais bancos, relatórios com IA e recursos avançados para cuidar do seu dinheiro</p>\r\n            </div>\r\n\r\n            ");
#nullable restore
#line (65,13)-(65,65) 1 "C:\Projetos\NorsaRoNet\src\NorsaRo.Web\Views\Premium\V2\Upgrade.cshtml"
// Awaited so the paywall block's HTML is fully rendered and written at exactly this point, between
// the hero and the hidden card. The Paywall ViewData values set above are already in place when it
// runs.
Write(await Html.PartialAsync("_PremiumPaywallBlock"));

#line default
#line hidden
#nullable disable

            // The long static HTML is split across several WriteLiteral calls, sometimes mid-word.
            // The pieces are written back to back, so the split points do not change the output.
            // The benefits card carries the d-none class, so it is in the HTML but not displayed.
            WriteLiteral("\r\n\r\n            <!-- Premium Benefits Card (legado — deixado pra retrocompatibilidade visual) -->\r\n            <div class=\"card shadow-lg border-0 mb-4 d-none\">\r\n                <div class=\"card-body p-5\">\r\n                    <h2 class=\"h3 mb-4 text-center\">\r\n                        <i class=\"bi bi-star-fill text-warning\"></i>\r\n                        Benefícios Premium\r\n                    </h2>\r\n                    \r\n                    <div class=\"row g-4\">\r\n                        <div class=\"col-md-6\">\r\n                            <div class=\"d-flex align-items-start\">\r\n                                <div class=\"flex-shrink-0\">\r\n                                    <i class=\"bi bi-check-circle-fill text-success fs-4\"></i>\r\n                                </div>\r\n                                <div class=\"flex-grow-1 ms-3\">\r\n                                    <h5 class=\"mb-1\">Contas Ilimitadas</h5>\r\n                                    <p class=\"text-muted mb-0\">Crie quantas contas bancárias, cartões e ");
            WriteLiteral("investimentos precisar</p>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n\r\n                        <div class=\"col-md-6\">\r\n                            <div class=\"d-flex align-items-start\">\r\n                                <div class=\"flex-shrink-0\">\r\n                                    <i class=\"bi bi-check-circle-fill text-success fs-4\"></i>\r\n                                </div>\r\n                                <div class=\"flex-grow-1 ms-3\">\r\n                                    <h5 class=\"mb-1\">Categorias Ilimitadas</h5>\r\n                                    <p class=\"text-muted mb-0\">Organize suas finanças do seu jeito, sem restrições</p>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n\r\n                        <div class=\"col-md-6\">\r\n                            <div class=\"d-flex align-items-start\">\r\n                                <div class=\"flex-shrink-0\">\r\n                      ");
            WriteLiteral("              <i class=\"bi bi-check-circle-fill text-success fs-4\"></i>\r\n                                </div>\r\n                                <div class=\"flex-grow-1 ms-3\">\r\n                                    <h5 class=\"mb-1\">Exportações Ilimitadas</h5>\r\n                                    <p class=\"text-muted mb-0\">Exporte seus relatórios e dados sempre que precisar</p>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n\r\n                        <div class=\"col-md-6\">\r\n                            <div class=\"d-flex align-items-start\">\r\n                                <div class=\"flex-shrink-0\">\r\n                                    <i class=\"bi bi-check-circle-fill text-success fs-4\"></i>\r\n                                </div>\r\n                                <div class=\"flex-grow-1 ms-3\">\r\n                                    <h5 class=\"mb-1\">Suporte Prioritário</h5>\r\n                                    <p class=\"text-muted mb-0\">Atendimento prefe");
            WriteLiteral("rencial para suas dúvidas</p>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n\r\n                        <div class=\"col-md-6\">\r\n                            <div class=\"d-flex align-items-start\">\r\n                                <div class=\"flex-shrink-0\">\r\n                                    <i class=\"bi bi-check-circle-fill text-success fs-4\"></i>\r\n                                </div>\r\n                                <div class=\"flex-grow-1 ms-3\">\r\n                                    <h5 class=\"mb-1\">Sincronização Avançada</h5>\r\n                                    <p class=\"text-muted mb-0\">Sincronize seus dados em todos os dispositivos</p>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n\r\n                        <div class=\"col-md-6\">\r\n                            <div class=\"d-flex align-items-start\">\r\n                                <div class=\"flex-shrink-0\">\r\n                       ");
            // The details element keeps the QR section collapsed until its summary is clicked. The
            // empty qr-google and qr-apple divs are the targets the script at the end fills.
            WriteLiteral("             <i class=\"bi bi-check-circle-fill text-success fs-4\"></i>\r\n                                </div>\r\n                                <div class=\"flex-grow-1 ms-3\">\r\n                                    <h5 class=\"mb-1\">Open Finance</h5>\r\n                                    <p class=\"text-muted mb-0\">Conecte até 2 instituições bancárias com importação automática de transações</p>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n\r\n            <!-- QR codes detalhados (alternativa expandida ao partial) -->\r\n            <details class=\"mb-4\">\r\n                <summary class=\"text-center text-muted small py-2\" style=\"cursor:pointer;\">\r\n                    <i class=\"bi bi-qr-code\"></i> Prefere escanear QR code? Clique para expandir\r\n                </summary>\r\n                <div class=\"text-center pt-3\">\r\n                <p class=\"text-muted small mb-4\">Escaneie o QR code c");
            WriteLiteral("om seu celular ou clique no botão da loja.</p>\r\n\r\n                <div class=\"row g-4 justify-content-center mb-4\">\r\n                    <div class=\"col-sm-6 col-md-5\">\r\n                        <div class=\"store-card\" data-store=\"google\">\r\n                            <div class=\"store-card-badge\" style=\"display:none\">Recomendado para você</div>\r\n                            <div class=\"qr-wrap\">\r\n                                <div id=\"qr-google\" class=\"qr-code\"></div>\r\n                            </div>\r\n                            <a href=\"https://play.google.com/store/apps/details?id=com.normedor.norsaro\"\r\n                               class=\"store-badge store-badge-google\"\r\n                               target=\"_blank\" rel=\"noopener noreferrer\"\r\n                               aria-label=\"Baixar MoneyGenie na Google Play Store\">\r\n                                <i class=\"bi bi-google-play\"></i>\r\n                                <div class=\"store-badge-text\">\r\n                                    <small>DISPO");
            WriteLiteral("NÍVEL NO</small>\r\n                                    <span>Google Play</span>\r\n                                </div>\r\n                            </a>\r\n                        </div>\r\n                    </div>\r\n                    <div class=\"col-sm-6 col-md-5\">\r\n                        <div class=\"store-card\" data-store=\"apple\">\r\n                            <div class=\"store-card-badge\" style=\"display:none\">Recomendado para você</div>\r\n                            <div class=\"qr-wrap\">\r\n                                <div id=\"qr-apple\" class=\"qr-code\"></div>\r\n                            </div>\r\n                            <a href=\"https://apps.apple.com/br/app/norsaro/id6466641258\"\r\n                               class=\"store-badge store-badge-apple\"\r\n                               target=\"_blank\" rel=\"noopener noreferrer\"\r\n                               aria-label=\"Baixar MoneyGenie na Apple App Store\">\r\n                                <i class=\"bi bi-apple\"></i>\r\n                                <div c");
            // Back uses browser history only, and the reload link fetches this page again. Both
            // are plain javascript: links with no server handler of their own.
            WriteLiteral("lass=\"store-badge-text\">\r\n                                    <small>BAIXAR NA</small>\r\n                                    <span>App Store</span>\r\n                                </div>\r\n                            </a>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n\r\n                </div>\r\n            </details>\r\n\r\n            <div class=\"text-center\">\r\n                <a href=\"javascript:history.back()\" class=\"btn btn-outline-secondary\">\r\n                    <i class=\"bi bi-arrow-left\"></i>\r\n                    Voltar\r\n                </a>\r\n\r\n                <p class=\"text-muted mt-4 small\">\r\n                    Já é Premium? <a href=\"javascript:location.reload()\">Recarregue a página</a> para atualizar seu status.\r\n                </p>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n<style>\r\n    /* ── Dark mode overrides ── */\r\n    [data-bs-theme=\"dark\"] .store-card {\r\n        background: #1b1e27;\r\n        border-color: rgba(255,255,255,.08);\r\n    }\r\n    [d");
            WriteLiteral("ata-bs-theme=\"dark\"] .store-card.recommended {\r\n        border-color: #6366f1;\r\n        box-shadow: 0 0 0 3px rgba(99,102,241,.25);\r\n    }\r\n    [data-bs-theme=\"dark\"] .qr-wrap {\r\n        background: #fff; /* keep white so QR code stays scannable */\r\n    }\r\n\r\n    .card {\r\n        transition: transform 0.2s;\r\n    }\r\n\r\n    .card:hover {\r\n        transform: translateY(-5px);\r\n    }\r\n\r\n    .bi-check-circle-fill {\r\n        animation: fadeIn 0.5s ease-in;\r\n    }\r\n\r\n    ");
            // The keyframes at-rule passes through WriteLiteral as plain text, so its at sign
            // reaches the browser unchanged. The .store-card.recommended rules style the class the
            // script adds.
            WriteLiteral("@keyframes fadeIn {\r\n        from {\r\n            opacity: 0;\r\n            transform: scale(0.8);\r\n        }\r\n        to {\r\n            opacity: 1;\r\n            transform: scale(1);\r\n        }\r\n    }\r\n\r\n    .store-badge {\r\n        display: inline-flex;\r\n        align-items: center;\r\n        gap: .7rem;\r\n        min-width: 200px;\r\n        padding: .65rem 1.25rem;\r\n        background: #000;\r\n        color: #fff;\r\n        border-radius: 10px;\r\n        text-decoration: none;\r\n        border: 1px solid #000;\r\n        transition: transform .15s ease, box-shadow .15s ease;\r\n    }\r\n\r\n    .store-badge:hover {\r\n        color: #fff;\r\n        transform: translateY(-2px);\r\n        box-shadow: 0 8px 20px rgba(0,0,0,.25);\r\n    }\r\n\r\n    .store-badge i {\r\n        font-size: 2rem;\r\n        line-height: 1;\r\n    }\r\n\r\n    .store-badge-text {\r\n        display: flex;\r\n        flex-direction: column;\r\n        text-align: left;\r\n        line-height: 1.1;\r\n    }\r\n\r\n    .store-badge-text small {\r\n        font-size: .65rem;\r\n        opac");
            WriteLiteral("ity: .85;\r\n        letter-spacing: .5px;\r\n    }\r\n\r\n    .store-badge-text span {\r\n        font-size: 1.15rem;\r\n        font-weight: 600;\r\n    }\r\n\r\n    .store-card {\r\n        position: relative;\r\n        background: #fff;\r\n        border: 1px solid #e5e7eb;\r\n        border-radius: 14px;\r\n        padding: 1.25rem 1rem 1rem;\r\n        display: flex;\r\n        flex-direction: column;\r\n        align-items: center;\r\n        gap: .9rem;\r\n        transition: border-color .2s, box-shadow .2s, transform .2s;\r\n    }\r\n\r\n    .store-card.recommended {\r\n        border-color: #6366f1;\r\n        box-shadow: 0 0 0 3px rgba(99,102,241,.15);\r\n    }\r\n\r\n    .store-card-badge {\r\n        position: absolute;\r\n        top: -10px;\r\n        left: 50%;\r\n        transform: translateX(-50%);\r\n        background: #6366f1;\r\n        color: #fff;\r\n        font-size: .7rem;\r\n        font-weight: 600;\r\n        padding: .25rem .65rem;\r\n        border-radius: 999px;\r\n        letter-spacing: .3px;\r\n        white-space: nowrap;\r\n    }\r\n\r\n    .qr-wrap {\r");
            // The library script tag comes before the inline script, so the qrcode function exists
            // when renderQR runs; renderQR returns quietly if an element is missing or the library
            // did not load. qrcode(0, 'M') lets the library pick the smallest fitting size at
            // medium error correction, and createImgTag(5, 0) draws 5-pixel cells with no margin,
            // leaving the padding to qr-wrap. The two URLs repeat the store link hrefs above, so
            // changing one without the other makes the QR code and the button point to different
            // places.
            WriteLiteral("\n        background: #fff;\r\n        padding: .4rem;\r\n        border-radius: 8px;\r\n    }\r\n\r\n    .qr-code {\r\n        width: 160px;\r\n        height: 160px;\r\n    }\r\n\r\n    .qr-code canvas, .qr-code img {\r\n        display: block;\r\n        width: 100% !important;\r\n        height: 100% !important;\r\n    }\r\n\r\n    .store-card .store-badge {\r\n        width: 100%;\r\n        min-width: 0;\r\n        justify-content: center;\r\n    }\r\n</style>\r\n\r\n<script src=\"/lib/qrcode-generator/qrcode.min.js\"></script>\r\n<script>\r\n(function () {\r\n    var googleUrl = 'https://play.google.com/store/apps/details?id=com.normedor.norsaro';\r\n    var appleUrl = 'https://apps.apple.com/br/app/norsaro/id6466641258';\r\n\r\n    function renderQR(el, url) {\r\n        if (!el || typeof qrcode === 'undefined') return;\r\n        var qr = qrcode(0, 'M');\r\n        qr.addData(url);\r\n        qr.make();\r\n        el.innerHTML = qr.createImgTag(5, 0);\r\n    }\r\n\r\n    renderQR(document.getElementById('qr-google'), googleUrl);\r\n    renderQR(document.getElementById('qr-apple");
            // Checks run in order and only add emphasis; the other card is never hidden. Android
            // comes first. Next come iPhone, iPad or iPod, or a MacIntel platform with more than
            // one touch point, which is how an iPad in desktop mode reports itself. Then any other
            // Mac. Windows and everything else leave recommended null, so no card is highlighted.
            // For example, platform 'macintel' with maxTouchPoints 5 selects the apple card, adds
            // the recommended class and shows its hidden badge.
            WriteLiteral("'), appleUrl);\r\n\r\n    // Detecção de SO — só destaca o card recomendado, sem esconder o outro\r\n    var ua = (navigator.userAgent || '').toLowerCase();\r\n    var platform = (navigator.platform || '').toLowerCase();\r\n    var recommended = null;\r\n\r\n    if (/android/.test(ua)) {\r\n        recommended = 'google';\r\n    } else if (/iphone|ipad|ipod/.test(ua) || (platform === 'macintel' && navigator.maxTouchPoints > 1)) {\r\n        recommended = 'apple';\r\n    } else if (/mac/.test(platform) || /mac os/.test(ua)) {\r\n        recommended = 'apple';\r\n    } else if (/win/.test(platform)) {\r\n        // Windows → sem preferência (usuário pode ter Android ou iOS)\r\n        recommended = null;\r\n    }\r\n\r\n    if (recommended) {\r\n        var card = document.querySelector('.store-card[data-store=\"' + recommended + '\"]');\r\n        if (card) {\r\n            card.classList.add('recommended');\r\n            var badge = card.querySelector('.store-card-badge');\r\n            if (badge) badge.style.display = 'block';\r\n        }\r\n    }\r\n})();\r\n");
            WriteLiteral("</script>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked RazorInject are filled by the view activator before ExecuteAsync runs.
        /// The default! initializer only quiets nullability checks, so reading one outside a
        /// rendered request gives null.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Html backs the PartialAsync call for the paywall block, so it must be set before the
        /// page renders.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
