/*
 * Renders a premium paywall block as one HTML fragment: an optional trial banner, a dark card
 * whose left column holds a title, subtitle and optional feature grid, and whose right column
 * offers ways to subscribe, ending with mobile app store buttons. It has no typed model, so every
 * input is read from ViewData or ViewBag, and a missing or wrongly typed entry falls back to a
 * default instead of failing. ExecuteAsync writes the markup strictly top to bottom. The right
 * column takes exactly one of four branches, checked in order: payments disabled, Open Finance
 * offers, legacy monthly plans, or an "unavailable" notice. Add-on offers are the only place a
 * server-side form is built, through the form tag helper scope.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.AspNetCore.Mvc.TagHelpers;
#line 1 "/home/sybelix/APP_WEB/Web/Views/_ViewImports.cshtml"
using NorsaRo.API.Services.Desktop;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/home/sybelix/APP_WEB/Web/Views/_ViewImports.cshtml"
#line default
#line hidden
#nullable disable
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Razor;
    using Microsoft.AspNetCore.Razor.Hosting;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;

    // A RazorPage over dynamic, so it renders the same way whatever model the parent view passes.
    // The identifier metadata ties the class to its view path, and the view engine locates the
    // partial by that path.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_PremiumPaywallBlock.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Shared__PremiumPaywallBlock : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        /// <summary>
        /// These static attributes are shared by every render and every add-on form. The first
        /// three set the form tag helper's controller, action and method, so it can build the post
        /// URL through routing. The fourth is copied onto the form element as a plain HTML
        /// attribute.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-controller", "Premium", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("asp-action", "StartOpenFinanceCheckout", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_2 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Wrapping the class value in HtmlString makes it be written as-is rather than
        /// HTML-encoded a second time.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_3 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("class", new global::Microsoft.AspNetCore.Html.HtmlString("mb-0"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// Holds the tag helper context for the form being rendered. Begin replaces it and End
        /// restores the enclosing one, so it is only meaningful between those two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Runs every tag helper added to the current execution context, in the order the runner
        /// decides. One runner instance serves all the forms in a render.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created lazily on first access and then reused. It is wired to the page's
        /// StartTagHelperWritingScope and EndTagHelperWritingScope, so a form's child content is
        /// buffered apart from the page output until the tag helpers have run.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                // Pages that render no add-on form never reach this, so the scope manager is only
                // allocated when a form is actually built.
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Both fields are reassigned with fresh instances for each add-on offer. They only ever
        /// refer to the helpers of the most recent form.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole block in one pass. It reads the ViewData and ViewBag inputs into locals
        /// first, then emits the banner, the left column, one right-column branch and the app
        /// links. The only awaits come from running the form tag helpers for add-on offers.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#line 3 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"

    // Esse partial aceita ViewData opcional pra customizar o copy:
    //   ViewData["PaywallTitle"], ViewData["PaywallSubtitle"], ViewData["PaywallFeatures"]
    var title = (ViewData["PaywallTitle"] as string) ?? "Recurso Premium";
    // A null entry or a non-string value both produce the default subtitle text, because the
    // as-cast turns a wrong type into null.
    var subtitle = (ViewData["PaywallSubtitle"] as string)
        ?? "Desbloqueie todos os recursos do MoneyGenie Premium.";

    // The as-cast matches only a List of (string, string) tuples. Tuple element names do not exist
    // at runtime, so any List<(string, string)> passes, but an array or any other collection type
    // gives null and the feature grid is skipped.
    var features = ViewData["PaywallFeatures"] as List<(string Icon, string Text)>;

    // Planos Open Finance vêm de ViewBag.Ofertas; sem eles cai nos planos legados
    // (ViewBag.Plans) e, por fim, aponta pro app mobile. Com ViewBag.MpEnabled=false
    // mostra só mensagem amigável + app, sem planos nem botão de assinar.
    var ofertas = ViewBag.Ofertas as List<NorsaRo.Web.Helpers.PlanoOferta>;
    // Legacy plans are only used when there are no offers. Like the offers list, the value must be
    // exactly a List of the DTO type, or it is treated as absent.
    var plans = ViewBag.Plans as List<NorsaRo.API.Models.DTOs.ProductDTO>;
    // The ViewBag value is dynamic, so a boxed bool unboxes to bool? here. A missing key or a
    // non-bool value becomes null and defaults to true, so payments stay enabled unless a caller
    // explicitly sets false.
    bool mpEnabled = (ViewBag.MpEnabled as bool?) ?? true;

    // Contador do trial + versão do consentimento enviada no clique
    // (ViewBag.ConsentVersao, padrão "v1").
    int? trialDays = ViewData["PaywallTrialDays"] as int?;
    // The expired flag defaults to false. It outranks trialDays further down, so a page that sets
    // both shows only the expired banner.
    bool trialExpirado = (ViewData["PaywallTrialExpirado"] as bool?) ?? false;
    // Sent back as a hidden field with each add-on subscription. The server therefore receives the
    // consent version the visitor was shown, or "v1" when the caller set none.
    string consentVersao = (ViewBag.ConsentVersao as string) ?? "v1";

    // Passing the pt-BR culture to N2 uses a dot for thousands and a comma for decimals, with two
    // decimals. For example, 1234.5 becomes "1.234,50" and 19.9 becomes "19,90", whatever the
    // server's own culture is.
    var ptBr = new System.Globalization.CultureInfo("pt-BR");

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n");
#nullable restore
#line 35 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
     // At most one banner is shown. Expired wins, otherwise a countdown is shown when trialDays
     // has a value, and with neither set no banner appears.
     if (trialExpirado)
    {

#line default
#line hidden
#nullable disable

            WriteLiteral("    <div class=\"alert d-flex align-items-start mb-3\" role=\"status\"\r\n         style=\"background: rgba(244,63,94,.10); border: 1px solid rgba(244,63,94,.35);\">\r\n        <i class=\"bi bi-hourglass-bottom me-2\" style=\"font-size: 1.35rem; color:#f43f5e;\"></i>\r\n        <div>\r\n            <strong>Seu teste grátis terminou.</strong>\r\n            <div class=\"small text-body-secondary\">\r\n                Nada foi cobrado e nenhum lançamento seu foi apagado — o que parou foram os\r\n                recursos premium. Assinando, tudo volta exatamente como estava.\r\n            </div>\r\n        </div>\r\n    </div>\r\n");
#nullable restore
#line 48 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
    }
    else if (trialDays.HasValue)
    {

#line default
#line hidden
#nullable disable

            WriteLiteral("    <div class=\"alert d-flex align-items-center mb-3\" role=\"status\"\r\n         style=\"background: linear-gradient(135deg, rgba(0,210,255,.12), rgba(0,120,160,.10)); border: 1px solid rgba(0,210,255,.35);\">\r\n        <i class=\"bi bi-hourglass-split me-2\" style=\"font-size: 1.35rem; color:#00d2ff;\"></i>\r\n        <div>\r\n            <strong>\r\n                ");
#nullable restore
#line 54 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
           // Only exactly 1 gets the singular "last day" wording. Any other value, including 0 or
           // a negative number, goes into the plural sentence, so 3 reads "Faltam 3 dias…" and 0
           // reads "Faltam 0 dias…".
           Write(trialDays.Value == 1 ? "Último dia do seu teste gratuito" : $"Faltam {trialDays.Value} dias do seu teste gratuito");

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n            </strong>\r\n            <div class=\"small text-body-secondary\">\r\n                Assinando agora, você mantém tudo o que já ativou — e ganha contas e cartões ilimitados.\r\n            </div>\r\n        </div>\r\n    </div>\r\n");
#nullable restore
#line 60 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
    }

#line default
#line hidden
#nullable disable

            // The card uses a two-column grid: seven columns on large screens for the pitch and
            // five for the plans. On smaller screens the columns stack.
            WriteLiteral("\r\n<div class=\"card border-0 shadow-lg mb-4 overflow-hidden\" style=\"background: linear-gradient(135deg, #0d1b2a 0%, #1b263b 60%, #162447 100%);\">\r\n    <div class=\"card-body p-0\">\r\n        <div class=\"row g-0 align-items-stretch\">\r\n");
            WriteLiteral("            <div class=\"col-lg-7 p-4 p-md-5 d-flex flex-column justify-content-center\">\r\n                <div class=\"mb-3\">\r\n                    <span style=\"background: linear-gradient(135deg, #f0c040, #e6a510); padding: 6px 14px; border-radius: 20px; font-size: 0.75rem; font-weight: 700; color: #1a1a2e; letter-spacing: 1px;\">\r\n                        ✨ EXCLUSIVO PREMIUM\r\n                    </span>\r\n                </div>\r\n                <h2 class=\"text-white fw-bold mb-3\" style=\"line-height: 1.3;\">");
#nullable restore
#line 85 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                                                                        // Write HTML-encodes the value, so a caller-supplied
                                                                        // title is shown as text even if it contains markup
                                                                        // characters.
                                                                        Write(title);

#line default
#line hidden
#nullable disable

            WriteLiteral("</h2>\r\n                <p class=\"text-white-50 mb-4\" style=\"line-height: 1.7;\">");
#nullable restore
#line 86 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                                                                   Write(subtitle);

#line default
#line hidden
#nullable disable

            WriteLiteral("</p>\r\n\r\n");
#nullable restore
#line 88 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                 // A null list and an empty list both skip the grid, including its wrapping row.
                 if (features != null && features.Any())
                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                    <div class=\"row g-3 mb-4\">\r\n");
#nullable restore
#line 91 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                         // Each feature takes a full row on small screens and half a row from the
                         // md breakpoint, so two features sit side by side per line.
                         foreach (var f in features)
                        {

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <div class=\"col-12 col-md-6\">\r\n                                <div class=\"d-flex align-items-start\">\r\n                                    <i");
            // The class attribute is assembled from parts: the fixed "bi" class, then the
            // feature's icon class, then three fixed utility classes. Each part after the first is
            // prefixed with a space.
            BeginWriteAttribute("class", " class=\"", 5346, "\"", 5384, 5);
            WriteAttributeValue("", 5354, "bi", 5354, 2, true);
#nullable restore
#line 94 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
// The icon name is appended as one class token after "bi". For example, Icon "bi-graph-up" gives
// class "bi bi-graph-up text-info me-2 mt-1", so callers must pass the full icon class name.
WriteAttributeValue(" ", 5356, f.Icon, 5357, 7, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 5364, "text-info", 5365, 10, true);
            WriteAttributeValue(" ", 5374, "me-2", 5375, 5, true);
            WriteAttributeValue(" ", 5379, "mt-1", 5380, 5, true);
            EndWriteAttribute();
            WriteLiteral("></i>\r\n                                    <small class=\"text-white-50\">");
#nullable restore
#line 95 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                                                            // The feature text is HTML-encoded like the title,
                                                            // so each tuple's Text is plain text only.
                                                            Write(f.Text);

#line default
#line hidden
#nullable disable

            WriteLiteral("</small>\r\n                                </div>\r\n                            </div>\r\n");
#nullable restore
#line 98 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                        }

#line default
#line hidden
#nullable disable

            WriteLiteral("                    </div>\r\n");
#nullable restore
#line 100 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                }

#line default
#line hidden
#nullable disable

            WriteLiteral(@"            </div>

            <!-- Coluna direita: planos + métodos -->
            <div class=""col-lg-5 p-4 p-md-5"" style=""background: rgba(255,255,255,0.04); border-left: 1px solid rgba(255,255,255,0.08);"">
");
#nullable restore
#line 105 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                 // This check comes before the offers and plans checks. With mpEnabled false, no
                 // plan or subscribe button is rendered even when offers or plans exist, and only
                 // the notice and the app links remain.
                 if (!mpEnabled)
                {

#line default
#line hidden
#nullable disable

            // The paragraph inside this notice points the visitor to the app buttons rendered at
            // the end of the column. The notice itself has no action.
            WriteLiteral("                    <!-- MP em validação — só mostra mensagem amigável + leva pra app -->\r\n                    <h6 class=\"text-white-50 fw-bold mb-3\" style=\"letter-spacing: 1px; font-size: .75rem;\">\r\n                        <i class=\"bi bi-clock-history me-1\"></i> PAGAMENTO PELO NAVEGADOR — EM BREVE\r\n                    </h6>\r\n                    <div class=\"p-3 mb-3 rounded-3\" style=\"background: rgba(255,193,7,0.08); border: 1px solid rgba(255,193,7,0.25);\">\r\n                        <p class=\"text-white mb-2\" style=\"line-height: 1.5;\">\r\n                            <i class=\"bi bi-info-circle me-1\" style=\"color:#ffc107\"></i>\r\n                            <strong>Estamos finalizando a integração</strong> com o Mercado Pago.\r\n                        </p>\r\n                        <p class=\"text-white-50 small mb-0\">\r\n                            Em breve você poderá assinar diretamente aqui pelo navegador\r\n                            (cartão e boleto). Enquanto isso, use o app mobile:\r\n                        </p>");

            WriteLiteral("\r\n                    </div>\r\n");
#nullable restore
#line 123 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                }
                else if (ofertas != null && ofertas.Any())
                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                    <h6 class=\"text-white-50 fw-bold mb-3\" style=\"letter-spacing: 1px; font-size: .75rem;\">\r\n                        <i class=\"bi bi-globe2 me-1\"></i> ASSINE AGORA NO NAVEGADOR\r\n                    </h6>\r\n");
#nullable restore
#line 127 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                     // Offers are rendered in list order, with no sorting or filtering. The
                     // caller's ordering is what the visitor sees, and it also decides which offer
                     // is named in the footnote.
                     foreach (var oferta in ofertas)
                    {
                        // The == comparison is ordinal and case-sensitive. Only a Selo of exactly
                        // "Mais bancos" highlights the card, while any other label still shows a
                        // badge but keeps the plain styling.
                        var destaque = oferta.Selo == "Mais bancos";

#line default
#line hidden
#nullable disable

            WriteLiteral("                        <div class=\"mb-3 p-3 rounded-3\"");
            // The style attribute is built from fixed fragments plus two computed values, one for
            // the background alpha and one for the border color. Both depend only on destaque.
            BeginWriteAttribute("style", " style=\"", 7726, "\"", 7890, 11);
            WriteAttributeValue("", 7734, "position:relative;", 7734, 18, true);
            WriteAttributeValue(" ", 7752, "background:", 7753, 12, true);
            WriteAttributeValue(" ", 7764, "rgba(255,255,255,", 7765, 18, true);
#nullable restore
#line 128 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
// For example, with destaque true this part completes "background: rgba(255,255,255,0.10);". With
// destaque false it completes "background: rgba(255,255,255,0.06);".
WriteAttributeValue("", 7782, destaque ? "0.10" : "0.06", 7782, 29, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 7811, ");", 7811, 2, true);
            WriteAttributeValue(" ", 7813, "border:", 7814, 8, true);
            WriteAttributeValue(" ", 7821, "1px", 7822, 4, true);
            WriteAttributeValue(" ", 7825, "solid", 7826, 6, true);
            WriteAttributeValue(" ", 7831, "rgba(", 7832, 6, true);
#nullable restore
#line 128 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
// Highlighted cards get a gold border, "rgba(240,192,64,.45)". All other cards get the same faint
// white border used elsewhere.
WriteAttributeValue("", 7837, destaque ? "240,192,64,.45" : "255,255,255,0.08", 7837, 51, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 7888, ");", 7888, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n");
#nullable restore
#line 129 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                             // Only null hides the badge. An empty string still renders the
                             // absolutely positioned pill, just with no text in it.
                             if (oferta.Selo != null)
                            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                <span style=\"position:absolute; top:-9px; left:12px; background:linear-gradient(135deg,#f0c040,#e6a510); color:#3a2c05; font-size:.6rem; font-weight:800; letter-spacing:.5px; text-transform:uppercase; border-radius:99px; padding:2px 9px;\">");
#nullable restore
#line 131 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                        Write(oferta.Selo);

#line default
#line hidden
#nullable disable

            WriteLiteral("</span>\r\n");
#nullable restore
#line 132 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                            }

#line default
#line hidden
#nullable disable

            WriteLiteral("                            <div class=\"d-flex justify-content-between align-items-center mb-2\">\r\n                                <strong class=\"text-white\">");
#nullable restore
#line 134 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                                                      Write(oferta.Nome);

#line default
#line hidden
#nullable disable

            WriteLiteral("</strong>\r\n                                <small class=\"text-white-50\">/ mês</small>\r\n                            </div>\r\n                            <h4 class=\"fw-bold mb-2 money-value\" style=\"color: #00d2ff;\">\r\n                                R$ ");
#nullable restore
#line 138 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                              // The price is shown with the pt-BR format described above. The "R$
                              // " prefix is fixed markup, so it is not affected by the culture.
                              Write(oferta.Preco.ToString("N2", ptBr));

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n                            </h4>\r\n                            <p class=\"text-white-50 small mb-3\">\r\n                                <i class=\"bi bi-bank2 me-1\"></i>\r\n                                Até ");
#nullable restore
#line 142 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                                // MaxBancos is written with Write's default formatting. It is not
                                // run through the pt-BR culture.
                                Write(oferta.MaxBancos);

#line default
#line hidden
#nullable disable

            WriteLiteral(" ");
#nullable restore
#line 142 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                                               // Only exactly 1 takes the singular "banco". Every
                                               // other value, including 0, reads "bancos".
                                               Write(oferta.MaxBancos == 1 ? "banco" : "bancos");

#line default
#line hidden
#nullable disable

            WriteLiteral(" no Open Finance\r\n                            </p>\r\n");
#nullable restore
#line 144 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                             // Add-on offers subscribe through a POST form that carries billId and
                             // consentVersao. All other offers use a plain GET link to the
                             // checkout page with planId set to the offer's BillId.
                             if (oferta.IsAddOn)
                            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                ");
            // Begin pushes a new scope for a form element with both start and end tags. The lambda
            // is the form's child content, and it is not run here; it runs only when the tag
            // helpers or SetOutputContentAsync ask for the content.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "bfd9742b0ed8afc94ed632eff458176cf6132ea468813e3b91aa8b6cf8086c0919989", async() => {
                WriteLiteral("\r\n                                    ");
#nullable restore
#line 146 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                               // Puts a hidden antiforgery field inside the form body, so the POST
                               // carries a request token for the server's antiforgery validation
                               // to check.
                               Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
                WriteLiteral("\r\n                                    <input type=\"hidden\" name=\"billId\"");
                BeginWriteAttribute("value", " value=\"", 9607, "\"", 9629, 1);
#nullable restore
#line 147 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
// The offer's BillId becomes the billId field value and is HTML-encoded. The same BillId feeds the
// checkout link for non-add-on offers.
WriteAttributeValue("", 9615, oferta.BillId, 9615, 14, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\r\n                                    <input type=\"hidden\" name=\"consentVersao\"");
                BeginWriteAttribute("value", " value=\"", 9712, "\"", 9734, 1);
#nullable restore
#line 148 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
// Each add-on form carries the same consent version. Every button on the page therefore posts the
// same value.
WriteAttributeValue("", 9720, consentVersao, 9720, 14, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\r\n                                    <button type=\"submit\" class=\"btn w-100 py-2\"\r\n                                            style=\"background: rgba(255,255,255,.10); color: #fff; border: 1px solid rgba(255,255,255,.18); border-radius: 10px; font-weight: 600;\">\r\n                                        <i class=\"bi bi-credit-card me-2\"></i>Assinar\r\n                                    </button>\r\n                                ");
            }
            );
            // New helper instances are created and added to this form's context for every add-on
            // offer. Instances are never carried over between forms, so state from one offer's
            // form cannot leak into the next.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // Controller, Action and Method must be set before RunAsync. The form tag helper uses
            // them at that point to generate the action URL for Premium/StartOpenFinanceCheckout
            // with method post.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Controller = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Action = (string)__tagHelperAttribute_1.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_1);
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_2.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_2);
            // Added as an ordinary HTML attribute, not bound to any tag helper property, so
            // class="mb-0" is copied onto the rendered form.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_3);
            // After the helpers run, if none of them replaced the content, SetOutputContentAsync
            // executes the child-content lambda. That lambda fills in the token, the hidden inputs
            // and the button.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // The finished form is written to the page before End is called. End then pops this
            // scope and restores the outer context, and Begin and End must stay paired so that
            // each loop iteration starts from the same state.
            Write(__tagHelperExecutionContext.Output);
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n");
#nullable restore
#line 152 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                            }
                            else
                            {

#line default
#line hidden
#nullable disable

            WriteLiteral("                                <a");
            BeginWriteAttribute("href", " href=\"", 10309, "\"", 10355, 2);
            // The href joins a fixed path and the BillId. For example, BillId "abc" yields
            // "/Premium/Checkout?planId=abc", so this endpoint receives an offer's BillId here but
            // a ProductId in the legacy branch.
            WriteAttributeValue("", 10316, "/Premium/Checkout?planId=", 10316, 25, true);
#nullable restore
#line 154 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
WriteAttributeValue("", 10341, oferta.BillId, 10341, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("\r\n                                   class=\"btn w-100 py-2\"\r\n                                   style=\"background: linear-gradient(135deg, #009ee3, #0078a0); color: white; border: none; border-radius: 10px; font-weight: 600;\">\r\n                                    <i class=\"bi bi-credit-card me-2\"></i>Assinar\r\n                                </a>\r\n");
#nullable restore
#line 158 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                            }

#line default
#line hidden
#nullable disable

            WriteLiteral("                        </div>\r\n");
#nullable restore
#line 160 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                    }

#line default
#line hidden
#nullable disable

            // The footnote sits after all the offer cards and applies to the whole list, not to
            // any single offer.
            WriteLiteral("                    <p class=\"text-white-50 small mt-3 mb-3 text-center\">\r\n                        <i class=\"bi bi-shield-lock me-1\"></i>\r\n                        Cobrança mensal, cancele quando quiser. Os planos com mais bancos são\r\n                        assinatura no cartão; o ");
#nullable restore
#line 166 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                                           // This branch is only entered when the list has at
                                           // least one element, so index 0 always exists.
                                           // Whichever offer the caller puts first is the one
                                           // described as also accepting boleto.
                                           Write(ofertas[0].Nome);

#line default
#line hidden
#nullable disable

            WriteLiteral(" também aceita boleto.\r\n                    </p>\r\n");
#nullable restore
#line 168 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                }
                else if (plans != null && plans.Any())
                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                    <h6 class=\"text-white-50 fw-bold mb-3\" style=\"letter-spacing: 1px; font-size: .75rem;\">\r\n                        <i class=\"bi bi-globe2 me-1\"></i> ASSINE AGORA NO NAVEGADOR\r\n                    </h6>\r\n");
#nullable restore
#line 172 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                     // Only plans whose Period is exactly "monthly" are shown, sorted by ascending
                     // ProductId. If the list has plans but none are monthly, the header and
                     // footnote still render with no cards between them.
                     foreach (var p in plans.Where(p => p.Period == "monthly").OrderBy(p => p.ProductId))
                    {

#line default
#line hidden
#nullable disable

            WriteLiteral("                        <div class=\"mb-3 p-3 rounded-3\" style=\"background: rgba(255,255,255,0.06); border: 1px solid rgba(255,255,255,0.08);\">\r\n                            <div class=\"d-flex justify-content-between align-items-center mb-2\">\r\n                                <strong class=\"text-white\">");
#nullable restore
#line 175 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                                                      Write(p.ProductName);

#line default
#line hidden
#nullable disable

            WriteLiteral("</strong>\r\n                                <small class=\"text-white-50\">/ mês</small>\r\n                            </div>\r\n                            <h4 class=\"fw-bold mb-3 money-value\" style=\"color: #00d2ff;\">\r\n                                R$ ");
#nullable restore
#line 179 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                              // Price uses the same N2 pt-BR formatting as the offers. For
                              // example, 9.9 becomes "9,90".
                              Write(p.Price.ToString("N2", ptBr));

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n                            </h4>\r\n                            <a");
            BeginWriteAttribute("href", " href=\"", 12338, "\"", 12385, 2);
            WriteAttributeValue("", 12345, "/Premium/Checkout?planId=", 12345, 25, true);
#nullable restore
#line 181 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
// The legacy link passes ProductId as planId. The offers branch passes BillId under the same
// parameter name.
WriteAttributeValue("", 12370, p.ProductId, 12370, 15, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("\r\n                               class=\"btn w-100 py-2\"\r\n                               style=\"background: linear-gradient(135deg, #009ee3, #0078a0); color: white; border: none; border-radius: 10px; font-weight: 600;\">\r\n                                <i class=\"bi bi-credit-card me-2\"></i>Assinar\r\n                            </a>\r\n                        </div>\r\n");
#nullable restore
#line 187 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                    }

#line default
#line hidden
#nullable disable

            WriteLiteral("                    <p class=\"text-white-50 small mt-3 mb-3 text-center\">\r\n                        <i class=\"bi bi-shield-lock me-1\"></i>\r\n                        Cartão · Boleto · Mercado Pago\r\n                    </p>\r\n");
#nullable restore
#line 191 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                }
                else
                {

#line default
#line hidden
#nullable disable

            // Reached only when payments are enabled but neither offers nor plans arrived, for
            // example when both ViewBag entries are missing, null, empty or of another type.
            WriteLiteral("                    <p class=\"text-white-50 small mb-3\">\r\n                        Planos não disponíveis no momento. Tente recarregar a página.\r\n                    </p>\r\n");
#nullable restore
#line 195 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                }

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n");
#nullable restore
#line 197 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                 // The divider depends only on mpEnabled. It also appears under the "unavailable"
                 // notice, and never in the disabled branch.
                 if (mpEnabled)
                {

#line default
#line hidden
#nullable disable

            WriteLiteral("                    <hr class=\"my-3\" style=\"border-color: rgba(255,255,255,0.1);\" />\r\n");
#nullable restore
#line 199 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                }

#line default
#line hidden
#nullable disable

            WriteLiteral("\r\n                <p class=\"text-white-50 small mb-2\">\r\n                    <i class=\"bi bi-phone me-1\"></i> ");
#nullable restore
#line 202 "/home/sybelix/APP_WEB/Web/Views/Shared/_PremiumPaywallBlock.cshtml"
                                                // With payments enabled, the app is offered as an
                                                // alternative to what is shown above. With payments
                                                // disabled, it is introduced as the only way to
                                                // subscribe.
                                                Write(mpEnabled ? "Ou pelo app mobile:" : "Disponível pelo app mobile:");

#line default
#line hidden
#nullable disable

            // The store buttons are rendered in every branch and open in a new tab. The noopener
            // and noreferrer attributes keep the opened page from reaching back into this window.
            WriteLiteral(@"
                </p>
                <div class=""d-flex gap-2 flex-wrap"">
                    <a href=""https://play.google.com/store/apps/details?id=com.normedor.norsaro"" target=""_blank"" rel=""noopener noreferrer""
                       class=""btn btn-sm flex-grow-1"" style=""background: linear-gradient(135deg, #34a853, #0f9d58); color: white; border: none; border-radius: 8px;"">
                        <i class=""bi bi-google-play me-1""></i>Google Play
                    </a>
                    <a href=""https://apps.apple.com/app/norsaro/id6742085028"" target=""_blank"" rel=""noopener noreferrer""
                       class=""btn btn-sm flex-grow-1"" style=""background: linear-gradient(135deg, #555, #333); color: white; border: none; border-radius: 8px;"">
                        <i class=""bi bi-apple me-1""></i>App Store
                    </a>
                </div>
            </div>
        </div>
    </div>
</div>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Each RazorInject property is filled by the view engine's activator for every page
        /// instance before ExecuteAsync runs. The Edition service is included through the view
        /// imports.
        /// </summary>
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
        /// The activator contextualizes this helper for the current view. Html.AntiForgeryToken,
        /// called inside each add-on form, depends on that.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
