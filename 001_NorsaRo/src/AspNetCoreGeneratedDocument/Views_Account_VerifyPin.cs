/*
 * Renders the e-mail PIN verification page inside the _AuthLayout layout. It shows the address
 * from ViewBag.Email and an optional ViewBag.Error alert, then a post form with six single-digit
 * boxes that an inline script joins into a hidden "pin" field, sent together with a hidden "email"
 * field. ExecuteAsync writes the markup in document order and runs the form tag helpers between
 * the literal blocks. It registers the client script as the "Scripts" section. That script enables
 * the submit button only when all six boxes hold a digit, and offers a resend link that posts the
 * same email to /Account/ResendVerificationPin.
 */
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Hosting;
    using NorsaRo.API;
    using NorsaRo.API.Models;
    using NorsaRo.API.Services;
    using NorsaRo.API.Services.Desktop;
    using NorsaRo.Web;
    using NorsaRo.Web.Models;
    using NorsaRo.Web.Helpers;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Account/VerifyPin.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Account_VerifyPin : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        /// <summary>
        /// Holds the context of the tag-helper element being processed; Begin sets it and End
        /// restores the outer one, so it is only meaningful between those two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext = null!;
        private string __tagHelperStringValueBuffer = null!;
        /// <summary>
        /// Runner that invokes every tag helper added to a context; one instance serves all
        /// elements of the page.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null!;
        /// <summary>
        /// Created on first use and bound to the page's writing-scope methods, so a tag helper
        /// element's child content is buffered instead of going straight to the response.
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        /// <summary>
        /// FormTagHelper with method post adds an antiforgery token by default, and this helper
        /// writes such end-of-form content before the closing tag.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        /// <summary>
        /// Shared static attribute; its "post" value is both recorded on the element and assigned
        /// to FormTagHelper.Method.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("method", "post", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Plain HTML attribute passed through unchanged; the script finds the form by this id to
        /// attach its submit handler.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_1 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("pinForm"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Title and layout are set before any output, so the body written below is later
            // placed into _AuthLayout.
            ViewData["Title"] = "Verificar Conta";
            Layout = "_AuthLayout";

            WriteLiteral("\r\n<div class=\"text-center\">\r\n    <div class=\"auth-status-ico\"><i class=\"bi bi-shield-lock-fill\"></i></div>\r\n    <h1 class=\"auth-title\">Confirme seu e-mail</h1>\r\n    <p class=\"auth-sub mb-0\">\r\n        Enviamos um código de 6 dígitos para<br>\r\n        <strong>");
            // Razor's Write HTML-encodes the value; a null ViewBag.Email produces no text.
            Write(ViewBag.Email);
            WriteLiteral("</strong>\r\n    </p>\r\n</div>\r\n\r\n");
            // The error alert is emitted only when ViewBag.Error is set; otherwise the header is
            // followed directly by the form.
            if (ViewBag.Error != null)
            {
                WriteLiteral("    <div class=\"alert alert-danger d-flex align-items-center mt-3 mb-0\">\r\n        <i class=\"bi bi-exclamation-triangle-fill me-2\"></i>\r\n        <span>");
                Write(ViewBag.Error);
                WriteLiteral("</span>\r\n    </div>\r\n");
            }
            WriteLiteral("\r\n");
            // Opens the form element scope; the lambda is the element's child content, which runs
            // only when the output content is requested further down.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "71926097a50e3998271df14202543dbf396bf5f2e13113e7551851d4c4d8a12d6443", async() => {
                WriteLiteral("\r\n    <input type=\"hidden\" name=\"email\"");
                BeginWriteAttribute("value", " value=\"", 677, "\"", 699, 1);
                // Echoes the email into the hidden field so the POST carries it back together with
                // the pin.
                WriteAttributeValue("", 685, ViewBag.Email, 685, 14, false);
                EndWriteAttribute();
                // Each box's data-index (0 to 5) drives the script's focus movement. The hidden
                // pin field stays empty until the script fills it, and the button starts disabled.
                WriteLiteral(" />\r\n\r\n    <div class=\"auth-pin-row\">\r\n        <input type=\"text\" class=\"auth-pin-input pin-input\" maxlength=\"1\" pattern=\"[0-9]\" inputmode=\"numeric\" data-index=\"0\" autocomplete=\"one-time-code\" />\r\n        <input type=\"text\" class=\"auth-pin-input pin-input\" maxlength=\"1\" pattern=\"[0-9]\" inputmode=\"numeric\" data-index=\"1\" />\r\n        <input type=\"text\" class=\"auth-pin-input pin-input\" maxlength=\"1\" pattern=\"[0-9]\" inputmode=\"numeric\" data-index=\"2\" />\r\n        <input type=\"text\" class=\"auth-pin-input pin-input\" maxlength=\"1\" pattern=\"[0-9]\" inputmode=\"numeric\" data-index=\"3\" />\r\n        <input type=\"text\" class=\"auth-pin-input pin-input\" maxlength=\"1\" pattern=\"[0-9]\" inputmode=\"numeric\" data-index=\"4\" />\r\n        <input type=\"text\" class=\"auth-pin-input pin-input\" maxlength=\"1\" pattern=\"[0-9]\" inputmode=\"numeric\" data-index=\"5\" />\r\n    </div>\r\n\r\n    <input type=\"hidden\" name=\"pin\" id=\"pinValue\" />\r\n\r\n    <button type=\"submit\" class=\"auth-btn auth-btn-primary\" id=\"verifyBtn\" disabled>\r\n        <i class=\"bi bi-check-circle-fill\"></i>Verificar e entrar\r\n    </button>\r\n");
            }
            );
            // Both helpers are created and attached on every render, so no state carries over
            // between requests.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // AddTagHelperAttribute marks method as consumed by a helper, while AddHtmlAttribute
            // copies id to the output as is.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper.Method = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_1);
            // If no helper replaced the body, SetOutputContentAsync runs the child-content lambda
            // to produce it.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End pops this element's scope and returns the outer context, which is null here
            // because nothing encloses the form.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n\r\n<div class=\"text-center mt-4\">\r\n    <p class=\"auth-hint mb-1\">Não recebeu o código? Verifique o spam ou</p>\r\n    <a href=\"#\" class=\"auth-link\" id=\"resendLink\">\r\n        <i class=\"bi bi-arrow-clockwise me-1\"></i>Reenviar código\r\n    </a>\r\n</div>\r\n\r\n<div class=\"text-center mt-4 pt-3 border-top\">\r\n    <a");
            BeginWriteAttribute("href", " href=\"", 2093, "\"", 2140, 2);
            WriteAttributeValue("", 2100, "/Account/Login", 2100, 14, true);
            // The brand query text is appended right after the literal path with no separator
            // added here, so any "?" must come from the helper's result.
            WriteAttributeValue("", 2114, BrandHelper.GetBrandQuery(Context), 2114, 26, false);
            EndWriteAttribute();
            WriteLiteral(" class=\"auth-link-mut\">\r\n        <i class=\"bi bi-arrow-left me-1\"></i>Voltar ao login\r\n    </a>\r\n</div>\r\n\r\n");
            // Defines the page script as the "Scripts" section, loading jQuery before the inline
            // code that uses it.
            DefineSection("Scripts", async() => {
                // The input handler empties any box whose value is not exactly one digit, moves
                // focus forward unless the box is at index 5, and recomputes the pin. Backspace on
                // an empty box steps back. Paste is handled on the first box only: non-digits are
                // stripped and the first six digits fill boxes from index 0, so "12-34 56" becomes
                // 1,2,3,4,5,6. updatePinValue joins the boxes and enables the button only at
                // length 6. Submit disables the button to block a second post.
                WriteLiteral("\r\n    <script src=\"/lib/jquery/dist/jquery.min.js\"></script>\r\n    <script>\r\n        $(document).ready(function() {\r\n            const inputs = $('.auth-pin-input');\r\n            const verifyBtn = $('#verifyBtn');\r\n            const pinValue = $('#pinValue');\r\n\r\n            inputs.first().focus();\r\n\r\n            inputs.on('input', function() {\r\n                const $this = $(this);\r\n                const index = parseInt($this.data('index'));\r\n                const value = $this.val();\r\n\r\n                if (!/^\\d$/.test(value)) {\r\n                    $this.val('');\r\n                    return;\r\n                }\r\n                if (value && index < 5) {\r\n                    inputs.eq(index + 1).focus();\r\n                }\r\n                updatePinValue();\r\n            });\r\n\r\n            inputs.on('keydown', function(e) {\r\n                const $this = $(this);\r\n                const index = parseInt($this.data('index'));\r\n                if (e.key === 'Backspace' && !$this.val() && index > 0) {\r\n                    inputs.eq(index - 1).focus();\r\n                }\r\n            });\r\n\r\n            inputs.first().on('paste', function(e) {\r\n                e.preventDefault();\r\n                const pastedData = e.originalEvent.clipboardData.getData('text');\r\n                const digits = pastedData.replace(/\\D/g, '').slice(0, 6);\r\n                digits.split('').forEach((digit, index) => {\r\n                    if (index < 6) inputs.eq(index).val(digit);\r\n                });\r\n                updatePinValue();\r\n                if (digits.length === 6) inputs.eq(5).focus();\r\n            });\r\n\r\n            function updatePinValue() {\r\n                const pin = inputs.map(function() { return $(this).val(); }).get().join('');\r\n                pinValue.val(pin);\r\n                verifyBtn.prop('disabled', pin.length !== 6);\r\n            }\r\n\r\n            $('#pinForm').on('submit', function() {\r\n                if (window.mzTrack) mzTrack('pin_submit');\r\n                verifyBtn.prop('disabled', true).html('<span class=\"spinner-border spinner-border-sm me-2\"></span>Verificando...');\r\n            });\r\n\r\n            $('#resendLink').on('click', function(e) {\r\n                e.preventDefault();\r\n                const $link = $(this);\r\n                $link.html('<span class=\"spinner-border spinner-border-sm me-1\"></span>Reenviando...');\r\n\r\n                $.post('/Account/ResendVerificationPin', { email: '");
                // The email is written HTML-encoded into the JavaScript string that the resend
                // request posts.
                Write(ViewBag.Email);
                // On success the boxes are cleared, focus returns to the first box, and
                // updatePinValue disables the button again. Success and failure both restore the
                // link text after 3000 ms.
                WriteLiteral("' })\r\n                    .done(function() {\r\n                        $link.html('<i class=\"bi bi-check-circle-fill me-1\"></i>Código reenviado!');\r\n                        inputs.val('').first().focus();\r\n                        updatePinValue();\r\n                        setTimeout(function() {\r\n                            $link.html('<i class=\"bi bi-arrow-clockwise me-1\"></i>Reenviar código');\r\n                        }, 3000);\r\n                    })\r\n                    .fail(function() {\r\n                        $link.html('<i class=\"bi bi-x-circle-fill me-1\"></i>Erro ao reenviar');\r\n                        setTimeout(function() {\r\n                            $link.html('<i class=\"bi bi-arrow-clockwise me-1\"></i>Reenviar código');\r\n                        }, 3000);\r\n                    });\r\n            });\r\n        });\r\n    </script>\r\n");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// These properties are filled by the view activator before ExecuteAsync runs; the private
        /// setters keep the page itself from reassigning them.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
